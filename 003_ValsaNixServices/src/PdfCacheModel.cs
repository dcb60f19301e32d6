using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Melnotor.Automation.JalveRa;

namespace ValsaNix.Services;

/// One vector rule on a PDF page: orientation, position, extent and stroke width.
public sealed record PdfRule(bool Horizontal, double At, double From, double To, double Width);

/// Everything grading needs from ONE reading of a working PDF — the per-page
/// vector-line comparison feed plus the per-page image catalog, bundled so a run
/// builds it once.
public sealed record PdfAnalysisData(
    Dictionary<int, List<(double Y, string FlatKey, double[] Value, double[] Feature)>>? Lines,
    int Pages,
    Dictionary<int, List<(double Left, double Top, double Right, double Bottom)>>? Images,
    Dictionary<int, List<PdfPrecisePlacement.LineBand>>? Bands,
    string? BandError)
{
    /// The working PDF exists but its images could not be read — distinct from
    /// "no entry".
    public bool ImagesReadFailed { get; init; }

    /// The replacement rule set per page; absent when the rules stage did not run.
    public Dictionary<int, List<PdfRule>>? Rules { get; init; }

    /// Every path stroke's endpoints per page. Absent = unread.
    public Dictionary<int, List<(double, double, double, double)>>? Paths { get; init; }

    /// Ink per PDF image object, parallel to that page's Images list by index;
    /// null entry = unknown ink. Null frame = unread.
    public Dictionary<int, List<(double, double, double, double)?>>? ImageInk { get; init; }

    /// `PdfPrecisePlacement.BandsVersion` the Bands frame was read under.
    public int BandsVersion { get; init; }
}

/// Timing callback for the main pipeline stages, reported as plain milliseconds
/// so the UI layer can log them.
public sealed record RegradeTiming(string Stage, double Milliseconds, string? Detail = null);

/// Optional observer for regrade stage timings, held in an `AsyncLocal` so it
/// flows with the calling context across awaits.
public static class RegradeDiagnostics
{
    /// <summary>
    /// AsyncLocal keeps each calling flow's observer separate. A value set inside an awaited method
    /// does not reach its caller.
    /// </summary>
    private static readonly AsyncLocal<Action<RegradeTiming>?> Sink = new();

    public static Action<RegradeTiming>? Observer
    {
        get => Sink.Value;
        // Only the current async context changes. Contexts already running keep their own value.
        set => Sink.Value = value;
    }

    /// <summary>
    /// Reads the elapsed time without stopping the clock, so one stopwatch can report several
    /// stages in turn.
    /// </summary>
    internal static void Report(string stage, Stopwatch clock, string? detail = null)
    {
        // With no observer set, nothing is built or reported.
        Observer?.Invoke(new RegradeTiming(stage, clock.Elapsed.TotalMilliseconds, detail));
    }
}
