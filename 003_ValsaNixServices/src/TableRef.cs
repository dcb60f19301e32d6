using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ValsaNix.Services;

/// <summary>
/// 표 주소 — 머리글과 첫 칸 본문으로 만든 지문에 칸 위치를 붙인 식별자.
/// 주소에 표의 내용이 들어가므로 표가 바뀌면 주소도 바뀐다.
/// </summary>
public static class TableRef
{
    /// <summary>
    /// The class also folds no-break, typographic and ideographic spaces, so text that differs only
    /// in those characters yields the same fingerprint.
    /// </summary>
    private static readonly Regex Space = new(@"[\s\u00A0\u2000-\u200B\u3000]+", RegexOptions.CultureInvariant);

    /// <summary>칸 본문 — 공백 묶음을 한 칸으로 접고 양끝을 잘라, 조판에만 있는 줄바꿈을 덜어낸다.</summary>
    public static string CellText(IEnumerable<string> paragraphs) =>
        Space.Replace(string.Join(" ", paragraphs).Normalize(NormalizationForm.FormC), " ").Trim();

    /// <summary>지문 재료 — 행·열 수, 머리글과 첫 칸을 가지런해진 본문으로 쳐서 바이트열을 만든다.</summary>
    public static string Material(int rows, int cols, IEnumerable<TableRefCell> cells)
    {
        var all = cells.ToList();
        // The header is row 0 ordered by column and the rest is column 0 from row 1 down, so the
        // top-left cell counts once, in the header part.
        var header = all.Where(c => c.Row == 0).OrderBy(c => c.Col).Select(c => CellText(c.Paragraphs));
        var rest = all.Where(c => c.Col == 0 && c.Row >= 1).OrderBy(c => c.Row).Select(c => CellText(c.Paragraphs));
        // Record and unit separators keep the row/column counts, the header and the first column
        // apart, so moving text from one part to another changes the material.
        return $"{rows}x{cols}\u001E{string.Join("\u001F", header)}\u001E{string.Join("\u001F", rest)}";
    }

    /// <summary>
    /// 표의 지문 — 지문 재료의 SHA-256 앞 6자리 hex.
    /// </summary>
    public static string Fingerprint(int rows, int cols, IEnumerable<TableRefCell> cells) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Material(rows, cols, cells)))).Substring(0, 6).ToLowerInvariant();

    /// <summary>같은 지문이 거듭 나오면 두 번째부터 <c>~n</c>을 붙인다.</summary>
    public static List<string> Codes(IEnumerable<string> fingerprints)
    {
        // The count runs per fingerprint, so the first occurrence stays bare and later repeats get
        // ~2, ~3 in input order.
        var seen = new Dictionary<string, int>();
        return fingerprints
            .Select(f => { var n = seen[f] = seen.GetValueOrDefault(f) + 1; return n > 1 ? $"{f}~{n}" : f; })
            .ToList();
    }

    public static string Cell(string table, int row, int col, int? paragraph = null) =>
        $"{table}.r{row}c{col}" + (paragraph is { } p ? $".n{p}" : "");
}
