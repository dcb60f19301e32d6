/*
 * Scans each Hancom instance reached through HancomRot to find its owning process, whether its
 * window is visible and which documents it has open. It also picks an instance to open files in,
 * copies a section snapshot of an open document, and reads the current selection. ScanOne always
 * reports an entry as answered, so failures show up as process id 0, not visible, or a partial
 * document list. HancomToOpenIn filters the results that ScanOne stored in LastScannedHancoms. For
 * a table-cell block, CellBlockAddresses and ParseCellAddresses turn the TableFormula default
 * command into zero-based cell coordinates.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Melnotor.Automation.JalveRa;
using ValsaNix.Models;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    // ── 창 소유 프로세스/가시성(Win32) ───────────────────────────────────────
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint window);

    private ScannedHancom ScanOne(HancomRot.Entry entry)
    {
        object obj = HancomRot.Get(entry);
        // An unreachable entry still counts as answered, but with process id 0, so HancomToOpenIn
        // never chooses it.
        if (obj is null)
            return new ScannedHancom(entry, 0, false, Array.Empty<HwpDocumentInfo>(), Answered: true);

        var hwp = new JalveRa(obj);

        int pid = 0;
        bool visible = false;
        try
        {
            // Only the first window's handle is read, and its owner and visibility stand for the
            // whole instance.
            nint windowHandle = (nint)(long)hwp.hwp.hwp.XHwpWindows.Item(0).WindowHandle;
            // GetWindowThreadProcessId returns 0 on failure, and in that case pid stays 0.
            if (GetWindowThreadProcessId(windowHandle, out uint processId) != 0)
                pid = (int)processId;
            visible = IsWindowVisible(windowHandle);
        }
        catch
        {
            // 창을 읽지 못하면 프로세스 0, 비가시로 둔다
        }

        var docs = new List<HwpDocumentInfo>();
        try
        {
            var documents = hwp.Documents;
            for (int i = 0; i < documents.Count; i++)
            {
                HwpDocument document = documents[i];
                string fullName = document.FullName ?? string.Empty;
                var info = new HwpDocumentInfo(document.DocumentID, fullName,
                    string.IsNullOrEmpty(fullName) ? string.Empty : Path.GetFileName(fullName),
                    document.Path ?? string.Empty, pid);
                // Each document is passed to RememberDocumentWindow before it is listed, so a
                // failure partway keeps every earlier document both remembered and returned.
                RememberDocumentWindow(hwp, info);
                docs.Add(info);
            }
        }
        catch
        {
            // 문서를 읽지 못하면 그때까지 읽은 문서만 본다
        }

        return new ScannedHancom(entry, pid, visible, docs, Answered: true);
    }

    // 스캔해 둔 후보 중 이 앱 소유가 아닌 한글을 고른다. 보이는 창을 우선한다.
    private JalveRa? HancomToOpenIn()
    {
        // Sorting descending on the bool puts visible instances first, and the stable sort keeps
        // scan order within each group. The object is fetched again from HancomRot because the
        // scan keeps only the entry.
        foreach (var h in LastScannedHancoms
            .Where(a => a.Answered && a.AppProcessId != 0 && !IsOwnedApp(a.AppProcessId))
            .OrderByDescending(a => a.Visible))
        {
            object? obj = HancomRot.Get(h.Entry);
            if (obj is not null) return new JalveRa(obj);
        }
        return null;
    }

    // ── 열린 문서의 섹션 스냅샷 ─────────────────────────────────────────────

    public string SnapshotSections(HwpDocumentInfo doc, string destination)
    {
        JalveRa hwp = FindHwpForDocument(doc.Key)
            ?? throw new InvalidOperationException("열린 한글 문서를 찾을 수 없습니다.");
        return ReadHwpxSnapshotFile(hwp, doc.DocumentId, "bckhwp_sections", path =>
        {
            // With overwrite set to false, File.Copy throws if the destination already exists, so
            // the caller must supply a fresh path.
            File.Copy(path, destination, overwrite: false);
            return destination;
        }, "HWPX", "lock:false");
    }

    // ── 현재 선택 ────────────────────────────────────────────────────────────

    public SelectionReport GetSelection(HwpDocumentInfo doc)
    {
        return TraceCom($"GetSelection(doc={doc.DocumentId})", () => ReadSelection(doc));
    }

    static bool IsCellBlockMode(int mode) => mode == 3 || mode == 19;

    /// <summary>TableFormula 기본 명령에서 셀 주소를 읽는다. 읽지 못하면 null.</summary>
    static List<(int Row, int Col)>? CellBlockAddresses(dynamic h)
    {
        string cmd;
        try
        {
            dynamic pset = h.HParameterSet.HFieldCtrl;
            // If GetDefault reports false, there is no formula command to read, so the method
            // returns null.
            if (!(bool)h.HAction.GetDefault("TableFormula", pset.HSet))
                return null;
            cmd = (string)pset.Command ?? "";
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException
            or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or InvalidCastException)
        {
            return null;
        }
        // An empty command has no matches, so this also returns null.
        return ParseCellAddresses(cmd);
    }

    /// <summary>TableFormula 명령에서 셀 주소(행, 열; 0 기준)를 뽑는다. 범위(B1:C2)는 펼치고 중복은 뺀다.</summary>
    internal static List<(int Row, int Col)>? ParseCellAddresses(string command)
    {
        static int ColumnNumber(string letters)
        {
            int r = 0;
            // Letters are read as base 26 with A=1, then shifted to zero-based, so "B" gives 1 and
            // "AA" gives 26.
            foreach (char ch in letters) r = r * 26 + (ch - 'A' + 1);
            return r - 1;  // 0 베이스
        }

        var result = new List<(int, int)>();
        // Word boundaries keep text such as "SUM(" from matching, because no digits follow it. For
        // "=SUM(B1:C2)+A3" the matches are "B1:C2" and "A3".
        foreach (Match m in Regex.Matches(command.ToUpperInvariant(), @"\b([A-Z]{1,3})(\d{1,4})(?::([A-Z]{1,3})(\d{1,4}))?\b"))
        {
            int row = int.Parse(m.Groups[2].Value) - 1;
            int col = ColumnNumber(m.Groups[1].Value);
            int r2 = row, c2 = col;
            if (m.Groups[3].Success)
            {
                r2 = int.Parse(m.Groups[4].Value) - 1;
                c2 = ColumnNumber(m.Groups[3].Value);
                // Min and Max let a reversed range like C2:B1 expand the same way. B1:C2 adds
                // (0,1), (0,2), (1,1) and (1,2).
                for (int r = Math.Min(row, r2); r <= Math.Max(row, r2); r++)
                    for (int c = Math.Min(col, c2); c <= Math.Max(col, c2); c++)
                        result.Add((r, c));
            }
            else result.Add((row, col));
        }
        // Distinct keeps the first occurrence of each cell in order, and an empty result becomes
        // null so callers test a single case.
        result = result.Distinct().ToList();
        return result.Count > 0 ? result : null;
    }
}
