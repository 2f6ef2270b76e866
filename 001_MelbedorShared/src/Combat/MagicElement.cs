namespace Melbedor.Shared.Combat
{
    /// <summary>
    /// Nguyên tố của đòn phép. Tên loại sát thương khác tên giá trị: xem
    /// <see cref="MagicElements.FromHarmType"/>.
    /// </summary>
    public enum MagicElement
    {
        /// <summary>No particular element; the weakest resistance applies.</summary>
        All = 0,

        /// <summary>"Holy".</summary>
        Sanctity,

        /// <summary>"Shadow".</summary>
        Umbra,

        /// <summary>"Ice".</summary>
        Water,

        Fire,

        /// <summary>"Nature".</summary>
        Soil,
    }
}
