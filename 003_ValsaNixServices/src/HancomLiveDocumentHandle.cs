/*
 * Attaches to one running word-processor document opened from a saved HWPX path and drives its
 * layout through the automation object. Attach scans the documents of every running app and
 * accepts exactly one match by full path and optional ID. Each public operation first calls
 * ValidateIdentity, so a closed, replaced or renamed document makes the call fail instead of
 * editing the wrong file. Bind must run before cell navigation, selection or row actions, because
 * Position reads the map Bind stores, and Restore clears that map. Page queries and rendering
 * catch errors and return null or false.
 */
using Melnotor.Automation.JalveRa;
using System.Globalization;
using System.IO;

namespace ValsaNix.Services;

public sealed class HancomLiveDocumentHandle : ILiveDocumentHandle
{
    readonly JalveRa _app; readonly HwpDocument _doc; readonly dynamic _native;
    /// <summary>
    /// Maps (table, cell) to the position verified by Bind; null until Bind runs and reset by
    /// Restore.
    /// </summary>
    Dictionary<(int Table, int Cell), OriginalFormComRunner.Position>? _positions;
    public ValsaNix.Models.HwpDocumentInfo Document { get; }
    /// <summary>
    /// Records the ID, full path, file name, directory and process ID at attach time;
    /// ValidateIdentity later compares the live document against these.
    /// </summary>
    HancomLiveDocumentHandle(JalveRa app, HwpDocument doc)
    { _app = app; _doc = doc; _native = app.hwp.hwp; Document = new(doc.DocumentID, Path.GetFullPath(doc.FullName), Path.GetFileName(doc.FullName), Path.GetDirectoryName(doc.FullName), HwpComService.AppProcessId(app)); }
    public static ILiveDocumentHandle Attach(string path, int? documentId = null)
    {
        path = Path.GetFullPath(path);
        if (!path.EndsWith(".hwpx", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Live layout editing currently requires a saved HWPX document");
        var matches = new List<HancomLiveDocumentHandle>();
        // Lists each open document as "pid:id: name" for the error message; a document with a
        // blank FullName gets a placeholder label.
        var open = new List<string>();
        foreach (var app in HwpComService.RunningApps())
        {
            var pid = HwpComService.AppProcessId(app);
            for (var index = 0; index < app.Documents.Count; index++)
            {
                var doc = app.Documents[index];
                open.Add($"{pid}:{doc.DocumentID}: {(string.IsNullOrWhiteSpace(doc.FullName) ? "(저장 안 된 새 문서)" : doc.FullName)}");
                // Documents with a blank FullName never match. When documentId is null, any ID
                // matches, so two open copies of the same path give a count of 2 and Attach
                // throws.
                if (!string.IsNullOrWhiteSpace(doc.FullName) && AuthoredRangeStore.SamePath(path, doc.FullName) && (documentId is null || doc.DocumentID == documentId)) matches.Add(new(app, doc));
            }
        }
        if (matches.Count != 1) throw new InvalidOperationException($"Expected one open document matching full path and ID; found {matches.Count}. Open documents — {(open.Count == 0 ? "none" : string.Join("; ", open))}");
        matches[0].ValidateIdentity();
        return matches[0];
    }
    public void ValidateIdentity()
    {
        if (_doc.DocumentID != Document.DocumentId || !AuthoredRangeStore.SamePath(_doc.FullName, Document.FullName)) throw new InvalidOperationException("Attached document was closed, replaced or renamed; attach again");
        // Activation happens before the second check, which reads the active document through the
        // native object to confirm the switch really took effect.
        _doc.SetActive_XHwpDocument();
        if ((int)_native.XHwpDocuments.Active_XHwpDocument.DocumentID != Document.DocumentId || !AuthoredRangeStore.SamePath((string)_native.XHwpDocuments.Active_XHwpDocument.FullName, Document.FullName)) throw new InvalidOperationException("Could not activate the exact attached document");
    }
    public bool Modified { get { ValidateIdentity(); return _doc.Modified != 0; } }
    public LiveCapture Capture(string path, bool saveCurrent)
    {
        ValidateIdentity();
        if (Modified)
        {
            if (!saveCurrent) throw new InvalidOperationException("UNSAVED_CHANGES: save the document or call document_checkpoint before inspecting current layout");
            Save();
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Copies the file on disk, which is why unsaved edits are saved first; overwrite is false,
        // so an existing snapshot path throws.
        File.Copy(Document.FullName, path, false);
        // Checked again after the copy to catch edits made while the file was being copied.
        if (Modified) throw new InvalidOperationException("Document changed while taking the snapshot");
        return new(path, new OriginalFormReader().ReadStructure(path, true));
    }
    public void Bind(OriginalFormSnapshot snapshot) { ValidateIdentity(); _positions = OriginalFormComRunner.Bind(_native, snapshot.Tables, null, true, null, null); }
    /// <summary>
    /// Throws when Bind has not run or the cell is absent from the map, then moves to the paragraph
    /// and offset inside the bound list.
    /// </summary>
    void Position(int table, int cell, int paragraph = 0, int offset = 0)
    { ValidateIdentity(); if (_positions?.GetValueOrDefault((table, cell)) is not { } p) throw new InvalidOperationException("Bind current document first"); if (!_native.SetPos(p.List, paragraph, offset)) throw new InvalidOperationException("Could not move to the verified cell"); }
    public void Select(AuthoredRange range, OriginalFormSnapshot snapshot)
    {
        AuthoredRangeStore.ValidateRange(range, snapshot); Position(range.TableIndex, range.CellIndex, 0, 0);
        // A "cell-text" range covers the whole cell. With paragraph lengths 5 and 8 this selects
        // (0,0) to (1,8). Other kinds stay in one paragraph: Paragraph 2, Offset 3, Length 4
        // selects (2,3) to (2,7).
        var paragraph = range.Kind == "cell-text" ? 0 : range.Paragraph; var offset = range.Kind == "cell-text" ? 0 : range.Offset;
        var ps = snapshot.Tables[range.TableIndex].Cells[range.CellIndex].Paragraphs; var toParagraph = range.Kind == "cell-text" ? ps.Count - 1 : range.Paragraph; var toOffset = range.Kind == "cell-text" ? ps[^1].Length : range.Offset + range.Length;
        if (!_native.SelectText(paragraph, offset, toParagraph, toOffset)) throw new InvalidOperationException("Authored selection failed");
        var expected = range.Kind == "cell-text" ? range.ExpectedCellText : ps[paragraph].Substring(offset, range.Length);
        // Both sides are normalized before comparing, so the check fails only on a real content
        // difference against the snapshot or ExpectedCellText.
        if (OriginalFormJob.Normalize(OriginalFormComRunner.BlockText(_native)) != OriginalFormJob.Normalize(expected)) throw new InvalidDataException("Selected text no longer matches the authored range");
    }
    public void SetBold(bool value)
    {
        // Applies bold to the current selection, then runs Cancel to drop the selection.
        ValidateIdentity(); dynamic action=_native.CreateAction("CharShape"); dynamic set=action.CreateSet(); set.SetItem("Bold",value?1:0); if(!action.Execute(set)) throw new InvalidOperationException("Bold formatting failed"); _native.HAction.Run("Cancel");
    }
    /// <summary>
    /// Starts at the cell's first paragraph and extends the block over the cell.
    /// </summary>
    public void SelectRow(int table, int cell) { Position(table,cell,0,0); if(!_native.HAction.Run("TableCellBlock")) throw new InvalidOperationException("Cell block failed"); }
    public int ReadRowHeight()
    {
        // Reads Height from the defaults the table property action fills in; zero or negative
        // counts as unreadable.
        ValidateIdentity(); dynamic action=_native.CreateAction("TablePropertyDialog"); dynamic set=action.CreateSet(); action.GetDefault(set); dynamic shape=set.Item("ShapeTableCell"); int value=Convert.ToInt32(shape.Item("Height")); if(value<=0) throw new InvalidOperationException("Cannot read current row height"); return value;
    }
    /// <summary>
    /// Returns the action's own result; grow runs TableResizeDown, otherwise TableResizeUp.
    /// </summary>
    public bool ResizeRow(bool grow) { ValidateIdentity(); return (bool)_native.HAction.Run(grow?"TableResizeDown":"TableResizeUp"); }
    /// <summary>
    /// Saves only when modified, then re-reads the flag because a reported success can still leave
    /// changes pending.
    /// </summary>
    public void Save() { ValidateIdentity(); if (_doc.Modified != 0 && !_doc.Save(false)) throw new IOException("Could not save the attached document"); if (_doc.Modified != 0) throw new IOException("Document still has unsaved changes"); }
    /// <summary>
    /// Opening the backup changes the document's path, so SaveAs writes it back to the original
    /// path. Cell positions are dropped because the reopened tables must be bound again.
    /// </summary>
    public void Restore(string backupPath)
    { ValidateIdentity(); if (Modified) throw new InvalidOperationException("Save or discard current edits before restoring"); if (!_doc.Open(backupPath, "HWPX", "")) throw new IOException("Could not open the recovery copy in the attached document"); if (!_doc.SaveAs(Document.FullName, "HWPX", "")) throw new IOException("Could not restore the original document path; recovery copy remains open"); _positions = null; ValidateIdentity(); }
    public void Navigate(int table, int cell, int paragraph, int offset) => Position(table, cell, paragraph, offset);
    public void NavigateBody(int paragraph, int offset, string expectedText)
    {
        ValidateIdentity();
        // Verifies paragraph mapping in list 0 by selecting exactly expectedText.Length characters
        // from the paragraph start and comparing the normalized text.
        if (!_native.SetPos(0, paragraph, 0) || !_native.SelectText(paragraph, 0, paragraph, expectedText.Length) || OriginalFormJob.Normalize(OriginalFormComRunner.BlockText(_native)) != OriginalFormJob.Normalize(expectedText))
            throw new InvalidDataException("Body paragraph mapping could not be verified");
        _native.HAction.Run("Cancel");
        // Moves to the requested offset only after the check selection has been cancelled.
        _native.SetPos(0, paragraph, offset);
    }
    public int? CurrentPage()
    {
        // The third KeyIndicator output is the page; a zero page or any exception yields null.
        try { ValidateIdentity(); _app.hwp.KeyIndicator(out _, out _, out var page, out _, out _, out _, out _, out _); return page > 0 ? page : null; } catch { return null; }
    }
    public int? PageCount
    {
        get { try { ValidateIdentity(); return (int)_native.PageCount; } catch { return null; } }
    }
    public string? PageText(int page)
    {
        // Takes a 1-based page, while GetPageText is called with page - 1.
        try { ValidateIdentity(); return _native.GetPageText(page - 1, 0); } catch { return null; }
    }
    public bool RenderPage(int page, string path)
    {
        try
        {
            ValidateIdentity();
            dynamic action = _native.CreateAction("PrintToImage");
            dynamic set = action.CreateSet();
            action.GetDefault(set);
            set.SetItem("Format", 3); // PNG
            set.SetItem("FileName", path);
            set.SetItem("Range", 4); // custom list of pages
            set.SetItem("RangeCustom", page.ToString(CultureInfo.InvariantCulture));
            set.SetItem("Resolution", 96);
            if (!action.Execute(set)) return false;
            // Accept either the exact path or a single suffixed file beside it.
            if (!File.Exists(path))
            {
                // If exactly one PNG whose name starts with the stem exists, it is renamed to the
                // requested path. With none or several, the path stays missing and the method
                // returns false.
                var directory=Path.GetDirectoryName(path)!; var stem=Path.GetFileNameWithoutExtension(path); var matches=Directory.GetFiles(directory, stem + "*.png"); if(matches.Length==1) File.Move(matches[0],path,false);
            }
            ValidateIdentity();
            return File.Exists(path);
        }
        catch { return false; }
    }
    public IDisposable PreserveCursor()
    {
        ValidateIdentity();
        // Records list, paragraph and offset. Disposing validates, cancels any selection and
        // returns there, and errors during that restore are ignored.
        _native.GetPos(out int list,out int para,out int offset);
        return new Cursor(() => { try { ValidateIdentity(); _native.HAction.Run("Cancel"); _native.SetPos(list,para,offset);} catch{} });
    }
    /// <summary>
    /// Runs the captured restore delegate on every Dispose call.
    /// </summary>
    sealed class Cursor(Action restore):IDisposable{public void Dispose()=>restore();}
}
