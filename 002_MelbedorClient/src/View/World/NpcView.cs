using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using Melbedor.Client.View.Framework;
using Melbedor.Client.View.Panels;
using Melbedor.Client.View.Ugui.Framework;
using Melbedor.Client.View.Ugui.World;
using Melbedor.Shared.Ids;
using Melbedor.Shared.Npcs;

namespace Melbedor.Client.View.World
{
    /// <summary>
    /// Every per-NPC list is appended once per Build, so index i names the same NPC in all of them.
    /// _labels is refilled by DrawLabels with one entry per NPC.
    /// </summary>
    public sealed class NpcView
    {
        // Dựng giống EntityView: Hình + SheetPlayer, khối vàng làm phao khi thiếu Hình.
        private const float BodyHeight = 2.2f;
        private const float BodyRadius = 0.45f;

        private readonly List<GameObject> _bodies = new List<GameObject>();
        private readonly List<SpriteRenderer> _sprites = new List<SpriteRenderer>();
        private readonly List<SheetPlayer> _players = new List<SheetPlayer>();
        private readonly List<Vector3> _anchors = new List<Vector3>();
        // Chiều cao đã đo của mỗi Hình — tên và dấu hiệu treo trên đầu nó.
        private readonly List<float> _labelHeights = new List<float>();
        private readonly List<NpcDefinition> _npcs = new List<NpcDefinition>();
        private readonly Dictionary<GameObject, NpcDefinition> _byBody = new Dictionary<GameObject, NpcDefinition>();
        private readonly List<Rect> _labels = new List<Rect>();
        private Transform _root;
        private string _mapKey = "";
        private Material _material;
        private static readonly Vector3 BodyScale = new Vector3(0.9f, 1.1f, 0.9f);
        private static readonly Color NpcColor = new Color32(0xF7, 0xEA, 0x00, 255);
        private static readonly Color NpcOutline = new Color32(0x2A, 0x28, 0x00, 255);
        // Không có Hình: treo tên trên đỉnh khối.
        private static readonly Vector3 LabelOffset = new Vector3(0f, 2.8000002f, 0f);
        private const float LabelSize = 14f;
        // Dấu nhiệm vụ treo ngay trên tên, có bóng đen.
        private const float QuestSignSize = 26f;

        // Dựng lại NPC của bản đồ theo danh sách server gửi.
        public void Rebuild(string mapKey, List<NpcDefinition> npcs, Transform root)
        {
            // A null list maps to an empty key, so the early return is skipped and the old NPCs
            // are still cleared.
            string key = npcs != null ? mapKey ?? "" : "";
            // Cùng bản đồ nhưng container mới (đổi màn): phải dựng trên nền mới, không được coi "đã dựng".
            if (key.Length > 0 && key == _mapKey && _root == root) return;
            // Clear runs before the null check so a null list empties the map instead of keeping
            // stale NPCs.
            Clear();
            if (npcs == null) return;
            _mapKey = key;
            _root = root;
            for (int i = 0; i < npcs.Count; i++) Build(npcs[i]);
        }

        private void Build(NpcDefinition npc)
        {
            Vector3 at = WorldView.ToWorld(npc.X, npc.Y);
            GameObject body = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            body.name = "NPC " + npc.Key;
            body.transform.SetParent(_root, false);
            body.transform.position = at + Vector3.up * (BodyHeight * 0.5f);
            body.transform.localScale = BodyScale;

            Renderer meshRenderer = body.GetComponent<Renderer>();
            // One tinted copy of the primitive's material is made on the first Build and shared by
            // every body. Clear destroys it.
            if (_material == null && meshRenderer.sharedMaterial != null)
            {
                _material = new Material(meshRenderer.sharedMaterial);
                _material.color = NpcColor;
            }
            if (_material != null) meshRenderer.sharedMaterial = _material;

            // Cùng một thủ tục với EntityView: có Hình thì dùng nó, hỏng thì giữ khối vàng làm phao.
            SpriteRenderer sprite = null;
            SheetPlayer player = null;
            SheetSource source = SheetSource.Load("Npc", npc.SpriteId, npc.AnimId);
            if (source != null)
            {
                var art = new GameObject("Hình");
                art.transform.SetParent(body.transform, false);
                art.transform.position = at;
                // Trả lại kích thước mà khối cha đã ép.
                art.transform.localScale = new Vector3(1f / BodyScale.x, 1f / BodyScale.y, 1f / BodyScale.z);
                sprite = art.AddComponent<SpriteRenderer>();
                player = new SheetPlayer(source);
                // The capsule stays as parent and as the hit fallback; only its mesh is hidden.
                meshRenderer.enabled = false;
            }
            // Null entries are added when there is no art, to keep indices aligned with _npcs.
            _sprites.Add(sprite);
            _players.Add(player);

            _anchors.Add(at);
            // Starts at 0 and only grows in DrawLabels, so the name sits above the tallest frame
            // seen and does not bob with the animation.
            _labelHeights.Add(0f);
            _bodies.Add(body);
            _npcs.Add(npc);
            _byBody[body] = npc;
        }

        // Mỗi khung: xoay Hình về phía camera, chạy khung đứng, đặt chân xuống đất.
        public void Animate(float deltaTime, Camera camera)
        {
            // Without a camera, art is tilted 50 degrees about x.
            Quaternion billboard = camera != null ? camera.transform.rotation : Quaternion.Euler(50f, 0f, 0f);
            for (int i = 0; i < _players.Count; i++)
            {
                SheetPlayer player = _players[i];
                SpriteRenderer sprite = _sprites[i];
                if (player == null || sprite == null) continue;
                // NPCs always play the standing pose facing Up.
                int animation = SheetAnimation.For(SheetAnimation.Stand, Direction8.Up, true,
                    player.Source.AnimationCount);
                sprite.sprite = player.Tick(animation, deltaTime);
                sprite.transform.rotation = billboard;
                // Undoes the parent's BodyScale under the billboard tilt; cos also scales the lift
                // that puts the lowest pixel on the anchor.
                sprite.transform.localScale = GroundLift.UndoBodyScale(BodyScale, billboard, out float cos);
                sprite.transform.position = _anchors[i]
                    + GroundLift.Offset(billboard, GroundLift.Lowest(sprite) * cos);
            }
        }

        // Những NPC đang dựng, để menu hiểu cú nhấp chuột.
        public IReadOnlyList<NpcDefinition> Npcs { get { return _npcs; } }

        /// <summary>
        /// Returns null for a null body or one not built by this view.
        /// </summary>
        public NpcDefinition NpcFor(GameObject body)
        {
            if (body == null) return null;
            NpcDefinition npc;
            return _byBody.TryGetValue(body, out npc) ? npc : null;
        }

        // Nhãn vẽ ở đâu thì con trỏ trúng được ở đó; pad nới thêm cho một hit target ngoài vệt chữ.
        public NpcDefinition LabelAt(Vector2 gui, float pad = 0f)
        {
            // Bounded by both counts because _labels is empty until the first DrawLabels, which
            // then returns null.
            for (int i = 0; i < _labels.Count && i < _npcs.Count; i++)
            {
                Rect r = _labels[i];
                // Zero width marks an NPC that was behind the camera.
                if (r.width <= 0f) continue;
                // The pad is added on every side: pad 4 turns a 160x20 label into 168x28.
                if (new Rect(r.x - pad, r.y - pad, r.width + pad * 2f, r.height + pad * 2f).Contains(gui))
                    return _npcs[i];
            }
            return null;
        }

        // NPC có hình nằm dưới con trỏ; trùng nhau thì lấy cái gần camera nhất. pad > 0 nới vùng trúng.
        public NpcDefinition BodyAt(Camera camera, Vector2 screenPoint, float pad, out float depth)
        {
            // Stays at float.MaxValue when nothing is hit.
            depth = float.MaxValue;
            if (camera == null) return null;
            NpcDefinition hit = null;
            Vector3 forward = camera.transform.forward, eye = camera.transform.position;
            for (int i = 0; i < _bodies.Count && i < _npcs.Count; i++)
            {
                GameObject body = _bodies[i];
                if (body == null || !body.activeInHierarchy) continue;
                SpriteRenderer art = i < _sprites.Count ? _sprites[i] : null;
                Bounds bounds;
                // Có Hình thì lấy khung đang vẽ, không thì lấy khối.
                if (art != null && art.sprite != null) bounds = art.bounds;
                else
                {
                    Renderer r = body.GetComponent<Renderer>();
                    if (r == null) continue;
                    bounds = r.bounds;
                }
                if (!PlayerAvatar.ScreenRectOf(camera, bounds, out Rect rect)) continue;
                rect = new Rect(rect.x - pad, rect.y - pad, rect.width + pad * 2f, rect.height + pad * 2f);
                if (!rect.Contains(screenPoint)) continue;
                // Depth is measured from the foot anchor along the camera's forward axis. Strict <
                // keeps the earlier NPC on a tie.
                float z = Vector3.Dot(_anchors[i] - eye, forward);
                if (z < depth) { depth = z; hit = _npcs[i]; }
            }
            return hit;
        }

        // Vẽ tên và dấu nhiệm vụ trên đầu mỗi NPC.
        public void DrawLabels(Camera camera, Func<NpcDefinition, NpcQuestMark> mark, WorldBand band)
        {
            _labels.Clear();
            if (camera == null) return;
            for (int i = 0; i < _npcs.Count; i++)
            {
                NpcDefinition npc = _npcs[i];
                Vector3 anchor = WorldView.ToWorld(npc.X, npc.Y) + LabelOffset;
                SpriteRenderer art = i < _sprites.Count ? _sprites[i] : null;
                if (art != null && art.sprite != null)
                {
                    // Height only ever rises to the tallest frame's top.
                    if (art.sprite.bounds.max.y > _labelHeights[i]) _labelHeights[i] = art.sprite.bounds.max.y;
                    anchor = WorldView.ToWorld(npc.X, npc.Y)
                        + camera.transform.up * (_labelHeights[i] + 0.35f);
                }
                Vector3 s = WorldCamera.ToScreen(camera, anchor);
                // Rect.zero keeps _labels aligned with _npcs; LabelAt skips it.
                if (s.z <= 0f) { _labels.Add(Rect.zero); continue; }
                // Flip to a top-left origin before converting to GUI units.
                Vector2 p = UiScale.ToGui(new Vector2(s.x, Screen.height - s.y));
                // Ô cao đủ một dòng; chiều ngang vừa bề rộng chữ + lề, tối thiểu 160.
                float width = Mathf.Max(160f, band.Width(npc.DisplayName, LabelSize) + 8f);
                // Example: text 100 wide gives width max(160, 108) = 160, spanning p.x-80..p.x+80
                // and p.y-18..p.y+2.
                var rect = new Rect(p.x - width * 0.5f, p.y - 18f, width, 20f);
                band.Text(rect, npc.DisplayName, LabelSize, NpcColor,
                    TextAlignmentOptions.Top, UiOutline.For(NpcOutline), false);
            NpcQuestMark q = mark != null ? mark(npc) : NpcQuestMark.None;
                if (q != NpcQuestMark.None)
                {
                    string sign = QuestLog.Sign(q);
                    // The shadow is drawn first, 1 right and 1 down, so the sign drawn next covers
                    // all but its edge.
                    band.Text(new Rect(rect.x + 1f, rect.y - 29f, rect.width, 30f),
                        sign, QuestSignSize, QuestSignShadow, TextAlignmentOptions.Center, null, false);
                    band.Text(new Rect(rect.x, rect.y - 30f, rect.width, 30f),
                        sign, QuestSignSize, QuestLog.Bright(q) ? QuestSignColor : QuestSignGray,
                        TextAlignmentOptions.Center, null, false);
                }
                // Only the name rect is stored, so LabelAt never hits the quest sign.
                _labels.Add(rect);
            }
        }

        public void Clear()
        {
            for (int i = 0; i < _bodies.Count; i++)
                if (_bodies[i] != null) UnityEngine.Object.Destroy(_bodies[i]);
            _bodies.Clear();
            _sprites.Clear();
            _players.Clear();
            _anchors.Clear();
            _labelHeights.Clear();
            _npcs.Clear();
            _byBody.Clear();
            _labels.Clear();
            // Resetting the key makes the next Rebuild build again even for the same map.
            _mapKey = "";
            if (_material != null) UnityEngine.Object.Destroy(_material);
            _material = null;
        }

        // Màu dấu nhiệm vụ trên đầu NPC.
        private static readonly Color QuestSignShadow = new Color(0f, 0f, 0f, 0.7f);
        public static readonly Color QuestSignColor = new Color(1f, 0.85f, 0.1f);
        public static readonly Color QuestSignGray = new Color(0.7f, 0.7f, 0.72f);
    }
}
