/*
 * Shows a small always-on-top status card next to a target process's main window. A 250 ms timer
 * polls shared static state on OpenFlow and HancomInputLock, and Tick picks the first of these
 * that applies: an open flow, the oldest input lock (a running fit gets its own form), the oldest
 * pause, a dialog notice, or a recent note. If none applies, it hides the card once HideAfter has
 * passed. Each Show method reconfigures the same widgets, records a State string and calls Place
 * or PlaceCentered. Those use Win32 calls to position the window beside the target window, adding
 * a drag offset that is saved to a JSON file. Button handlers call into the same shared state and
 * then run Tick, so the card reflects the change at once.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using ValsaNix.Services;

namespace ValsaNix.Views;

public sealed class LockIndicatorWindow : Window {
    /// <summary>
    /// The window is CardWidth plus a ShadowMargin on each side: 318 + 2 × 8 = 334, the same width
    /// FitHeight measures against.
    /// </summary>
    public const double CardWidth = 318;
    public const double CardHeight = 104;
    public const double ShadowMargin = 8;
    /// <summary>
    /// Added to the usual height only while the document line is visible.
    /// </summary>
    public const double DocLineHeight = 20;
    /// <summary>
    /// Gap between the card and the bottom-right corner of the target window, before the user's
    /// drag offset is applied.
    /// </summary>
    public const int InsetRight = 28;
    public const int InsetBottom = 44;
    /// <summary>
    /// These two labels also act as markers: ShowLocked and ShowPaused compare button text with
    /// them to detect that another form relabelled the buttons. MakeButton gives the button with
    /// PauseLabel a reddish border.
    /// </summary>
    public const string PauseLabel = "|| 멈춤";
    public const string ResumeLabel = "▶ 이어서";

    /// <summary>
    /// Win32 values for the extended-style index, the no-activate and tool-window styles, the
    /// SetWindowPos no-size and no-activate flags, and nearest-monitor lookup.
    /// </summary>
    const int GwlExStyle = -20;
    const int WsExNoActivate = 0x08000000;
    const int WsExToolWindow = 0x80;
    const uint SwpNoSize = 0x1;
    const uint SwpNoActivate = 0x10;
    const uint MonitorNearest = 2;

    readonly Ellipse _dot;
    readonly TextBlock _title;
    readonly TextBlock _time;
    readonly TextBlock _doc;
    readonly TextBlock _work;
    readonly Button _release;
    readonly Button _stop;
    readonly Button _outline;
    readonly Button _details;
    /// <summary>
    /// Toggled by the details button; only an error in an open flow uses it, and ShowOpen clears it
    /// whenever the flow is not failed.
    /// </summary>
    bool _showDetail;
    readonly ProgressBar _bar;
    readonly StackPanel _buttons;
    readonly TextBlock _hint;
    readonly Border _card;
    readonly DispatcherTimer _timer;
    /// <summary>
    /// Zero until OnHandleReady runs; Place, PlaceCentered and Drag do nothing while it is zero.
    /// </summary>
    nint _hwnd;
    /// <summary>
    /// Process the card follows. Tick sets it when the oldest lock moves to another process; the
    /// open, pause and dialog forms also set it. Act needs it to be positive.
    /// </summary>
    int _pid;
    /// <summary>
    /// Last seen count of blocked inputs for _pid; a higher count triggers a shake and a border
    /// flash.
    /// </summary>
    int _blockedSeen;
    /// <summary>
    /// Last tick at which there was something to show; Tick hides the card once this is older than
    /// HideAfter.
    /// </summary>
    DateTime _lastLockedUtc;
    DateTime _noteShownUtc;
    /// <summary>
    /// While now is before this time, Tick draws the border amber and 2 px thick.
    /// </summary>
    DateTime _flashUntilUtc;
    /// <summary>
    /// A hint set through Hint replaces the default hint line until this time, 4 seconds after it
    /// was set.
    /// </summary>
    DateTime _hintUntilUtc;
    string? _hintText;
    (int X, int Y)? _lastPos;
    (int X, int Y) _offset;
    /// <summary>
    /// True during DragMove, so that Place and PlaceCentered do not move the window out from under
    /// the user.
    /// </summary>
    bool _dragging;
    /// <summary>
    /// Cached result of StableMain, valid only for _anchorPid.
    /// </summary>
    nint _anchorWindow;
    int _anchorPid;

    /// <summary>
    /// Shared frozen brushes; Rgb freezes each one, so the static instances cannot be changed.
    /// </summary>
    static readonly Brush Ink = Rgb(31, 41, 55);
    static readonly Brush Sub = Rgb(75, 85, 99);
    static readonly Brush Back = Rgb(255, 255, 255);
    static readonly Brush Edge = Rgb(208, 215, 226);
    static readonly Brush Alert = Rgb(245, 158, 11);
    static readonly Brush Red = Rgb(229, 72, 77);
    static readonly Brush Grey = Rgb(156, 163, 175);
    static readonly Brush ButtonBack = Rgb(248, 250, 252);
    static readonly Brush ButtonEdge = Rgb(203, 213, 225);
    static readonly Brush StopBack = Rgb(254, 242, 242);
    static readonly Brush StopInk = Rgb(185, 28, 28);
    /// <summary>
    /// HWND_TOPMOST, passed to SetWindowPos so each move also keeps the card above other windows.
    /// </summary>
    static readonly nint HwndTopmost = new(-1);

    /// <summary>
    /// A lock that is not a session lock stays hidden until it is this old, so short locks never
    /// flash the card.
    /// </summary>
    public static TimeSpan ShowAfter { get; set; } = TimeSpan.FromMilliseconds(700);
    public static TimeSpan HideAfter { get; set; } = TimeSpan.FromSeconds(3);
    /// <summary>
    /// How far back LastEvent looks for a closing note to show.
    /// </summary>
    public static TimeSpan NoteFor { get; set; } = TimeSpan.FromSeconds(4);

    /// <summary>
    /// Read by tests: Shakes counts flashes, State names the current form, and Placed and
    /// HancomRect hold the last computed card rect and target-window rect in screen pixels.
    /// </summary>
    internal int Shakes { get; private set; }
    internal string State { get; private set; }
    internal System.Drawing.Rectangle Placed { get; private set; }
    internal System.Drawing.Rectangle HancomRect { get; private set; }

    /// <summary>
    /// Raw user32 imports for finding the target window, reading window and monitor rects, and
    /// setting styles and position.
    /// </summary>
    [DllImport("user32.dll")]
    static extern bool GetWindowPlacement(nint window, ref WindowPlacement placement);
    [DllImport("user32.dll")]
    static extern bool EnumWindows(EnumWindowsProc callback, nint parameter);
    [DllImport("user32.dll")]
    static extern uint GetWindowThreadProcessId(nint window, out uint processId);
    [DllImport("user32.dll")]
    static extern bool IsWindowVisible(nint window);
    [DllImport("user32.dll")]
    static extern bool IsIconic(nint window);
    [DllImport("user32.dll")]
    static extern bool GetWindowRect(nint window, out Rect rect);
    [DllImport("user32.dll")]
    static extern int GetWindowLong(nint window, int index);
    [DllImport("user32.dll")]
    static extern int SetWindowLong(nint window, int index, int value);
    [DllImport("user32.dll")]
    static extern bool SetWindowPos(nint window, nint after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")]
    static extern nint MonitorFromWindow(nint window, uint flags);
    [DllImport("user32.dll")]
    static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);

    /// <summary>
    /// A borderless, transparent, topmost tool window that holds one card: the dot, title and time,
    /// the document line, the work line, the progress bar, the hint and the buttons. It stays
    /// hidden until the timer finds something to show.
    /// </summary>
    public LockIndicatorWindow() {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowInTaskbar = false;
        // Showing the window must not take focus from the target window.
        ShowActivated = false;
        Width = CardWidth + 2 * ShadowMargin;
        // State drives much of the logic: Tick hides on "open…" prefixes, Act checks "paused", and
        // logging fires only when the value changes.
        State = "hidden";
        _dot = new Ellipse { Width = 10, Height = 10, Fill = Red, Margin = new(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        _title = new TextBlock { Foreground = Ink, FontSize = 13, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        _time = new TextBlock { Foreground = Sub, FontSize = 12, Margin = new(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        // Collapsed until ShowDocument finds a document path, which also changes UsualCardHeight.
        _doc = new TextBlock { Foreground = Sub, FontSize = 11.5, Height = DocLineHeight, Margin = new(0, 2, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis, Visibility = Visibility.Collapsed };
        _work = new TextBlock { Foreground = Ink, FontSize = 12, Margin = new(0, 4, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
        // The range is 0 to 1, so the value is simply the fraction page / pages.
        _bar = new ProgressBar { Height = 4, Minimum = 0, Maximum = 1, Margin = new(0, 6, 0, 0), Visibility = Visibility.Collapsed };
        _hint = new TextBlock { Foreground = Sub, FontSize = 11, Margin = new(0, 4, 0, 6), TextTrimming = TextTrimming.CharacterEllipsis };
        _release = MakeButton(ResumeLabel, ButtonBack, Ink, "입력 막기를 풀고 이어 갑니다");
        _stop = MakeButton(PauseLabel, StopBack, StopInk, "작업을 멈추고 한글을 직접 고칩니다");
        _outline = MakeButton("쪽윤곽", ButtonBack, Ink, "쪽윤곽 창을 엽니다");
        _details = MakeButton("자세히", ButtonBack, Ink, "오류 내용을 펼칩니다");
        _release.Click += OnRelease;
        _stop.Click += OnStop;
        _outline.Click += OnOutline;
        _details.Click += OnDetails;
        _buttons = new StackPanel { Orientation = Orientation.Horizontal, Children = { _release, _stop, _outline, _details } };
        // The title is added last so the DockPanel lets it fill the space between the dot and the
        // time.
        var head = new DockPanel();
        DockPanel.SetDock(_dot, Dock.Left);
        DockPanel.SetDock(_time, Dock.Right);
        head.Children.Add(_dot);
        head.Children.Add(_time);
        head.Children.Add(_title);
        _card = new Border {
            Margin = new(ShadowMargin),
            Padding = new(12, 10, 12, 10),
            Background = Back,
            BorderBrush = Edge,
            BorderThickness = new(1),
            CornerRadius = new(8),
            Effect = new DropShadowEffect { BlurRadius = ShadowMargin, ShadowDepth = 1, Opacity = 0.25 },
            Child = new StackPanel { Children = { head, _doc, _work, _bar, _hint, _buttons } },
        };
        // Pressing anywhere on the card starts a drag that moves the window.
        _card.MouseLeftButtonDown += OnCardMouseDown;
        Content = _card;
        // With the document line collapsed this is 104 + 0 + 16 = 120.
        Height = UsualCardHeight;
        _offset = LoadOffset();
        // The handle is made now, so Place can read the card's rect before the first Show.
        SourceInitialized += OnHandleReady;
        // The subscription above must come first, because EnsureHandle raises SourceInitialized
        // while it creates the handle.
        new WindowInteropHelper(this).EnsureHandle();
        // Every 250 ms OnTimer runs Tick and then FitHeight on the UI thread; 250 ms against the
        // 500 ms split in the blink code gives the dot a visible one-second blink.
        _timer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromMilliseconds(250) };
        _timer.Tick += OnTimer;
        _timer.Start();
    }

    static SolidColorBrush Rgb(byte r, byte g, byte b) {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Card height plus 16 for the shadow margins: 120 without the document line, 140 with it.
    /// FitHeight never goes below this, and BaseHeight uses it to keep the card's anchor fixed.
    /// </summary>
    double UsualCardHeight => CardHeight + (_doc.Visibility == Visibility.Visible ? DocLineHeight : 0) + 16;

    /// <summary>
    /// Focusable is false so clicking a button does not take keyboard focus.
    /// </summary>
    static Button MakeButton(string text, Brush back, Brush ink, string tip) {
        return new Button {
            Content = new TextBlock { Text = text, Foreground = ink, FontSize = 11.5 },
            Background = back,
            BorderBrush = text == PauseLabel ? Rgb(252, 165, 165) : ButtonEdge,
            BorderThickness = new(1),
            Padding = new(9, 3, 9, 3),
            Margin = new(0, 0, 6, 0),
            ToolTip = tip,
            Focusable = false,
            Cursor = Cursors.Hand,
        };
    }

    /// <summary>
    /// In an open flow this button means retry: the flow is cleared, then its retry delegate runs.
    /// Otherwise, resume on a paused process calls UserResume; every other case calls UserRelease
    /// with the stop flag. Tick then redraws the card at once instead of waiting for the timer.
    /// </summary>
    void Act(bool stop) {
        if (State.StartsWith("open")) {
            var retry = OpenFlow.Current?.Retry;
            if (retry != null) {
                OpenFlow.Clear();
                retry();
            }
            return;
        }
        var pid = _pid;
        if (pid <= 0) return;
        if (!stop && State == "paused") {
            HancomInputLock.UserResume(pid);
            Tick();
            return;
        }
        HancomInputLock.UserRelease(pid, stop);
        Tick();
    }

    /// <summary>
    /// Order matters: an open flow is stopped (a fit inside it) or cancelled; then a running fit
    /// outside a flow is stopped; only then does the click fall through to Act(true), which
    /// releases the lock with stop set.
    /// </summary>
    void StopClicked() {
        if (State.StartsWith("open")) {
            if (State == "open:fit" && HancomInputLock.CurrentWork?.Fit is { } openFit) openFit.Stop();
            else OpenFlow.Cancel();
            Tick();
            return;
        }
        if (HancomInputLock.CurrentWork?.Fit is { } fit) {
            fit.Stop();
            Tick();
            return;
        }
        Act(true);
    }

    internal void PressStopButtonForTests() {
        StopClicked();
    }

    /// <summary>
    /// One-line snapshot of the visible texts for tests: the bar shows as "-" when hidden, hidden
    /// buttons are left out, and a suffix marks a hidden window.
    /// </summary>
    internal string TextsForTests =>
        $"{_title.Text} | {_time.Text} | {_work.Text} | {_hint.Text} | 막대 {(_bar.Visibility == Visibility.Visible ? _bar.Value.ToString("0.00") : "-")} | 버튼 {StopLabel(_stop)}{(_release.Visibility == Visibility.Visible ? " " + StopLabel(_release) : "")}{(_details.Visibility == Visibility.Visible ? " " + StopLabel(_details) : "")} | 높이 {Height:0}{(IsVisible ? "" : " (숨김)")}";

    /// <summary>
    /// Same as OnDetails, but it also calls FitHeight because tests do not wait for a timer tick.
    /// </summary>
    internal void PressDetailsForTests() {
        _showDetail = !_showDetail;
        Tick();
        FitHeight();
    }

    internal void PressForTests(bool stop) {
        Act(stop);
    }

    void OpenOutline() {
        // Sends a "peek" command with a 2000 ms timeout on a pool thread and waits for its result.
        // A reply with ok true ends quietly; an error reply or no reply becomes a hint.
        var reply = Task.Run(() => AppControl.Send(new JsonObject { ["command"] = "peek", ["args"] = new JsonArray() }, 2000)).Result;
        if (reply != null && reply["ok"]?.GetValue<bool>() == true) return;
        var message = reply != null
            ? (string?)reply["error"] ?? "쪽윤곽을 열지 못했습니다."
            : "JalveRa 앱이 꺼져 있어 쪽윤곽을 열 수 없습니다.";
        Hint(message);
    }

    /// <summary>
    /// The text replaces the form's default hint for 4 seconds; each Show method checks
    /// _hintUntilUtc.
    /// </summary>
    void Hint(string text) {
        _hintText = text;
        _hintUntilUtc = DateTime.UtcNow.AddSeconds(4);
    }

    /// <summary>
    /// Priority order: open flow, lock, pause, dialog notice, note, then idle hiding. Each branch
    /// that shows something returns, so only one form is drawn per tick.
    /// </summary>
    void Tick() {
        var now = DateTime.UtcNow;
        _card.BorderBrush = now < _flashUntilUtc ? Alert : Edge;
        _card.BorderThickness = new(now < _flashUntilUtc ? 2 : 1);
        // Refreshing _lastLockedUtc here starts the HideAfter countdown only once the flow ends.
        if (OpenFlow.Current is { } flow) {
            ShowOpen(flow, now);
            _lastLockedUtc = now;
            return;
        }
        // Leaving an open form hides the card at once, without waiting for HideAfter. Clearing
        // _lastPos makes the next Place call SetWindowPos even if its coordinates match the
        // centred spot.
        if (State.StartsWith("open")) {
            ComLog.Info("상태 창 닫힘: " + State);
            Hide();
            State = "hidden";
            _lastPos = null;
        }
        // With several locks, the one that started first is shown.
        var locked = HancomInputLock.Current.OrderBy(l => l.StartedUtc).FirstOrDefault();
        if (locked != null) {
            // On a switch to another process, the blocked count is resynchronised so inputs
            // blocked earlier do not cause a shake.
            if (locked.ProcessId != _pid) {
                _pid = locked.ProcessId;
                _blockedSeen = HancomInputLock.BlockedInputs(_pid);
            }
            _lastLockedUtc = now;
            // The timestamp is still refreshed, but a hidden card waits: for example, a lock 300
            // ms old returns here, while the same lock at 800 ms is shown.
            if (!IsVisible && locked.Reason != "session" && now - locked.StartedUtc < ShowAfter) return;
            ShowLocked(locked, now);
            return;
        }
        var pause = HancomInputLock.PausedApps.OrderBy(p => p.SinceUtc).FirstOrDefault();
        if (pause != null) {
            ShowPaused(pause, now);
            _lastLockedUtc = now;
            return;
        }
        if (HancomInputLock.Notice is { } notice) {
            ShowDialogNotice(notice, now);
            _lastLockedUtc = now;
            return;
        }
        // A note can keep an open card up, but it pops a hidden card up only when its Kind is not
        // the default. Note ticks do not refresh _lastLockedUtc: if a lock ended at t = 0 and its
        // note lasts 4 s, the card hides at the first tick after 4 s, because 4 s > HideAfter.
        if (_pid > 0 && HancomInputLock.LastEvent(_pid, NoteFor) is { } note && (IsVisible || note.Kind != default)) {
            ShowNote(note);
            return;
        }
        if (IsVisible && now - _lastLockedUtc > HideAfter) {
            ComLog.Info("상태 창 닫힘: " + State);
            Hide();
            State = "hidden";
        }
    }

    /// <summary>
    /// Returns the label text of any button made by MakeButton, or an empty string.
    /// </summary>
    static string StopLabel(Button button) {
        return (button.Content as TextBlock)?.Text ?? "";
    }

    /// <summary>
    /// Writes only on change, so the 250 ms ticks do not trigger needless re-layout.
    /// </summary>
    static void SetLabel(Button button, string text) {
        if (button.Content is TextBlock block && block.Text != text) block.Text = text;
    }

    /// <summary>
    /// Maps a stage key to a label. Empty and "measure" share one label, and unknown keys get a
    /// generic one.
    /// </summary>
    internal static string FitStage(string stage, int round = 0) {
        var text = stage switch {
            "measure" or "" => "조판 읽는 중",
            "tableLayout" => "표 배치 맞추는 중",
            "pageTop" => "쪽 머리 맞추는 중",
            "rows" => "표 행 높이 맞추는 중",
            "lines" => "줄 맞추는 중",
            "breaks" => "줄 끝 맞추는 중",
            "tableGaps" => "표 간격 맞추는 중",
            "rule" => "쪽 넘김 맞추는 중",
            "judge" => "확인 중",
            _ => "맞추는 중"
        };
        // For example, ("lines", 3) gets the round suffix; ("lines", 1) and ("measure", 5) get
        // none.
        var showRound = round >= 2 && stage is not ("" or "measure");
        return text + (showRound ? $" {round}회차" : "");
    }

    void ShowFit(HancomInputLock.LockedApp app, HancomInputLock.Work work, HancomInputLock.FitWork fit, DateTime now) {
        var elapsed = now - work.StartedUtc;
        var stopping = fit.Stopping();
        _dot.Fill = stopping ? Alert : Rgb(37, 99, 235);
        // Bright for the first half of each second and dim for the second half, so the dot blinks.
        _dot.Opacity = now.Millisecond < 500 ? 1 : 0.3;
        // Finishing is optional; without it the card never shows the finishing title.
        var finishing = fit.Finishing?.Invoke() ?? false;
        ShowDocument(null);
        _title.Text = finishing ? "멈췄습니다 — 한글이 마무리하는 중" : stopping ? "멈추는 중…" : "셀독스 조판에 맞추는 중";
        // Minutes and zero-padded seconds: 125 s shows as "2:05".
        _time.Text = $"{(int)elapsed.TotalMinutes}:{elapsed.Seconds:00}";
        var (stage, page, pages, round, _) = fit.Progress();
        // The page counter appears only when both page and pages are positive.
        _work.Text = pages > 0 && page > 0 ? $"{FitStage(stage, round)} — 쪽 {page}/{pages}" : FitStage(stage, round);
        _bar.Visibility = Visibility.Visible;
        // The judge stage fills the bar; otherwise page 3 of 12 gives 0.25, and zero pages gives
        // 0.
        _bar.Value = stage == "judge" ? 1 : pages > 0 ? Math.Clamp((double)page / pages, 0, 1) : 0;
        _release.Visibility = Visibility.Collapsed;
        _outline.Visibility = Visibility.Collapsed;
        _stop.Visibility = Visibility.Visible;
        _stop.IsEnabled = !stopping;
        SetLabel(_stop, stopping ? "멈추는 중…" : "멈춤");
        _hint.Text = now < _hintUntilUtc && _hintText != null ? _hintText : "한글에서 편집하지 마세요 — 키를 누르면 멈춥니다";
        // An open dialog overrides the hint and forces the amber border, whatever the flash timer
        // says.
        if (HancomInputLock.Notice is { } notice) {
            _hint.Text = "한글 대화상자 「" + notice.Title + "」에 답해 주세요(맞춤은 계속)";
            _card.BorderBrush = Alert;
            _card.BorderThickness = new(2);
        }
        // One of "fit", "fit:stopping" or "fit:dialog".
        State = stopping ? "fit:stopping" : HancomInputLock.Notice == null ? "fit" : "fit:dialog";
        var blocked = HancomInputLock.BlockedInputs(app.ProcessId);
        // Same shake rule as ShowLocked, but no hint is set, so the fit hint stays.
        if (blocked > _blockedSeen) {
            _blockedSeen = blocked;
            Shakes++;
            _flashUntilUtc = now.AddMilliseconds(900);
        }
        Place(app.ProcessId);
    }

    void FitHeight() {
        // Measures at the window width of 334 with unlimited height. Rounding up and taking the
        // maximum keeps the card at least UsualCardHeight; the 0.5 tolerance avoids resizing on
        // sub-pixel differences every tick.
        _card.Measure(new Size(334, double.PositiveInfinity));
        var height = Math.Max(UsualCardHeight, Math.Ceiling(_card.DesiredSize.Height));
        if (Math.Abs(Height - height) > 0.5) Height = height;
    }

    /// <summary>
    /// Switches between one-line ellipsis text and wrapped text. Wrapping is used by the open form,
    /// whose reason and detail can be long; the title is then capped at 276 wide.
    /// </summary>
    void Wrap(bool wrap) {
        foreach (var block in new[] { _work, _hint }) {
            block.TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap;
            block.TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis;
        }
        _title.TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap;
        _title.MaxWidth = wrap ? 276 : double.PositiveInfinity;
    }

    /// <summary>
    /// Restores the default lock layout after another form has relabelled, hidden or disabled
    /// buttons or shown the bar.
    /// </summary>
    void PlainForm() {
        Wrap(false);
        _details.Visibility = Visibility.Collapsed;
        _bar.Visibility = Visibility.Collapsed;
        _release.Visibility = _outline.Visibility = Visibility.Visible;
        _stop.IsEnabled = true;
        SetLabel(_stop, PauseLabel);
        SetLabel(_release, ResumeLabel);
        _buttons.Visibility = Visibility.Visible;
    }

    void ShowOpen(OpenFlow.State flow, DateTime now) {
        PlainForm();
        var notice = HancomInputLock.Notice;
        var failed = flow.Stage == "error";
        var done = flow.Stage == "done";
        // Amber on error or an open dialog, green when done, blue while working.
        _dot.Fill = failed || notice != null ? Alert : done ? Rgb(22, 163, 74) : Rgb(37, 99, 235);
        // Only a flow still in progress blinks; a failed or finished flow keeps a steady dot.
        _dot.Opacity = failed || done || now.Millisecond < 500 ? 1 : 0.3;
        ShowDocument(null);
        _title.Text = flow.Name.Length > 0 ? flow.Name : "셀독스 문서";
        _time.Text = "";
        var work = flow.Text;
        var hint = "";
        var fit = HancomInputLock.CurrentWork?.Fit;
        if (flow.Stage == "fit" && fit != null) {
            var (stage, page, pages, round, _) = fit.Progress();
            work = pages > 0 && page > 0 ? $"{FitStage(stage, round)} — 쪽 {page}/{pages}" : FitStage(stage, round);
            _bar.Visibility = Visibility.Visible;
            _bar.Value = stage == "judge" ? 1 : pages > 0 ? Math.Clamp((double)page / pages, 0, 1) : 0;
            hint = fit.Stopping() ? "멈추는 중… 지금 단계까지 하고 맞춘 것은 남깁니다" : "한글에서 편집하지 마세요 — 키를 누르면 멈춥니다";
            if (fit.Finishing?.Invoke() ?? false) {
                work = "멈췄습니다 — 한글이 마무리하는 중";
                hint = "곧 한글을 넘겨 드립니다";
            }
        } else if (failed) {
            work = flow.Reason ?? work;
            // Expanded detail is cut to its first 300 characters plus an ellipsis.
            if (_showDetail && flow.Detail is { Length: > 0 } detail)
                work = work + Environment.NewLine + (detail.Length > 300 ? detail[..300] + "…" : detail);
            hint = flow.Retry != null ? "[다시 열기]를 누르거나 셀독스에서 다시 여세요" : "셀독스에서 다시 열어 주세요";
        } else if (flow.Stage is "prepare" or "download") {
            hint = "한글 창은 문서를 연 뒤에 보입니다";
        }
        // A dialog overrides the work and hint text at every stage except done.
        if (notice != null && !done) {
            work = "한글 대화상자에 답해 주세요";
            hint = "「" + notice.Title + "」";
        }
        _work.Text = work;
        _hint.Text = hint;
        _buttons.Visibility = done ? Visibility.Collapsed : Visibility.Visible;
        _outline.Visibility = Visibility.Collapsed;
        // The resume button is reused as the retry button and is visible only when a failed flow
        // offers a retry.
        _release.Visibility = failed && flow.Retry != null ? Visibility.Visible : Visibility.Collapsed;
        SetLabel(_release, "다시 열기");
        _details.Visibility = failed && flow.Detail is { Length: > 0 } ? Visibility.Visible : Visibility.Collapsed;
        SetLabel(_details, _showDetail ? "접기" : "자세히");
        // Resetting the flag makes the next error start collapsed.
        if (!failed) _showDetail = false;
        Wrap(true);
        _stop.Visibility = Visibility.Visible;
        // On error the stop button becomes a close button; StopClicked then cancels the flow.
        SetLabel(_stop, failed ? "닫기" : fit?.Stopping() == true ? "멈추는 중…" : "멈춤");
        State = "open:" + flow.Stage;
        _pid = flow.ProcessId;
        PlaceCentered(flow.ProcessId, notice?.Handle ?? 0L);
    }

    /// <summary>
    /// Centres the card on the target window's frame if that window is visible and not minimised,
    /// otherwise on the work area of this window's monitor. If the card would overlap the given
    /// dialog, it moves 12 px below it when that fits, else 12 px above. Example: a 334 × 140 card
    /// on a frame from (0,0) to (1000,800) lands at x = 333, y = 330.
    /// </summary>
    void PlaceCentered(int pid, long dialog) {
        if (_dragging || _hwnd == IntPtr.Zero || !GetWindowRect(_hwnd, out var me)) return;
        var width = me.Right - me.Left;
        var height = me.Bottom - me.Top;
        nint hancom = pid > 0 ? HancomMainWindow(pid) : IntPtr.Zero;
        var onHancom = hancom != IntPtr.Zero && IsWindowVisible(hancom) && !IsIconic(hancom) && GetWindowRect(hancom, out _);
        var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        GetMonitorInfo(onHancom ? MonitorFromWindow(hancom, MonitorNearest) : MonitorFromWindow(_hwnd, MonitorNearest), ref info);
        var area = onHancom && GetWindowRect(hancom, out var frame) ? frame : info.Work;
        var x = (area.Left + area.Right - width) / 2;
        var y = (area.Top + area.Bottom - height) / 2;
        if (dialog != 0 && GetWindowRect((nint)dialog, out var box) && x < box.Right && x + width > box.Left && y < box.Bottom && y + height > box.Top)
            y = box.Bottom + 12 + height <= info.Work.Bottom ? box.Bottom + 12 : box.Top - 12 - height;
        // The Max keeps the upper bound at or above the lower bound when the card is larger than
        // the work area, since Math.Clamp throws when min exceeds max.
        x = Math.Clamp(x, info.Work.Left, Math.Max(info.Work.Left, info.Work.Right - width));
        y = Math.Clamp(y, info.Work.Top, Math.Max(info.Work.Top, info.Work.Bottom - height));
        // SetWindowPos is called only when the position changes.
        if (_lastPos != (x, y)) {
            SetWindowPos(_hwnd, HwndTopmost, x, y, 0, 0, SwpNoSize | SwpNoActivate);
            _lastPos = (x, y);
        }
        Placed = new System.Drawing.Rectangle(x, y, width, height);
        if (!IsVisible) Show();
    }

    /// <summary>
    /// A null id or an empty path collapses the line; the path is shortened in the middle to 36
    /// characters, with the full path in the tooltip.
    /// </summary>
    void ShowDocument(int? processId) {
        var path = processId is int pid ? HancomInputLock.DocumentOf(pid) : null;
        _doc.Text = path is { Length: > 0 } ? "📄 " + HancomInputLock.MiddleEllipsis(path, 36) : "";
        _doc.ToolTip = path;
        _doc.Visibility = path is { Length: > 0 } ? Visibility.Visible : Visibility.Collapsed;
    }

    void ShowLocked(HancomInputLock.LockedApp app, DateTime now) {
        var current = HancomInputLock.CurrentWork;
        // A running fit replaces the whole lock form.
        if (current?.Fit is { } fit) {
            ShowFit(app, current, fit, now);
            return;
        }
        // Resets the layout only if another form changed the labels, so a steady lock does not
        // redo the layout every tick.
        if (StopLabel(_stop) != PauseLabel || StopLabel(_release) != ResumeLabel) PlainForm();
        // A default StartedUtc counts as just started, so the timer shows 0:00.
        var elapsed = now - (app.StartedUtc == default ? now : app.StartedUtc);
        _dot.Fill = Red;
        _dot.Opacity = now.Millisecond < 500 ? 1 : 0.3;
        _title.Text = "JalveRa 작업 중(입력 막힘)";
        ShowDocument(app.ProcessId);
        _time.Text = $"{(int)elapsed.TotalMinutes}:{elapsed.Seconds:00}";
        var work = HancomInputLock.CurrentWork;
        string? stage = null;
        // A failing Stage call is ignored, and the work line is shown without a stage.
        try {
            stage = work?.Stage();
        } catch {
        }
        if (work == null) {
            _work.Text = app.Reason == "session"
                ? "다음 편집 기다리는 중" + (app.Owner is { Length: > 0 } owner ? " · " + owner : "")
                : app.Reason;
        } else {
            _work.Text = work.Tool + (stage is { Length: > 0 } ? " · " + stage : "") + (work.Client is { Length: > 0 } client ? " · " + client : "");
        }
        _release.Visibility = Visibility.Collapsed;
        _stop.Visibility = Visibility.Visible;
        _hint.Text = now < _hintUntilUtc && _hintText != null ? _hintText : "Ctrl+Alt+F12로도 해제";
        State = "locked";
        var blocked = HancomInputLock.BlockedInputs(app.ProcessId);
        // Each newly blocked input flashes the border for 900 ms and shows a hint for 4 seconds.
        if (blocked > _blockedSeen) {
            _blockedSeen = blocked;
            Shakes++;
            _flashUntilUtc = now.AddMilliseconds(900);
            Hint("작업 중이라 한글 입력이 막혀 있습니다 — [|| 멈춤]을 누르면 직접 고칠 수 있습니다.");
        }
        Place(app.ProcessId);
    }

    void ShowPaused(HancomInputLock.Pause pause, DateTime now) {
        // Resets the layout if another form relabelled the resume button or left the progress bar
        // showing.
        if (StopLabel(_release) != ResumeLabel || _bar.Visibility == Visibility.Visible) PlainForm();
        _pid = pause.ProcessId;
        var elapsed = now - pause.SinceUtc;
        _dot.Fill = Alert;
        _dot.Opacity = 1;
        _title.Text = "멈춤 — 한글에서 직접 고치세요";
        ShowDocument(pause.ProcessId);
        _time.Text = $"{(int)elapsed.TotalMinutes}:{elapsed.Seconds:00}";
        _work.Text = "다 고치면 [▶ 이어서] · " + pause.Owner;
        _release.Visibility = Visibility.Visible;
        _stop.Visibility = Visibility.Collapsed;
        _outline.Visibility = Visibility.Visible;
        // On entering the paused form, any hint still pending from the lock form is dropped.
        if (State != "paused") _hintUntilUtc = default;
        _hint.Text = now < _hintUntilUtc && _hintText != null ? _hintText : "바뀐 곳을 에이전트에게 알리고 이어 갈지 묻습니다";
        if (State != "paused") ComLog.Info($"상태 창: 멈춤(직접 고치는 중) pid {pause.ProcessId}");
        State = "paused";
        Place(pause.ProcessId);
    }

    void ShowDialogNotice(HancomInputLock.DialogNotice dialog, DateTime now) {
        PlainForm();
        _dot.Fill = Alert;
        _dot.Opacity = now.Millisecond < 500 ? 1 : 0.3;
        _title.Text = "한글 대화상자에 답해 주세요";
        ShowDocument(dialog.ProcessId);
        _time.Text = "";
        _work.Text = "「" + dialog.Title + "」";
        // Hidden rather than Collapsed, so the buttons keep their space and the card height does
        // not change.
        _stop.Visibility = _outline.Visibility = _release.Visibility = Visibility.Hidden;
        _hint.Text = "답하면 MelnotorHWP가 이어서 엽니다";
        State = "dialog";
        _pid = dialog.ProcessId;
        Place(dialog.ProcessId);
        // If Place could not show the card (no target window found, or that window is too small),
        // it goes 24 px inside the bottom-right corner of the primary work area; a NaN height is
        // treated as 120.
        if (!IsVisible && !_dragging) {
            var work = SystemParameters.WorkArea;
            Left = work.Right - Width - 24;
            Top = work.Bottom - (double.IsNaN(Height) ? 120 : Height) - 24;
            Show();
        }
    }

    void ShowNote(HancomInputLock.LastNote note) {
        _dot.Fill = Grey;
        _dot.Opacity = 1;
        PlainForm();
        ShowDocument(null);
        // Titles for the auto-release, stop and fit-finished kinds; any other kind gets the
        // generic release title.
        _title.Text = note.Kind switch {
            HancomInputLock.LockEvent.Auto => "입력 막기 자동 해제",
            HancomInputLock.LockEvent.Stopped => "작업 멈춤",
            HancomInputLock.LockEvent.Finished => "셀독스 조판 맞춤 끝",
            _ => "입력 막기 해제"
        };
        _time.Text = "";
        _work.Text = note.Text;
        _release.Visibility = _stop.Visibility = Visibility.Hidden;
        var finished = note.Kind == HancomInputLock.LockEvent.Finished;
        _outline.Visibility = finished ? Visibility.Hidden : Visibility.Visible;
        _hint.Text = finished ? "한글에서 이어서 편집하세요" : "";
        // Logs only when the note kind changes, not on every tick.
        if (State != "note:" + note.Kind) ComLog.Info("상태 창 끝 문구: " + _title.Text + " — " + note.Text);
        State = "note:" + note.Kind;
        _noteShownUtc = DateTime.UtcNow;
        Place(_pid);
    }

    /// <summary>
    /// DragMove returns when the button is released; the InvalidOperationException it throws when
    /// the left button is not down is ignored. The new position is saved as an offset from the
    /// anchor, and _lastPos is set to it, so the next Place computes the same spot and does not
    /// move the window.
    /// </summary>
    void Drag() {
        _dragging = true;
        try {
            DragMove();
        } catch (InvalidOperationException) {
        } finally {
            _dragging = false;
        }
        if (_hwnd == IntPtr.Zero || !GetWindowRect(_hwnd, out var me) || Anchor(_pid) is not { } anchor) return;
        _offset = (me.Left - anchor.X, me.Top - anchor.Y);
        _lastPos = (me.Left, me.Top);
        SaveOffset(_offset);
    }

    (int X, int Y)? Anchor(int pid) {
        // Default top-left corner without any offset. For example, a frame right edge at 1920 and
        // a card 334 px wide give x = 1920 − 334 − 28 = 1558; dragging the card to x = 1400 stores
        // an offset of −158.
        var main = StableMain(pid);
        if (main == IntPtr.Zero || !GetWindowRect(main, out var frame) || !GetWindowRect(_hwnd, out var me)) return null;
        return (frame.Right - (me.Right - me.Left) - InsetRight, frame.Bottom - BaseHeight(me) - InsetBottom);
    }

    /// <summary>
    /// Converts UsualCardHeight into pixels using the ratio of pixel height to Height. A 140-pixel
    /// card with Height 140 and usual height 120 gives 120, so a taller card keeps its top and
    /// grows downward. A NaN or zero Height falls back to the full pixel height.
    /// </summary>
    int BaseHeight(Rect me) {
        if (!(Height > 0)) return me.Bottom - me.Top;
        return (int)Math.Round((me.Bottom - me.Top) * Math.Min(UsualCardHeight, Height) / Height);
    }

    nint StableMain(int pid) {
        // Keeps the cached window while the process is unchanged and the window is still visible,
        // so the card does not jump between windows of similar size.
        if (_anchorPid == pid && _anchorWindow != IntPtr.Zero && IsWindowVisible(_anchorWindow)) return _anchorWindow;
        var main = HancomMainWindow(pid);
        if (main != _anchorWindow) ComLog.Info($"상태 창 기준 한글 창: {main:X} (pid {pid})");
        _anchorWindow = main;
        _anchorPid = pid;
        return main;
    }

    /// <summary>
    /// Hides the card while the target window is minimised; when that window is too small for the
    /// card and its insets, the card is not moved.
    /// </summary>
    void Place(int pid) {
        if (_dragging) return;
        var main = StableMain(pid);
        if (main == IntPtr.Zero) return;
        if (IsIconic(main)) {
            if (IsVisible) Hide();
            State = "minimised";
            return;
        }
        if (_hwnd == IntPtr.Zero || !GetWindowRect(main, out var frame) || !GetWindowRect(_hwnd, out var me)) return;
        var width = me.Right - me.Left;
        var height = me.Bottom - me.Top;
        var baseHeight = BaseHeight(me);
        if (frame.Right - frame.Left < width + InsetRight || frame.Bottom - frame.Top < height + InsetBottom) {
            // Shows the card again only if it has already been positioned once.
            if (!IsVisible && _lastPos.HasValue) Show();
            return;
        }
        var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        GetMonitorInfo(MonitorFromWindow(main, MonitorNearest), ref info);
        var work = info.Work;
        // Bottom-right anchor plus the saved drag offset, then clamped to the work area of the
        // target window's monitor.
        var x = frame.Right - width - InsetRight + _offset.X;
        var y = frame.Bottom - baseHeight - InsetBottom + _offset.Y;
        x = Math.Clamp(x, work.Left, Math.Max(work.Left, work.Right - width));
        y = Math.Clamp(y, work.Top, Math.Max(work.Top, work.Bottom - height));
        Placed = new System.Drawing.Rectangle(x, y, width, height);
        HancomRect = new System.Drawing.Rectangle(frame.Left, frame.Top, frame.Right - frame.Left, frame.Bottom - frame.Top);
        if (_lastPos != (x, y)) {
            SetWindowPos(_hwnd, HwndTopmost, x, y, 0, 0, SwpNoSize | SwpNoActivate);
            _lastPos = (x, y);
        }
        if (!IsVisible) Show();
    }

    static string OffsetFile => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalreRel", "JalveRa", "lock-indicator.json");

    /// <summary>
    /// A missing file, unreadable or invalid JSON, or a missing key gives zero for that value, so
    /// the card sits at its default corner.
    /// </summary>
    static (int X, int Y) LoadOffset() {
        try {
            if (!System.IO.File.Exists(OffsetFile)) return (0, 0);
            var node = JsonNode.Parse(System.IO.File.ReadAllText(OffsetFile));
            return (((int?)node?["dx"]).GetValueOrDefault(), ((int?)node?["dy"]).GetValueOrDefault());
        } catch (Exception e) when (e is System.IO.IOException or JsonException or UnauthorizedAccessException or InvalidOperationException or FormatException) {
            return (0, 0);
        }
    }

    /// <summary>
    /// Creates the folder first; I/O or access failures are only logged, and the offset stays in
    /// memory.
    /// </summary>
    static void SaveOffset((int X, int Y) offset) {
        try {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(OffsetFile)!);
            System.IO.File.WriteAllText(OffsetFile, new JsonObject { ["dx"] = offset.X, ["dy"] = offset.Y }.ToJsonString());
        } catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException) {
            ComLog.Warn("작업 중 창 자리를 저장하지 못했습니다: " + e.Message);
        }
    }

    internal void ResetOffsetForTests() {
        _offset = (0, 0);
        _lastPos = null;
    }

    /// <summary>
    /// Enumerates top-level windows and keeps the largest visible window of the process that is not
    /// a tool window. A minimised window is measured by its restored rect, not its minimised one.
    /// Returns zero when there is no match.
    /// </summary>
    static nint HancomMainWindow(int pid) {
        nint best = IntPtr.Zero;
        long bestArea = 0;
        EnumWindows((window, _) => {
            GetWindowThreadProcessId(window, out var owner);
            // Returning true continues the enumeration to the next window.
            if (owner != pid || !IsWindowVisible(window) || !GetWindowRect(window, out var rect)) return true;
            if ((GetWindowLong(window, GwlExStyle) & WsExToolWindow) != 0) return true;
            if (IsIconic(window)) {
                var placement = new WindowPlacement { Length = Marshal.SizeOf<WindowPlacement>() };
                if (GetWindowPlacement(window, ref placement)) rect = placement.Normal;
            }
            var area = (long)(rect.Right - rect.Left) * (rect.Bottom - rect.Top);
            if (area > bestArea) {
                bestArea = area;
                best = window;
            }
            return true;
        }, IntPtr.Zero);
        return best;
    }

    void OnRelease(object sender, RoutedEventArgs e) {
        Act(false);
    }

    void OnStop(object sender, RoutedEventArgs e) {
        StopClicked();
    }

    void OnOutline(object sender, RoutedEventArgs e) {
        OpenOutline();
    }

    void OnDetails(object sender, RoutedEventArgs e) {
        _showDetail = !_showDetail;
        Tick();
    }

    void OnCardMouseDown(object sender, MouseButtonEventArgs e) {
        // Marking the event handled stops it from reaching other handlers before the drag starts.
        e.Handled = true;
        Drag();
    }

    void OnHandleReady(object? sender, EventArgs e) {
        _hwnd = new WindowInteropHelper(this).Handle;
        // Adds no-activate and tool-window styles, so clicks do not take focus and the card stays
        // out of the taskbar and Alt+Tab.
        SetWindowLong(_hwnd, GwlExStyle, GetWindowLong(_hwnd, GwlExStyle) | WsExNoActivate | WsExToolWindow);
    }

    void OnTimer(object? sender, EventArgs e) {
        // Exceptions are logged instead of rethrown, so a single failed update does not stop the
        // timer.
        try {
            Tick();
            FitHeight();
        } catch (Exception ex) {
            ComLog.Warn("작업 중 창 갱신 실패: " + ex.Message);
        }
    }

    delegate bool EnumWindowsProc(nint window, nint parameter);

    /// <summary>
    /// Layout of the Win32 MONITORINFO structure; Size must be set before the call, and Work is the
    /// monitor area without the taskbar.
    /// </summary>
    struct MonitorInfo {
        public int Size;
        public Rect Monitor;
        public Rect Work;
        public uint Flags;
    }

    struct Rect {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Layout of the Win32 WINDOWPLACEMENT structure; Length must be set before the call, and
    /// Normal is the restored rect used for minimised windows.
    /// </summary>
    struct WindowPlacement {
        public int Length;
        public int Flags;
        public int ShowCommand;
        public int MinX;
        public int MinY;
        public int MaxX;
        public int MaxY;
        public Rect Normal;
    }
}
