/*
 * Runs work against one document of a word processor reached through JalveRa, identified by
 * numeric document ID. Activate switches tabs and checks the switch, and OnActiveDocument wraps an
 * edit or probe in an input lock, activation, a writable scope and a check afterwards that the
 * same document is still active. ReadHwpxSnapshotFile saves a temporary HWPX copy with SaveAs and
 * hands it to a reader. It then puts back the modified flag, edit mode, cursor and previously
 * active tab, and throws if the document's path, modified flag or document count changed.
 * BuildStyleLayout reads such a copy to map style IDs to body, table and outline roles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melnotor.Automation.JalveRa;
using ValsaNix.Models;
using System.Diagnostics;
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    /// <summary>
    /// Namespace that paraPr, heading and style elements in header.xml must carry; elements in any
    /// other namespace are skipped by the lookups below.
    /// </summary>
    static readonly XNamespace _hh = "http://www.hancom.co.kr/hwpml/2011/head";
    /// <summary>
    /// Switches tabs only when the target is not already active, then reads the active ID again, so
    /// callers can rely on the target being active once this returns.
    /// </summary>
    static void Activate(JalveRa hwp, int documentId)
    {
        HwpDocument active = FindDocument(hwp, documentId) ?? throw new InvalidOperationException($"문서 {documentId}을(를) 찾을 수 없습니다.");
        if ((int)hwp.Documents.Active_XHwpDocument.DocumentID != documentId)
        {
            active.SetActive_XHwpDocument();
        }
        int current = (int)hwp.Documents.Active_XHwpDocument.DocumentID;
        if (current != documentId)
        {
            throw new InvalidOperationException($"문서 {documentId}을(를) 활성화하지 못했습니다(활성 문서 {current}).");
        }
    }

    /// <summary>
    /// Finds the JalveRa instance by the document's key and runs the probe inside OnActiveDocument,
    /// passing it the inner hwp.hwp.hwp object.
    /// </summary>
    internal T ProbeOnDocument<T>(HwpDocumentInfo doc, Func<object, T> probe)
        => TraceCom($"Probe(doc={doc.DocumentId})", () =>
        {
            JalveRa hwp = FindHwpForDocument(doc.Key) ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
            return OnActiveDocument(hwp, doc.DocumentId, () => probe(hwp.hwp.hwp));
        });
    /// <summary>
    /// The input lock is taken before activation so the active tab cannot be changed between
    /// Activate and the edit; using declarations dispose in reverse, so Writable ends before the
    /// lock is released.
    /// </summary>
    static T OnActiveDocument<T>(JalveRa hwp, int documentId, Func<T> edit)
    {
        int owner = AppProcessId(hwp);
        IntPtr before = ForegroundWindow.Get();

        using var _ = HancomInputLock.Hold(owner, "edit");
        Activate(hwp, documentId);
        using var __ = Writable(hwp, documentId);
        T result = edit();
        // If the user switched tabs during the edit, this throws and the edit's result is
        // discarded.
        EnsureStillActive(hwp, documentId);
        // Logs only when another process owned the foreground before the edit and the app's own
        // window owns it now; nothing is logged if there was no foreground window or the app was
        // already in front.
        if (before != IntPtr.Zero && ForegroundWindow.Process(before) != owner)
        {
            IntPtr after = ForegroundWindow.Get();
            if (after != before && ForegroundWindow.Process(after) == owner)
            {
                ComLog.Warn($"편집 중 한글({owner})이 앞 창을 가져갔습니다(문서 {documentId}).");
            }
        }
        return result;
    }
    static void EnsureStillActive(JalveRa hwp, int documentId)
    {
        int current = (int)hwp.Documents.Active_XHwpDocument.DocumentID;
        if (current != documentId)
        {
            throw new InvalidOperationException($"결과를 알 수 없음: 편집하는 동안 활성 문서가 {documentId}에서 {current}(으)로 바뀌었습니다(한글에서 다른 탭을 눌렀을 수 있음). " +
                "편집이 두 문서 중 어디에 들어갔는지 확인하세요. 한글에서 Ctrl+Z로 되돌릴 수 있습니다.");
        }
    }
    static void CloseById(JalveRa hwp, int documentId)
    {
        Activate(hwp, documentId);
        ((dynamic)hwp.Documents.Active_XHwpDocument).Close(false); // IsDirty 무시
        // Closing is confirmed by looking the ID up again rather than trusting Close.
        if (FindDocument(hwp, documentId) != null)
        {
            throw new InvalidOperationException($"문서 {documentId}을(를) 닫지 못했습니다.");
        }
    }
    /// <summary>
    /// The archive is disposed when read returns, before ReadHwpxSnapshotFile cleans the snapshot
    /// folder.
    /// </summary>
    static T ReadHwpxSnapshot<T>(JalveRa hwp, int documentId, string prefix, Func<ZipArchive, T> read)
        => ReadHwpxSnapshotFile(hwp, documentId, prefix, path =>
        {
            using ZipArchive zip = ZipFile.OpenRead(path);
            return read(zip);
        });

    static List<string> PageTextsStep(JalveRa hwp)
        => LayoutCom.Step("단계:사본 쪽 글", () => DocumentLayoutAudit.PageTexts((object)hwp.hwp.hwp));

    /// <summary>
    /// Every observable state is recorded before the save so it can be restored or compared
    /// afterwards: modified flag, edit mode, open-document count and active ID.
    /// </summary>
    static T ReadHwpxSnapshotFile<T>(JalveRa hwp, int documentId, string prefix, Func<string, T> read, string format = "HWPX", string arguments = "lock:false")
    {
        HwpDocument target = FindDocument(hwp, documentId) ?? throw new InvalidOperationException("문서를 찾을 수 없습니다.");
        using var _ = HancomInputLock.Hold(AppProcessId(hwp), prefix);
        string path = target.FullName ?? "";
        int markedModified = target.Modified; // 사본을 여는 동안에만 변할 수 있다(자동 저장 방어)
        int markedEditMode = target.EditMode;
        int markedCount = hwp.Documents.Count;
        int before = (int)hwp.Documents.Active_XHwpDocument.DocumentID;
        Directory.CreateDirectory(SnapshotDirectory);
        // For prefix "jalvera_stylemap" and format "HWPX" this gives jalvera_stylemap_ plus 32 hex
        // digits plus ".hwpx" in the temp snapshot folder, so concurrent copies never share a
        // name.
        string tmpPath = Path.Combine(SnapshotDirectory, $"{prefix}_{Guid.NewGuid():N}.{format.ToLowerInvariant()}");
        try
        {
            Activate(hwp, documentId);
            // The cursor is read after activation because GetPos reports the active document's
            // position.
            hwp.hwp.GetPos(out int markedList, out int markedParagraph, out int markedPosition);
            Stopwatch saveClock = Stopwatch.StartNew();
            bool saved;
            try
            {
                saved = LayoutCom.Step($"SaveAs:{format}", () => hwp.hwp.SaveAs(tmpPath, format, arguments));
            }
            finally
            {
                // 저장 사본을 만드는 SaveAs만으로 더럽/시각표 상태가 켜진다(2026-05-07 2차 점검).
                if (target.Modified != markedModified) target.Modified = markedModified;
                // Restored in finally so the flags are put back even when SaveAs throws.
                if (target.EditMode != markedEditMode) target.EditMode = markedEditMode; // 저장의 lock:false가 쓰기잠금을 흔든다
            }
            long saveMs = saveClock.ElapsedMilliseconds;
            // A failed save is timed with a false success flag, and the partial file is deleted
            // before throwing.
            if (!saved)
            {
                HancomTimings.Record("snapshot", prefix, HancomTimings.SizeOf(path), HancomTimings.SizeOf(tmpPath), null, saveMs, null, false, null);
                try { File.Delete(tmpPath); } catch { }
                throw new SnapshotSaveFailed(format);
            }
            T value = read(tmpPath);
            long? hwpBytes = HancomTimings.SizeOf(path);
            // Timings are recorded only for slow saves or large sources, e.g. 1200 ms, or a 25 MiB
            // file against the 20,971,520-byte limit. If the source size is null the comparison is
            // false, and the second duration is the read time.
            if (saveMs >= 1000 || hwpBytes > 20L * 1024 * 1024)
            {
                HancomTimings.Record("snapshot", prefix, hwpBytes, HancomTimings.SizeOf(tmpPath), null,
                    saveMs, saveClock.ElapsedMilliseconds - saveMs, true, null);
            }
            hwp.hwp.GetPos(out int nowList, out int nowParagraph, out int nowPosition);
            if (nowList != markedList || nowParagraph != markedParagraph || nowPosition != markedPosition)
            {
                ComLog.Warn($"HWPX 사본을 만들며 커서가 움직여 되돌렸습니다: {(nowList, nowParagraph, nowPosition)} → {(markedList, markedParagraph, markedPosition)}");
                hwp.hwp.SetPos(markedList, markedParagraph, markedPosition);
            }
            // Deletes every top-level file in the snapshot folder, including this copy; files
            // still open elsewhere are left in place.
            CleanSnapshots();
            return value;
        }
        finally
        {
            // Restoring the previous tab is best-effort and its errors are swallowed. The check
            // below throws from finally, so it replaces any exception already leaving the try
            // block.
            try { if (before != documentId) FindDocument(hwp, before)?.SetActive_XHwpDocument(); } catch { }
            HwpDocument? after = FindDocument(hwp, documentId);
            // Paths compare case-insensitively, with a null path treated as empty.
            if (after == null || !string.Equals(after.FullName ?? "", path, StringComparison.OrdinalIgnoreCase)
                || after.Modified != markedModified || hwp.Documents.Count != markedCount)
            {
                throw new InvalidOperationException($"HWPX 사본을 만드는 동안 문서 상태가 바뀌었습니다: 경로 {path} → {after?.FullName ?? "(닫힘)"}, "
                    + $"수정 표시 {markedModified} → {after?.Modified}, 열린 문서 {markedCount} → {hwp.Documents.Count}");
            }
        }
    }

    static string SnapshotDirectory => Path.Combine(Path.GetTempPath(), "JalveRaSnapshots");
    /// <summary>
    /// Lives inside SnapshotDirectory, but CleanFolder does not descend into subfolders, so only
    /// CleanTemporaryCopies empties it.
    /// </summary>
    static string PreciseDirectory => Path.Combine(Path.GetTempPath(), "JalveRaSnapshots", "precise");
    public static void CleanSnapshots() => CleanFolder(SnapshotDirectory);
    public static void CleanTemporaryCopies()
    {
        CleanFolder(SnapshotDirectory);
        CleanFolder(PreciseDirectory);
    }
    /// <summary>
    /// Files that cannot be deleted are skipped silently; only a failure to list the folder is
    /// logged.
    /// </summary>
    static void CleanFolder(string folder)
    {
        try
        {
            if (!Directory.Exists(folder)) return;
            foreach (string file in Directory.GetFiles(folder))
            {
                try { File.Delete(file); } // 스냅샷을 읽는 중이면 그대로 남는다
                catch (IOException) { } // 사용자가 파일 탐색기로 열어 보는 중일 수 있다
                catch (UnauthorizedAccessException) { }
            }
        }
        catch (Exception error)
        {
            ComLog.Warn("HWPX 사본 정리 실패: " + error.Message);
        }
    }
    static HwpStyleLayout BuildStyleLayout(JalveRa hwp, int documentId)
    {
        // Defaults: style 0 for normal and body, -1 meaning no table style.
        int normalStyle = 0, bodyStyle = 0, tableStyle = -1;
        bool hasBodyStyle = false;
        // Indexed by outline level; a 0 entry means no style was found for that level.
        int[] outlineMap = new int[OutlineNumberingLevels];
        var used = new Dictionary<int, int>();
        var names = new Dictionary<int, string>();
        XDocument? header = ReadHwpxSnapshot(hwp, documentId, "jalvera_stylemap", zip =>
        {
            ZipArchiveEntry? entry = zip.GetEntry("Contents/header.xml");
            // A missing or unparsable header yields null, which leads to the default layout below.
            if (entry == null) return null;
            XDocument doc;
            try
            {
                using var s = entry.Open();
                doc = XDocument.Load(s);
            }
            catch { return null; }
            // 본문 스타일은 실제로 쓰이는 문단 수로 고른다(동률이면 한글 기본인 바탕글).
            foreach (ZipArchiveEntry section in zip.Entries.Where(e =>
                e.FullName.StartsWith("Contents/section", StringComparison.OrdinalIgnoreCase)
                && e.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)))
            {
                // Paragraphs counted before a parse failure in a section are kept.
                try
                {
                    using var s = section.Open();
                    using var r = XmlReader.Create(s);
                    while (r.Read())
                    {
                        if (r.NodeType == XmlNodeType.Element && r.LocalName == "p"
                            && int.TryParse(r.GetAttribute("styleIDRef"), out int styleId))
                        {
                            used[styleId] = used.GetValueOrDefault(styleId) + 1;
                        }
                    }
                }
                catch { }
            }
            return doc;
        });
        if (header == null)
        {
            return new HwpStyleLayout(normalStyle, bodyStyle, outlineMap, 0, -1, null);
        }
        try
        {
            // Maps paraPr ID to outline level, only for heading elements whose type is OUTLINE.
            var paraToLevel = new Dictionary<int, int>();
            foreach (XElement paraPr in header.Descendants(_hh + "paraPr"))
            {
                if (!int.TryParse((string?)paraPr.Attribute("id"), out int paraId)) continue;
                XElement? heading = paraPr.Descendants(_hh + "heading").FirstOrDefault();
                if (heading != null && string.Equals((string?)heading.Attribute("type"), "OUTLINE", StringComparison.OrdinalIgnoreCase)
                    && int.TryParse((string?)heading.Attribute("level"), out int level))
                {
                    paraToLevel[paraId] = level;
                }
            }
            // Each style gets one role, tested in order: normal, body, table, outline. Later
            // normal or body matches overwrite earlier ones, while the table role keeps the first
            // match. Outline levels outside the map are ignored.
            foreach (XElement style in header.Descendants(_hh + "style"))
            {
                if (!int.TryParse((string?)style.Attribute("id"), out int styleId)
                    || !int.TryParse((string?)style.Attribute("paraPrIDRef"), out int paraId)) continue;
                string? koreanName = (string?)style.Attribute("name");
                string? englishName = (string?)style.Attribute("engName");
                names[styleId] = koreanName ?? englishName ?? styleId.ToString();
                if (koreanName == "바탕글" || string.Equals(englishName, "Normal", StringComparison.OrdinalIgnoreCase))
                {
                    normalStyle = styleId;
                }
                else if (koreanName == "본문" || string.Equals(englishName, "Body", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(englishName, "Body Text", StringComparison.OrdinalIgnoreCase))
                {
                    bodyStyle = styleId;
                    hasBodyStyle = true;
                }
                else if (koreanName == "표내용" && tableStyle < 0)
                {
                    tableStyle = styleId;
                }
                else if (paraToLevel.TryGetValue(paraId, out int level) && level >= 0 && level < outlineMap.Length)
                {
                    outlineMap[level] = styleId;
                }
            }
            // Also covers a document with no body-like style, where body falls back to normal.
            if (bodyStyle == 0) bodyStyle = normalStyle;
        }
        catch { }
        // 실제로 많이 쓰인 쪽을 본문으로 삼는다
        var styleForBodyText = hasBodyStyle && bodyStyle != normalStyle
            && used.GetValueOrDefault(bodyStyle) > used.GetValueOrDefault(normalStyle)
            ? bodyStyle : normalStyle;
        // Names fall back to "바탕글" for the body-text style, and to null for a missing table style
        // or an unset outline level among the first three.
        return new HwpStyleLayout(normalStyle, bodyStyle, outlineMap, styleForBodyText, tableStyle,
            new MarkdownStyles(names.GetValueOrDefault(styleForBodyText, "바탕글"),
                tableStyle >= 0 ? names.GetValueOrDefault(tableStyle) : null,
                outlineMap.Take(3).Select(id => id > 0 ? names.GetValueOrDefault(id) : null).ToArray()));
    }
}
