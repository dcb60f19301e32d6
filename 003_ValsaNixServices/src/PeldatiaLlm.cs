/*
 * Talks to an LLM gateway over HTTP. It reads a bearer key from an environment variable, or else
 * from a per-user file protected with DPAPI, and uses it to send chat completions and list models.
 * When there is no key yet, RequestKeyAsync registers a device-style key request. ClaimKeyAsync
 * then polls that request's credential URI until approval and saves the issued key through
 * SaveKey, so later LoadKey calls find it. All calls share one static HttpClient and resolve
 * relative paths against BaseUrl, which is read from the environment on each access.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ValsaNix.Services;

/// <summary>peldatia.com gateway LLM 채널. 채팅·모델 조회는 Bearer(Authorization) 키, 키는 신청 후 승인되면 수령한다.</summary>
public static class PeldatiaLlm
{
    /// <summary>
    /// Shared by every call in the class. The five-minute timeout applies to each single request,
    /// not to the whole claim polling loop.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    public static string BaseUrl
    {
        get
        {
            // An empty variable counts as unset. TrimEnd removes every trailing slash, so BaseUrl
            // plus "/v1/models" never gives a double slash.
            string v = Environment.GetEnvironmentVariable("JALVERA_PELDATIA_URL") ?? "";
            return (v.Length > 0 ? v : "https://peldatia.com").TrimEnd('/');
        }
    }

    public static string KeyFile
    {
        get
        {
            // An empty override falls back to a file under the per-user local application data
            // folder; SaveKey creates its folder when missing.
            string v = Environment.GetEnvironmentVariable("JALVERA_PELDATIA_KEY_FILE") ?? "";
            return v.Length > 0 ? v : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZalreRel", "JalveRa", "llm", "peldatia-key");
        }
    }

    /// <summary>
    /// Reads and decrypts the key on every access, so it reflects a key saved since the last check.
    /// </summary>
    public static bool HasKey => LoadKey() is not null;

    public static string? LoadKey()
    {
        // The environment key wins over the saved file and is trimmed; file contents were already
        // trimmed by SaveKey.
        string env = Environment.GetEnvironmentVariable("JALVERA_PELDATIA_KEY") ?? "";
        if (env.Length > 0) return env.Trim();
        try
        {
            // A blob that fails to decrypt throws CryptographicFailure from Crypt, which the
            // filter below turns into no key.
            return File.Exists(KeyFile)
                ? Encoding.UTF8.GetString(Unprotect(File.ReadAllBytes(KeyFile))) : null;
        }
        // 키 파일 I/O·복호화 실패도 "키 없음"으로 본다.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicFailure)
        { return null; }
    }

    /// <summary>키를 DPAPI(CurrentUser) 보호해 저장한다.</summary>
    public static void SaveKey(string key)
    {
        // Creates the folder first so the first save on a new profile does not fail; an existing
        // key file is overwritten.
        Directory.CreateDirectory(Path.GetDirectoryName(KeyFile)!);
        File.WriteAllBytes(KeyFile, Protect(Encoding.UTF8.GetBytes(key.Trim())));
    }

    /// <summary>peldatia.com gateway 채팅. <paramref name="json"/>이면 모델이 JSON 객체로 답하게 한다.</summary>
    public static async Task<LlmAnswer> ChatAsync(
        string model, string system, string user, int maxTokens = 4096,
        bool json = false, string? feature = null, CancellationToken cancel = default)
    {
        // The key is loaded per call, so a key claimed after startup is used without a restart.
        string key = LoadKey() ?? throw new InvalidOperationException(
            "peldatia LLM 키가 없습니다(JALVERA_PELDATIA_KEY 또는 키 신청).");
        // Chat body with one system and one user message. Streaming is off, so the whole answer
        // arrives in one response, and a null feature is tagged with a default name.
        var body = new JsonObject
        {
            ["model"] = model,
            ["max_tokens"] = maxTokens,
            ["stream"] = false,
            ["messages"] = new JsonArray(
                new JsonObject { ["role"] = "system", ["content"] = system },
                new JsonObject { ["role"] = "user", ["content"] = user }),
            ["metadata"] = new JsonObject { ["feature"] = feature ?? "jalvera", ["client"] = "JalveRa" },
        };
        // Added only when JSON output is asked for, so plain calls send no response_format field.
        if (json) body["response_format"] = new JsonObject { ["type"] = "json_object" };

        using var request = new HttpRequestMessage(HttpMethod.Post,
            BaseUrl + "/v1/chat/completions");
        request.Content = new StringContent(
            body.ToJsonString(), Encoding.UTF8, "application/json");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);

        using var response = await Http.SendAsync(request, cancel);
        string raw = await response.Content.ReadAsStringAsync(cancel);
        // Parsed before the status check so error payloads can be read; a non-JSON body leaves
        // root null instead of throwing.
        JsonNode? root = null;
        try { root = JsonNode.Parse(raw); }
        catch (JsonException) { }
        if (!response.IsSuccessStatusCode)
        {
            // The code prefers error.code and falls back to the numeric status. The message takes
            // error.message, or error itself when it is a string, else the reason phrase. For
            // example, a 429 whose body has error "busy" gives code "429" and message "busy".
            JsonNode? err = root is JsonObject o ? o["error"] : null;
            string code = err is JsonObject eo ? (string?)eo["code"] ?? ((int)response.StatusCode).ToString()
                                               : ((int)response.StatusCode).ToString();
            string msg = err is JsonObject mo ? (string?)mo["message"] ?? response.ReasonPhrase ?? ""
                                              : err is JsonValue v && v.TryGetValue(out string? s) ? s
                                              : (response.ReasonPhrase ?? "");
            // 권한상 막힌 요청(403)은 장애가 아니라 거절로 구분한다.
            if (response.StatusCode == HttpStatusCode.Forbidden)
                throw new LlmRefusedException(code, msg);
            // Any other failure status, such as 401 or 500, surfaces as an HttpRequestException
            // carrying the status, code and message.
            throw new HttpRequestException($"peldatia LLM {(int)response.StatusCode} {code}: {msg}");
        }
        // A success body without choices yields an empty answer rather than an exception.
        string content = (string?)root?["choices"]?[0]?["message"]?["content"] ?? "";
        // 응답한 모델은 헤더를 우선한다.
        string model2 = Hd("X-LLM-Model", response) is { Length: > 0 } re ? re
                        : (string?)root?["model"];
        // An absent or empty request-ID header becomes null in the answer, and missing usage
        // counts become 0.
        string reqId = Hd("X-LLM-Request-ID", response);
        return new LlmAnswer(content, model2, reqId is { Length: > 0 } ? reqId : null,
            (int?)root?["usage"]?["prompt_tokens"] ?? 0,
            (int?)root?["usage"]?["completion_tokens"] ?? 0);
    }

    /// <summary>허용 모델과 제한(restricted) 모델 목록.</summary>
    public static async Task<(List<string> Allowed, List<string> Restricted)> ModelsAsync(
        CancellationToken cancel = default)
    {
        // Unlike ChatAsync, failures here throw through EnsureSuccessStatusCode without reading
        // the error body, so a 403 is not turned into LlmRefusedException.
        string key = LoadKey() ?? throw new InvalidOperationException("peldatia LLM 키가 없습니다.");
        using var request = new HttpRequestMessage(HttpMethod.Get, BaseUrl + "/v1/models");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        using var response = await Http.SendAsync(request, cancel);
        response.EnsureSuccessStatusCode();
        var root = JsonNode.Parse(await response.Content.ReadAsStringAsync(cancel));
        // Allowed IDs come from data[].id, and entries with no id are dropped by OfType.
        var allowed = root?["data"]?.AsArray().Select(m => (string?)m?["id"])
            .OfType<string>().ToList() ?? [];
        // Restricted entries may be objects with an id or bare values; a missing restricted array
        // gives an empty list.
        var restricted = (root?["restricted"] as JsonArray)?
            .Select(m => (string?)(m is JsonObject o ? o["id"] : m))
            .OfType<string>().ToList() ?? [];
        return (allowed, restricted);
    }

    /// <summary>
    /// Returns the first value of a response header, or an empty string when it is missing, so
    /// callers test length rather than null.
    /// </summary>
    private static string Hd(string name, HttpResponseMessage response) =>
        response.Headers.TryGetValues(name, out var v) ? v.FirstOrDefault() ?? "" : "";

    /// <summary>
    /// Private marker type thrown by Crypt so that LoadKey's exception filter can tell DPAPI
    /// failures apart.
    /// </summary>
    private sealed class CryptographicFailure(string message) : Exception(message);

    // ------------------------------------------------------------------
    // 키 신청
    // ------------------------------------------------------------------

    public sealed record KeyRequest(
        string RequestId, string DeviceCode, string UserCode, string VerificationUri,
        int Interval, int ExpiresIn, string StatusUri, string CredentialUri);

    /// <summary>peldatia.com에 키를 신청한다(POST /api/v1/agent/llm-key-requests).
    /// 승인창에서 허용해야 발급된다.</summary>
    public static async Task<KeyRequest> RequestKeyAsync(
        string purpose, IReadOnlyList<string> branches,
        long? dailyTokens = null, long? monthlyKrw = null, CancellationToken cancel = default)
    {
        // The machine ID is the first 16 hex characters of SHA-256 over the machine and user names
        // joined by a NUL, lowercased, so the user name itself is not sent.
        var body = new JsonObject
        {
            ["client_name"] = "JalveRa",
            ["machine_name"] = Environment.MachineName,
            ["machine_id"] = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                    Encoding.UTF8.GetBytes(Environment.MachineName + "\0" + Environment.UserName)))[..16]
                .ToLowerInvariant(),
            ["purpose"] = purpose,
            ["branches"] = new JsonArray(branches.Select(b => JsonValue.Create(b)).ToArray()),
        };
        // Each quota field is added only when given, so an omitted limit sends no field at all.
        if (dailyTokens is { } d) body["daily_tokens"] = d;
        if (monthlyKrw is { } m) body["monthly_krw"] = m;

        using var content = new ByteArrayContent(Encoding.UTF8.GetBytes(body.ToJsonString()));
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json")
        { CharSet = "utf-8" };
        using var response = await Http.PostAsync(
            BaseUrl + "/api/v1/agent/llm-key-requests", content, cancel);
        // Parsed before the status check so ErrorOf can describe a rejection; a body that is not
        // JSON throws JsonException here.
        var json = JsonNode.Parse(await response.Content.ReadAsStringAsync(cancel));
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(
                $"키 신청 {(int)response.StatusCode}: {ErrorOf(json)}");
        // Interval defaults to 3 seconds and lifetime to 900 seconds when absent, and relative
        // status and credential URIs are resolved against BaseUrl.
        return new KeyRequest(
            (string?)json!["request_id"]!, (string?)json["device_code"]!,
            (string?)json["user_code"]!, (string?)json["verification_uri"]!,
            (int?)json["interval"] ?? 3, (int?)json["expires_in"] ?? 900,
            Absolute((string?)json["status_uri"]!), Absolute((string?)json["credential_uri"]!));
    }

    /// <summary>
    /// With no error field, returns the whole JSON, or an empty string for null. An object error
    /// gives its code and message, and any other error gives its text; error_description is
    /// appended when present. For example, code "x" with message "y" gives "x y".
    /// </summary>
    private static string ErrorOf(JsonNode? node)
    {
        var err = (node as JsonObject)?["error"];
        return err is null ? node?.ToJsonString() ?? ""
            : (err is JsonObject eo ? $"{eo["code"]} {eo["message"]}" : err.ToString())
              + ((node as JsonObject)?["error_description"] is { } d ? " " + d : "");
    }

    public sealed record KeyGrant(
        string KeyName, string KeyHint, IReadOnlyList<string> Branches,
        IReadOnlyList<string> GrantedBranches, string? Limits, string? ExpiresAt, string? ManageUri);

    /// <summary>승인을 폴링한다. 202=대기 중(인터벌 후 재시도), 200=수령(키는 DPAPI 저장),
    /// 그 밖=거절·취소·만료. 만료까지 폴링한다.</summary>
    public static async Task<KeyGrant> ClaimKeyAsync(KeyRequest request, CancellationToken cancel = default)
    {
        // The deadline is the request's lifetime plus 5 seconds; for example, ExpiresIn 900 stops
        // polling about 905 seconds after the call starts.
        var until = DateTime.UtcNow.AddSeconds(request.ExpiresIn + 5);
        while (DateTime.UtcNow < until)
        {
            using var post = new HttpRequestMessage(HttpMethod.Post, request.CredentialUri);
            // The device code from RequestKeyAsync is the bearer credential for claiming.
            post.Headers.Authorization = new AuthenticationHeaderValue("Bearer", request.DeviceCode);
            using var response = await Http.SendAsync(post, cancel);
            var json = JsonNode.Parse(await response.Content.ReadAsStringAsync(cancel));
            // 202 means the request is still pending, so it waits at least 1 second even if
            // Interval is 0 or negative.
            if (response.StatusCode == HttpStatusCode.Accepted)
            {
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, request.Interval)), cancel);
                continue;
            }
            // Any other non-success status is reported as a refusal, with the numeric status as
            // its code.
            if (!response.IsSuccessStatusCode)
                throw new LlmRefusedException(((int)response.StatusCode).ToString(), ErrorOf(json));
            string key = (string?)json?["key"] ?? throw new InvalidDataException("수령 응답에 key가 없습니다.");
            // The key is saved before the grant is returned, so LoadKey finds it as soon as this
            // method completes.
            SaveKey(key);
            return new KeyGrant(
                (string?)json!["key_name"]!, (string?)json["key_hint"]!,
                Branches(json["branches"]),
                Branches(json["granted_branches"]),
                json["limits"]?.ToJsonString(), (string?)json["expires_at"], (string?)json["manage_uri"]);
        }
        // Reached only when the deadline passes while every poll is still answered with 202.
        throw new TimeoutException("키 신청이 승인되지 않은 채 만료됐습니다(15분).");
    }

    /// <summary>
    /// Input that is not an array gives an empty list, and null items are dropped.
    /// </summary>
    internal static List<string> Branches(JsonNode? n) =>
        n is JsonArray a ? a.Select(x => (string?)x).OfType<string>().ToList() : [];

    // ------------------------------------------------------------------
    // 키 파일 보호(DPAPI CurrentUser) — crypt32 P/Invoke
    // ------------------------------------------------------------------

    private struct Blob { public int Size; public nint Data; }

    /// <summary>
    /// Both DPAPI calls allocate the output buffer natively, and Crypt releases it with LocalFree.
    /// </summary>
    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptProtectData(
        ref Blob input, string description, nint entropy, nint reserved,
        nint prompt, int flags, out Blob output);

    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptUnprotectData(
        ref Blob input, nint description, nint entropy, nint reserved,
        nint prompt, int flags, out Blob output);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint mem);

    private static byte[] Protect(byte[] data) => Crypt(data, protect: true);
    private static byte[] Unprotect(byte[] data) => Crypt(data, protect: false);

    /// <summary>
    /// Pins the managed array so its address stays valid during the native call. It copies the
    /// output into a managed array, then frees the native buffer and unpins, each step in its own
    /// finally.
    /// </summary>
    private static byte[] Crypt(byte[] data, bool protect)
    {
        var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
        try
        {
            Blob input = new() { Size = data.Length, Data = handle.AddrOfPinnedObject() };
            // Both directions pass no extra entropy, so unprotecting needs none either.
            bool ok = protect
                ? CryptProtectData(ref input, "JalveRa peldatia key", 0, 0, 0, 1, out Blob output)
                : CryptUnprotectData(ref input, 0, 0, 0, 0, 1, out output);
            // The Win32 error is read right after the failed call, which works because
            // SetLastError is declared on the imports.
            if (!ok)
                throw new CryptographicFailure($"DPAPI {Marshal.GetLastWin32Error()}");
            try
            {
                byte[] result = new byte[output.Size];
                Marshal.Copy(output.Data, result, 0, output.Size);
                return result;
            }
            finally { LocalFree(output.Data); }
        }
        finally { handle.Free(); }
    }

    /// <summary>
    /// A URI starting with "http" in any case is kept as is; anything else is appended to BaseUrl,
    /// so "/api/x" becomes BaseUrl plus "/api/x".
    /// </summary>
    private static string Absolute(string uri) =>
        uri.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? uri : BaseUrl + uri;
}
