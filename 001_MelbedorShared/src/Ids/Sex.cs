namespace Melbedor.Shared.Ids
{
    /// <summary>
    /// Giới tính nhân vật; một byte trên đường truyền. Key và tên hiển thị ở <see cref="SexNames"/>.
    /// </summary>
    public enum Sex : byte
    {
        /// <summary>
        /// Not set; also what SexNames.Parse gives for unknown text.
        /// </summary>
        None = 0,
        Male,
        Female,
    }
}
