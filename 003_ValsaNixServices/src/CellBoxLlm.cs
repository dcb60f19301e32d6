using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

using System.Diagnostics;

namespace ValsaNix.Services;

/// <summary>
/// Cellbox as an LLM backend for the editor's assistant.
///
/// <para>Cellbox holds the API keys and bills the account's credits, so the editor never
/// sees a provider key; it only holds the account's sign-in token.</para>
/// </summary>
public static class CellBoxLlm
{
    // The model tiers the server accepts.
    public const string Sonnet = "claude-sonnet-5.5";
    public const string Opus = "claude-opus-5.5";
    public const string Haiku = "claude-haiku-5.5-cache";

    /// <summary>
    /// A single shared client for every call. The five-minute timeout allows for long model
    /// replies, and the caller's token can still cancel sooner.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    /// <summary>Where a caller points at instead of production. Development and testing only.</summary>
    public static string BaseUrl =>
        Environment.GetEnvironmentVariable("JALVERA_CELLBOX_URL") is { Length: > 0 } u
        ? u.TrimEnd('/') : "https://cellbox.ai";

    /// <summary>
    /// On-device storage for the sign-in token.
    ///
    /// <para>A per-user file, protected when it is written. Corrupt or short data reads as
    /// signed-out, never as an exception.</para>
    /// </summary>
    public static string TokenFile =>
        Environment.GetEnvironmentVariable("JALVERA_CELLBOX_TOKEN_FILE") is { Length: > 0 } f
        ? f
        : Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZalreRel", "JalveRa", "llm", "cellbox-token");

    /// <summary>Our own analytics label, so server-side totals can separate us from other clients.</summary>
    static string Version => Assembly.GetExecutingAssembly()
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";

    public static string DefaultModel =>
        Environment.GetEnvironmentVariable("JALVERA_ASSISTANT_MODEL") is { Length: > 0 } m
        ? m : Sonnet;

    // --- account -------------------------------------------------------

    static Saved? Load()
    {
        try
        {
            if (!File.Exists(TokenFile))
            {
                return null;
            }
            var saved = JsonSerializer.Deserialize<Saved>(
                Dpapi.Unprotect(File.ReadAllBytes(TokenFile)));
            // A record whose token is empty or null counts as signed out, just like a missing
            // file.
            return saved is { Token.Length: > 0 } ? saved : null;
        }
        // Unreadable, tampered-with or truncated data reads as signed out, exactly as if
        // never signed in. Only the read-side failures are caught, so a genuine logic
        // error is not mistaken for "not signed in".
        catch (Exception cause) when (cause is IOException or UnauthorizedAccessException
            or JsonException or Dpapi.Failure)
        {
            return null;
        }
    }

    /// <summary>Null when this editor has not signed in (and so declines cellbox work).</summary>
    public static CellBoxAccount? Account =>
        Load() is { } s ? new CellBoxAccount(s.UserId, s.Email, s.Name, s.SignedInAt) : null;

    public static void SignOut()
    {
        try
        {
            // File.Delete does not throw when the file is missing, so the catch only covers a
            // locked or inaccessible file.
            File.Delete(TokenFile);
        }
        // Already gone is already signed out. DirectoryNotFoundException derives from
        // IOException and reads "nothing to delete", exactly what the caller means.
        catch (Exception cause) when (cause is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Signs in by opening the browser, which already holds the session.
    ///
    /// <para>Waits for the browser's callback on a loopback port until the given timeout
    /// (ten minutes by default) or the cancellation ends the wait.</para>
    /// </summary>
    public static async Task<CellBoxAccount> SignInAsync(TimeSpan? timeout = null, CancellationToken cancel = default, Action<string>? announce = null)
    {
        // Loopback, on a port the OS picks and we hand Cellbox, with a random state so a
        // page we did not open cannot answer for us.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Sixteen random bytes give a 32-character lowercase hex state.
            string state = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            string url = $"{BaseUrl}/desktop-login?mode=cli&app=jalvera&port={port}&state={state}";

            if (!OpenBrowser(url))
            {
                // Opening the browser is best-effort, not the login. Announce the page,
                // never a token, to the caller when it shows one, and keep waiting for it.
                string notice = $"브라우저를 열지 못했습니다. 이 주소를 브라우저에 붙여 넣으세요: {url}";
                if (announce is null) Console.Error.WriteLine(notice); else announce(notice);
            }

            // Links, so a cancel or timeout from elsewhere also ends the wait for the
            // callback — which could otherwise hold this port and thread indefinitely.
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            wait.CancelAfter(timeout ?? TimeSpan.FromMinutes(10));   // ten minutes to finish signing in, then stand down
            string code;
            try
            {
                code = await WaitForCodeAsync(listener, state, wait.Token);
            }
            catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
            {
                // The message states ten minutes even when a different timeout was passed in.
                throw new TimeoutException("셀박스 로그인을 기다리다 시간이 지났습니다(10분).");
            }

            // The code is exchanged for the token from here, never from the browser, so
            // the token never sits in a page.
            var request = new JsonObject
            {
                ["code"] = code,
                ["client"] = "jalvera",
                ["device"] = Environment.MachineName,
            };
            using var response = await Http.PostAsync(BaseUrl + "/api/v1/auth/cli-token", Json(request), cancel);
            var reply = await ReadJsonAsync(response, cancel);
            if (!response.IsSuccessStatusCode)
            {
                throw Failure(response.StatusCode, reply, "셀박스 로그인");
            }

            // A reply without "api_key" fails here, before anything is written, so a failed
            // exchange never replaces an existing token file.
            var saved = new Saved(
                Token: (string?)reply?["api_key"] ?? throw new InvalidDataException("셀박스 응답에 토큰이 없습니다."),
                UserId: (string?)reply?["user_id"],
                Email: (string?)reply?["email"],
                Name: (string?)reply?["display_name"],
                SignedInAt: DateTime.Now);

            // The folder may not exist yet on first sign-in; CreateDirectory does nothing when it
            // is already there.
            Directory.CreateDirectory(Path.GetDirectoryName(TokenFile)!);
            File.WriteAllBytes(TokenFile, Dpapi.Protect(
                JsonSerializer.SerializeToUtf8Bytes(saved), "JalveRa CellBox token"));
            // Reading back through Account, rather than building the account from the reply, makes
            // the result come from what was actually stored.
            return Account!;
        }
        finally
        {
            // Stopping the listener frees the port on every path, including a browser that would
            // not open and a failed exchange.
            listener.Stop();
        }
    }

    /// <summary>
    /// Reads requests until the callback it wants arrives, and answers everything else.
    ///
    /// <para>One connection at a time, answering whatever else knocks: a favicon fetch,
    /// a request that is not a GET, or a code without the matching <c>state</c>.</para>
    /// </summary>
    static async Task<string> WaitForCodeAsync(TcpListener listener, string state, CancellationToken cancel)
    {
        while (true)
        {
            // A cancel or the timeout surfaces here as OperationCanceledException, which the
            // caller turns into a timeout error unless the caller's own token fired.
            using var client = await listener.AcceptTcpClientAsync(cancel);
            using var stream = client.GetStream();

            string head = await ReadHeadAsync(stream, cancel);
            // Only a three-part "GET target version" request line yields a target; anything else
            // becomes empty and falls through to the 404 answer.
            string target = head.Split(' ', 3) is ["GET", var t, _] ? t : "";

            if (!target.StartsWith("/callback?", StringComparison.Ordinal))
            {
                await RespondAsync(stream, 404, "없는 주소입니다.", cancel);
                continue;
            }

            // GroupBy keeps the first value of a repeated name, so "state=a&state=b" yields "a"; a
            // name with no "=" maps to an empty string. Plus signs become spaces before
            // unescaping, as form encoding writes them.
            var query = ParseQuery(target["/callback?".Length..]);
            // Both the random state and a non-empty code must be present. A mismatch gets a 400
            // and the loop keeps listening, so a stray or forged request does not end the sign-in.
            if (query.TryGetValue("state", out var s) && s == state
                && query.TryGetValue("code", out var code) && code.Length > 0)
            {
                await RespondAsync(stream, 200, "셀박스 로그인을 마쳤습니다. 이 탭을 닫고 MelnotorHWP로 돌아가세요.", cancel);
                return code;
            }

            await RespondAsync(stream, 400, "이 로그인 요청은 MelnotorHWP가 기다리던 것이 아닙니다. MelnotorHWP에서 다시 로그인하세요.", cancel);
        }
    }

    static async Task<string> ReadHeadAsync(Stream stream, CancellationToken cancel)
    {
        // The head is capped at 8192 bytes; a longer request is routed on whatever arrived, and
        // its request line is still the first thing read.
        var buffer = new byte[8192];
        int length = 0;
        while (length < buffer.Length)
        {
            int read = await stream.ReadAsync(buffer.AsMemory(length), cancel);
            if (read == 0)
            {
                break;
            }
            length += read;
            // Decoding the whole buffer on every read is quadratic in principle, but the cap keeps
            // it to at most 8 KB per pass.
            if (Encoding.ASCII.GetString(buffer, 0, length).Contains("\r\n\r\n"))
            {
                break;
            }
        }
        // The request line is all we route on; the headers are not needed here.
        string text = Encoding.ASCII.GetString(buffer, 0, length);
        int end = text.IndexOf("\r\n", StringComparison.Ordinal);
        // With no CRLF at all, the whole received text is treated as the request line.
        return end < 0 ? text : text[..end];
    }

    static Dictionary<string, string> ParseQuery(string query) => query
        .Split('&', StringSplitOptions.RemoveEmptyEntries)
        .Select(p => p.Split('=', 2))
        .GroupBy(p => Uri.UnescapeDataString(p[0]))
        .ToDictionary(g => g.Key, g => Uri.UnescapeDataString(g.First() is [_, var v] ? v.Replace('+', ' ') : ""));

    static async Task RespondAsync(Stream stream, int status, string message, CancellationToken cancel)
    {
        var body = Encoding.UTF8.GetBytes(
            "<!doctype html><html lang=\"ko\"><head><meta charset=\"utf-8\"><title>JalveRa</title></head>"
            + "<body style=\"font-family:'Malgun Gothic',sans-serif;margin:48px;color:#1F2328\">"
            + $"<h2>JalveRa</h2><p>{WebUtility.HtmlEncode(message)}</p></body></html>");
        // Only the 200, 400 and 404 statuses are ever sent, so every other status falls to "Not
        // Found".
        string reason = status switch { 200 => "OK", 400 => "Bad Request", _ => "Not Found" };
        var head = Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {status} {reason}\r\n"
            + "Content-Type: text/html; charset=utf-8\r\n"
            + $"Content-Length: {body.Length}\r\n"
            + "Cache-Control: no-store\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(head, cancel);
        await stream.WriteAsync(body, cancel);
    }

    // --- LLM -----------------------------------------------------------

    /// <summary>
    /// One round trip. The caller owns the loop: a tool-using turn may come back several
    /// times before a draft exists.
    /// </summary>
    public static async Task<CellBoxReply> ChatAsync(
        JsonArray messages, JsonArray? tools = null, string? model = null,
        int maxTokens = 4096, string feature = "jalvera-assistant", CancellationToken cancel = default)
    {
        var payload = new JsonObject
        {
            ["model"] = model ?? DefaultModel,
            ["max_tokens"] = maxTokens,
            ["stream"] = false,
            ["messages"] = messages.DeepClone(),

            // Attribution, so usage can be told apart by feature and client.
            ["metadata"] = new JsonObject
            {
                ["feature"] = feature,
                ["client"] = "JalveRa",
                ["version"] = Version,
            },
        };
        if (tools is { Count: > 0 })
        {
            // An empty tools array is left out entirely rather than sent as [].
            payload["tools"] = tools.DeepClone();
        }

        using var request = Authorized(HttpMethod.Post, "/api/v1/llm/chat");
        request.Content = Json(payload);
        using var response = await Http.SendAsync(request, cancel);
        var node = await ReadJsonAsync(response, cancel);
        if (!response.IsSuccessStatusCode)
        {
            throw Failure(response.StatusCode, node, "셀박스 LLM");
        }

        // A missing "choices" or "message" becomes an empty assistant message rather than an
        // exception, so a malformed 200 reads as an empty answer.
        var choice = node?["choices"]?[0];
        // OpenAI chat.completion: with tools the model answers with tool_calls and
        // content may be null. Handing that message back is how the caller continues
        // the loop, so it must keep its shape (role included) rather than be rebuilt.
        var message = choice?["message"]?.DeepClone() as JsonObject
            ?? new JsonObject { ["role"] = "assistant", ["content"] = "" };

        return new CellBoxReply(
            Message: message,
            FinishReason: (string?)choice?["finish_reason"],
            Model: Hd("X-LLM-Model", response) is { Length: > 0 } tier ? tier : (string?)node?["model"],
            RequestId: Hd("X-LLM-Request-ID", response) is { Length: > 0 } rid ? rid : null,
            PromptTokens: (int?)node?["usage"]?["prompt_tokens"] ?? 0,
            CompletionTokens: (int?)node?["usage"]?["completion_tokens"] ?? 0,
            Cache: Hd("X-LLM-Cache", response) is { Length: > 0 } cache ? cache : null);
    }

    public static async Task<JsonNode?> QuotaAsync(CancellationToken cancel = default)
    {
        using var request = Authorized(HttpMethod.Get, "/api/v1/llm/quota");
        using var response = await Http.SendAsync(request, cancel);
        var node = await ReadJsonAsync(response, cancel);
        // A non-2xx answer throws the mapped exception; on success the body may still be null if
        // it was empty or unparsable.
        return response.IsSuccessStatusCode ? node : throw Failure(response.StatusCode, node, "셀박스 LLM 몫");
    }

    // --- plumbing ------------------------------------------------------

    static HttpRequestMessage Authorized(HttpMethod method, string path)
    {
        // The token file is read fresh on each request, so a sign-out, including one forced by a
        // 401, takes effect on the very next call.
        string token = Load()?.Token
            ?? throw new CellBoxSignInRequiredException("셀박스에 로그인하지 않았습니다.");
        var request = new HttpRequestMessage(method, BaseUrl + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        // Say which editor spent the credits.
        request.Headers.Add("X-Credit-Source", "jalvera");
        return request;
    }

    static ByteArrayContent Json(JsonNode body)
    {
        var content = new ByteArrayContent(Encoding.UTF8.GetBytes(body.ToJsonString()));
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
        return content;
    }

    /// <summary>
    /// Null for an empty or unparsable body, not a parse error.
    ///
    /// <para><see cref="JsonNode.Parse(string, JsonNodeOptions?, JsonDocumentOptions)"/> demands
    /// a <i>value</i>, so an empty body would otherwise throw. <see cref="Failure"/> receives
    /// this result too, so the failure path is guarded the same way.</para>
    /// </summary>
    static async Task<JsonNode?> ReadJsonAsync(HttpResponseMessage response, CancellationToken cancel)
    {
        string text = await response.Content.ReadAsStringAsync(cancel);
        try
        {
            // JsonNode.Parse of "null" also returns null, so that body looks the same as an empty
            // one.
            return text.Length > 0 ? JsonNode.Parse(text) : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Maps a non-2xx answer to the exception that tells the user what to do about it.
    ///
    /// <para>Cellbox's error envelope is <c>{"error":{"code":"…","message":"…"}}</c>.
    /// <c>401</c> means the sign-in is no longer valid; <c>402</c>, <c>403</c> and
    /// <c>429</c> are refusals rather than outages, so they share one type.</para>
    /// </summary>
    static Exception Failure(HttpStatusCode status, JsonNode? node, string what)
    {
        var error = (node as JsonObject)?["error"];
        // The error may be an object carrying code and message, or a bare string; when neither
        // gives a code, the numeric status is used, for example "500".
        string? code = error is JsonObject errorObject ? (string?)errorObject["code"]
            : error is JsonValue v && v.TryGetValue<string>(out var s) ? s
            : null;
        code ??= ((int)status).ToString();
        // The message falls back from error.message, to a top-level message, to the status name
        // such as "InternalServerError".
        string message = (string?)(error as JsonObject)?["message"]
            ?? (string?)(node as JsonObject)?["message"] ?? status.ToString();

        if (status == HttpStatusCode.Unauthorized)
        {
            // A 401 from the sign-in exchange means the code was refused, not that the stored
            // token went bad, so the existing token is left alone.
            if (what != "셀박스 로그인")
            {
                // The token was revoked or the session lapsed. Keeping it is worse than
                // forgetting it: every later assistant call would fail the same way, with
                // nothing pointing at the cause.
                SignOut();
            }
            return new CellBoxSignInRequiredException($"{what}: 셀박스 로그인이 끝났거나 토큰이 끊겼습니다({code}).");
        }

        if (status is HttpStatusCode.PaymentRequired or HttpStatusCode.Forbidden or HttpStatusCode.TooManyRequests)
        {
            return new LlmRefusedException(code, message);
        }

        return new HttpRequestException($"{what} {(int)status} {code}: {message}");
    }

    /// <summary>Launches the user's browser. Substitutable so a test pretends to be one.</summary>
    public static Func<string, bool> OpenBrowser { get; set; } = url =>
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return true;
        }
        catch (Exception cause) when (cause is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // No browser registered, or the handler rejected it — not an editor fault:
            // the caller announces the URL and lets the user paste it. Everything else
            // (a programming error) is deliberately left to surface.
            return false;
        }
    };

    /// <summary>
    /// Returns the first value of the header, or an empty string when it is absent; callers treat
    /// empty as missing.
    /// </summary>
    static string Hd(string name, HttpResponseMessage r) =>
        r.Headers.TryGetValues(name, out var v) ? v.FirstOrDefault() ?? "" : "";

    sealed record Saved(string Token, string? UserId, string? Email, string? Name, DateTime SignedInAt);
}
