using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using ValsaNix.Services;
using ValsaNix.Services.Balance;
using Xunit;

namespace MelnotorHWP.Tests.Balance;

/// <summary>
/// TalsaLor.exe's Main asks each worker's RunWorker (and HancomInputLock.RunGuard) whether its
/// arguments name that worker. Any other list must return false so the tray starts; the list its
/// client writes must be taken. The word processor, the hidden desktop and STA threads do not
/// exist on Linux, so a taken mode ends there: these tests check how far the worker got.
/// </summary>
public sealed class TrayWorkerArgumentTests : IDisposable
{
    // The hidden desktop sets this hook before it fails here; it is put back after each test.
    private readonly Action<int>? _ownedStarted = OriginalFormComRunner.OwnedStarted;

    public void Dispose() => OriginalFormComRunner.OwnedStarted = _ownedStarted;

    /// <summary>What the hidden desktop's STA thread fails with on this platform.</summary>
    private static readonly string NoStaThread =
        Record.Exception(() => new Thread(() => { }).SetApartmentState(ApartmentState.STA))!.Message;

    [DllImport("libc", SetLastError = true)] private static extern int dup(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int dup2(int fd, int fd2);
    [DllImport("libc")] private static extern int close(int fd);

    /// <summary>A worker answers with one JSON line on the process's standard output (fd 1, which
    /// TrayWorker.Reply opens anew each time): fd 1 points at a file for the call, and the last
    /// line is read as TrayWorker.Answer reads it.</summary>
    private static JsonObject Reply(Func<bool> worker)
    {
        var path = Path.GetTempFileName();
        try
        {
            bool taken;
            using (var file = File.OpenWrite(path))
            {
                var saved = dup(1);
                dup2((int)file.SafeFileHandle.DangerousGetHandle(), 1);
                try { taken = worker(); }
                finally { dup2(saved, 1); close(saved); }
            }
            Assert.True(taken);
            return (JsonObject)JsonNode.Parse(File.ReadAllLines(path).Last(l => l.Length > 0))!;
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Hidden_pdf_worker_takes_the_argument_lists_HiddenPdfConversion_Run_writes()
    {
        const string arg = HiddenPdfConversion.WorkerArgument;
        var (source, pdf) = (Path.GetFullPath("a.hwpx"), Path.GetFullPath("a.pdf"));
        string[][] others =
        [
            [], ["--balance-simulation", "request.json"], [arg, source, "HWPX", pdf, "ms-print"],
            [arg, source, "HWPX", pdf, "ms-print", "30s"], [arg, source, "HWPX", pdf, "ms-print", "-5"],
            [arg, source, "HWPX", pdf, "ms-print", "30", "2"], [arg, source, "HWPX", pdf, "ms-print", "30", "two", "5"],
        ];
        Assert.All(others, args => Assert.False(HiddenPdfConversion.RunWorker(args)));

        // Run's lists: the whole document, and one page with the page count (0 when unknown).
        string[][] taken = [[arg, source, "HWPX", pdf, "saveas", "120"], [arg, source, "HWP", pdf, "ms-print", "60", "3", "0"]];
        foreach (var args in taken)
        {
            var failure = Record.Exception(() => HiddenPdfConversion.RunWorker(args));
            Assert.IsType<PlatformNotSupportedException>(failure);
            Assert.Equal(NoStaThread, failure.Message);
        }
    }

    [Fact]
    public void Balance_simulation_worker_reads_the_request_BalanceSimulation_Run_writes()
    {
        const string arg = BalanceSimulation.WorkerArgument;
        string[][] others = [[], [arg], [arg, "a.json", "b.json"], [HiddenPdfConversion.WorkerArgument, "a.json"]];
        Assert.All(others, args => Assert.False(BalanceSimulation.RunWorker(args)));

        var dir = Directory.CreateTempSubdirectory("balance-sim-");
        try
        {
            var action = BalancePlanner.LeverBlankDelete([3, 2]).ToJson();
            var request = new BalanceSimulation.Request(Path.Combine(dir.FullName, "copy.hwpx"), 500,
                [new BalanceSimulation.CandidateRequest("c01", [action])], null, false);
            // The client writes the request beside its work folder and starts the tray host,
            // which is not beside the tests: it answers with the reason, not an exception.
            var outcome = BalanceSimulation.Run(request, Path.Combine(dir.FullName, "sim"), null);
            Assert.NotNull(outcome.Error);
            Assert.Empty(outcome.Results);
            var file = Path.Combine(dir.FullName, "sim", "request.json");
            Assert.True(File.Exists(file));

            // The worker reads that request and gets as far as the hidden desktop; its answer
            // reads back as the client's Outcome.
            var answer = Reply(() => BalanceSimulation.RunWorker([arg, file])).Deserialize<BalanceSimulation.Outcome>(BalanceCase.Json)!;
            Assert.Equal(NoStaThread, answer.Error);
            Assert.Null(answer.Base);
            Assert.Empty(answer.Results);

            // A request it cannot read is answered with that reason.
            File.WriteAllText(file, "null");
            Assert.Contains(file, (string?)Reply(() => BalanceSimulation.RunWorker([arg, file]))["error"]);
        }
        finally { dir.Delete(true); }
    }

    [Fact]
    public void Owned_hancom_worker_takes_only_its_flag_and_answers_as_its_client_reads()
    {
        const string arg = OwnedHancomSpawner.WorkerArgument;
        string[][] others = [[], [arg, "x"], [HiddenPdfConversion.WorkerArgument]];
        Assert.All(others, args => Assert.False(OwnedHancomSpawner.RunWorker(args)));

        // Outside the tray host the client does not start a worker (HwpComService then makes
        // the instance itself).
        Assert.Null(OwnedHancomSpawner.CreateThroughWorker(out var note));
        Assert.Equal("호스트가 아님", note);

        // With no word processor the worker answers without a pid and with the reason that the
        // client passes on as its note.
        var answer = Reply(() => OwnedHancomSpawner.RunWorker([arg]));
        Assert.Null(answer["pid"]);
        Assert.Equal("HANCOM_NOT_INSTALLED", (string?)answer["error"]);
    }

    [Fact]
    public void Input_lock_guard_takes_the_host_pid_and_clears_dead_markers_once_the_host_is_gone()
    {
        const string arg = HancomInputLock.GuardArgument;
        string[][] others = [[], [arg], [arg, "host"], [OwnedHancomSpawner.WorkerArgument, "1"]];
        Assert.All(others, args => Assert.False(HancomInputLock.RunGuard(args)));

        // The lock folder has its own variable, so the user's profile is left alone.
        var dir = Directory.CreateTempSubdirectory("input-lock-");
        var saved = Environment.GetEnvironmentVariable("JALVERA_INPUT_LOCK_DIR");
        Environment.SetEnvironmentVariable("JALVERA_INPUT_LOCK_DIR", dir.FullName);
        try
        {
            var marker = Path.Combine(dir.FullName, "2147483647.json");
            File.WriteAllText(marker, "left by a host that crashed");
            // The host starts "--input-lock-guard <its pid>"; here that host no longer runs.
            Assert.True(HancomInputLock.RunGuard([arg, int.MaxValue.ToString()]));
            Assert.False(File.Exists(marker));
        }
        finally
        {
            Environment.SetEnvironmentVariable("JALVERA_INPUT_LOCK_DIR", saved);
            dir.Delete(true);
        }
    }
}
