namespace Melbedor.Client.Core
{
    /// <summary>The screen the app is currently showing.</summary>
    public enum AppScreen : byte
    {
        /// <summary>
        /// Each value is fixed by its number, not by declaration order, so keep the numbers when
        /// reordering.
        /// </summary>
        Splash = 6,
        ServerSelect = 7,
        Login = 0,
        CreateCharacter = 1,
        Register = 5,
        Connecting = 2,
        Playing = 3,
        Disconnected = 4,
    }
}
