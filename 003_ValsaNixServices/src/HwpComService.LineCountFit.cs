/*
 * Fits one paragraph of an HWP document, driven through a dynamic COM object, to an expected line
 * count by changing character spacing and, if still needed, character width. It reads the
 * paragraph's lines, then tries to move all of its spacings together with a doubling search
 * followed by a binary search. If the spacings can't be read, it uses single-step spacing commands
 * instead. Each attempt re-counts the lines; on failure or a stop request every change is undone
 * and null is returned.
 */
namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    /// <summary>
    /// 조판 맞춤 1회: 문단의 실제 줄 수가 want(기대 줄 수)와 다르면 자간을, 필요하면 장평도
    /// 조정해 want줄로 맞추고, 바꾼 양과 전후 값을 돌려준다.
    /// 이미 want줄이거나 줄을 읽지 못하면 null. want줄로 못 맞추면 바꾼 것을 되돌리고 null을
    /// 돌려주며, 중단 요청 때문이 아니면 gaveUp을 true로 둔다.
    /// </summary>
    private static FitSpacingChange FitOne(
        dynamic hwp, int list, int para, int want, out bool gaveUp)
    {
        int lines;
        int? lo, lh;
        bool fewer;
        int[]? from;
        gaveUp = false;

        List<LayoutAuditLine> audit = ParagraphFitReader.ReadLines(hwp, list, para);
        lines = audit.Count;
        // Zero lines means the read failed, and want below 1 is no target; both leave the
        // paragraph untouched.
        if (lines == want || lines == 0 || want < 1)
        {
            ComLog.Info(
                $"조판 맞춤 줄 수: 문단 {list}:{para} 줄 {lines}개로 읽힘(원함 {want}) — 손대지 않음");
            return null;
        }
        fewer = lines > want;
        lo = Shape(hwp, list, para, "SpacingHangul");
        lh = Shape(hwp, list, para, "RatioHangul");

        int adjA = 0, adjW = 0, curLines = lines;
        bool clean = false;

        // 문단 전체 자간을 읽은 값(from)에서 mag만큼 옮겨 놓고 줄 수를 다시 센다.
        int fitSet(int mag)
        {
            SetSpacings(hwp, list, para, from!.Select(v => Math.Clamp(v + mag, MinFitSpacing, MaxFitSpacing)).ToArray());
            return Lines(hwp, list, para);
        }
        // 줄 수가 원하는 쪽으로 want에 닿았는지.
        bool fitResult(int n) => fewer ? n <= want : n >= want;
        // 아직 더 맞출 것이 남았는지.
        bool fitAdjAvailable() => !fitResult(curLines);

        if ((from = Spacings(hwp, list, para)) != null)
        {
            clean = true;
            // lz is the offset from the first read spacing to the limit in the needed direction
            // (MinFitSpacing when shrinking, 50 when growing); its sign gives the direction and it
            // bounds every probe.
            int lz = ((fewer ? MinFitSpacing : 50) - from[0]);
            int set = 0, setLines = lines;
            if (lz != 0)
            {
                int sp = Math.Max(1, audit[^1].End - audit[0].Start);
                int tail = Math.Max(1, audit[^1].End - audit[^1].Start);
                int diff = Math.Abs(lines - want);
                // sp is the paragraph's span and tail its last line's length; e.g. shrinking 4
                // lines to 3 with sp 400 and tail 40 gives need 0.1 and a seed of 11, clamped to
                // |lz|.
                double need = fewer
                    ? (tail + (double)(diff - 1) * sp / lines) / sp
                    : Math.Max(0, (double)sp / lines - tail) / sp + (double)(diff - 1) / lines;
                int seed = Math.Clamp((int)Math.Ceiling(100 * need) + 1, 1, Math.Abs(lz))
                    * Math.Sign(lz);

                int good = 0, bad = lz;
                // mag doubles each round, capped at lz; good keeps the last offset that missed
                // want, bad the first that reached it.
                for (int mag = seed; ; mag = Math.Abs(mag * 2) >= Math.Abs(lz) ? lz : mag * 2)
                {
                    curLines = fitSet(mag);
                    if (fitResult(curLines))
                    {
                        bad = mag;
                        break;
                    }
                    good = mag;
                    if (mag == lz || FitStopping())
                        break;
                }
                adjA = good == lz ? lz : bad;
                if (fitResult(curLines))
                {
                    // Narrows to the smallest offset that still reaches want, then reapplies bad
                    // because the last probe may have been a missing mid.
                    while (Math.Abs(bad - good) > 1 && !FitStopping())
                    {
                        int mid = (good + bad) / 2;
                        if (fitResult(fitSet(mid)))
                            bad = mid;
                        else
                            good = mid;
                    }
                    curLines = fitSet(bad);
                    adjA = bad;
                }
            }
        }

        // The first pass steps spacing and is skipped when the bulk search already ran; the second
        // pass steps width.
        foreach (bool w in new[] { false, true })
        {
            if (!w && clean)
                continue;
            // Starts from the read value or a default (width 100, spacing 0) and stops at width 50
            // to 200 or spacing MinFitSpacing to 50.
            for (int v = (w ? lh : lo) ?? (w ? 100 : 0), lim = w ? fewer ? 50 : 200 : fewer ? MinFitSpacing : 50;
                 fitAdjAvailable() && (fewer ? v > lim : v < lim) && !FitStopping();
                 v += fewer ? -1 : 1)
            {
                if (!Step(hwp, list, para, w ? "CharShapeWidth" : "CharShapeSpacing", fewer))
                    break;
                if (w)
                    adjW += fewer ? -1 : 1;
                else
                    adjA += fewer ? -1 : 1;
                curLines = Lines(hwp, list, para);
            }
            if (!fitAdjAvailable())
                break;
        }

        // Overshooting past want also counts as failure; width steps are reversed, and spacing is
        // restored from the read values or by reversing counted steps.
        if (curLines != want || FitStopping())
        {
            for (int i = 0; i < Math.Abs(adjW); i++)
                Step(hwp, list, para, "CharShapeWidth", adjW > 0);
            if (clean)
                SetSpacings(hwp, list, para, from);
            else
                for (int i = 0; i < Math.Abs(adjA); i++)
                    Step(hwp, list, para, "CharShapeSpacing", adjA > 0);
            ComLog.Warn(
                $"조판 맞춤: 문단 {list}:{para}을(를) {want}줄로 못 맞춤(한글 {lines}줄 → {curLines}줄) — 되돌림");
            gaveUp = !FitStopping();
            return null;
        }

        // The after values are read fresh, next to the before values and both line counts.
        return new FitSpacingChange(list, para, adjA, adjW, lo,
            Shape(hwp, list, para, "SpacingHangul"), lh,
            Shape(hwp, list, para, "RatioHangul"), lines, curLines);
    }
}
