using System.Globalization;
using System.Text;

namespace DallaRen.Installer;

/// <summary>Pure checks for a Local Administrator proposal (_auth/client-admin-first-user.md, _auth/client-admin-bootstrap-spec.md). The same rules are checked before the form operates so a failure never touches the service. Values are returned by key; the renderer supplies text, so this never carries display strings and never logs the values it is given.</summary>
public static class AdministratorFormValidation
{
    public static IReadOnlyDictionary<string, string> Validate(string username, string nickname, string password, string confirmation)
    {
        var errors = new Dictionary<string, string>();
        username = username.Trim();
        nickname = nickname.Trim();
        var units = new StringInfo(nickname).LengthInTextElements;
        if (username.Length is < 3 or > 20 || username.Any(c => !IsAsciiUsername(c) && !IsUsernameSeparator(c)) || IsUsernameSeparator(username[0]) || IsUsernameSeparator(username[^1])
            || username.Zip(username.Skip(1)).Any(pair => IsUsernameSeparator(pair.First) && IsUsernameSeparator(pair.Second))) errors["username"] = "installerAdminUsernameRule";
        if (units is < 2 or > 20 || nickname.EnumerateRunes().Any(r => RuneCategory(r) is UnicodeCategory.Control or UnicodeCategory.Format || r.Value == 0xFFFD)) errors["nickname"] = "installerAdminNicknameRule";
        if (password.Length is < 6 or > 50 || password.Any(c => c is < (char)0x21 or > (char)0x7E)) errors["password"] = "installerAdminPasswordRule";
        if (confirmation.Length == 0 || password != confirmation) errors["confirmation"] = "installerAdminConfirmationRule";
        return errors;
    }

    private static UnicodeCategory RuneCategory(Rune rune) => Rune.GetUnicodeCategory(rune);
    internal static bool IsUsernameSeparator(char c) => c is '-' or '.' or '_';
    internal static bool IsAsciiUsername(char c) => c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9';
}
