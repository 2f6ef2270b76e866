using Melbedor.Shared.Protocol;

namespace Melbedor.Client.View.Panels
{
    /// <summary>Looks up the details of an item in a bag or equipment slot.</summary>
    public delegate bool ItemDetailLookup(byte slot, bool equipped, out ItemDetailPacket detail);

    /// <summary>A point on the mini map; Clamped when it was pulled to the
    /// map's edge.</summary>
    public struct MiniMapPoint
    {
        public float X;
        public float Y;
        /// <summary>
        /// When set, X and Y mark the map edge rather than the true position.
        /// </summary>
        public bool Clamped;
    }
}
