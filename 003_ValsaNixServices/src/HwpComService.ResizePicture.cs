/*
 * Resizes one picture anchored in a given paragraph of an open Hangul document through COM and
 * reports the outcome as a PicturePlacement. ResizePicture finds the picture among the paragraph's
 * anchored controls and reads its current size. It measures the usable width, and for page fit the
 * height, at the paragraph end, then hands these to ResolvePictureSize to get the new size.
 * SetPictureSize and PictureSize convert between millimetres and the document's integer units
 * through HwpPerMm, with Int turning COM property values into integers. The caret moves several
 * times during the work and is restored to its starting position afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Melnotor.Automation;
using Melnotor.Automation.JalveRa;
using ValsaNix.Models;

namespace ValsaNix.Services;

/// <summary>
/// 한컴한글(COM)을 다루는 서비스.
/// </summary>
public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    public PicturePlacement ResizePicture(HwpDocumentInfo doc, int list, int paragraph, int? nth,
        double widthMm, double heightMm, string fit)
        => TraceCom($"ResizePicture(doc={doc.DocumentId}, {list}:{paragraph})", () =>
        {
            ResolvePictureSize(widthMm, heightMm, null, null, null, fit, false, null);
            // At least one positive dimension or a fit of column or page is required. For example,
            // width 0, height 0 and fit null throws before any COM work starts.
            if (widthMm <= 0 && heightMm <= 0
                && fit is not ("column" or "page"))
                throw new ArgumentException(
                    "width_mm·height_mm 중 하나 이상이나 fit(\"column\"·\"page\")을 주세요.");

            var hwp = FindHwpForDocument(doc.Key)
                      ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
            return OnActiveDocument(hwp, doc.DocumentId, () =>
            {
                object com = hwp.hwp.hwp;
                // The caret position is saved before anything moves it, so the finally block can
                // restore it even when a check below throws.
                int startList = 0, startParagraph = 0, startPos = 0;
                ((dynamic)com).GetPos(out startList, out startParagraph, out startPos);
                try
                {
                    // Only the paragraph length is kept; it is the offset used to place the caret
                    // at the paragraph end.
                    ParagraphText(com, list, paragraph, out var length, out _);

                    var pics = ControlsAnchoredAt(com, list, paragraph).Where(IsPicture).ToList();
                    if (pics.Count == 0)
                        throw new ArgumentException(
                            $"문단 {list}:{paragraph}에 그림이 없습니다(insert_image 응답 picture.list·paragraph).");
                    // With several pictures the caller must choose one, while a lone picture is
                    // taken as index 0 when nth is null.
                    if (nth is null && pics.Count > 1)
                        throw new ArgumentException(
                            $"문단 {list}:{paragraph}에 그림이 {pics.Count}개 있습니다. "
                            + "picture(0부터)로 고르세요.");
                    var index = nth ?? 0;
                    if (index < 0 || index >= pics.Count)
                        throw new ArgumentException(
                            $"picture {index}이(가) 없습니다(그 문단의 그림 {pics.Count}개, 0부터).");
                    var pic = pics[index];

                    // Unrounded values are read so the height-to-width ratio is not skewed by
                    // one-decimal rounding; a picture of 80×60 mm gives a ratio of 0.75.
                    var (oldW, oldH) = PictureSize(pic, round: false); // 그림 비율을 잴 지금 크기
                    if (oldW is not { } previousW || oldH is not { } previousH)
                        throw new InvalidOperationException("그림의 지금 크기를 읽지 못했습니다.");

                    // 그림이 붙은 문단 끝에 캐럿을 두고 쓸 수 있는 폭·높이를 잰다.
                    ((dynamic)com).SetPos(list, paragraph, length);
                    var (textAvail, textSource) = AvailableWidthAtCaret(com);
                    double? pageCap = null; // 쓰는 편 높이 세움(쪽 맞춤)
                    // This height is measured for the height warning only and does not limit the
                    // new size.
                    var availH = AvailableHeightAtCaret(com); // 참고로 보고(경계엔 안 씀)
                    if (fit == "page")
                    {
                        // 다는 글이 있으면 그 몫을 쪽 맞춤 높이에서 뺀다.
                        var captionReserved = HasCaption(com, pic, list);
                        ((dynamic)com).SetPos(list, paragraph, length);
                        var hereH = AvailableHeightAtCaret(com);
                        var reserveMm = captionReserved ? CaptionReserveMm : 0.0;
                        // If the height cannot be read, pageCap stays null; otherwise
                        // CaptionReserveMm is subtracted when a caption was found.
                        pageCap = hereH is { } h
                            ? h - reserveMm
                            : (double?)null;
                    }
                    var (wMm, hMm, heightOnly) = ResolvePictureSize(
                        widthMm, heightMm, previousH / previousW,
                        (previousW, previousH), textAvail, fit, false, pageCap);
                    // The picture is written only when both sizes came back and one differs by
                    // more than 0.01 mm, so 100.004 against 100 leaves it untouched.
                    if (wMm is { } newW && hMm is { } newH &&
                        (Math.Abs(newW - previousW) > 0.01 || Math.Abs(newH - previousH) > 0.01))
                        SetPictureSize(pic, newW, newH);

                    // The size is read back rounded to 0.1 mm, so the report shows what the
                    // document holds after unit rounding.
                    var (actualW, actualH) = PictureSize(pic);
                    var warning = Join(PictureWarning(textAvail, textSource, actualW, wMm),
                        PictureHeightWarning(availH, actualH));
                    // The note applies only when fit alone was requested and the resolver did not
                    // report a height-only fit. Its text depends on whether the usable width could
                    // be read.
                    if (fit is ("column" or "page") && !heightOnly && widthMm <= 0
                        && heightMm <= 0)
                        warning = (warning == null ? "" : warning + " ") + (textAvail is null
                            ? "그 자리의 쓸 수 있는 폭을 읽지 못해 맞추지 않았습니다."
                            : "이미 쓸 수 있는 크기 안이라 그대로 두었습니다.");

                    // 그림의 앵커 자리로 옮겨 쪽 정보를 읽고, 다는 글 문단을 나눈다.
                    object anchorPos = ((dynamic)pic).GetAnchorPos(0);
                    // Section and page are read at the picture's anchor, not at the paragraph end
                    // where the caret was left for measuring.
                    var (anchorList, anchorParagraph, anchorOffset) = OriginalFormComRunner.Anchor(anchorPos);
                    ((dynamic)com).SetPos(anchorList, anchorParagraph, anchorOffset);
                    var sectionForReport = HancomPage.Sheet(com);
                    var pageForReport = HancomPage.Display(com);
                    warning = Join(warning, CaptionParagraphSplit(
                        com, list, paragraph, sectionForReport));
                    // Non-positive requests are reported as null, meaning that dimension was not
                    // asked for.
                    double? requestedW = widthMm > 0
                        ? widthMm
                        : null;
                    double? requestedH = heightMm > 0
                        ? heightMm
                        : null;
                    return new PicturePlacement(
                        requestedW,
                        requestedH,
                        actualW,
                        actualH,
                        null,
                        null,
                        textAvail,
                        textSource,
                        fit,
                        heightOnly,
                        warning,
                        list,
                        paragraph,
                        pageCap,
                        sectionForReport,
                        pageForReport)
                    {
                        PictureIndex = index,
                        PreviousWidthMm = previousW,
                        PreviousHeightMm = previousH,
                        Fingerprint = BlockFingerprint(com, list, paragraph, paragraph),
                    };
                }
                finally
                {
                    // The caret saved at the start is restored whether the resize succeeded or
                    // threw.
                    LeaveCaret(com, null, (startList, startParagraph, startPos));
                }
            });
        });

    /// <summary>
    /// 이 그림에 다는 글(캡션)이 붙어 있나 — 캡션 목록을 읽지 못하면 캡션 없음.
    /// </summary>
    private static bool HasCaption(object hwp, object ctrl, int list)
    {
        // Only the success of CaptionListOf matters and its result is ignored. Any of the three
        // listed exception kinds means no caption, while other exceptions propagate.
        try
        {
            CaptionListOf(hwp, ctrl, list);
            return true;
        }
        catch (Exception e) when (e is InvalidOperationException
                                       or COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            return false;
        }
    }

    private static void SetPictureSize(dynamic picture, double widthMm, double heightMm)
    {
        try
        {
            dynamic properties = picture.Properties;
            // Millimetres are scaled by HwpPerMm and rounded to whole units, because the
            // properties take integers.
            properties.SetItem("Width", (int)Math.Round(widthMm * HwpPerMm));
            properties.SetItem("Height", (int)Math.Round(heightMm * HwpPerMm));
            // The modified property set is assigned back to the picture so the new values take
            // effect.
            picture.Properties = properties;
        }
        catch (Exception e) when (e is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            // Failures are logged and swallowed, so ResizePicture goes on and reads back whatever
            // size the picture ended up with.
            ComLog.Warn($"그림 크기를 정확히 맞추지 못했습니다(mm 정수로 들어감) — {e.Message}");
        }
    }
    private static (double? widthMm, double? heightMm) PictureSize(dynamic picture, bool round = true)
    {
        // Non-positive unit values become null, which ResizePicture treats as an unreadable size.
        double? Mm(int hu) => hu > 0
            ? round ? Math.Round(hu / HwpPerMm, 1) : hu / HwpPerMm
            : null;
        try
        {
            dynamic properties = picture.Properties;
            int width = Int(properties.Item("Width"));
            int height = Int(properties.Item("Height"));
            return (Mm(width), Mm(height));
        }
        catch (Exception e) when (e is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            return (null, null);
        }
    }
    /// <summary>
    /// Null or non-integer text gives 0; for example "12.5" fails to parse and yields 0, which
    /// PictureSize then reports as null.
    /// </summary>
    private static int Int(object? value) => value is null ? 0 : int.TryParse(
        Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture), out var result) ? result : 0;
}
