using System;
using UnityEngine;

namespace Melbedor.Client.Core
{
    /// <summary>Đo tần số khung của client. Tắt mặc định — chỉ chạy khi dòng lệnh có
    /// <c>-melbedor-perf</c>. Thời gian đo theo <c>Time.realtimeSinceStartup</c>.</summary>
    public static class PerfLog
    {
        /// <summary>
        /// Read once when the type is first used. Changing the arguments later has no effect.
        /// </summary>
        static readonly bool Enabled = Array.IndexOf(Environment.GetCommandLineArgs(), "-melbedor-perf") >= 0;
        /// <summary>5 s mỗi dòng log.</summary>
        const float Period = 5f;

        static float _since = -1f;
        static int _frames;

        public static void Tick(bool minimized)
        {
            if (!Enabled) return;
            float now = Time.realtimeSinceStartup;
            // The first tick only opens the window.
            if (_since < 0f) { _since = now; }
            _frames++;
            float span = now - _since;
            if (span < Period) return;
            // span is at least Period here, so the division is safe. For example, 300 frames in
            // 5.0 s logs fps=60.0.
            Debug.Log($"[Melbedor] perf fps={_frames / span:F1} target={Application.targetFrameRate} vsync={QualitySettings.vSyncCount} focused={Application.isFocused} minimized={minimized} cores={SystemInfo.processorCount} gpu={SystemInfo.graphicsDeviceName} (0x{SystemInfo.graphicsDeviceVendorID:X4})");
            _since = now;
            _frames = 0;
        }
    }
}
