/*
 * Record types describe fitted lines, table cells, spacers and page results, and FitText supplies
 * the text helpers they rely on. Matches normalizes both sides, then compares an optional head and
 * an optional code-point length against a paragraph's text.
 */
using System.Text;

namespace ValsaNix.Services.Fit;

public sealed record FitLine(int Start, int End, string Tail, int Page);

public sealed record FitCell(
    int Row,
    int Col,
    IReadOnlyList<FitCellParagraph> Paragraphs);

public sealed record FitCellParagraph(int Nth, IReadOnlyList<FitLine> Lines);

public sealed record FitSpacer(
    int BodyPara,
    int? Section,
    int? Para,
    string Role,
    string? OwnerBlockId);

public sealed record FitPage(
    int Page,
    string? FirstBlockId,
    string EndReason)
{
    public double? BottomWhitespaceMm { get; init; }
}

public static class FitText
{
    public const int HeadLength = 24;

    public static string Normalize(string text)
    {
        var sb = new StringBuilder(text.Length);
        bool pendingSpace = false;
        // After NFC composition, each run of whitespace or ideographic spaces becomes one space,
        // and leading and trailing runs are dropped: "  a \t b  " gives "a b".
        string nfc = text.Normalize(NormalizationForm.FormC);
        for (int i = 0; i < nfc.Length; i++)
        {
            char ch = nfc[i];
            if (char.IsWhiteSpace(ch) || ch == '\u3000')
            {
                pendingSpace = true;
                continue;
            }
            if (pendingSpace && sb.Length > 0) sb.Append(' ');
            pendingSpace = false;
            sb.Append(ch);
        }
        return sb.ToString();
    }

    public static int CodePoints(string normalized)
    {
        return normalized.EnumerateRunes().Count();
    }

    public static string Head(string normalized)
    {
        var sb = new StringBuilder();
        int n = 0;
        foreach (var r in normalized.EnumerateRunes())
        {
            // Counts runes, not chars, so surrogate pairs stay whole; the loop stops on reaching
            // the 25th rune.
            if (n++ == HeadLength) break;
            sb.Append(r.ToString());
        }
        return sb.ToString();
    }

    public static bool Matches(string? head, int? length, string hwpxText)
    {
        string n = Normalize(hwpxText);
        // TrimEnd drops a space that the 24-rune cut can leave at the end; a null head or length
        // skips that check.
        if (head != null && Head(Normalize(head)) != Head(n).TrimEnd()) return false;
        if (length != null && length != CodePoints(n)) return false;
        return true;
    }

    internal static string Mm(double value)
    {
        // Keeps at most one decimal with invariant digits: 12.34 gives "12.3", 5.0 gives "5".
        return value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
    }
}
