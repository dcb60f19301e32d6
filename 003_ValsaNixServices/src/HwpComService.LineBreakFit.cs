/*
 * Adjusts the character width of text ranges in an open Hancom Hangul paragraph so that its
 * rendered line breaks land at wanted offsets. FitBreaks runs every target inside the active
 * document and saves the caret first, restoring it afterwards. It stops early at a deadline or
 * when FitStopping reports true. FitBreakOne walks the segments between wanted line starts,
 * changing width one step at a time through StepRange. After each step it re-reads the rendered
 * line starts, and it reverts any segment that cannot be matched. Spacings reads a paragraph's
 * spacing items through Shape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melnotor.Automation.JalveRa;
using ValsaNix.Models;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    public IReadOnlyList<FitBreakChange> FitBreaks(
        HwpDocumentInfo doc,
        IReadOnlyList<(int List, int Para, int[] Map, int[] Wanted, int[] Hancom)> targets,
        Action<int>? onTarget = null,
        DateTime? stopAt = null)
    {
        return TraceCom($"FitBreaks(doc={doc.DocumentId}, {targets.Count}문단)", () =>
        {
            var hwp = FindHwpForDocument(doc.Key)
                      ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");

            return OnActiveDocument(hwp, doc.DocumentId, () =>
            {
                var h = (dynamic)hwp.hwp.hwp;
                // The caret is saved here so the finally block can restore it even when a target
                // throws.
                h.GetPos(out int save0, out int save1, out int save2);
                var results = new List<FitBreakChange>();
                try
                {
                    for (var ti = 0; ti < targets.Count; ti++)
                    {
                        // stopAt is compared with UtcNow, so it should be given as a UTC time.
                        if (stopAt is DateTime dl && DateTime.UtcNow >= dl) break;
                        if (FitStopping()) break;
                        // onTarget receives the zero-based target index before that target is
                        // processed.
                        onTarget?.Invoke(ti);
                        var (list, para, map, wanted, hancom) = targets[ti];
                        var change = FitBreakOne(h, list, para, map, wanted, hancom);
                        if (change != null) results.Add(change);
                    }
                }
                finally
                {
                    LeaveCaret(h, null, (save0, save1, save2));
                }
                return (IReadOnlyList<FitBreakChange>)results;
            });
        });
    }

    /// <summary>한 문단의 줄나눔을 장평으로 맞춘다. map 은 XML 오프셋→Hancom 위치, wanted 는 맞추고 싶은
    /// 줄 시작, hancom 은 현재 Hancom 줄 시작. 구간마다 장평을 늘리거나 줄여 다음 Hancom 줄 시작이
    /// 구간 끝과 같아지게 하고, 못 맞추면 그 구간의 장평을 되돌린다. 반환: 적용 변경(없으면 null).</summary>
    private static FitBreakChange? FitBreakOne(dynamic h, int list, int para, int[] map, int[] wanted, int[] hancom)
    {
        var end = map.Length - 1; // 마지막 오프셋 = 문단 끝
        // Offsets 0 and end are dropped, duplicates removed and the rest sorted; for example,
        // wanted {0,40,20,20,100} with end 100 gives [20,40].
        var bounds = wanted.Where(b => b > 0 && b < end).Distinct().Order().ToList();
        var starts = hancom;
        var total = 0; // 장평 변경 합(%)
        var fitted = 0;
        var reverted = 0;

        int[] OnRendered() => HancomLineStarts(h, list, para, map);

        var points = bounds.Prepend(0).Append(end).ToList(); // 문단 시작·줄 시작들·끝
        for (var p = 0; p + 1 < points.Count; p++)
        {
            if (FitStopping()) break;
            var (from, to) = (points[p], points[p + 1]);
            // Finds the first rendered line start after from, or end when the segment runs to the
            // end of the paragraph.
            int boundAt() => starts.FirstOrDefault(s => s > from, end);
            var nb = boundAt();
            if (nb == to)
            {
                fitted++;
            }
            else
            {
                var tighten = nb < to; // 줄이 일찍 넘어가면 장평을 줄인다
                var net = 0;

                void Grow(int d)
                {
                    for (var s = 0; s < Math.Abs(d); s++)
                    {
                        // A positive d moves toward the fit (Decrease when tightening) and a
                        // negative d undoes it, so Grow(-net) returns the segment to its original
                        // width.
                        StepRange(h, list, para, map[from], map[to], "CharShapeWidth", tighten == (d > 0));
                    }
                    net += d;
                }

                // The first jump scales with the miss: from=0, to=40 and nb=36 give
                // ceil(100*4/40)=10 steps, clamped to 1..50.
                var round = Math.Clamp((int)Math.Ceiling(100.0 * Math.Abs(to - nb) / Math.Max(1, to - from)), 1, 50);
                Grow(round);
                starts = OnRendered();
                nb = boundAt();
                var spin = 0;
                while (nb != to && spin++ < 50 && !FitStopping())
                {
                    var need = tighten ? nb < to : nb > to;
                    // Net steps are capped at 50 in the fitting direction and never walked back
                    // below 1.
                    if (need && net >= 50 || !need && net <= 1) break;
                    Grow(need ? 1 : -1);
                    starts = OnRendered();
                    nb = boundAt();
                    var crossed = tighten ? nb < to : nb > to; // 목표를 건너뜀 → 멈춤
                    // Once a step carries the break past to, the loop stops instead of
                    // oscillating, and the segment is then reverted.
                    if (nb != to && crossed != need) break;
                }
                if (nb == to && !FitStopping())
                {
                    // total sums signed step counts, negative for tightened segments.
                    total += tighten ? -net : net;
                    fitted++;
                }
                else
                {
                    Grow(-net);
                    starts = OnRendered();
                    if (FitStopping()) break;
                    reverted++;
                    // Later segments are tried only if, after the revert, this segment's break
                    // sits at to.
                    if (boundAt() != to) break;
                }
            }
        }

        // The result is null when the net width change is zero, even if some segments already
        // fitted.
        return total != 0 ? new FitBreakChange(list, para, total, fitted, reverted, starts.Length) : null;
    }

    /// <summary>구간(from~to)을 선택해 action 의 증가/감소 동작을 한 번 실행하고, 끝나면 선택을 취소한다.</summary>
    private static bool StepRange(dynamic h, int list, int para, int from, int to, string action, bool down)
    {
        // An empty or inverted range returns false without selecting anything.
        if (to <= from) return false;
        h.SetPos(list, para, from);
        if (!(bool)h.SelectText(para, from, para, to)) return false;
        try
        {
            return (bool)h.HAction.Run(action + (down ? "Decrease" : "Increase"));
        }
        finally
        {
            // Cancel runs in finally so the selection is cleared even when the action throws.
            h.HAction.Run("Cancel");
        }
    }

    /// <summary>문단의 자간 항목 값. 항목을 하나씩 물어보고, 하나라도 정수로 읽히지 않으면 null.</summary>
    private static int[] Spacings(dynamic h, int list, int para)
    {
        var set = new int[SpacingItems.Length];
        for (var i = 0; i < set.Length; i++)
        {
            // Returns null at the first item not read as an int.
            if (!(Shape(h, list, para, SpacingItems[i]) is int v)) return null;
            set[i] = v;
        }
        return set;
    }
}
