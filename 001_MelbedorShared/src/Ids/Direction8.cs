namespace Melbedor.Shared.Ids
{
    /// <summary>
    /// Tám hướng quay mặt, theo chiều kim đồng hồ từ Bắc (X đông, Y bắc): N = 0 … NW = 7, mỗi
    /// bước 45 độ. Một byte trên đường truyền. See DirectionUtil.
    /// </summary>
    public enum Direction8 : byte
    {
        N = 0,
        Down = N,
        North = N,
        NE,
        DownRight = NE,
        E,
        Right = E,
        SE,
        UpRight = SE,

        /// <summary>Facing the camera; what a zero vector gives.</summary>
        S,
        Up = S,
        South = S,
        SW,
        UpLeft = SW,
        Southwest = SW,
        W,
        Left = W,
        West = W,
        NW,
        DownLeft = NW,
        Northwest = NW,
    }
}
