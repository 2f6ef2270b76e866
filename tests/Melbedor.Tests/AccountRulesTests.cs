using Melbedor.Shared.Auth;

namespace Melbedor.Tests;

public class AccountRulesTests
{
    [Theory]
    [InlineData("", "invalid_username_length")]
    [InlineData("ab", "invalid_username_length")]
    [InlineData("  ab  ", "invalid_username_length")]
    [InlineData("abcdefghijklmnopqrstuvwxyz0123456", "invalid_username_length")]
    [InlineData("ab c", "invalid_username_chars")]
    [InlineData("tuấn", "invalid_username_chars")]
    [InlineData("a!b", "invalid_username_chars")]
    [InlineData("abc", null)]
    [InlineData(" Tuan_01.x-y ", null)]
    [InlineData("abcdefghijklmnopqrstuvwxyz012345", null)]
    public void UsernameIsCheckedInItsNormalForm(string typed, string problem)
    {
        Assert.Equal(problem, AccountRules.UsernameProblem(AccountRules.Normalize(typed)));
    }

    [Theory]
    [InlineData(null, "password_too_short")]
    [InlineData("12345", "password_too_short")]
    [InlineData("123456", null)]
    [InlineData("mật khẩu", null)]
    [InlineData(128, null)]
    [InlineData(129, "password_too_long")]
    public void PasswordNeedsSixToHundredTwentyEightCharacters(object password, string problem)
    {
        var text = password is int length ? new string('x', length) : (string)password;
        Assert.Equal(problem, AccountRules.PasswordProblem(text));
    }
}
