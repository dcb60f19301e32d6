/*
 * Keeps an in-memory table of tool calls that are running now and mirrors it to activity.json
 * after each change. Begin returns a new id that End later removes, and both update the table and
 * rewrite the file under one lock. Read parses the file back and returns null on any failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace ValsaNix.Services;

/// <summary>도구 실행 중 목록 파일. 이력이 아닌 실시간 현재값.</summary>
public static class McpActivity
{
    public sealed record Running(long Id, string Tool, string File, DateTime Started, bool Test);
    public sealed record Snapshot(DateTime Updated, int ProcessId, IReadOnlyList<Running> Running);

    public static string FilePath => Path.Combine(ZalreRel.Mcp.McpLogs.Directory, "activity.json");

    private static readonly object Gate = new();
    private static readonly Dictionary<long, Running> Now = new();
    private static long _next;

    public static long Begin(string tool, string file, bool test)
    {
        // Ids come from an atomic counter starting at 1, so they stay unique without the lock.
        var id = System.Threading.Interlocked.Increment(ref _next);
        lock (Gate)
        {
            Now[id] = new Running(id, tool, file, DateTime.Now, test);
            Write();
        }
        return id;
    }

    public static void End(long id)
    {
        lock (Gate)
        {
            Now.Remove(id);
            Write();
        }
    }

    private static void Write()
    {
        try
        {
            Directory.CreateDirectory(ZalreRel.Mcp.McpLogs.Directory);
            // The snapshot is written to a temp file named per process and then moved over the
            // target, so readers see a whole file. Each write leaves only this process's calls in
            // it.
            var tmp = FilePath + "." + Environment.ProcessId + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(
                new Snapshot(DateTime.Now, Environment.ProcessId, new List<Running>(Now.Values))));
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch
        {
            // 도구 실행을 표시 파일 기록 실패로 막지 않는다.
        }
    }

    /// <summary>읽기. 파일이 없거나 손상이면 null.</summary>
    public static Snapshot? Read()
    {
        try
        {
            // The wide share flags keep this read handle from blocking another handle that writes
            // or replaces the file.
            using var fs = new FileStream(FilePath, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            return JsonSerializer.Deserialize<Snapshot>(fs);
        }
        catch
        {
            return null;
        }
    }
}
