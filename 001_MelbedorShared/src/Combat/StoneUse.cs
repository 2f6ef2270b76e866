namespace Melbedor.Shared.Combat
{
    /// <summary>Đá dùng để làm gì: "Drill" = đục lỗ, "Inlay" = khảm lỗ.</summary>
    public enum StoneUse
    {
        Drill,
        Inlay,
    }
}
