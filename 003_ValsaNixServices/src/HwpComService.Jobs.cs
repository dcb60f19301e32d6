using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ValsaNix.Models;

namespace ValsaNix.Services;

// 공개 메서드가 부르는 *Core/Run*: 요청 값을 작업 범위(HwpComService.JobScopes.cs)에 담아 열린 문서에서 돌린다.
public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    /// <summary>서식 있는 찾아 바꾸기: 요청을 <see cref="StyledReplaceJob"/>에 담아 열린 문서에서 돌린다.</summary>
    private StyledReplaceResult ReplaceStyledCore(HwpDocumentInfo doc, string find, string? replace, string[]? replaceLines,
        List<(int pos, string ch)> specials, int specialSpaces, CharShapeRequest? shape, int? tableIndex, int? cellIndex,
        int maxMatches, bool hangingIndent, int? scopeList, int? scopeParagraph, bool answerStyle)
    {
        var job = new StyledReplaceJob
        {
            hwp = FindHwpForDocument(doc.Key) ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다."),
            outer = new StyledReplaceRequest
            {
                doc = doc, service = this, find = find, replace = replace, replaceLines = replaceLines,
                specials = specials, specialSpaces = specialSpaces, shape = shape, tableIndex = tableIndex,
                cellIndex = cellIndex, maxMatches = maxMatches, hangingIndent = hangingIndent,
                scopeList = scopeList, scopeParagraph = scopeParagraph, answerStyle = answerStyle,
            },
        };
        var result = OnActiveDocument(job.hwp, doc.DocumentId, job.Execute);
        // 글을 바꿨으면 기억해 둔 칸 바인딩은 바뀌기 전 글을 가리킨다.
        if (replace is not null && result.Changes.Count > 0) InvalidateCellBindings(doc.Key);
        return result;
    }

    /// <summary>표 행 지우기: <see cref="RowDeleteJob.DeleteRows"/>를 열린 문서에서 돌린다.</summary>
    private TableRowDeleteResult RunTableRowDelete(HwpDocumentInfo doc, int tableIndex, int row, int count, string expectedText)
    {
        var job = new RowDeleteJob
        {
            request = new RowDeleteRequest { doc = doc, service = this, tableIndex = tableIndex, row = row, count = count, expectedText = expectedText },
            hwp = FindHwpForDocument(doc.Key) ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다."),
        };
        return OnActiveDocument(job.hwp, doc.DocumentId, job.DeleteRows);
    }

    /// <summary>표 열 너비 맞춤: 요청을 <see cref="ColumnFitRequest"/>에 담아 돌린다.</summary>
    private TableColumnFitResult RunTableColumnFit(HwpDocumentInfo doc, int tableIndex, double? widthMm,
        IReadOnlyCollection<int> keepColumns, FitOptions options, bool dryRun, bool optimize, int maxRounds,
        double timeBudgetSec, string rowHeights)
        => new ColumnFitRequest
        {
            doc = doc, service = this, tableIndex = tableIndex, widthMm = widthMm, keepColumns = keepColumns,
            options = options, dryRun = dryRun, optimize = optimize, maxRounds = maxRounds,
            timeBudgetSec = timeBudgetSec, rowHeights = rowHeights,
        }.Run();

    /// <summary>표 행 높이 맞춤: 요청을 <see cref="RowFitScope"/>에 담아 돌린다.</summary>
    private TableRowFitResult FitTableRowsCore(HwpDocumentInfo doc, int tableIndex, IReadOnlyCollection<int> rows,
        int paddingSteps, double? targetHeightMm, int? targetPages, string? distribute)
        => new RowFitScope
        {
            doc = doc, service = this, tableIndex = tableIndex, rows = rows, paddingSteps = paddingSteps,
            targetHeightMm = targetHeightMm, targetPages = targetPages, distribute = distribute,
        }.Fit();

    /// <summary>행 높이 바꾸기: 옵션을 검사한 뒤 열린 문서에서 <see cref="ApplyRowHeightsOn"/>를 돌린다(<see cref="RowHeightsRequest"/>).</summary>
    private RowHeightsResult ApplyRowHeights(HwpDocumentInfo doc, int tableIndex, IReadOnlyCollection<int> rows,
        string mode, double? heightMm, bool fitPage, double? targetHeightMm) =>
        new RowHeightsRequest
        {
            doc = doc, service = this, tableIndex = tableIndex, rows = rows, mode = mode,
            heightMm = heightMm, fitPage = fitPage, targetHeightMm = targetHeightMm,
        }.Apply();

    /// <summary>구간 시계: 지난 구간의 밀리초를 돌려주고 새 구간을 시작한다.</summary>
    private static long TakeLap(ref LapClock lap)
    {
        long ms = lap.step.ElapsedMilliseconds;
        lap.step.Restart();
        return ms;
    }

    /// <summary>
    /// 사본의 구조를 처음 쓸 때에야 읽는다. 사본 파일은 그 전에 지워지므로 바이트를 잡아 두었다가 임시
    /// .hwpx 로 풀어 읽는다.
    /// </summary>
    private static Lazy<OriginalFormSnapshot> HwpxStructure(byte[] bytes) => new(() =>
    {
        string folder = Path.Combine(Path.GetTempPath(), "JalveRaSnapshots");
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, "structure-" + Guid.NewGuid().ToString("N") + ".hwpx");
        File.WriteAllBytes(path, bytes);
        try { return new OriginalFormReader().ReadStructure(path); }
        finally { try { File.Delete(path); } catch (IOException) { } }
    });

    /// <summary>
    /// 칸의 행·열·너비·높이가 모두 같은 표가 사본에 둘 이상이면 기록한다: 칸 크기 대조(<see cref="SameCellSizes"/>)로는
    /// 그 표들을 가르지 못한다.
    /// </summary>
    private static void SharedCellSizesNote(HwpxLayoutModel model)
    {
        var shared = model.Tables
            .GroupBy(t => string.Join(";", t.Cells.Select(c => $"{c.Row},{c.Col},{c.Width},{c.Height}")))
            .Where(g => g.Count() > 1)
            .Select(g => string.Join("·", g.Select(t => t.Index)))
            .ToList();
        if (shared.Count > 0)
            ComLog.Info($"사본의 표 {string.Join(", ", shared)}은(는) 칸 크기가 모두 같아 칸 크기로는 가려지지 않습니다.");
    }
}
