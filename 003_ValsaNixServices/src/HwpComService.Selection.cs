using System.Runtime.InteropServices;
using Melnotor.Automation.JalveRa;
using ValsaNix.Models;

namespace ValsaNix.Services;

public partial class HwpComService
{
    /// <summary>
    /// True when the control is treated as a character (sits on the text line); an unreadable
    /// property counts as false.
    /// </summary>
    private static bool TreatAsChar(dynamic ctrl)
    {
        try { return Convert.ToBoolean(ctrl.Properties.Item("TreatAsChar")); }
        catch (Exception e) when (e is COMException or InvalidCastException
            or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { return false; }
    }

    /// <summary>
    /// Pixel size of an image file, read from its header by the imaging decoder; null for a
    /// format it cannot decode (WMF, EMF...) or an unreadable file.
    /// </summary>
    private static (int Width, int Height)? PicturePixels(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            var decoder = System.Windows.Media.Imaging.BitmapDecoder.Create(stream,
                System.Windows.Media.Imaging.BitmapCreateOptions.DelayCreation,
                System.Windows.Media.Imaging.BitmapCacheOption.None);
            var frame = decoder.Frames[0];
            return frame.PixelWidth > 0 && frame.PixelHeight > 0 ? (frame.PixelWidth, frame.PixelHeight) : null;
        }
        catch (Exception e) when (e is NotSupportedException or FileFormatException or IOException
            or COMException or ArgumentException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Style names compare without spaces and case, so 「본문 1」 finds 「본문1」.</summary>
    private static string Norm(string name) => StripWhitespace(name).ToLowerInvariant();

    /// <summary>The outside top and bottom margins of the table the caret is in (TablePropertyDialog).</summary>
    private static (int Top, int Bottom) SampleMargins(JalveRa hwp)
    {
        dynamic action = hwp.hwp.hwp.CreateAction("TablePropertyDialog");
        dynamic set = action.CreateSet();
        action.GetDefault(set);
        return (Convert.ToInt32(set.Item("OutsideMarginTop")), Convert.ToInt32(set.Item("OutsideMarginBottom")));
    }

    /// <summary>
    /// Every paragraph of a scope, in the order ParagraphShapes walks it: the paragraphs of each
    /// scoped cell with that cell (a container cell has none of its own and comes once, at
    /// paragraph 0), then the listed paragraphs and the body paragraphs in the scope's style.
    /// </summary>
    private List<(int list, int p, OriginalFormTarget? cell)> AllParagraphs(JalveRa hwp, HwpDocumentInfo doc, ParagraphShapeScope scope)
    {
        dynamic h = hwp.hwp.hwp;
        var result = new List<(int list, int p, OriginalFormTarget? cell)>();
        foreach (var (target, list) in ScopeCells(hwp, doc, scope))
        {
            if (target.Kind == "container") { result.Add((list, 0, target)); continue; }
            for (var paragraph = 0; paragraph < 500 && result.Count < MaxShapeParagraphs; paragraph++)
            {
                if (!(bool)h.SetPos(list, paragraph, 0)) break;
                h.GetPos(out int atList, out int atParagraph, out int _);
                // Landing elsewhere means the cell has no paragraph at this index.
                if (atList != list || atParagraph != paragraph) break;
                result.Add((list, paragraph, target));
            }
        }
        var paragraphs = scope.Paragraphs.ToList();
        if (scope.StyleId is int wanted)
            foreach (var paragraph in BodyParagraphsInStyle((object)h, wanted))
                if (!paragraphs.Contains((0, paragraph))) paragraphs.Add((0, paragraph));
        result.AddRange(paragraphs.Select(x => (x.List, x.Paragraph, (OriginalFormTarget?)null)));
        if (result.Count > MaxShapeParagraphs)
            throw new ArgumentException($"한 번에 {MaxShapeParagraphs}문단까지입니다. 범위를 나눠 부르세요.");
        return result;
    }

    /// <summary>Runs <paramref name="run"/> with the instance that holds the document.</summary>
    private static T WithHwpForDocument<T>(HwpDocumentInfo doc, Func<JalveRa, T> run)
        => run(FindHwpForDocument(doc.Key) ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다."));

    /// <summary>TraceCom under the method's name and the document.</summary>
    private static T TraceMethod<T>(string method, HwpDocumentInfo doc, Func<T> run)
        => TraceCom($"{method}(doc={doc.DocumentId})", run);

    /// <summary>
    /// What an edit of widths or heights must leave as it was in a cell: its place, its spans and
    /// the text of its paragraphs.
    /// </summary>
    private static string CellFingerprint(HwpxLayoutModel model, int tableIndex, int cellIndex)
    {
        var cell = model.Tables[tableIndex].Cells.First(c => c.Index == cellIndex);
        var texts = model.Paragraphs.Where(p => p.TableIndex == tableIndex && p.CellIndex == cellIndex).Select(p => p.Text);
        return $"{cell.Row},{cell.Col},{cell.RowSpan}x{cell.ColSpan}:{string.Join("\n", texts)}";
    }

    /// <summary>
    /// Selects again the cell block the user had: from the caret cell's table, the first and last
    /// of the recorded cells are found in the binding and the block is extended between them.
    /// True when the block read back names the same cells; what went wrong goes into notes.
    /// </summary>
    private static bool RestoreCellBlock(dynamic h, SelectionPoint caret, List<(int Row, int Col)> cells, CellBinding binding, List<string> notes)
    {
        var caretCell = binding.Positions.Where(p => p.Value.List == caret.List).Select(p => (KeyValuePair<(int Table, int Cell), OriginalFormComRunner.Position>?)p).FirstOrDefault();
        if (caretCell is not { } at)
        {
            notes.Add("칸 블록의 표를 찾지 못해 블록을 다시 잡지 못했습니다.");
            return false;
        }
        int table = at.Key.Table;
        var snapshotTable = binding.Snapshot.Tables.FirstOrDefault(t => t.Index == table);
        int ListOf(int row, int col)
        {
            var cell = snapshotTable?.Cells.FirstOrDefault(c => row >= c.Row && row < c.Row + c.RowSpan && col >= c.Col && col < c.Col + c.ColSpan);
            return cell != null && binding.Positions.TryGetValue((table, cell.Index), out var p) ? p.List : -1;
        }
        int first = ListOf(cells.Min(c => c.Row), cells.Min(c => c.Col));
        int last = ListOf(cells.Max(c => c.Row), cells.Max(c => c.Col));
        if (first < 0 || last < 0)
        {
            notes.Add($"표 {table}에서 칸 블록의 끝 칸을 찾지 못해 블록을 다시 잡지 못했습니다.");
            return false;
        }
        try
        {
            h.HAction.Run("Cancel");
            h.SetPos(first, 0, 0);
            h.HAction.Run("TableCellBlock");
            h.HAction.Run("TableCellBlockExtend");
            h.SetPos(last, 0, 0);
            List<(int Row, int Col)>? now = CellBlockAddresses(h);
            if (now != null && now.OrderBy(c => c).SequenceEqual(cells.OrderBy(c => c))) return true;
            notes.Add("칸 블록을 다시 잡았지만 고른 칸이 처음과 다릅니다.");
            return false;
        }
        catch (Exception ex) when (ex is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or InvalidCastException)
        {
            notes.Add("칸 블록을 다시 잡지 못했습니다: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// What the user has in the document now: the caret, a text block, a cell block, a picture, a
    /// table or another object. Nothing is changed; when the table of the caret or the selection
    /// is not known yet, the cells are bound (the caret moves) and the selection is put back.
    /// </summary>
    private SelectionReport ReadSelection(HwpDocumentInfo doc)
    {
        var hwp = FindHwpForDocument(doc.Key) ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
        using var _ = HancomInputLock.Hold(AppProcessId(hwp), "selection");
        int active = (int)hwp.Documents.Active_XHwpDocument.DocumentID;
        if (active != doc.DocumentId)
            throw new InvalidOperationException("한글 앞에 이 세션의 문서가 아닌 다른 문서가 있습니다. 그 문서에서 고른 것은 읽지 않습니다. 사용자에게 이 문서 창을 앞에 두라고 부탁하세요.");
        dynamic h = hwp.hwp.hwp;
        UserSelection sel = CaptureSelection(h);
        var notes = new List<string>();
        object? ctrl = sel.Ctrl;
        string? ctrlId = ctrl is null ? null : CtrlId(ctrl);
        string kind = ctrl is not null
            ? ctrlId == "tbl" ? "table" : IsPicture(ctrl) ? "picture" : "object"
            : sel.BlockCells is not null ? "cells"
            : sel.Start is not null && sel.End is not null ? "text" : "caret";

        string container = "body";
        if (sel.Caret.List != 0)
        {
            try
            {
                dynamic parent = h.ParentCtrl;
                string? parentId = parent == null ? null : (string)parent.CtrlID;
                container = parentId == "tbl" ? "cell" : parentId == "gso" ? "textbox" : "other";
            }
            catch (Exception ex) when (ex is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or InvalidCastException)
            {
                container = "other";
            }
        }

        // The table is looked up only where a table is in play; binding moves the caret, so the
        // user's selection is put back afterwards.
        CellBinding? binding = null;
        bool? restored = null;
        if (container == "cell" || kind is "cells" or "table")
        {
            binding = TrustedBinding(doc, h, kind == "table" ? null : (int?)sel.Caret.List, kind == "table" ? sel.CtrlAnchor : null);
            if (binding is null)
            {
                using (HancomRedraw.Suspend(doc.FileName))
                    binding = BindCells(hwp, doc.Key, null, null);
                restored = PutBackSelection(h, sel, binding);
            }
        }

        SelectionCell? CellOf(int table, int cellIndex, int? list)
        {
            var cell = binding?.Snapshot.Tables.FirstOrDefault(t => t.Index == table)?.Cells.FirstOrDefault(c => c.Index == cellIndex);
            return cell is null ? null : new SelectionCell(table, cellIndex, Address(cell.Row, cell.Col), cell.Row, cell.Col, cell.RowSpan, cell.ColSpan, list);
        }

        SelectionCell? caretCell = null;
        if (container == "cell" && binding is not null)
        {
            foreach (var (key, position) in binding.Positions)
                if (position.List == sel.Caret.List) { caretCell = CellOf(key.Table, key.Cell, position.List); break; }
            if (caretCell is null) notes.Add("커서가 있는 칸을 표 목록에서 찾지 못했습니다(표 안의 표일 수 있음).");
        }

        int? tableIndex = null;
        List<SelectionCell>? cells = null;
        if (kind == "table" && binding is not null && sel.CtrlAnchor is { } anchor)
        {
            foreach (var (table, tableAnchor) in binding.Anchors)
                if (tableAnchor == anchor) { tableIndex = table; break; }
            if (tableIndex is null) notes.Add("고른 표를 표 목록에서 찾지 못했습니다.");
        }
        if (kind == "cells" && binding is not null)
        {
            tableIndex = caretCell?.TableIndex;
            var snapshotTable = tableIndex is { } t ? binding.Snapshot.Tables.FirstOrDefault(x => x.Index == t) : null;
            if (snapshotTable is null) notes.Add("고른 칸들의 표를 찾지 못했습니다.");
            else
            {
                cells = new List<SelectionCell>();
                foreach (var (row, col) in sel.BlockCells!)
                {
                    var cell = snapshotTable.Cells.FirstOrDefault(c => c.Row == row && c.Col == col);
                    // An address inside a merged cell names no cell of its own.
                    if (cell is null) continue;
                    int? list = binding.Positions.TryGetValue((snapshotTable.Index, cell.Index), out var p) ? p.List : null;
                    if (list is null) notes.Add($"칸 {Address(row, col)}의 위치를 찾지 못했습니다.");
                    cells.Add(CellOf(snapshotTable.Index, cell.Index, list)!);
                }
            }
        }

        SelectionPicture? picture = null;
        if (kind == "picture" && sel.CtrlAnchor is { } at)
        {
            var pictures = ControlsAnchoredAt((object)h, at.Item1, at.Item2).Where(IsPicture).ToList();
            int nth = pictures.FindIndex(c => OriginalFormComRunner.Anchor((object)((dynamic)c).GetAnchorPos(0)) == at);
            var (widthMm, heightMm) = PictureSize(ctrl!);
            picture = new SelectionPicture(at.Item1, at.Item2, Math.Max(0, nth), widthMm, heightMm);
            if (nth < 0) notes.Add("고른 그림이 그 문단의 몇 번째 그림인지 찾지 못했습니다.");
        }

        string? text = null;
        int? textLength = null;
        bool? clipped = null;
        if (kind == "text")
        {
            string whole = OriginalFormComRunner.BlockText((object)h) ?? "";
            textLength = whole.Length;
            clipped = whole.Length > SelectionTextLimit ? true : null;
            text = whole.Length > SelectionTextLimit ? whole[..SelectionTextLimit] : whole;
        }

        string? description = null;
        if (ctrl is not null)
        {
            try { description = ObjectName(ctrl); }
            catch (Exception ex) when (ex is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or InvalidCastException) { }
        }
        if (restored == false) notes.Add("표를 찾느라 옮긴 커서에서 사용자의 선택을 다시 잡지 못했습니다.");

        return new SelectionReport
        {
            DocumentId = doc.DocumentId,
            FileName = doc.FileName,
            Kind = kind,
            Caret = sel.Caret,
            Page = HancomPage.Sheet(h),
            DisplayPage = HancomPage.Display(h),
            Container = container,
            CaretCell = caretCell,
            Start = kind == "text" ? sel.Start : null,
            End = kind == "text" ? sel.End : null,
            Text = text,
            TextLength = textLength,
            TextClipped = clipped,
            TableIndex = tableIndex ?? (kind is "cells" ? caretCell?.TableIndex : null),
            Cells = cells,
            Picture = picture,
            ObjectId = ctrlId,
            ObjectDescription = description,
            SelectionMode = sel.Mode,
            SelectionRestored = restored,
            Notes = notes,
        };
    }

    /// <summary>A short, one-line text of a candidate paragraph; empty when it cannot be read.</summary>
    private static string ParagraphCandidateText(object h, int list, int paragraph)
    {
        try { return Clip(OneLine(ParagraphText(h, list, paragraph, out _, out _))); }
        catch (ArgumentException) { return ""; }
    }

    /// <summary>Selects characters from..to of a paragraph.</summary>
    private static bool SelectRun(object h, int from, int to, int list, int paragraph)
    {
        ((dynamic)h).SetPos(list, paragraph, from);
        return (bool)((dynamic)h).SelectText(paragraph, from, paragraph, to);
    }

    /// <summary>Gives characters from..to of a paragraph the text colour; an empty run is left alone.</summary>
    private static void ColorRun(object h, int from, int to, int color, int list, int paragraph)
    {
        if (to <= from) return;
        if (!SelectRun(h, from, to, list, paragraph))
            throw new InvalidOperationException($"문단 {list}:{paragraph}의 글을 고르지 못해 색을 입히지 못했습니다.");
        try { OriginalFormComRunner.SetColor(h, color); }
        finally { ((dynamic)h).HAction.Run("Cancel"); }
    }

    /// <summary>A line whose spec names its own style keeps that style.</summary>
    private static bool LineHasOwnStyle(IReadOnlyList<InsertLineSpec>? specs, int line)
        => specs is not null && line < specs.Count && specs[line].StyleId is not null;

    /// <summary>
    /// Returns 1 if the range shows a strikeout, 0 if it shows none, -1 if mixed, and null when
    /// selection or a COM call fails (as ScriptOf does for scripts).
    /// </summary>
    internal static int? StrikeoutOf(dynamic hwp, int list, int paragraph, int from, int to)
    {
        try
        {
            hwp.SetPos(list, paragraph, from);
            if ((bool)hwp.SelectText(paragraph, from, paragraph, to))
            {
                try
                {
                    dynamic ch = hwp.CharShape;
                    object type = ch.Item("StrikeOutType");
                    // A mixed range reads no value.
                    if (type == null) return -1;
                    return CharShapeRequest.StrikeoutShown(Convert.ToInt32(type), StrikeoutShapeAtCaret(hwp)) ? 1 : 0;
                }
                finally { hwp.HAction.Run("Cancel"); }
            }
        }
        catch (Exception ex) when (ex is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or InvalidCastException or FormatException)
        {
        }
        return null;
    }

    /// <summary>
    /// The instance that holds the document, with the document brought to the front when it is
    /// not there yet (under OnActiveDocument it already is).
    /// </summary>
    private static JalveRa EnsureHwp(HwpDocumentInfo doc)
    {
        var hwp = FindHwpForDocument(doc.Key) ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
        Activate(hwp, doc.DocumentId);
        return hwp;
    }

    /// <summary>
    /// Runs a read on the active document of an instance with its style sheet, read from a saved
    /// copy of that document.
    /// </summary>
    private static T WithHwpState<T>(JalveRa hwp, Func<dynamic, IReadOnlyList<HwpStyleInfo>, T> read)
    {
        int active = (int)hwp.Documents.Active_XHwpDocument.DocumentID;
        var styles = ReadHwpxSnapshot(hwp, active, "bckhwp_style", ParseStyleSheet);
        return read(hwp.hwp.hwp, styles);
    }

    /// <summary>True when the control now selected is a picture.</summary>
    private static bool SelectPictureControlInternal(dynamic hwp)
    {
        try
        {
            object? selected = hwp.CurSelectedCtrl;
            return selected != null && IsPicture(selected);
        }
        catch (Exception ex) when (ex is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or InvalidCastException)
        {
            return false;
        }
    }
}
