/*
 * Draws a square minimap each frame. Draw measures the HUD box and has Rescale size the marks to
 * it. FitView then picks the world radius shown and a view centre that keeps the view on the map.
 * The backdrop, the visible slice of the ground texture, other players, gates, NPCs with quest
 * signs and the own marker go into the inside band in local pixels, and a three-line frame goes
 * into the frame band in box coordinates. Every position goes through MiniMapProjection with the
 * same _radius and RimInset, so Rescale and FitView must run before any drawing.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using Melbedor.Client.View.Framework;
using Melbedor.Client.View.Ugui.World;
using Melbedor.Client.View.World;
using Melbedor.Shared.Maps;
using Melbedor.Shared.Npcs;
using Melbedor.Shared.Protocol;

namespace Melbedor.Client.View.Panels
{
    /// <summary>
    /// Vẽ nền đất, cổng, NPC, người chơi khác và chính mình trên một minimap VUÔNG.
    /// </summary>
    public sealed class MiniMapPanel
    {
        /// <summary>
        /// Default world distance from the view centre to the rim; FitView shrinks it only on maps
        /// too small to hold it.
        /// </summary>
        public const float WorldRadius = 30f;

        /// <summary>
        /// World coordinates of the minimap centre and the world radius in use, rewritten by
        /// FitView on every Draw and read by all the drawing helpers.
        /// </summary>
        private double _viewX, _viewY;
        private float _radius = WorldRadius;

        private const float Margin = 14f;
        /// <summary>
        /// Mark sizes in pixels; these starting values match a 120-pixel box, and Rescale
        /// overwrites them before each draw.
        /// </summary>
        private float RimInset = 7f, GateMark = 8f, NpcMark = 6f, MeMark = 4f, MeNose = 2.5f,
            MeNoseOut = 8f, PlayerMark = 3f, SignSize = 16f, SignFont = 14f;
        private static readonly Rect Whole = new Rect(0, 0, 1, 1);
        private const float FrameThickness = 2f;

        private static readonly Color GateColor = new Color(0.35f, 0.8f, 0.95f);
        private static readonly Color NpcColor = new Color(0.95f, 0.8f, 0.35f);
        private static readonly Color GateLockedColor = new Color(0.85f, 0.35f, 0.3f, 0.75f);
        private static readonly Color Backdrop = new Color(0.06f, 0.07f, 0.09f, 0.72f);
        private static readonly Color BackdropSafe = new Color(0.08f, 0.14f, 0.09f, 0.72f);
        private static readonly Color FrameColor = new Color(0.93f, 0.66f, 0.24f, 1f);
        private static readonly Color FrameOutline = new Color(0.1f, 0.05f, 0.02f, 1f);
        private static readonly Color KnownColor = new Color(0.55f, 0.58f, 0.62f, 0.18f);
        private static readonly Color PlayerColor = new Color(0.25f, 0.6f, 0.9f);
        private static readonly Color DeadColor = new Color(0.4f, 0.4f, 0.42f);

        private void FitView(MapDefinition map, double meX, double meY, float guiRadius)
        {
            _radius = WorldRadius;
            _viewX = meX;
            _viewY = meY;
            // Map size falls back to the ground texture size; with neither known, the view stays
            // centred on the player at the default radius.
            int width = map.Width > 0 ? map.Width : _groundWidth;
            int height = map.Height > 0 ? map.Height : _groundHeight;
            if (width <= 0 || height <= 0)
            {
                return;
            }

            // factor turns the rim radius into the half-width of the whole box, so margin below is
            // the world distance from the centre to the box edge. Example with guiRadius 60 and
            // RimInset 7: factor is about 1.132, and a 40x40 map gives fits of about 17.7, so
            // _radius becomes 17.7, margin becomes 20, and since 40 <= 40 the view centres at
            // 20,20.
            float factor = guiRadius / (guiRadius - RimInset);
            float fits = Mathf.Min(width, height) * 0.5f / factor;
            if (fits < _radius)
            {
                // The floor of 4 world units keeps the view from collapsing on tiny maps.
                _radius = Mathf.Max(4f, fits);
            }

            double margin = _radius * factor;
            // Keeps the centre at least margin from each edge so the box does not show past the
            // map, and centres any map no wider than the box. Example: a map 200 wide with margin
            // about 34 and the player at x 10 gives a view x of about 34.
            _viewX = width <= 2d * margin ? width * 0.5 : Math.Min(Math.Max(meX, margin), width - margin);
            _viewY = height <= 2d * margin ? height * 0.5 : Math.Min(Math.Max(meY, margin), height - margin);
        }

        /// <summary>
        /// Tính lại mọi kích thước dấu theo cỡ khung; các giá trị gốc ứng với khung 120 pixel.
        /// </summary>
        private void Rescale(float boxSize)
        {
            // Example: a 180-pixel box gives scale 1.5, so RimInset becomes 10.5 and SignFont
            // becomes 21; the font is rounded to a whole size.
            float scale = boxSize / 120f;
            RimInset = 7f * scale;
            GateMark = 8f * scale;
            NpcMark = 6f * scale;
            MeMark = 4f * scale;
            MeNose = 2.5f * scale;
            MeNoseOut = 8f * scale;
            PlayerMark = 3f * scale;
            SignSize = 16f * scale;
            SignFont = Mathf.Round(14f * scale);
        }

        /// <summary>
        /// _disc is made on first use by Disc and owned here; _ground comes from SetGround, and
        /// Dispose leaves it alone.
        /// </summary>
        private Texture2D _disc, _ground;
        private int _groundWidth, _groundHeight;

        private const int TextureSize = 64;
        private const float RingWidth = 0.09f;

        /// <summary>
        /// Box in screen pixels from the HUD layout; Draw reads it afresh on each call.
        /// </summary>
        public static Rect Bounds => HudLayout.MiniMap(HudLayout.Safe);

        /// <summary>
        /// The width and height are the world extent the texture covers; FitView also uses them
        /// when the map reports no size.
        /// </summary>
        public void SetGround(Texture2D texture, int width, int height)
        {
            _ground = texture;
            _groundWidth = width;
            _groundHeight = height;
        }

        private void DrawGround(WorldBand band, double meX, double meY, float size)
        {
            if (_ground == null || _groundWidth <= 0 || _groundHeight <= 0)
            {
                return;
            }

            float guiRadius = size * 0.5f;
            // Pixels per world unit; halfSpan is then the world distance from the centre to the
            // box edge, equal to FitView's margin.
            double scale = MiniMapProjection.Scale(_radius, guiRadius, RimInset);
            if (scale <= 0d)
            {
                return;
            }

            double halfSpan = guiRadius / scale;
            // The visible world window is cut to the texture extent, and nothing is drawn when the
            // two do not overlap.
            double fromX = Math.Max(0d, meX - halfSpan);
            double toX = Math.Min(_groundWidth, meX + halfSpan);
            double fromY = Math.Max(0d, meY - halfSpan);
            double toY = Math.Min(_groundHeight, meY + halfSpan);
            if (toX <= fromX || toY <= fromY)
            {
                return;
            }

            // Screen Y grows downward while world Y grows upward, so the top edge comes from toY;
            // the UV rect counts from the bottom, matching Unity texture coordinates.
            Rect rect = new Rect(
                (float)(guiRadius + (fromX - meX) * scale),
                (float)(guiRadius - (toY - meY) * scale),
                (float)((toX - fromX) * scale),
                (float)((toY - fromY) * scale));
            Rect uv = new Rect(
                (float)(fromX / _groundWidth),
                (float)(fromY / _groundHeight),
                (float)((toX - fromX) / _groundWidth),
                (float)((toY - fromY) / _groundHeight));
            band.Raw(rect, _ground, uv, GroundColor);
        }

        /// <summary>
        /// Slight transparency lets the backdrop tint show through the ground.
        /// </summary>
        private static readonly Color GroundColor = new Color(1f, 1f, 1f, 0.9f);

        public void Draw(WorldBand inside, WorldBand frame, MapDefinition map, Vector3 me, Vector3 facing,
            int myLevel, IEnumerable<EntityView> entities, int myEntityId, float knownRadius,
            IReadOnlyList<NpcDefinition> npcs = null,
            Func<NpcDefinition, NpcQuestMark> mark = null)
        {
            if (map == null)
            {
                return;
            }

            Rect box = Bounds;
            float size = box.width;
            float half = size * 0.5f;

            Rescale(size);
            // World Y comes from the z axis of the 3D position; near map edges _viewX and _viewY
            // end up away from the player.
            FitView(map, me.x, me.z, half);
            double centreX = _viewX;
            double centreY = _viewY;

            // The green-tinted backdrop is used only on peaceful maps that are not contested.
            inside.Fill(new Rect(0, 0, size, box.height), map.PkRule == PkRule.Peace && !map.Contested ? BackdropSafe : Backdrop);
            Vector2 centre = new Vector2(half, half);

            DrawGround(inside, centreX, centreY, size);

            // Issued in this order, ground first and the own marker last. Other players and the
            // self marker use unclamped projection, while gates and NPCs are pinned to the rim.
            DrawPlayers(inside, entities, myEntityId, centreX, centreY, centre, half);
            DrawGates(inside, map, myLevel, centreX, centreY, centre, half);
            DrawNpcs(inside, npcs, centreX, centreY, centre, half, mark);

            // The self marker is projected from the view centre, so it moves off centre when
            // FitView has shifted the view.
            MiniMapPoint self = MiniMapProjection.ProjectFree(centreX, centreY, me.x, me.z, _radius, half, RimInset);
            DrawMe(inside, new Vector2(centre.x + self.X, centre.y + self.Y), facing);

            // Three nested outlines: a 1-pixel dark edge, the 2-pixel gold band one pixel in, and
            // a 1-pixel dark line three pixels in. They use box coordinates in the frame band,
            // unlike the local coordinates of the inside band.
            Frame(frame, box, FrameOutline, 1f);
            Frame(frame, new Rect(box.x + 1f, box.y + 1f, box.width - 2f, box.height - 2f), FrameColor, FrameThickness);
            Frame(frame, new Rect(box.x + 3f, box.y + 3f, box.width - 6f, box.height - 6f), FrameOutline, 1f);
        }

        private void DrawGates(WorldBand band, MapDefinition map, int myLevel,
            double meX, double meY, Vector2 centre, float guiRadius)
        {
            IReadOnlyList<MapGate> gates = map.Gates();
            for (int i = 0; i < gates.Count; i++)
            {
                MapGate gate = gates[i];
                MiniMapPoint p = MiniMapProjection.Project(meX, meY, gate.X, gate.Y, _radius, guiRadius, RimInset);
                float sx = centre.x + p.X - GateMark * 0.5f;
                float sy = centre.y + p.Y - GateMark * 0.5f;
                // Gates stay visible at the rim even when far away; the locked colour marks gates
                // whose NeedLevel is above the player's level, such as NeedLevel 20 at level 15.
                band.Fill(new Rect(sx, sy, GateMark, GateMark),
                    gate.NeedLevel > myLevel ? GateLockedColor : GateColor);
            }
        }

        private void DrawNpcs(WorldBand band, IReadOnlyList<NpcDefinition> npcs,
            double meX, double meY, Vector2 centre, float guiRadius,
            Func<NpcDefinition, NpcQuestMark> mark = null)
        {
            if (npcs == null)
            {
                return;
            }

            for (int i = 0; i < npcs.Count; i++)
            {
                NpcDefinition npc = npcs[i];
                MiniMapPoint p = MiniMapProjection.Project(meX, meY, npc.X, npc.Y, _radius, guiRadius, RimInset);
                float sx = centre.x + p.X - NpcMark * 0.5f;
                float sy = centre.y + p.Y - NpcMark * 0.5f;
                band.Fill(new Rect(sx, sy, NpcMark, NpcMark), NpcColor);
                // With no mark callback, every NPC gets None and no sign is drawn.
                NpcQuestMark show = mark != null ? mark(npc) : NpcQuestMark.None;
                if (show == NpcQuestMark.None)
                {
                    continue;
                }

                string sign = QuestLog.Sign(show);
                // The sign box is centred over the mark and sits just above it, overlapping it by
                // one pixel.
                Rect at = new Rect(sx + NpcMark * 0.5f - SignSize * 0.5f, sy - SignSize + 1f,
                    SignSize, SignSize);
                // A dark copy offset one pixel down and right is drawn first as a shadow.
                band.Text(new Rect(at.x + 1f, at.y + 1f, at.width, at.height), sign, SignFont,
                    new Color(0, 0, 0, 0.8f), TextAlignmentOptions.Center, null, false);
                band.Text(at, sign, SignFont,
                    QuestLog.Bright(show) ? new Color(1f, 0.85f, 0.10f) : new Color(0.7f, 0.7f, 0.72f),
                    TextAlignmentOptions.Center, null, false);
            }
        }

        // Người chơi khác chỉ hiện khi nằm trong vành; ai ở ngoài thì bỏ qua.
        private void DrawPlayers(WorldBand band, IEnumerable<EntityView> entities, int myEntityId,
            double meX, double meY, Vector2 centre, float guiRadius)
        {
            if (entities == null)
            {
                return;
            }

            foreach (EntityView entity in entities)
            {
                // Skips nulls, the own entity, non-player kinds and entities without a scene
                // object.
                if (entity == null || entity.EntityId == myEntityId || entity.Kind != EntityKind.PLAYER
                    || entity.GameObject == null)
                {
                    continue;
                }

                Vector3 position = entity.GameObject.transform.position;
                MiniMapPoint p = MiniMapProjection.ProjectFree(meX, meY, position.x, position.z, _radius, guiRadius, RimInset);
                // Clamped means farther than _radius from the view centre, so such players are
                // dropped rather than pinned to the rim.
                if (p.Clamped)
                {
                    continue;
                }

                Blob(band, Disc, new Vector2(centre.x + p.X, centre.y + p.Y), PlayerMark,
                    entity.IsAlive ? PlayerColor : DeadColor);
            }
        }

        // Chấm trắng cho mình, thêm một chấm nhỏ chỉ hướng đang nhìn.
        private void DrawMe(WorldBand band, Vector2 centre, Vector3 facing)
        {
            Blob(band, Disc, centre, MeMark, Color.white);
            // Screen Y points down, so the world z component of facing is negated.
            Vector2 nose = new Vector2(facing.x, -facing.z);
            // A facing shorter than 0.01 gives no direction, and only the dot is drawn.
            if (nose.sqrMagnitude < 0.0001f)
            {
                return;
            }

            nose.Normalize();
            Blob(band, Disc, centre + nose * MeNoseOut, MeNose, Color.white);
        }

        private Texture2D Disc
        {
            get
            {
                // Built on first use, so no texture exists until the minimap draws.
                if (_disc == null)
                {
                    _disc = NewCircle(false);
                }
                return _disc;
            }
        }

        private static Texture2D NewCircle(bool hollow)
        {
            Texture2D texture = new Texture2D(TextureSize, TextureSize, TextureFormat.RGBA32, false);
            texture.hideFlags = HideFlags.HideAndDontSave;
            texture.wrapMode = TextureWrapMode.Clamp;
            // r is the centre of the pixel grid, 31.5 for 64 pixels, and also the disc radius.
            float r = TextureSize / 2f - 0.5f;
            Color32[] pixels = new Color32[TextureSize * TextureSize];
            for (int y = 0; y < TextureSize; y++)
            {
                for (int x = 0; x < TextureSize; x++)
                {
                    float dx = x - r, dy = y - r;
                    float d = Mathf.Sqrt(dx * dx + dy * dy) / r;
                    // This works out to r minus the pixel's distance, clamped, so alpha falls from
                    // 1 to 0 across about one pixel at the edge; a pixel 31 from the centre gets
                    // alpha 0.5.
                    float a = Mathf.Clamp01((1f - d) * r);
                    if (hollow)
                    {
                        a = Mathf.Min(a, Mathf.Clamp01((d - (1f - RingWidth)) * r));
                    }
                    pixels[y * TextureSize + x] = new Color32(255, 255, 255, (byte)(a * 255));
                }
            }
            texture.SetPixels32(pixels);
            // Uploads without mipmaps and keeps the pixel data readable.
            texture.Apply(false, false);
            return texture;
        }

        /// <summary>
        /// Only the disc is destroyed; nulling _disc lets Disc rebuild it if the panel draws again.
        /// </summary>
        public void Dispose()
        {
            if (_disc != null)
            {
                UnityEngine.Object.Destroy(_disc);
            }
            _disc = null;
        }

        private static void Blob(WorldBand band, Texture2D texture, Vector2 centre, float radius, Color color)
        {
            // A zero or negative radius, which a zero-size box gives after Rescale, draws nothing.
            if (radius <= 0f)
            {
                return;
            }
            band.Raw(new Rect(centre.x - radius, centre.y - radius, radius * 2f, radius * 2f),
                texture, Whole, color);
        }

        /// <summary>
        /// Draws the four edges as filled strips inside rect, so the lines never extend past it.
        /// </summary>
        private static void Frame(WorldBand band, Rect rect, Color color, float thickness)
        {
            band.Fill(new Rect(rect.x, rect.y, rect.width, thickness), color);
            band.Fill(new Rect(rect.x, rect.yMax - thickness, rect.width, thickness), color);
            band.Fill(new Rect(rect.x, rect.y, thickness, rect.height), color);
            band.Fill(new Rect(rect.xMax - thickness, rect.y, thickness, rect.height), color);
        }
    }
}
