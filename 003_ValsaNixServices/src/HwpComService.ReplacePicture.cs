using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Melnotor.Automation.JalveRa;
using ValsaNix.Models;
using Microsoft.CSharp.RuntimeBinder;
namespace ValsaNix.Services
{
    /// <summary>
    /// 그림 바꾸기(<c>ReplacePicture</c>).
    ///
    /// 문단의 그림 하나를 골라 지우고(<c>Delete</c>) 그 자리에 이미지 파일을 넣는다(<c>InsertPicture</c>).
    /// 캡션이 달린 그림은 지우면 캡션까지 지워지므로 먼저 거른다. 지우기 전에 캐럿을 옛 그림 자리에 두고
    /// 그 그림이 골라졌는지 확인하며, 고르지 못하면 문서를 건드리지 않고 실패한다.
    /// 옛 그림의 배치 항목(<c>Properties</c>)은 넣은 뒤 새 그림으로 옮기며, 못 옮기면 로그에 경고만 남긴다.
    /// 새 그림이 다른 문단에 들어가면 경고로 알린다.
    /// </summary>
    public partial class HwpComService : IHwpComService, IHwpDocumentWindows
    {
        // ----- 개수·크기(그림) -----

        /// <summary>문단의 그림 하나를 지우고 이미지 파일로 그 자리에 다시 넣는다.</summary>
        public PicturePlacement ReplacePicture(HwpDocumentInfo doc, int list, int paragraph,
            int? nth, string imagePath, string size, bool embedded = true)
        {
            size ??= "width";
            if (size is not ("width" or "both" or "none"))
                throw new ArgumentException("size는 width·both·none 중 하나입니다.");
            // 현재 디렉터리가 바뀌어도 흔들리지 않도록 절대경로로 넘긴다.
            var absPath = Path.GetFullPath(imagePath);
            if (!File.Exists(absPath)) throw new FileNotFoundException("이미지 파일을 찾을 수 없습니다: " + absPath);
            return TraceCom($"ReplacePicture(doc={doc.DocumentId}, {list}:{paragraph})", () =>
            {
                var hwp = FindHwpForDocument(doc.Key) ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
                var placement = OnActiveDocument(hwp, doc.DocumentId, () =>
                {
                    object h = hwp.hwp.hwp;
                    ParagraphText(h, list, paragraph, out _, out _);
                    // nth 가 없으면 그림이 하나여야 한다 — 여럿이면 어느 것을 고칠지 고르게 한다.
                    var pics = ControlsAnchoredAt(h, list, paragraph).Where(IsPicture).ToList();
                    if (pics.Count == 0) throw new ArgumentException($"문단 {list}:{paragraph}에 그림이 없습니다(get_pictures).");
                    if (nth == null && pics.Count > 1)
                        throw new ArgumentException($"문단 {list}:{paragraph}에 그림이 {pics.Count}개 있습니다. picture(0부터)로 고르세요.");
                    // A null nth is only allowed when the paragraph has exactly one picture, so
                    // index 0 is the only choice.
                    var i = nth ?? 0;
                    if (i < 0 || i >= pics.Count)
                        throw new ArgumentException($"picture {i}이(가) 없습니다(그 문단의 그림 {pics.Count}개, 0부터).");
                    object oldCtrl = pics[i];
                    var (oldList, oldPara, oldPos) = OriginalFormComRunner.Anchor((object)((dynamic)oldCtrl).GetAnchorPos(0));
                    // Deleting a captioned picture would also delete its caption, so these are
                    // refused before the document is touched.
                    if (HasCaption(h, oldCtrl, list)) throw new InvalidOperationException(
                        "캡션이 달린 그림은 아직 바꾸지 못합니다(지우면 캡션도 지워짐). 캡션을 get_captions로 적어 두고 delete_paragraph pictures:true 뒤 insert_image caption으로 다시 넣으세요.");
                    var (width, height) = PictureSize(oldCtrl, false); // 새 그림을 넣기 전 옛 크기(mm)
                    // 옛 그림의 배치 항목 — 새 그림에 옮길 수 있는 것은 다 남겨 둔다.
                    var keep = new Dictionary<string, object>();
                    dynamic oldProps = ((dynamic)oldCtrl).Properties;
                    foreach (var item in KeptPictureItems)
                    {
                        // Items the old picture lacks, or that come back null, are skipped, so
                        // only values that were actually read get copied across.
                        try { object v = oldProps.Item(item); if (v != null) keep[item] = v; }
                        catch (Exception ex) when (ex is COMException or RuntimeBinderException) { /* 그 항목은 없음 */ }
                    }
                    // 캐럿을 옛 그림 자리에 두고 그 자리의 개체를 고른다 — 고른 것이 옛 그림이 아니면 지우지 않는다.
                    ((dynamic)h).SetPos(oldList, oldPara, oldPos);
                    ((dynamic)h).FindCtrl();
                    object selected = ((dynamic)h).CurSelectedCtrl;
                    // Two checks guard the delete: something must be selected, and its anchor must
                    // match the old picture's anchor exactly. FindCtrl can pick up a different
                    // object at the caret, and deleting that would remove content the caller never
                    // chose.
                    if (selected == null || OriginalFormComRunner.Anchor((object)((dynamic)selected).GetAnchorPos(0)) != (oldList, oldPara, oldPos))
                        throw new InvalidOperationException("바꿀 그림을 고르지 못했습니다. 문서는 그대로입니다.");
                    if (!((bool)((dynamic)h).HAction.Run("Delete"))) throw new InvalidOperationException("옛 그림을 지우지 못했습니다. 문서는 그대로입니다.");
                    ((dynamic)h).SetPos(oldList, oldPara, oldPos);
                    var pixels = PicturePixels(absPath);
                    // 넣을 크기(mm) — both 는 옛 크기 그대로, width 는 옛 폭에 이미지 비율을 맞춘 높이.
                    double? targetWidth = null, targetHeight = null;
                    // When the old size can't be measured, or size is "none", both targets stay
                    // null and the picture goes in at its natural size.
                    if (size == "both" && width is double bothWidth && height is double bothHeight)
                    {
                        targetWidth = bothWidth;
                        targetHeight = bothHeight;
                    }
                    else if (size == "width" && width is double keptWidth)
                    {
                        targetWidth = keptWidth;
                        // The height follows the image's pixel ratio at the kept width. For
                        // example, a 40 mm width with an 800×600 px image gives 40 × 600 / 800 =
                        // 30 mm. If the pixel size can't be read, the old height is used instead.
                        targetHeight = pixels is { } px ? keptWidth * px.Item2 / px.Item1 : height;
                    }
                    // 크기를 정했으면 직접 지정으로, 아니면 그림 본래 크기로 넣는다.
                    object? inserted = targetWidth is double tw && targetHeight is double th
                        ? ((dynamic)h).InsertPicture(absPath, embedded, 1, false, false, 0,
                            Math.Max(1, (int)Math.Round(tw)), Math.Max(1, (int)Math.Round(th)))
                        : ((dynamic)h).InsertPicture(absPath, embedded, 0, false, false, 0, 0, 0);
                    // Unlike the earlier failures, this one comes after the old picture has
                    // already been deleted. The document is left without either picture, so the
                    // message points to undo rather than claiming nothing changed.
                    if (inserted == null) throw new InvalidOperationException(
                        "옛 그림을 지웠는데 새 그림을 넣지 못했습니다. 한글에서 Ctrl+Z로 되돌리세요.");
                    // 옛 배치를 새 그림에 옮긴다 — 못 옮겨도 그림은 이미 들어갔으니 경고로만 남긴다.
                    try
                    {
                        dynamic insertedProps = ((dynamic)inserted).Properties;
                        foreach (var (key, value) in keep)
                        {
                            // Each item is set on its own, so one rejected item doesn't stop the
                            // rest. The whole set only takes effect when Properties is assigned
                            // back below.
                            try { insertedProps.SetItem(key, value); }
                            catch (COMException) { /* 그 항목은 못 옮김 */ }
                        }
                        ((dynamic)inserted).Properties = insertedProps;
                    }
                    catch (Exception ex) when (ex is COMException or RuntimeBinderException)
                    { ComLog.Warn("바꾼 그림에 옛 배치(글자처럼 취급·배치)를 옮기지 못했습니다 — " + ex.Message); }
                    // The size is set again after the layout items are copied, because those items
                    // may have changed it.
                    if (targetWidth is double setWidth && targetHeight is double setHeight)
                        SetPictureSize(inserted, setWidth, setHeight);
                    var (got, gotHeight) = PictureSize(inserted, true); // 넣은 뒤 잰 새 그림의 크기
                    // 넣은 자리와 남는 폭 경고.
                    var (listOf2, paraOf2, _) = OriginalFormComRunner.Anchor((object)((dynamic)inserted).GetAnchorPos(0));
                    var (available, availableWarning) = AvailableWidthAtCaret(h);
                    var warning = PictureWarning(available, availableWarning, got, targetWidth);
                    // Insertion can land the new picture in a different paragraph from the old
                    // one. This is reported as a warning, not an error, because the replacement
                    // has already happened.
                    if (listOf2 != list || paraOf2 != paragraph)
                        warning = (warning == null ? "" : warning + " ") + $"새 그림이 문단 {listOf2}:{paraOf2}에 들어갔습니다(옛 그림은 {list}:{paragraph}).";
                    return new PicturePlacement(
                        RequestedWidthMm: null, RequestedHeightMm: null, WidthMm: got, HeightMm: gotHeight,
                        PixelWidth: pixels?.Item1, PixelHeight: pixels?.Item2,
                        AvailableWidthMm: available, AvailableBasis: availableWarning,
                        Fit: size, Fitted: false, Warning: warning,
                        List: listOf2, Paragraph: paraOf2,
                        Page: HancomPage.Sheet(h), DisplayPage: HancomPage.Display(h));
                });
                // The document has been edited at this point, so cell bindings for it are
                // invalidated before returning.
                InvalidateCellBindings(doc.Key);
                return placement;
            });
        }
    }
}
