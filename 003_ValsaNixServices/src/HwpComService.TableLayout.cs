/*
 * Changes the page-break setting and, on request, the wrap placement of numbered tables in an open
 * Hangul document through COM, and returns a before/after record for each requested change. The
 * work runs inside OnActiveDocument for the matching window. Under HancomRedraw.Suspend it binds
 * the distinct table numbers, reads every table's current values, and works out which stored
 * number each page-break name maps to. It then writes the changes, reads them back, and restores
 * the saved caret position last.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Runtime.Versioning;
using Microsoft.Win32;
using ValsaNix.Models;

namespace ValsaNix.Services;

// 한컴 COM 자동화를 담당하는 클래스.
public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    public IReadOnlyList<TableLayoutSet> SetTableLayout(
        HwpDocumentInfo doc, IReadOnlyList<(int No, string From, string? To, bool ForceCellWrap)> changes)
      => TraceCom($"SetTableLayout(doc={doc.DocumentId}, {changes.Count})", (Func<IReadOnlyList<TableLayoutSet>>)delegate
        {
            // Throws if no open window matches doc.Key, so nothing below runs without a document.
            var melnotor = FindHwpForDocument(doc.Key)
                      ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");

            return OnActiveDocument(melnotor, doc.DocumentId, () =>
            {
                int list2 = default(int), para2 = default(int), c2 = default(int);
                // The caret position is saved here and put back in the finally block, even when a
                // write throws.
                melnotor.hwp.hwp.GetPos(out list2, out para2, out c2);

                dynamic? model = null;
                using (HancomRedraw.Suspend(doc.FileName))
                {
                    var binding = BindCells(melnotor, doc.Key, s =>
                    {
                        model = HancomTableKind.Narrow(model, s);
                        melnotor.log("첫 CellShape.Item() 호출 — 캡션 인덱스 → 한컴 배열 인덱스 자동 보정");
                    }, changes.Select(c => c.No).Distinct().ToList());
                }
                var layouts = new List<TableLayoutSet>();
                try
                {
                    // These defaults are used whenever the values read from the tables cannot give
                    // a one-to-one mapping.
                    var candidates = new Dictionary<string, int>
                    {
                        ["NONE"] = 0,
                        ["CELL"] = 1,
                        ["TABLE"] = 2,
                    };

                    var before =
                        new Dictionary<int, (int PageBreak, bool TreatAsChar)>();
                    // Every table is read before any write, so the returned before values and the
                    // mapping both reflect the original document.
                    foreach (var c in changes)
                    {
                        var t = melnotor.GetTableCtrl2(c.No).Properties;
                        before[c.No] = ((int)Convert.ToInt32(t.Item("PageBreak")),
                                        Convert.ToBoolean(t.Item("TreatAsChar")));
                    }

                    // Map each table's current PageBreak name (From) to the stored value of the
                    // first table in its group. For example, NONE on a table holding 2 and TABLE
                    // on one holding 0 gives NONE=2, TABLE=0, and CELL then takes the leftover 1.
                    var learned = changes.GroupBy(c => c.From).ToDictionary(g => g.Key,
                        g => before[g.First().No].PageBreak);
                    // The read values are used only when each From group gives a different number.
                    // For example, NONE and TABLE both reading 0 gives one distinct value for two
                    // keys, so the defaults stay.
                    if (learned.Values.Distinct().Count() == learned.Count)
                    {
                        // 학습으로 쥔 값에서 나오지 않은 항목에 남은 값만 준다.
                        var spare = new Queue<int>(new[] { 0, 1, 2 }.Where(v => !learned.ContainsValue(v)));
                        foreach (var key in new[] { "NONE", "CELL", "TABLE" })
                        {
                            // When no spare value is left, a name with no read value keeps its
                            // default.
                            candidates[key] = learned.TryGetValue(key, out var b) ? b
                                : (spare.Count > 0 ? spare.Dequeue() : candidates[key]);
                        }
                    }

                    foreach (var c in changes)
                    {
                        var cell = melnotor.GetTableCtrl2(c.No);
                        var tp = cell.Properties;
                        if (c.To != null)
                            tp.SetItem("PageBreak", candidates[c.To]);
                        // Runs only for tables currently treated as a character, and writes all
                        // five properties together.
                        if (c.ForceCellWrap && before[c.No].TreatAsChar)
                        {
                            tp.SetItem("TreatAsChar", false);
                            tp.SetItem("TextWrap", 1);
                            tp.SetItem("VertRelTo", 2);
                            tp.SetItem("VertOffset", 0);
                            tp.SetItem("FlowWithText", true);
                        }
                        cell.Properties = tp;

                        // The control is fetched again, so the after values come from a fresh read
                        // rather than from tp.
                        var p = melnotor.GetTableCtrl2(c.No).Properties;
                        layouts.Add(new TableLayoutSet(c.No, before[c.No].PageBreak,
                            Convert.ToInt32(p.Item("PageBreak")),
                            before[c.No].TreatAsChar, Convert.ToBoolean(p.Item("TreatAsChar"))));
                    }
                }
                finally
                {
                    // A failure to restore the position is swallowed, so it cannot replace the
                    // result or an earlier exception.
                    try { melnotor.hwp.hwp.SetPos(list2, para2, c2); } catch { }
                }
                return (IReadOnlyList<TableLayoutSet>)layouts;
            });
        });
}
