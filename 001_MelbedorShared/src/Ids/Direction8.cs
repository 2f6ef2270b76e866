namespace Melbedor.Shared.Ids
{
    /// <summary>
    /// Tám hướng quay mặt, theo chiều kim đồng hồ từ Bắc (X đông, Y bắc): N = 0 … NW = 7, mỗi
    /// bước 45 độ. Một byte trên đường truyền. See DirectionUtil.
    /// </summary>
    public enum Direction8 : byte
    {
        N = 0,
        NE,
        E,
        SE,

        /// <summary>Facing the camera; what a zero vector gives.</summary>
        S,
        SW,
        W,
        NW,
    }
}
