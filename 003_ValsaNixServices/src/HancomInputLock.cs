/*
 * Disables the top-level windows of another process while automation drives it, and drops physical
 * key and mouse input aimed at those disabled windows through low-level hooks on a background
 * thread. Hold records each lock in Holds under Gate, writes all of this instance's locks to a
 * per-host JSON file, and arms a one-shot timer. Disposing the returned handle, the timer, the
 * hotkey and the release calls all end in End, which re-enables the windows, restores focus and
 * rewrites the file. A child process started with the guard argument unlocks from that file once
 * deadlines pass or the host exits, and ReleaseStale unlocks files left by hosts that are no
 * longer running. Pause, work and suppression state decide whether a new lock is taken at all.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace ValsaNix.Services;

/// <summary>
/// MelnotorHWP가 자동화하는 한글(Hwp.exe)에 사용자의 마우스·키보드 입력이 끼어들지 않도록 막는다.
///
/// 자동화가 한글을 다루는 동안 그 process의 최상위 창을 비활성화(EnableWindow false)하고,
/// 저수준 키·마우스 훅으로 잠긴 창에 가는 사용자 입력을 버린다. Ctrl+Alt+F12는 모든 잠금을 푼다.
///
/// 안전장치. MelnotorHWP가 강제 종료되거나 멈춰도 한글이 영영 잠기지 않도록,
///   1) 잠금마다 타이머(기본 60초)가 풀고, 죽은 MelnotorHWP가 남긴 표식은 ReleaseStale이 푼다,
///   2) 짧은 별도 프로세스(자기 자신을 --input-lock-guard 로 다시 실행)가 MelnotorHWP의 생사를
///      보다가 기한이 지나거나 MelnotorHWP가 죽으면 그 잠금을 푼다.
/// </summary>
public static class HancomInputLock
{
    /// <summary>
    /// Used when Hold gets no maxHold; it sets both the lock's deadline and the watchdog timer's
    /// single firing.
    /// </summary>
    public static TimeSpan MaxHold { get; set; } = TimeSpan.FromSeconds(60);

    /// <summary>
    /// The guard child gets this argument followed by the host's process id; RunGuard accepts only
    /// that exact shape in args[0] and args[1].
    /// </summary>
    public const string GuardArgument = "--input-lock-guard";

    /// <summary>모든 잠금을 푸는 단축키.</summary>
    public const string ReleaseHotkey = "Ctrl+Alt+F12";

    /// <summary>
    /// The child started by EnsureGuard; it is started again only when missing or exited.
    /// </summary>
    static Process? _guard;
    /// <summary>
    /// Counts new locks only, not nested Hold calls on an already locked process; it is bumped with
    /// Interlocked and read through Started.
    /// </summary>
    static int _started;

    /// <summary>지금 사용자에게 알릴 입력 요구 창.</summary>
    public static DialogNotice? Notice => _notice;

    /// <summary>사용자에게 알릴 입력 요구 창을 정한다(null이면 지운다).</summary>
    public static void SetNotice(DialogNotice? notice) => _notice = notice;

    /// <summary>
    /// BeginWork sets this and only EndWork with the same instance clears it. Its Client becomes
    /// the default lock owner in Hold, and while it is set UserRelease keeps released apps from
    /// being locked again.
    /// </summary>
    public static Work? CurrentWork => _work;

    /// <summary>진행 중에 사용자의 요청으로 멈춘 작업과 잠금 해제.</summary>
    public static event Action<int, LockEvent>? Interrupted;

    /// <summary>
    /// 진행 중인 작업을 등록한다. 작업이 끝날 때까지 사용자가 푼 앱은 다시 잠그지 않는다.
    /// </summary>
    public static void BeginWork(Work work) => _work = work;

    /// <summary>현재 process에 보이는 한글 문서 이름을 등록한다.</summary>
    public static void SetDocument(int processId, string? name) {
        // Non-positive ids are ignored, the same rule Hold uses.
        if (processId <= 0)
            return;
        // A null name is stored as an entry, so DocumentOf returns null both for a null name and
        // for an id never registered.
        lock (DocumentNames)
            DocumentNames[processId] = name;
    }

    public static string? DocumentOf(int processId) {
        lock (DocumentNames)
            return DocumentNames.GetValueOrDefault(processId);
    }

    /// <summary>파일 이름은 앞머리와 확장자를 남기고 가운데를 줄인다(middle ellipsis).</summary>
    public static string MiddleEllipsis(string name, int max = 36) {
        // Example with max 36 and a 50-character name ending in ".txt": tail = min(12 + 4, 32) =
        // 16, head = 36 - 1 - 16 = 19, so the result is 19 characters, "…" and the last 16
        // characters, 36 in all. The max - 4 cap keeps at least three leading characters.
        if (name.Length <= max)
            return name;
        var tail = Math.Min(max / 3 + Path.GetExtension(name).Length, max - 4);
        return name[..(max - 1 - tail)] + "…" + name[^tail..];
    }

    public static void EndWork(Work work) {
        // A work object that is no longer current is ignored, so an older work ending late cannot
        // clear a newer one.
        if (!ReferenceEquals(_work, work))
            return;
        _work = null;
        // Clearing Suppressed lets apps the user released during this work be locked again by the
        // next one.
        lock (Gate)
            Suppressed.Clear();
    }

    /// <summary>사용자가 '이어서'로 멈춤을 거두었음을 알린다.</summary>
    public static event Action<int>? Resumed;

    /// <summary>그 앱이 지금 멈춰 있으면 그 멈춤. 멈춘 동안에는 잠그지 않는다.</summary>
    public static Pause? Paused(int processId) {
        lock (Pauses) return Pauses.GetValueOrDefault(processId);
    }

    /// <summary>멈춰 있는 앱 모두.</summary>
    public static Pause[] PausedApps {
        get { lock (Pauses) return Pauses.Values.ToArray(); }
    }

    /// <summary>
    /// 그 앱을 멈춘 주체를 적는다. 이미 멈춰 있으면 새 주체로 바꾼다.
    /// </summary>
    public static void ClaimPause(int processId, string owner) {
        // Overwrites any existing pause, replacing its owner and restarting SinceUtc.
        lock (Pauses)
            Pauses[processId] = new Pause(processId, owner, DateTime.UtcNow);
    }

    /// <summary>
    /// 그 앱을 멈춘 주체일 때만 멈춤을 거둔다.
    /// </summary>
    public static void DropPause(int processId, string owner) {
        lock (Pauses) {
            // A pause claimed by a different owner is left in place.
            if (Pauses.TryGetValue(processId, out var p) && p.Owner == owner)
                Pauses.Remove(processId);
        }
    }

    /// <summary>
    /// Unlike DropPause, this removes the pause whatever its owner. Resumed is raised outside the
    /// Pauses lock; handler exceptions are logged, not thrown. It returns false, with no event,
    /// when the app was not paused.
    /// </summary>
    public static bool UserResume(int processId) {
        bool removed;
        lock (Pauses) removed = Pauses.Remove(processId);
        if (!removed) return false;
        ComLog.Info($"한글 입력 잠금: 이어서 (pid {processId})");
        try { Resumed?.Invoke(processId); } catch (Exception ex) { ComLog.Warn("이어서 알림 실패: " + ex.Message); }
        return true;
    }

    /// <summary>
    /// 사용자가 입력 막기를 풀었거나(stop=false) 작업을 멈췄다(stop=true).
    /// 작업이 진행 중이면 그 작업이 끝날 때까지 그 앱을 다시 잠그지 않는다.
    /// </summary>
    public static bool UserRelease(int processId, bool stop) {
        bool held;
        // Suppression is recorded only while a work is registered; without one, the next Hold
        // locks the app again.
        lock (Gate) {
            if (_work is not null)
                Suppressed.Add(processId);
            held = Holds.TryGetValue(processId, out var h);
            if (held)
                End(h!);
        }
        // The note, log line and event run outside Gate, so handlers can call back into this class
        // without deadlocking. They happen even when no lock existed; the return value tells the
        // two cases apart.
        var kind = stop ? LockEvent.Stopped : LockEvent.Released;
        Note(processId, kind, stop ? "사용자가 작업을 멈춤" : "사용자가 입력 막기를 해제함");
        ComLog.Info($"한글 입력 잠금: {(stop ? "작업 멈춤" : "입력 막기 해제")} (pid {processId}, 잠금 {(held ? "있었음" : "없었음")})");
        try { Interrupted?.Invoke(processId, kind); }
        catch (Exception ex) { ComLog.Warn("입력 막기 해제 알림 실패: " + ex.Message); }
        return held;
    }

    public static int UserReleaseAll() {
        int[] ids;
        // Keys are copied under Gate and released outside it, because UserRelease takes Gate
        // itself and raises events. The return value is the size of that copy.
        lock (Gate) ids = Holds.Keys.ToArray();
        foreach (var pid in ids)
            UserRelease(pid, stop: false);
        return ids.Length;
    }

    /// <summary>잠금이 풀리거나 작업이 멈춘 까닭.</summary>
    public enum LockEvent { Released, Stopped, Auto, Finished }

    /// <summary>
    /// 그 앱의 최근 해제·멈춤 기록. within보다 오래되면 없다고 본다.
    /// </summary>
    public static LastNote? LastEvent(int processId, TimeSpan within) {
        // Only the newest note per process is kept; a note older than within counts as none. For
        // example, a note 10 s old asked for with within = 5 s gives null.
        lock (Notes)
            return Notes.TryGetValue(processId, out var n) && DateTime.UtcNow - n.AtUtc <= within ? n : null;
    }

    public sealed record LastNote(LockEvent Kind, string Text, DateTime AtUtc);

    /// <summary>그 앱의 최근 해제·멈춤 기록을 남긴다.</summary>
    public static void Note(int processId, LockEvent kind, string text) {
        lock (Notes) Notes[processId] = new LastNote(kind, text, DateTime.UtcNow);
    }

    static readonly Dictionary<int, LastNote> Notes = [];

    /// <summary>잠금 중 막은 키·클릭 수(진단용).</summary>
    public static int BlockedInputs(int processId) {
        // BlockedClicks shares the Blocked lock; the sum is keys pressed plus clicks and wheel
        // turns.
        lock (Blocked) return Blocked.GetValueOrDefault(processId) + BlockedClicks.GetValueOrDefault(processId);
    }

    /// <summary>테스트용: 막은 키 수를 하나 늘린다.</summary>
    internal static void CountBlockedForTests(int processId) {
        lock (Blocked) Blocked[processId] = Blocked.GetValueOrDefault(processId) + 1;
    }

    /// <summary>사람이 읽는 짧은 시간(90초 미만은 초, 그 이상은 소수 첫째 자리 분).</summary>
    static internal string Span(TimeSpan span) =>
        span.TotalSeconds < 90 ? $"{span.TotalSeconds:0}초" : $"{span.TotalMinutes:0.#}분";

    /// <summary>잠금 중 막은 키 수(진단용).</summary>
    public static int BlockedKeys(int processId) {
        lock (Blocked) return Blocked.GetValueOrDefault(processId);
    }

    /// <summary>
    /// Callers (Hold and End) hold Gate, so Holds is read consistently. It drops and logs the
    /// counters of processes no longer held, makes sure every held process has counters, publishes
    /// the held ids to the hooks, then starts or stops the hook thread.
    /// </summary>
    static void KeyGuardUpdate() {
        var pids = Holds.Keys.ToArray();
        lock (Blocked) {
            // 풀린 process는 그동안 막은 수를 로그로 남기고 지운다.
            foreach (var gone in Blocked.Keys.Where(k => !pids.Contains(k)).ToList()) {
                if (Blocked[gone] > 0)
                    ComLog.Warn($"한글 입력 잠금 중 사용자 키 {Blocked[gone]}개를 막았습니다(pid {gone}).");
                if (BlockedClicks.GetValueOrDefault(gone) > 0)
                    ComLog.Warn($"한글 입력 잠금 중 사용자 클릭 {BlockedClicks[gone]}번을 막았습니다(pid {gone}).");
                Blocked.Remove(gone);
                BlockedClicks.Remove(gone);
            }
            // Every held process starts at zero, so the hooks only increment existing entries.
            foreach (var pid in pids) {
                Blocked.TryAdd(pid, 0);
                BlockedClicks.TryAdd(pid, 0);
            }
        }
        // The hook callbacks read this array without locking; it is replaced as a whole, never
        // changed in place.
        _guarded = pids;
        // With the guard disabled, counters are still kept but the hook thread is neither started
        // nor stopped here.
        if (!KeyGuardEnabled) return;

        // The hook thread starts with the first lock. Waiting up to 2 s for HookReady means Hold
        // usually returns with hooks installed; on timeout it carries on anyway.
        if (pids.Length > 0 && _hookThread is null) {
            HookReady.Reset();
            _hookThread = new Thread(HookLoop) { IsBackground = true, Name = "JalveRa key guard" };
            _hookThread.Start();
            HookReady.Wait(TimeSpan.FromSeconds(2));
        } else if (pids.Length == 0 && _hookThread is not null) {
            // The quit message makes GetMessage return 0, so HookLoop leaves its loop and its
            // finally block unhooks. The field is cleared at once while the thread ends on its
            // own.
            PostThreadMessage(_hookThreadId, WmQuit, 0, 0);
            _hookThread = null;
        }
    }

    /// <summary>
    /// Read once at type initialization; any value other than "0", including an unset variable,
    /// turns the hooks on.
    /// </summary>
    public static bool KeyGuardEnabled { get; set; } =
        Environment.GetEnvironmentVariable("JALVERA_KEY_GUARD") != "0";

    /// <summary>
    /// Key presses swallowed per locked process; BlockedClicks counts button presses and wheel
    /// turns. Both are guarded by locking Blocked.
    /// </summary>
    static readonly Dictionary<int, int> Blocked = [];
    static readonly Dictionary<int, int> BlockedClicks = [];
    /// <summary>
    /// Guards Holds and Suppressed; End, Save and KeyGuardUpdate expect their caller to hold it.
    /// </summary>
    static readonly object Gate = new();
    /// <summary>
    /// Set by the hook thread once it has tried to install its hooks, whether or not that
    /// succeeded.
    /// </summary>
    static readonly ManualResetEventSlim HookReady = new();

    public static int Started => Volatile.Read(ref _started);

    /// <summary>전역 잠금 디렉터리. 테스트만 JALVERA_INPUT_LOCK_DIR로 지정한다(임시 경로로 격리).</summary>
    public static string LockDirectory =>
        Environment.GetEnvironmentVariable("JALVERA_INPUT_LOCK_DIR")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZalreRel", "JalveRa", "input-lock");

    /// <summary>
    /// One file per host instance, for example host 4321 gives "4321.json" in LockDirectory.
    /// </summary>
    public static string FilePath(int hostPid) => Path.Combine(LockDirectory, $"{hostPid}.json");

    /// <summary>
    /// Checks only this instance's locks; LockReason also looks at other hosts' files.
    /// </summary>
    public static bool IsHeld(int processId) {
        lock (Gate) return Holds.ContainsKey(processId);
    }
    public static LockedApp[] Current {
        get { lock (Gate) return Holds.Values.Select(h => h.App).ToArray(); }
    }

    /// <summary>
    /// 그 process를 잠근 까닭. 이 인스턴스의 잠금이 먼저고, 없으면 살아 있는 다른 MelnotorHWP
    /// (트레이 호스트 등)의 표식에서 기한이 남은 잠금을 찾는다. 잠겨 있지 않으면 null.
    /// </summary>
    public static string? LockReason(int processId) {
        // Files of other hosts count only when they hold a lock for this process whose deadline is
        // still ahead and the writing host is still the same running process. I/O and access
        // errors are treated as not locked.
        lock (Gate)
            if (Holds.TryGetValue(processId, out var held)) return held.App.Reason;
        try {
            if (!Directory.Exists(LockDirectory)) return null;
            foreach (var path in Directory.GetFiles(LockDirectory, "*.json"))
                if (Read(path) is { } file && file.HostPid != Environment.ProcessId
                    && file.Locks.FirstOrDefault(l => l.ProcessId == processId && l.DeadlineUtc > DateTime.UtcNow) is { } app
                    && HostAlive(file.HostPid, file.HostStartUtc))
                    return app.Reason;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return null;
    }
    // ───────────── 잠금 ─────────────

    /// <summary>
    /// 그 process의 켜져 있는 최상위 창을 잠근다. 돌려받은 값을 Dispose하면 풀린다.
    /// 이미 잠겨 있으면 깊이를 늘리고, 더 늦은 기한이면 기한을 미룬다.
    /// 사용자가 작업 중에 풀었거나 멈춘 앱은 잠그지 않는다.
    /// </summary>
    public static IDisposable Hold(int processId, string reason, TimeSpan? maxHold = null, string? owner = null) {
        var limit = maxHold ?? MaxHold;
        // Non-positive ids get a handle whose Dispose does nothing.
        if (processId <= 0)
            return new Release(null);
        lock (Gate) {
            // A nested Hold adds one depth level that its own handle removes. The deadline only
            // moves later: with a lock started at t = 0 and due at t = 30, a 60 s Hold at t = 20
            // moves the deadline to t = 80, sets Limit to 80 s, rearms the timer for 60 s from now
            // and replaces the reason. An earlier deadline changes nothing.
            if (Holds.TryGetValue(processId, out var existing)) {
                existing.Depth++;
                var deadline = DateTime.UtcNow + limit;
                if (deadline > existing.App.DeadlineUtc) {
                    existing.App = existing.App with { DeadlineUtc = deadline, Reason = reason };
                    existing.Limit = deadline - existing.App.StartedUtc;
                    existing.Watchdog?.Change(limit, Timeout.InfiniteTimeSpan);
                    Save();
                }
                return new Release(existing);
            }
            // Suppression and pauses block only new locks; an existing lock still nests above.
            if (Suppressed.Contains(processId))
                return new Release(null);
            if (Paused(processId) is not null)
                return new Release(null);
            // The guard child is started before any window is disabled.
            EnsureGuard();
            // Only windows enabled right now are captured, so windows already disabled, for
            // example by a modal, are never turned back on by Unlock. Visible dialogs and owned
            // popups stay enabled and are listed in Dialogs so Unlock knows they were already
            // there.
            var enabled = TopLevelWindows(processId).Where(IsWindowEnabled).ToList();
            var windows = enabled.Where(w => !IsDialogWindow(w)).ToList();
            var dialogs = enabled.Where(IsDialogWindow).Select(w => (long)w).ToArray();
            // Focus is read before any window is disabled, so the focused control of the
            // foreground window is still there to record.
            var held = new Held(new LockedApp(processId, windows.Select(w => (long)w).ToArray(),
                DateTime.UtcNow + limit, reason, DateTime.UtcNow, owner ?? CurrentWork?.Client,
                dialogs.Length != 0 ? dialogs : null)) { Focus = FocusOf(processId), Limit = limit };
            // The lock is stored and written to disk before any window is disabled, so a crash
            // right after EnableWindow still leaves a record for the guard child or ReleaseStale.
            Holds[processId] = held;
            KeyGuardUpdate();
            Save();
            foreach (var window in windows)
                EnableWindow(window, false);
            // One-shot timer; Expire checks identity, so a firing after release or replacement
            // does nothing.
            held.Watchdog = new Timer(_ => Expire(held), null, limit, Timeout.InfiniteTimeSpan);
            Interlocked.Increment(ref _started);
            return new Release(held);
        }
    }

    static readonly Dictionary<int, Held> Holds = [];
    static readonly HashSet<int> Suppressed = [];
    static readonly Dictionary<int, string?> DocumentNames = [];
    // 사용자가 멈춘 앱 — 멈춘 동안에는 잠그지 않는다.
    static readonly Dictionary<int, Pause> Pauses = [];
    /// <summary>
    /// Read lock-free by the hook callbacks; written only by KeyGuardUpdate.
    /// </summary>
    static volatile int[] _guarded = [];

    public sealed record Pause(int ProcessId, string Owner, DateTime SinceUtc);
    static volatile DialogNotice? _notice;
    static volatile Work? _work;

    /// <summary>
    /// Window handles are kept as long so they serialize into the lock file and can be turned back
    /// into handles by another process.
    /// </summary>
    public sealed record LockedApp(int ProcessId, long[] Windows, DateTime DeadlineUtc, string Reason,
        DateTime StartedUtc = default, string? Owner = null, long[]? Dialogs = null);

    /// <summary>MelnotorHWP가 강제 종료돼도 남는 표식 — 다음 시작이 읽고 푼다.</summary>
    public sealed record LockFile(int HostPid, DateTime HostStartUtc, LockedApp[] Locks);

    /// <summary>
    /// Web defaults (camelCase names, case-insensitive reading) are shared by Save, Read and so by
    /// every process reading these files.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Mutable lock entry, changed only under Gate. Limit is the span from start to current
    /// deadline and is used in the auto-release message.
    /// </summary>
    sealed class Held {
        public LockedApp App;
        public int Depth;
        public Timer? Watchdog;
        public IntPtr Focus;
        public TimeSpan Limit;
        public Held(LockedApp app) { App = app; Depth = 1; }
    }

    /// <summary>
    /// One per Hold call, nested calls included. The Interlocked exchange makes a second Dispose a
    /// no-op, and the identity check keeps a handle of an ended lock from touching a later lock on
    /// the same process. A null entry means nothing was locked.
    /// </summary>
    sealed class Release(Held? held) : IDisposable {
        int _done;
        public void Dispose() {
            if (held is null || Interlocked.Exchange(ref _done, 1) != 0) return;
            lock (Gate) {
                if (!Holds.TryGetValue(held.App.ProcessId, out var current) || current != held) return;
                if (--held.Depth > 0) return;
                End(held);
            }
        }
    }

    /// <summary>
    /// Runs on a timer thread; the note and log happen outside Gate.
    /// </summary>
    static void Expire(Held held) {
        lock (Gate) {
            if (!Holds.TryGetValue(held.App.ProcessId, out var current) || current != held) return;
            End(held);
        }
        Note(held.App.ProcessId, LockEvent.Auto, Span(held.Limit) + " 지나 자동 해제");
        ComLog.Warn($"한글 입력 잠금이 {held.Limit.TotalSeconds:F0}초를 넘어 풀었습니다 ({held.App.Reason}, pid {held.App.ProcessId}).");
    }

    /// <summary>
    /// Caller holds Gate. Order: stop the timer, drop the entry, update the hooks, re-enable
    /// windows, restore focus, then save, which deletes the file when no lock remains.
    /// </summary>
    static void End(Held held) {
        held.Watchdog?.Dispose();
        Holds.Remove(held.App.ProcessId);
        KeyGuardUpdate();
        Unlock(held.App);
        RestoreFocus(held.Focus);
        Save();
    }

    /// <summary>잠글 때 그 앱이 전면에 있으면 포커스를 가진 창 — 풀 때 돌려놓는다.</summary>
    static IntPtr FocusOf(int processId) {
        // Zero when the process is not in front; otherwise the focused window of the foreground
        // window's GUI thread, or zero when that query fails.
        var fore = GetForegroundWindow();
        if (fore == IntPtr.Zero || WindowProcess(fore) != processId)
            return IntPtr.Zero;
        var current = new GuiThreadInfo { Size = Marshal.SizeOf<GuiThreadInfo>() };
        return GetGUIThreadInfo(GetWindowThreadProcessId(fore, out _), ref current) ? current.Focus : IntPtr.Zero;
    }

    // 풀 때 포커스를 돌려놓는다. 전면 창이 그 앱의 창일 때만 — 사용자가 다른 앱으로 옮겼으면 그대로 둔다.
    static void RestoreFocus(IntPtr focus) {
        // Skips focus handles that are zero, gone or disabled, and windows the user has left for
        // another process.
        if (focus == 0 || !IsWindow(focus) || !IsWindowEnabled(focus)) return;
        var fore = GetForegroundWindow();
        if (fore == IntPtr.Zero || WindowProcess(fore) != WindowProcess(focus)) return;
        // SetFocus works only within the calling thread's input queue, so the thread temporarily
        // attaches to the thread owning the focus window and always detaches in finally.
        var foreground = GetWindowThreadProcessId(focus, out _);
        var current = GetCurrentThreadId();
        var attached = foreground != current && AttachThreadInput(current, foreground, true);
        try { SetFocus(focus); }
        finally { if (attached) AttachThreadInput(current, foreground, false); }
    }

    /// <summary>
    /// Unlike UserRelease, this records no note, raises no event and does not suppress relocking.
    /// </summary>
    public static bool ReleaseApp(int processId) {
        lock (Gate) {
            if (!Holds.TryGetValue(processId, out var held)) return false;
            End(held);
            return true;
        }
    }

    public static int ReleaseAll() {
        int n;
        lock (Gate) {
            n = Holds.Count;
            foreach (var held in Holds.Values.ToList()) End(held);
        }
        // Adds the number of apps unlocked from stale files; this instance's own file is already
        // deleted by Save once Holds is empty.
        return n + ReleaseStale();
    }

    /// <summary>
    /// 전역 표식을 쓰는 모든 인스턴스의 살아 있지 않은 표식을 푼다 — MelnotorHWP는 여러 개
    /// 동시에 돌 수 있어 내 표식만 보면 남은 표식을 못 푼다.
    /// </summary>
    public static int ReleaseStale() {
        // An unreadable file is treated like a dead host: nothing to unlock, the file is deleted.
        // Files of live hosts are left alone. The count is of locked apps, not of windows.
        var released = 0;
        try {
            if (!Directory.Exists(LockDirectory)) return 0;
            foreach (var path in Directory.GetFiles(LockDirectory, "*.json")) {
                var file = Read(path);
                if (file is null || !HostAlive(file.HostPid, file.HostStartUtc)) {
                    foreach (var app in file?.Locks ?? []) {
                        Unlock(app);
                        released++;
                    }
                    try { File.Delete(path); } catch { /* 이미 사라졌으면 그대로 둔다 */ }
                }
            }
        } catch (Exception ex) {
            ComLog.Warn("남은 한글 입력 잠금을 풀지 못했습니다: " + ex.Message);
        }
        if (released > 0)
            ComLog.Warn($"죽은 MelnotorHWP가 남긴 한글 입력 잠금 {released}개를 풀었습니다.");
        return released;
    }

    // ───────────── 보호자 ─────────────

    /// <summary>MelnotorHWP가 강제 종료돼 잠금을 풀 기회가 없을 때를 대비한 보호자다.</summary>
    public static bool RunGuard(string[] args) {
        // Returns false for anything but the guard argument and a numeric pid, so the caller can
        // carry on with a normal start.
        if (args.Length < 2 || args[0] != GuardArgument || !int.TryParse(args[1], out var hostPid))
            return false;

        try {
            using var host = Process.GetProcessById(hostPid);
            var file = FilePath(hostPid);
            // 1초마다 기한을 5초 넘긴 잠금을 푼다.
            while (!host.WaitForExit(1000)) {
                foreach (var app in Read(file)?.Locks ?? []) {
                    if (DateTime.UtcNow > app.DeadlineUtc + TimeSpan.FromSeconds(5))
                        Unlock(app);
                }
            }
        } catch (ArgumentException) {
            // MelnotorHWP가 이미 없다 — 잠금을 풀고 끝낸다.
        }
        // Once the host has gone its file no longer matches a live process, so this unlocks and
        // deletes it along with other stale files.
        ReleaseStale();
        return true;
    }

    /// <summary>
    /// Called from Hold under Gate for each new lock; it starts a child only when none is running.
    /// </summary>
    static void EnsureGuard() {
        if (_guard is { HasExited: false }) return;
        var exe = Environment.ProcessPath;
        // 테스트 호스트(dotnet)로는 보호자를 띄우지 않는다 — 자동 검증이 프로세스를 남기지 못하게 한다.
        if (exe is null || Path.GetFileNameWithoutExtension(exe).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
            return;
        try {
            _guard?.Dispose();
            _guard = Process.Start(new ProcessStartInfo(exe, $"{GuardArgument} {Environment.ProcessId}") {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = AppContext.BaseDirectory,
            });
        } catch (Exception ex) {
            ComLog.Warn("한글 입력 잠금 감시 프로세스를 띄우지 못했습니다: " + ex.Message);
        }
    }

    // ───────────── 표식 ─────────────

    static void Save() {
        // Caller holds Gate. With no locks the file is removed; a missing file is not an error for
        // File.Delete.
        var path = FilePath(Environment.ProcessId);
        try {
            if (Holds.Count == 0) {
                File.Delete(path);
                return;
            }
            Directory.CreateDirectory(LockDirectory);
            using var self = Process.GetCurrentProcess();
            // The host's start time is stored so that a later process reusing the same pid is not
            // mistaken for the host.
            var file = new LockFile(Environment.ProcessId, self.StartTime.ToUniversalTime(),
                Holds.Values.Select(h => h.App).ToArray());
            // Writing to a temp file and moving it over the target means readers see either the
            // old or the new JSON, never a partial one.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(file, Json));
            File.Move(tmp, path, overwrite: true);
        } catch (Exception ex) {
            ComLog.Warn("한글 입력 잠금 기록 실패: " + ex.Message);
        }
    }

    static LockFile? Read(string path) {
        try {
            // Any failure, including malformed JSON, gives null, which ReleaseStale treats as a
            // dead host.
            return File.Exists(path) ? JsonSerializer.Deserialize<LockFile>(File.ReadAllText(path), Json) : null;
        } catch {
            return null;
        }
    }

    static bool HostAlive(int pid, DateTime startUtc) {
        try {
            using var p = Process.GetProcessById(pid);
            // The start times must agree within 2 s; a pid reused by a process started minutes
            // later returns false.
            return !p.HasExited && Math.Abs((p.StartTime.ToUniversalTime() - startUtc).TotalSeconds) < 2;
        } catch {
            return false;
        }
    }

    // ───────────── 창 잠금 ─────────────

    // 잠금 해제. 아직 비활성화된 그 앱의 창만 다시 켠다 — 이미 닫히거나 켜진 창은 건드리지 않는다.
    //
    // 그 위에 켜진 팝업이 떠 있으면(잠금 중에 뜬 모달), 그 팝업이 잠글 때 이미 있던 대화상자가
    // 아닌 한 소유 창을 켜지 않는다 — 모달이 소유 창을 꺼 둔 상태를 깨지 않도록.
    static void Unlock(LockedApp app) {
        foreach (var handle in app.Windows) {
            var window = (IntPtr)handle;
            // Skips handles that are gone, now belong to another process, or are already enabled.
            if (!IsWindow(window) || WindowProcess(window) != app.ProcessId || IsWindowEnabled(window))
                continue;
            // GetLastActivePopup returns the window itself when it has no popup, so only a real
            // enabled popup leads to the check below.
            var popup = GetLastActivePopup(window);
            if (popup != window && IsWindowVisible(popup) && IsWindowEnabled(popup)) {
                if (app.Dialogs is null || !app.Dialogs.Contains((long)popup))
                    continue;
            }
            EnableWindow(window, true);
        }
    }

    /// <summary>한 ProcessId의 최상위 창 상태 snapshot(진단·자동 검증용).</summary>
    public static IReadOnlyList<WindowState> Windows(int processId) {
        HashSet<long> locked;
        // A window is marked Locked when this instance captured it for its current lock on the
        // process.
        lock (Gate)
            locked = Holds.TryGetValue(processId, out var held)
                ? [.. held.App.Windows]
                : [];
        return TopLevelWindows(processId)
            .Select(w => {
                var name = new StringBuilder(64);
                GetClassName(w, name, name.Capacity);
                return new WindowState(w, name.ToString(), IsWindowVisible(w), IsWindowEnabled(w), locked.Contains(w));
            })
            .ToList();
    }

    static List<nint> TopLevelWindows(int processId) {
        var windows = new List<nint>();
        // EnumWindows visits top-level windows only; returning true continues the enumeration.
        EnumWindows((window, _) => {
            if (WindowProcess(window) == processId)
                windows.Add(window);
            return true;
        }, IntPtr.Zero);
        return windows;
    }

    // 보이는 대화상자(#32770) 또는 소유 창이 있는 팝업.
    static bool IsDialogWindow(nint window) {
        if (!IsWindowVisible(window))
            return false;
        var name = new StringBuilder(64);
        GetClassName(window, name, name.Capacity);
        return name.ToString() == "#32770" || GetWindow(window, 4) != IntPtr.Zero; // 4 = GW_OWNER
    }

    static int WindowProcess(nint window) {
        GetWindowThreadProcessId(window, out var processId);
        return (int)processId;
    }

    public sealed record WindowState(long Handle, string Class, bool Visible, bool Enabled, bool Locked);

    public sealed record Work(string Tool, string? Client, DateTime StartedUtc, Func<string> Stage, FitWork? Fit = null);

    /// <summary>
    /// 자동 채움의 진행 정보와 사용자가 작업을 멈추는 제어.
    /// </summary>
    public sealed record FitWork(
        Func<(string Template, int Page, int Pages, int Fields, int Requested)> Progress,
        Action Stop, Func<bool> Stopping, Func<bool>? Finishing = null);

    /// <summary>사용자에게 알릴 입력 요구 창.</summary>
    public sealed record DialogNotice(int ProcessId, string Title, long Handle = 0);

    // ───────────── 입력 훅 ─────────────

    static Thread? _hookThread;
    static uint _hookThreadId;
    static nint _hook;
    /// <summary>
    /// The delegates are kept in static fields so they are not garbage-collected while native code
    /// still calls them.
    /// </summary>
    static LowLevelProc? _proc;
    static nint _mouseHook;
    static LowLevelProc? _mouseProc;

    const int WhKeyboardLl = 13;
    const int WhMouseLl = 14;
    const int WmKeyDown = 256;
    const int WmSysKeyDown = 260;
    const int WmLButtonDown = 513;
    const int WmLButtonUp = 514;
    const int WmRButtonDown = 516;
    const int WmRButtonUp = 517;
    const int WmMButtonDown = 519;
    const int WmMButtonUp = 520;
    const int WmMouseWheel = 522;
    const int WmMouseHWheel = 526;
    const int GaRoot = 2;
    const uint LlmhfInjected = 1;
    const uint LlkhfInjected = 16;
    const uint VkF12 = 123;
    const int VkControl = 17;
    const int VkMenu = 18;
    const uint WmQuit = 18;

    /// <summary>
    /// Low-level hooks are called on the thread that installed them, and that thread must pump
    /// messages, hence the GetMessage loop. HookReady is set before checking for errors so
    /// KeyGuardUpdate never waits the full 2 s on failure.
    /// </summary>
    static void HookLoop() {
        _hookThreadId = GetCurrentThreadId();
        _proc = KeyboardProc;
        _hook = SetWindowsHookEx(WhKeyboardLl, _proc, GetModuleHandle(null), 0);
        _mouseProc = MouseProc;
        _mouseHook = SetWindowsHookEx(WhMouseLl, _mouseProc, GetModuleHandle(null), 0);
        HookReady.Set();
        if (_mouseHook == IntPtr.Zero)
            ComLog.Warn($"한글 입력 잠금 마우스 훅을 걸지 못했습니다(오류 {Marshal.GetLastWin32Error()}).");
        if (_hook == IntPtr.Zero) {
            ComLog.Warn($"한글 입력 잠금 키 훅을 걸지 못했습니다(오류 {Marshal.GetLastWin32Error()}).");
            return;
        }
        try {
            while (GetMessage(out var message, IntPtr.Zero, 0, 0) > 0) {
                TranslateMessage(ref message);
                DispatchMessage(ref message);
            }
        } finally {
            UnhookWindowsHookEx(_hook);
            _hook = IntPtr.Zero;
            if (_mouseHook != IntPtr.Zero) {
                UnhookWindowsHookEx(_mouseHook);
                _mouseHook = IntPtr.Zero;
            }
        }
    }

    // 잠긴 앱이 전면에 있을 때 사용자의 키를 버린다. Ctrl+Alt+F12는 모든 잠금을 푼다.
    static nint KeyboardProc(int code, nint wParam, nint lParam) {
        // Injected input passes through, so automation that sends keys keeps working. The hotkey
        // is checked first on key down with Ctrl and Alt held (a negative GetAsyncKeyState means
        // the key is down). The release is queued to the thread pool so the hook returns quickly
        // and the hook thread is free to receive its quit message.
        if (code >= 0 && _guarded is { Length: > 0 } guarded) {
            var info = Marshal.PtrToStructure<KeyboardInfo>(lParam);
            if ((info.Flags & LlkhfInjected) == 0) {
                var down = (int)wParam is WmKeyDown or WmSysKeyDown;
                if (info.VkCode == VkF12 && down && GetAsyncKeyState(VkControl) < 0 && GetAsyncKeyState(VkMenu) < 0) {
                    ThreadPool.QueueUserWorkItem(_ => UserReleaseAll());
                    return 1;
                }
                var fore = GetForegroundWindow();
                GetWindowThreadProcessId(fore, out var pid);
                // Keys are swallowed only while the foreground window belongs to a locked process
                // and its root window is disabled; both down and up are dropped but only downs are
                // counted.
                if (fore != IntPtr.Zero && Array.IndexOf(guarded, (int)pid) >= 0 && !IsWindowEnabled(GetAncestor(fore, GaRoot))) {
                    if (down)
                        lock (Blocked) Blocked[(int)pid] = Blocked.GetValueOrDefault((int)pid) + 1;
                    return 1;
                }
            }
        }
        return CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
    }

    // 잠긴 앱의 창 위에서 누른 버튼·휠을 버린다.
    static nint MouseProc(int code, nint wParam, nint lParam) {
        var message = (int)wParam;
        // Mouse moves always pass; only button and wheel messages are checked.
        if (code >= 0 && _guarded is { Length: > 0 } guarded
            && message is WmLButtonDown or WmLButtonUp or WmRButtonDown or WmRButtonUp
                or WmMButtonDown or WmMButtonUp or WmMouseWheel or WmMouseHWheel) {
            var info = Marshal.PtrToStructure<MouseInfo>(lParam);
            if ((info.Flags & LlmhfInjected) == 0) {
                // Checking the root of the window under the cursor lets clicks reach dialogs of a
                // locked process, which stay enabled. Presses and wheel turns are counted,
                // releases are only swallowed.
                var root = GetAncestor(WindowFromPoint(info.Point), GaRoot);
                GetWindowThreadProcessId(root, out var pid);
                if (root != IntPtr.Zero && Array.IndexOf(guarded, (int)pid) >= 0 && !IsWindowEnabled(root)) {
                    if (message is WmLButtonDown or WmRButtonDown or WmMButtonDown or WmMouseWheel or WmMouseHWheel)
                        lock (Blocked) BlockedClicks[(int)pid] = BlockedClicks.GetValueOrDefault((int)pid) + 1;
                    return 1;
                }
            }
        }
        return CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
    }

    // ───────────── Win32 ─────────────

    delegate bool EnumWindowsProc(nint window, nint parameter);
    delegate nint LowLevelProc(int code, nint wParam, nint lParam);

    /// <summary>
    /// Field layout follows the Win32 GUITHREADINFO structure; Size must be set before
    /// GetGUIThreadInfo, as FocusOf does.
    /// </summary>
    struct GuiThreadInfo {
        public int Size;
        public int Flags;
        public nint Active;
        public nint Focus;
        public nint Capture;
        public nint MenuOwner;
        public nint MoveSize;
        public nint Caret;
        public int CaretLeft;
        public int CaretTop;
        public int CaretRight;
        public int CaretBottom;
    }

    /// <summary>
    /// Layout of the Win32 KBDLLHOOKSTRUCT passed through lParam to KeyboardProc.
    /// </summary>
    struct KeyboardInfo {
        public uint VkCode;
        public uint ScanCode;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    /// <summary>
    /// Layout of the Win32 MSLLHOOKSTRUCT; Point is in screen coordinates and is passed on to
    /// WindowFromPoint.
    /// </summary>
    struct MouseInfo {
        public Point Point;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    struct Msg {
        public nint Window;
        public uint Message;
        public nint WParam;
        public nint LParam;
        public uint Time;
        public int X;
        public int Y;
    }

    struct Point {
        public int X;
        public int Y;
    }

    [DllImport("user32.dll")]
    static extern nint GetWindow(nint window, uint command);

    [DllImport("user32.dll")]
    static extern bool EnumWindows(EnumWindowsProc callback, nint parameter);

    [DllImport("user32.dll")]
    static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    [DllImport("user32.dll")]
    static extern bool EnableWindow(nint window, bool enable);

    [DllImport("user32.dll")]
    static extern bool IsWindowEnabled(nint window);

    [DllImport("user32.dll")]
    static extern bool IsWindowVisible(nint window);

    [DllImport("user32.dll")]
    static extern bool IsWindow(nint window);

    [DllImport("user32.dll")]
    static extern nint GetLastActivePopup(nint window);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int GetClassName(nint window, StringBuilder name, int capacity);

    [DllImport("user32.dll")]
    static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    static extern nint SetFocus(nint window);

    [DllImport("user32.dll")]
    static extern bool AttachThreadInput(uint attach, uint attachTo, bool on);

    [DllImport("kernel32.dll")]
    static extern uint GetCurrentThreadId();

    [DllImport("user32.dll")]
    static extern bool GetGUIThreadInfo(uint thread, ref GuiThreadInfo info);

    [DllImport("user32.dll")]
    static extern nint WindowFromPoint(Point point);

    [DllImport("user32.dll")]
    static extern nint GetAncestor(nint window, int flags);

    [DllImport("user32.dll")]
    static extern short GetAsyncKeyState(int key);

    /// <summary>
    /// SetLastError lets HookLoop report the failure code through Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    static extern nint SetWindowsHookEx(int id, LowLevelProc proc, nint module, uint thread);

    [DllImport("user32.dll")]
    static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    static extern int GetMessage(out Msg message, nint window, uint min, uint max);

    [DllImport("user32.dll")]
    static extern bool TranslateMessage(ref Msg message);

    [DllImport("user32.dll")]
    static extern nint DispatchMessage(ref Msg message);

    [DllImport("user32.dll")]
    static extern bool PostThreadMessage(uint thread, uint message, nint wParam, nint lParam);

    /// <summary>
    /// A null name returns the handle of the module of the current process, which SetWindowsHookEx
    /// takes for global low-level hooks.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern nint GetModuleHandle(string? name);
}
