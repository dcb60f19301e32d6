/*
 * Fills answers into a copy of an HWPX form through a COM automation object and publishes the
 * result only after several checks pass. Apply copies the original to a hidden working file,
 * checks the copy's SHA-256, opens it and binds target cells, then for each change confirms the
 * cell still holds the expected text, writes in one of three modes, colors the written text and
 * re-reads the cell. It saves a hidden candidate, reopens and rebinds it against the tables with
 * their new text, compares page counts and runs an output verifier before moving the candidate to
 * the final path. Failures tag the exception with the stage and leave a failure JSON; cleanup
 * closes or releases the COM object.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using ValsaNix.Models;

namespace ValsaNix.Services;

public sealed partial class OriginalFormComRunner
{
    /// <summary>
    /// Must run on an STA thread. On success, leaveOpen keeps the application open on the published
    /// file, and canPublish is asked once, just before the move.
    /// </summary>
    public OriginalFormResult Apply(OriginalFormJob job, Action<string>? progress = null, bool leaveOpen = true, Func<bool>? canPublish = null, Action<OriginalFormItemProgress>? itemProgress = null)
    {
        job.Validate();
        // Validation and the apartment check both come before any file is created.
        if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA) throw new InvalidOperationException("COM requires STA");
        dynamic app = null!;
        string final = Path.GetFullPath(job.OutputPath);
        Directory.CreateDirectory(Path.GetDirectoryName(final)!);
        // The leading dot, the GUID and the shared directory keep concurrent runs from colliding
        // beside the output.
        string working = Path.Combine(Path.GetDirectoryName(final)!, "." + Path.GetFileNameWithoutExtension(final) + "." + Guid.NewGuid().ToString("N") + ".working.hwpx");
        File.Copy(job.OriginalPath, working, false);
        // The hash is taken from the copy, so the file being edited is the one whose content was
        // checked; the comparison ignores hex case.
        using (FileStream originalStream = File.OpenRead(working)) if (!Convert.ToHexString(SHA256.HashData(originalStream)).Equals(job.OriginalSha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Original changed while copying");
        // Same directory as the final path, so the later File.Move stays inside one directory.
        string candidate = Path.Combine(Path.GetDirectoryName(final)!, "." + Guid.NewGuid().ToString("N") + ".candidate.hwpx");
        bool published = false; int written = 0; OriginalFormLayoutReport? report = null;
        string stage = "opening";
        string? currentItem = null;
        // Stage records where work is for the failure report and also reports it;
        // yieldToSharedSession only re-reports the current stage and is handed to OpenAndBind as a
        // callback.
        void Stage(string value) { stage = value; progress?.Invoke(value); }
        void yieldToSharedSession() => progress?.Invoke(stage);
        try
        {
            Stage("opening");
            // Only tables touched by some change are allowed; tables OpenAndBind cannot match are
            // collected in skippedChangedTables and later become warnings.
            HashSet<int> allowedTables = job.Changes.Select(c => c.TableIndex).ToHashSet();
            List<string> skippedChangedTables = new();
            var opened = OpenAndBind(working, job.Tables, false, yieldToSharedSession, allowedTables, skippedChangedTables);
            app = opened.Item1;
            var map = opened.Item2;
            // May be null, which later yields a warning instead of a comparison.
            int? beforePages = ReadPageCount(app);
            foreach (var change in job.Changes)
            {
                currentItem = change.Id;
                itemProgress?.Invoke(new OriginalFormItemProgress(change.Id, "applying", null));
                Stage("applying " + (written + 1) + "/" + job.Changes.Count + " " + change.Id);
                var p = map[(change.TableIndex, change.CellIndex)];
                app.SetPos(p.List, 0, 0);
                // Normalized cell text must equal ExpectedText, so a cell edited since binding
                // stops the run before anything is written.
                if (OriginalFormJob.Normalize(string.Concat(ReadCell((object)app).Select(x => x.Text))) != OriginalFormJob.Normalize(change.ExpectedText)) throw new InvalidDataException("Target changed after binding");
                app.SetPos(p.List, 0, 0);
                // Saved so the caret color can be restored after the review color is applied.
                int originalTextColor = Convert.ToInt32(app.CharShape.Item("TextColor"));
                if (change.Mode == "insert-empty")
                {
                    // Any mix of line endings becomes CRLF, so "a\nb" and "a\r\nb" both insert as
                    // "a\r\nb".
                    InsertText(app, change.Text.Replace("\r\n", "\n").Replace("\n", "\r\n"));
                    var end = GetPosition(app);
                    // Selects from the start of the cell to the caret; the caret must still be in
                    // the same list.
                    if (end.List != p.List || !(bool)app.SelectText(0, 0, end.Para, end.Offset)) throw new InvalidDataException("Could not select inserted answer");
                    // A review color of "#000000" maps to 0; any other value maps to 255.
                    SetColor(app, job.ReviewColor == "#000000" ? 0 : 255);
                }
                else if (change.Mode == "edit")
                {
                    var source = job.Tables.Single(t => t.Index == change.TableIndex).Cells.Single(c => c.Index == change.CellIndex).Paragraphs;
                    // Spans run from last to first so earlier offsets stay valid: with spans at
                    // offsets 2 and 10 in one paragraph, editing at 10 first leaves offset 2
                    // unchanged.
                    foreach (var span in change.Spans.OrderByDescending(s => s.Paragraph).ThenByDescending(s => s.Offset))
                    {
                        app.SetPos(p.List, span.Paragraph, span.Offset);
                        if (span.Length > 0)
                        {
                            if (!(bool)app.SelectText(span.Paragraph, span.Offset, span.Paragraph, span.Offset + span.Length)) throw new InvalidDataException("Could not select the text to replace");
                            // The selection is compared with the job's source paragraph text, not
                            // with the live document.
                            if (OriginalFormJob.Normalize(BlockText(app)) != OriginalFormJob.Normalize(source[span.Paragraph].Substring(span.Offset, span.Length))) throw new InvalidDataException("Selected range is not the source text");
                            if (span.Replacement.Length == 0)
                            {
                                // An empty replacement just deletes and skips coloring.
                                if (!(bool)app.HAction.Run("Delete")) throw new InvalidOperationException("Delete failed");
                                continue;
                            }
                        }
                        // A zero-length span is a pure insertion at the caret.
                        InsertText(app, span.Replacement);
                        app.SetPos(p.List, span.Paragraph, span.Offset);
                        if (!(bool)app.SelectText(span.Paragraph, span.Offset, span.Paragraph, span.Offset + span.Replacement.Length)) throw new InvalidDataException("Could not select the replacement");
                        SetColor(app, job.ReviewColor == "#000000" ? 0 : 255);
                        app.HAction.Run("Cancel");
                    }
                }
                else
                {
                    string selected = change.SelectedChoice!;
                    int para = change.Paragraph, off = change.Offset, length = change.SelectionLength;
                    app.SetPos(p.List, para, off);
                    if (!(bool)app.SelectText(para, off, para, off + 1)) throw new InvalidDataException("Could not select original checkbox");
                    // The third mode requires the original character to be exactly "□" before it
                    // is replaced with "■".
                    if (OriginalFormJob.Normalize(BlockText(app)) != "□") throw new InvalidDataException("Selected range is not the original checkbox");
                    InsertText(app, "■");
                    app.SetPos(p.List, para, off);
                    // length covers the new mark plus the choice text, so for a choice "Yes" it
                    // must be 4.
                    if (!(bool)app.SelectText(para, off, para, off + length)) throw new InvalidDataException("Could not select selected choice");
                    if (OriginalFormJob.Normalize(BlockText(app)) != "■" + selected) throw new InvalidDataException("Selected choice range mismatch");
                    SetColor(app, job.ReviewColor == "#000000" ? 0 : 255);
                }
                // Drops the selection, then restores the saved color so later input does not carry
                // the review color.
                app.HAction.Run("Cancel");
                SetColor(app, originalTextColor);
                app.SetPos(p.List, 0, 0);
                // The whole cell must now normalize to change.Text; written counts only verified
                // items.
                if (OriginalFormJob.Normalize(string.Concat(ReadCell((object)app).Select(x => x.Text))) != OriginalFormJob.Normalize(change.Text)) throw new InvalidDataException("Post-write verification failed: " + change.Id);
                written++;
                itemProgress?.Invoke(new OriginalFormItemProgress(change.Id, "verified", null));
                currentItem = null;
            }
            Stage("saving");
            // After saving, the document is closed and reopened from disk so the checks below read
            // the saved bytes.
            if (!(bool)app.SaveAs(candidate, "HWPX", "")) throw new IOException("Hancom could not save candidate");
            app.Clear(1);
            if (!(bool)app.Open(candidate, "HWPX", "")) throw new IOException("Could not reopen saved candidate");
            List<OriginalFormTable> expected = job.Tables.Select(NormalizeTargetTable).ToList();
            // The saved copy must hold the original tables with each target cell holding the text
            // written into it.
            OriginalFormTable NormalizeTargetTable(OriginalFormTable table) => table with
            {
                Cells = table.Cells.Select(c => job.Changes.FirstOrDefault(x => x.TableIndex == table.Index && x.CellIndex == c.Index) is { } change
                    ? c with { Text = change.Text } : c).ToList(),
            };
            Stage("verifying-saved-copy");
            // Rebinds the reopened copy against the expected tables, using the same allowed set
            // and a throwaway skip list.
            Bind(app, expected, null, true, allowedTables, new List<string>());
            int? afterPages = ReadPageCount(app);
            List<string> warnings = new();
            foreach (string skipped in skippedChangedTables) warnings.Add("바꾸지 않은 표를 한글 표와 맞추지 못해 건너뛰었습니다(" + skipped + "). 그 표는 원본 그대로이며, 바꾼 칸은 저장 사본에서 다시 확인했습니다.");
            // Warns when either page count is unknown or the counts differ.
            if (!beforePages.HasValue || !afterPages.HasValue) warnings.Add("페이지 수를 확인하지 못했습니다. 한글에서 배치를 확인하세요.");
            else if (afterPages != beforePages) warnings.Add("페이지 수가 " + beforePages + "쪽에서 " + afterPages + "쪽으로 바뀌었습니다. 답변 넘침과 표·페이지 배치를 확인하세요.");
            report = new(beforePages, afterPages, warnings.ToArray());
            app.Clear(1);
            // A separate verifier reads the candidate file after the application has closed it.
            OriginalFormOutputVerifier.Verify(job, candidate);
            // A false answer throws and leaves the candidate unpublished.
            if (canPublish is not null && !canPublish()) throw new InvalidOperationException("Original form session was invalidated; candidate was not published");
            // overwrite is false, so an existing output file makes the move throw.
            File.Move(candidate, final, false);
            published = true;
            // The file is already published here, so a failure to record authored ranges becomes a
            // warning rather than an error.
            try { new AuthoredRangeStore(null).Register(job, final, new OriginalFormReader().ReadStructure(final, true)); }
            catch (Exception ex) { report = report with { Warnings = report.Warnings.Append("작성 범위 이력 저장 실패: " + ex.Message).ToArray() }; }
            if (leaveOpen) try { app.Open(final, "HWPX", ""); } catch { }
            return new OriginalFormResult(true, final, written, job.SourceBoxId, job.SourceRevision, job.OriginalSha256, report);
        }
        catch (Exception ex)
        {
            // The stage travels with the exception for callers.
            ex.Data["OriginalFormStage"] = stage;
            if (currentItem is not null) try { itemProgress?.Invoke(new OriginalFormItemProgress(currentItem, "failed", ex.Message)); } catch { }
            // Writing the report is best effort so the original exception is what gets rethrown.
            try { File.WriteAllText(working + ".failure.json", JsonSerializer.Serialize(new { status = "failed", stage, completed = written, error = ex.Message, report, working, candidate, final, originalSha256 = job.OriginalSha256 })); } catch { }
            throw;
        }
        finally
        {
            if (app != null)
            {
                // The application quits unless the run published and the caller asked to keep it
                // open.
                if (!published || !leaveOpen)
                {
                    try { app.Clear(1); app.Quit(); } catch { }
                }
                try { Marshal.FinalReleaseComObject(app); } catch { }
            }
            // On failure the working copy stays beside its failure JSON.
            if (published && File.Exists(working)) try { File.Delete(working); } catch { }
        }
    }
}
