using UnityEngine;

namespace Melbedor.Client.View.Framework
{
    // One switch for the touch controls, so the overlay can be judged and
    // iterated on in the editor without a phone to hand.
    //
    // Wanted is true on a mobile platform or a handheld device, or when Forced.
    public static class TouchInput
    {
        public static bool Forced;

        /// <summary>
        /// This is evaluated on every read, so setting Forced takes effect the next time layout
        /// asks.
        /// </summary>
        public static bool Wanted => Forced || Application.isMobilePlatform
            || SystemInfo.deviceType == DeviceType.Handheld || UiScale.IsHandheld;
    }
}
