/*
 * Each row's typed name goes through Normalize before UsernameProblem, and its password goes to
 * PasswordProblem; a null expectation means no problem is reported.
 */
using Melbedor.Shared.Auth;

namespace Melbedor.Tests;

public class AccountRulesTests
{
    [Theory]
    [InlineData("  ab  ", null, "invalid_username_length", "password_too_short")]
    [InlineData("abcdefghijklmnopqrstuvwxyz0123456", "12345", "invalid_username_length", "password_too_short")]
    [InlineData("tuấn", 129, "invalid_username_chars", "password_too_long")]
    [InlineData(" Tuan_01.x-y ", "mật khẩu", null, null)]
    public void UsernameIsCheckedInItsNormalFormAndPasswordNeedsSixToHundredTwentyEightCharacters(
        string typed, object password, string usernameProblem, string passwordProblem)
    {
        Assert.Equal(usernameProblem, AccountRules.UsernameProblem(AccountRules.Normalize(typed)));
        // An int in the row stands for that many 'x' characters; 129 is one past the 128 that the
        // test name allows.
        var text = password is int length ? new string('x', length) : (string)password;
        Assert.Equal(passwordProblem, AccountRules.PasswordProblem(text));
    }
}
