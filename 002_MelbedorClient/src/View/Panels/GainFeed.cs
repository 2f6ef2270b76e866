using System.Collections.Generic;
using UnityEngine;
using Melbedor.Client.View.Framework;

namespace Melbedor.Client.View.Panels
{
    /// <summary>
    ///   Bottom-centre gain notices: text on a soft underlay that drifts upward and fades
    ///   as it dies. Painting goes through the scene band's Text/Raw hooks; the feed owns only
    ///   its entries and their slide.
    /// </summary>
    public sealed class GainFeed : ISessionScoped
    {
        public static readonly Color Experience = new Color(0.1f, 0.4f, 0.86f, 0.88f);
        public static readonly Color Gold = new Color(0.27f, 0.18f, 0.11f, 0.92f);
        private const float Life = 2.6f;
        public const float RowHeight = 24f;
        private const float RowGap = 6f;
        private const float MinWidth = 200f;
        private const int FontSize = 14;
        private const int MaxRows = 5;
        /// <summary>Lift chase speed in scene px/s — asymptotic ease, no overshoot, no animator.</summary>
        private const float SlideSpeed = 220f;
        /// <summary>Starting depth below the anchor: new entries drop into place while fading in.</summary>
        private const float EnterDrop = 14f;
        /// <summary>Seconds a new entry takes to fully appear before the fade-out takes over.</summary>
        private const float FadeIn = 0.15f;
        private static readonly Rect Whole = new Rect(0f, 0f, 1f, 1f);
        private readonly List<Entry> _entries = new List<Entry>(MaxRows + 1);
        private float _lastDraw;

        private sealed class Entry
        {
            public string Text;
            public Color Color;
            public float Born;
            public float Lift;
        }

        public void Add(string text, Color color, float now)
        {
            if (string.IsNullOrEmpty(text)) return;
            while (_entries.Count >= MaxRows) _entries.RemoveAt(0);
            // Starts 14 px below its slot and slides up into place.
            _entries.Add(new Entry { Text = text, Color = color, Born = now, Lift = -EnterDrop });
        }

        /// <param name="band">The scene's spare runway band.</param>
        public void Draw(Ugui.World.WorldBand band, Vector2 anchor, float now)
        {
            // Expired entries go first so row targets are laid out from the survivors only.
            for (int i = _entries.Count - 1; i >= 0; i--)
                if (now - _entries[i].Born >= Life) _entries.RemoveAt(i);
            // Clamped so a long pause moves entries at most one tenth of a second's slide. A clock
            // going backwards gives zero.
            float dt = Mathf.Clamp(now - _lastDraw, 0f, 0.1f);
            _lastDraw = now;
            for (int i = 0; i < _entries.Count; i++)
            {
                Entry entry = _entries[i];
                // The newest entry sits at lift 0 and each older one 30 px higher; the oldest of
                // five targets 120.
                float target = (_entries.Count - 1 - i) * (RowHeight + RowGap);
                entry.Lift = Mathf.MoveTowards(entry.Lift, target, SlideSpeed * dt);
                float age = now - entry.Born;
                // Fades in over 0.15 s and out over the last 0.65 s; at age 2.3 s, alpha is about
                // 0.46.
                float alpha = Mathf.Clamp01(age / FadeIn) * Mathf.Clamp01((Life - age) / 0.65f);
                // Text width plus 100 px of underlay, at least 200.
                float width = Mathf.Max(MinWidth, band.Width(entry.Text, FontSize) + 100f);
                Rect rect = new Rect(anchor.x - width * 0.5f, anchor.y - RowHeight * 0.5f - entry.Lift, width, RowHeight);
                band.Raw(rect, UiGradient.FadeTexture, Whole,
                    new Color(entry.Color.r, entry.Color.g, entry.Color.b, entry.Color.a * alpha));
                band.Text(rect, entry.Text, FontSize, new Color(1f, 1f, 1f, alpha));
            }
        }

        public void Clear()
        {
            _entries.Clear();
        }

        public void ResetForNewSession() { Clear(); }
    }
}
