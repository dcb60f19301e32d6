/*
 * Asks an external proxy executable for the MCP client registration state and turns its JSON reply
 * into McpClientState records. StatusAsync and RegisterAsync each run Run on the thread pool with
 * a different flag, then pass the returned object to Parse. Run finds the executable through Proxy
 * and waits up to one minute. It throws unless the output parses and carries ok: true, so callers
 * see every failure as an exception from the returned task.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;

namespace ValsaNix.Services;

/// <summary>한 클라이언트의 등록 상태.</summary>
public sealed record McpClientState(string Id, string Name, bool Available, bool Registered, bool Current);

/// <summary>
/// MCP 등록 표면(<c>TorneLin.exe --mcp-status/--mcp-register</c>)의 GUI쪽 소비자.
/// GUI는 두 명령의 결과(clients 배열)만 읽는다.
/// </summary>
public static class McpClients
{
    /// <summary>MCP 프록시(TorneLin.exe).</summary>
    public static string? Proxy =>
        Environment.GetEnvironmentVariable("JALVERA_MCP_PROXY") is { Length: > 0 } over
            ? (File.Exists(over) ? over : null)   // 오버라이드가 있으면 그것만 본다 — 없어도 폴백하지 않는다.
            : (new[]
            {
                Path.Combine(AppContext.BaseDirectory, "mcp", "TorneLin.exe"),   // 실행 파일 옆 mcp 폴더
                Path.Combine(AppContext.BaseDirectory, "TorneLin.exe"),          // 실행 파일 옆
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalreRel", "MelnotorHWP", "Proxy", "TorneLin.exe"),
            }).FirstOrDefault(File.Exists);

    /// <summary>트레이가 같은 폴더에서 관리하는 설치면 true.</summary>
    public static bool TrayManaged => File.Exists(Path.Combine(AppContext.BaseDirectory, "plugin.json"));

    /// <summary>등록 상태를 조회한다 — 프록시를 찾지 못하거나 실행이 실패하면 예외.</summary>
    public static Task<IReadOnlyList<McpClientState>> StatusAsync() =>
        Task.Run<IReadOnlyList<McpClientState>>(() => Parse(Run("--mcp-status")));

    /// <summary>클라이언트 하나를 등록한다.</summary>
    public static Task<IReadOnlyList<McpClientState>> RegisterAsync(string client) =>
        Task.Run<IReadOnlyList<McpClientState>>(() => Parse(Run("--mcp-register", client)));

    /// <summary>
    /// Missing fields fall back to empty strings or false. A reply without a clients array gives an
    /// empty list rather than an error; for example {"ok":true} parses to zero clients.
    /// </summary>
    static IReadOnlyList<McpClientState> Parse(JsonNode node) =>
        node["clients"] is JsonArray clients
            ? clients.Select(c => new McpClientState((string?)c?["id"] ?? "", (string?)c?["name"] ?? "",
                (bool?)c?["available"] ?? false, (bool?)c?["registered"] ?? false, (bool?)c?["current"] ?? false)).ToList()
            : new List<McpClientState>();

    static JsonNode Run(params string[] args)
    {
        // Proxy is evaluated again on every call, so an override that names a file that does not
        // exist yields null and leads to this exception.
        var psi = new ProcessStartInfo(Proxy ?? throw new FileNotFoundException("MCP 프록시(TorneLin.exe)를 찾지 못했습니다."))
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = new UTF8Encoding(false),
        };
        // ArgumentList passes each argument separately, so a client name containing spaces reaches
        // the proxy as one argument without manual quoting.
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Both redirected streams are drained asynchronously before waiting; an unread stderr pipe
        // could fill up and block the child until the timeout.
        var stdout = p.StandardOutput.ReadToEndAsync();
        p.StandardError.ReadToEndAsync();
        // Kill(true) also ends the child's own child processes, and a failure to kill is ignored
        // so that the TimeoutException is still thrown.
        if (!p.WaitForExit(60_000)) { try { p.Kill(true); } catch { } throw new TimeoutException("MCP 등록이 1분 안에 끝나지 않았습니다."); }
        // Empty output makes JsonNode.Parse throw, while a literal null reply becomes the
        // InvalidDataException.
        var result = JsonNode.Parse(stdout.Result) ?? throw new InvalidDataException("MCP 등록 결과를 읽지 못했습니다.");
        // A missing or false ok counts as failure, and the proxy's error text becomes the
        // exception message when present.
        if (result["ok"]?.GetValue<bool>() != true)
            throw new InvalidOperationException((string?)result["error"] ?? "MCP 등록에 실패했습니다.");
        return result;
    }
}
