namespace Melbedor.Shared.Npcs
{
    /// <summary>Kết quả kiểm tra một món có tháo thành mảnh được không (<see cref="LegendaryDismantle.Check"/>).</summary>
    public enum DismantleCheck
    {
        Ok = 0,
        Possible = Ok,

        /// <summary>Not a legendary item, or not found.</summary>
        NotLegendary,
    }
}
