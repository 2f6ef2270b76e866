using System;
using System.Collections.Generic;
using UnityEngine;
using Melbedor.Client.Net;
using Melbedor.Client.View.Framework;
using Melbedor.Shared.Auth;
using Melbedor.Shared.Localization;

namespace Melbedor.Client.View.Screens
{
    /// <summary>
    /// The <b>server select</b> screen: every world of the realm, coloured by the
    /// state each is in. Choosing a world to sign in to is all this does.
    /// </summary>
    public sealed class ServerSelectScreen
    {
        private const float Width = 480f;
        private const float Pad = 14f;
        private const float FooterHeight = 36f;

        /// Breathing room from the panel wall to the Refresh button on the bottom
        /// rod — keeps the click target clear of the decorated border.
        private const float RodRoom = 10f;
        private const int Columns = 3;
        private const float CellHeight = 31f;
        private const float Gap = 7f;
        private const int VisibleRows = 3;
        private const float BarRoom = 14f;

        private const float DotSize = 8f;
        private static readonly Color SmallOnDark = new Color(1f, 0.95f, 0.82f);
        private static readonly Color LinkOnDark = new Color(1f, 0.9f, 0.68f);

        private static readonly Color Online = new Color(0.35f, 0.95f, 0.4f);
        private static readonly Color Offline = new Color(1f, 0.25f, 0.2f);
        private static readonly Color DotRim = new Color(0.1f, 0.05f, 0.02f, 0.9f);

        private readonly List<ServerSummaryDto> _servers = new List<ServerSummaryDto>();
        private ServerSummaryDto _last;
        private Vector2 _scroll;
        private bool _received;
        private ServerSummaryDto _chosen;
        private bool _refresh;

        private GUIStyle _name;
        private GUIStyle _small;
        private GUIStyle _link;

        private string _notice = "";

        public bool Loading { get; set; }

        /// <summary>
        /// Takes the realm's servers in the order given, with the world signed in to
        /// last moved to the front. Closed worlds are listed rather than hidden: you
        /// can see them, you cannot enter.
        /// </summary>
        public void SetServers(ServerSummaryDto[] servers, string lastServerId)
        {
            _servers.Clear();
            // A null array gives an empty list but still counts as received, so the spinner gives
            // way to the empty-list text.
            if (servers != null) _servers.AddRange(servers);
            _received = true;
            // This is -1 when there is no last id or it is not in the list; _last is then null and
            // nothing moves. A world at index 0 is already in front.
            var at = string.IsNullOrEmpty(lastServerId) ? -1 : _servers.FindIndex(s => s.serverId == lastServerId);
            // This is the same object that sits in _servers; DrawServer finds it by
            // ReferenceEquals.
            _last = at >= 0 ? _servers[at] : null;
            if (at > 0)
            {
                _servers.RemoveAt(at);
                _servers.Insert(0, _last);
            }

            // A fresh list is the answer to a refresh that may have been asked for
            // by the very press that put this up — leaving that notice on would pop
            // back the instant this lands, undoing the dismissal.
            _notice = "";
        }

        /// <summary>
        /// Reports a choice once, then clears it.
        /// </summary>
        public bool TakeChoice(out ServerSummaryDto server)
        {
            server = _chosen;
            _chosen = null;
            return server != null;
        }

        public bool TakeRefresh()
        {
            var asked = _refresh;
            _refresh = false;
            return asked;
        }

        /// Whether a world of the realm can be entered — the single place the
        /// client decides, so drawing and choosing cannot disagree. <c>online</c>
        /// is the platform's status; anything else this build does not know is
        /// closed, not absent.
        public static bool IsOpen(ServerSummaryDto server)
        {
            // The comparison is case-insensitive, so "Online" and "ONLINE" also count as open.
            return server != null && string.Equals(server.status, "online", StringComparison.OrdinalIgnoreCase);
        }

        /// Shown in a pop-up until it is dismissed.
        public string Error { get; set; } = "";
        private string _dismissedError = "";

        public void Draw()
        {
            // After dismissal, an Error stays hidden until its text changes or it is cleared and
            // set again. Error takes the pop-up ahead of the notice.
            if (Error.Length == 0) _dismissedError = "";
            var box = Error.Length > 0 && Error != _dismissedError ? Error : _notice;
            var alert = box.Length > 0;

            GuiShield.Draw(alert, DrawBody);
            if (!alert) return;

            // Dismissing the notice empties it. Dismissing the error only remembers its text,
            // since Error is set from outside.
            if (!UiFrame.Alert(box, "Thông báo")) return;
            if (box == _notice)
                _notice = "";
            else
                _dismissedError = Error;
        }

        private void DrawBody()
        {
            EnsureStyles();
            UiScale.Apply();
            var safe = UiScale.SafeArea;
            var width = Mathf.Min(Width, safe.width - 20f);
            var none = _servers.Count == 0;
            // Ceiling division: 7 servers in 3 columns give 3 rows.
            var rows = (_servers.Count + Columns - 1) / Columns;
            // Each row is a cell plus a gap, less the last gap: 2 rows give 2 × 38 − 7 = 69. With
            // no servers, 30 leaves room for the empty-list line.
            var gridHeight = rows > 0
                ? rows * (CellHeight + Gap) - Gap
                : none ? 30f : 0f;
            // Capped at three rows, 3 × 38 − 7 = 107; more rows scroll.
            var view = Mathf.Min(gridHeight, VisibleRows * (CellHeight + Gap) - Gap);
            // Header, margins, grid, footer and rod room: with a full view this is 39 + 12 + 107 +
            // 12 + 36 + 10 = 216.
            var height = 39f + 12f + view + 12f + FooterHeight + RodRoom;

            bool panelUp;
            var stackY = UiFrame.StackUnderLogo(safe, height, out panelUp);

            // Only the spinner is shown while there is nothing to list and either a load is
            // running or no list has come yet and no error says why.
            if (none && (Loading || (!_received && Error.Length == 0)))
            {
                BuildInfo.Draw(safe);
                LoadingSpinner.DrawOverlay(new Rect(0, 0, UiScale.Width, UiScale.Height), Loc.T("Đang tải danh sách máy chủ..."), true);
                return;
            }

            var box = new Rect(safe.x + (safe.width - width) * 0.5f, stackY, width, height);
            var onPaper = UiScroll.Paint(box, null);
            _small.normal.textColor = onPaper ? UiInk.Text : SmallOnDark;
            _link.normal.textColor = onPaper ? UiInk.Gold : LinkOnDark;

            var x = box.x + Pad;
            var w = box.width - 2 * Pad;
            var y = box.y + 39f + 12f;

            if (none && !Loading)
            {
                // Left blank when there is an error, which the pop-up already shows.
                GUI.Label(new Rect(x, y + 4, w, 22f), Error.Length > 0 ? "" : Loc.T("Chưa có máy chủ nào."), _small);
            }

            if (rows > 0)
            {
                var scrolls = gridHeight > view;
                var viewport = new Rect(x, y, w, view);
                // Content narrows by 14 only when it scrolls, leaving room for the bar.
                var content = new Rect(0f, 0f, w - (scrolls ? 14f : 0f), gridHeight);
                _scroll = TouchScroll.Begin(viewport, _scroll, content);
                // With a 480 panel and no scrolling, (452 − 14) / 3 = 146 per cell.
                var cellWidth = (content.width - Gap * (Columns - 1)) / Columns;
                for (var i = 0; i < _servers.Count; i++)
                    DrawServer(_servers[i],
                        new Rect((i % Columns) * (cellWidth + Gap), (i / Columns) * (CellHeight + Gap),
                            cellWidth, CellHeight), ReferenceEquals(_servers[i], _last));
                TouchScroll.End(true);
            }

            var footer = UiFrame.Footer(box, FooterHeight);
            // Raised by RodRoom so the button clears the bottom border.
            footer.y -= RodRoom;
            GUI.enabled = !Loading;
            if (GUI.Button(new Rect(footer.center.x - 60, footer.y + 6, 120, 24), Loc.T("Làm mới"), _link))
                _refresh = true;
            GUI.enabled = true;

            BuildInfo.Draw(safe);

            if (Loading)
                LoadingSpinner.DrawOverlay(new Rect(0, 0, UiScale.Width, UiScale.Height), Loc.T("Đang tải danh sách máy chủ..."), true);
        }

        private void DrawServer(ServerSummaryDto server, Rect rect, bool last)
        {
            var open = IsOpen(server);
            var was = GUI.color;
            // Closed worlds are dimmed but stay clickable, so the player is told why they cannot
            // enter.
            if (!open) GUI.color = new Color(1f, 1f, 1f, 0.55f);
            // The world signed in to last is drawn with the Danger button style.
            if (last ? UiButton.Danger(rect, "") : UiButton.Exact(rect, ""))
            {
                if (open)
                    _chosen = server;
                else
                    _notice = Loc.T("Máy chủ ") + Loc.T(server.displayName) + Loc.T(" hiện đang bảo trì.");
            }

            // The name stops short of the dot on the right.
            Shadowed(new Rect(rect.x + RodRoom, rect.y, rect.width - 2 * RodRoom - 8 - 6, rect.height),
                Loc.T(server.displayName), _name);
            // The colour is restored before the dot is drawn, so the dot stays at full strength.
            GUI.color = was;

            // A dot beside the name: green for an open world, red for one that is
            // not (maintenance, or a status this build does not know).
            var dot = new Vector2(rect.xMax - RodRoom - 4, rect.center.y);
            UiShape.Dot(dot, DotSize + 3, DotRim);
            UiShape.Dot(dot, DotSize, open ? Online : Offline);
        }

        private static void Shadowed(Rect rect, string text, GUIStyle style)
        {
            var was = GUI.color;
            // The shadow's alpha is scaled by the current one, so a dimmed cell gets a dimmed
            // shadow.
            GUI.color = new Color(0.15f, 0.08f, 0.02f, 0.85f * was.a);
            GUI.Label(new Rect(rect.x + 1, rect.y + 1, rect.width, rect.height), text, style);
            GUI.color = was;
            GUI.Label(rect, text, style);
        }

        private void EnsureStyles()
        {
            if (_name != null) return;
            _name = new GUIStyle(GUI.skin.label)
                { fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft,
                    clipping = TextClipping.Overflow, wordWrap = false };
            _name.normal.textColor = Color.white;
            _small = new GUIStyle(GUI.skin.label) { fontSize = 14 };
            _small.normal.textColor = SmallOnDark;
            _link = new GUIStyle(GUI.skin.label) { fontSize = 13, alignment = TextAnchor.MiddleCenter };
            _link.normal.textColor = LinkOnDark;
        }
    }
}
