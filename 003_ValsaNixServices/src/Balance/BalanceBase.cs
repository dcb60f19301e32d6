namespace ValsaNix.Services.Balance;

using System.Text.RegularExpressions;


/// <summary>
/// <c>balance-base</c> – the base box (width × height in mm) recorded for one keyed cell,
/// e.g. <c>C3-F4</c>.
/// </summary>
public sealed record BalanceBase(double WidthMm, double HeightMm)
{
    /// <summary><c>melnotor:balance-base C3-F4=79.1×248.6 …</c>.</summary>
    static readonly Regex Line = new(@"melnotor:balance-base (\S+?)=([\d.]+)[×x]([\d.]+)[^\r\n]*",
        RegexOptions.CultureInvariant);

    /// <summary>key → base box. The first entry for a key wins.</summary>
    public static Dictionary<string, BalanceBase> ParseAll(string? text)
    {
        var map = new Dictionary<string, BalanceBase>();
        if (text is null) return map;
        // Entries whose numbers fail to parse are skipped rather than failing the whole read.
        foreach (Match m in Line.Matches(text))
            if (double.TryParse(m.Groups[2].Value, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out double w)
                && double.TryParse(m.Groups[3].Value, System.Globalization.NumberStyles.Float,
                                   System.Globalization.CultureInfo.InvariantCulture, out double h))
                map.TryAdd(m.Groups[1].Value, new BalanceBase(w, h));
        return map;
    }

    /// <summary>
    /// Pure edit (agent tag): a key's base box is written only once. The tag is appended as
    /// a new line at the end of the text, or becomes the whole text when it is empty.
    /// Null when the key is already recorded.
    /// </summary>
    public static string? AddTo(string? text, string key,
                                double widthMm, double heightMm, DateTime at)
    {
        // Re-parses the whole text so a key already present, even from an earlier hand-written
        // tag, blocks a second entry; the caller gets null and should keep the text unchanged.
        if (ParseAll(text).ContainsKey(key)) return null;
        // Invariant culture keeps the decimal point a dot, matching what ParseAll reads back;
        // 79.14 is written as 79.1.
        string tag = string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"melnotor:balance-base {key}={widthMm:0.#}×{heightMm:0.#} " +
            $"by=agent at={at:yyyy-MM-dd}");
        // Trailing line breaks are trimmed first so exactly one CRLF separates the old text from
        // the tag.
        return string.IsNullOrEmpty(text)
            ? tag
            : text.TrimEnd('\r', '\n') + "\r\n" + tag;
    }
}
