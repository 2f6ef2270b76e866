using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Melbedor.Client.View.Framework
{
    /// <summary>
    /// Whether our own top-level window is minimized, which Unity cannot answer by itself.
    ///
    /// The handle is remembered the moment a focus event says the app is in front, because
    /// <c>GetActiveWindow</c> only returns our window while it is the active one and zero otherwise.
    /// </summary>
    public static class DesktopWindow
    {
        [DllImport("user32.dll")]
        private static extern IntPtr GetActiveWindow();

        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr window);

        private static IntPtr _handle = IntPtr.Zero;

        /// Record the handle while the app really is in front. Called with the focus state from
        /// OnApplicationFocus; losing focus keeps the handle already known.
        public static void NoteFocus(bool focused)
        {
            // Losing focus keeps the handle, so a minimised window is still recognised.
            if (!focused) { return; }
            var window = GetActiveWindow();
            if (window != IntPtr.Zero) { _handle = window; }
        }

        public static bool Minimized
        {
            // This is false until a focus event has recorded a handle.
            get { return _handle != IntPtr.Zero && IsIconic(_handle); }
        }
    }
}
