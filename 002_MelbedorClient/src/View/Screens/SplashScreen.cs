using UnityEngine;
using Melbedor.Client.View.Framework;
using Melbedor.Shared.Localization;

namespace Melbedor.Client.View.Screens
{
    /// <summary>
    /// The first thing a boot greets you with: the heroes of the login backdrop
    /// (Ui/Login/human), the build info, and then either the loading status with its
    /// spinner and bar, or a button to start or retry the download.
    /// </summary>
    public sealed class SplashScreen
    {
        private const float ButtonWidth = 240f;
        private const float ButtonHeight40 = 0f;
        private const float ButtonHeight = 40f;

        /// <summary>
        /// True once the player has tapped the button; reading it clears it.
        /// </summary>
        public bool TakeTap()
        {
            if (!_tapped) return false;
            _tapped = false;
            return true;
        }

        private bool _tapped;

        /// While true the splash shows the status, the spinner and the bar; otherwise
        /// it shows the button to tap.
        public bool Loading { get; set; }

        public string Status { get; set; } = "";

        /// The download's progress, 0..1, or below 0 for <i>not measuring</i>: the bar
        /// goes back to its sweep, because a percentage the client has no number for
        /// is a number it would be guessing.
        public float Progress { get; set; } = -1f;

        private Texture _background;
        private Texture _heroes;
        private GUIStyle _status;
        private GUIStyle _percent;

        // ---------------------------------------------------------------- art

        public void Draw()
        {
            EnsureArt();
            UiScale.Apply();
            var safe = UiScale.SafeArea;

            // Drawn only while CityBackdrop.Banner is null.
            if (_heroes != null && CityBackdrop.Banner == null)
            {
                // Up to 90% of the safe width but never past twice the art's own width, keeping
                // its aspect: 400×300 art on a 1000-wide area gives 800×600.
                var w = Mathf.Min(safe.width * 0.9f, _heroes.width * 2f);
                var h = w * _heroes.height / _heroes.width;
                // The art's bottom sits 90 above the safe area's bottom, clear of the status and
                // bar.
                GUI.DrawTexture(new Rect(safe.center.x - w / 2, safe.yMax - h - 90, w, h), _heroes,
                    ScaleMode.ScaleToFit);
            }

            BuildInfo.Draw(safe);

            // One place the splash says anything at all: the status line, with the
            // spinner above it and the bar below saying nothing beyond the number
            // it fills to.
            var statusRect = new Rect(safe.x, safe.yMax - 78, safe.width, 26);
            if (Loading)
            {
                GUI.Label(statusRect, Status, _status);
                LoadingSpinner.Draw(new Vector2(safe.center.x, statusRect.y - 30));

                var bar = new Rect(safe.center.x - 160, safe.yMax - 46, 320, 10);
                DrawBar(bar);
                // Clamped, then floored, so 0.999 shows 99% and anything over 1 shows 100%.
                if (Progress >= 0f)
                    GUI.Label(new Rect(bar.xMax + 8, bar.center.y - 12, 56, 24), Mathf.FloorToInt(Mathf.Clamp01(Progress) * 100) + "%", _percent);
            }
            else
            {
                var button = new Rect(safe.center.x - ButtonWidth / 2, safe.yMax - 30 - ButtonHeight, ButtonWidth, ButtonHeight);
                // A non-empty status also turns the label into a retry, so it is shown above the
                // button to say why.
                if (!string.IsNullOrEmpty(Status)) GUI.Label(new Rect(statusRect.x, button.y - 32, statusRect.width, 26), Status, _status);

                if (UiButton.Draw(button, string.IsNullOrEmpty(Status) ? Loc.T("Chạm để tải dữ liệu") : Loc.T("Chạm để thử lại")))
                    _tapped = true;
            }
        }

        private void DrawBar(Rect bar)
        {
            GUI.Box(bar, GUIContent.none);
            // Inset 2 on each side so the fill sits inside the box's edge.
            var inner = new Rect(bar.x + 2, bar.y + 2, bar.width - 4, bar.height - 4);
            var was = GUI.color;
            GUI.color = new Color(1f, 0.78f, 0.3f);
            if (Progress >= 0f)
            {
                GUI.DrawTexture(new Rect(inner.x, inner.y, inner.width * Mathf.Clamp01(Progress), inner.height),
                    Texture2D.whiteTexture);
            }
            else
            {
                // Not knowing how far away a download is, this says so rather than
                // lying: a sweeping highlight that says "something is happening",
                // because the alternative is a full bar that says "done".
                var pos = Mathf.PingPong(Time.unscaledTime * 0.8f, 1f);
                var seg = inner.width * 0.25f;
                GUI.DrawTexture(new Rect(inner.x + (inner.width - seg) * pos, inner.y, seg, inner.height),
                    Texture2D.whiteTexture);
            }
            GUI.color = was;
        }

        private void EnsureArt()
        {
            // _status stands in for everything here, so art and styles load once. Missing art
            // leaves its texture null, and the heroes are then skipped.
            if (_status != null) return;

            // The same backdrop the login screen uses.
            var backdrop = ArtLibrary.Bundled("Ui/Login", "background");
            if (backdrop != null)
                _background = backdrop.texture;
            var heroes = ArtLibrary.Bundled("Ui/Login", "human");
            if (heroes != null) _heroes = heroes.texture;

            _status = new GUIStyle(GUI.skin.label)
                { alignment = TextAnchor.MiddleCenter, fontSize = 14, wordWrap = true };
            _status.normal.textColor = new Color(1f, 1f, 1f, 0.9f);

            _percent = new GUIStyle(GUI.skin.label)
                { alignment = TextAnchor.MiddleLeft, fontSize = 14, fontStyle = FontStyle.Bold };
            _percent.normal.textColor = new Color(1f, 0.86f, 0.45f);
        }
    }
}
