/*
 * Lists the documents open in each running Hancom instance that HancomRot.List reports. Each
 * instance is scanned on its own background STA thread, and the wait for all of them is bounded by
 * ScanTimeout. A scan still running from an earlier call is reused rather than restarted, tracked
 * through _scansRunning and _scanStarted under _scanLock. When an instance fails to answer in
 * time, its last result from _lastScan is reused unless its process has exited.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Docnet.Core;
using Docnet.Core.Models;
using ValsaNix.Models;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    /// <summary>
    /// Requires a non-empty lists. The block starts at the cell lists[0] and is extended by one
    /// move per remaining entry, and each step must land on the next expected list. Example: for
    /// lists {4, 9}, one move must end in list 9 or false is returned. Otherwise action's result is
    /// returned, with a COMException giving false.
    /// </summary>
    private static bool CellBlockAction(dynamic h, List<int> lists, string move, string action)
    {
        // Clears any existing selection so the new block starts from a known state.
        h.HAction.Run("Cancel");
        h.SetPos(lists[0], 0, 0);
        h.HAction.Run("TableCellBlock");
        h.HAction.Run("TableCellBlockExtend");
        int list = 0, para = 0, pos = 0;
        try
        {
            for (var i = 1; i < lists.Count; i++)
            {
                h.HAction.Run(move);
                h.GetPos(out list, out para, out pos);
                if (list != lists[i]) return false;
            }
            try { return (bool)h.HAction.Run(action); }
            catch (COMException) { return false; }
        }
        finally
        {
            // Runs on every exit path, so a failed check never leaves a block selected.
            h.HAction.Run("Cancel");
        }
    }

    /// <summary>
    /// Serves both as the total wait per call and as the age at which a carried-over scan counts as
    /// hung.
    /// </summary>
    internal static TimeSpan ScanTimeout { get; set; } = TimeSpan.FromSeconds(2);

    private IReadOnlyList<HwpDocumentInfo> GetOpenDocumentsCore()
    {
        IReadOnlyList<HancomRot.Entry> entries;
        try { entries = HancomRot.List(); }
        catch (Exception ex) when (ex is COMException or InvalidCastException)
        {
            return Array.Empty<HwpDocumentInfo>();
        }

        // Every scan is started or reused before any waiting, so the scans run concurrently.
        var scans = entries.Select(e => (e, scan: ScanFor(e))).ToList();
        // The deadline is shared across entries. With 2 s, if the first entry takes 1.5 s, the
        // rest get at most 0.5 s in total.
        var deadline = DateTime.UtcNow + ScanTimeout;
        var results = new List<ScannedHancom>();
        foreach (var (entry, scan) in scans)
        {
            // A scan older than ScanTimeout gets a zero wait, so it is only checked for
            // completion.
            var opHung = _scanStarted.TryGetValue(scan, out var started) && DateTime.UtcNow - started > ScanTimeout;
            var remaining = opHung ? TimeSpan.Zero : deadline - DateTime.UtcNow;
            if (scan.Wait(remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero)) { results.Add(scan.Result); continue; }

            var known = _lastScan.TryGetValue(entry, out var last);
            if (known && last.AppProcessId > 0 && !ProcessAlive(last.AppProcessId))
            {
                _lastScan.TryRemove(entry, out _);
                ComLog.Info($"한글({last.AppProcessId})이 끝나 그 문서 {last.Documents.Count}개를 목록에서 뺍니다.");
            }
            else
            {
                // TryAdd on _warnedStuck warns once per stuck entry until StartScan clears it on
                // completion.
                if (_warnedStuck.TryAdd(entry, 0))
                    ComLog.Warn($"한글 하나({(known ? last.AppProcessId.ToString() : "?")})가 {ScanTimeout.TotalSeconds:0.#}초 안에 답하지 않아 " +
                        (known ? $"지난 목록(문서 {last.Documents.Count}개)을 씁니다." : "목록에서 뺍니다."));
                if (known) results.Add(last with { Answered = false });
            }
        }

        // Drops cached results for vanished entries. Running scans are kept until they complete.
        foreach (var gone in _lastScan.Keys.Except(entries).ToList()) _lastScan.TryRemove(gone, out _);
        foreach (var finished in _scansRunning.Where(p => p.Value.IsCompleted && !entries.Contains(p.Key)).Select(p => p.Key).ToList())
            if (_scansRunning.TryRemove(finished, out var t)) _scanStarted.TryRemove(t, out _);

        LastScannedHancoms = results;
        var seen = new HashSet<int>();
        var open = new List<HwpDocumentInfo>();
        foreach (var r in results)
            if (r.AppProcessId == 0 || seen.Add(r.AppProcessId)) open.AddRange(r.Documents);
        return open;
    }

    internal static bool ProcessAlive(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return !process.HasExited;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // An ArgumentException means no such process. A Win32Exception is treated as alive.
            return ex is System.ComponentModel.Win32Exception;
        }
    }

    private Task<ScannedHancom> ScanFor(HancomRot.Entry entry)
    {
        lock (_scanLock)
        {
            // The lock keeps at most one unfinished scan per entry.
            if (_scansRunning.TryGetValue(entry, out var running) && !running.IsCompleted) return running;
            if (running != null) _scanStarted.TryRemove(running, out _);
            var scan = StartScan(entry);
            _scanStarted[scan] = DateTime.UtcNow;
            return _scansRunning[entry] = scan;
        }
    }

    private Task<ScannedHancom> StartScan(HancomRot.Entry entry)
    {
        // Asynchronous continuations keep awaiting code off the scan thread.
        var done = new TaskCompletionSource<ScannedHancom>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            ScannedHancom result;
            try { result = ScanOne(entry); }
            catch (Exception) { result = new ScannedHancom(entry, 0, false, Array.Empty<HwpDocumentInfo>(), true); }
            // The cache is updated before the task completes, so a waiter also sees it in
            // _lastScan.
            _lastScan[entry] = result;
            if (_warnedStuck.TryRemove(entry, out _))
                ComLog.Info($"한글({result.AppProcessId})이 다시 답합니다.");
            done.SetResult(result);
        }) { IsBackground = true, Name = "JalveRa Hancom scan" };
        // COM access here runs on a single-threaded apartment thread.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return done.Task;
    }
}
