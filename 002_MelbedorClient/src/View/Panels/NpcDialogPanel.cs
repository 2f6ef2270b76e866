/*
 * Shows an NPC's greeting and a list of server-supplied rows as large buttons, scrolling the rows
 * when they exceed the space the screen allows, with a farewell button below. Open replaces the
 * NPC and rows and resets the scroll, Refresh swaps rows in place while visible, and Close hides
 * everything. A click on an enabled row stores its function and flags; TakeChoice hands out the
 * function once, while the Picked properties keep the last click's values. Layout sizes are
 * recomputed from touch mode on every access, so Bounds and Draw agree within a frame.
 */
using System.Collections.Generic;
using UnityEngine;
using Melbedor.Client.View.Framework;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Npcs;

namespace Melbedor.Client.View.Panels
{
    /// <summary>
    /// Le dialogue d'un PNJ : son salut, puis les lignes que le serveur envoie. Une ligne
    /// indisponible est grisée, sa raison écrite dessous. Le choix du joueur attend d'être pris
    /// par <see cref="TakeChoice"/>. Sur écran tactile (<see cref="TouchMenu.Wanted"/>) la fenêtre
    /// s'élargit, ses lignes et ses polices grandissent.
    /// </summary>
    public sealed class NpcDialogPanel : IPanel
    {
        const float Pad = 14f;
        static bool Big => TouchMenu.Wanted;
        /// <summary>
        /// Touch width is capped at 760 and at the safe width minus 24; desktop is fixed at 420.
        /// </summary>
        static float Width => Big ? Mathf.Min(760f, HudLayout.Safe.width - 24f) : 420f;
        static float Row => Big ? 46f : 28f;
        static float RowGap => Big ? 8f : 6f;
        static float ReasonHeight => Big ? 32f : 22f;
        static float FarewellHeight => Row;

        readonly List<NpcDialogRow> _rows = new List<NpcDialogRow>();
        NpcFunction _picked;
        ushort _pickedQuest;
        bool _pickedHard, _pickedRepair, _pickedExchange, _pickedStorage;
        long _pickedEvent;

        public NpcDefinition Npc { get; private set; }
        public bool Visible { get; private set; }
        public string Name => Loc.T("hội thoại NPC");

        public void Open(NpcDefinition npc, List<NpcDialogRow> rows)
        {
            Npc = npc;
            _rows.Clear();
            if (rows != null) _rows.AddRange(rows);
            _picked = 0;
            _pickedQuest = 0;
            _rowsScroll = Vector2.zero;
            // A null NPC leaves the panel hidden.
            Visible = npc != null;
        }

        /// <summary>Remplace les lignes en place sans bouger le PNJ ni le panneau.</summary>
        public void Refresh(List<NpcDialogRow> rows)
        {
            // Ignored while hidden, so a late refresh never makes the panel visible.
            if (!Visible) return;
            _rows.Clear();
            if (rows != null) _rows.AddRange(rows);
        }

        public void Close()
        {
            Visible = false;
            Npc = null;
            _rows.Clear();
            _picked = 0;
            _pickedQuest = 0;
        }

        /// <summary>
        /// Returns the last clicked function once, then 0 until another enabled row is clicked.
        /// </summary>
        public NpcFunction TakeChoice()
        {
            var r = _picked;
            _picked = 0;
            return r;
        }

        public ushort PickedQuestId => _pickedQuest;
        public bool PickedHard => _pickedHard;
        public bool PickedRepair => _pickedRepair;
        public bool PickedExchange => _pickedExchange;
        public bool PickedStorage => _pickedStorage;
        public long PickedEventId => _pickedEvent;

        float HelloHeight
        {
            get
            {
                if (Npc == null) return 0f;
                EnsureStyles();
                // The greeting wraps to the inner width, so its height changes with Width and
                // touch mode.
                return _helloStyle.CalcHeight(new GUIContent(Npc.Hello), Width - (Pad * 2f));
            }
        }

        float RowsHeight
        {
            get
            {
                float h = 0f;
                for (int i = 0; i < _rows.Count; i++)
                    h += Row + (_rows[i].Enabled || _rows[i].Reason.Length == 0
                        ? RowGap
                        : ReasonHeight + 2f);
                return h;
            }
        }

        /// <summary>La hauteur visible des lignes : au plus ce qu'elles demandent, sinon ce que
        /// l'écran laisse ; au-delà, elles défilent.</summary>
        float RowsViewHeight
        {
            get
            {
                // Touch mode gives the rows what remains of the safe height after 16 and the fixed
                // chrome, at least 1.5 rows; desktop allows half the safe height minus the
                // greeting, at least 3 rows. Desktop with safe height 600 and greeting 40: max(84,
                // 260) = 260, and 86 of rows would show unscrolled.
                float fit = Big
                    ? Mathf.Max(Row * 1.5f, HudLayout.Safe.height - 16f - (58f + HelloHeight + 12f + FarewellHeight))
                    : Mathf.Max(Row * 3f, HudLayout.Safe.height * 0.5f - HelloHeight);
                return Mathf.Min(RowsHeight, fit);
            }
        }

        public Rect Bounds
        {
            get
            {
                Rect s = HudLayout.Safe;
                // 58 covers padding and the title, 12 the gap after the greeting; the panel sits
                // 35% of the way down the spare vertical space, never above the top of the safe
                // area.
                float height = 58f + HelloHeight + 12f;
                height += RowsViewHeight;
                height += FarewellHeight;
                return new Rect(s.x + ((s.width - Width) * 0.5f), s.y + Mathf.Max(0f, (s.height - height) * 0.35f), Width, height);
            }
        }

        public bool ContainsMouse(Vector2 mouse) => Visible && Bounds.Contains(mouse);

        Vector2 _rowsScroll;
        public void BringToFront() { }

        public void Draw()
        {
            if (!Visible || Npc == null) return;
            EnsureStyles();
            Rect r = Bounds;
            UiFrame.Paint(r, Npc.DisplayName, 18f);
            if (UiFrame.Close(r)) { Close(); return; }
            float x = r.x + Pad;
            float w = r.width - (Pad * 2f);
            float y = r.y + Pad;
            y += 30f;
            float h = HelloHeight;
            GUI.Label(new Rect(x, y, w, h), Npc.Hello, _helloStyle);
            y += h + 12f;
            float need = RowsHeight;
            float have = RowsViewHeight;
            // Half a pixel of slack keeps float rounding from adding a scrollbar when the rows
            // just fit.
            bool scroll = need > have + 0.5f;
            Rect view = new Rect(x, y, w, have);
            // Leaves 16 pixels for the scrollbar.
            float rw = scroll ? w - 16f : w;
            if (scroll) _rowsScroll = TouchScroll.Begin(view, _rowsScroll, new Rect(0f, 0f, rw, need));
            else GUI.BeginGroup(view);
            // The farewell position is taken in panel coordinates before x and y become local to
            // the group or scroll view.
            float ar = y + have;
            x = 0f; y = 0f; w = rw;
            for (int i = 0; i < _rows.Count; i++)
            {
                NpcDialogRow row = _rows[i];
                bool prev = GUI.enabled;
                GUI.enabled = row.Enabled;
                // Enabled is checked again after the click, so a disabled row never sets a choice.
                if (UiButton.Large(new Rect(x, y, w, Row), row.Label) && row.Enabled)
                {
                    _picked = row.Function;
                    _pickedQuest = row.QuestId;
                    _pickedHard = row.Hard;
                    _pickedRepair = row.Repair;
                    _pickedExchange = row.Exchange;
                    _pickedStorage = row.Storage;
                    _pickedEvent = row.EventId;
                }
                GUI.enabled = prev;
                y += Row;
                if (!row.Enabled && row.Reason.Length > 0)
                {
                    GUI.Label(new Rect(x + 8f, y, w - 8f, ReasonHeight), row.Reason, _dimStyle);
                    y += ReasonHeight + 2f;
                }
                else y += RowGap;
            }
            // Closes whichever container was opened above.
            if (scroll) TouchScroll.End(true); else GUI.EndGroup();
            if (UiButton.Large(new Rect(r.x + Pad, ar, r.width - (Pad * 2f), FarewellHeight), Loc.T("Tạm biệt"))) Close();
        }

        GUIStyle _titleStyle, _helloStyle, _dimStyle;

        void EnsureStyles()
        {
            // Once built, only the touch-dependent font sizes are refreshed on each call; 0 gives
            // the greeting the skin's default size.
            if (_titleStyle != null)
            {
                _helloStyle.fontSize = Big ? 21 : 0;
                _dimStyle.fontSize = Big ? 20 : 13;
                return;
            }
            _titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 18, alignment = TextAnchor.MiddleCenter };
            _helloStyle = new GUIStyle(GUI.skin.label) { wordWrap = true };
            _helloStyle.normal.textColor = UiInk.Text;
            _dimStyle = new GUIStyle(GUI.skin.label) { fontSize = 13 };
            _dimStyle.normal.textColor = UiInk.Dim;
            _dimStyle.wordWrap = false;
            _dimStyle.clipping = TextClipping.Overflow;
            // Recurses once so the new styles get those sizes.
            EnsureStyles();
        }
    }
}
