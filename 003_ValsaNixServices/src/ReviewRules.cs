/*
 * Maps each review finding, by its Kind, to a rule code, a severity and a suggested repair. A
 * repair is either an automatic tool call with arguments or a question to put to the user,
 * sometimes with a suggestion from the finding's Note. Classify is the entry point, and Where and
 * Short only help it build arguments and prompts.
 */
namespace ValsaNix.Services;

using System.Text.RegularExpressions;

/// <summary>Which textual finding is a violation, and the repair it suggests (the rule table).</summary>
public static class ReviewRules
{
    /// <summary>The words and sentences of the form's guidance text.</summary>
    private static readonly Regex GuideSentence = new(
        @"^\s*※|\(\s*예|예시|작성|기재|적습니다|적으십시오|합니다\.\s*$",
        RegexOptions.CultureInvariant);

    /// <summary>A YYYY년 MM월 DD일 whose numbers are blank.</summary>
    public static readonly Regex BlankDate = new(
        @"(?<![\d])(?:(?:19|20)?\d{0,2}\s*년\s{2,}월\s{2,}일|(?:19|20)\d{2}\s*년\s+\d{1,2}\s*월\s{2,}일|(?:19|20)\d{2}\s*년\s{2,}월\s+\d{1,2}\s*일)",
        RegexOptions.CultureInvariant,
        TimeSpan.FromSeconds(1));

    /// <summary>The rule (code, severity) a finding is a violation of, if it is one.</summary>
    public static (string Code, string Severity, ReviewFix Fix)? Classify(ReviewItem item)
    {
        switch (item.Kind)
        {
            case "guideText":
                // A guide-text finding that reads like an instruction sentence is put to the user
                // as a question. Any other guide text is auto-fixed by recolouring it black
                // through find_replace, with trailing … characters removed from the find string.
                if (GuideSentence.IsMatch(item.Text))
                {
                    return ("OD001", "error", new ReviewFix(
                        "ask",
                        Ask: $"양식 안내문 「{Short(item.Text)}」이(가) 남아 있습니다. 지울까요?"));
                }

                return ("OD001", "error", new ReviewFix(
                    "auto",
                    "find_replace",
                    Where(item, new Dictionary<string, object?>
                    {
                        ["find"] = item.Text.TrimEnd('…'),
                        ["charShape"] = new { color = "#000000" },
                    })));
            case "placeholder":
                return ("OD002", "error", new ReviewFix(
                    "ask",
                    Ask: $"「{item.Match}」 자리에 들어갈 값을 사용자에게 물으세요(지어내지 마세요)."));
            case "blankDate":
                return ("OD002", "error", new ReviewFix(
                    "ask",
                    Ask: $"비어 있는 날짜(「{item.Match}」)에 들어갈 날짜를 사용자에게 물으세요.",
                    Suggest: item.Note));
            case "dateWeekday":
                return ("OD003", "error", new ReviewFix(
                    "ask",
                    Ask: $"「{item.Match}」의 날짜와 요일 중 어느 쪽이 맞는지 사용자에게 물으세요.",
                    Suggest: item.Note));
            // Memo deletion is automatic and passes the matched text as expectedText beside the
            // memo number.
            case "memo":
                return ("OD008", "error", new ReviewFix(
                    "auto",
                    "delete_memo",
                    new { number = item.MemoNumber, expectedText = item.Match }));
            case "strikeout":
                return ("OD009", "error", new ReviewFix(
                    "ask",
                    Ask: $"취소선 글 「{Short(item.Match ?? item.Text)}」을(를) 지울지, 취소선만 뺄지 사용자에게 물으세요."));
            case "emptyFigure":
                return ("OD010", "warning", new ReviewFix(
                    "ask",
                    Ask: $"「{Short(item.Text)}」 캡션에 넣을 그림을 사용자에게 물으세요(없으면 캡션을 지울지)."));
            // Unknown kinds return null, so they count as no violation.
            default:
                return null;
        }
    }

    /// <summary>
    /// Adds tableIndex only when set, and adds cellIndex only together with a tableIndex, so a cell
    /// index without a table is dropped. It changes the given dictionary and returns that same
    /// dictionary.
    /// </summary>
    private static Dictionary<string, object?> Where(ReviewItem item, Dictionary<string, object?> args)
    {
        if (item.TableIndex is { } tableIndex)
        {
            args["tableIndex"] = tableIndex;
            if (item.CellIndex is { } cellIndex)
            {
                args["cellIndex"] = cellIndex;
            }
        }

        return args;
    }

    /// <summary>
    /// A 25-character text becomes its first 20 characters plus …, 21 in all, while texts of 20 or
    /// fewer characters pass unchanged.
    /// </summary>
    private static string Short(string text) => text.Length <= 20 ? text : text[..20] + "…";
}
