/*
 * Lists the picture controls of an open Hancom document with their anchor, size, pages, nearby
 * paragraph text and a source picture name. GetPictures first reads a snapshot of source names
 * from the document package. It then walks the control chain on the active document to collect
 * picture anchors, and moves the caret to each anchor to read page and indicator text. For
 * pictures in table cells it resolves the original table and cell through the cached cell binding,
 * rebinding at most once per call. When the snapshot has no name, the name is parsed from the
 * picture's shape comment.
 */
using System.Text.RegularExpressions;
using ValsaNix.Models;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    // 문서의 그림 개체 목록 — 위치·크기·쪽·주변 문단과 원본 그림 이름을 함께 돌려준다
    public (List<PictureListing> Items, bool Capped) GetPictures(HwpDocumentInfo doc) =>
        TraceCom($"GetPictures(doc={doc.DocumentId})", () =>
        {
            var hwp = FindHwpForDocument(doc.Key)
                ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
            // The snapshot is read before the document is activated. Item1 is looked up by
            // (paragraph, occurrence) for body pictures, and Item2 by (table, cell, paragraph,
            // occurrence) for pictures in cells.
            var sources = ReadHwpxSnapshot(hwp, doc.DocumentId, "jalvera_pictures",
                PictureSourceNames.Read);
            return OnActiveDocument(hwp, doc.DocumentId, () =>
            {
                object com = hwp.hwp.hwp;
                ((dynamic)com).GetPos(out int savedList, out int savedPara, out int savedPos);
                // The binding stays null when none is cached for this document key; the cell
                // lookup below then starts with a rebind.
                _cellBindings.TryGetValue(doc.Key, out var binding);
                // 캐시된 바인딩이 없거나 맞지 않으면 이 호출에서 한 번만 다시 바인딩한다
                var triedRebind = false;
                var items = new List<PictureListing>();
                var capped = false;
                // 그림 객체의 앵커 컨트롤을 문서 순서대로 수집한다
                var candidates = new List<(object Ctrl, (int List, int Para, int Pos) Anchor)>();
                try
                {
                    dynamic c = ((dynamic)com).HeadCtrl;
                    while (c != null)
                    {
                        object current = c;
                        if (IsPicture(current))
                        {
                            // A picture whose anchor cannot be read is dropped silently, so it is
                            // neither listed nor counted in the per-paragraph occurrence indices.
                            try { candidates.Add((current, OriginalFormComRunner.Anchor((object)c.GetAnchorPos(0)))); }
                            catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException
                                or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or InvalidCastException) { }
                        }
                        c = c.Next;
                    }
                    var paraOccurrence = new Dictionary<(int List, int Para), int>();
                    foreach (var (ctrl, anchor) in candidates)
                    {
                        // At most 300 items are returned; Capped becomes true only when a 301st
                        // candidate is reached.
                        if (items.Count >= 300)
                        {
                            capped = true;
                            break;
                        }
                        // The occurrence index counts pictures per (list, paragraph) in
                        // control-chain order. Three pictures anchored in list 0, paragraph 4 get
                        // 0, 1 and 2.
                        paraOccurrence[(anchor.List, anchor.Para)] =
                            paraOccurrence.TryGetValue((anchor.List, anchor.Para), out var o) ? o + 1 : 0;
                        var (width, height) = PictureSize(ctrl, true);
                        string? userDesc = null;
                        try { userDesc = (string)((dynamic)ctrl).UserDesc; } catch (Exception ex) when (ex is
                            System.Runtime.InteropServices.COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { }
                        string paraText = "", info = "";
                        int? page = null, printedPage = null;
                        string? previousText = null, nextText = null;
                        // Any COM, binder or argument failure in this block keeps the defaults
                        // reached so far (empty text, null pages or neighbours). The picture is
                        // still listed.
                        try
                        {
                            paraText = ParagraphText(com, anchor.List, anchor.Para, out _, out _);
                            ((dynamic)com).SetPos(anchor.List, anchor.Para, anchor.Pos);
                            // page comes from HancomPage.Sheet at the anchor, while printedPage is
                            // the page number reported by KeyIndicator, so the two may differ.
                            page = HancomPage.Sheet(com);
                            ((dynamic)com).KeyIndicator(out int _, out int _, out int shownPage, out int _, out int _,
                                out int _, out short _, out string clipText);
                            printedPage = shownPage;
                            info = clipText ?? "";
                            if (anchor.Para > 0)
                            {
                                previousText = Clip(ParagraphText(com, anchor.List, anchor.Para - 1, out _, out _));
                            }
                            try
                            {
                                // Reading past the last paragraph throws ArgumentException, which
                                // is caught here so that the values already read are kept.
                                nextText = Clip(ParagraphText(com, anchor.List, anchor.Para + 1, out _, out _));
                            }
                            catch (ArgumentException) { }
                        }
                        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException
                            or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or ArgumentException) { }
                        // 컨트롤 이름이 "(…)" 꼴이면 셀 안의 그림 — 바인딩된 표·셀 좌표로 원본 그림 이름을 찾는다
                        var caption = info.IndexOf(')');
                        // Only pictures outside the body list (List != 0) are checked. If the
                        // indicator text starts with '(' and has a ')' after index 1, the text
                        // before the first ')' is taken. For "(A1): …" the result is "A1".
                        var caret = anchor.List != 0 && info.Length > 2 && info[0] == '(' && caption > 1
                            ? info.Substring(1, caption - 1) : null;
                        int? origTable = null, origCell = null;
                        if (caret != null)
                        {
                            // Pass 0 tries the binding already in hand. Pass 1, or pass 0 without
                            // a binding, rebuilds it unless a rebind already ran during this call.
                            // triedRebind is shared by all pictures, so a failed or unmatched
                            // rebind is not repeated for later pictures.
                            for (var pass = 0; pass < 2 && origTable == null; pass++)
                            {
                                if (pass == 1 || binding == null)
                                {
                                    if (triedRebind)
                                        break;
                                    try
                                    {
                                        using var redrawSuspend = HancomRedraw.Suspend(doc.FileName);
                                        binding = BindCells(hwp, doc.Key, null, null);
                                    }
                                    catch (Exception ex) when (ex is
                                        System.Runtime.InteropServices.COMException or InvalidOperationException
                                        or InvalidDataException or IOException)
                                    {
                                        binding = null;
                                    }
                                    triedRebind = true;
                                    if (binding == null)
                                        break;
                                }
                                // Only the first bound position in the picture's list is examined.
                                // Each exit below leaves origTable null, and the next pass may
                                // then rebind.
                                foreach (var (key, pos) in binding.Positions)
                                {
                                    if (pos.List != anchor.List)
                                        continue;
                                    // 원본 표의 같은 행·열 셀 앵커가 현재 문서의 셀 앵커와 같은지 확인한다
                                    var target = binding.Snapshot.Targets.FirstOrDefault(t => t.TableIndex == key.Item1 && t.CellIndex == key.Item2);
                                    if (target == null)
                                        break;
                                    var currentAnchor = CellAnchor(com, anchor.List, target.Row, target.Col);
                                    if (currentAnchor == null)
                                        break;
                                    // The table's anchor cell must equal the anchor recorded at
                                    // bind time. If the table has moved or changed since binding,
                                    // no original table or cell is reported.
                                    if (!binding.Anchors.TryGetValue(key.Item1, out var origAnchor)
                                        || origAnchor != currentAnchor.Value)
                                        break;
                                    origTable = key.Item1;
                                    origCell = key.Item2;
                                    break;
                                }
                            }
                        }
                        // Body pictures are matched by paragraph and occurrence alone. Cell
                        // pictures need a resolved original table and cell; otherwise there is no
                        // snapshot name, and the name falls back to the shape comment.
                        var embedded = anchor.List == 0
                            ? sources.Item1.GetValueOrDefault((anchor.Para, paraOccurrence[(anchor.List, anchor.Para)]))
                            : origTable != null && origCell != null
                                ? sources.Item2.GetValueOrDefault((origTable.Value, origCell.Value, anchor.Para, paraOccurrence[(anchor.List, anchor.Para)]))
                                : null;
                        items.Add(new PictureListing(
                            anchor.List, anchor.Para, paraOccurrence[(anchor.List, anchor.Para)],
                            width, height, page, printedPage, caret, origTable, origCell,
                            userDesc, Clip(paraText), previousText, nextText,
                            embedded ?? PictureSourceName(ctrl)));
                    }
                }
                finally
                {
                    // Passing null leaves the caret at the saved list, paragraph and position.
                    LeaveCaret(com, null, (savedList, savedPara, savedPos));
                }
                return (items, capped);
            });
        });

    // 한컴 그림 객체에 써 둔 원본 파일명 — 개체 설명(「원본 그림의 이름 : 파일」)
    internal static string? PictureSourceName(object ctrl)
    {
        string? comment = null;
        try
        {
            // A ShapeComment value that is not a string becomes null through 'as'. COM or binder
            // failures also leave it null.
            comment = ((dynamic)ctrl).Properties.Item("ShapeComment") as string;
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException
            or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or InvalidCastException) { }
        return SourceNameFromComment(comment);
    }

    internal static string? SourceNameFromComment(string? comment)
    {
        if (comment == null)
            return null;
        // The name runs to the end of the first matching line and is trimmed. For "원본 그림의 이름 :
        // photo.png\r\n…" this returns "photo.png"; without the label it returns null.
        var m = Regex.Match(comment, @"원본 그림의 이름\s*:\s*([^\r\n]+)");
        return m.Success ? m.Groups[1].Value.Trim() : null;
    }
}
