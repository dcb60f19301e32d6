using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Melnotor.Automation.JalveRa;

namespace ValsaNix.Services;

/// <summary>
/// MelnotorHWP 전용 한글을 트레이 호스트가 아니라 작업자(TalsaLor.exe --owned-hancom)가 만든다.
/// 작업자는 한글을 띄워 그 프로세스 번호를 알리고, 호스트가 실행 중 개체 표(ROT)에서 같은 한글을 잡았다고
/// 답하면 제 참조만 놓고 끝난다. 호스트가 강제 종료되어도 그 한글이 함께 꺼지지 않게 한다.
/// </summary>
public static class OwnedHancomSpawner
{
    public const string WorkerArgument = "--owned-hancom";

    /// <summary>호스트가 한글을 잡았을 때 작업자에게 보내는 줄.</summary>
    private const string Attached = "attached";

    /// <summary>작업자가 한글을 띄워 알리기까지 기다리는 시간.</summary>
    private static readonly TimeSpan SpawnLimit = TimeSpan.FromSeconds(60);

    /// <summary>
    /// 작업자로 전용 한글을 만들어 돌려준다. 만들지 못하면 null이고 <paramref name="note"/>에 까닭을 적는다.
    /// 이 프로세스가 트레이 호스트가 아니면 작업자를 쓰지 않는다("호스트가 아님").
    /// </summary>
    public static object? CreateThroughWorker(out string? note)
    {
        note = null;
        if (!TrayWorker.InHost)
        {
            note = "호스트가 아님";
            return null;
        }

        try
        {
            using var worker = TrayWorker.Start([WorkerArgument], input: true);
            var line = worker.StandardOutput.ReadLineAsync();
            if (!line.Wait(SpawnLimit))
            {
                try { worker.Kill(); } catch (InvalidOperationException) { }
                note = $"작업자가 {SpawnLimit.TotalSeconds:0}초 안에 한글을 띄우지 못했습니다.";
                return null;
            }

            var answer = line.Result is { } text ? JsonNode.Parse(text) as JsonObject : null;
            if (answer?["pid"] is not JsonValue value || !value.TryGetValue<int>(out var pid) || pid <= 0)
            {
                note = (string?)answer?["error"] ?? "작업자가 답하지 않았습니다.";
                return null;
            }

            var instance = Find(pid);
            // The worker is told either way: without a host holding it, the worker quits that
            // instance instead of leaving it running empty.
            worker.StandardInput.WriteLine(instance is null ? "lost" : Attached);
            worker.StandardInput.Close();
            worker.WaitForExit(5000);
            if (instance is null)
                note = $"작업자가 띄운 한글({pid})을 실행 중 개체 표에서 찾지 못했습니다.";
            return instance;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any failure here leaves the caller's fallback (an instance made in the host).
            note = ex.Message;
            return null;
        }
    }

    /// <summary>
    /// TalsaLor.exe의 작업자 모드: <see cref="WorkerArgument"/>이면 전용 한글을 띄워 그 프로세스 번호를 알리고,
    /// 호스트의 답을 기다렸다가 끝낸 뒤 true. 다른 인수면 false.
    /// </summary>
    public static bool RunWorker(string[] args)
    {
        if (args.Length != 1 || args[0] != WorkerArgument)
            return false;
        object? hwp = null;
        var handedOver = false;
        try
        {
            hwp = OriginalFormComRunner.CreateOwnedInstance();
            TrayWorker.Reply(new JsonObject { ["pid"] = HwpComService.AppProcessId(new JalveRa(hwp)) });
            // A closed input (the host went away) reads as null, so the instance is not handed over.
            handedOver = Console.In.ReadLine() == Attached;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            TrayWorker.Reply(new JsonObject { ["error"] = ex.Message });
        }
        finally
        {
            if (hwp is not null)
            {
                // 호스트가 잡은 한글은 참조만 놓는다. 아무도 잡지 않은 한글은 끈다.
                if (!handedOver)
                {
                    try { dynamic app = hwp; app.Clear(1); app.Quit(); } catch { }
                }
                try { Marshal.FinalReleaseComObject(hwp); } catch { }
            }
        }
        return true;
    }

    /// <summary>실행 중 개체 표에서 그 프로세스의 한글을 찾는다. 한글이 등록을 마치기까지 잠시 기다린다.</summary>
    private static object? Find(int pid)
    {
        for (var attempt = 0; attempt < 10; attempt++)
        {
            foreach (var candidate in HancomRot.Objects())
            {
                if (HwpComService.AppProcessId(new JalveRa(candidate)) == pid)
                    return candidate;
            }
            Thread.Sleep(300);
        }
        return null;
    }
}
