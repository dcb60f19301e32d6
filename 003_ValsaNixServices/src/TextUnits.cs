/*
 * Builds a text snapshot of a zipped document and compares two snapshots. Read walks the
 * Contents/sectionN.xml entries in order and collects two things: the text of each top-level
 * paragraph, and the text of each table cell, keyed by a table number that keeps counting across
 * sections plus a cell number within the table. Diff first trims the paragraphs that match at the
 * start and end. It aligns the middle with a longest-common-subsequence table, then compares cells
 * by key. It returns a capped list of changes together with the full change count.
 */
using System.IO.Compression;
using System.Xml.Linq;

namespace ValsaNix.Services;

/// <summary>
/// 글 지문 — 본문 문단과 표의 칸 본문을 모은 한 벌.
/// <see cref="Diff"/>가 두 벌을 견주어 몇 문단이 어떻게 바뀌었는지 낸다.
/// </summary>
/// <param name="Body">모든 편의 본문 문단, 뽑은 차례대로.</param>
/// <param name="Cells">표 칸 본문, 키는 (표, 칸)의 0부터 번호.</param>
public sealed record TextUnits(
    IReadOnlyList<string> Body,
    IReadOnlyDictionary<(int Table, int Cell), string> Cells)
{
    /// <summary>차이 요약의 변경 줄 상한.</summary>
    public const int MaxChanges = 30;

    /// <summary>변경 줄에 보이는 본문 글자 수 상한 — 넘치면 잘라 …를 붙인다.</summary>
    public const int Clip = 160;

    /// <summary>
    /// Every element lookup in Read and Text is qualified with this namespace.
    /// </summary>
    private static readonly XNamespace Hp = "http://www.hancom.co.kr/hwpml/2011/paragraph";

    /// <summary>변경 한 줄 — 본문 문단이면 <paramref name="Paragraph"/>, 표 칸이면 표와 칸 번호.</summary>
    public sealed record Change(
        string Kind,
        int? Paragraph = null,
        int? TableIndex = null,
        int? CellIndex = null,
        string? Before = null,
        string? After = null);

    /// <summary>
    /// Reading stops at the first missing section index, so a gap in the numbering hides every
    /// later section.
    /// </summary>
    public static TextUnits Read(ZipArchive zip)
    {
        var body = new List<string>();
        var cells = new Dictionary<(int Table, int Cell), string>();
        // The table counter is not reset per section, so cell keys never collide across sections.
        int table = 0;
        for (int section = 0; ; section++)
        {
            var entry = zip.GetEntry($"Contents/section{section}.xml");
            if (entry == null)
                break;

            XDocument doc;
            using (var stream = entry.Open())
                doc = XDocument.Load(stream);

            var root = doc.Root;
            if (root == null)
                continue;

            // Only direct paragraph children of the section root go into the body; paragraphs
            // inside tables reach the snapshot only as cell text.
            foreach (var p in root.Elements(Hp + "p"))
                body.Add(Text(p));

            foreach (var tbl in root.Descendants(Hp + "tbl"))
            {
                int cell = 0;
                // Cells are numbered in row-major order from 0 in each table. A cell without a
                // subList is stored as an empty string.
                foreach (var tc in tbl.Elements(Hp + "tr").Elements(Hp + "tc"))
                {
                    var sub = tc.Element(Hp + "subList");
                    cells[(table, cell++)] = string.Join("\n", sub?.Elements(Hp + "p").Select(Text) ?? Array.Empty<string>());
                }
                table++;
            }
        }
        return new TextUnits(body, cells);
    }

    /// <summary>
    /// Keeps only t elements whose nearest enclosing paragraph is this one, so text of tables
    /// nested inside the paragraph is left out. Line breaks become \n, tabs become \t, and other
    /// inline elements are dropped.
    /// </summary>
    private static string Text(XElement p) =>
        string.Concat(p.Descendants(Hp + "t")
            .Where(t => t.Ancestors(Hp + "p").First() == p)
            .SelectMany(t => t.Nodes())
            .Select(n => n switch
            {
                XText text => text.Value,
                XElement e when e.Name == Hp + "lineBreak" => "\n",
                XElement e when e.Name == Hp + "tab" => "\t",
                _ => "",
            }));

    /// <summary>
    /// 두 벌의 차이 — 앞뒤로 같은 문단을 덜고 가운데를 최장 공통 부분열로 맞춘다.
    /// 앞 <see cref="MaxChanges"/>줄과 전체 변경 수를 낸다.
    /// </summary>
    public static (List<Change>, int) Diff(TextUnits before, TextUnits after)
    {
        var all = new List<Change>();
        var a = before.Body;
        var b = after.Body;

        int head = 0;
        while (head < a.Count && head < b.Count && a[head] == b[head])
            head++;
        int tail = 0;
        // The tail is bounded by what the head left over, so the two trimmed runs never overlap.
        while (tail < a.Count - head && tail < b.Count - head && a[a.Count - 1 - tail] == b[b.Count - 1 - tail])
            tail++;

        int oldCount = a.Count - head - tail;
        int newCount = b.Count - head - tail;
        if (oldCount > 0 || newCount > 0)
        {
            // Above 4,000,000 table entries, one summary line replaces the detailed diff. The long
            // cast keeps the product from overflowing int.
            if ((long)oldCount * newCount > 4_000_000L)
            {
                all.Add(new Change("changed", head, null, null,
                    $"(문단 {oldCount}개)",
                    $"(문단 {newCount}개, {head}~{head + newCount - 1})"));
            }
            else
            {
                // lcs[i,j] holds the LCS length of the suffixes starting at i and j. Its last row
                // and column stay 0.
                var lcs = new int[oldCount + 1, newCount + 1];
                for (int i = oldCount - 1; i >= 0; i--)
                    for (int j = newCount - 1; j >= 0; j--)
                        lcs[i, j] = a[head + i] == b[head + j]
                            ? lcs[i + 1, j + 1] + 1
                            : Math.Max(lcs[i + 1, j], lcs[i, j + 1]);

                int x = 0, y = 0;
                var deleted = new List<int>();
                var inserted = new List<int>();

                // Pairs pending deletions and insertions in order as "changed" lines. Leftover
                // deletions are placed after the last insertion, or at the current new index.
                // Example: a=[x,y,z], b=[x,z] gives head 1, tail 1 and one deletion, which is
                // reported at paragraph 1+0=1.
                void Flush()
                {
                    int pairs = Math.Min(deleted.Count, inserted.Count);
                    for (int k = 0; k < pairs; k++)
                        all.Add(new Change("changed", head + inserted[k], null, null,
                            Cut(a[head + deleted[k]]), Cut(b[head + inserted[k]])));
                    foreach (var k in deleted.Skip(pairs))
                        all.Add(new Change("deleted", head + (inserted.Count > 0 ? inserted[^1] + 1 : y), null, null,
                            Cut(a[head + k]), null));
                    foreach (var k in inserted.Skip(pairs))
                        all.Add(new Change("inserted", head + k, null, null, null, Cut(b[head + k])));
                    deleted.Clear();
                    inserted.Clear();
                }

                while (x < oldCount || y < newCount)
                {
                    if (x < oldCount && y < newCount && a[head + x] == b[head + y])
                    {
                        // Flushing before each match keeps edits from different gaps in separate
                        // groups.
                        Flush();
                        x++;
                        y++;
                    }
                    else if (y < newCount && (x >= oldCount || lcs[x, y + 1] >= lcs[x + 1, y]))
                        inserted.Add(y++);
                    else
                        deleted.Add(x++);
                }
                Flush();
            }
        }

        // Cells are compared only when the counts match or every old key survives. Iteration runs
        // over the new cells, so keys that exist only in the old snapshot produce no line.
        if (before.Cells.Count == after.Cells.Count || before.Cells.Keys.All(after.Cells.ContainsKey))
        {
            foreach (var (key, text) in after.Cells.OrderBy(c => c.Key))
            {
                if (!before.Cells.TryGetValue(key, out var old))
                    all.Add(new Change("inserted", null, key.Table, key.Cell, null, Cut(text)));
                else if (old != text)
                    all.Add(new Change("changed", null, key.Table, key.Cell, Cut(old), Cut(text)));
            }
        }
        else
        {
            all.Add(new Change("changed", null, null, null,
                $"(표 칸 {before.Cells.Count}개)",
                $"(표 칸 {after.Cells.Count}개 — 표를 넣거나 지움, get_tables로 다시 읽으세요)"));
        }

        // The total count lets callers see how many changes the MaxChanges cap dropped.
        return (all.Take(MaxChanges).ToList(), all.Count);
    }

    /// <summary>
    /// Clip counts UTF-16 code units.
    /// </summary>
    private static string Cut(string text) =>
        text.Length <= Clip ? text : text.Substring(0, Clip) + "…";
}
