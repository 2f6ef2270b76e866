namespace Melbedor.Shared.Auth
{
    /// <summary>
    /// Account name and password rules shared by the register screen and the auth server. The
    /// problems are the error codes the server answers with, so one text table
    /// (AccountText on the client) explains both.
    /// </summary>
    public static class AccountRules
    {
        public const int MinUsernameLength = 3;
        public const int MaxUsernameLength = 32;
        public const int MinPasswordLength = 6;
        public const int MaxPasswordLength = 128;

        /// <summary>
        /// The form a name is stored and compared in: trimmed and lower case, so "Abc " and
        /// "abc" are the same account.
        /// </summary>
        public static string Normalize(string username) => (username ?? string.Empty).Trim().ToLowerInvariant();

        /// <summary>
        /// Null when the normalized name is allowed, else "invalid_username_length" (outside
        /// 3–32) or "invalid_username_chars" (anything but a-z, 0-9, _ . -).
        /// </summary>
        public static string UsernameProblem(string normalizedUsername)
        {
            var name = normalizedUsername ?? string.Empty;
            if (name.Length < MinUsernameLength || name.Length > MaxUsernameLength)
                return "invalid_username_length";
            foreach (var ch in name)
            {
                // Latin letters without marks only: "ă", "é" and the like are refused.
                var allowed = (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') ||
                              ch == '_' || ch == '.' || ch == '-';
                if (!allowed)
                    return "invalid_username_chars";
            }
            return null;
        }

        /// <summary>
        /// Null when the password is allowed, else "password_too_short" (under 6) or
        /// "password_too_long" (over 128). Any character counts.
        /// </summary>
        public static string PasswordProblem(string password)
        {
            var length = password?.Length ?? 0;
            if (length < MinPasswordLength)
                return "password_too_short";
            if (length > MaxPasswordLength)
                return "password_too_long";
            return null;
        }
    }
}
