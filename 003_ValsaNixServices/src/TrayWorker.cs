using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;

namespace ValsaNix.Services;

/// <summary>
/// 트레이 호스트(TalsaLor.exe)의 작업자 모드. 부르는 쪽은 TalsaLor.exe를 작업자 인수로 띄워 표준 출력의
/// 마지막 줄(JSON)을 답으로 읽는다. 작업자 쪽은 한글을 숨은 데스크톱의 STA 스레드에서 다루고 답 한 줄을 쓴다.
/// </summary>
internal static class TrayWorker
{
    private const string Host = "TalsaLor";

    /// <summary>숨은 데스크톱 이름(<see cref="OutlineNumberingSimulation"/>과 같은 것).</summary>
    private const string Desktop = "BckHwpHidden";

    /// <summary>작업자가 제 시한을 넘기고도 답하지 않을 때 부르는 쪽이 더 기다리는 시간.</summary>
    internal static readonly TimeSpan Grace = TimeSpan.FromSeconds(30);

    /// <summary>이 프로세스가 트레이 호스트(TalsaLor.exe)인가.</summary>
    internal static bool InHost => Environment.ProcessPath is { } path
        && Path.GetFileNameWithoutExtension(path).Equals(Host, StringComparison.OrdinalIgnoreCase);

    /// <summary>TalsaLor.exe(호스트면 자기 자신, 아니면 같은 폴더의 것)를 작업자 인수로 띄운다.</summary>
    internal static Process Start(IReadOnlyList<string> arguments, bool input = false)
    {
        var exe = InHost ? Environment.ProcessPath! : Path.Combine(AppContext.BaseDirectory, Host + ".exe");
        if (!File.Exists(exe))
            throw new FileNotFoundException("작업자로 띄울 트레이 호스트가 없습니다.", exe);
        var start = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = input,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var argument in arguments)
            start.ArgumentList.Add(argument);
        return Process.Start(start) ?? throw new InvalidOperationException("작업자를 띄우지 못했습니다: " + exe);
    }

    /// <summary>
    /// 작업자를 띄워 끝날 때까지 기다리고 표준 출력의 마지막 줄을 답으로 읽는다. 시한 안에 끝나지 않으면
    /// 작업자를 끝내고 TimeoutException.
    /// </summary>
    internal static JsonObject Answer(IReadOnlyList<string> arguments, TimeSpan limit)
    {
        using var process = Start(arguments);
        process.BeginErrorReadLine();
        var output = process.StandardOutput.ReadToEndAsync();
        if (!process.WaitForExit(limit))
        {
            try { process.Kill(entireProcessTree: true); }
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception) { }
            throw new TimeoutException($"작업자({arguments[0]})가 {limit.TotalSeconds:0}초 안에 답하지 않아 끝냈습니다.");
        }

        // The untimed wait lets the redirected streams finish before the output is read.
        process.WaitForExit();
        var last = output.Result.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault();
        return (last is null ? null : JsonNode.Parse(last) as JsonObject)
            ?? throw new InvalidOperationException($"작업자({arguments[0]})가 답하지 않았습니다(끝 코드 {process.ExitCode}).");
    }

    /// <summary>작업자 쪽: 답을 표준 출력에 JSON 한 줄(UTF-8)로 쓴다.</summary>
    internal static void Reply(JsonNode answer) => Write(Console.OpenStandardOutput(), answer.ToJsonString());

    private static void Write(Stream stream, string line)
    {
        stream.Write(Encoding.UTF8.GetBytes(line + "\n"));
        stream.Flush();
    }

    /// <summary>
    /// 숨은 데스크톱의 새 STA 스레드에서 전용 한글을 띄워(감추고 보안 모듈을 등록해) <paramref name="work"/>를
    /// 돌리고, 끝나면 한글을 비우고 끈다. 실패는 돌려준다(성공이면 null). 시한 안에 끝나지 않으면 이 작업이
    /// 띄운 한글만 끝내고 TimeoutException을 돌려준다.
    /// </summary>
    internal static Exception? OnHiddenDesktop(Action<object> work, TimeSpan limit, string label)
    {
        Exception? failure = null;
        nint desktop = 0;
        var spawned = new List<int>();
        var previous = OriginalFormComRunner.OwnedStarted;
        OriginalFormComRunner.OwnedStarted = pid =>
        {
            lock (spawned) spawned.Add(pid);
            previous?.Invoke(pid);
        };
        var thread = new Thread(() =>
        {
            object? hwp = null;
            try
            {
                desktop = OutlineNumberingSimulation.CreateDesktop(Desktop, 0, 0, 0, 0x10000000, 0);
                // SetThreadDesktop only succeeds before the thread owns a window, so the word
                // processor created after it lands on the hidden desktop.
                if (desktop == 0 || !OutlineNumberingSimulation.SetThreadDesktop(desktop))
                    throw new InvalidOperationException("숨은 데스크톱을 열지 못했습니다.");
                hwp = OriginalFormComRunner.CreateOwnedInstance();
                ((dynamic)hwp).XHwpWindows.Item(0).Visible = false;
                OriginalFormComRunner.RegisterSecurityModuleLogged(hwp, label);
                work(hwp);
            }
            catch (Exception ex) { failure = ex; }
            finally
            {
                if (hwp is not null)
                {
                    // 문서를 버리고 한글을 끈다 — 망가진 인스턴스여도 참조는 놓는다.
                    try { dynamic app = hwp; app.Clear(1); app.Quit(); } catch { }
                    try { Marshal.FinalReleaseComObject(hwp); } catch { }
                }
            }
        }) { IsBackground = true, Name = "TrayWorker " + label };
        bool done;
        try
        {
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            done = thread.Join(limit);
        }
        finally { OriginalFormComRunner.OwnedStarted = previous; }
        if (!done)
        {
            int[] pids;
            lock (spawned) pids = spawned.ToArray();
            // 이 작업이 띄운 한글만 끝낸다 — 멈춘 COM 호출이 풀려 스레드가 끝난다.
            foreach (var pid in pids)
            {
                try { using var process = Process.GetProcessById(pid); process.Kill(); }
                catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception) { }
            }
            thread.Join(TimeSpan.FromSeconds(5));
        }

        // The desktop is closed only after the thread that used it has ended (or was given up on).
        if (desktop != 0) OutlineNumberingSimulation.CloseDesktop(desktop);
        return done
            ? failure
            : new TimeoutException($"한글이 {limit.TotalSeconds:0}초 안에 끝내지 못했습니다({label}). 작업용으로 띄운 한글은 종료했습니다.");
    }
}
