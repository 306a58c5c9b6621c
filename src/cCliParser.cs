/*
 * Turns the command line into a cCliOptions. Parse has Expand replace each @file argument with the
 * tokens Tokenize reads from it, then walks the flat list as option and value pairs, and finally
 * checks how the options combine. Every failure is a cCliException. /? returns before the
 * combination checks, and /CRC skips them.
 */
using System.Globalization;
using System.Text;

namespace SQLBenchmark;

/// <summary>
/// Any mistake in the arguments or in an @file. Program prints the Czech message and exits 2.
/// </summary>
internal sealed class cCliException(string szMessage) : Exception(szMessage);

/// <summary>
/// Defaults hold for absent options: five minutes and platform "Microsoft SQL". szIco starts empty,
/// which Parse rejects unless /CRC is present.
/// </summary>
internal sealed class cCliOptions
{
    public bool bShowHelp { get; set; }
    public string? szCheckCrcPath { get; set; }
    public string? szExportBaselinePath { get; set; }
    public string szPlatform { get; set; } = "Microsoft SQL";
    public double dDurationMinutes { get; set; } = 5;
    public string szTarget { get; set; } = "";
    public bool bTrusted { get; set; }
    public string? szLogin { get; set; }
    public string? szPassword { get; set; }
    public string? szOutPath { get; set; }
    public string szIco { get; set; } = "";
}

internal static class cCliParser
{
    /// <summary>
    /// Names are compared after ToUpperInvariant, so /t matches /T. /ICO has no case of its own in
    /// the switch and is handled by default.
    /// </summary>
    private static readonly string[] aszValueOptions = ["/D", "/TD", "/L", "/H", "/P", "/T", "/OUT", "/CRC", "/EXPORT", "/ICO"];

    /// <summary>
    /// Option names are case-insensitive and every option but /? takes the next argument as its
    /// value. An @file is expanded in place, one level deep.
    /// </summary>
    internal static cCliOptions Parse(string[] aszArguments)
    {
        List<string> aszItems = Expand(aszArguments);
        cCliOptions oOptions = new cCliOptions();
        // /D and /TD both write szTarget, so the later one wins it. bDirect remembers that /D was
        // seen, so the checks after the loop can refuse the pair together.
        bool bDirect = false;
        for (int i = 0; i < aszItems.Count; i++)
        {
            string szOption = aszItems[i].ToUpperInvariant();
            // Returns at once, so arguments after /? are never read, even unknown ones.
            if (szOption == "/?") { oOptions.bShowHelp = true; return oOptions; }
            if (!aszValueOptions.Contains(szOption)) { throw new cCliException("Neznámý argument '" + aszItems[i] + "'."); }
            if (i + 1 >= aszItems.Count) { throw new cCliException("Argument " + szOption + " vyžaduje hodnotu."); }
            // The pre-increment consumes the value, so the loop resumes at the next option: for
            // "/T 2 /P x", i goes from 0 to 1 here and the next round starts at 2.
            string szValue = aszItems[++i];
            switch (szOption)
            {
                case "/D": oOptions.szTarget = szValue; bDirect = true; break;
                case "/TD": oOptions.szTarget = szValue; oOptions.bTrusted = true; break;
                case "/L": oOptions.szLogin = szValue; break;
                case "/H": oOptions.szPassword = szValue; break;
                case "/P": oOptions.szPlatform = szValue; break;
                case "/T":
                    // Invariant culture with NumberStyles.Float accepts "1.5" or "1e1" whatever
                    // the locale, but not "1,5". NaN, infinities, zero and negatives are refused.
                    if (!double.TryParse(szValue, NumberStyles.Float, CultureInfo.InvariantCulture, out double dMinutes) || !double.IsFinite(dMinutes) || dMinutes <= 0)
                    {
                        throw new cCliException("/T musí být kladný počet minut, zadáno '" + szValue + "'.");
                    }
                    oOptions.dDurationMinutes = dMinutes;
                    break;
                case "/OUT": oOptions.szOutPath = szValue; break;
                case "/CRC": oOptions.szCheckCrcPath = szValue; break;
                case "/EXPORT": oOptions.szExportBaselinePath = szValue; break;
                default:
                    // i now points at the value, so /ICO must be the final pair of the expanded
                    // list. When it comes from an @file, that file must end the command line.
                    if (i != aszItems.Count - 1) { throw new cCliException("/ICO musí být posledním argumentem."); }
                    if (string.IsNullOrWhiteSpace(szValue)) { throw new cCliException("/ICO nemá zadanou hodnotu."); }
                    oOptions.szIco = szValue;
                    break;
            }
        }
        // /CRC only checks a saved report, so nothing else is required with it.
        if (oOptions.szCheckCrcPath != null) { return oOptions; }
        // These checks run after the whole list, so /D, /TD, /L and /H may come in any order. /L
        // or /H given with /TD is refused rather than ignored.
        if (bDirect && oOptions.bTrusted) { throw new cCliException("/D a /TD nelze kombinovat."); }
        if (!bDirect && !oOptions.bTrusted) { throw new cCliException("Chybí cíl /D nebo /TD."); }
        if (oOptions.bTrusted && (oOptions.szLogin != null || oOptions.szPassword != null)) { throw new cCliException("/L a /H lze použít jen s /D."); }
        if (oOptions.szIco.Length == 0) { throw new cCliException("Chybí povinný poslední argument /ICO."); }
        return oOptions;
    }

    /// <summary>
    /// Only a top-level argument starting with @ is read as a file. A token inside the file that
    /// starts with @ stays plain text, which keeps expansion one level deep. Read errors of the
    /// caught kinds become a cCliException naming the path.
    /// </summary>
    private static List<string> Expand(string[] aszArguments)
    {
        List<string> aszItems = new List<string>();
        foreach (string szArgument in aszArguments)
        {
            if (!szArgument.StartsWith('@')) { aszItems.Add(szArgument); continue; }
            string szText;
            try { szText = File.ReadAllText(szArgument[1..], Encoding.UTF8); }
            catch (Exception oException) when (oException is IOException or UnauthorizedAccessException or ArgumentException)
            {
                throw new cCliException("Soubor s argumenty '" + szArgument[1..] + "' nelze načíst: " + oException.Message);
            }
            aszItems.AddRange(Tokenize(szText));
        }
        return aszItems;
    }

    /// <summary>
    /// Splits an @file into arguments: white space separates, double quotes group words (and
    /// may give an empty argument), and # outside quotes starts a comment to the end of the line.
    /// </summary>
    private static List<string> Tokenize(string szText)
    {
        List<string> aszTokens = new List<string>();
        StringBuilder oToken = new StringBuilder();
        // bInToken, not the builder's length, marks a token, so a pair of quotes alone yields an
        // empty argument. For example, a "" b gives a, an empty string and b, and ab"c d"e joins
        // into abc de.
        bool bQuoted = false, bInToken = false;
        for (int i = 0; i < szText.Length; i++)
        {
            char c = szText[i];
            if (c == '"') { bQuoted = !bQuoted; bInToken = true; }
            else if (bQuoted) { oToken.Append(c); }
            else if (c == '#') { while (i + 1 < szText.Length && szText[i + 1] != '\n') { i++; } }
            else if (char.IsWhiteSpace(c))
            {
                if (bInToken) { aszTokens.Add(oToken.ToString()); oToken.Clear(); bInToken = false; }
            }
            else { oToken.Append(c); bInToken = true; }
        }
        // A file that ends inside quotes is refused instead of taking the rest as one argument.
        if (bQuoted) { throw new cCliException("Neukončené uvozovky v souboru s argumenty."); }
        if (bInToken) { aszTokens.Add(oToken.ToString()); }
        return aszTokens;
    }
}
