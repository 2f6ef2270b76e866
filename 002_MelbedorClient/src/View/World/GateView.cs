/*
 * Shows a map's gates in the world and labels them on screen. Rebuild clears and rebuilds whenever
 * the map key or parent transform changes. Build makes each gate an animated sprite from the
 * transport2 sheet, or a flat disc and upright pillar of cylinders when that sheet does not load.
 * Animate must run each frame to advance sprites and turn them to the camera, and DrawLabels
 * places name and level lines above each gate. _gates, _sprites and _players share one index per
 * gate.
 */
using System.Collections.Generic;
using Melbedor.Client.View.Framework;
using Melbedor.Client.View.Ugui.Framework;
using Melbedor.Client.View.Ugui.World;
using Melbedor.Shared.Maps;
using Melbedor.Shared.Localization;
using UnityEngine;

namespace Melbedor.Client.View.World
{
    /// <summary>Hình các cổng trên bản đồ, vẽ bằng hoạt ảnh hoặc khối đơn giản.</summary>
    public sealed class GateView
    {
        /// <summary>Chiều cao cái cột mốc của mỗi cổng.</summary>
        private const float PillarHeight = 6f;

        /// <summary>Bề ngang cái cột mốc.</summary>
        private const float PillarThickness = 0.3f;

        /// <summary>Chiều dày cái vòng tròn dưới chân.</summary>
        private const float DiscThickness = 0.02f;

        private Transform _root;
        /// <summary>
        /// Every created object, not aligned with the gate lists: a fallback gate adds two.
        /// </summary>
        private readonly List<GameObject> _bodies = new List<GameObject>();
        private readonly List<MapGate> _gates = new List<MapGate>();
        /// <summary>
        /// Null at a fallback gate's index, which Animate skips.
        /// </summary>
        private readonly List<SpriteRenderer> _sprites = new List<SpriteRenderer>();
        private readonly List<SheetPlayer> _players = new List<SheetPlayer>();
        /// <summary>
        /// One copy of the primitive's material tinted GateColor, shared by every cylinder and
        /// destroyed in Clear.
        /// </summary>
        private Material _material;
        private string _mapKey = "";

        /// <summary>Cỡ phông tên cổng.</summary>
        private const float LabelSize = 14f;

        /// <summary>Dựng lại hình các cổng của bản đồ mới nếu cần.</summary>
        public void Rebuild(MapDefinition map, Transform root)
        {
            string key = map != null ? map.Key : "";
            // A null map uses the empty key, which matches the state Clear leaves, so it returns
            // here when the root is unchanged.
            if (key == _mapKey && _root == root) return;

            Clear();
            _mapKey = key;
            _root = root;
            if (map == null) return;

            IReadOnlyList<MapGate> gates = map.Gates();
            for (int i = 0; i < gates.Count; i++) Build(gates[i]);
        }

        private void Build(MapGate gate)
        {
            Vector3 where = WorldView.ToWorld(gate.X, gate.Y);
            // Load is called for each gate, and only a null result switches that gate to
            // cylinders.
            SheetSource sheet = SheetSource.Load("Ui/InGame", "transport2", "transport2");
            if (sheet != null)
            {
                GameObject body = new GameObject("Cổng " + gate.Key);
                body.transform.SetParent(_root, false);
                body.transform.position = where;
                _bodies.Add(body);
                _sprites.Add(body.AddComponent<SpriteRenderer>());
                _players.Add(new SheetPlayer(sheet));
                _gates.Add(gate);
                return;
            }

            GameObject disc = NewBody(Loc.T("Cổng ") + gate.Key + Loc.T(" (vùng)"), where + Vector3.up * DiscThickness);
            // Unity's cylinder is one unit wide and two high. Scaling x and z by 2×Radius sets the
            // diameter, and a y scale of DiscThickness gives a 0.04-high disc centred 0.02 up,
            // resting on the ground.
            disc.transform.localScale = new Vector3((float)gate.Radius * 2f, DiscThickness, (float)gate.Radius * 2f);
            GameObject post = NewBody(Loc.T("Cổng ") + gate.Key, where + Vector3.up * (PillarHeight * 0.5f));
            // A y scale of half PillarHeight gives a pillar 6 units high, centred at 3 so its base
            // meets the ground.
            post.transform.localScale = new Vector3(PillarThickness, PillarHeight * 0.5f, PillarThickness);
            // The null entries keep _sprites and _players aligned with _gates.
            _sprites.Add(null);
            _players.Add(null);
            _gates.Add(gate);
        }

        private GameObject NewBody(string name, Vector3 position)
        {
            GameObject body = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            body.name = name;
            body.transform.SetParent(_root, false);
            body.transform.position = position;

            Renderer renderer = body.GetComponent<Renderer>();
            // Only the first cylinder copies the built-in material; later ones reuse the tinted
            // copy.
            if (_material == null && renderer.sharedMaterial != null)
            {
                _material = new Material(renderer.sharedMaterial);
                _material.color = GateColor;
            }

            if (_material != null) renderer.sharedMaterial = _material;

            Collider col = body.GetComponent<Collider>();
            // Removed so the markers take no part in physics or raycasts.
            if (col != null) Object.Destroy(col);

            _bodies.Add(body);
            return body;
        }

        /// <summary>Chạy hoạt ảnh cổng và quay hình về phía máy quay, gọi mỗi khung hình.</summary>
        public void Animate(float deltaTime, Camera camera)
        {
            // Copying the camera rotation turns each sprite to face it.
            Quaternion facing = camera != null ? camera.transform.rotation : Quaternion.identity;
            for (int i = 0; i < _players.Count; i++)
            {
                if (_players[i] == null || _sprites[i] == null) continue;
                Sprite sprite = _players[i].Tick(0, deltaTime);
                _sprites[i].sprite = sprite;
                _sprites[i].transform.rotation = facing;
                // The sprite is lifted along the camera up by how far it reaches below its pivot,
                // plus 0.05, and then 0.05 in world up. A bounds min y of -1.2 gives 1.25 along
                // the camera up.
                float footHalf = sprite != null ? Mathf.Max(0f, -sprite.bounds.min.y) : 0f;
                Vector3 where = WorldView.ToWorld(_gates[i].X, _gates[i].Y);
                _sprites[i].transform.position = where + (camera != null ? camera.transform.up : Vector3.up) * (footHalf + 0.05f) + Vector3.up * 0.05f;
            }
        }

        /// <summary>Vẽ tên và cấp yêu cầu của các cổng.</summary>
        public void DrawLabels(Camera camera, int myLevel, WorldBand band)
        {
            if (camera == null) return;
            for (int i = 0; i < _gates.Count; i++)
            {
                MapGate gate = _gates[i];
                // Cylinder gates use a fixed 7 units up, above the 6-unit pillar. Sprite gates use
                // the sprite's top along the camera up plus PillarThickness.
                Vector3 where = WorldView.ToWorld(gate.X, gate.Y) + LabelOffset;
                SpriteRenderer sprite = i < _sprites.Count ? _sprites[i] : null;
                if (sprite != null && sprite.sprite != null) where = WorldView.ToWorld(gate.X, gate.Y) + camera.transform.up * (sprite.sprite.bounds.max.y + PillarThickness);
                Vector3 screen = WorldCamera.ToScreen(camera, where);
                // Points behind the camera give non-positive z and get no label. The y flip turns
                // screen space (origin bottom-left) into GUI space (origin top-left).
                if (screen.z <= 0f) continue;
                Vector2 ui = UiScale.ToGui(new Vector2(screen.x, Screen.height - screen.y));
                Material outline = UiOutline.For(LabelOutline);
                // The name fills the 18 units above the point, and the level line fills the 18
                // below.
                band.Text(new Rect(ui.x - 80f, ui.y - 18f, 160f, 18f), gate.DisplayName, LabelSize, GateColor, TMPro.TextAlignmentOptions.Top, outline);
                // Levels of 1 or less are not shown, and the line turns red when myLevel is below
                // the requirement.
                if (gate.NeedLevel > 1)
                {
                    band.Text(new Rect(ui.x - 80f, ui.y, 160f, 18f), Loc.T("cần cấp ") + gate.NeedLevel, LabelSize, myLevel >= gate.NeedLevel ? GateColor : Color.red, TMPro.TextAlignmentOptions.Top, outline);
                }
            }
        }

        /// <summary>Xóa mọi hình cổng đang vẽ.</summary>
        public void Clear()
        {
            for (int i = 0; i < _bodies.Count; i++)
            {
                if (_bodies[i] != null) Object.Destroy(_bodies[i]);
            }

            _bodies.Clear();
            _gates.Clear();
            _sprites.Clear();
            _players.Clear();
            // Resetting the key makes the next Rebuild build again even for the same map.
            _mapKey = "";
            if (_material != null) Object.Destroy(_material);
            _material = null;
        }

        /// <summary>Màu cột và vòng của cổng.</summary>
        private static readonly Color GateColor = new Color(0.16f, 0.72f, 1f);

        /// <summary>Độ cao của dòng chữ tên cổng và điều kiện.</summary>
        private static readonly Vector3 LabelOffset = new Vector3(0f, 7f, 0f);

        /// <summary>Viền chữ đen cho dễ đọc trên nền bất kỳ.</summary>
        private static readonly Color LabelOutline = new Color(0f, 0f, 0f, 0.9f);
    }
}
