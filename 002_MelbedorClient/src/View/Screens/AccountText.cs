/*
 * Turns a login or registration error code into a localized sentence for the login screen, with
 * the length limits spliced in as numbers between translated fragments. Any code not listed,
 * including null, falls through to the default and yields an empty string, which callers can read
 * as no message to show.
 */
using Melbedor.Client.View.World;
using Melbedor.Shared.Combat;
using Melbedor.Shared.Ids;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Protocol;

namespace Melbedor.Client.View.Screens
{
    /// <summary>Chữ hiện ra màn đăng nhập. Tách thuần để test bằng số thật.</summary>
    public static class AccountText
    {
        public static string Describe(string code)
        {
            switch (code)
            {
                case "invalid_username_length": return Loc.T("Tên đăng nhập phải dài từ ") + 3 + Loc.T(" tới ") + 32 + Loc.T(" ký tự.");
                case "invalid_username_chars": return Loc.T("Tên đăng nhập chỉ gồm chữ không dấu, số và _ . -");
                case "password_too_short": return Loc.T("Mật khẩu phải dài ít nhất ") + 6 + Loc.T(" ký tự.");
                case "password_too_long": return Loc.T("Mật khẩu dài quá ") + 128 + Loc.T(" ký tự.");
                case "missing_credentials": return Loc.T("Chưa nhập đủ tài khoản và mật khẩu.");
                default: return "";
            }
        }
    }
}
