using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZalreRel.Mcp;

namespace ValsaNix.Services;

/// <summary>
/// 패널 앱(MelnotorHWP-App)의 제어 창구. 사용자 세션마다 하나인 명명된 파이프로, 연결 하나에
/// JSON 요청 한 줄을 받아 JSON 답 한 줄을 돌려준다(<c>{"command":"open", …}</c> →
/// <c>{"ok":true, …}</c> 또는 <c>{"ok":false,"error":"…"}</c>). 앱이 <see cref="Serve"/>로 열고,
/// 호스트의 도구·작업 중 창·두 번째로 시작한 앱이 <see cref="Send"/>로 부른다.
/// </summary>
public static class AppControl
{
    private static readonly UTF8Encoding Utf8 = new(false);

    /// <summary>호스트 파이프와 같은 세션 열쇠를 쓴다 — 다른 사용자·세션의 앱에는 닿지 않는다.</summary>
    public static string PipeName => $"bckhwp-app-{McpHostIdentity.Key}";

    /// <summary>read-outline·overlay가 결과를 쓰는 폴더(%LocalAppData%\ZalreRel\JalveRa\reads).</summary>
    public static string ReadsDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalreRel", "JalveRa", "reads");

    /// <summary>실패 답.</summary>
    public static JsonObject Error(string message) => new() { ["ok"] = false, ["error"] = message };

    /// <summary>
    /// 창구를 열고 요청마다 handler의 답을 돌려준다. 연결은 저마다 따로 답하므로 긴 읽기 중에도
    /// 다른 요청(status·cancel)을 받는다. 토큰이 취소되면 더 받지 않는다.
    /// </summary>
    public static void Serve(Func<JsonObject, Task<JsonObject>> handler, CancellationToken cancel)
        => Serve(PipeName, handler, cancel);

    /// <summary>이름을 준 파이프로 연다(시험은 세션 열쇠 없이 제 이름을 쓴다).</summary>
    internal static void Serve(string pipeName, Func<JsonObject, Task<JsonObject>> handler, CancellationToken cancel)
        => _ = Task.Run(() => ListenAsync(pipeName, handler, cancel));

    private static async Task ListenAsync(string pipeName, Func<JsonObject, Task<JsonObject>> handler, CancellationToken cancel)
    {
        while (!cancel.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync(cancel).ConfigureAwait(false);
                var accepted = pipe;
                pipe = null;
                _ = Task.Run(() => AnswerAsync(accepted, handler));
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                // 파이프를 만들지 못해도 창구가 조용히 죽지 않게, 잠깐 쉬고 다시 연다.
                ComLog.Warn("앱 제어 창구 오류: " + ex.Message);
                try { await Task.Delay(500, cancel).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
            finally
            {
                pipe?.Dispose();
            }
        }
    }

    private static async Task AnswerAsync(NamedPipeServerStream pipe, Func<JsonObject, Task<JsonObject>> handler)
    {
        using (pipe)
        {
            try
            {
                using var reader = new StreamReader(pipe, Utf8, false, -1, leaveOpen: true);
                using var writer = new StreamWriter(pipe, Utf8, -1, leaveOpen: true) { AutoFlush = true };
                var line = await reader.ReadLineAsync().ConfigureAwait(false);
                if (line is null) return;
                JsonObject reply;
                try
                {
                    reply = JsonNode.Parse(line) is JsonObject request
                        ? await handler(request).ConfigureAwait(false)
                        : Error("요청은 JSON 객체 한 줄이어야 합니다.");
                }
                catch (JsonException ex) { reply = Error("요청을 읽지 못했습니다: " + ex.Message); }
                catch (Exception ex) { reply = Error(ex.Message); }
                await writer.WriteLineAsync(reply.ToJsonString()).ConfigureAwait(false);
            }
            catch (IOException) { /* 부른 쪽이 기다리다 끊었다 */ }
        }
    }

    /// <summary>
    /// 떠 있는 앱에 요청을 보내고 답을 받는다. 앱이 없거나 timeoutMs 안에 답하지 않으면 null.
    /// </summary>
    public static JsonObject? Send(JsonObject request, int timeoutMs) => Send(PipeName, request, timeoutMs);

    internal static JsonObject? Send(string pipeName, JsonObject request, int timeoutMs)
    {
        try
        {
            using var cancel = new CancellationTokenSource(timeoutMs);
            return SendAsync(pipeName, request, cancel.Token).GetAwaiter().GetResult();
        }
        catch (Exception ex) when (ex is OperationCanceledException or TimeoutException or IOException
                                       or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    private static async Task<JsonObject?> SendAsync(string pipeName, JsonObject request, CancellationToken cancel)
    {
        using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        await pipe.ConnectAsync(cancel).ConfigureAwait(false);
        using var reader = new StreamReader(pipe, Utf8, false, -1, leaveOpen: true);
        using var writer = new StreamWriter(pipe, Utf8, -1, leaveOpen: true) { AutoFlush = true };
        await writer.WriteLineAsync(request.ToJsonString()).ConfigureAwait(false);
        var line = await reader.ReadLineAsync(cancel).ConfigureAwait(false);
        return line is null ? null : JsonNode.Parse(line) as JsonObject;
    }
}
