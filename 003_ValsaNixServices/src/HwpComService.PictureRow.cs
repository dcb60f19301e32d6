/*
 * Lays out a row of pictures in a Hancom Hwp document through COM automation, and moves the caret
 * for layout navigation. PlaceLayoutCaret holds an input lock on the app process, checks that the
 * document is still in front, clears any selection, and then sets the caret. PictureRow checks its
 * input first. It then appends pictures as characters at the paragraph end, gives them one shared
 * height based on their aspect ratios, and shrinks them until the paragraph fits on one line. The
 * caller's caret is restored afterwards, and the document's cell bindings are invalidated.
 */
using Melnotor.Automation.JalveRa;
using ValsaNix.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json;
using System.Runtime.InteropServices;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    public void PlaceLayoutCaret(HwpDocumentInfo doc, int list, int paragraph, int position)
    {
        TraceCom("PlaceLayoutCaret", () =>
        {
            var hwp = FindHwpForDocument(doc.Key) ?? throw new InvalidOperationException("한글 문서가 닫혔습니다.");
            // The lock is disposed when the lambda ends, so it covers the active-document check,
            // Cancel and SetPos.
            using var _ = HancomInputLock.Hold(AppProcessId(hwp), "layout-navigation");
            // The caret moves through the application object h, not doc, so the call refuses to
            // act when another document is in front.
            if ((int)hwp.Documents.Active_XHwpDocument.DocumentID != doc.DocumentId) throw new InvalidOperationException("다른 문서가 앞에 있습니다.");
            var h = hwp.hwp.hwp;
            h.HAction.Run("Cancel"); // 선택·편집 상태에서는 SetPos가 실패하므로 먼저 풀어 둔다
            // SetPos returns false when the list/paragraph/position triple does not exist, and
            // that becomes an exception.
            if (!((bool)h.SetPos(list, paragraph, position))) throw new InvalidOperationException("줄 위치를 찾지 못했습니다.");
        });
    }

    public PictureRowResult PictureRow(HwpDocumentInfo doc, int list, int paragraph, IReadOnlyList<string> addPaths,
        int gapSpaces, double? rowWidthMm, double? heightMm, bool embedded = true)
    {
        // Every path is made absolute and checked before any COM work, so a missing file throws
        // before anything is inserted.
        var paths = addPaths.Select(Path.GetFullPath).ToList();
        foreach (var p in paths) if (!File.Exists(p)) throw new FileNotFoundException("그림 파일이 없습니다: " + p);
        if (gapSpaces < 0 || gapSpaces > OutlineNumberingLevels) throw new ArgumentException("gapSpaces는 0~10입니다.");
        return TraceCom($"PictureRow(doc={doc.DocumentId}, {list}:{paragraph}, +{paths.Count})", () =>
        {
            var hwp = FindHwpForDocument(doc.Key) ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
            var result = OnActiveDocument(hwp, doc.DocumentId, () =>
            {
                // The caret read on the next line is saved so that LeaveCaret can restore it in
                // the finally block.
                object h = hwp.hwp.hwp;
                ((dynamic)h).GetPos(out int bl, out int bp, out int bc);
                (int l, int p, int c)? pos = null;
                try
                {
                    // start is the paragraph's first position; the available width is measured
                    // from there later.
                    ParagraphText(h, list, paragraph, out int start, out _);
                    var existing = ControlsAnchoredAt(h, list, paragraph).Where(IsPicture).ToList();
                    // Fails when there is nothing to lay out: no existing pictures and no new
                    // paths.
                    if (existing.Count + paths.Count == 0) throw new ArgumentException($"문단 {list}:{paragraph}에 그림이 없습니다. paths로 넣을 그림을 주세요.");
                    // Existing pictures that float abort the call, because only pictures treated
                    // as characters sit side by side on a line.
                    foreach (var c in existing) if (!TreatAsChar(c)) throw new InvalidOperationException(
                        $"문단 {list}:{paragraph}의 그림이 「글자처럼 취급」이 아니라(떠 있는 그림) 나란히 놓지 않습니다.");

                    string gap = new(' ', gapSpaces);
                    foreach (var path in paths)
                    {
                        // The end position is re-read on each pass because every insertion
                        // lengthens the paragraph.
                        ParagraphText(h, list, paragraph, out _, out int end);
                        ((dynamic)h).SetPos(list, paragraph, end);
                        // A gap goes before every new picture except the first, unless pictures
                        // already exist. With 0 existing and 2 paths, only the second picture gets
                        // spaces.
                        if (gap.Length > 0 && (existing.Count > 0 || path != paths[0])) OriginalFormComRunner.InsertText(h, gap);
                        dynamic pic = ((dynamic)h).InsertPicture(path, embedded, 0, false, false, 0, 0, 0);
                        if (pic == null) throw new InvalidOperationException("그림을 넣지 못했습니다: " + Path.GetFileName(path));
                        if (!TreatAsChar(pic))
                        {
                            // A failure to set TreatAsChar is swallowed, and the picture stays as
                            // inserted.
                            try { dynamic p = pic.Properties; p.SetItem("TreatAsChar", true); pic.Properties = p; } catch { }
                        }
                    }

                    // 넣은 결과로 줄 수를 읽어 본다. 한 줄에 들어가지 않으면 그림을 줄여 다시 놓는다.
                    var pics = ControlsAnchoredAt(h, list, paragraph).Where(IsPicture).ToList();
                    // The ratio is width divided by height for each picture; an unreadable size or
                    // a zero height throws.
                    var ratios = pics.Select(c =>
                    {
                        var s = PictureSize(c);
                        return s.widthMm is double pw && s.heightMm is double ph && ph > 0 ? pw / ph : throw new InvalidOperationException("그림의 크기를 읽지 못했습니다.");
                    }).ToList();
                    ((dynamic)h).SetPos(list, paragraph, start);
                    var (w45, _) = AvailableWidthAtCaret(h);
                    // 간격에 border가 있다면 그림 폭에서 뺀다(계산값이 경계에서 한 줄 더 놓일 수 있음 — 실측).
                    double gapMm = gapSpaces * SpaceWidthMm * (pics.Count - 1);
                    // With 3 pictures and gapSpaces 2, gapMm is 4 × SpaceWidthMm. The default row
                    // width is the available width minus gapMm minus 1 mm.
                    double rowWidth = rowWidthMm ?? (w45 ?? throw new InvalidOperationException("그 자리의 본문 폭을 읽지 못했습니다. rowWidthMm를 주세요.")) - gapMm - 1; // thin 경계 여유
                    // A shared height makes the widths add up to the row: a 150 mm row with ratios
                    // 1.5 and 1.5 gives h0 = 50 and two 75 mm widths.
                    double h0 = heightMm ?? rowWidth / ratios.Sum();
                    double? availH = AvailableHeightAtCaret(h);
                    // 자동 계산일 때만: 문단이 본문 높이를 넘으면 개체 높이를 낮춘다(사용자 지정은 손대지 않음).
                    if (heightMm == null && availH is double av && h0 > av - 20) h0 = av - 20;
                    int lines = 0;
                    // Allows at most 8 passes, each cutting the height by 4%. If the paragraph
                    // still spans more than one line, lines stays above 1 and the warning reports
                    // it.
                    for (int iter = 0; iter < 8; iter++)
                    {
                        for (int i = 0; i < pics.Count; i++) SetPictureSize(pics[i], ratios[i] * h0, h0);
                        lines = ParagraphFitReader.Measure(h, list, paragraph).LineCount;
                        if (lines <= 1 || heightMm != null) break; // 지정 높이는 실측 그대로 둔다
                        h0 *= 0.96;
                    }

                    // Sizes are read back after resizing; an unreadable size is reported as (0,
                    // 0).
                    var sizes = pics.Select(c => { var s = PictureSize(c); return s.widthMm.HasValue && s.heightMm.HasValue ? (s.widthMm.Value, s.heightMm.Value) : (0d, 0d); }).ToList();

                    // 끼우기·쪽 계산이 가리키는 줄 — GetAnchorPos로 앵커를 잰다.
                    var a = OriginalFormComRunner.Anchor(((dynamic)pics[0]).GetAnchorPos(0));
                    ((dynamic)h).SetPos(a.Item1, a.Item2, a.Item3);

                    // The page is read with the caret at the first picture's anchor, which was
                    // placed just above.
                    var sheet = HancomPage.Sheet(h);
                    string warn = Join(new[] { lines > 1 ? $"그림 {pics.Count}장이 한 줄에 들어가지 않아 {lines}줄로 놓였습니다 — rowWidthMm나 heightMm를 줄이세요." : null, PictureHeightWarning(availH, h0), CaptionParagraphSplit(h, list, paragraph, sheet) });
                    // pos is set only on success, so after an exception LeaveCaret receives null.
                    pos = (list, paragraph, -1);
                    return new PictureRowResult(list, paragraph, sizes, w45, gapMm, lines, sheet, HancomPage.Display(h), warn);
                }
                finally { LeaveCaret(h, pos, (bl, bp, bc)); }
            });
            // Runs after the document work has returned, so the caret has already been restored.
            InvalidateCellBindings(doc.Key);
            return result;
        });
    }
}
