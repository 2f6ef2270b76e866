using UnityEngine;

namespace Melbedor.Client.View.Framework
{
    /// <summary>A UI panel drawn by the view layer.</summary>
    public interface IPanel
    {
        string Name { get; }
        bool Visible { get; }
        void Close();
        bool ContainsMouse(Vector2 mouse);
        void BringToFront();
        void Draw();
    }

    /// <summary>A panel with a known on-screen rectangle.</summary>
    public interface IFramedPanel : IPanel
    {
        Rect Bounds { get; }
    }

    /// <summary>A framed panel that can ask for a zoom onto a region.</summary>
    public interface IAnchoredZoom : IFramedPanel
    {
        /// <summary>
        /// C# requires both out values to be assigned even when false is returned.
        /// </summary>
        bool TryZoom(out Rect to, out float scale);
    }

    /// <summary>State that is cleared when a new game session starts.</summary>
    public interface ISessionScoped
    {
        /// <summary>
        /// Runs when a new game session starts, so state from the previous session does not carry
        /// over.
        /// </summary>
        void ResetForNewSession();
    }
}
