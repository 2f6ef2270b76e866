namespace Melbedor.Shared.Combat
{
    /// <summary>
    /// Khi nào vũ khí bị khoá vào người. Chuỗi "bind" trong <c>config/weapons.json</c> là đúng tên
    /// các giá trị này; bỏ trống thì là <see cref="None"/>.
    /// </summary>
    public enum BindType
    {
        /// <summary>Không khoá.</summary>
        None,

        /// <summary>Khoá khi nhặt: không trao đổi được nữa.</summary>
        OnPickup,
        Acquire = OnPickup,

        /// <summary>Khoá khi mặc.</summary>
        Equip,
    }
}
