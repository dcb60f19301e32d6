namespace ValsaNix.Services;

using System.Text.RegularExpressions;
using Melnotor.Automation.JalveRa;

/// <summary>The reader's calibration input: whether reading-time judgement applies, and its basis.</summary>
/// <remarks>
/// When the document carries bck:review (on|off), that decides; else one strong basis decides,
/// else two weak bases together.
/// </remarks>
public sealed record ReviewBasis(
    bool Active,
    IReadOnlyList<string> Basis,
    string? OffReason = null)
{
    /// <summary>The strong bases, each of them alone enough.</summary>
    public static readonly string[] Strong = ["form-number", "gongmun-head", "original-form"];

    /// <summary>The weak bases; two of them together are enough.</summary>
    public static readonly string[] Weak = ["sign-block", "title-word"];

    private static readonly Regex FormNumber = new(
        @"별지\s*(제\s*)?\d+\s*호|\[\s*별표\s*\d+\s*\]|서식\s*(제\s*)?\d+",
        RegexOptions.CultureInvariant);

    private static readonly Regex Sign = new(
        @"\(\s*(인|서명|서명\s*또는\s*인)\s*\)|귀\s*하\s*$",
        RegexOptions.Multiline | RegexOptions.CultureInvariant);

    private static readonly Regex TitleWord = new(
        @"조\s*서|신\s*청\s*서|확\s*인\s*서|검\s*사\s*서|계\s*획\s*서|결과\s*보고|협\s*조|요\s*청|통\s*보",
        RegexOptions.CultureInvariant);

    private static readonly string[] Approvers =
        ["담당", "팀장", "실장", "본부장", "원장", "과장", "부장", "국장", "처장", "결재", "검토", "확인"];

    private static readonly Regex Marked = new(
        @"^\s*bck:review\s+(on|off)\b(.*)$",
        RegexOptions.Multiline | RegexOptions.CultureInvariant);

    /// <summary>Read the basis from the document text and its bck:review memo.</summary>
    public static ReviewBasis Read(TextUnits text, string? description, bool originalForm)
    {
        var basis = new List<string>();
        string? decided = null;
        string? offReason = null;
        if (description is not null)
        {
            // When several bck:review lines are present, the last one wins.
            var found = Marked.Matches(description).LastOrDefault();
            if (found is not null)
            {
                // Group 1 is only "on" or "off", so the switch below never reaches its default arm
                // when a marker was found.
                decided = found.Groups[1].Value;
                basis.Add(decided == "on" ? "marked-on" : "marked-off");
                if (decided == "off")
                {
                    var reason = Regex.Match(found.Groups[2].Value, @"reason=(\S+)");
                    // A missing reason= gives an empty reason, not null, so callers can tell an
                    // off marker from no marker at all. The value is URL-unescaped, so "a%20b"
                    // becomes "a b".
                    offReason = reason.Success ? Uri.UnescapeDataString(reason.Groups[1].Value) : "";
                }
            }
        }

        // Blank paragraphs are dropped first, so the Take counts below count only paragraphs that
        // hold text.
        var para = text.Body.Where(static t => t.Trim().Length > 0).ToList();
        var cellTexts = text.Cells.Where(static c => c.Key.Table == 0)
            .OrderBy(static c => c.Key.Cell).Select(static c => c.Value).ToList();

        // A form number only counts near the top: the first 3 text paragraphs or the first 6 cells
        // of the first table.
        if (para.Take(3).Concat(cellTexts.Take(6)).Any(static t => FormNumber.IsMatch(t)))
        {
            basis.Add("form-number");
        }

        var allText = para.Concat(
            text.Cells.OrderBy(static c => c.Key).Select(static c => c.Value)).ToList();
        // Whitespace is removed before the prefix tests, so a spaced-out heading still matches.
        var head = para.Take(15).Concat(cellTexts.Take(20)).Select(Compact).ToList();
        // The enforcement and receipt lines are looked for only in the last 30 texts, cells
        // included.
        var tail = allText.TakeLast(30).Select(Compact).ToList();
        var headOk = head.Any(static t => t.StartsWith("수신"))
                     && head.Any(static t => t.StartsWith("제목"))
                     && tail.Any(static t => t.StartsWith("시행") || t.StartsWith("접수"));
        if (headOk)
        {
            basis.Add("gongmun-head");
        }

        if (originalForm)
        {
            basis.Add("original-form");
        }

        // Any table with at least 3 cells that are exactly approver words counts as a sign
        // block.
        var byRow = text.Cells.GroupBy(static c => c.Key.Table)
            .Any(t => t.Count(c => Approvers.Contains(Compact(c.Value))) >= 3);
        if (byRow || allText.Any(static t => Sign.IsMatch(t)))
        {
            basis.Add("sign-block");
        }

        // Only the first text that is not a form number is tested, and only its first 60
        // characters. A title word deeper in the document does not count.
        var firstNonBlank = para.Concat(cellTexts)
            .FirstOrDefault(static t => t.Trim().Length > 0 && !FormNumber.IsMatch(t));
        if (firstNonBlank is not null)
        {
            var slice = firstNonBlank.Length > 60 ? firstNonBlank[..60] : firstNonBlank;
            if (TitleWord.IsMatch(slice))
            {
                basis.Add("title-word");
            }
        }

        // A marker overrides every basis, but the bases are still recorded for display.
        var active = decided switch
        {
            "off" => false,
            "on" => true,
            _ => basis.Any(b => Strong.Contains(b))
                 || basis.Count(b => Weak.Contains(b)) >= 2,
        };
        return new ReviewBasis(active, basis, offReason);
    }

    private static string Compact(string text) => Regex.Replace(text, @"\s+", "");
}
