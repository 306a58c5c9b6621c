using System.Text.RegularExpressions;

namespace SQLBenchmark;

internal static class cSecurity
{
    private const string szMask = "***";
    // A PWD= or Password= value runs to the next semicolon, or is a {braced} ODBC value.
    private static readonly Regex oSecretPattern = new Regex(@"\b(PWD|Password)(\s*=\s*)(\{(?:[^}]|\}\})*\}?|[^;]*)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Masks the password wherever it appears in the text, and any PWD= or Password= value.
    /// </summary>
    internal static string Sanitize(string szMessage, string? szPassword)
    {
        string szResult = szMessage ?? "";
        if (!string.IsNullOrEmpty(szPassword)) { szResult = szResult.Replace(szPassword, szMask, StringComparison.Ordinal); }
        return oSecretPattern.Replace(szResult, oMatch => oMatch.Groups[1].Value + oMatch.Groups[2].Value + szMask);
    }
}
