/*
 * Shows a short "combat power ±n" popup after a stats change, drives automatic travel across maps
 * toward a point or an NPC, offers a teleport-or-walk dialog before long trips, and lays out the
 * quest tracker on the HUD. Power changes work in two steps: WatchPowerChange saves a baseline,
 * and the next stats packet within three seconds is compared against it. Travel requests go
 * through TravelOrAsk, which either opens the dialog drawn by DrawTeleportAsk or calls
 * StartAutoTravel. After that, TickAutoTravel uses a breadth-first gate search in NextGate to
 * steer one gate at a time. TrackerRect computes the tracker's placement, and its side-effect
 * flags are read by the hit-test and drawing code.
 */
using System.Collections.Generic;
using Melbedor.Client.View.Framework;
using Melbedor.Client.View.World;
using Melbedor.Shared.Maps;
using Melbedor.Shared.Npcs;
using Melbedor.Shared.Protocol;

namespace Melbedor.Client.Core
{
    public sealed partial class MelbedorClient : UnityEngine.MonoBehaviour
    {
        // Sức chiến vừa lên hay xuống, ghi từ lúc chỉ số cũ về đến lúc mới về.
        private void WatchPowerChange()
        {
            // Without current stats there is no baseline, so no watch window is opened.
            if (!_hasMyStats) return;
            // The baseline and a 3-second deadline are stored; ObservePowerChange ignores packets
            // that arrive after the deadline.
            _powerBefore = _myStats.CombatPower;
            _powerWatchUntil = UnityEngine.Time.time + 3f;
        }

        // So chỉ số mới với chỉ số cũ; đổi được dấu và chỉ sô ghi nhận thì hiện.
        private void ObservePowerChange(CharacterStatsPacket stats)
        {
            // This also covers the case where no watch was started, because the deadline is then 0
            // or already in the past.
            if (UnityEngine.Time.time >= _powerWatchUntil) return;
            // Zeroing the deadline uses up the window, so only the first stats packet after
            // WatchPowerChange is compared.
            _powerWatchUntil = 0f;
            // Example: baseline 1200 and new power 1350 give +150, shown as a gain; a packet with
            // equal power shows nothing and still closes the window.
            int change = stats.CombatPower - _powerBefore;
            if (change == 0) return;
            _powerDelta = change;
            _powerShownAt = UnityEngine.Time.time;
        }

        // Hiện "Lực chiến ±n" phía trên giữa màn hình, bay lên rồi mờ dần.
        private void DrawPowerChangeLayer()
        {
            // Age is measured from when the change was recorded; outside 0..PowerShowSeconds
            // nothing is drawn.
            float age = UnityEngine.Time.time - _powerShownAt;
            if (age < 0f || age > PowerShowSeconds) return;
            // Alpha stays at 1 until the last 0.8 s and then falls linearly; with 0.4 s left it is
            // 0.5.
            _powerAlpha = UnityEngine.Mathf.Clamp01((PowerShowSeconds - age) / 0.8f);
            // These values go into fields because the static window callback DrawPowerChangeWindow
            // reads them during the same GUI pass.
            _powerUp = _powerDelta > 0;
            _powerText = Melbedor.Shared.Localization.Loc.T("Lực chiến ")
                + (_powerUp ? "+" : "−") + Money.Format(UnityEngine.Mathf.Abs(_powerDelta));
            // The size formula here must match the one inside DrawPowerChangeWindow, or the text
            // would not be centred in the window.
            UnityEngine.Vector2 size = PowerChangeStyle().CalcSize(new UnityEngine.GUIContent(_powerText));
            float width = size.x + 8f;
            float height = UnityEngine.Mathf.Max(40f, size.y + 4f);
            // The popup rises 14 units per second; 2 s after showing, it sits 28 units above its
            // start at 36% of the screen height.
            float rise = age * 14f;
            UnityEngine.Rect rect = new UnityEngine.Rect(
                (UiScale.Width - width) * 0.5f, UiScale.Height * 0.36f - rise, width, height);
            // Nên của IMGUI: cửa sổ KHÔNG lấy chiều rộng từ style, phải ghi ở Rect đưa vào.
            UnityEngine.GUI.BringWindowToFront(9122);
            // The same id 9122 is used for both BringWindowToFront calls and for the window, so
            // all three must stay in sync.
            UnityEngine.GUI.Window(9122, rect, DrawPowerChangeWindow,
                UnityEngine.GUIContent.none, UnityEngine.GUIStyle.none);
            UnityEngine.GUI.BringWindowToFront(9122);
        }

        /// <summary>
        /// Draws the text four times in translucent black, offset 2 units left, right, up and down,
        /// to form an outline, then once in colour on top.
        /// </summary>
        private static void DrawPowerChangeWindow(int id)
        {
            // These values are set by DrawPowerChangeLayer earlier in the same frame.
            float alpha = _powerAlpha;
            string text = _powerText;
            UnityEngine.GUIStyle style = PowerChangeStyle();
            UnityEngine.Vector2 len = style.CalcSize(new UnityEngine.GUIContent(text));
            // The local rect starts at the window's origin and uses the same width and height
            // formula as the outer window rect.
            UnityEngine.Rect local = new UnityEngine.Rect(0f, 0f, len.x + 8f,
                UnityEngine.Mathf.Max(40f, len.y + 4f));
            UnityEngine.Color before = UnityEngine.GUI.color;
            // The outline fades with the popup but never goes above 85% opacity.
            UnityEngine.GUI.color = new UnityEngine.Color(0f, 0f, 0f, 0.85f * alpha);
            UnityEngine.GUI.Label(new UnityEngine.Rect(local.x - 2f, local.y, local.width, local.height), text, style);
            UnityEngine.GUI.Label(new UnityEngine.Rect(local.x + 2f, local.y, local.width, local.height), text, style);
            UnityEngine.GUI.Label(new UnityEngine.Rect(local.x, local.y - 2f, local.width, local.height), text, style);
            UnityEngine.GUI.Label(new UnityEngine.Rect(local.x, local.y + 2f, local.width, local.height), text, style);
            // Gold means the power went up; light red means it went down.
            UnityEngine.GUI.color = _powerUp
                ? new UnityEngine.Color(1f, 0.85f, 0.3f, alpha)
                : new UnityEngine.Color(1f, 0.45f, 0.45f, alpha);
            UnityEngine.GUI.Label(local, text, style);
            // Restoring the colour keeps later GUI calls in the frame from being tinted.
            UnityEngine.GUI.color = before;
        }

        /// <summary>
        /// The style is built once on first use and cached, because it copies GUI.skin.label, which
        /// is only available inside GUI code.
        /// </summary>
        private static UnityEngine.GUIStyle PowerChangeStyle()
        {
            if (_powerChangeStyle != null) return _powerChangeStyle;
            _powerChangeStyle = new UnityEngine.GUIStyle(UnityEngine.GUI.skin.label);
            _powerChangeStyle.fontSize = 28;
            _powerChangeStyle.fontStyle = UnityEngine.FontStyle.Bold;
            _powerChangeStyle.alignment = UnityEngine.TextAnchor.MiddleCenter;
            _powerChangeStyle.normal.textColor = UnityEngine.Color.white;
            return _powerChangeStyle;
        }

        /// <summary>
        /// Stops auto-fight and leader following so they do not fight the travel steering,
        /// redirects dungeon maps to their entrance NPC, stores the target and runs one tick at
        /// once so movement starts without waiting for the next update.
        /// </summary>
        private void StartAutoTravel(string mapKey, double x, double y, NpcDefinition npc)
        {
            if (string.IsNullOrEmpty(mapKey)) return;
            _autoFight.Stop();
            StopFollowLeader();
            NpcDefinition entrance = DungeonEntrance(mapKey);
            // After the redirect, the trip goes to the entrance NPC's map and position, and that
            // NPC becomes the final approach target.
            if (entrance != null) { mapKey = entrance.MapKey; x = entrance.X; y = entrance.Y; npc = entrance; }
            _travelMap = mapKey;
            _travelX = (float)x;
            _travelY = (float)y;
            _travelNpc = npc;
            _autoTravel = true;
            TickAutoTravel();
        }

        /// <summary>
        /// Only clears the flag; any move already issued keeps going.
        /// </summary>
        private void StopAutoTravel() { _autoTravel = false; }

        // Cửa vào phó bản, vì người ta đi TỚI PHÓ BẢN chứ không đi tới một miệng hố.
        private NpcDefinition DungeonEntrance(string mapKey)
        {
            // Returns null when either catalog is not loaded, when the map does not belong to a
            // dungeon, or when the player is already inside that same dungeon, so travel within a
            // dungeon is not redirected.
            if (!Melbedor.Shared.Dungeons.DungeonCatalog.IsLoaded || !NpcCatalog.IsLoaded) return null;
            Melbedor.Shared.Dungeons.DungeonDefinition dungeon;
            if (!Melbedor.Shared.Dungeons.DungeonCatalog.Current.TryGetByMap(mapKey, out dungeon)) return null;
            Melbedor.Shared.Dungeons.DungeonDefinition here;
            if (Melbedor.Shared.Dungeons.DungeonCatalog.Current.TryGetByMap(_mapKey, out here) && ReferenceEquals(here, dungeon))
                return null;

            // Prefers an entrance NPC on the current map or one NextGate can reach from here;
            // otherwise it falls back to the first NPC of the dungeon found in the catalog, and
            // returns null if none is found.
            NpcDefinition first = null;
            foreach (string npcKey in dungeon.Npcs)
            {
                NpcDefinition npc;
                if (!NpcCatalog.Current.TryGet(npcKey, out npc)) continue;
                if (npc.MapKey == _mapKey || NextGate(_mapKey, npc.MapKey) != null) return npc;
                if (first == null) first = npc;
            }
            return first;
        }

        /// <summary>
        /// Marks the move as automatic by setting _autoSteering only for the duration of the
        /// CommandMove call.
        /// </summary>
        private void Steer(UnityEngine.Vector3 destination)
        {
            _autoSteering = true;
            CommandMove(destination);
            _autoSteering = false;
        }

        /// <summary>
        /// Called repeatedly while travelling; if the player entity is missing, travel stays active
        /// and simply waits, but death ends it.
        /// </summary>
        private void TickAutoTravel()
        {
            if (!_autoTravel) return;
            EntityView me = _world != null ? _world.Get(_myEntityId) : null;
            if (me == null) return;
            if (!me.IsAlive) { StopAutoTravel(); return; }

            // On the target map no gate is needed: travel stops and one last move goes to the NPC
            // or to the stored point.
            if (_mapKey == _travelMap)
            {
                StopAutoTravel();
                if (_travelNpc != null)
                {
                    // Đã tới nơi: đi tiếp tới NPC, không cần cổng nào nữa.
                    _autoSteering = true;
                    ApproachNpc(_travelNpc);
                    _autoSteering = false;
                }
                else Steer(WorldView.ToWorld(_travelX, _travelY));
                return;
            }

            // Only the first gate of the route is steered to; after the map change, the next tick
            // searches again from the new map.
            MapGate first = NextGate(_mapKey, _travelMap);
            if (first == null) { StopAutoTravel(); ShowNotice(Melbedor.Shared.Localization.Loc.T("Không tìm được đường tới đó.")); return; }
            UnityEngine.Vector3 waypoint = WorldView.ToWorld((float)first.X, (float)first.Y);
            // Skips re-issuing the move when the current move target is already within 0.1 units
            // (squared 0.01) of this gate.
            if (_moveTarget.HasValue && (_moveTarget.Value - waypoint).sqrMagnitude <= 0.01f) return;
            Steer(waypoint);
        }

        // Cổng ĐẦU TIÊN trên đường ngắn nhất tới zone đích, đi từ vị trí THỰC TẾ hiện đến
        // bây giờ. Đi bằng vị trí cũ thì đang ở giữa lối mà tưởng còn ở miệng lối cũ.
        private MapGate NextGate(string fromKey, string toKey)
        {
            if (!MapCatalog.IsLoaded) return null;
            MapDefinition start;
            if (!MapCatalog.Current.TryGet(fromKey, out start)) return null;

            float sx, sy;
            WorldView.ToServer(_intendedPosition, out sx, out sy);
            // Each entry holds a map, the spot where the player stands on it, and the first gate
            // of the route that reached it.
            var frontier = new Queue<(MapDefinition map, float x, float y, MapGate first)>();
            // Maps are marked visited when queued, so each map is expanded at most once. The start
            // map is marked too, so fromKey equal to toKey returns null.
            var visited = new HashSet<string> { start.Key };
            frontier.Enqueue((start, sx, sy, null));
            while (frontier.Count > 0)
            {
                (MapDefinition map, float x, float y, MapGate first) = frontier.Dequeue();
                foreach (MapGate gate in map.Gates())
                {
                    MapDefinition next = gate.ToMap;
                    if (next == null || visited.Contains(next.Key)) continue;
                    // A gate counts only if it can be walked to from the entry spot on this map's
                    // grid; a map with no grid treats every gate as reachable.
                    if (map.Grid != null && !map.Grid.Connected(x, y, (float)gate.X, (float)gate.Y)) continue;
                    visited.Add(next.Key);

                    // Example: from A, gate g1 leads to B and g1 is stored; from B, gate g2 leads
                    // to C, and if C is the target, g1 is returned, not g2.
                    MapGate first0 = first ?? gate;
                    if (next.Key == toKey) return first0;

                    // In the next map, connectivity is tested from the gate's own arrival point
                    // when it has one, or from the map's entry point otherwise.
                    float arriveX = (float)(gate.HasArrival ? gate.ToX : next.EntryX);
                    float arriveY = (float)(gate.HasArrival ? gate.ToY : next.EntryY);
                    frontier.Enqueue((next, arriveX, arriveY, first0));
                }
            }
            // Returned when the map catalog or start map is missing, or when no walkable chain of
            // gates reaches the target.
            return null;
        }

        // Ô chứa một bản đồ; mỗi bản đồ nằm trong ĐÚNG MỘT ô.
        private static bool FindWorldNode(string mapKey, out int realm, out int node)
        {
            // Both outputs are -1 whenever the method returns false.
            realm = node = -1;
            if (!WorldMapCatalog.IsLoaded) return false;
            var realms = WorldMapCatalog.Current.Realms;
            // A linear scan over every realm and node; the first node whose map key matches wins.
            for (int r = 0; r < realms.Count; r++)
                for (int n = 0; n < realms[r].Nodes.Count; n++)
                    if (realms[r].Nodes[n].MapKey == mapKey) { realm = r; node = n; return true; }
            return false;
        }

        /// <summary>
        /// Applies the same dungeon-entrance redirect as StartAutoTravel, then decides between
        /// asking about a teleport and walking straight away.
        /// </summary>
        private void TravelOrAsk(string mapKey, double x, double y, NpcDefinition npc,
            Melbedor.Shared.Quests.QuestDefinition quest = null, bool accepted = false)
        {
            if (string.IsNullOrEmpty(mapKey)) return;
            NpcDefinition entrance = DungeonEntrance(mapKey);
            if (entrance != null) { mapKey = entrance.MapKey; x = entrance.X; y = entrance.Y; npc = entrance; }
            int r, n;
            // The dialog is offered only for a different map, when world travel is allowed, when
            // the target has a world-map node and when the current map belongs to a realm; r and n
            // are read only in this branch, where FindWorldNode has set them.
            if (mapKey != _mapKey && CanWorldTravel() && FindWorldNode(mapKey, out r, out n) && WorldMapCatalog.Current.RealmOf(_mapKey) >= 0)
            {
                // The whole request is parked in the _ask fields; DrawTeleportAsk reads them on
                // later GUI passes and passes them to StartAutoTravel once the player chooses.
                _teleportAsk = true;
                _askMap = mapKey;
                _askX = x;
                _askY = y;
                _askNpc = npc;
                _askRealm = r;
                _askNode = n;
                _askQuest = quest;
                _askAccepted = accepted;
                return;
            }
            StartAutoTravel(mapKey, x, y, npc);
        }

        // Hỏi trước: dùng đá hay đi bộ. Đi bộ mặc định, nhấn ra ngoài là huỷ.
        private void DrawTeleportAsk(UnityEngine.Rect safe)
        {
            // The dialog closes silently if the player already reached the target map, if the
            // world map is showing, if the catalog is gone or if any panel or menu is open.
            if (!_teleportAsk) return;
            if (_askMap == _mapKey || _worldMap.Visible || !WorldMapCatalog.IsLoaded || _panels.AnyOpen || _panels.AnyMenuOpen)
            { _teleportAsk = false; return; }
            WorldMapNode target = WorldMapCatalog.Current.NodeAt(_askRealm, _askNode);
            if (target == null) { _teleportAsk = false; return; }

            // Touch layouts get a wider box, larger fonts and taller buttons.
            bool big = Melbedor.Client.View.Framework.TouchMenu.Wanted;
            float width = UnityEngine.Mathf.Min(big ? 500f : 400f, safe.width - UnderActionApart);
            float textWidth = width - 28f;
            float buttonHeight = big ? 56f : 32f;
            UnityEngine.GUIStyle title = TeleportAskTitleStyle();
            UnityEngine.GUIStyle body = TeleportAskStyle();
            // Font sizes are written into the shared cached styles on every call, so they follow
            // the current touch mode.
            title.fontSize = big ? 24 : 18;
            body.fontSize = big ? 20 : 14;

            int tickets = TicketCount();
            string destination = _askNpc != null ? _askNpc.DisplayName + " (" + target.DisplayName + ")" : target.DisplayName;
            // A nonzero VIP count makes the teleport free; a negative count is shown as unlimited
            // and a positive one as the number of uses left.
            bool free = _vipFreeTeleports != 0;
            string question = free
                ? Melbedor.Shared.Localization.Loc.T("Dịch chuyển miễn phí (VIP) tới ") + destination + Melbedor.Shared.Localization.Loc.T("?\nHôm nay còn ") + (_vipFreeTeleports < 0 ? Melbedor.Shared.Localization.Loc.T("không giới hạn") : _vipFreeTeleports + Melbedor.Shared.Localization.Loc.T(" lượt")) + "."
                : Melbedor.Shared.Localization.Loc.T("Dùng 1 Đá Dịch Chuyển để tới ") + destination + Melbedor.Shared.Localization.Loc.T("?\nĐang có ") + tickets + Melbedor.Shared.Localization.Loc.T(" viên.");

            // Luôn trình bày cùng một kiểu: TÊN NHIỆM VỤ (vàng), rồi phần kể chuyện (xám),
            // rồi CẦN LÀM GÌ (xanh).
            string questTitle = _askQuest != null ? _askQuest.DisplayName : "";
            // With no quest, all three quest parts are empty, so their heights are 0 and they are
            // not drawn.
            string story = _askQuest != null ? AskStory(_askQuest) : "";
            string todo = _askQuest != null ? AskTodo(_askQuest) : "";
            float h1 = questTitle.Length > 0
                ? UnityEngine.Mathf.Ceil(title.CalcHeight(new UnityEngine.GUIContent(questTitle), textWidth)) + 6f
                : 0f;
            // Phần kể chuyện ngắn tới đâu cũng được, bớt nó trước tiên để không đẩy nút ra khỏi màn hình.
            float h2 = story.Length > 0
                ? UnityEngine.Mathf.Ceil(body.CalcHeight(new UnityEngine.GUIContent(story), textWidth)) + 8f
                : 0f;
            float h3 = todo.Length > 0
                ? UnityEngine.Mathf.Ceil(body.CalcHeight(new UnityEngine.GUIContent(todo), textWidth)) + 10f
                : 0f;
            float h4 = UnityEngine.Mathf.Ceil(body.CalcHeight(new UnityEngine.GUIContent(question), textWidth));
            float chrome = 14f + h1 + h3 + h4 + 12f + buttonHeight + 14f;
            // Example: with a safe height of 400 and a frame of 300, the story is capped at 84; if
            // the frame alone leaves no room, the story gets 0 and is skipped.
            h2 = UnityEngine.Mathf.Min(h2, UnityEngine.Mathf.Max(0f, safe.height - 16f - chrome));
            float height = chrome + h2;
            // The box is centred horizontally and placed at 45% of the spare vertical space, but
            // never closer than 8 units to the top of the safe area.
            _askRect = new UnityEngine.Rect(
                safe.x + (safe.width - width) * 0.5f, safe.y + UnityEngine.Mathf.Max(8f, (safe.height - height) * 0.45f),
                width, height);

            UnityEngine.Event e = UnityEngine.Event.current;
            // A click outside the box is checked before anything is drawn, so it closes the dialog
            // in the same pass.
            if (e.type == UnityEngine.EventType.MouseDown && !_askRect.Contains(e.mousePosition))
            { _teleportAsk = false; return; }
            UnityEngine.GUI.Box(_askRect, UnityEngine.GUIContent.none);
            UnityEngine.GUI.Box(_askRect, UnityEngine.GUIContent.none);

            float x = _askRect.x + 14f;
            float y = _askRect.y + 14f;
            UnityEngine.Color before = UnityEngine.GUI.color;
            if (h1 > 0f)
            {
                UnityEngine.GUI.color = new UnityEngine.Color(1f, 0.82f, 0.35f);
                UnityEngine.GUI.Label(new UnityEngine.Rect(x, y, textWidth, h1), questTitle, title);
                UnityEngine.GUI.color = before;
                y += h1;
            }
            if (h2 > 0f)
            {
                UnityEngine.GUI.color = new UnityEngine.Color(0.86f, 0.84f, 0.8f);
                // h2 includes an 8-unit gap below the story, so the label itself is 8 shorter.
                UnityEngine.GUI.Label(new UnityEngine.Rect(x, y, textWidth, h2 - 8f), story, body);
                UnityEngine.GUI.color = before;
                y += h2;
            }
            if (h3 > 0f)
            {
                UnityEngine.GUI.color = new UnityEngine.Color(0.6f, 0.95f, 0.65f);
                UnityEngine.GUI.Label(new UnityEngine.Rect(x, y, textWidth, h3), todo, body);
                UnityEngine.GUI.color = before;
                y += h3;
            }
            UnityEngine.GUI.Label(new UnityEngine.Rect(x, y, textWidth, h4), question, body);

            // Both buttons share the text width, with an 8-unit gap between them.
            float buttonWidth = (textWidth - 8f) * 0.5f;
            float buttonY = _askRect.yMax - 14f - buttonHeight;
            if (UiButton.Large(new UnityEngine.Rect(x, buttonY, buttonWidth, buttonHeight), free ? Melbedor.Shared.Localization.Loc.T("Miễn phí") : Melbedor.Shared.Localization.Loc.T("Dùng đá")))
            {
                _teleportAsk = false;
                // The travel request goes to the server only when the teleport is free or a ticket
                // is held, and only if the player has an entity id.
                if ((free || tickets > 0) && _myEntityId != 0)
                {
                    var writer = new PacketWriter(_sendBuffer);
                    new WorldTravelIntentPacket
                    {
                        // Realm and node are narrowed to a byte and a ushort for the packet; an
                        // NPC target sends its key, otherwise an empty key.
                        Realm = (byte)_askRealm, Node = (ushort)_askNode,
                        NpcKey = _askNpc != null ? _askNpc.Key : ""
                    }.Write(ref writer);
                    _transport.SendReliable(writer.Written());
                }
                // Auto travel starts in every case, so without a ticket this button acts the same
                // as walking.
                StartAutoTravel(_askMap, _askX, _askY, _askNpc);
            }
            // Walking skips the packet and only starts auto travel.
            if (UiButton.Large(new UnityEngine.Rect(x + buttonWidth + 8f, buttonY, buttonWidth, buttonHeight), Melbedor.Shared.Localization.Loc.T("Chạy bộ")))
            { _teleportAsk = false; StartAutoTravel(_askMap, _askX, _askY, _askNpc); }
        }

        // Phần kể chuyện: lời dẫn sau khi NHẬN, lời mời trước khi nhận.
        private string AskStory(Melbedor.Shared.Quests.QuestDefinition quest)
        {
            // Uses the progress text only when the quest is accepted and that text is not empty;
            // otherwise it uses the offer text, and a null result becomes an empty string.
            string raw = _askAccepted && !string.IsNullOrEmpty(quest.ProgressText) ? quest.ProgressText : quest.OfferText;
            return raw ?? "";
        }

        // CẦN LÀM GÌ, nêu đúng và đủ.
        private string AskTodo(Melbedor.Shared.Quests.QuestDefinition quest)
        {
            // Before acceptance, the player is told to visit the giver, followed by the first
            // objective at progress 0.
            if (!_askAccepted)
                return Melbedor.Shared.Localization.Loc.T("Cần làm: tới ") + Melbedor.Client.View.Panels.NpcFunctionText.NpcName(quest.GiverKey) + Melbedor.Shared.Localization.Loc.T(" nhận nhiệm vụ.\nSau đó: ") + Melbedor.Client.View.Panels.NpcFunctionText.Objective(quest, 0);
            // A ready quest points the player to the NPC where it is handed in.
            if (Ready(quest))
                return Melbedor.Shared.Localization.Loc.T("Cần làm: đã đủ — về trả ở ") + Melbedor.Client.View.Panels.NpcFunctionText.NpcName(quest.SubmitKey) + ".";
            string todo = Melbedor.Shared.Localization.Loc.T("Cần làm: ") + Melbedor.Client.View.Panels.NpcFunctionText.Objective(quest, _questLog.ProgressOf(quest));
            string where = Melbedor.Client.View.Panels.NpcFunctionText.Where(quest);
            // A location line is added only when one is known.
            return where.Length > 0 ? todo + "\n" + where : todo;
        }

        /// <summary>
        /// Word wrap and clipping are set on the style that CalcHeight uses, so measured heights
        /// match what the labels draw.
        /// </summary>
        private static UnityEngine.GUIStyle TeleportAskStyle()
        {
            if (_teleportAskStyle != null) return _teleportAskStyle;
            _teleportAskStyle = new UnityEngine.GUIStyle(UnityEngine.GUI.skin.label);
            _teleportAskStyle.fontSize = 14;
            _teleportAskStyle.wordWrap = true;
            _teleportAskStyle.alignment = UnityEngine.TextAnchor.UpperCenter;
            _teleportAskStyle.clipping = UnityEngine.TextClipping.Clip;
            _teleportAskStyle.normal.textColor = UnityEngine.Color.white;
            return _teleportAskStyle;
        }

        private static UnityEngine.GUIStyle TeleportAskTitleStyle()
        {
            if (_teleportAskTitleStyle != null) return _teleportAskTitleStyle;
            _teleportAskTitleStyle = new UnityEngine.GUIStyle(UnityEngine.GUI.skin.label);
            _teleportAskTitleStyle.fontSize = 18;
            _teleportAskTitleStyle.fontStyle = UnityEngine.FontStyle.Bold;
            _teleportAskTitleStyle.wordWrap = true;
            _teleportAskTitleStyle.alignment = UnityEngine.TextAnchor.UpperCenter;
            _teleportAskTitleStyle.normal.textColor = UnityEngine.Color.white;
            return _teleportAskTitleStyle;
        }
        /// <summary>
        /// Touch layouts use 4 units of padding above and below each row; desktop uses 3.
        /// </summary>
        private static float TrackerRowPad
        {
            get
            {
                return TouchMenu.Wanted ? 4f : 3f;
            }
        }
        private static float TrackerWidth
        {
            get
            {
                const float TrackerWidthPc = 258f;
                // On touch the width scales with HudLayout.Compact but never drops below 212; on
                // desktop it is a fixed 258.
                return TouchMenu.Wanted
                    ? UnityEngine.Mathf.Max(212f, UnityEngine.Mathf.Round(261.44f * HudLayout.Compact))
                    : UnityEngine.Mathf.Round(TrackerWidthPc);
            }
        }
        private static float TrackerRow
        {
            // A row is its base height plus padding on both sides: 45 + 6 = 51 on desktop, 23 + 8
            // = 31 on touch.
            get { return (TouchMenu.Wanted ? UnityEngine.Mathf.Round(22.8f) : UnityEngine.Mathf.Round(45f)) + TrackerRowPad * 2; }
        }
        /// <summary>
        /// The header is 27 units tall on touch and 29 on desktop.
        /// </summary>
        private static float TrackerHeader
        {
            get { return TouchMenu.Wanted
                ? UnityEngine.Mathf.Round(27.36f)
                : UnityEngine.Mathf.Round(29.25f); }
        }
        // Dòng trống: chỉ cao bằng chữ trong nó. Đệm theo từng kiểu cùng với
        // dòng, vì đệm cố định sẽ làm dải phình ra rồi co lại khi đổi tab.
        private static float TrackerEmptyRow
        {
            get { return TrackerLine + TrackerRowPad * 2; }
        }
        private static float TrackerLine
        {
            get { return TouchMenu.Wanted
                ? UnityEngine.Mathf.Round(22.8f)
                : UnityEngine.Mathf.Round(22.5f); }
        }
        /// <summary>
        /// The collapse button is 33 units wide in both modes after rounding.
        /// </summary>
        private static float TrackerCollapseWidth
        {
            get { return TouchMenu.Wanted ? UnityEngine.Mathf.Round(33.44f) : UnityEngine.Mathf.Round(33f); }
        }
        private static float TrackerHeaderWidth
        {
            get { return TrackerWidth; }
        }
        private static float TrackerListGap
        {
            get { return TouchMenu.Wanted ? 10f : 16f; }
        }

        private static float TrackerDiamond
        {
            get { return TouchMenu.Wanted ? UnityEngine.Mathf.Round(38.76f) : UnityEngine.Mathf.Round(42.75f); }
        }
        private static float TrackerSlant
        {
            get { return TouchMenu.Wanted ? 8f : 13f; }
        }
        /// <summary>
        /// How many rows can show before the list has to scroll: 3 on touch, 5 on desktop.
        /// </summary>
        private static int TrackerMaxRows
        {
            get { return TouchMenu.Wanted ? 3 : 5; }
        }
        private int TrackerRowCount
        {
            // Tab 0 counts the tracked rows; every other tab counts the available list.
            get { return _trackerTab != 0 ? _trackerAvailable.Count : _trackerRows.Count; }
        }
        /// <summary>
        /// Besides returning the tracker rect, this resets and sets _trackerSquashed and
        /// _trackerHidden, so callers that only need those flags still call it first.
        /// </summary>
        private UnityEngine.Rect TrackerRect(UnityEngine.Rect safe)
        {
            UnityEngine.Rect miniMap = HudLayout.MiniMap(safe);
            // On desktop the tracker sits at least 40 units below the minimap, or at 32% of the
            // safe height if that is lower, against the right edge.
            float y = UnityEngine.Mathf.Max(miniMap.yMax + 40f, safe.y + safe.height * 0.32f);
            float x = safe.xMax - 2f - TrackerWidth;
            bool mobile = TouchMenu.Wanted;
            if (mobile)
            {
                x = safe.x + 2f + 6f;
                // On touch the tracker sits at the left edge, at 36% of the height or just below
                // the party HUD, whichever is lower.
                y = UnityEngine.Mathf.Max(safe.y + safe.height * 0.36f, _partyHud.Bottom + 8f);
            }
            // At least one row is reserved so an empty list still has room for its empty-row
            // message.
            int rows = UnityEngine.Mathf.Clamp(TrackerRowCount, 1, TrackerMaxRows);
            float ceiling = mobile ? HudLayout.JoystickRing(safe).y - 6f
                : TrackerCeiling(x);
            // Each row takes its height plus a 2-unit gap; when collapsed, rows take no space.
            float extras = _trackerCollapsed ? 0f : TrackerRow + 2f;
            float fixedGap = _trackerCollapsed ? TrackerHeader : TrackerHeader + TrackerListGap + 4f;
            _trackerSquashed = false;
            _trackerHidden = false;
            // Example: y 300, fixed part 50 and 5 rows of 53 reach 615; with a ceiling of 500 the
            // tracker moves up to 500 − 315 = 185, unless its lower bound is higher.
            if (y + fixedGap + rows * extras > ceiling)
            {
                y = UnityEngine.Mathf.Max(mobile ? safe.y + safe.height * ChaseWaypointReached : miniMap.yMax + (TrackerDiamond - TrackerHeader) * 0.5f + 8f, ceiling - fixedGap - rows * extras);
                if (extras > 0)
                {
                    // After moving up, only the rows that fit under the ceiling are kept; zero
                    // rows means the body is squashed and only the header shows.
                    rows = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.FloorToInt((ceiling - y - fixedGap) / extras), 0, rows);
                    _trackerSquashed = rows == 0;
                }
                // If even the header crosses the ceiling, the whole tracker is hidden.
                _trackerHidden = y + TrackerHeader > ceiling;
            }
            // When the body is not showing, the height is just the header; an empty list uses the
            // shorter empty-row height instead of row slots.
            float height = TrackerHeader + (TrackerBodyShowing
                ? TrackerListGap + (TrackerRowCount == 0 ? TrackerEmptyRow : rows * (TrackerRow + 2f)) + 4f
                : 0f);
            return new UnityEngine.Rect(x, y, TrackerWidth, height);
        }
        private bool AnyQuestReady
        {
            get
            {
                // True only when some active quest is found in a loaded catalog and is ready;
                // without the catalog it is always false.
                foreach (System.Collections.Generic.KeyValuePair<ushort, int> row in _questLog.Active)
                {
                    Melbedor.Shared.Quests.QuestDefinition quest;
                    if (Melbedor.Shared.Quests.QuestCatalog.IsLoaded && Melbedor.Shared.Quests.QuestCatalog.Current.TryGetById(row.Key, out quest) && Ready(quest)) return true;
                }
                return false;
            }
        }
        private bool TrackerBodyShowing { get { return !_trackerCollapsed && !_trackerSquashed; } }
        /// <summary>
        /// Returns the lowest y the tracker may reach: the top of any shown control whose right
        /// edge extends past x, minus 6 units, or float.MaxValue when nothing is in the way.
        /// </summary>
        private float TrackerCeiling(float x)
        {
            float ceiling = float.MaxValue;
            if (TouchMenu.Wanted)
            {
                if (TouchMenuShowing && _touchMenu.Mode != 0)
                {
                    UnityEngine.Rect button = _touchMenu.ActionRect;
                    if (button.xMax > x) ceiling = button.y - 6f;
                }
            }
            for (int slot = 0; _skillBarShown && slot < 5; slot++)
            {
                UnityEngine.Rect cell = TouchMenu.Wanted ? SkillSlotRect(slot) : DesktopBarRect(HudLayout.Safe);
                if (cell.xMax > x) ceiling = UnityEngine.Mathf.Min(ceiling, cell.y - 6f);
            }
            for (int i = 0; _quickUseShown && i < 2; i++)
            {
                UnityEngine.Rect quick = QuickUseRect(i);
                if (quick.xMax > x) ceiling = UnityEngine.Mathf.Min(ceiling, quick.y - 6f);
            }
            if (_mountShown)
            {
                UnityEngine.Rect mount = MountButtonRect();
                if (mount.xMax > x) ceiling = UnityEngine.Mathf.Min(ceiling, mount.y - 6f);
            }
            if (_focusShown && _focusRect.xMax > x) ceiling = UnityEngine.Mathf.Min(ceiling, _focusRect.y - 6f);
            return ceiling;
        }
        private static bool TrackerCollapseOnLeft { get { return TouchMenu.Wanted; } }
        private UnityEngine.Rect TrackerCollapseRect(UnityEngine.Rect safe)
        {
            UnityEngine.Rect r = TrackerRect(safe); float w = TrackerCollapseWidth;
            // The collapse button sits at the left end of the header on touch and at the right end
            // on desktop.
            return new UnityEngine.Rect(TrackerCollapseOnLeft ? r.x : r.xMax - w, r.y, w, TrackerHeader);
        }
        private UnityEngine.Rect TrackerBarRect(UnityEngine.Rect safe)
        {
            // The bar fills the rest of the header, minus the collapse button and a 1-unit gap.
            UnityEngine.Rect r = TrackerRect(safe); float w = TrackerHeaderWidth - TrackerCollapseWidth - 1f;
            return new UnityEngine.Rect(TrackerCollapseOnLeft ? r.xMax - w : r.xMax - TrackerHeaderWidth, r.y, w, TrackerHeader);
        }
        private UnityEngine.Rect TrackerDiamondRect(UnityEngine.Rect safe)
        {
            UnityEngine.Rect bar = TrackerBarRect(safe);
            // The diamond is a square centred on the bar, and it can extend above and below the
            // header.
            return new UnityEngine.Rect(bar.center.x - TrackerDiamond * 0.5f, bar.center.y - TrackerDiamond * 0.5f, TrackerDiamond, TrackerDiamond);
        }
        private bool PointerOverTracker(UnityEngine.Vector2 point)
        {
            // Without an entity or a loaded quest catalog, the tracker never takes the pointer.
            if (_myEntityId == 0 || !Melbedor.Shared.Quests.QuestCatalog.IsLoaded) return false;
            UnityEngine.Rect safe = HudLayout.Safe;
            // The teleport dialog counts as tracker space, so clicks on it are claimed here.
            if (_teleportAsk && _askRect.Contains(point)) return true;
            if (TouchMenu.Wanted)
            {
                if (_smith.Visible || _shop.Visible || _storage.Visible) return false;
            }
            // This call runs only to refresh _trackerHidden and _trackerSquashed before they are
            // read.
            TrackerRect(safe);
            if (_trackerHidden) return false;
            bool onHeader = TrackerDiamondRect(safe).Contains(point) || TrackerBarRect(safe).Contains(point) || TrackerCollapseRect(safe).Contains(point);
            if (onHeader) return true;
            UnityEngine.Rect wide = TrackerRect(safe);
            // The body claims the pointer only below the header and only while rows are shown.
            return TrackerBodyShowing && point.y > wide.y + TrackerHeader && wide.Contains(point);
        }

        private void BuildQuestTracker(UnityEngine.Transform layer)
        {
            // Builds the uGUI objects once: a header band with its hit areas, and a list clipped
            // by a RectMask2D inside a container that starts at a zero-size rect.
            UnityEngine.RectTransform root = Melbedor.Client.View.Ugui.Framework.UiPlace.Child(layer, "QuestTracker");
            _trackerBand = new Melbedor.Client.View.Ugui.World.WorldBand(Melbedor.Client.View.Ugui.Framework.UiPlace.Child(root, "Header"));
            _trackerHits = new Melbedor.Client.View.Ugui.Framework.UiHits(root, "HeaderHits", PressTracker);
            _trackerClip = Melbedor.Client.View.Ugui.Framework.UiPlace.Child(root, "ListClip");
            Melbedor.Client.View.Ugui.Framework.UiPlace.At(_trackerClip, UnityEngine.Rect.zero);
            _trackerClip.gameObject.AddComponent<UnityEngine.UI.RectMask2D>();
            _trackerList = new Melbedor.Client.View.Ugui.World.WorldBand(Melbedor.Client.View.Ugui.Framework.UiPlace.Child(_trackerClip, "List"));
            _trackerRowHits = new Melbedor.Client.View.Ugui.Framework.UiHits(_trackerClip, "RowHits", PressTrackerRow);
        }

        private void PressTracker(int code)
        {
            // Code 2 opens or closes the quest log and code 3 toggles collapse; any other code
            // selects that tab.
            if (code == 2) { ToggleQuestLog(); return; }
            if (code == 3) { _trackerCollapsed = !_trackerCollapsed; return; }
            // Scroll resets only when the tab actually changes.
            if (_trackerTab != code) _trackerScroll = UnityEngine.Vector2.zero;     // mỗi tab danh sách riêng
            _trackerTab = code;
            _trackerCollapsed = false;                       // bấm chữ là kéo mở dải, không phải tắt hẳn
        }

        private void PressTrackerRow(int index)
        {
            // Presses are ignored when no list was shown this tick or the index is out of range.
            if (_trackerShown == null || index < 0 || index >= _trackerShown.Count) return;
            Melbedor.Shared.Quests.QuestDefinition quest = _trackerShown[index];
            // On the tracked list a press tracks that quest; on the available list it starts
            // travel to the giver, passing the quest so the dialog can show its offer.
            if (ReferenceEquals(_trackerShown, _trackerRows)) { TrackQuest(quest); return; }
            Melbedor.Shared.Npcs.NpcDefinition npc;
            if (Melbedor.Shared.Npcs.NpcCatalog.IsLoaded && Melbedor.Shared.Npcs.NpcCatalog.Current.TryGet(quest.GiverKey, out npc))
                TravelOrAsk(npc.MapKey, npc.X, npc.Y, npc, quest);
        }

        private void TickQuestTracker(bool hud)
        {
            // Every band and hit area is bracketed with Begin and End around the draw call, and
            // the shown list is cleared first, so a row press always refers to what was drawn this
            // tick.
            _trackerBand.Begin();
            _trackerHits.Begin();
            _trackerList.Begin();
            _trackerRowHits.Begin();
            _trackerShown = null;
            // When nothing is drawn, the list clip shrinks to a zero-size rect so no old rows stay
            // visible.
            if (!DrawQuestTracker(hud, HudLayout.Safe)) Melbedor.Client.View.Ugui.Framework.UiPlace.At(_trackerClip, UnityEngine.Rect.zero);
            _trackerBand.End();
            _trackerHits.End();
            _trackerList.End();
            _trackerRowHits.End();
        }
    }
}
