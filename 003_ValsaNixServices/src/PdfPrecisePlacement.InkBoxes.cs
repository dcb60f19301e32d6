/*
 * Measures where ink actually lands on one page of a rendered PDF, for a box given in layout
 * millimetres. Each public method renders the page with Docnet at 300 or 150 dpi (InkRuns at a
 * chosen dpi). Printed turns the print setup into a scale and offsets that map layout millimetres
 * onto the printed page. Each method then scans the BGRA pixels inside the box with its own pixel
 * test and converts pixel edges back to layout millimetres. The page is opened and rendered again
 * on every call, and calls share only DotsPerMm and the FitAtTop setting.
 */
using Docnet.Core;
using Docnet.Core.Converters;
using Docnet.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValsaNix.Services;

/// <summary>
/// PDF에 실제로 찍힌 잉크 상자 측정 도구.
/// 화면 y는 참고용이고 PDF 에서 글리프를 다시 측정한다.
/// </summary>
public static partial class PdfPrecisePlacement
{
    /// <summary>
    /// 300 dpi as pixels per millimetre (about 11.81); the methods that render at 150 dpi use half
    /// of it.
    /// </summary>
    private const double DotsPerMm = 300 / 25.4;

    /// <summary>
    /// 어두운(lightOnDark 이면 밝은) 잉크의 상자를 잰다. 거의 꽉 찬 세로줄 열과 ruleRowShare 를 넘는 가로줄 행은 뺀다.
    /// minRowShare 보다 옅은 행은 가로 폭에만 들고 위·아래 끝에는 들지 않는다.
    /// 줄기 끝 x 와 그 뒤 빈틈이 끝나는 x 도 돌려준다.
    /// </summary>
    public static (double Left, double Right, double Top, double Bottom, double StemEndX, double GapEndX)?
        DarkInkBox(
        string pdfPath,
        int page,
        (double Width, double Height) size,
        PrintSetup print,
        double x0,
        double x1,
        double y0,
        double y1,
        int darkBelow,
        double minRowShare = 0,
        double ruleRowShare = 0.9,
        bool lightOnDark = false)
    {
        // A scaling of 300/72 turns PDF points into pixels at 300 dpi, so that pixels and
        // DotsPerMm agree.
        using var docReader = DocLib.Instance.GetDocReader(pdfPath, new PageDimensions(300 / 72.0));
        // Pages are 1-based here; a page out of range gives null instead of throwing.
        if (page < 1 || page > docReader.GetPageCount())
            return null;
        using var pageReader = docReader.GetPageReader(page - 1);
        int w = pageReader.GetPageWidth();
        int h = pageReader.GetPageHeight();
        // Bytes come four per pixel in B, G, R, A order, row after row of width w. The remover
        // flattens transparency so unpainted areas are not read as zero-valued dark pixels.
        var bgra = pageReader.GetImage(new NaiveTransparencyRemover());
        var (scale, ox, oy) = Printed(w / DotsPerMm, h / DotsPerMm, size, print);
        // Layout mm to pixel: scale, add the print offset, convert to pixels, truncate, then clamp
        // so a box that runs off the page is pinned to its edge. With scale 1 and no offset, 10 mm
        // gives 118.1, so pixel 118.
        int X(double mm) => Math.Clamp((int)((mm * scale + ox) * DotsPerMm), 0, w - 1);
        int Y(double mm) => Math.Clamp((int)((mm * scale + oy) * DotsPerMm), 0, h - 1);
        // Inverse of X without truncation; a pixel index gives that pixel's left or top edge, so
        // right and bottom edges are passed as index + 1.
        double MmX(int px) => (px / DotsPerMm - ox) / scale;
        double MmY(int py) => (py / DotsPerMm - oy) / scale;

        int sx0 = X(x0), sx1 = X(x1), sy0 = Y(y0), sy1 = Y(y1);
        // Both ends are inclusive, so a box must span at least two pixels each way.
        int cw = sx1 - sx0 + 1, ch = sy1 - sy0 + 1;
        if (cw < 2 || ch < 2)
            return null;
        var dark = new bool[ch, cw];
        var col = new int[cw];
        var row = new int[ch];
        for (int dy = 0; dy < ch; dy++)
        for (int dx = 0; dx < cw; dx++)
        {
            int o = ((sy0 + dy) * w + sx0 + dx) * 4;
            // Compares the sum of B, G and R with 3 * darkBelow, which is a test on the channel
            // mean; alpha is ignored. With darkBelow 128 a sum of 383 counts as dark.
            bool hit = lightOnDark
                ? bgra[o] + bgra[o + 1] + bgra[o + 2] > 3 * darkBelow
                : bgra[o] + bgra[o + 1] + bgra[o + 2] < 3 * darkBelow;
            if (!hit)
                continue;
            dark[dy, dx] = true;
            col[dx]++;
            row[dy]++;
        }

        // A column counts as ink for the stem scan only when it is not a near-full vertical rule
        // (over 90% of rows dark) and it has a dark pixel in a row that is not a horizontal rule.
        bool Ink(int x)
        {
            if (col[x] > 0.9 * ch)
                return false;
            for (int dy = 0; dy < ch; dy++)
                if (dark[dy, x] && row[dy] <= ruleRowShare * cw)
                    return true;
            return false;
        }

        // The sentinels stay in place when nothing qualifies; right or bottom below zero means no
        // box.
        int left = int.MaxValue, right = -1, top = int.MaxValue, bottom = -1;
        for (int dy = 0; dy < ch; dy++)
        {
            // Rule rows are skipped completely: with the default 0.9 and cw 100, a row with 91
            // dark pixels is ignored.
            if (row[dy] > ruleRowShare * cw)
                continue;
            for (int dx = 0; dx < cw; dx++)
                if (dark[dy, dx] && col[dx] <= 0.9 * ch)
                {
                    left = Math.Min(left, dx);
                    right = Math.Max(right, dx);
                    // Faint rows widen left and right but never move top or bottom; with
                    // minRowShare 0 every kept row counts.
                    if (row[dy] >= minRowShare * cw)
                    {
                        top = Math.Min(top, dy);
                        bottom = Math.Max(bottom, dy);
                    }
                }
        }
        // bottom can stay negative even when right was set, if every kept row was below
        // minRowShare.
        if (right < 0 || bottom < 0)
            return null;
        // 줄기 끝: 0.5 mm 이상 빈 열이 이어지기 전의 마지막 잉크 열, 빈틈 끝: 그 뒤 첫 잉크 열
        int gap = (int)Math.Ceiling(0.5 * DotsPerMm);
        int stemEnd = left, gapEnd = -1, blank = 0;
        for (int dx = left; dx <= right; dx++)
        {
            if (Ink(dx))
            {
                // blank counts consecutive non-ink columns. For example, ink in columns 0 to 3,
                // blanks in 4 to 9 and ink at 10 give stemEnd 3 and gapEnd 10.
                if (blank >= gap)
                {
                    gapEnd = dx;
                    break;
                }
                stemEnd = dx;
                blank = 0;
            }
            else
                blank++;
        }

        // StemEndX is the right edge of the last stem column. GapEndX is NaN when no gap of that
        // width occurs between left and right.
        return (MmX(sx0 + left), MmX(sx0 + right + 1), MmY(sy0 + top), MmY(sy0 + bottom + 1),
            MmX(sx0 + stemEnd + 1), gapEnd < 0 ? double.NaN : MmX(sx0 + gapEnd));
    }

    /// <summary>
    /// 출력물의 비백색 잉크 상자를 잰다. PDF 에서 글리프를 다시 읽으므로
    /// 화면 좌표가 아니다. dropRules=true 이면 상자를 거의 가로지르는 표·구분선만 잉크 윤곽에서 뺀다.
    /// </summary>
    public static (double Left, double Top, double Right, double Bottom)? NonWhiteBox(string pdfPath, int page,
        (double Width, double Height) size, PrintSetup print, double x0, double y0, double x1, double y1,
        int lightBelow = 235, bool dropRules = false)
    {
        // Renders at 150 dpi, so each millimetre is DotsPerMm / 2 pixels throughout this method.
        using var docReader = DocLib.Instance.GetDocReader(pdfPath, new PageDimensions(150 / 72.0));
        if (page < 1 || page > docReader.GetPageCount())
            return null;
        using var pageReader = docReader.GetPageReader(page - 1);
        int w = pageReader.GetPageWidth();
        int h = pageReader.GetPageHeight();
        var bgra = pageReader.GetImage(new NaiveTransparencyRemover());
        var (scale, ox, oy) = Printed(w / (DotsPerMm / 2.0), h / (DotsPerMm / 2.0), size, print);
        int X(double mm) => Math.Clamp((int)((mm * scale + ox) * DotsPerMm / 2), 0, w - 1);
        int Y(double mm) => Math.Clamp((int)((mm * scale + oy) * DotsPerMm / 2), 0, h - 1);
        bool Ink(int x, int y)
        {
            int o = (y * w + x) * 4;
            // With the default lightBelow of 235, any pixel whose channel mean is below 235
            // counts, so almost anything that isn't near white.
            return bgra[o] + bgra[o + 1] + bgra[o + 2] < 3 * lightBelow;
        }

        double MmX(int px) => (px / (DotsPerMm / 2.0) - ox) / scale;
        double MmY(int py) => (py / (DotsPerMm / 2.0) - oy) / scale;

        // Unlike DarkInkBox, the loops below treat x1p and y1p as exclusive.
        int x0p = X(x0), x1p = X(x1), y0p = Y(y0), y1p = Y(y1);
        int left = int.MaxValue, top = int.MaxValue, right = -1, bottom = -1;
        // The counts are kept at length 1 or more so that arrays and ratios stay defined. rowInk
        // holds a count per column and colInk a count per row.
        int w2 = Math.Max(1, x1p - x0p), h2 = Math.Max(1, y1p - y0p);
        var rowInk = new int[w2];
        var colInk = new int[h2];
        // The counts are filled only when dropRules is set; otherwise they stay zero and are never
        // read.
        if (dropRules)
        {
            for (int yy = y0p; yy < y1p; yy++)
            for (int xx = x0p; xx < x1p; xx++)
                if (Ink(xx, yy))
                {
                    rowInk[xx - x0p]++;
                    colInk[yy - y0p]++;
                }
        }

        for (int yy = y0p; yy < y1p; yy++)
        {
            // A row with ink across more than 90% of the width is treated as a horizontal rule;
            // the column test below does the same with the height.
            if (dropRules && colInk[yy - y0p] > 0.9 * w2)
                continue;
            for (int xx = x0p; xx < x1p; xx++)
            {
                if (dropRules && rowInk[xx - x0p] > 0.9 * h2)
                    continue;
                if (Ink(xx, yy))
                {
                    left = Math.Min(left, xx);
                    right = Math.Max(right, xx);
                    top = Math.Min(top, yy);
                    bottom = Math.Max(bottom, yy);
                }
            }
        }

        if (right < 0)
            return null;
        // The order here is Left, Top, Right, Bottom, which differs from DarkInkBox.
        return (MmX(left), MmY(top), MmX(right + 1), MmY(bottom + 1));
    }

    // 셀 안의 문자를 채움과 분리하는 채색 잉크 상자.
    // sampleX0/1: 지배 색을 고르는 좁은 x 대역; x0/x1: 그 색의 문자 화소를 세는 가로 범위.
    public static (double Left, double Right, double Top, double Bottom, int R, int G, int B)? ColourInkBox(
        string pdfPath, int page, (double Width, double Height) size, PrintSetup print,
        double sampleX0, double sampleX1, double x0, double x1, double y0, double y1)
    {
        // Sat is the spread between the largest and smallest channel: 0 for any grey, up to 255
        // for a pure hue.
        static int Sat(byte[] q, int o) => Math.Max(q[o], Math.Max(q[o + 1], q[o + 2])) - Math.Min(q[o], Math.Min(q[o + 1], q[o + 2]));
        using var docReader = DocLib.Instance.GetDocReader(pdfPath, new PageDimensions(300 / 72.0));
        if (page < 1 || page > docReader.GetPageCount())
            return null;
        using var pageReader = docReader.GetPageReader(page - 1);
        int w = pageReader.GetPageWidth();
        int h = pageReader.GetPageHeight();
        var bgra = pageReader.GetImage(new NaiveTransparencyRemover());
        var (scale, ox, oy) = Printed(w / DotsPerMm, h / DotsPerMm, size, print);
        int X(double mm) => Math.Clamp((int)((mm * scale + ox) * DotsPerMm), 0, w - 1);
        int Y(double mm) => Math.Clamp((int)((mm * scale + oy) * DotsPerMm), 0, h - 1);
        // 지배 색: 채도 높은 화소 평균
        double r = 0, g = 0, b = 0;
        int n = 0;
        // Samples the box's full height but only the narrow sampleX band, with both ends
        // inclusive.
        for (int yy = Y(y0); yy <= Y(y1); yy++)
        for (int xx = X(sampleX0); xx <= X(sampleX1); xx++)
        {
            int o = (yy * w + xx) * 4;
            // Pixels with a spread under 80, such as paper, greys and black text, do not vote for
            // the colour.
            if (Sat(bgra, o) < 80)
                continue;
            b += bgra[o];
            g += bgra[o + 1];
            r += bgra[o + 2];
            n++;
        }

        // Fewer than 200 saturated pixels (about 1.4 mm² at 300 dpi) gives no colour.
        if (n < 200)
            return null;
        int dr = (int)(r / n), dg = (int)(g / n), db = (int)(b / n);
        // Averaging pixels of different hues can come out grey, so the mean must keep a spread of
        // at least 80.
        if (Math.Max(dr, Math.Max(dg, db)) - Math.Min(dr, Math.Min(dg, db)) < 80)
            return null; // 지배 색이 회색으로 퇴화
        int x0p = X(x0), x1p = X(x1), y0p = Y(y0), y1p = Y(y1);
        int wBlk = x1p - x0p + 1, hBlk = y1p - y0p + 1;
        if (wBlk < 2 || hBlk < 2)
            return null;
        var rowInk = new int[wBlk];
        var colInk = new int[hBlk];
        for (int yy = 0; yy < hBlk; yy++)
        for (int xx = 0; xx < wBlk; xx++)
        {
            int o = ((y0p + yy) * w + x0p + xx) * 4;
            // A pixel matches when its spread is at least 60 and its summed RGB distance to the
            // mean is at most 90. For a mean of (200, 40, 40), the pixel (180, 60, 50) is at 20 +
            // 20 + 10 = 50 and is accepted.
            if (Sat(bgra, o) >= 60 && Math.Abs(bgra[o + 2] - dr) + Math.Abs(bgra[o + 1] - dg) + Math.Abs(bgra[o] - db) <= 90)
            {
                rowInk[xx]++;
                colInk[yy]++;
            }
        }

        // A column needs at least 2 matching pixels and a row at least 3, so isolated specks don't
        // stretch the box.
        int left = Array.FindIndex(rowInk, c => c >= 2);
        int right = Array.FindLastIndex(rowInk, c => c >= 2);
        int top = Array.FindIndex(colInk, c => c >= 3);
        int bottom = Array.FindLastIndex(colInk, c => c >= 3);
        double MmX(int px) => (px / DotsPerMm - ox) / scale;
        double MmY(int py) => (py / DotsPerMm - oy) / scale;
        return left < 0 || top < 0 ? null : (MmX(x0p + left), MmX(x0p + right + 1), MmY(y0p + top), MmY(y0p + bottom + 1), dr, dg, db);
    }

    /// <summary>상자 안에서 세 채널 합이 fromSum~toSum 구간에 드는 회색 화소의 비율을 잰다.
    /// 255 에 가까운 종이는 구간 밖이고, 어두운 잉크도 구간 밖이다.</summary>
    public static double GreyShare(string pdfPath, int page, (double Width, double Height) size, PrintSetup print,
        double x0, double x1, double y0, double y1, int fromSum = 270, int toSum = 420)
    {
        // A bad page gives 0, the same as a box with no grey.
        using var docReader = DocLib.Instance.GetDocReader(pdfPath, new PageDimensions(150 / 72.0));
        if (page < 1 || page > docReader.GetPageCount())
            return 0;
        using var pageReader = docReader.GetPageReader(page - 1);
        int w = pageReader.GetPageWidth(), h = pageReader.GetPageHeight();
        var bgra = pageReader.GetImage(new NaiveTransparencyRemover());
        var (scale, ox, oy) = Printed(w / (DotsPerMm / 2.0), h / (DotsPerMm / 2.0), size, print);
        int X(double mm) => Math.Clamp((int)((mm * scale + ox) * (DotsPerMm / 2.0)), 0, w - 1);
        int Y(double mm) => Math.Clamp((int)((mm * scale + oy) * (DotsPerMm / 2.0)), 0, h - 1);
        int total = 0, gray = 0;
        for (int yy = Y(y0); yy <= Y(y1); yy++)
        for (int xx = X(x0); xx <= X(x1); xx++)
        {
            int o = (yy * w + xx) * 4;
            // Channel sums run from 0 to 765. The defaults 270 to 420 are channel means of 90 to
            // 140, so near-white paper and dark ink fall outside.
            int s = bgra[o] + bgra[o + 1] + bgra[o + 2];
            total++;
            if (s >= fromSum && s <= toSum)
                gray++;
        }
        return total == 0 ? 0 : (double)gray / total;
    }

    /// <summary>상자 안에서 흰(또는 아주 어두운) 화소가 가장 많이 모인 가로 띠를 찾아
    /// 그 위·아래 끝과 종류("white"/"dark")를 돌려준다. 띠 바로 위는 비어 있어야 한다.</summary>
    public static (double Top, double Bottom, string Kind)? LetterInkRows(
        string pdfPath, int page, (double Width, double Height) size, PrintSetup print,
        double x0, double x1, double y0, double y1)
    {
        using var docReader = DocLib.Instance.GetDocReader(pdfPath, new PageDimensions(300 / 72.0));
        if (page < 1 || page > docReader.GetPageCount())
            return null;
        using var pageReader = docReader.GetPageReader(page - 1);
        int w = pageReader.GetPageWidth(), h = pageReader.GetPageHeight();
        var bgra = pageReader.GetImage(new NaiveTransparencyRemover());
        var (scale, ox, oy) = Printed(w / DotsPerMm, h / DotsPerMm, size, print);
        int X(double mm) => Math.Clamp((int)((mm * scale + ox) * DotsPerMm), 0, w - 1);
        int Y(double mm) => Math.Clamp((int)((mm * scale + oy) * DotsPerMm), 0, h - 1);
        double MmY(int py) => (py / DotsPerMm - oy) / scale;
        // Converts a length to pixels using scale only, with no offset, and rounds. At scale 1,
        // 0.8 mm gives 9, 1.5 mm gives 18 and 0.3 mm gives 4.
        int Px(double mm) => (int)Math.Round(mm * scale * DotsPerMm);
        int x0p = X(x0), x1p = X(x1), cw = x1p - x0p + 1;
        // The scan starts 1.5 mm above y0, clamped to the page top.
        int yTop = Y(y0 - 1.5), yBot = Y(y1), ch = yBot - yTop + 1;
        int from = Y(y0) - yTop; // y0 위쪽 1.5 mm 는 띠 위 빈자리 검사에만 쓴다
        if (cw < 10 || ch < 10)
            return null;
        (double Top, double Bottom, string Kind, double Share)? best = null;
        // The first pass counts near-white pixels (every channel at least 250), the second
        // near-black ones (every channel at most 40).
        foreach (var (kind, onDark) in new[] { ("white", false), ("dark", true) })
        {
            var share = new double[ch];
            for (int dy = 0; dy < ch; dy++)
            {
                int hit = 0;
                for (int dx = 0; dx < cw; dx++)
                {
                    int o = ((yTop + dy) * w + x0p + dx) * 4;
                    byte b = bgra[o], g = bgra[o + 1], r = bgra[o + 2];
                    if (onDark ? Math.Max(r, Math.Max(g, b)) <= 40 : Math.Min(r, Math.Min(g, b)) >= 250)
                        hit++;
                }
                share[dy] = (double)hit / cw;
            }
            // The band is the row with the highest share at or below y0; on ties the first row
            // wins.
            int band = from;
            for (int dy = from; dy < ch; dy++)
                if (share[dy] > share[band])
                    band = dy;
            double peak = share[band];
            // A peak under 15% of the width means no band of this kind.
            if (peak < 0.15)
                continue;
            int near = Px(0.8);
            int top = band, bot = band;
            // Grows the band upward through rows at 30% or more of the peak. gap tracks the last
            // such row, so weaker rows up to near rows long are bridged, but never above from.
            for (int dy = band - 1, gap = band; dy >= from && gap - dy <= near; dy--)
                if (share[dy] >= 0.3 * peak)
                    top = gap = dy;
            for (int dy = band + 1, gap = band; dy < ch && dy - gap <= near; dy++)
                if (share[dy] >= 0.3 * peak)
                    bot = gap = dy;
            // The strip from 1.5 mm to 0.3 mm above the band must average below 20% of the peak; a
            // busy strip, or one too short to measure, rejects this kind.
            int aStart = Math.Max(0, top - Px(1.5)), aEnd = top - Px(0.3);
            if (aEnd <= aStart || Enumerable.Range(aStart, aEnd - aStart).Average(y => share[y]) >= 0.2 * peak)
                continue;
            // Of white and dark, the higher peak wins, and on a tie white is kept.
            if (best is null || peak > best.Value.Share)
                best = (MmY(yTop + top), MmY(yTop + bot + 1), kind, peak);
        }
        return best is null ? null : (best.Value.Top, best.Value.Bottom, best.Value.Kind);
    }

    /// <summary>상자 안의 잉크 행을 gapMm 보다 짧은 빈틈으로 이어 덩어리(글줄) 단위로 모아 그 상자들을 돌려준다.
    /// dropClipped 이면 상자 위·아래 끝에 닿은 덩어리는 뺀다.</summary>
    public static List<(double Top, double Bottom, double Left, double Right)> InkRuns(
        string pdfPath, int page, (double Width, double Height) size, PrintSetup print,
        double x0, double x1, double y0, double y1,
        double skipRulesOver = 0, double gapMm = 0.5, double dpi = 150,
        bool dropClipped = false, double dropSlantsOver = 0)
    {
        var runs = new List<(double, double, double, double)>();
        // At the default 150 dpi this is about 5.9 pixels per mm.
        double pxMm = dpi / 25.4;
        using var docReader = DocLib.Instance.GetDocReader(pdfPath, new PageDimensions(dpi / 72));
        if (page < 1 || page > docReader.GetPageCount())
            return runs;
        using var pageReader = docReader.GetPageReader(page - 1);
        int w = pageReader.GetPageWidth(), h = pageReader.GetPageHeight();
        var bgra = pageReader.GetImage(new NaiveTransparencyRemover());
        var (scale, ox, oy) = Printed(w / pxMm, h / pxMm, size, print);
        int X(double mm) => Math.Clamp((int)((mm * scale + ox) * pxMm), 0, w - 1);
        int Y(double mm) => Math.Clamp((int)((mm * scale + oy) * pxMm), 0, h - 1);
        double MmX(int px) => (px / pxMm - ox) / scale;
        double MmY(int py) => (py / pxMm - oy) / scale;
        bool Ink(int x, int y)
        {
            int o = (y * w + x) * 4;
            // The ink threshold comes from KoOutfitPipeline.SampleLightBelow, not from a
            // parameter.
            return bgra[o] + bgra[o + 1] + bgra[o + 2] < 3 * KoOutfitPipeline.SampleLightBelow;
        }

        int x0p = X(x0), x1p = X(x1), y0p = Y(y0), y1p = Y(y1);
        // At 150 dpi the default 0.5 mm gives ceil(2.95) = 3 rows.
        int gap = (int)Math.Ceiling(gapMm * pxMm);
        // skipRulesOver 보다 긴 세로선 열과, 남은 폭의 3/4 을 넘는 가로선 행은 잉크로 세지 않는다
        var rowInk = new bool[Math.Max(0, x1p - x0p + 1)];
        var colInk = new bool[Math.Max(0, y1p - y0p + 1)];
        if (skipRulesOver > 0 && x1p >= x0p && y1p >= y0p)
        {
            // The cap is compared with a column's count of ink pixels, which need not be
            // contiguous.
            double cap = skipRulesOver * pxMm;
            for (int xx = x0p; xx <= x1p; xx++)
            {
                int vert = 0;
                for (int yy = y0p; yy <= y1p; yy++)
                    if (Ink(xx, yy))
                        vert++;
                rowInk[xx - x0p] = vert > cap;
            }

            int span = rowInk.Count(c => !c); // 세로선이 아닌 열의 수
            for (int yy = y0p; yy <= y1p; yy++)
            {
                int horiz = 0;
                for (int xx = x0p; xx <= x1p; xx++)
                    if (!rowInk[xx - x0p] && Ink(xx, yy))
                        horiz++;
                // For example, with 40 non-rule columns, a row with 31 ink pixels among them (more
                // than 30) is a horizontal rule.
                colInk[yy - y0p] = horiz > 0.75 * Math.Max(1, span);
            }
        }

        // 사선은 상자보다 3 mm 넓은 범위에서 찾아 잉크에서 뺀다
        int sx0 = Math.Max(0, x0p - (int)(3 * pxMm)), sx1 = Math.Min(w - 1, x1p + (int)(3 * pxMm));
        int sy0 = Math.Max(0, y0p - (int)(3 * pxMm)), sy1 = Math.Min(h - 1, y1p + (int)(3 * pxMm));
        // The mask is indexed relative to sx0 and sy0, and the span is passed in pixels.
        var slant = dropSlantsOver > 0 && x1p >= x0p && y1p >= y0p ? Slants(Ink, sx0, sx1, sy0, sy1, dropSlantsOver * pxMm, pxMm) : null;
        int left = int.MaxValue, top = -1, right = -1, bottom = -1;
        // Running gap + 1 rows past y1p gives a run still open at the bottom enough blank rows to
        // close: the extra rows always have zero ink.
        for (int yy = y0p; yy <= y1p + gap + 1; yy++)
        {
            int ink = 0, l = int.MaxValue, r = -1;
            if (yy <= y1p && !colInk[yy - y0p])
                for (int xx = x0p; xx <= x1p; xx++)
                    if (!rowInk[xx - x0p] && (slant is null || !slant[yy - sy0, xx - sx0]) && Ink(xx, yy))
                    {
                        ink++;
                        l = Math.Min(l, xx);
                        r = xx;
                    }
            // A row needs at least 2 ink pixels to start or extend a run.
            if (ink >= 2)
            {
                top = top < 0 ? yy : top;
                left = Math.Min(left, l);
                right = Math.Max(right, r);
                bottom = yy;
            }
            else if (top >= 0 && yy - bottom > gap)
            {
                // Since && binds tighter than ||, when dropClipped is set a run is kept only if it
                // starts below y0p and ends above y1p.
                if (!dropClipped || top > y0p && bottom < y1p)
                    runs.Add((MmY(top), MmY(bottom + 1), MmX(left), MmX(right + 1)));
                // bottom is not reset, because it is read only while a run is open.
                top = -1;
                left = int.MaxValue;
                right = -1;
            }
        }

        return runs;
    }

    // span 행 떨어진 두 행의 가는 줄기 중심을 이어, 그 사이 모든 행에 잉크가 이어지는 사선을 찾는다.
    // 사선을 위·아래로 닿는 데까지 늘리고 그 둘레를 표시한 마스크를 돌려준다
    private static bool[,] Slants(Func<int, int, bool> dark, int x0, int x1, int y0, int y1, double span, double pxMm)
    {
        int w = x1 - x0 + 1;
        // Tests the pixel at the rounded x and one pixel to each side; columns outside the window
        // count as blank.
        bool On(double x, int y)
        {
            int col = (int)Math.Round(x);
            for (int d = -1; d <= 1; d++)
                if (col + d >= 0 && col + d < w && dark(x0 + col + d, y0 + y))
                    return true;
            return false;
        }

        int h = y1 - y0 + 1;
        // The two end rows are reach rows apart; a window no taller than that gets an empty mask.
        int reach = (int)Math.Ceiling(span);
        // Only dark stretches at most 0.5 mm wide count as stems (3 pixels at 150 dpi); wider
        // blobs give no centre.
        int stem = (int)Math.Ceiling(0.5 * pxMm);
        var mask = new bool[h, w];
        if (reach >= h)
            return mask;
        var centres = new List<int>[h];
        for (int yy = 0; yy < h; yy++)
        {
            centres[yy] = new List<int>();
            int xx = 0;
            while (xx < w)
            {
                if (!dark(x0 + xx, y0 + yy))
                {
                    xx++;
                    continue;
                }

                int s = xx;
                while (xx < w && dark(x0 + xx, y0 + yy))
                    xx++;
                if (xx - s <= stem)
                    centres[yy].Add(s + (xx - s) / 2);
            }
        }

        // Every stem centre in row y is paired with every centre reach rows below it.
        for (int y = 0; y + reach < h; y++)
        foreach (int c0 in centres[y])
        foreach (int c1 in centres[y + reach])
        {
            double slope = (c1 - c0) / (double)reach;
            // Slope is in pixels per row. Under 0.2 excludes near-vertical strokes and over 5
            // excludes near-horizontal ones. A start pixel already masked is skipped so the same
            // line isn't traced twice.
            if (Math.Abs(slope) < 0.2 || Math.Abs(slope) > 5 || mask[y, c0])
                continue;
            bool carried = true;
            // Every row in between must have ink within one pixel of the straight line.
            for (int step = y + 1; step < y + reach && carried; step++)
                carried = On(c0 + slope * (step - y), step);
            if (!carried)
                continue;
            int top = y, bottom = y + reach;
            while (top > 0 && On(c0 + slope * (top - 1 - y), top - 1))
                top--;
            while (bottom < h - 1 && On(c0 + slope * (bottom + 1 - y), bottom + 1))
                bottom++;
            // Half-width of the marked strip. A slope of 1 gives ceil(0.5) + 2 = 3, so 7 pixels
            // are marked per row.
            int pad = (int)Math.Ceiling(Math.Abs(slope) / 2) + 2;
            for (int yy = top; yy <= bottom; yy++)
            {
                int cen = (int)Math.Round(c0 + slope * (yy - y));
                for (int xx = Math.Max(0, cen - pad); xx <= Math.Min(w - 1, cen + pad); xx++)
                    mask[yy, xx] = true;
            }
        }

        return mask;
    }

    // 인쇄 설정에 따른 배율과 여백(mm). 맞춤 인쇄가 아니면 배율만, 맞춤이면 가운데 정렬(FitAtTop 이면 위 정렬)
    private static (double Scale, double OffsetX, double OffsetY) Printed(double width, double height,
        (double Width, double Height) page, PrintSetup print)
    {
        // Without fitting, the scale is Zoom when it is positive and not 1, otherwise 1, with no
        // offset.
        if (!print.Fit)
        {
            double zoom = print.Zoom;
            return (zoom > 0 && zoom != 1 ? print.Zoom : 1, 0, 0);
        }
        // width and height are the rendered page in mm, while page is the layout size. An unknown
        // layout size, or one within 3 mm each way, means no change.
        if (page.Width <= 0 || page.Height <= 0 || Math.Abs(width - page.Width) < 3 && Math.Abs(height - page.Height) < 3)
            return (1, 0, 0);
        double sx = width / page.Width, sy = height / page.Height;
        // Aspect ratios that differ by more than 1.5% are not taken as a uniform fit, so no change
        // is applied.
        if (Math.Abs(sx - sy) > 0.015 * Math.Max(sx, sy))
            return (1, 0, 0);
        // For example, a 210×297 page with a 200×280 layout gives sx 1.05 and sy 1.061. That
        // passes the check, so s is 1.05, OffsetX is 0 and OffsetY is (297 − 294) / 2 = 1.5 unless
        // FitAtTop is set.
        double s = Math.Min(sx, sy);
        return (s, (width - page.Width * s) / 2, FitAtTop ? 0 : (height - page.Height * s) / 2);
    }
}
