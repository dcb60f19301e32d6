/*
 * Writes one JSON record per timed operation to the "timing" log channel, with byte counts rounded
 * to megabytes at one decimal place (for example, 1572864 → 1.5) and errors cut to 120 characters.
 * Any logging failure is swallowed. SizeOf returns a file's byte count, or null for an empty path,
 * a missing file or an I/O error.
 */
using System;
using System.IO;

namespace ValsaNix.Services;

/// 한컴 작업 시간 측정 기록(JSONL "timing").
public static class HancomTimings
{
    public static void Record(string kind, string label, long? sourceBytes, long? outputBytes,
        long? openMs, long saveMs, long? readMs, bool ok, string error = null)
    {
        try
        {
            // The test field is true only when JALVERA_CALL_PURPOSE is "test", and null otherwise.
            ZalreRel.Mcp.McpLogs.WriteJson("timing", new
            {
                ts = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fff"),
                runtime = McpCallLog.Runtime,
                kind,
                label,
                sourceMb = Mb(sourceBytes),
                outputMb = Mb(outputBytes),
                openMs,
                saveMs,
                readMs,
                ok,
                error = error?.Length > 120 ? error[..120] : error,
                test = Environment.GetEnvironmentVariable("JALVERA_CALL_PURPOSE") == "test" ? true : (bool?)null,
            });
        }
        catch { }
    }

    private static double? Mb(long? bytes) => bytes is { } b ? Math.Round(b / 1048576.0, 1) : null;

    /// 파일 크기(바이트). 없거나 읽을 수 없으면 null.
    public static long? SizeOf(string path)
    {
        try { return path is { Length: > 0 } && File.Exists(path) ? new FileInfo(path).Length : null; }
        catch { return null; }
    }
}
