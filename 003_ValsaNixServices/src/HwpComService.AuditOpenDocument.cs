/*
 * Audits the layout of a document open in Hangul by laying it out, saving and reading a snapshot
 * of it, and running DocumentLayoutAudit against the live document. The snapshot is saved as
 * native HWP when allowed, otherwise as HWPX. When the snapshot is fully laid out, cell lists,
 * per-page estimates and a text-order check are computed and recorded as a case. Otherwise a plain
 * audit is recorded, and verify mode skips both the layout passes and case recording. The local
 * functions share pdf, copy, caseCopy and pageBreaks with the method body, and ReadSnapshot fills
 * pageBreaks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

using Melnotor.Automation.JalveRa;

using ValsaNix.Models;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    /// <summary>
    /// Throws InvalidOperationException when no running Hangul instance holds doc.Key; report is
    /// only passed on to LayoutCaseStore.Record.
    /// </summary>
    public LayoutAuditReport AuditOpenDocument(HwpDocumentInfo doc, bool precise = false, bool verify = false, LayoutCaseStore.Report report = default)
    {
        Melnotor.Automation.JalveRa.JalveRa hwp = FindHwpForDocument(doc.Key) ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
        Stopwatch clock = Stopwatch.StartNew();
        string pdf = null, copy = null;
        // The PDF and the .hwpx copy share one GUID stem under PreciseDirectory, so the copy made
        // in ReadSnapshot and the PDF printed from it stay paired.
        if (precise) { Directory.CreateDirectory(PreciseDirectory); string stem = Path.Combine(PreciseDirectory, Guid.NewGuid().ToString("N")); pdf = stem + ".pdf"; copy = stem + ".hwpx"; }
        // In verify mode no case snapshot path is taken, so ReadSnapshot makes no case copy.
        string caseCopy = verify ? null : LayoutCaseStore.PendingSnapshot();
        IReadOnlyDictionary<string, string> pageBreaks = null;
        string snapshotNote = "";
        if (!verify)
        {
            // _laidOut remembers keys across calls: only the first audit of a document lays out
            // every page, later ones call SettleLayout.
            bool first = _laidOut.Add(doc.Key);
            if (first) OnActiveDocument(hwp, doc.DocumentId, () => { using (HancomRedraw.Suspend(doc.FileName)) { LayoutCom.Step("단계:사본 전체 조판", () => { DocumentLayoutAudit.LayOutAllPages(hwp.hwp.hwp); return 0; }); } return true; });
            else this.SettleLayout(doc);
        }
        (HwpxLayoutModel model, Lazy<OriginalFormSnapshot> snapshot, List<string> pageTexts) =
            ReadSnapshot();
        string laidOut = "";
        // A snapshot still not fully laid out triggers one more full layout and re-read; the
        // non-empty laidOut note becomes the second case signal.
        if (!verify && !DocumentLayoutAudit.FullyLaidOut(model))
        {
            OnActiveDocument(hwp, doc.DocumentId, () => { using (HancomRedraw.Suspend(doc.FileName)) { LayoutCom.Step("단계:사본 전체 조판", () => { DocumentLayoutAudit.LayOutAllPages(hwp.hwp.hwp); return 0; }); } return true; });
            (model, snapshot, pageTexts) = ReadSnapshot(); laidOut = " · 조판 뒤 다시 사본";
        }
        long snapshotMs = clock.ElapsedMilliseconds;
        if (!verify && DocumentLayoutAudit.FullyLaidOut(model))
        {
            IReadOnlyList<LayoutAuditParagraph> estimated = null;
            bool orderMiss = false;
            // WithPrecisePdf wraps the result after OnActiveDocument returns, so printing runs
            // outside the audit callback.
            LayoutAuditReport result = WithPrecisePdf(OnActiveDocument(hwp, doc.DocumentId, () =>
            {
                // One cell-list map feeds the audit, the estimate and the body order, so all three
                // see the same cells.
                IReadOnlyDictionary<(int Body, int Cells), int> cellLists = CellLists(hwp, doc.Key, snapshot.Value);
                LayoutAuditReport audited = DocumentLayoutAudit.Run(hwp.hwp.hwp, doc.FileName, model, snapshot.Value, snapshotMs, cellLists);
                estimated = AuditEstimation.PerPage(DocumentLayoutAudit.Estimate(model, snapshot.Value, cellLists), audited.Items, pageTexts);
                orderMiss = AuditEstimation.TextOrderMiss(DocumentLayoutAudit.BodyOrder(model, cellLists), pageTexts);
                return audited;
            }));
            // The case key is the full path, or the file name when that is null.
            string caseNote = LayoutCaseStore.Record(doc.FullName ?? doc.FileName, new LayoutCaseStore.Signals(orderMiss, laidOut != "", false), estimated, result.Items, pageTexts.Count, result.Timings, caseCopy, pageTexts, report);
            return result with { Case = caseNote, PageBreaks = pageBreaks };
        }
        {
            // Reached in verify mode or when the model is still not fully laid out: the audit runs
            // without cell lists or estimates.
            LayoutAuditReport result = OnActiveDocument(hwp, doc.DocumentId, () =>
            {
                using (HancomRedraw.Suspend(doc.FileName))
                {
                    LayoutAuditReport audited = DocumentLayoutAudit.Run(hwp.hwp.hwp, doc.FileName, model, snapshot.Value, snapshotMs);
                    return WithPrecisePdf(audited);
                }
            });
            result = result with { PageBreaks = pageBreaks };
            if (verify) return result;
            // The third signal is true only in this branch.
            string note = LayoutCaseStore.Record(doc.FullName ?? doc.FileName, new LayoutCaseStore.Signals(false, laidOut != "", true), null, result.Items, pageTexts.Count, result.Timings, caseCopy, pageTexts, report);
            return result with { Case = note };
        }
        LayoutAuditReport WithPrecisePdf(LayoutAuditReport audit)
        {
            if (pdf is null) return audit;
            // The finally block clears PreciseDirectory even when printing throws.
            try
            {
                // Printing from the saved .hwpx copy is tried first; the open document is printed
                // only when that returns false, and PrintedIn records which source was used.
                bool printed = DocumentLayoutAudit.PrintCopyToPdf(copy, pdf);
                if (!printed) OnActiveDocument(hwp, doc.DocumentId, () => { DocumentLayoutAudit.PrintToPdf(hwp.hwp.hwp, pdf); return true; });
                return DocumentLayoutAudit.WithPdf(audit, pdf) with { PrintedIn = printed ? "private" : "open document" };
            }
            finally { CleanFolder(PreciseDirectory); }
        }
        (HwpxLayoutModel model, Lazy<OriginalFormSnapshot> snapshot, List<string> pageTexts) ReadSnapshot()
        {
            // The native HWP path is skipped when a .hwpx copy is needed for the PDF or the case
            // store, in verify mode, or after an earlier failure for this document.
            if (DocumentLayoutAudit.HwpSnapshot && !verify && copy is null && caseCopy is null && !HwpSnapshotFallbacks.ContainsKey(doc.Key))
            {
                string why = null;
                (HwpxLayoutModel, Lazy<OriginalFormSnapshot>, List<string>)? native;
                try
                {
                    // Unreadable bytes, or invalid data, XML or format errors in the model, make
                    // the reader return null with a reason in why; the structure comes lazily from
                    // a second HWPX save.
                    native = ReadHwpxSnapshotFile<(HwpxLayoutModel, Lazy<OriginalFormSnapshot>, List<string>)?>(hwp, doc.DocumentId, "jalvera_layout_hwp",
                        path => { HwpxParts.Memory parts = HwpLayoutNative.TryRead(System.IO.File.ReadAllBytes(path), out why); if (parts is null) return null; HwpxLayoutModel m; try { m = LayoutCom.Step("단계:사본 모델 읽기", () => HwpxLayoutModel.Read((HwpxParts)parts)); } catch (Exception exception) when (exception is InvalidDataException or System.Xml.XmlException or FormatException) { why = "read: " + exception.GetType().Name; return null; } pageBreaks = LayoutCom.Step("단계:사본 쪽 나눔 읽기", () => HwpxPageBreaks.Read((HwpxParts)parts, m)); return (m, new Lazy<OriginalFormSnapshot>(() => ReadHwpxSnapshotFile(hwp, doc.DocumentId, "jalvera_structure", a => new OriginalFormReader().ReadStructure(a), "HWPX", "lock:false")), PageTextsStep(hwp)); }, "HWP", "lock:false");
                }
                catch (SnapshotSaveFailed) { native = null; why = "SaveAs HWP False"; }
                if (native is { } made) { snapshotNote = " · 사본 HWP"; return made; }
                // Storing the reason keeps later audits of this document on the HWPX path; a
                // missing reason is stored as ?.
                HwpSnapshotFallbacks[doc.Key] = why ?? "?"; snapshotNote = $" · 사본 HWP→HWPX({why})";
            }
            return ReadHwpxSnapshotFile(hwp, doc.DocumentId, "jalvera_layout",
                path =>
                {
                    HwpxLayoutModel m = LayoutCom.Step("단계:사본 모델 읽기", () => HwpxLayoutModel.Read(path));
                    pageBreaks = LayoutCom.Step("단계:사본 쪽 나눔 읽기", () => HwpxPageBreaks.Read(path, m));
                    if (copy is not null) System.IO.File.Copy(path, copy, true);
                    if (caseCopy is not null) System.IO.File.Copy(path, caseCopy, true);
                    // In verify mode or with LazyStructure off, the structure is read at once from
                    // the file; otherwise HwpxStructure gets the file bytes.
                    Lazy<OriginalFormSnapshot> structure = verify || !DocumentLayoutAudit.LazyStructure ? new Lazy<OriginalFormSnapshot>(new OriginalFormReader().ReadStructure(path)) : HwpxStructure(System.IO.File.ReadAllBytes(path));
                    return (m, structure, PageTextsStep(hwp));
                }, "HWPX", DocumentLayoutAudit.SnapshotSaveArguments);
        }
    }
}
