/*
 * Runs a Windows tray application context that starts an MCP local host, shows its state through a
 * tray icon, a context menu and an optional details window, and offers actions on it. A 1.5-second
 * WinForms timer drives RefreshStatus, which reads _host.Status, rewrites the menu labels, tooltip
 * and icon, shows one-time balloon hints, and fills the details text box while that window is
 * open. Update checks fetch a JSON manifest at most once every six hours and enable the update
 * item only when the published version is newer than the assembly's informational version.
 * StartUpdate then hands off either through a cellbox URI or to a download page. Dispose releases
 * the host, timer, tray, menu, details window and the three icons.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using ValsaNix.Services;
using ZalreRel.Mcp;

namespace TalsaLor;

/// <summary>
/// Acts as the message-loop context; ExitHost ends that loop through ExitThread.
/// </summary>
internal sealed class TrayHostContext : ApplicationContext
{
    /// <summary>
    /// Never replaced; every status read and refresh request goes through this instance.
    /// </summary>
    private readonly McpLocalHost _host;
    private readonly NotifyIcon _tray;
    private readonly Icon _icon;
    /// <summary>
    /// _busyIcon and _errorIcon are badged copies of _icon made by WithBadge and owned by this
    /// class, so Dispose frees them.
    /// </summary>
    private readonly Icon _busyIcon;
    private readonly Icon _errorIcon;
    private readonly ContextMenuStrip _menu;
    private readonly ToolStripMenuItem _connection;
    private readonly ToolStripMenuItem _hancom;
    private readonly ToolStripMenuItem _work;
    private readonly ToolStripMenuItem _update;
    private readonly System.Windows.Forms.Timer _timer;
    /// <summary>
    /// _details and _statusText are created lazily by ShowDetails; once the user closes the form
    /// they count as disposed, and the next ShowDetails builds new ones.
    /// </summary>
    private Form? _details;
    private TextBox? _statusText;
    /// <summary>
    /// Counts RefreshStatus calls so that only every fourth call asks the host for a refresh.
    /// </summary>
    private int _ticks;
    /// <summary>
    /// Start time of the operation that already got the access hint, so each operation gets at most
    /// one balloon.
    /// </summary>
    private DateTime? _lastAccessHintStart;
    /// <summary>
    /// Last seen value of HancomInputLock.Started; any change means a new lock was taken since the
    /// previous tick.
    /// </summary>
    private int _inputLocksSeen;
    /// <summary>
    /// MinValue lets the first lock hint show at once, because the ten-minute gap is already
    /// exceeded.
    /// </summary>
    private DateTime _inputLockHintAt = DateTime.MinValue;
    private const string ReleaseManifest =
        "https://releases.example/releases/plugins/bckhwp/latest.json";
    private const string DownloadPage = "https://downloads.example/download";
    private static readonly string CellBoxExe = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CellBox2", "tray", "CellBox2.exe");
    /// <summary>
    /// MinValue makes the first update check pass the six-hour throttle.
    /// </summary>
    private DateTime _updateCheckedAt = DateTime.MinValue;
    /// <summary>
    /// Holds the published version only while a newer one is known; StartUpdate puts it into its
    /// messages.
    /// </summary>
    private string? _publishedVersion;

    public TrayHostContext()
    {
        // The host, menu, items and timer are created before the try block so the catch can
        // dispose them if a later step throws.
        _host = new(null, null);
        _menu = new ContextMenuStrip();
        _connection = new ToolStripMenuItem { Enabled = false };
        _hancom = new ToolStripMenuItem { Enabled = false };
        _work = new ToolStripMenuItem { Enabled = false };
        // 1500 ms per tick; together with the every-fourth-tick rule in RefreshStatus, the host is
        // asked for fresh data about every 6 seconds.
        _timer = new System.Windows.Forms.Timer { Interval = 1500 };
        try
        {
            // When the process icon cannot be extracted, it falls back to a clone of the system
            // application icon, so Dispose never disposes the shared SystemIcons instance.
            _icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? (Icon)SystemIcons.Application.Clone();
            _busyIcon = WithBadge(_icon, Color.DodgerBlue);
            _errorIcon = WithBadge(_icon, Color.OrangeRed);
            var openPanel = new ToolStripMenuItem("MelnotorHWP 패널 열기", null, (_, _) => OpenPanel())
            { Font = new Font(_menu.Font, FontStyle.Bold) };
            var version = new ToolStripMenuItem($"MelnotorHWP {RunningVersion} · {InstallKind(AppContext.BaseDirectory)}")
            { Enabled = false };
            _menu.Items.AddRange([openPanel, new ToolStripSeparator(), version,
                _connection, _hancom, _work, new ToolStripSeparator()]);
            _menu.Items.Add("MCP 상태 창 (세션·편집권·오류)", null, (_, _) => ShowDetails());
            _menu.Items.Add("한컴 연결 다시 확인", null, (_, _) => _host.RequestRefresh());
            _menu.Items.Add("한글 입력 잠금 풀기", null, (_, _) => ReleaseInputLock());
            _menu.Items.Add("최근 오류 지우기", null, (_, _) => { _host.ClearError(); RefreshStatus(); });
            _menu.Items.Add("로그 폴더 열기", null, (_, _) => OpenLogs());
            // Starts disabled and is enabled only by CheckForUpdateInBackground after it finds a
            // newer version.
            _update = new ToolStripMenuItem("업데이트 (확인 중)", null, (_, _) => StartUpdate()) { Enabled = false };
            _menu.Items.Add(_update);
            // 메뉴가 열릴 때 한 번 더 확인한다(마지막 확인 뒤 6시간 지나면 실제로 조회한다).
            _menu.Opening += (_, _) => CheckForUpdateInBackground();
            _menu.Items.Add(new ToolStripSeparator());
            _menu.Items.Add("MelnotorHWP 호스트 종료", null, (_, _) => ExitHost());
            _tray = new NotifyIcon
            {
                Icon = _icon,
                Text = "MelnotorHWP MCP 시작 중",
                ContextMenuStrip = _menu,
                Visible = true
            };
            // A left click opens the panel; a right click shows the context menu through
            // ContextMenuStrip.
            _tray.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) OpenPanel(); };
            // OnLog is assigned before Start so that messages logged while the host starts reach
            // ComLog.
            _host.OnLog = ComLog.Info;
            _host.Start();
            ValsaNix.Views.LockIndicator.Start();
            _timer.Tick += (_, _) => RefreshStatus();
            // 트레이가 뜬 뒤 잠시 후 한 번 확인한다(네트워크가 잡힐 시간을 준다).
            var firstCheck = new System.Windows.Forms.Timer { Interval = 30_000 };
            firstCheck.Tick += (_, _) =>
            {
                firstCheck.Stop();
                firstCheck.Dispose();
                CheckForUpdateInBackground();
            };
            firstCheck.Start();
        }
        catch
        {
            // Releases what was created so far, then rethrows so the caller sees the construction
            // failure.
            _host.Dispose();
            _timer.Dispose();
            _menu.Dispose();
            throw;
        }
        // The status timer starts only after construction succeeds, so RefreshStatus never sees
        // unassigned fields.
        _timer.Start();
        RefreshStatus();
    }

    private void RefreshStatus()
    {
        // With ticks 1, 2 and 3 only the cached status is read; tick 4 requests a refresh. Calls
        // from ShowDetails, ReleaseInputLock and the clear-error item also advance this counter.
        if (++_ticks % 4 == 0) _host.RequestRefresh();
        var status = _host.Status;
        // HancomConnected has three states: true, false, or null while the host has not checked
        // yet.
        var hancom = status.HancomConnected is true ? "연결됨"
            : status.HancomConnected is false ? "미실행 / 연결 가능한 인스턴스 없음" : "확인 중";
        // The elapsed time is formatted with F0, so 12.6 seconds shows as 13.
        var work = status.OperationStarted is { } started
            ? $"작업 실행 중 ({(DateTime.Now - started).TotalSeconds:F0}초)"
            : "대기 중";
        _connection.Text = $"MCP 연결: {status.Connections}개";
        _hancom.Text = "한컴한글: " + hancom;
        _work.Text = $"{work} · 대기 {status.Pending}개";
        _tray.Text = $"MelnotorHWP · MCP {status.Connections}개 · {work}";
        // A running operation takes precedence over a recorded error when the icon is chosen.
        _tray.Icon = status.OperationStarted is not null ? _busyIcon
            : status.LastError is not null ? _errorIcon : _icon;
        // 한컴이 문서 접근 권한 창을 띄워 5초 넘게 막히면 사용자가 창을 찾도록 한 번 알려 준다
        // (그전까지는 멈춘 것처럼 보여 취소했다). 작업마다 한 번만.
        if (status.OperationStarted is { } opStarted)
        {
            var elapsed = DateTime.Now - opStarted;
            // For example, an operation whose ComLog.CurrentOp is "SaveDocument(...)" and has run
            // for 6 s gets the hint once; later ticks skip it because _lastAccessHintStart already
            // equals its start time.
            if (elapsed.TotalSeconds >= 5 && _lastAccessHintStart != opStarted
                && (ComLog.CurrentOp.StartsWith("OpenDocument(", StringComparison.Ordinal)
                    || ComLog.CurrentOp.StartsWith("SaveDocument(", StringComparison.Ordinal)))
            {
                _lastAccessHintStart = opStarted;
                _tray.ShowBalloonTip(5000, "MelnotorHWP · 한컴 확인",
                    "한컴한글에 파일 접근 요청이 보이면 '접근 허용'을 눌러 주세요. 승인 후 작업이 이어집니다.",
                    ToolTipIcon.Info);
            }
        }
        // While any input lock is held, this replaces the tooltip set above.
        if (HancomInputLock.Current.Length > 0)
            _tray.Text = "MelnotorHWP · 한글에 쓰는 중 (한글 입력 잠금)";
        // 잠금이 새로 잡히면 알려 준다(10분에 한 번만).
        var started2 = HancomInputLock.Started;
        // Each new lock updates the counter, but a balloon appears only if ten minutes have passed
        // since the last one: locks at 10:00, 10:05 and 10:11 show hints at 10:00 and 10:11 only.
        if (started2 != _inputLocksSeen)
        {
            _inputLocksSeen = started2;
            if (DateTime.Now - _inputLockHintAt > TimeSpan.FromMinutes(10))
            {
                _inputLockHintAt = DateTime.Now;
                _tray.ShowBalloonTip(5000, "MelnotorHWP · 한글에 쓰는 중",
                    "쓰는 동안 한글 입력을 잠시 막습니다(최대 60초). 풀리지 않으면 트레이 메뉴의 「한글 입력 잠금 풀기」를 누르세요.",
                    ToolTipIcon.Info);
            }
        }
        // Skips the text when the details window was never opened or has been closed.
        if (_statusText is { IsDisposed: false })
            _statusText.Text =
                $"한컴한글: {hancom}\r\nMCP 연결: {status.Connections}개\r\n{work} · 대기 {status.Pending}개\r\n"
                + $"상태 확인: {status.LastChecked?.ToString("HH:mm:ss") ?? "대기 중"}\r\n"
                + (status.OperationStarted is null ? "" : "장시간 작업은 한컴한글의 접근 확인 대화상자를 확인하세요.\r\n")
                + "\r\n열린 문서 (최근 확인)\r\n"
                + string.Join("\r\n", status.Documents.Select(d => $"[{d.DocumentId}] {d.FullName} {d.FileName}"))
                + "\r\n\r\nMCP 세션\r\n"
                + string.Join("\r\n", status.Sessions)
                + "\r\n\r\n편집권\r\n"
                + string.Join("\r\n", status.Editors)
                + "\r\n\r\n최근 오류: "
                + (status.LastError ?? "없음");
    }

    private void ShowDetails()
    {
        // Reuses the open window instead of creating a second one.
        if (_details is { IsDisposed: false })
        {
            _details.Show(); _details.Activate(); return;
        }
        _statusText = new TextBox
        {
            Multiline = true, ReadOnly = true, Dock = DockStyle.Fill,
            ScrollBars = ScrollBars.Both, WordWrap = false,
            Font = new Font("맑은 고딕", 10)
        };
        _details = new Form
        {
            Text = "MelnotorHWP MCP 상태", Width = 660, Height = 500, Icon = _icon,
            StartPosition = FormStartPosition.CenterScreen
        };
        _details.Controls.Add(_statusText);
        // Fills the text box before the form is shown, so it never appears empty.
        RefreshStatus();
        _details.Show();
        // The refresh requested here shows up on a later tick, not in the text just written.
        _host.RequestRefresh();
    }

    public void ShowStatusOnStart()
    {
        // 목표 상태: 사용자가 꺼내서 보는 프로그램. 트레이에만 묻히면 실행됐는지 알 수 없었다.
        ShowDetails();
    }

    /// <summary>
    /// DestroyIcon frees the native icon handle that Bitmap.GetHicon allocates in WithBadge.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool DestroyIcon(IntPtr handle);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hwnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hwnd, int command);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hwnd);

    /// <summary>
    /// Draws a filled circle over the bottom-right quarter: on a 32×32 bitmap, a 16×16 circle at
    /// (16,16). The clone gives the returned icon its own copy, because the native handle is
    /// destroyed in finally.
    /// </summary>
    private static Icon WithBadge(Icon source, Color color)
    {
        using var bitmap = source.ToBitmap();
        using (var graphics = Graphics.FromImage(bitmap))
        using (var brush = new SolidBrush(color))
            graphics.FillEllipse(brush, bitmap.Width / 2, bitmap.Height / 2, bitmap.Width / 2, bitmap.Height / 2);
        var handle = bitmap.GetHicon();
        try
        {
            using var badged = Icon.FromHandle(handle);
            return (Icon)badged.Clone();
        }
        finally
        {
            DestroyIcon(handle);
        }
    }

    /// <summary>패널이 이미 떠 있으면 그 창을 앞으로, 아니면 새로 띄운다(한 번에 하나). 패널은 별도 프로세스라
    /// exe 경로로 찾는다 - 이름만 찾으면 다른 설치의 같은 이름 프로그램까지 건드린다.</summary>
    private static void OpenPanel()
    {
        var exe = Path.Combine(AppContext.BaseDirectory, "MelnotorHWP-App.exe");
        // Accessing MainModule can throw for processes this host cannot inspect; such processes
        // count as no match.
        var same = Process.GetProcessesByName("MelnotorHWP-App").Where(p =>
        {
            try { return string.Equals(p.MainModule?.FileName, exe, StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }).ToList();
        if (same.Count > 0)
        {
            // If no matching process has a main window yet, the method returns without starting
            // another instance.
            var hwnd = same.Select(p => p.MainWindowHandle).FirstOrDefault(h => h != IntPtr.Zero);
            if (hwnd != IntPtr.Zero)
            {
                // 접힌 창은 먼저 본래 크기로 편 뒤 앞으로 올린다.
                ShowWindow(hwnd, IsIconic(hwnd) ? 9 /* SW_RESTORE */ : 5 /* SW_SHOW */);
                SetForegroundWindow(hwnd);
            }
            return;
        }
        if (!System.IO.File.Exists(exe))
        {
            System.Windows.Forms.MessageBox.Show(
                "MelnotorHWP 패널 실행 파일이 없습니다: " + exe +
                "\r\ntools\\install-mcp-local.ps1로 다시 설치하세요.",
                "MelnotorHWP 패널", System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Warning);
            return;
        }
        // Starts the panel with "--panel" and the host's own folder as working directory, without
        // the shell.
        var psi = new ProcessStartInfo(exe, "--panel") { UseShellExecute = false,
            WorkingDirectory = AppContext.BaseDirectory };
        Process.Start(psi);
    }

    /// <summary>입력 잠금 수동 해제.</summary>
    private void ReleaseInputLock()
    {
        // ReleaseAll returns how many locks were released; zero selects the "nothing locked"
        // message.
        var n = HancomInputLock.ReleaseAll();
        _tray.ShowBalloonTip(3000, "MelnotorHWP · 한글 입력 잠금",
            n > 0 ? $"한글 입력 잠금 {n}개를 풀었습니다." : "잠긴 한글이 없습니다.",
            ToolTipIcon.Info);
        RefreshStatus();
    }

    /// <summary>
    /// Reads the informational version, for example "1.4.2+abc", and falls back to a fixed text
    /// when the attribute is missing.
    /// </summary>
    private static string RunningVersion =>
        typeof(TrayHostContext).Assembly.GetCustomAttributes(
                typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
            .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
            .FirstOrDefault()?.InformationalVersion ?? "알 수 없음";

    /// <summary>
    /// Drops any prerelease or build suffix: "1.4.2-beta+7" becomes 1.4.2. Unparsable text becomes
    /// 0.0. Versions with fewer parts compare lower, so 1.4 is less than 1.4.0.
    /// </summary>
    internal static Version ParseVersion(string v) =>
        Version.TryParse(v.Split('-', '+')[0], out var parsed) ? parsed : new Version(0, 0);

    /// <summary>
    /// Classifies the install by path prefix under LocalApplicationData, compared without case; any
    /// other location counts as a package.
    /// </summary>
    private static string InstallKind(string directory)
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (directory.StartsWith(Path.Combine(profile, "CellBox", "Plugins"), StringComparison.OrdinalIgnoreCase))
            return "셀박스 플러그인";
        // 설치 스크립트가 만드는 경로: %LocalAppData%\ZalreRel\MelnotorHWP\Runtime
        if (directory.StartsWith(Path.Combine(profile, "ZalreRel", "MelnotorHWP", "Runtime"), StringComparison.OrdinalIgnoreCase))
            return "소스에서 설치";
        return "패키지";
    }

    /// <summary>
    /// Called from the first-check timer and from each menu opening; the throttle below turns most
    /// calls into no-ops.
    /// </summary>
    private async void CheckForUpdateInBackground()
    {
        // 여러 번 물어도 6시간에 한 번만 받아 온다.
        if (DateTime.Now - _updateCheckedAt < TimeSpan.FromHours(6)) return;
        // The timestamp is set before the await, so opening the menu during a fetch does not start
        // a second one.
        _updateCheckedAt = DateTime.Now;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            var json = await http.GetStringAsync(ReleaseManifest);
            // A missing "version" property throws and lands in the catch, like a network or parse
            // error.
            var root = JsonDocument.Parse(json).RootElement;
            var published = root.GetProperty("version").GetString() ?? "";
            // If RunningVersion is unknown it parses to 0.0, so any parsable published version
            // counts as newer.
            var available = ParseVersion(published) > ParseVersion(RunningVersion);
            _publishedVersion = available ? published : null;
            _update.Enabled = available;
            _update.Text = available
                ? $"지금 업데이트 ({RunningVersion.Split('+')[0]} → {published})"
                : "업데이트 (최신 판)";
        }
        catch (Exception ex)
        {
            // 네트워크가 없을 수 있다. 조용히 기록만 남긴다(플러그인 실행은 계속).
            _updateCheckedAt = DateTime.Now - TimeSpan.FromHours(5);
            // The back-dating above allows a retry after one hour: a failure at 12:00 stores
            // 07:00, so the next fetch can run at 13:00.
            ComLog.Info($"업데이트 확인 실패: {ex.Message}");
        }
    }

    /// <summary>
    /// If CellBoxExe exists, the update is handed to it; otherwise the user is offered the download
    /// page.
    /// </summary>
    private void StartUpdate()
    {
        // 셀박스가 설치돼 있으면 업데이트는 셀박스에 맡긴다.
        if (System.IO.File.Exists(CellBoxExe))
        {
            // 진행 중인 한글 작업은 끊는다 → 확인받는다.
            var st = _host.Status;
            // Asks for confirmation only while an operation runs or requests are pending; any
            // answer other than Yes cancels.
            if ((st.OperationStarted is not null || st.Pending > 0) &&
                System.Windows.Forms.MessageBox.Show(
                    "한글 작업이 진행 중입니다. 지금 업데이트하면 MelnotorHWP가 닫혀 작업이 끊깁니다. 업데이트할까요?",
                    "MelnotorHWP 업데이트", System.Windows.Forms.MessageBoxButtons.YesNo,
                    System.Windows.Forms.MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.Yes)
                return;
            // 업데이트는 보이는 업데이트 창으로 시작한다(사용자 경로).
            var launched = false;
            // launched stays false if the URI cannot be opened, which leads to the message-box
            // path below.
            try { Process.Start(new ProcessStartInfo("cellbox://plugins/update?id=bckhwp&focus=bckhwp") { UseShellExecute = true }); launched = true; }
            catch (Exception ex) { ComLog.Info("셀박스 업데이트 링크를 열지 못함: " + ex.Message); }
            // 셀박스가 새 판이면 업데이트를 맡기고, 예전 판이면 플러그인 화면으로 안내한다.
            if (launched && CellBoxVersionAtLeast(new Version(2, 1, 96)))
            {
                _update.Enabled = false;
                _update.Text = "업데이트 중 (" + _publishedVersion + ")…";
                _tray.ShowBalloonTip(5000, "MelnotorHWP 업데이트를 시작합니다",
                    "셀박스가 MelnotorHWP를 닫고 " + _publishedVersion
                    + "을(를) 설치한 뒤 다시 실행합니다. 진행은 셀박스 알림에 보입니다.",
                    ToolTipIcon.Info);
                return;
            }
            // Between 2.1.65 and 2.1.96 the URI was opened, but the user must press update in the
            // plugin screen.
            if (launched && CellBoxVersionAtLeast(new Version(2, 1, 65)))
            {
                _tray.ShowBalloonTip(5000, "MelnotorHWP 업데이트",
                    "셀박스 플러그인 화면에서 MelnotorHWP의 「업데이트」를 눌러 주세요."
                    + " 셀박스를 2.1.96 이상으로 올리면 한 번에 업데이트됩니다.",
                    ToolTipIcon.Info);
                return;
            }
            // Reached for older versions, when the version cannot be read, or when the URI failed
            // to open.
            System.Windows.Forms.MessageBox.Show(
                "MelnotorHWP 새 판 " + _publishedVersion + "은(는) 셀박스에서 업데이트합니다.\r\n\r\n"
                + "셀박스의 플러그인 화면에서 MelnotorHWP의 「업데이트」를 눌러 주세요."
                + " 화면이 열리지 않으면 셀박스 트레이 아이콘 → 「플러그인…」입니다.\r\n"
                + "셀박스가 MelnotorHWP를 닫고 새 판으로 다시 실행합니다.",
                "MelnotorHWP 업데이트", System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Information);
            return;
        }
        var result = System.Windows.Forms.MessageBox.Show(
            $"MelnotorHWP 새 판 {_publishedVersion}이(가) 있습니다.\r\n\r\n배포 페이지({DownloadPage})를 열까요?"
            + " 셀박스를 설치하면 이후 업데이트는 셀박스에서 한 번에 할 수 있습니다.",
            "MelnotorHWP 업데이트", System.Windows.Forms.MessageBoxButtons.YesNo,
            System.Windows.Forms.MessageBoxIcon.Information);
        if (result == System.Windows.Forms.DialogResult.Yes)
            Process.Start(new ProcessStartInfo(DownloadPage) { UseShellExecute = true });
    }

    /// <summary>설치된 셀박스 실행 파일의 판이 minimum 이상인지.</summary>
    private static bool CellBoxVersionAtLeast(Version minimum)
    {
        try
        {
            // Compares only major.minor.build from the file version; a missing or unreadable file
            // returns false.
            var info = FileVersionInfo.GetVersionInfo(CellBoxExe);
            return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart) >= minimum;
        }
        catch { return false; }
    }

    private static void OpenLogs()
    {
        var logs = McpLogs.Directory;
        // Creating the folder first means the shell always has an existing path to open.
        Directory.CreateDirectory(logs);
        Process.Start(new ProcessStartInfo(logs) { UseShellExecute = true });
    }

    private void ExitHost()
    {
        var current = _host.Status;
        // Confirmation is needed only while connections, a running operation or pending requests
        // exist; when idle, exit is immediate.
        if (current.Connections > 0 || current.OperationStarted is not null ||
            current.Pending > 0)
        {
            if (System.Windows.Forms.MessageBox.Show(
                    "MCP 연결 또는 작업이 남아 있습니다. 호스트를 종료할까요? 한컴한글은 종료하지 않습니다.",
                    "MelnotorHWP 호스트 종료", System.Windows.Forms.MessageBoxButtons.YesNo,
                    System.Windows.Forms.MessageBoxIcon.Question) !=
                System.Windows.Forms.DialogResult.Yes)
            {
                return;
            }
        }
        ExitThread();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The timer is stopped first so no tick touches members that are being disposed; the
            // tray is hidden before disposal, and the icons go last, after the tray that shows
            // them.
            _timer.Stop(); _timer.Dispose();
            _host.Dispose();
            _details?.Dispose();
            _tray.Visible = false; _tray.Dispose(); _menu.Dispose();
            _icon.Dispose();
            _busyIcon.Dispose();
            _errorIcon.Dispose();
        }
        base.Dispose(disposing);
    }
}
