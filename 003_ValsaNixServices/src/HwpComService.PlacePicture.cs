/*
 * Inserts a picture into a Hancom document through COM and reports how it was placed. PlacePicture
 * checks the arguments and optionally opens a paragraph after the target. It derives the natural
 * size from the pixel size at 96 DPI and lets ResolvePictureSize combine that with the requested
 * millimetres and the width and height free at the caret. After inserting, it reads back the real
 * size and anchor paragraph. It then joins overflow, size-mismatch and split-caption warnings into
 * one PicturePlacement. CaptionParagraphSplit moves the document caret and puts it back; the other
 * helpers only compute.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    /// <summary>
    /// Pixels become millimetres as pixels / 96 * 25.4; for example, 960 px gives 254 mm.
    /// </summary>
    private const double HancomPictureDpi = 96;
    /// <summary>쪽 높이에 맞출 때 캡션 한 줄을 위해 비워 두는 높이(mm).</summary>
    private const double CaptionReserveMm = 15;

    /// <summary>그림 크기를 정한다.
    /// width_mm·height_mm가 모두 있으면 그대로이고, 하나만 있으면 비율을 지켜 채우며,
    /// 둘 다 없으면 원본 크기를 쓴다. fit이 column·page면 칸 폭을 넘는 그림을 칸 폭에 맞추고(높이 비례),
    /// 크기를 하나도 주지 않았으면 growToColumn일 때 칸 폭까지 늘린다. page면 쪽 높이도 넘지 않게 줄인다.</summary>
    private static (double? WidthMm, double? HeightMm, bool Fitted) ResolvePictureSize(
        double widthMm, double heightMm, double? ratio, (double Width, double Height)? natural,
        double? available, string fit, bool growToColumn, double? availableHeight = null)
    {
        // A null fit passes this check and then behaves like "none", because neither fitting
        // branch matches it.
        if (fit is not (null or "column" or "page" or "none"))
            throw new ArgumentException("fit은 \"column\"·\"page\"·\"none\"입니다.");
        if (widthMm < 0 || heightMm < 0)
            throw new ArgumentException("width_mm·height_mm는 0 이상입니다.");
        // Zero means "not given", so only positive values count as requests.
        double? width = widthMm > 0 ? widthMm : null;
        double? height = heightMm > 0 ? heightMm : null;
        // ratio is height over width, so a height of 50 with a ratio of 0.5 gives a width of 100.
        if (width is null && height is not null && ratio is not null) width = height / ratio.Value;
        if (height is null && width is not null && ratio is not null) height = width * ratio.Value;
        // The natural size is used only when neither side was requested; with one side given and
        // no ratio, the other stays null and PlacePicture rejects it.
        if (width is null && height is null && natural is not null)
        {
            width = natural.Value.Width;
            height = natural.Value.Height;
        }

        // 칸 폭을 넘는 그림은 칸 폭에 맞춘다.
        var natW = available.HasValue && width is not null && width.Value > available.Value + 0.05;
        // 크기를 하나도 주지 않았으면 growToColumn일 때 칸 폭까지 늘린다.
        var grow = growToColumn && widthMm <= 0 && heightMm <= 0;
        var fitted = false;
        // Fitting needs both sides and either an overflow or the grow case, which can also enlarge
        // a small picture. For example, 200×100 in a 160 mm column becomes 160×80.
        if (fit is "column" or "page" && available is { } cap && width is { } requestedW0 && height is { } requestedH0
            && (natW || grow))
        {
            width = cap;
            height = requestedH0 * cap / requestedW0;
            fitted = true;
        }
        // fit:"page"면 쪽 높이도 넘지 않게 비율대로 줄인다.
        if (fit == "page" && availableHeight is { } maxH && width is { } pw0 && height is { } ph0
            && ph0 > maxH + 0.05)
        {
            // This runs after the column fit, so it shrinks the already narrowed size; 160×300
            // against 240 mm becomes 128×240.
            width = pw0 * maxH / ph0;
            height = maxH;
            fitted = true;
        }

        return (width, height, fitted);
    }

    /// <summary>
    /// A warning comes only when both values are known and the height exceeds the body by more than
    /// 0.5 mm.
    /// </summary>
    private static string? PictureHeightWarning(double? bodyHeight, double? gotH)
    {
        if (bodyHeight is { } cap && gotH is { } h && h > cap + 0.5)
            return $"그림 높이 {h:0.#} mm가 쪽 본문 높이 {cap:0.#} mm보다 큽니다 — 한 쪽에 다 들어가지 않습니다. fit:\"page\"나 더 작은 height_mm를 쓰세요.";
        return null;
    }

    /// <summary>
    /// Nulls and empty strings are dropped, so a placement with no problems carries null instead of
    /// an empty message.
    /// </summary>
    private static string? Join(params string?[] warnings)
    {
        var list = warnings.OfType<string>().Where(w => w.Length > 0).ToList();
        return list.Count > 0 ? string.Join(" ", list) : null;
    }

    /// <summary>그림을 넣은 쪽과 캡션 문단이 나뉘었는지 — 나뉘었으면 경고 문장, 아니면 null.
    /// 그림 문단 바로 뒤·앞 문단 중 「그림」 캡션으로 보이는 문단을 찾아 그 쪽을 그림 쪽과 비교한다.</summary>
    private static string? CaptionParagraphSplit(object hwp, int list, int para, int? picturePage)
    {
        // Without the picture's page there is nothing to compare against.
        if (picturePage is not { } page) return null;
        dynamic com = hwp;
        // 캡션 문단의 쪽은 커서를 그 문단 끝에 옮겨 읽고, 다 읽으면 커서를 제자리로 되돌린다.
        com.GetPos(out int saveList, out int savePara, out int savePos);
        try
        {
            // A paragraph counts as a caption when it starts with a bracketed 그림, a 그림 tag, or 그림
            // followed by a digit.
            var captionCheck = new Regex(@"^\s*(\[\s*그림\s*\]|<\s*그림|【\s*그림|그림\s*\d)");
            // The following paragraph is tried first; the first caption-like neighbour decides,
            // and an unsplit caption ends the search with null.
            foreach (var neighbor in new[] { para + 1, para - 1 })
            {
                if (neighbor < 0) continue;
                string line;
                try
                {
                    line = ParagraphText(hwp, list, neighbor, out var charCount, out _);
                    // The caret sits at the neighbour's end so that HancomPage.Sheet reports the
                    // page where that paragraph finishes.
                    com.SetPos(list, neighbor, charCount);
                }
                catch (ArgumentException) { continue; } // 구역 바깥
                if (captionCheck.IsMatch(line))
                {
                    if (HancomPage.Sheet(hwp) is { } captionPage && captionPage != page)
                        return $"그림은 {page}쪽, 캡션 문단 {list}:{neighbor}(「{Clip(line)}」)은 {captionPage}쪽에 놓였습니다 — 그림이 쪽 끝에 걸렸습니다. 그림을 줄이거나(fit:\"page\", 더 작은 height_mm) 그림 문단 앞에 insert_page_break를 쓰세요.";
                    return null; // 캡션이 붙어 있다
                }
            }
            return null;
        }
        catch (Exception ex) when (ex is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { return null; }
        finally
        {
            // Restoring in finally returns the caret even after an early return or a swallowed COM
            // error.
            try { com.SetPos(saveList, savePara, savePos); }
            catch (COMException) { }
        }
    }

    /// <summary>
    /// The width check uses the reported width and falls back to the requested one; a difference
    /// above 0.5 mm between the two adds a second sentence.
    /// </summary>
    private static string? PictureWarning(double? available, string basis, double? gotW, double? requestedW)
    {
        string? warn = null;
        if (available is { } cap && (gotW ?? requestedW) is { } w && w > cap + 0.5)
            warn = $"그림 폭 {w:0.#} mm가 {basis} {cap:0.#} mm보다 넓습니다 — {(basis == "칸 폭" ? "칸" : "쪽")} 밖으로 넘칠 수 있습니다. fit:\"column\"이나 더 작은 width_mm를 쓰세요.";
        if (requestedW is { } req && gotW is { } got && Math.Abs(got - req) > 0.5)
            warn = (warn is null ? "" : warn + " ") + $"한글이 넣은 폭 {got:0.#} mm가 요청한 {req:0.#} mm와 다릅니다.";
        return warn;
    }

    private static (object Picture, PicturePlacement Placement) PlacePicture(object hwp, string absPath, bool embedded, double widthMm, double heightMm, string fit,
        PictureTarget? target = null, bool captioned = false)
    {
        dynamic com = hwp;
        // 문서를 건드리기 전에 인자부터 검사한다.
        ResolvePictureSize(widthMm, heightMm, ratio: null, null, null, fit, growToColumn: false);
        if (target is not null) OpenParagraphAfter(hwp, target);
        var px = PicturePixels(absPath);
        var ratio = px is null ? null : (double?)px.Value.Height / px.Value.Width;
        var (available, basis) = AvailableWidthAtCaret(hwp);
        var natural = px is null ? null
            : (((double Width, double Height)?)((double)px.Value.Width / HancomPictureDpi * 25.4, (double)px.Value.Height / HancomPictureDpi * 25.4));
        var availableHeight = AvailableHeightAtCaret(hwp);
        // 쪽 높이에 맞출 땐 캡션 한 줄 자리를 남긴다.
        double? pageHeight = fit == "page" ? availableHeight - (captioned ? CaptionReserveMm : 0) : null;
        var (resWidth, resHeight, fitted) = ResolvePictureSize(
            widthMm, heightMm, ratio, natural, available, fit, growToColumn: true,
            availableHeight: pageHeight);
        // fit:"column" 은 폭을 맞추겠다는 뜻이다. 못 맞췄는데 조용히 지나가면 그림이 본문 밖으로 비어져 나간다.
        if (fit == "column" && available is null)
            ComLog.Warn("insert_image fit:column — 커서 자리의 쓸 수 있는 폭을 읽지 못해 맞추지 않았습니다.");
        object pic;
        if (resWidth is { } w && resHeight is { } h)
        {
            // The insert gets whole millimetres of at least 1, and SetPictureSize then applies the
            // exact fractional size.
            pic = com.InsertPicture(absPath, embedded, 1, false, false, 0, Math.Max(1, (int)Math.Round(w)), Math.Max(1, (int)Math.Round(h)));
            if (pic is not null) SetPictureSize(pic, w, h);
        }
        else
        {
            // Exactly one known side here means the pixel ratio was missing.
            if (resWidth is not null || resHeight is not null)
                throw new ArgumentException("그림의 픽셀 크기를 읽지 못해 비율을 알 수 없습니다(WMF·EMF 등). width_mm와 height_mm를 둘 다 주세요.");
            pic = com.InsertPicture(absPath, embedded, 0, false, false, 0, 0, 0);
        }
        if (pic is null) throw new InvalidOperationException("그림을 넣지 못했습니다.");
        // The size is read back so that the warnings describe what Hancom actually placed.
        var (gotW, gotH) = PictureSize(pic, true);
        int? anchorList = null, anchorPara = null;
        // If the anchor cannot be read, both values stay null and the caption check is skipped.
        try
        {
            var (list, paragraph, _) = OriginalFormComRunner.Anchor((object)((dynamic)pic).GetAnchorPos(0));
            anchorList = list;
            anchorPara = paragraph;
        }
        catch (Exception ex) when (ex is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { }
        var sheet = HancomPage.Sheet(hwp);
        var captionSplit = anchorList is { } al && anchorPara is { } ap ? CaptionParagraphSplit(hwp, al, ap, sheet) : null;
        // Requests of zero are stored as null, and the recorded page height already has the
        // caption reserve taken off.
        var placement = new PicturePlacement(
            widthMm > 0 ? widthMm : null, heightMm > 0 ? heightMm : null, gotW, gotH,
            px?.Width, px?.Height, available, basis, fit, fitted,
            Join(PictureWarning(available, basis, gotW, resWidth), PictureHeightWarning(availableHeight, gotH), captionSplit),
            anchorList, anchorPara, pageHeight, sheet, HancomPage.Display(hwp));
        return (pic, placement);
    }
}
