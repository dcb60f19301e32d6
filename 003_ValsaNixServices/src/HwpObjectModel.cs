/*
 * Keeps an in-memory baseline layout report for each document and diffs later reports against it.
 * Compare either stores the new report as the baseline or reports changes in page count,
 * per-paragraph line counts and table cell heights. Paired aligns baseline and current paragraphs
 * so that line counts are compared between matching items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValsaNix.Models;

namespace ValsaNix.Services
{
    /// <summary>
    /// 표 정보. 다른 표의 셀 안에 든 표는 부모 표·행·열을 함께 가진다.
    /// </summary>
    public record HwpTableData(int Index, int Rows, int Cols, IReadOnlyList<HwpCellData> Cells,
        int? ParentTable = null, int? ParentRow = null, int? ParentCol = null);

    /// <summary>셀 정보.</summary>
    public record HwpCellData(int Row, int Col, int RowSpan, int ColSpan,
        string Text, IReadOnlyList<int> NestedTables = null);

    /// <summary>레이아웃 비교 변경 항목.</summary>
    public sealed record LayoutChange(string Location, string What, string Before, string After);

    /// <summary>
    /// "기준 저장" 둔 배치 복사본, 문서별 (메모리에만 둔다 — 앱을 닫으면 사라진다).
    /// </summary>
    public sealed class LayoutBaseline
    {
        /// <summary>
        /// One baseline report per document key, replaced whenever Compare stores a new one.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<HwpDocumentKey, LayoutAuditReport> _baselines = new();
        /// <summary>
        /// Guards the dictionary so Get and Compare can be called from several threads.
        /// </summary>
        readonly object _gate = new();
        public LayoutAuditReport Get(HwpDocumentKey document)
        {
            lock (_gate)
                return _baselines.TryGetValue(document, out var baseline) ? baseline : null;
        }

        /// <summary>
        /// 기준 저장(reset 또는 기준 없음)이면 지금 것을 기준으로 삼고 끝, 아니면
        /// 기준과 비교해 쪽 수·줄 수·칸 높이 변경을 돌려준다.
        /// </summary>
        public (bool Reset, IReadOnlyList<LayoutChange> Changes) Compare(
            HwpDocumentKey document, LayoutAuditReport now, bool reset = false)
        {
            LayoutAuditReport baseline;
            lock (_gate)
            {
                // On reset or first call the report becomes the baseline, and the result is (true,
                // empty) with no comparison.
                if (reset || !_baselines.TryGetValue(document, out baseline))
                {
                    _baselines[document] = now;
                    return (true, Array.Empty<LayoutChange>());
                }
            }
            // The baseline was read under the lock, but the comparison runs outside it, using that
            // snapshot.
            var changes = new System.Collections.Generic.List<LayoutChange>();
            if (baseline.Outline.Count != now.Outline.Count)
                changes.Add(new LayoutChange("문서", "쪽 수", $"{baseline.Outline.Count}쪽", $"{now.Outline.Count}쪽"));
            // n is the baseline paragraph and c is the current one. A null n means c had no
            // counterpart in the baseline.
            foreach (var (n, c) in Paired(baseline.Items, now.Items))
            {
                if (n == null)
                {
                    // New paragraphs are reported only if they occupy lines and contain
                    // non-whitespace text.
                    if (c.LineCount > 0 && c.Text.Trim().Length > 0)
                        changes.Add(new LayoutChange(c.Location, "새 문단", "-", $"{c.LineCount}줄"));
                }
                else if (c != null && n.LineCount != c.LineCount)
                    changes.Add(new LayoutChange(c.Location == n.Location ? c.Location : c.Location + " (기준 " + n.Location + ")", "줄 수", $"{n.LineCount}줄", $"{c.LineCount}줄"));
            }
            // Several cells can share a location (the suffixes call them split pieces), so heights
            // are kept as ordered lists.
            var oldCells = Cells(baseline).GroupBy(c => c.Location).ToDictionary(g => g.Key, g => g.Select(c => c.Height).ToList());
            foreach (var grp in Cells(now).GroupBy(c => c.Location))
            {
                // Locations missing from the baseline are skipped, and locations that disappeared
                // are never reported.
                if (!oldCells.TryGetValue(grp.Key, out var old)) continue;
                var heights = grp.Select(c => c.Height).ToList();
                var split = heights.Count > 1 || old.Count > 1;
                // If the piece counts differ, only the summed heights are compared. For example,
                // [30] against [12, 20] gives 30.0mm → 32.0mm (+2.0mm).
                var pairs = heights.Count != old.Count
                    ? new[] { (old.Sum(), heights.Sum(), $" (나뉜 조각 {old.Count}→{heights.Count}, 합)") }
                    : heights.Select((h, i) => (old[i], h, split ? $" ({i + 1}/{heights.Count}쪽 조각)" : ""));
                // Differences under 0.5mm are ignored, so 12.0 → 12.4 produces nothing.
                foreach (var (o, h, suffix) in pairs)
                    if (Math.Abs(h - o) >= 0.5)
                        changes.Add(new LayoutChange(grp.Key + suffix, "칸 높이",
                            $"{o:0.0}mm", $"{h:0.0}mm ({h - o:+0.0;-0.0}mm)"));
            }
            return (false, changes);
        }

        // 공통 접두·접미를 뺀 나머지를 종류(문단/표)와 글로 LCS 정렬해 짝짓는다;
        // 남은 범위가 너무 크면 위치가 같은 것끼리 짝짓는다.
        const long MaxPairing = 4_000_000;
        internal static IEnumerable<(LayoutAuditParagraph, LayoutAuditParagraph)> Paired(
            IReadOnlyList<LayoutAuditParagraph> a, IReadOnlyList<LayoutAuditParagraph> b)
        {
            // The marker before the text keeps a table row and a paragraph with equal text from
            // matching.
            string Key(LayoutAuditParagraph t) => (t.TableIndex is null ? "b\x01" : "c\x01") + t.Text;
            int pre = 0;
            while (pre < a.Count && pre < b.Count && Key(a[pre]) == Key(b[pre])) pre++;
            int suf = 0;
            while (suf < a.Count - pre && suf < b.Count - pre && Key(a[^(suf + 1)]) == Key(b[^(suf + 1)])) suf++;
            var pairs = new List<(LayoutAuditParagraph, LayoutAuditParagraph)>();
            for (int k = 0; k < pre; k++) pairs.Add((a[k], b[k]));
            int n = a.Count - pre - suf, m = b.Count - pre - suf;
            // Above 4,000,000 cells the LCS table would be too large. The fallback pairs each
            // current item with the first baseline item at the same Location, or with null.
            if ((long)n * m > MaxPairing)
            {
                var byKey = a.Skip(pre).Take(n).GroupBy(i => i.Location).ToDictionary(g => g.Key, g => g.First());
                foreach (var t in b.Skip(pre).Take(m))
                    pairs.Add((byKey.GetValueOrDefault(t.Location), t));
            }
            else
            {
                // dp[i, j] holds the LCS length of the remaining items from a[pre+i] and b[pre+j]
                // onward, filled from the end.
                var dp = new int[n + 1, m + 1];
                for (int i = n - 1; i >= 0; i--) for (int j = m - 1; j >= 0; j--)
                    dp[i, j] = Key(a[pre + i]) == Key(b[pre + j]) ? dp[i + 1, j + 1] + 1 : Math.Max(dp[i + 1, j], dp[i, j + 1]);
                int i2 = 0, j2 = 0;
                // The walk emits matches as pairs and emits unmatched current items as (null,
                // item). Unmatched baseline items are dropped without output.
                while (i2 < n || j2 < m)
                {
                    if (i2 < n && j2 < m && Key(a[pre + i2]) == Key(b[pre + j2])) { pairs.Add((a[pre + i2], b[pre + j2])); i2++; j2++; }
                    else if (j2 < m && (i2 == n || dp[i2, j2 + 1] >= dp[i2 + 1, j2])) pairs.Add((null, b[pre + j2++]));
                    else i2++;
                }
            }
            // Appends the common suffix pairs in their original order.
            for (int k = suf; k > 0; k--) pairs.Add((a[^k], b[^k]));
            return pairs;
        }

        // 표 칸마다 (위치, 높이).
        static IEnumerable<(string Location, double Height)> Cells(LayoutAuditReport report) =>
            report.Outline.SelectMany(p => p.Blocks).Where(b => b.Kind == "표")
                  .SelectMany(b => b.Cells.Select(c => (b.Location + " " + c.Address, c.Height)));
    }
}
