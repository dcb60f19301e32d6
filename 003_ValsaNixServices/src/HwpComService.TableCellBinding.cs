/*
 * Maps a document's table cells to editor positions. It reads the table structure from an HWPX
 * snapshot file, then binds only the requested tables when a non-empty set is given. If that
 * subset bind fails, it binds every table instead. The result is cached per document, and the
 * caller's cursor position is restored afterward.
 */
using Melnotor.Automation.JalveRa;
using ValsaNix.Models;
using Microsoft.CSharp.RuntimeBinder;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    private CellBinding BindCells(JalveRa hwp, HwpDocumentKey document, Action<string>? alsoRead = null, IReadOnlyCollection<int>? tables = null)
    {
        var snapshot = ReadHwpxSnapshotFile(hwp, document.DocumentId, "jalvera_cells",
            path =>
            {
                alsoRead?.Invoke(path);
                return new OriginalFormReader().ReadStructure(path, false);
            },
            "HWPX", "lock:false");

        var raw = hwp.hwp;
        // Binding moves the cursor, so the position is saved here and restored in the finally
        // block, even when binding throws.
        raw.GetPos(out int savedList, out int savedPara, out int savedPos);
        try
        {
            var anchors = new Dictionary<int, (int list, int para, int pos)>();
            Dictionary<(int, int), OriginalFormComRunner.Position>? byPath = null;
            if (tables is { Count: > 0 })
            {
                var bindTimer = Stopwatch.StartNew();
                try
                {
                    byPath = OriginalFormComRunner.BindTables(raw, snapshot.Tables, tables, anchors);
                }
                catch (Exception e) when (e is COMException or RuntimeBinderException or InvalidOperationException)
                {
                    byPath = null;
                }

                // Null here means the subset bind either returned null or threw a caught COM,
                // binder or invalid-operation error. Anchors it left behind are cleared before the
                // full bind.
                if (byPath == null)
                {
                    anchors.Clear();
                    ComLog.Trace($"표 {string.Join(',', tables)}만 짝짓지 못해 전체를 짝짓습니다({bindTimer.ElapsedMilliseconds} ms).");
                }
            }

            // Partial is true only when the subset bind succeeded. A null or empty table set goes
            // straight to the full bind.
            var partial = byPath != null;
            if (byPath == null)
            {
                byPath = OriginalFormComRunner.Bind(raw, snapshot.Tables, anchors, verifyText: false);
            }
            var positions = byPath;
            var result = new CellBinding { Snapshot = snapshot, Positions = positions, Anchors = anchors, Partial = partial };
            // Replaces any earlier binding cached under the same document key.
            _cellBindings[document] = result;
            return result;
        }
        finally
        {
            // Restore errors are swallowed so they do not hide the result or the exception being
            // propagated.
            try { raw.SetPos(savedList, savedPara, savedPos); }
            catch { }
        }
    }
}
