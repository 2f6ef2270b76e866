namespace Melbedor.Client.View.Panels
{
    using System;
    using System.Collections.Generic;
    using Melbedor.Client.View.Framework;
    using Melbedor.Client.View.World;
    using Melbedor.Shared.Combat;
    using Melbedor.Shared.Ids;
    using Melbedor.Shared.Localization;
    using Melbedor.Shared.Protocol;
    using UnityEngine;

    /// <summary>
    /// Another player's sheet. The left half shows the name, class, guild, the portrait and what
    /// they have on; the right half shows the stats the server sent. What is worn travels with the
    /// first answer; an item's details follow separately.
    /// </summary>
    public sealed class PlayerInfoPanel : IPanel
    {
        /// <summary>
        /// Each answer rebuilds the worn slots from scratch and leaves _details alone; those are
        /// cleared only by Open.
        /// </summary>
        public const int WindowId = 9104;
        private const float Pad = 12f;
        private const float HeaderRow = 20f;
        private const float PortraitSize = 146f;

        private readonly UiWindow _window = new UiWindow(WindowId, 640f, 360f);
        private readonly CharacterDetailPanel _detail = new CharacterDetailPanel();
        private readonly CharacterPortrait _portrait = new CharacterPortrait(false);

        private PlayerInfoPacket _info;
        private bool _hasInfo;
        private bool _closeRequested;
        // Set from the server's answer.
        private bool _online = true;
        private SlotView[] _worn = new SlotView[0];
        private int _openSlot = -1;
        private readonly Dictionary<int, ItemDetailPacket> _details = new Dictionary<int, ItemDetailPacket>();

        private GUIStyle _nameStyle;
        private GUIStyle _dimStyle;

        /// <summary>
        /// The 320-wide left half plus the 344-wide right half laid out in DrawBody.
        /// </summary>
        public static float Width { get { return 664f; } }

        /// <summary>Takes the details of one worn item and the gems set into it.</summary>
        public void ApplyDetail(ItemDetailPacket packet)
        {
            // Only details of worn items are kept; anything else is dropped.
            if (!packet.Equipped) return;
            // Kept even when the slot is out of range or empty, so the card and the glow lookup
            // can still find it by slot.
            _details[packet.Slot] = packet;
            // _worn is empty before the answer, and its length follows the item catalog, so an
            // index past it is skipped.
            if (packet.Slot < _worn.Length && !_worn[packet.Slot].IsEmpty)
            {
                // A detail for a missing item sets the gems to zero rather than leaving stale
                // ones.
                _worn[packet.Slot].Gems = packet.Found ? GemPack.Of(packet.Holes) : (ushort)0;
            }
        }

        /// <summary>
        /// The glow tier the enhancement in <paramref name="detail"/> earns. Nothing at zero,
        /// for a missing item, or before the catalog is loaded.
        /// </summary>
        private static GlowTier GlowFor(ItemDetailPacket detail)
        {
            // Zero permille or a missing item gives no glow, and so does a catalog that is not
            // loaded yet.
            if (!detail.Found || detail.EnhancePermille == 0 || !GlowCatalog.IsLoaded) return null;
            // Permille becomes a plain ratio, e.g. 2500 becomes 2.5.
            return GlowCatalog.Current.For(detail.EnhancePermille / 1000.0);
        }
        public UiWindow Window { get { return _window; } }

        /// <summary>True when the open window is under the mouse.</summary>
        public bool ContainsMouse(Vector2 mouse) { return _window.Visible && _window.ContainsMouse(mouse); }
        public bool Visible { get { return _window.Visible; } }

        /// <summary>The entity the open page is OF, 0 while a page opened by name is waiting for its answer to name it.</summary>
        public int EntityId { get; private set; }

        /// <summary>Hides the page and forgets whose it was.</summary>
        public void Close()
        {
            _window.Visible = false;
            // Back to 0, so with the window hidden no answer is matched by id.
            EntityId = 0;
            _hasInfo = false;
            _worn = new SlotView[0];
        }

        /// <summary>
        /// Opens a page that owns nothing yet. The answer completes it (see <see cref="Apply"/>); until
        /// then <see cref="WaitingFor"/> reads the name it was opened with.
        /// </summary>
        public void Open(int entityId, string name)
        {
            // 0 for a page opened by name; Apply then adopts the id from the first answer whose
            // name matches.
            EntityId = entityId;
            _hasInfo = false;
            _online = true;
            // What was worn on a previous page must not carry over to this one.
            _worn = new SlotView[0];
            _details.Clear();
            _openSlot = -1;
            // Clears every field from the previous page, so nothing stale is drawn before the
            // answer arrives.
            _info = default(PlayerInfoPacket);
            // The name is kept for WaitingFor and for matching in Apply; null becomes "" so both
            // comparisons still work.
            _info.Name = name ?? "";
            _window.Visible = true;
            // Centred only at the first open.
            _window.PlaceCentredOnce(Mathf.Max(CharacterDetailPanel.NaturalHeight, CharacterPanel.NaturalHeight));
        }

        /// <summary>True when a searched page is still waiting for its answer, which names <paramref name="name"/>.</summary>
        public bool WaitingFor(string name)
        {
            // Matches ignoring case, and only while the page is visible and still has no answer.
            return _window.Visible && !_hasInfo && string.Equals(_info.Name, name ?? "", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Fills in the answer, or declines one for somebody else. A page opened by a player search
        /// carries no id (there is no entity behind a name in a list), so the first answer to arrive
        /// names the person it was for and the page is theirs from then on.
        /// </summary>
        public void Apply(PlayerInfoPacket packet, List<ValueTuple<byte, ItemKind, ushort>> worn)
        {
            if (EntityId != 0)
            {
                // Once a page has an id, answers for other entities are ignored.
                if (packet.EntityId != EntityId) return;
            }
            else if (!string.Equals(packet.Name, _info.Name, System.StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            else
            {
                // First matching answer by name: the page takes that entity's id, and later
                // answers must match it.
                EntityId = packet.EntityId;
            }

            _info = packet;
            _hasInfo = true;
            _online = packet.Online;
            // With the item catalog not loaded there are no slots, so every worn row is dropped.
            int slots = ItemCatalog.IsLoaded ? ItemCatalog.Current.Slots().Count : 0;
            _worn = new SlotView[slots];
            for (int i = 0; i < worn.Count; i++)
            {
                var row = worn[i];
                // Rows past the catalog's slot count are dropped; a repeated slot keeps the last
                // row.
                if (row.Item1 < slots) _worn[row.Item1] = new SlotView { Kind = row.Item2, Id = row.Item3, Quantity = 1, Durability = 1 };
            }
        }

        /// <inheritdoc />
        public string Name { get { return global::Melbedor.Shared.Localization.Loc.T("thông tin người chơi"); } }

        public void BringToFront() { _window.BringToFront(); }

        public void Tick()
        {
            // Close runs here instead of from the close button, so state that Draw reads is not
            // reset halfway through an IMGUI pass.
            if (!_closeRequested) return;
            _closeRequested = false;
            Close();
        }

        public void Draw()
        {
            if (!_window.Visible) return;
            EnsureStyles();

            // Tall enough for the stats half and for the header rows above the worn ring.
            float need = Mathf.Max(CharacterDetailPanel.NaturalHeight,
                Pad * 2f + HeaderRow * 2f + CharacterPanel.RingHalfHeight * 2f + Pad);
            // With Pad 12 and HeaderRow 20 the ring side needs 24 + 40 + 12 = 76 plus the ring's
            // full height.
            _window.Resize(Width, need);
            _window.ClampToScreen();
            _window.Draw(Loc.T("Thông tin nhân vật"), DrawBody);
        }

        private void DrawBody(int id)
        {
            float height = _window.Height;
            var left = new Rect(0f, 0f, 320f, height);
            var right = new Rect(320f, 0f, 344f, height);

            DrawLeft(left, height);

            if (_hasInfo)
            {
                // Stats appear only after the answer; until then a waiting label stands in for
                // them.
                _detail.Draw(right, _info.Stats, true, _info.Name, ClassName, FactionName, _info.Sex, _info.Level);
            }
            else
            {
                GUI.Label(new Rect(right.x + Pad, 36f, right.width - Pad * 2f, HeaderRow),
                    Loc.T("Đang hỏi máy chủ..."), _dimStyle);
            }

            CharacterPanel.DrawSeam(height);

            // The close button is placed against the whole window, not just one half.
            if (PanelStack.CloseButton(new Rect(0f, 0f, Width, height)))
            {
                _closeRequested = true;
            }

            UiWindow.DragBar();
        }

        /// <summary>Feeds the portrait while the page is open. <paramref name="target"/> is null when the player is not in view, where everything comes from the answer.</summary>
        public void RenderPortrait(EntityView target)
        {
            if (target != null)
            {
                // A player in view is drawn from their live entity, so the answer is not used.
                _portrait.Render(AvatarLook.Of(target), _window.Visible);
                return;
            }
            // Not in view: what they wear comes off the answer.
            if (_hasInfo) _portrait.Render(LookFromInfo(), _window.Visible);
        }

        private AvatarLook LookFromInfo()
        {
            var look = new AvatarLook { Faction = _info.Faction, Sex = _info.Sex };
            for (int i = 0; i < _worn.Length; i++)
            {
                SlotView slot = _worn[i];
                if (slot.IsEmpty) continue;
                ItemDetailPacket detail;
                // Glow needs the item's details; until they arrive the piece is shown without it.
                GlowTier glow = _details.TryGetValue(i, out detail) ? GlowFor(detail) : null;
                if (slot.Kind == ItemKind.Weapon) { look.WeaponItemId = slot.Id; if (glow != null) { look.WeaponGlowSprite = glow.WeaponSprite; look.WeaponGlowAnim = glow.WeaponAnim; } continue; }
                // Only weapons and armor change the look; other worn kinds are skipped.
                if (slot.Kind != ItemKind.Armor) continue;
                ItemDefinition armor = ItemStatsText.Armor(slot.Id);
                // An armor id the catalog does not know is skipped.
                if (armor == null) continue;
                // Only the "Ao" piece carries armor glow; "Mu" sets the hat with no glow. A later
                // piece with the same key overwrites an earlier one.
                if (armor.Slot.Key == "Ao") { look.ArmorItemId = slot.Id; if (glow != null) { look.ArmorGlowSprite = glow.ArmorSprite; look.ArmorGlowAnim = glow.ArmorAnim; } }
                else if (armor.Slot.Key == "Mu") look.HatItemId = slot.Id;
            }
            return look;
        }

        public void Dispose() { _portrait.Dispose(); }

        /// <summary>Name, level, class and guild, then the portrait inside the ring of worn items.</summary>
        private void DrawLeft(Rect area, float height)
        {
            GUI.BeginGroup(area);
            // The header starts at 24, twice the padding.
            float y = Pad * 2f;
            GUI.Label(new Rect(Pad, y, area.width - Pad * 2f, HeaderRow), _info.Name + Loc.T("   cấp ") + _info.Level, _nameStyle);
            y += HeaderRow;
            GUI.Label(new Rect(Pad, y, area.width - Pad * 2f, HeaderRow), Subtitle(), _dimStyle);
            y += HeaderRow;

            // Middle of the space below the headers, less the bottom pad: height 360 and y 64 give
            // 64 + (360 − 64 − 12) × 0.5 = 206.
            float centreY = y + (height - y - Pad) * 0.5f;
            float centreX = area.width * 0.5f;
            DrawPortrait(centreX, centreY);

            int hover;
            Vector2 lens = ItemInfoPopup.Shift(area.position, _window.Origin);
            int clicked = CharacterPanel.DrawWornRing(_worn, centreX, centreY, true, lens, out hover);
            if (ItemInfoPopup.HoverPreview)
            {
                // Resting on a piece shows its card.
                _openSlot = hover;
            }
            else if (clicked >= 0)
            {
                // Clicking the open slot again closes its card; clicking another slot switches to
                // it.
                _openSlot = _openSlot == clicked ? -1 : clicked;
            }

            // A stale slot index can outlast a shorter _worn, so it is checked against the current
            // length.
            if (_openSlot >= 0 && _openSlot < _worn.Length)
            {
                ItemDetailPacket detail;
                // The card is shown even before the details arrive; have tells it whether they are
                // there.
                bool have = _details.TryGetValue(_openSlot, out detail);
                Rect socket = ItemInfoPopup.Shift(CharacterPanel.WornSlotRect(_openSlot, centreX, centreY), lens);
                // A hover card has no buttons; a pinned card carries only a close button.
                if (ItemInfoPopup.HoverPreview)
                {
                    ItemInfoPopup.Show(socket, _worn[_openSlot], have, detail, true, false, null, false);
                }
                else
                {
                    // The id is offset by slot, so each slot's pinned card gets its own id.
                    ItemInfoPopup.ShowPinned(socket, 2000 + _openSlot, _worn[_openSlot], have, detail,
                        new[] { Loc.T("Đóng") }, pick => { _openSlot = -1; }, -1, -1, null, true, false, null);
                }
            }
            // A pinned card closes on a click outside both the card and this half.
            if (!ItemInfoPopup.HoverPreview && _openSlot >= 0 && !ItemInfoPopup.Under(ItemInfoPopup.Shift(Event.current.mousePosition, lens)) && GuiShield.EatOutside(new Rect(0f, 0f, area.width, height)))
            {
                _openSlot = -1;
            }
            GUI.EndGroup();
        }

        /// <summary>The live avatar at the ring's centre, or a faint placeholder until it has rendered.</summary>
        private void DrawPortrait(float centreX, float centreY)
        {
            var portrait = new Rect(centreX - PortraitSize * 0.5f, centreY - PortraitSize * 0.5f, PortraitSize, PortraitSize);
            if (_portrait.Texture != null)
            {
                CharacterPanel.DrawRingPortrait(_portrait, centreX, centreY);
            }
            else
            {
                // The previous colour is restored so later drawing is not tinted.
                var prev = GUI.color;
                GUI.color = new Color(0.35f, 0.2f, 0.05f, 0.18f);
                GUI.DrawTexture(portrait, Texture2D.whiteTexture);
                GUI.color = prev;
            }
        }

        /// <summary>Class and guild under the name, empty until the answer arrives.</summary>
        private string Subtitle()
        {
            if (!_hasInfo) return "";
            var parts = new List<string>(4);
            if (ClassName.Length > 0) parts.Add(ClassName);
            // The guild is shown in angle brackets; with neither class nor guild the line is
            // empty.
            if (!string.IsNullOrEmpty(_info.GuildName)) parts.Add("<" + _info.GuildName + ">");
            return string.Join("  ·  ", parts.ToArray());
        }

        // ---- styles & labels ------------------------------------------------

        private string ClassName
        {
            get
            {
                // Empty until the id catalog is loaded.
                if (!IdCatalog.IsLoaded) return "";
                // The advanced role when there is one, otherwise the base class.
                return _info.Role.IsNone ? IdCatalog.Current.BaseClasses.DisplayName(_info.BaseClass) : IdCatalog.Current.Roles.DisplayName(_info.Role);
            }
        }

        private string FactionName
        {
            // Empty before the catalog loads and for a player with no faction.
            get { return IdCatalog.IsLoaded && !_info.Faction.IsNone ? IdCatalog.Current.Factions.DisplayName(_info.Faction) : ""; }
        }
        private void EnsureStyles()
        {
            // Built on first Draw, because GUI.skin can only be read during an OnGUI pass.
            if (_nameStyle != null) return;
            _nameStyle = new GUIStyle(GUI.skin.label);
            _nameStyle.fontStyle = FontStyle.Bold;
            _nameStyle.normal.textColor = UiInk.Text;
            _dimStyle = new GUIStyle(GUI.skin.label);
            _dimStyle.fontSize = 13;
            _dimStyle.normal.textColor = UiInk.Dim;
        }
    }
}
