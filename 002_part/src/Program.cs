/*
 * Relays newline-delimited JSON-RPC messages between this process's standard input/output and a
 * named pipe served by a separately launched host process. Main first offers the arguments to
 * McpClientRegistration and exits if it handles them; otherwise it connects, waiting for a deploy
 * or launching the host when needed. A background thread copies stdin lines to the pipe and
 * records request ids in a shared pending dictionary, while the main thread copies pipe lines to
 * stdout and removes the ids that get answered. When a pipe read ends, the main loop answers every
 * pending id with an error, reconnects, replays the saved initialize through Reinitialize and then
 * releases the stdin thread through a ManualResetEventSlim. pipeLock, the pending dictionary's own
 * lock and stdoutLock keep the two threads from interleaving writes or racing on the connection.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Reflection;
using System.IO.Pipes;
using System.Diagnostics;
using ZalreRel.Mcp;

/// <summary>
/// stdio ↔ named pipe 프록시 — MCP 클라이언트(Claude Code·Codex)가 띄우고, MCP 메시지를 트레이
/// 호스트의 파이프(ZalreRel.Mcp.McpHostIdentity.PipeName)로 중계한다. 호스트가 없으면 띄우고,
/// 호스트가 재시작하면 다시 연결해 initialize를 다시 보낸다.
///   --install / --uninstall — 구 명령, claude-code 등록/해제로 포워딩
///   --mcp-register / --mcp-unregister 등 — McpClientRegistration이 클라이언트 config에 등록/해제
///   --pipe-name <이름> — 기본 파이프 대신 지정한 파이프만 쓴다
/// </summary>
internal class Program
{
    private static void Main(string[] args)
    {
        string pipeName = McpHostIdentity.PipeName;
        // --pipe-name <이름>: 기본 파이프 대신 지정한 파이프만 쓴다. 값은 bckhwp-mcp- 로 시작하는
        // 영숫자·하이픈 이름만 허용한다 — 파이프 경로(\\.\pipe\ 접두·역슬래시)는 받지 않는다.
        if (args.Length > 0 && args[0] == "--pipe-name")
        {
            // Exactly two arguments are required, so "--pipe-name bckhwp-mcp-dev" passes while
            // "bckhwp-mcp-a_b" fails on the underscore; the exception is not caught, so an invalid
            // name ends the process before any connection attempt.
            if (args.Length != 2 || !args[1].StartsWith("bckhwp-mcp-", StringComparison.Ordinal)
                || args[1].Length > 120
                || args[1].Any(c => !(char.IsAsciiLetterOrDigit(c) || c == '-')))
                throw new ArgumentException("Invalid pipe name");
            pipeName = args[1];
        }
        // CLI 레벨 하위 호환 — 구 --install/--uninstall 호출을 등록 명령으로 포워딩한다.
        if (args.Length >= 1 && args[0] is "--install" or "--uninstall")
            args = new[] { args[0] == "--install" ? "--mcp-register" : "--mcp-unregister", "claude-code" };
        // A non-null result means the arguments were a registration command and Main ends with
        // that code; null falls through to proxy mode.
        int? regExit = new McpClientRegistration
        {
            ClaudeName = "MelnotorHWP",
            CodexName = "bckhwp",
            ProxyDirectory = ProxyDirectory(),
            ProxyFileName = "TorneLin.exe",
            CompanionPath = PreferredHostExe(),
        }.TryRun(args);
        if (regExit is int regCode)
        {
            Environment.ExitCode = regCode;
            return;
        }
        // The first attempt allows 2 seconds, and only a timeout is read as "host not running".
        var pipe = new NamedPipeClientStream(".", pipeName,
            PipeDirection.InOut, PipeOptions.Asynchronous);
        bool connected = false;
        try
        {
            pipe.Connect(2000);
            connected = true;
        }
        catch (TimeoutException)
        {
            // not running
        }
        // 호스트가 배포(자기 재시작) 중인 마커가 있으면 새 호스트가 파이프를 열 때까지 기다린다.
        if (!connected && pipeName == McpHostIdentity.PipeName && File.Exists(McpHostIdentity.DeployMarker))
        {
            // This wait applies only to the default pipe; the token never cancels, so null comes
            // back only when reconnecting is disabled, and the code then falls through to
            // launching the host.
            Log("MelnotorHWP is being deployed; waiting for the new host...");
            var deployed = ConnectWithReconnect(pipeName, CancellationToken.None);
            if (deployed != null)
            {
                pipe.Dispose();
                pipe = deployed;
                connected = true;
            }
        }
        if (!connected)
        {
            // 명시 파이프 지정(--pipe-name): 호스트를 띄우지 않고 즉시 실패한다.
            if (pipeName != McpHostIdentity.PipeName)
            {
                Fail("지정한 MCP 파이프에 연결할 수 없습니다.");
                Environment.ExitCode = 1;
                return;
            }

            Log("MelnotorHWP tray host not running, launching...");
            if (!TryLaunchHost())
            {
                Fail("TalsaLor.exe를 찾거나 실행할 수 없습니다. MCP 호스트를 설치하세요.");
                return;
            }
            // The unconnected first stream is dropped because WaitForLaunchedHost creates fresh
            // client streams for each attempt.
            pipe.Dispose();
            if (WaitForLaunchedHost(pipeName) is { } launched)
                pipe = launched;
            else
            {
                Fail("MelnotorHWP가 시작되었지만 MCP 파이프에 연결할 수 없습니다.");
                return;
            }
        }

        Log("Connected to MelnotorHWP pipe");
        // stdout과 파이프에는 BOM 없는 UTF-8로 쓴다.
        var stdioEncoding = new UTF8Encoding(false);
        // AutoFlush pushes each relayed line to the client at once instead of leaving it in the
        // writer's buffer.
        var stdout = new StreamWriter(Console.OpenStandardOutput(), stdioEncoding) { AutoFlush = true };
        var stdoutLock = new object();
        var pipeLock = new object();
        // leaveOpen lets the writer be replaced after a reconnect without closing the stream it
        // wrapped; the pipe itself is disposed separately.
        var pipeWriter = new StreamWriter(pipe, stdioEncoding, leaveOpen: true) { AutoFlush = true };
        // Starts set because the pipe is already connected; the main loop resets it during a
        // reconnect so stdin messages are held back.
        var connectedEvent = new ManualResetEventSlim(initialState: true);
        // Keyed by the id's JSON text, so numeric 1 and string "1" stay distinct; the value keeps
        // the original id node to echo back in error replies.
        var pending = new Dictionary<string, JsonNode>();
        // Written by the stdin thread and read by the main thread when it replays the handshake
        // after a reconnect.
        string? initializeLine = null, initializedLine = null;
        var cts = new CancellationTokenSource();
        try
        {
        // Disposing the pipe on cancellation unblocks the main thread's pending ReadLine, so the
        // proxy exits once stdin closes.
        cts.Token.Register(() => { try { pipe.Dispose(); } catch { } });

        // stdin → pipe (with id tracking for in-flight requests)
        var stdinPump = new Thread(() =>
        {
            try
            {
                // ReadLine returns null at end of input, which ends this thread and, through
                // finally, cancels cts.
                using var stdin = new StreamReader(Console.OpenStandardInput(), Encoding.UTF8);
                while (!cts.IsCancellationRequested)
                {
                    var line = stdin.ReadLine();
                    if (line == null) break;
                    JsonObject? msg = null;
                    // Lines that are not JSON objects are forwarded unchanged with a null method,
                    // so they are never tracked as pending.
                    try { msg = JsonNode.Parse(line) as JsonObject; } catch (JsonException) { }
                    var method = (string?)msg?["method"];
                    if (method == "initialize" && msg != null)
                    {
                        // Missing params or _meta objects are created, so
                        // {"method":"initialize","id":1} gains params._meta.bckhwpProxyRevision =
                        // 11; the rewritten line is both forwarded and kept for replay.
                        var p = msg["params"] as JsonObject ?? new JsonObject();
                        var meta = p["_meta"] as JsonObject ?? new JsonObject();
                        meta["bckhwpProxyRevision"] = 11;
                        meta["bckhwpProxyVersion"] = ProxyVersion();
                        if (Environment.GetEnvironmentVariable("BCKHWP_CALL_PURPOSE") == "test")
                            meta["bckhwpPurpose"] = "test";
                        if (IsSourceCheckout(Environment.CurrentDirectory))
                            meta["bckhwpCheckout"] = true;
                        p["_meta"] = meta;
                        msg["params"] = p;
                        line = msg.ToJsonString();
                        initializeLine = line;
                    }
                    else if (method == "notifications/initialized")
                    {
                        // Kept verbatim; a later initialized notification overwrites an earlier
                        // one.
                        initializedLine = line;
                    }
                    // 호스트가 재시작 중이면 다시 연결될 때까지 잠시 기다린다 — 시한이 지나면
                    // 이 요청은 보내지 않고 다시 보내라는 오류로 답한다.
                    try
                    {
                        // With RequestWaitSeconds of 0 a disconnected proxy rejects requests
                        // immediately; on timeout, notifications and unparsed lines are dropped
                        // without any reply.
                        if (!connectedEvent.Wait(TimeSpan.FromSeconds(RequestWaitSeconds()), cts.Token))
                        {
                            var sendId = msg?["id"];
                            if (sendId != null && method != null)
                                OnStdout(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = sendId.DeepClone(),
                                    ["error"] = new JsonObject { ["code"] = -32000,
                                        ["message"] = "MelnotorHWP 호스트가 다시 시작하는 중입니다(업데이트·재시작). 연결은 유지되니 잠시 뒤 같은 요청을 다시 보내세요 — 이 요청은 실행되지 않았습니다." } }.ToJsonString());
                            continue;
                        }
                    }
                    catch (OperationCanceledException) { break; }
                    // The main thread holds pipeLock for the whole reconnect, so this write never
                    // uses a half-replaced writer; registering the id before writing means the
                    // response cannot arrive before it is tracked.
                    lock (pipeLock)
                    {
                        // Only messages that carry both a method and an id, that is requests, are
                        // tracked; the client's replies to host requests are not.
                        if (method != null)
                        {
                            var sendId = msg?["id"];
                            if (sendId != null)
                                lock (pending) pending[sendId.ToJsonString()] = sendId.DeepClone();
                        }
                        // A failed write loses the line, but its id is already pending, so the
                        // disconnect handling answers it with the unknown-result error.
                        try { pipeWriter.WriteLine(line); }
                        catch { /* broken — reconnect pass will re-attempt */ }
                    }
                }
            }
            catch { }
            finally { cts.Cancel(); }
        })
        { IsBackground = true, Name = "StdinToPipe" };
        stdinPump.Start();

        // pipe → stdout, with reconnect on disconnect
        int reinitializeAttempts = 0;
        while (!cts.IsCancellationRequested)
        {
            // A new reader is made for each connection; leaveOpen keeps it from closing the pipe,
            // which is disposed only in the reconnect path.
            var pipeReader = new StreamReader(pipe, stdioEncoding, true, -1, leaveOpen: true);
            try
            {
                string? line;
                while ((line = pipeReader.ReadLine()) != null)
                {
                    try
                    {
                        // An object with an id and no method is a response, so its request leaves
                        // pending; non-JSON lines are still relayed unchanged.
                        if (JsonNode.Parse(line) is JsonObject rc && rc["method"] == null && rc["id"] != null)
                            lock (pending) pending.Remove(rc["id"]!.ToJsonString());
                    }
                    catch (JsonException) { }
                    OnStdout(line);
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            if (cts.IsCancellationRequested) break;

            // Reset happens before pipeLock is taken so that stdin lines arriving during the
            // reconnect start waiting.
            connectedEvent.Reset();
            lock (pipeLock)
            {
                lock (pending)
                {
                    // The host that received these requests is gone, so each gets an error saying
                    // its outcome is unknown instead of a result.
                    foreach (var id in pending.Values)
                        OnStdout(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id.DeepClone(),
                            ["error"] = new JsonObject { ["code"] = -32000,
                                ["message"] = "MelnotorHWP 호스트가 다시 시작되어 이 요청의 결과를 알 수 없습니다. 문서 상태(편집이면 edit_operation)를 확인한 뒤 다시 시도하세요. 선택한 문서는 다시 골라야 합니다." } }.ToJsonString());
                    if (pending.Count > 0)
                        Log($"Answered {pending.Count} in-flight request(s) as unknown after the host disconnected");
                    pending.Clear();
                }
                try { pipe.Dispose(); } catch { }
                Log("Host disconnected; waiting for it to restart");

                // Returns null when cts is cancelled, for instance when stdin closes, or when
                // reconnecting is disabled; either way the proxy stops.
                var reconnected = ConnectWithReconnect(pipeName, cts.Token);
                if (reconnected == null) break;
                pipe = reconnected;
                pipeWriter = new StreamWriter(pipe, stdioEncoding, leaveOpen: true) { AutoFlush = true };
                // Replay is skipped if the client never sent initialize; each attempt gets a new
                // number, so the first reconnect uses id "bckhwp-proxy-reinitialize-1".
                if (initializeLine != null
                    && !Reinitialize(pipe, pipeWriter, initializeLine, initializedLine,
                        Interlocked.Increment(ref reinitializeAttempts)))
                {
                    // On failure the event stays reset, so stdin messages keep waiting while the
                    // loop goes round again.
                    Log("Re-initialization failed; waiting again");
                    try
                    {
                        pipe.Dispose();
                        continue;
                    }
                    catch { continue; }
                }
                Log("Reconnected to MelnotorHWP pipe");
            }
            // Releases any stdin lines waiting on the event once the replayed handshake has
            // succeeded.
            connectedEvent.Set();
        }

        cts.Cancel();
        try { pipe.Dispose(); } catch { }
        }
        finally { cts.Dispose(); }

        // Shared by both threads; stdoutLock keeps relayed lines and generated error replies from
        // interleaving on stdout.
        void OnStdout(string line)
        {
            lock (stdoutLock) stdout.WriteLine(line);
        }
    }

    // 재연결한 호스트에 initialize(와 initialized)를 다시 보내 세션 상태를 복원한다.
    // id는 재연결마다 새로 매겨 클라이언트의 id와 겹치지 않게 한다.
    internal static bool Reinitialize(NamedPipeClientStream pipe, StreamWriter writer,
        string initializeLine, string? initializedLine, int attempt)
    {
        // initializeLine is stored only after being parsed as a JsonObject, so this parse and cast
        // hold.
        JsonObject init = (JsonObject)JsonNode.Parse(initializeLine)!;
        string id = "bckhwp-proxy-reinitialize-" + attempt;
        init["id"] = id;
        try
        {
            writer.WriteLine(init.ToJsonString());
            // The host's first line must be the reply to the replayed initialize; any other
            // message arriving first makes the id check fail.
            var readTask = new StreamReader(pipe, new UTF8Encoding(false), true, -1, true).ReadLineAsync();
            // Waits at most 30 seconds; the reply is consumed here and never forwarded, since the
            // client already received its own initialize result.
            string? response = readTask.Wait(TimeSpan.FromSeconds(30)) ? readTask.Result : null;
            if (response == null || (string?)JsonNode.Parse(response)?["id"] != id)
                return false;
            // initialized is sent only after a matching reply, which keeps the handshake order the
            // host saw the first time.
            if (initializedLine != null)
                writer.WriteLine(initializedLine);
            return true;
        }
        catch { return false; }
    }

    // 호스트가 재시작(업데이트·재설치)하는 동안 연결을 놓지 않고 다시 연결될 때까지 기다린다.
    // 배포 마커가 있는 동안은 호스트를 띄우지 않고 타이머를 미루며, 마커가 없으면 대기 시간이
    // 지날 때마다 호스트를 띄운다.
    internal static NamedPipeClientStream? ConnectWithReconnect(
        string pipeName, CancellationToken token)
    {
        // BCKHWP_PROXY_RECONNECT_SECONDS가 0 이하이면 재연결하지 않는다.
        int afterPipeClosedSeconds =
            int.TryParse(Environment.GetEnvironmentVariable("BCKHWP_PROXY_RECONNECT_SECONDS"), out var rs) ? rs : 30;
        // An unparsable value falls back to 30 seconds; zero or less disables reconnecting
        // entirely.
        if (afterPipeClosedSeconds <= 0) return null;
        // Measures the time since the last launch or since the deploy marker was last seen, and
        // decides when the next launch is due.
        var sinceLaunch = Stopwatch.StartNew();   // 배포 마커 감지 시 재시작
        var total = Stopwatch.StartNew();         // 전체 대기 시간(진행 로그용)
        var keepWaiting = TimeSpan.FromSeconds(3);
        var lastMessage = TimeSpan.FromMinutes(1);
        while (!token.IsCancellationRequested)
        {
            // While the marker exists the timer restarts on every pass, so a launch can come only
            // 3 seconds after the marker disappears.
            bool deploying = File.Exists(McpHostIdentity.DeployMarker);
            if (deploying)
            {
                sinceLaunch.Restart();
                keepWaiting = TimeSpan.FromSeconds(3);
            }
            var client = new NamedPipeClientStream(".", pipeName,
                PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                // A short 500 ms attempt keeps the loop checking the marker and the token often.
                client.Connect(500);
                return client;
            }
            catch (TimeoutException) { client.Dispose(); }
            catch (IOException) { client.Dispose(); }

            // With the default 30 s, the first launch happens about 3 s after the marker is gone,
            // the next about 30 s after that, and so on; an explicit pipe never launches.
            if (!deploying && sinceLaunch.Elapsed > keepWaiting && pipeName == McpHostIdentity.PipeName)
            {
                TryLaunchHost();
                keepWaiting = sinceLaunch.Elapsed + TimeSpan.FromSeconds(afterPipeClosedSeconds);
            }
            // Progress is logged at 1 minute and then every 5 minutes: 1, 6, 11 and so on.
            if (total.Elapsed > lastMessage)
            {
                Log($"Still waiting for the host ({(int)total.Elapsed.TotalMinutes} min" +
                    $"{(deploying ? ", deploying" : "")})");
                lastMessage += TimeSpan.FromMinutes(5);
            }
            // Together with the connect timeout, each pass takes about 0.7 s, or about 1 s while
            // deploying.
            Thread.Sleep(deploying ? 500 : 200);
        }
        return null;
    }

    // 방금 띄운 호스트가 파이프를 열 때까지 기다린다. 같은 세션에 호스트 프로세스가 없거나
    // 대기 시한(LaunchWaitSeconds)이 지나면 null.
    internal static NamedPipeClientStream? WaitForLaunchedHost(string pipeName)
    {
        var elapsed = Stopwatch.StartNew();
        int limitSeconds = LaunchWaitSeconds();
        // Only host processes in this session count, so one running in another session does not
        // keep the wait going.
        int session = Process.GetCurrentProcess().SessionId;
        var nextMessage = TimeSpan.FromSeconds(15);
        while (true)
        {
            var client = new NamedPipeClientStream(".", pipeName,
                PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                client.Connect(1000);
                // The open time is logged only when it took longer than 15 seconds.
                if (elapsed.Elapsed.TotalSeconds > 15)
                    Log($"Host pipe opened after {elapsed.Elapsed.TotalSeconds:0} s");
                return client;
            }
            catch (TimeoutException) { client.Dispose(); }
            catch (IOException) { client.Dispose(); Thread.Sleep(200); }

            // After each failed attempt, the wait ends at once if no TalsaLor process remains in
            // this session, since nothing could open the pipe.
            if (!Process.GetProcessesByName("TalsaLor").Any(p =>
                {
                    try { return p.SessionId == session; }
                    catch { return false; }
                }))
            {
                Log($"No TalsaLor running after {elapsed.Elapsed.TotalSeconds:0} s");
                return null;
            }
            if (elapsed.Elapsed.TotalSeconds >= limitSeconds)
            {
                Log($"Host pipe not open within {limitSeconds} s");
                return null;
            }
            // Progress is logged every 15 seconds of waiting.
            if (elapsed.Elapsed > nextMessage)
            {
                Log($"Waiting for the host pipe ({elapsed.Elapsed.TotalSeconds:0} s)");
                nextMessage += TimeSpan.FromSeconds(15);
            }
        }
    }

    /// <summary>
    /// An unparsable value or one of zero or less gives 60 seconds.
    /// </summary>
    internal static int LaunchWaitSeconds()
    {
        if (!int.TryParse(Environment.GetEnvironmentVariable("BCKHWP_PROXY_LAUNCH_WAIT_SECONDS"), out var seconds)
            || seconds <= 0)
            return 60;
        return seconds;
    }

    /// <summary>
    /// Unlike LaunchWaitSeconds, zero is accepted here and means requests are rejected without
    /// waiting; only negative or unparsable values give 20.
    /// </summary>
    internal static int RequestWaitSeconds()
    {
        if (!int.TryParse(Environment.GetEnvironmentVariable("BCKHWP_PROXY_REQUEST_WAIT_SECONDS"), out var seconds)
            || seconds < 0)
            return 20;
        return seconds;
    }

    /// <summary>
    /// Returns false both when no host executable resolves and when starting it throws; a thrown
    /// exception is logged, not rethrown.
    /// </summary>
    internal static bool TryLaunchHost()
    {
        string? hostPath = PreferredHostExe();
        if (hostPath is null)
            return false;
        try
        {
            int pid = DetachedLaunch.Start(hostPath, "", null);
            Log($"Launched MelnotorHWP: {hostPath} (pid {pid})");
            return true;
        }
        catch (Exception ex) { Log("Failed to launch: " + ex.Message); return false; }
    }

    /// <summary>
    /// Falls back to "unknown" when the assembly holding McpLogs carries no informational version
    /// attribute.
    /// </summary>
    internal static string ProxyVersion()
    {
        var version = typeof(McpLogs).Assembly.GetCustomAttributes(
                typeof(AssemblyInformationalVersionAttribute), false)
            .OfType<AssemblyInformationalVersionAttribute>().FirstOrDefault();
        return version?.InformationalVersion ?? "unknown";
    }

    /// <summary>
    /// Writes to stderr because stdout carries the protocol stream, where any extra line would
    /// corrupt the messages.
    /// </summary>
    internal static void Log(string msg)
    {
        Console.Error.WriteLine("[MelnotorHWP proxy] " + msg);
        McpLogs.WriteLine("proxy", $"pid={Environment.ProcessId} {msg}");
    }

    /// <summary>
    /// Sets exit code 1 itself, so callers only need to return.
    /// </summary>
    internal static void Fail(string msg)
    {
        Console.Error.WriteLine("[MelnotorHWP proxy] ERROR: " + msg);
        McpLogs.WriteLine("proxy", $"pid={Environment.ProcessId} ERROR: {msg}");
        Environment.ExitCode = 1;
    }

    /// <summary>
    /// Null when no host executable is found; otherwise MelnotorHwpInstall.Preferred decides the
    /// path from the resolved one.
    /// </summary>
    internal static string? PreferredHostExe()
    {
        string? hostPath = ResolveHostExe();
        if (hostPath is null)
            return null;
        return ZalreRel.Mcp.MelnotorHwpInstall.Preferred(hostPath);
    }

    /// <summary>
    /// 프록시 실행 파일 옆·부모 폴더·host.txt 기록·빌드 출력 폴더 순으로 TalsaLor.exe를 찾는다.
    /// </summary>
    internal static string? ResolveHostExe()
    {
        string proxyDir = Path.GetDirectoryName(Environment.ProcessPath) ?? ".";
        string sibling = Path.Combine(proxyDir, "TalsaLor.exe");
        if (File.Exists(sibling)) return sibling;
        // 설치본에서는 실행 파일이 Proxy 옆이 아니라 부모 설치 폴더에 놓일 수 있다.
        string parent = Path.GetFullPath(Path.Combine(proxyDir, "..", "TalsaLor.exe"));
        if (File.Exists(parent)) return parent;
        // The path recorded in host.txt is returned as ReadCompanion gives it, with no existence
        // check here.
        string? companion = McpClientRegistration.ReadCompanion(proxyDir, "host.txt");
        if (companion != null) return companion;
        // From X/src/Proxy/bin/Debug/net8.0, four levels up reach X/src, giving
        // X/src/TalsaLor/bin/Debug/net8.0-windows/TalsaLor.exe.
        string builtByDotnet = Path.GetFullPath(Path.Combine(proxyDir,
            "..", "..", "..", "..", "TalsaLor", "bin", "Debug", "net8.0-windows", "TalsaLor.exe"));
        if (File.Exists(builtByDotnet)) return builtByDotnet;
        // 빌드 출력 폴더에서 실행된 경우 소스 트리 루트까지 올라가 TalsaLor.exe를 찾는다.
        string? repo = ScanUpForRepo(proxyDir);
        if (repo is not null)
        {
            string built = Path.Combine(repo, "src", "TalsaLor", "bin", "Debug", "net8.0-windows",
                "TalsaLor.exe");
            if (File.Exists(built)) return built;
        }
        return null;
    }

    /// <summary>
    /// A non-empty BCKHWP_MCP_PROXY_DIR overrides the default directory under the local application
    /// data folder.
    /// </summary>
    internal static string ProxyDirectory()
        => Environment.GetEnvironmentVariable("BCKHWP_MCP_PROXY_DIR") is { Length: > 0 } v
            ? v
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZalreRel", "MelnotorHWP", "Proxy");

    // 작업 폴더가 소스 체크아웃 안에 있는지 — 프로젝트 파일이 있는 경로를 위로 찾는다.
    internal static bool IsSourceCheckout(string startDir)
    {
        // The walk checks the start folder and every ancestor up to the root; any exception during
        // it yields false.
        try
        {
            for (var d = new DirectoryInfo(startDir); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "src", "MelnotorHwpMcp", "MelnotorHwpMcp.csproj")))
                    return true;
        }
        catch (Exception) { }
        return false;
    }

    // 시작 폴더에서 위로 올라가며 소스 트리 루트(run.ps1 또는 CLAUDE.md가 있는 폴더)를 찾는다.
    internal static string? ScanUpForRepo(string startDir)
    {
        // Returns the nearest marked folder, which can be the start folder itself, or null once
        // the root is passed.
        for (var d = new DirectoryInfo(startDir); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "run.ps1")) || File.Exists(Path.Combine(d.FullName, "CLAUDE.md")))
                return d.FullName;
        return null;
    }
}
