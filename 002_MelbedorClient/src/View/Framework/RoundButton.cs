using System;
using UnityEngine;

namespace Melbedor.Client.View.Framework
{
    // A round push button drawn with IMGUI discs, plus the gold rim, glow and
    // halo textures drawn around such buttons.
    public static class RoundButton
    {
        private static UnityEngine.GUIStyle _iconLabelStyle;
        private static readonly Color SoftRim = new Color(0.36f, 0.22f, 0.11f, 0.96f);          // dark brown ring for the parchment buttons
        private static readonly Color SoftCentre = new Color(0.74f, 0.54f, 0.3f, 1f);            // tan centre
        private const float RimInner = 0.84f;
        private static Texture2D _rim;

        private static readonly Color RimLight = new Color(1f, 0.81f, 0.36f);
        private static readonly Color RimGold = new Color(0.86f, 0.55f, 0.03f);
        private static readonly Color RimDark = new Color(0.56f, 0.29f, 0.03f);

        private static GUIStyle _softStyle;
        private static Texture2D _glow;

        private static Texture2D _disc;

        public static bool Contains(Rect rect, Vector2 point)
        {
            // The hit area is the circle of the smaller side, centred in the rect. In a non-square
            // rect, the ends of the long side fall outside it.
            float radius = Mathf.Min(rect.width, rect.height) * 0.5f;
            return (point - rect.center).sqrMagnitude <= radius * radius;
        }

        // Reports a click when the pointer is released over the disc.
        public static bool Button(Rect rect, string label, GUIStyle style, Color fill)
        {
            // A click is reported only on MouseUp over the disc, after a press that also began on
            // the disc.
            Handle(rect, out bool held, out bool released);
            Paint(rect, label, style, fill, held);
            return released;
        }

        // Reports true for as long as the button is held, for auto-repeat.
        public static bool Repeat(Rect rect, string label, GUIStyle style, Color fill)
        {
            // Held is returned on every OnGUI event pass while the press lasts, so it can read
            // true several times in one frame.
            Handle(rect, out bool held, out _);
            Paint(rect, label, style, fill, held);
            return held;
        }

        // A click on the parchment face.
        public static bool Soft(Rect rect, string label, GUIStyle style)
        {
            Handle(rect, out bool held, out bool released);
            PaintSoft(rect, label, style, held);
            return released;
        }

        // Same parchment face as Soft(), but with an icon; the icon is tinted
        // down a touch while held, like the disc itself.
        public static bool SoftIcon(Rect rect, UnityEngine.Sprite icon, string label, GUIStyle style)
        {
            // With no icon, the label is drawn as ordinary disc text.
            if (icon == null) return Soft(rect, label, style);
            Handle(rect, out bool held, out bool released);
            // The disc is painted without text because the label goes under the icon here.
            PaintSoft(rect, "", style, held);
            if (Event.current.type == EventType.Repaint)
            {
                float size = Mathf.Min(rect.width, rect.height);
                bool hasLabel = !string.IsNullOrEmpty(label);
                if (_iconLabelStyle == null)
                {
                    _iconLabelStyle = new UnityEngine.GUIStyle(UnityEngine.GUI.skin.label) { fontStyle = UnityEngine.FontStyle.Bold, alignment = UnityEngine.TextAnchor.UpperCenter, wordWrap = false, clipping = UnityEngine.TextClipping.Overflow };
                    _iconLabelStyle.padding = new UnityEngine.RectOffset(0, 0, 0, 0);
                    _iconLabelStyle.normal.textColor = new UnityEngine.Color(1f, 0.95f, 0.84f);
                }
                // The style is shared, so its size is reset on each draw. A 64 px face gives 13
                // (12.8 rounded); the result is clamped to 8..16.
                _iconLabelStyle.fontSize = Mathf.Clamp(Mathf.RoundToInt(size * 0.20f), 8, 16);
                // The icon and the label are laid out as a unit: the icon shrinks
                // to give the label its room, and the pair is centred in the face.
                float iconSize = Mathf.Round(hasLabel ? size * 0.46f : size * 0.6f);
                float labelH = hasLabel ? _iconLabelStyle.CalcSize(new UnityEngine.GUIContent(label)).y : 0f;
                // With the centre at y 32, a 29 px icon and a 15 px label, the icon starts at 10
                // and the label runs from 39 to 54.
                float iconY = Mathf.Round(rect.center.y - (iconSize + labelH) * 0.5f);
                UnityEngine.Color prev = UnityEngine.GUI.color;
                float wash = held ? 0.7f : 1f;
                // Alpha comes from the outer GUI.color, so the icon fades with its surroundings
                // while held dims only its RGB.
                UnityEngine.GUI.color = new UnityEngine.Color(wash, wash, wash, prev.a);
                UnityEngine.GUI.DrawTexture(new Rect(Mathf.Round(rect.center.x - iconSize * 0.5f), iconY, iconSize, iconSize), icon.texture, ScaleMode.ScaleToFit);
                UnityEngine.GUI.color = prev;
                if (hasLabel) UnityEngine.GUI.Label(new Rect(rect.x, iconY + iconSize, rect.width, labelH), label, _iconLabelStyle);
            }
            return released;
        }

        // A dark outline disc with a dark-brown rim and a warm parchment-bright
        // centre glow.
        public static void PaintSoft(Rect rect, string label, GUIStyle style, bool held)
        {
            if (Event.current.type != EventType.Repaint) return;
            // The 65% black disc, with the ring inset 2 px, leaves a dark outline around the rim.
            Disc(rect, new Color(0f, 0f, 0f, 0.65f));
            Rect ringRect = new Rect(rect.x + 2f, rect.y + 2f, rect.width - 4f, rect.height - 4f);
            float wash = held ? 0.7f : 1f;
            Disc(ringRect, new Color(SoftRim.r * wash, SoftRim.g * wash, SoftRim.b * wash, SoftRim.a));
            Color prev = GUI.color;
            // The glow's alpha is multiplied by the outer GUI.color alpha, so a faded caller fades
            // the glow too.
            GUI.color = new Color(SoftCentre.r * wash, SoftCentre.g * wash, SoftCentre.b * wash, SoftCentre.a * prev.a);
            GUI.DrawTexture(ringRect, GlowTexture());
            GUI.color = prev;
            if (string.IsNullOrEmpty(label)) return;
            // With the shared style, the font size comes off the disc's size, a
            // little smaller for two-line labels.
            if (style == _softStyle)
            {
                float refWidth = Mathf.Min(rect.width, rect.height);
                // A 60 px disc gives 16 for one line and 13 for two, clamped to 9..22.
                style.fontSize = Mathf.Clamp(Mathf.RoundToInt(refWidth * (label.IndexOf('\n') >= 0 ? 0.22f : 0.26f)), 9, 22);
            }
            GUI.Label(rect, label, style);
        }

        // A pulsing gold glow behind a button.
        public static void Halo(Rect rect)
        {
            if (Event.current.type != EventType.Repaint) return;
            // The pulse swings between 0.55 and 1.0, about once every 1.96 s (2π / 3.2). Using
            // unscaled time keeps it moving when timeScale is 0.
            float pulse = 0.55f + 0.45f * (0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 3.2f));
            Disc(new Rect(rect.x - 5f, rect.y - 5f, rect.width + 10f, rect.height + 10f), new Color(1f, 0.78f, 0.3f, 0.22f * pulse));
            Disc(new Rect(rect.x - 2.5f, rect.y - 2.5f, rect.width + 5f, rect.height + 5f), new Color(1f, 0.82f, 0.38f, 0.75f * pulse));
        }

        // A gold ring drawn over a button.
        public static void GoldRim(Rect rect)
        {
            if (Event.current.type != EventType.Repaint) return;
            GUI.DrawTexture(rect, RimTexture());
        }

        // A gold ring from RimInner of the radius out to the edge.
        public static Texture2D RimTexture()
        {
            if (_rim != null) return _rim;
            const int size = 128;
            _rim = new Texture2D(size, size, TextureFormat.RGBA32, false);
            _rim.wrapMode = TextureWrapMode.Clamp; _rim.filterMode = FilterMode.Bilinear;
            _rim.hideFlags = HideFlags.HideAndDontSave;
            float centre = size / 2f;
            Color[] ring = new Color[size * size];
            for (int y = 0; y < size; y++) for (int x = 0; x < size; x++)
            {
                float dx = x + 0.5f - centre, dy = y + 0.5f - centre;
                float distance = Mathf.Sqrt(dx * dx + dy * dy);
                // t is 0 at RimInner of the radius (about 53.8 px out of 64) and 1 at the edge, so
                // the ring shades from light through gold to dark going outward.
                float t = Mathf.InverseLerp(RimInner, 1f, distance / centre);
                Color colour = t < 0.5f ? Color.Lerp(RimLight, RimGold, t * 2f) : Color.Lerp(RimGold, RimDark, t * 2f - 1f);
                // The outer edge anti-aliases over 1 px and the inner edge over 1.5 px. Anything
                // inside RimInner comes out fully transparent.
                colour.a = Mathf.Clamp01(centre - distance) * Mathf.Clamp01((distance - RimInner * centre) / 1.5f);
                ring[y * size + x] = colour;
            }
            _rim.SetPixels(ring);
            _rim.Apply();
            return _rim;
        }

        public static GUIStyle SoftStyle()
        {
            if (_softStyle != null) return _softStyle;
            // PaintSoft overwrites this fontSize on every draw made with this shared instance, so
            // 22 only holds for other uses.
            _softStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 22,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                wordWrap = false,
                clipping = TextClipping.Overflow
            };
            _softStyle.padding = new RectOffset(0, 0, 0, 0);
            _softStyle.normal.textColor = new Color(1f, 0.95f, 0.84f);
            return _softStyle;
        }

        // A white radial glow, opaque at the centre and fading to nothing at the
        // rim; tinted through GUI.color when drawn.
        public static Texture2D GlowTexture()
        {
            if (_glow != null) return _glow;
            const int size = 128;
            _glow = new Texture2D(size, size, TextureFormat.RGBA32, false);
            _glow.wrapMode = TextureWrapMode.Clamp;
            _glow.filterMode = FilterMode.Bilinear;
            _glow.hideFlags = HideFlags.HideAndDontSave;

            float centre = size / 2f;
            Color32[] glow = new Color32[size * size];
            for (int y = 0; y < size; y++) for (int x = 0; x < size; x++)
            {
                float dx = x + 0.5f - centre, dy = y + 0.5f - centre;
                // SmoothStep eases the falloff at both ends. Texels past the radius, in the
                // corners, come out fully transparent.
                float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(Mathf.Sqrt(dx * dx + dy * dy) / centre));
                glow[y * size + x] = new Color32(255, 255, 255, (byte) ((1f - t) * 255f));
            }
            _glow.SetPixels32(glow);
            _glow.Apply();
            return _glow;
        }

        // Draws the disc texture tinted with `color`.
        public static void Disc(Rect rect, Color color)
        {
            Color prev = GUI.color;
            // The outer GUI.color alpha carries through, but its RGB is replaced by `color`, not
            // multiplied.
            GUI.color = new Color(color.r, color.g, color.b, color.a * prev.a);
            GUI.DrawTexture(rect, DiscTexture());
            GUI.color = prev;
        }

        // Fills the disc from the bottom up to `fraction` of its height; an empty
        // fill draws nothing.
        public static void FillFromBottom(Rect rect, float fraction, Color color)
        {
            fraction = Mathf.Clamp01(fraction);
            if (fraction <= 0f) return;

            float height = rect.height * fraction;
            GUI.BeginGroup(new Rect(rect.x, rect.yMax - height, rect.width, height));
            // The group clips to the bottom slice and its coordinates are local. A 60 px disc at
            // fraction 0.25 gives a 15 px slice, with the full disc drawn at y −45 inside it.
            Disc(new Rect(0f, height - rect.height, rect.width, rect.height), color);
            GUI.EndGroup();
        }

        // A repeat-while-held button drawn from a texture instead of a disc.
        public static bool Repeat(Rect rect, string label, GUIStyle style, Texture art)
        {
            Handle(rect, out bool held, out _);
            if (Event.current.type == EventType.Repaint)
            {
                Color prev = GUI.color;
                // Unlike Paint, this darkens by multiplying the current GUI.color, so an outer
                // tint is kept.
                if (held) GUI.color = new Color(prev.r * 0.7f, prev.g * 0.7f, prev.b * 0.7f, prev.a);
                GUI.DrawTexture(rect, art, ScaleMode.ScaleToFit);
                GUI.color = prev;
                if (!string.IsNullOrEmpty(label)) GUI.Label(rect, label, style);
            }
            return held;
        }

        // Press on the pointer-down, release on the pointer-up; a click that
        // began somewhere else is left alone. 'held' reports the button being
        // down for as long as it still is, outside or inside, so auto-repeat
        // keeps going.
        private static void Handle(Rect rect, out bool held, out bool released)
        {
            // IMGUI matches control IDs by call order, so Handle must be reached in the same order
            // on every event pass of a frame or presses attach to the wrong button.
            int control = GUIUtility.GetControlID(FocusType.Passive);
            Event current = Event.current;
            released = false;
            switch (current.GetTypeForControl(control))
            {
                case EventType.MouseDown:
                    if (Contains(rect, current.mousePosition))
                    {
                        GUIUtility.hotControl = control;
                        // Using the event keeps other controls from also acting on this press.
                        current.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == control) current.Use();
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == control)
                    {
                        GUIUtility.hotControl = 0;
                        // A release off the disc still ends the press but reports no click, so
                        // dragging off cancels.
                        released = Contains(rect, current.mousePosition);
                        current.Use();
                    }
                    break;
            }
            // This is read after the switch, so held is already false on the pass that handled
            // MouseUp.
            held = GUIUtility.hotControl == control;
        }

        private static void Paint(Rect rect, string label, GUIStyle style, Color fill, bool held)
        {
            if (Event.current.type != EventType.Repaint) return;
            Disc(rect, new Color(0f, 0f, 0f, 0.65f));
            Disc(new Rect(rect.x + 2f, rect.y + 2f, rect.width - 4f, rect.height - 4f),
                held ? new Color(fill.r * 0.7f, fill.g * 0.7f, fill.b * 0.7f, fill.a) : fill);
            if (!string.IsNullOrEmpty(label)) GUI.Label(rect, label, style);
        }

        public static Texture2D DiscTexture()
        {
            if (_disc != null) return _disc;
            const int size = 128;
            _disc = new Texture2D(size, size, TextureFormat.RGBA32, false);
            _disc.wrapMode = TextureWrapMode.Clamp;
            _disc.filterMode = FilterMode.Bilinear;
            Color32 white = new Color32(255, 255, 255, 255);
            float centre = size / 2f;
            Color32[] circle = new Color32[size * size];
            for (int y = 0; y < size; y++) for (int x = 0; x < size; x++)
            {
                float dx = x + 0.5f - centre, dy = y + 0.5f - centre;
                // This gives a 1 px anti-aliased edge: alpha is 1 inside radius − 1 and 0 past the
                // radius.
                float d = Mathf.Clamp01(centre - Mathf.Sqrt(dx * dx + dy * dy));
                byte a = (byte) (d * 255f);
                circle[y * size + x] = new Color32(white.r, white.g, white.b, a);
            }
            _disc.SetPixels32(circle);
            _disc.Apply();
            return _disc;
        }
    }
}
