using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ValsaNix.Services;

/// <summary>
/// Finds dates written with a weekday that is not that day's weekday — 2026. 6. 12(수) when
/// 2026-06-12 is a 금요일.
///
/// A year that is not spelled out cannot be looked up, so the check assumes the nearest
/// year to <c>today</c> that has the month-day, and says so.  Findings are leads for a
/// human to read, not proof that a date is wrong.
/// </summary>
public static class DateWeekdays
{
    /// <summary>
    /// Both strings run Sunday first, so a character's index equals the matching DayOfWeek value,
    /// with 0 for 일 or 日.
    /// </summary>
    private const string Names = "일월화수목금토";
    /// <summary>
    /// The Hanja form is accepted only inside brackets; the N요일 form of the pattern takes Hangul
    /// names only.
    /// </summary>
    private const string Hanja = "日月火水木金土";

    // The weekday is either in brackets, optionally followed by 요일, or written as N요일.
    private static readonly Regex Pattern = new(
        @"(?<![\d.])(?:(?<y>(?:19|20)\d{2})\s*(?:[.\-/]|년)\s*)?(?<m>\d{1,2})\s*(?:[.\-/]|월)\s*(?<d>\d{1,2})\s*(?:[.]|일)?\s*(?:[(（]\s*(?<w>[일월화수목금토日月火水木金土])\s*(?:요일)?\s*[)）]|(?<w>[일월화수목금토])요일)",
        RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

    /// <summary>One date whose written weekday is not that date's weekday.</summary>
    public sealed record Mismatch(string Match, DateTime Date, string Written, string Actual, bool YearAssumed)
    {
        /// <summary>
        /// Why it was reported — the date, its real weekday and, if assumed, the year used
        /// for the check.
        /// </summary>
        public string Note =>
            $"{Date:yyyy. M. d.}은 {Actual}요일입니다(적힌 요일: {Written})"
            + (YearAssumed ? $" — 연도가 없어 {Date.Year}년으로 보았습니다." : ".");
    }

    /// <summary>
    /// Every parsable weekday that disagrees with its date.  Dates that do not exist
    /// (2023. 2. 29.) are skipped rather than reported, because there is nothing to compare
    /// the weekday with.
    /// </summary>
    public static List<Mismatch> Find(string text, DateTime today)
    {
        var results = new List<Mismatch>();
        if (text.Length == 0)
        {
            return results;
        }

        foreach (Match match in Pattern.Matches(text))
        {
            // The pattern allows at most two digits per group, so parsing cannot overflow, though
            // 0 or 13 and up can still come through.
            var month = int.Parse(match.Groups["m"].Value);
            var day = int.Parse(match.Groups["d"].Value);
            // Days past the month's end are left to the DaysInMonth checks below, which depend on
            // the year.
            if (month is < 1 or > 12 || day < 1)
            {
                continue;
            }

            // The pattern requires a w group, so this character is always one of the fourteen
            // names and writtenDay is never -1.
            var w = match.Groups["w"].Value[0];
            var writtenIndex = Names.IndexOf(w);
            var writtenDay = writtenIndex >= 0 ? writtenIndex : Hanja.IndexOf(w);

            DateTime? date;
            var assumed = !match.Groups["y"].Success;
            if (!assumed)
            {
                var year = int.Parse(match.Groups["y"].Value);
                // A real year with an impossible day, such as 2023. 2. 29., yields null and is
                // skipped rather than reported.
                date = day <= DateTime.DaysInMonth(year, month) ? new DateTime(year, month, day) : null;
            }
            else
            {
                // Candidate years are last year, this year and next year, where this month has
                // this day — the one nearest to `today` wins.
                date = new[] { today.Year - 1, today.Year, today.Year + 1 }
                    .Where(y => day <= DateTime.DaysInMonth(y, month))
                    .Select(y => new DateTime(y, month, day))
                    .OrderBy(d => Math.Abs((d - today.Date).TotalDays))
                    .Cast<DateTime?>()
                    .FirstOrDefault();
            }

            // A null date means no candidate year had this day; a 2. 29 with no year survives only
            // if one of the three years is a leap year.
            if (date is { } d && (int)d.DayOfWeek != writtenDay)
            {
                // Actual is always given in Hangul, even when the date was written with a Hanja
                // weekday.
                results.Add(new Mismatch(match.Value.Trim(), d, w.ToString(), Names[(int)d.DayOfWeek].ToString(), assumed));
            }
        }

        return results;
    }
}
