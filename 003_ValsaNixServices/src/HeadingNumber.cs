/*
 * Regex checks that separate heading numbers from years, dates and bare number runs; only
 * IsYearOrDate uses the private patterns, and DecimalDot is public.
 */
namespace ValsaNix.Services;

/// <summary>
/// 제목 번호와 연도·날짜·소수를 가린다
/// </summary>
public static class HeadingNumber
{
    /// <summary>숫자 1–3자리와 마침 점으로 된 번호 한 덩이, 뒤에 숫자가 오지 않는 것</summary>
    public const string DecimalDot = @"[0-9]{1,3}\.(?![0-9])";

    public static bool IsYearOrDate(string text)
    {
        var t = text.TrimStart();
        // Every pattern is anchored after trimming, so whitespace-only text fails all three. For
        // example, "3. 15" counts as a date because Decimal allows no space after the dot, while
        // "3.1절" matches both Date and Decimal and is not all digits, so it yields false.
        return Year.IsMatch(t) || (Date.IsMatch(t) && !Decimal.IsMatch(t)) || NumbersOnly.IsMatch(t);
    }

    private static readonly System.Text.RegularExpressions.Regex Year =
        new(@"^[0-9]{4}\s*[.년]", System.Text.RegularExpressions.RegexOptions.Compiled);
    private static readonly System.Text.RegularExpressions.Regex Date =
        new(@"^[0-9]+\.\s*[0-9]", System.Text.RegularExpressions.RegexOptions.Compiled);
    private static readonly System.Text.RegularExpressions.Regex Decimal =
        new(@"^[0-9]+\.[0-9]", System.Text.RegularExpressions.RegexOptions.Compiled);
    private static readonly System.Text.RegularExpressions.Regex NumbersOnly =
        new(@"^[0-9.\s]+$", System.Text.RegularExpressions.RegexOptions.Compiled);
}
