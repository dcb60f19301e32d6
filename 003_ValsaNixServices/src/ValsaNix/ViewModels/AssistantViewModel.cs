/*
 * Backs the assistant pane. It follows the document selected in MainViewModel, builds a start list
 * of open and recent documents, and sends chat requests through one AssistantAgent. Successful
 * text edits become cards whose undo buttons replay the same tool with the before and after text
 * swapped. Two DispatcherTimers poll in the background: one recomputes the input-blocking shield
 * from HancomInputLock every 700 ms, and one asks once a second whether the document has unsaved
 * changes, throttled to every five seconds unless calls have finished since the last check.
 * Sending needs a CellBoxLlm account and stored consent; otherwise a sign-in card holds the
 * request and answers it afterwards. The Working flag keeps answering and undo from overlapping,
 * and both share one lazily created agent that is dropped after host failures.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Threading;
using ValsaNix.Models;
using ValsaNix.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ValsaNix.ViewModels;

/// <summary>
/// JalveRa 도우미 화면. 선택한 문서를 만질 수 있는 도우미입니다.
/// 본문을 읽어 답하고, 요청이 명확하면 한글에서 직접 편집합니다.
/// </summary>
public sealed partial class AssistantViewModel : ObservableObject
{
    /// <summary>
    /// Holds the stored consent and the agent-card flag; it is loaded once here and written back
    /// with Save right after each change.
    /// </summary>
    private readonly AssistantState _state = AssistantState.Load();

    public AssistantViewModel(MainViewModel main)
    {
        Main = main;
        // Any change to the open-document set rebuilds the start list, so the selected flags and
        // the filtered recent entries stay current.
        main.Documents.CollectionChanged += (_, _) => RefreshStart();
        // ShowStart depends on the message count, so every add or remove must raise its change.
        Messages.CollectionChanged += (_, _) => OnPropertyChanged(nameof(ShowStart));
        _shieldTimer.Tick += (_, _) => UpdateShield();
        _shieldTimer.Start();
        // Ticks can overlap a slow query; RefreshSavedAsync returns early while _readingSaved is
        // set, so overlapping reads do not pile up.
        _savedTimer.Tick += async (_, _) => await RefreshSavedAsync();
        _savedTimer.Start();
        main.PropertyChanged += async (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.SelectedDocument))
            {
                // A new document has a new process, so any held or pending user lock from the
                // previous one is dropped first.
                _pendingLock = false;
                ReleaseUserLock();
                OnPropertyChanged(nameof(HasDocument));
                OnPropertyChanged(nameof(ShowStart));
                OnPropertyChanged(nameof(StartTitle));
                RefreshStart();
                // Cleared at once and then corrected by the forced read below, so the old
                // document's flag never shows on the new one.
                Unsaved = false;
                _ = RefreshPlaceAsync();
                _ = RefreshSavedAsync(force: true);
            }
            // IsBusy is in this list because the document button's enabled state and tip both
            // depend on it.
            if (e.PropertyName is nameof(MainViewModel.SelectedDocument)
                or nameof(MainViewModel.SelectedComboItem)
                or nameof(MainViewModel.IsBusy))
            {
                OnPropertyChanged(nameof(DocumentTitle));
                OnPropertyChanged(nameof(NeedsDocumentOpen));
                UpdateShield();
                // With no document there is no caret to read, so the place line is set to a
                // pick-or-open prompt.
                if (NeedsDocumentOpen)
                    Place = Main.SelectedComboItem == null ? "문서를 고르세요" : "선택한 파일을 한글로 열어 주세요";
            }
        };
        // Sets the account text and the extension row, and starts a quota fetch when an account
        // exists.
        RefreshAccount();
    }

    public MainViewModel Main { get; }

    public ObservableCollection<ChatItem> Messages { get; } = [];

    /// <summary>도우미가 마음대로 하는 일의 범위. 보여 주기용입니다.</summary>
    public ObservableCollection<ExtensionRow> Extensions { get; } =
    [
        new("로컬 MCP 서버", "켜짐", "이 PC의 에이전트가 JalveRa 도구를 씁니다. 외부망을 쓰지 않습니다.", true),
        new("JalveRa 도우미 (셀박스 AI)", "준비 중", "셀박스에 로그인해 AI 기능을 사용합니다.", false),
        new("파일 변환 (HWP·HWPX·PDF)", "기본 제공", "convert_file — 숨은 한컴으로 사본을 바꿉니다.", true),
        new("원본 양식 작성", "기본 제공", "⋮ 메뉴에서 엽니다.", true),
        new("셀박스 연동", "선택 설치", "셀박스 드라이브·문서와 함께 씁니다. MelnotorHWP만으로도 모든 기본 기능이 동작합니다.", false),
    ];

    /// <summary>wide(넓음) · medium(기본 창) · narrow(좁음).</summary>
    [ObservableProperty] private string _mode = "medium";
    /// <summary>
    /// Either "chat" or another tab name; in wide mode the chat shows whatever this holds.
    /// </summary>
    [ObservableProperty] private string _pane = "chat";
    [ObservableProperty] private string _input = "";
    /// <summary>
    /// Text describing the caret position; AnswerAsync passes it to the agent with each request.
    /// </summary>
    [ObservableProperty] private string _place = "한글 위치를 읽지 않았습니다";
    [ObservableProperty] private string _hint = "";
    /// <summary>꺼내기·끌어놓기 모양.</summary>
    [ObservableProperty] private bool _docked;
    [ObservableProperty] private string _dockZone = "none";

    public ObservableCollection<StartItem> StartItems { get; } = [];

    [ObservableProperty] private bool _topmost;
    [ObservableProperty] private string _pinMode = "hancom";

    [ObservableProperty] private bool _positionLocked;
    /// <summary>user(사용자가 막음) · work(도우미가 일하는 동안 잠시) · off.</summary>
    [ObservableProperty] private string _shield = "off";
    [ObservableProperty] private string _shieldTip = "한글에 문서를 고르면 쓸 수 있습니다.";

    private readonly DispatcherTimer _shieldTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(700),
    };

    /// <summary>
    /// Raised while a file is being opened or its window shown; the attribute re-evaluates
    /// DocumentActionCommand so the button is disabled during that time.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(DocumentActionCommand))]
    private bool _openingDocument;

    /// <summary>
    /// Handle returned by HancomInputLock.Hold; ReleaseUserLock disposes it to let the lock go.
    /// </summary>
    private IDisposable? _userLock;
    [ObservableProperty] private string _documentActionTip = "먼저 파일을 선택하세요";
    /// <summary>
    /// Set when the user asked for the shield while another lock held the process; UpdateShield
    /// takes the lock as soon as that one clears.
    /// </summary>
    private bool _pendingLock;
    /// <summary>
    /// Process id the user lock was taken on. UpdateShield compares it with Pid so a lock left on
    /// another process never shows as this document's shield.
    /// </summary>
    private int _lockedPid;

    [ObservableProperty] private bool _unsaved;
    [ObservableProperty] private bool _saving;
    /// <summary>
    /// Main.FinishedCalls at the last unsaved check; it starts at -1 so the first check differs
    /// from any non-negative counter.
    /// </summary>
    private int _savedCalls = -1;
    /// <summary>
    /// Re-entry guard for RefreshSavedAsync across its await.
    /// </summary>
    private bool _readingSaved;
    /// <summary>
    /// Time of the last unsaved check, used for the five-second throttle.
    /// </summary>
    private DateTime _savedAt;
    private readonly DispatcherTimer _savedTimer = new()
    {
        Interval = TimeSpan.FromSeconds(1),
    };

    [ObservableProperty] private string _accountText = "";
    [ObservableProperty] private string _accountTip = "";
    /// <summary>
    /// Stops a second sign-in from starting while one is waiting for the browser.
    /// </summary>
    private bool _signingIn;

    /// <summary>도우미가 한글을 읽는 동안 — 버튼이 "처리하는 중"으로 바뀌고 멈출 수 있습니다.</summary>
    [ObservableProperty] private bool _working;

    /// <summary>AI에 보낼 이력(사용자·도우미 차례). 화면에만 보이는 카드·단계는 빼고, 둘 다 답이 된 쌍만 모입니다.</summary>
    private readonly List<(string Role, string Text)> _history = [];
    /// <summary>
    /// Created on first use by AnswerAsync or UndoAsync. It is disposed and set to null after I/O
    /// or host errors, so the next use builds a fresh one.
    /// </summary>
    private AssistantAgent? _agent;
    /// <summary>
    /// Token source of the running answer; Stop cancels it, and it is null when no answer is
    /// running.
    /// </summary>
    private CancellationTokenSource? _run;

    /// <summary>
    /// One to five edits each get a card with their own buttons; more than five collapse into one
    /// summary card with a single undo.
    /// </summary>
    private const int MaxCards = 5;

    /// <summary>
    /// List is -1 when the reply did not report the cell's list, and ShowAsync refuses such edits.
    /// Undo holds the ready-made arguments for the reverse call.
    /// </summary>
    private sealed record TextEdit(string Where, int List, int Paragraph, string Before, string After, string Tool, JsonObject Undo);

    public bool HasDocument => Main.SelectedDocument != null;

    public bool ShowStart => !HasDocument || Messages.Count == 0;

    public string StartTitle
    {
        get
        {
            var doc = Main.SelectedDocument;
            return doc == null
                ? "문서를 선택하세요"
                : "이 문서로 작업합니다: " + (string.IsNullOrEmpty(doc.FileName) ? "(새 문서)" : doc.FileName);
        }
    }

    /// <summary>
    /// Wide mode always shows chat, so entering it resets Pane to "chat"; narrowing back to medium
    /// then opens on the chat tab.
    /// </summary>
    partial void OnModeChanged(string value)
    {
        OnPropertyChanged(nameof(IsWide));
        OnPropertyChanged(nameof(ShowsTabs));
        OnPropertyChanged(nameof(ShowsChat));
        if (value == "wide" && Pane != "chat")
            Pane = "chat";
    }

    partial void OnPaneChanged(string value) => OnPropertyChanged(nameof(ShowsChat));

    partial void OnAccountTextChanged(string value) => OnPropertyChanged(nameof(SignedIn));

    /// <summary>
    /// Open documents come first, flagged as selected by matching Key. Then come up to five recent
    /// files taken from the first twelve HancomRecent entries after removing any whose path is
    /// already open. Example: with twelve read and three open, five of the remaining nine are
    /// added.
    /// </summary>
    public void RefreshStart()
    {
        StartItems.Clear();
        foreach (var d in Main.Documents)
            StartItems.Add(new StartItem(string.IsNullOrEmpty(d.FileName) ? "(새 문서)" : d.FileName, d.FullName, true, false, d, Main.SelectedDocument?.Key == d.Key));
        // 한글 최근 문서 목록 — 열린 창의 문서는 위에 이미 있으니 건너뜁니다.
        var open = Main.Documents.Select(d => d.FullName).Where(p => !string.IsNullOrEmpty(p))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var r in HancomRecent.Read(12).Where(r => !open.Contains(r.Path)).Take(5))
            StartItems.Add(new StartItem(r.Name, r.Path, false, r.Pinned, null));
    }

    /// <summary>
    /// A start entry either points at an open document, which is just selected, or only carries a
    /// path, which is opened.
    /// </summary>
    [RelayCommand]
    private async Task Start(StartItem item)
    {
        if (item is null)
        {
            return;
        }

        if (item.Doc is not null)
        {
            Main.SelectedDocument = item.Doc;
        }
        else
        {
            await OpenRecentAsync(item.Path);
        }
    }

    /// <summary>최근 문서는 질문하지 않고 곧장 한컴으로 엽니다 — 여는 건 도우미가 대신합니다. 이미 열린 창이면 그것을 고릅니다.</summary>
    public async Task OpenRecentAsync(string path)
    {
        // Blank paths and clicks made while another open is in progress are ignored.
        if (string.IsNullOrWhiteSpace(path) || OpeningDocument)
            return;
        // A path that is already open selects that window instead of opening a second copy;
        // SamePath does the comparison.
        var existing = Main.Documents.FirstOrDefault(d => AuthoredRangeStore.SamePath(d.FullName, path));
        if (existing != null)
        {
            Main.SelectedDocument = existing;
            return;
        }
        // While Main is busy the file is only preselected in the combo, and the user retries with
        // the open button.
        if (Main.IsBusy)
        {
            Main.SelectPath(path);
            Hint = "한컴한글이 바쁩니다. 잠시 뒤 열기 버튼을 누르세요.";
            return;
        }
        // Set before the first await so repeated clicks return early and the button disables; the
        // finally block clears it even if opening throws.
        OpeningDocument = true;
        UpdateShield();
        try
        {
            await Main.OpenPathAsync(path);
            // OpenPathAsync reports failure only by leaving SelectedDocument null.
            if (Main.SelectedDocument == null)
            {
                Hint = "파일을 열지 못했습니다. 파일 경로와 한컴한글 상태를 확인하세요.";
                return;
            }
            // A null error from showing the window clears any earlier hint.
            var error = await Main.ShowSelectedWindowAsync();
            Hint = error ?? "";
        }
        finally
        {
            OpeningDocument = false;
            UpdateShield();
        }
    }

    #region 방패 — 사용자의 입력을 막습니다
    /// <summary>
    /// Zero when no document is selected; every lock operation checks for a positive id first.
    /// </summary>
    private int Pid => Main.SelectedDocument?.Key.AppProcessId ?? 0;
    public bool NeedsDocumentOpen => Main.SelectedDocument == null;
    public bool NeedsDocumentWindow => NeedsDocumentOpen || !Main.IsSelectedWindowShown;

    /// <summary>
    /// Enabled when nothing is opening and Main is idle, and either a document is selected or the
    /// combo item is a closed file with a non-empty path.
    /// </summary>
    private bool CanDocumentAction()
        => !OpeningDocument && !Main.IsBusy
           && (!NeedsDocumentOpen
               || Main.SelectedComboItem is { IsOpen: false, FullPath.Length: > 0 });

    [RelayCommand(CanExecute = nameof(CanDocumentAction))]
    private async Task DocumentAction()
    {
        // One button has three roles: with a document window on screen it toggles the shield;
        // otherwise it opens the chosen file or shows the existing window.
        if (!NeedsDocumentWindow)
        {
            ToggleShield();
            return;
        }

        var item = Main.SelectedComboItem;
        // Nothing to open when no document and no combo item are selected.
        if (NeedsDocumentOpen && item is null)
        {
            return;
        }

        OpeningDocument = true;
        UpdateShield();
        try
        {
            if (NeedsDocumentOpen)
            {
                // The check above returned when item was null and NeedsDocumentOpen was true, so
                // item is set on this path.
                await Main.OpenPathAsync(item!.FullPath);
            }

            if (Main.SelectedDocument == null)
            {
                Hint = "파일을 열지 못했습니다. 파일 경로와 한컴한글 상태를 확인하세요.";
                return;
            }
            var error = await Main.ShowSelectedWindowAsync();
            Hint = error ?? "";
        }
        finally
        {
            OpeningDocument = false;
            UpdateShield();
        }
    }

    [RelayCommand]
    private void ChooseDocumentFile()
    {
        // Only a single .hwp or .hwpx file can be picked; cancelling the dialog does nothing.
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "한글 문서 선택",
            Filter = "한컴한글 파일 (*.hwp;*.hwpx)|*.hwp;*.hwpx",
            Multiselect = false,
        };
        if (dialog.ShowDialog() == true)
        {
            // Routed through OpenRecentAsync, which selects the window when the file is already
            // open and handles the busy state.
            _ = OpenRecentAsync(dialog.FileName);
        }
    }

    [RelayCommand]
    private void ToggleShield()
    {
        // A second press cancels whichever is active, the held lock or the pending request.
        if (_userLock != null || _pendingLock)
        {
            _pendingLock = false;
            ReleaseUserLock();
            UpdateShield();
            return;
        }
        if (Pid <= 0)
            return;
        // Another holder already locks this process, so the request is only recorded; the
        // timer-driven UpdateShield takes the lock once the other one clears.
        if (HancomInputLock.LockReason(Pid) != null)
        {
            _pendingLock = true;
            UpdateShield();
            return;
        }
        // The lock is held for at most four hours unless it is released earlier.
        _userLock = HancomInputLock.Hold(Pid, "사용자가 막음(방패)", TimeSpan.FromHours(4));
        _lockedPid = Pid;
        UpdateShield();
    }

    public void ReleaseUserLock()
    {
        _userLock?.Dispose();
        _userLock = null;
        _lockedPid = 0;
    }

    /// <summary>
    /// The order matters: a pending request is promoted first, then a user lock whose reason has
    /// vanished is dropped, and only then is the displayed state computed from what remains.
    /// </summary>
    private void UpdateShield()
    {
        // 다른 잠금이 풀리면 미뤄 둔 사용자 잠금을 겁니다.
        if (_pendingLock && Pid > 0 && HancomInputLock.LockReason(Pid) == null)
        {
            _pendingLock = false;
            _userLock = HancomInputLock.Hold(Pid, "사용자가 막음(방패)", TimeSpan.FromHours(4));
            _lockedPid = Pid;
        }
        // 사용자가 창을 닫으면 그 잠금은 풀린 것입니다(창에 붙은 입력 막기가 함께 사라집니다).
        if (_userLock != null && HancomInputLock.LockReason(_lockedPid) == null)
            ReleaseUserLock();
        // 다른 곳에서 건 잠금은 "도우미가 일하는 동안 잠시"로 보여 줍니다.
        var otherLock = Pid > 0 ? HancomInputLock.LockReason(Pid) : null;
        // Example: a user lock on process 100 while a document in process 200 is selected shows
        // "work" if 200 has another lock, otherwise "off". A pending request shows "user" at once.
        Shield = _userLock != null && _lockedPid == Pid ? "user"
            : _pendingLock ? "user"
            : otherLock != null ? "work"
            : "off";
        ShieldTip = Pid <= 0 ? "한글 입력 막기 — 문서를 고르면 쓸 수 있습니다."
            : Shield switch
            {
                "user" => "한글 입력을 막고 있습니다. MelnotorHWP와 에이전트만 문서를 고칩니다.\n누르면 풀려서 한글에서 직접 편집할 수 있습니다.",
                "work" => "MelnotorHWP가 작업하는 동안 잠시 한글 입력을 막았습니다(" + otherLock + "). 작업이 끝나면 저절로 풀립니다.",
                _ => "한글 입력 막기 — 누르면 사용자가 한글에서 치는 입력을 막습니다.\n에이전트가 편집하는 동안 실수로 글이 섞이지 않게 합니다. 다시 누르면 풀립니다.",
            };
        OnPropertyChanged(nameof(NeedsDocumentWindow));
        // The tip follows the button's current role: opening, open the chosen file, show the
        // window, or the shield tip.
        DocumentActionTip = OpeningDocument ? "한글 창을 표시하는 중입니다…"
            : NeedsDocumentOpen
                ? Main.SelectedComboItem is { FullPath.Length: > 0 } item
                    ? "선택한 파일을 한컴한글로 열기\n" + item.FullPath
                    : "먼저 파일을 선택하세요"
            : NeedsDocumentWindow ? "한글 창 표시 — 이미 열린 문서의 한글 창을 화면에 표시합니다."
            : ShieldTip;
        // CanDocumentAction reads Main.IsBusy and the combo item, which raise no change here, so
        // the command is re-queried on every update.
        DocumentActionCommand.NotifyCanExecuteChanged();
    }
    #endregion

    #region 저장 — 작업이 끝난 한글 문서를 디스크에 씁니다
    /// <summary>문서가 바뀌었는지 물어봅니다. 초마다가 아니라 5초에 한 번, 호출이 끝난 뒤에는 곧바로 물어봅니다.</summary>
    public async Task RefreshSavedAsync(bool force = false)
    {
        // Skips while a read or save is running, while Main has activity running, or while any
        // lock holds the document's process.
        if (_readingSaved || Saving)
            return;
        if (Main.SelectedDocument is not { } doc || Main.ActivityRunning
            || (Pid > 0 && HancomInputLock.LockReason(Pid) != null))
            return;
        // Example: FinishedCalls is 7 and _savedCalls is 6, so a call has finished and the query
        // runs now even if the last one was under five seconds ago.
        var consumed = Main.FinishedCalls != _savedCalls;
        if (!force && !consumed && (DateTime.Now - _savedAt).TotalSeconds < 5)
            return;
        _readingSaved = true;
        try
        {
            // Recorded before the await, so ticks during the query see the calls as already
            // handled.
            _savedCalls = Main.FinishedCalls;
            _savedAt = DateTime.Now;
            var modified = await Main.IsSelectedModifiedAsync();
            // The answer is applied only if the same document is still selected and the query
            // returned a value; a null result leaves Unsaved as it was.
            if (Main.SelectedDocument == doc && modified is { } unsaved)
                Unsaved = unsaved;
        }
        finally
        {
            _readingSaved = false;
        }
    }

    /// <summary>
    /// A failed save appears as a notice card and keeps Unsaved set; either way a forced read then
    /// re-syncs the flag.
    /// </summary>
    [RelayCommand]
    private async Task Save()
    {
        if (Saving)
            return;
        Saving = true;
        try
        {
            if (await Main.SaveSelectedAsync() is { } error)
                Messages.Add(new ChatItem("notice", error, "저장하지 못했습니다"));
            else
                Unsaved = false;
        }
        finally
        {
            Saving = false;
        }
        await RefreshSavedAsync(force: true);
    }
    #endregion

    /// <summary>
    /// The combo item's file name wins; with no name, the text depends on whether a document is
    /// selected.
    /// </summary>
    public string DocumentTitle
        => Main.SelectedComboItem?.FileName is { Length: > 0 } name
            ? name
            : Main.SelectedDocument == null ? "문서를 고르세요" : "(새 문서)";

    public bool IsWide => Mode == "wide";
    public bool ShowsTabs => Mode == "medium";
    public bool ShowsChat => Mode == "wide" || Pane == "chat";

    [RelayCommand]
    private void ShowPane(string pane) => Pane = pane;

    /// <summary>
    /// The user's message is added before the account check, so the request stays visible while the
    /// sign-in card is shown.
    /// </summary>
    [RelayCommand]
    private void Send()
    {
        var text = Input.Trim();
        if (text.Length == 0)
        {
            return;
        }

        Messages.Add(new ChatItem("user", text, null));
        Input = "";
        if (CellBoxLlm.Account is null || _state.Consent < 1)
        {
            OfferSignIn(text);
            return;
        }
        Answer(text);
    }

    /// <summary>카드의 단추. 누른 단추의 동작을 실행합니다.</summary>
    [RelayCommand]
    private Task CardAction(ChatAction? action)
        => action is null ? Task.CompletedTask : RunCardAction(action);

    /// <summary>
    /// Buttons share the same ChatAction instance, so clearing every message that holds it removes
    /// the whole button row.
    /// </summary>
    private async Task RunCardAction(ChatAction action)
    {
        // Keep이 아닌 단추는 한 번 누르면 그 줄의 단추를 모두 지웁니다 — 다시 눌러 중복 실행되지 않게.
        if (!action.Keep)
            foreach (var m in Messages.Where(m => m.Actions.Contains(action)).ToList())
                m.Actions.Clear();
        await action.Run();
    }

    /// <summary>
    /// Adds a notice card with the given buttons and returns it so callers can edit its text later.
    /// </summary>
    private ChatItem Notice(string text, string? title = null, params ChatAction[] actions)
    {
        var m = new ChatItem("notice", text, title);
        foreach (var a in actions) m.Actions.Add(a);
        Messages.Add(m);
        return m;
    }
    #region 셀박스 — 내 계정의 모델을 MelnotorHWP에 연결합니다

    public bool SignedIn => AccountText.Length > 0;

    /// <summary>
    /// The extension rows are immutable records, so the matching row is replaced with a copy; the
    /// replace raises the collection change the list view needs.
    /// </summary>
    private void RefreshAccount()
    {
        var a = CellBoxLlm.Account;
        AccountText = a == null ? "" : "셀박스 " + a.Display;
        AccountTip = a == null ? ""
            : "JalveRa 도우미가 이 셀박스 계정의 AI 몫을 씁니다(" + a.Email + ").";
        // 기능 목록의 셀박스 줄도 함께 바꿉니다 — 로그인하면 켜짐이어야 합니다.
        var i = Extensions.ToList().FindIndex(e => e.Name.StartsWith("JalveRa 도우미", StringComparison.Ordinal));
        if (i >= 0)
            Extensions[i] = Extensions[i] with
            {
                State = a == null ? "꺼짐" : "켜짐",
                Detail = a == null ? "셀박스에 로그인해 AI 기능을 사용합니다." : AccountText + "로 로그인됨",
                On = a != null,
            };
        if (a != null)
            _ = RefreshQuotaAsync();
    }

    /// <summary>
    /// Example: requests_limit 100 and requests_used 30 shows 70/100. Math.Max keeps the count at
    /// zero if used exceeds the limit. A missing or zero limit leaves the tip unchanged.
    /// </summary>
    private async Task RefreshQuotaAsync()
    {
        try
        {
            var status = await CellBoxLlm.QuotaAsync();
            if (status?["quota"] is JsonObject quota && (long?)quota["requests_limit"] is long limit && limit > 0)
                AccountTip = $"오늘 남은 AI 요청 {Math.Max(0, limit - ((long?)quota["requests_used"] ?? 0))}/{limit}건 · 셀박스 {CellBoxLlm.Account?.Email}";
        }
        catch (CellBoxSignInRequiredException) { RefreshAccount(); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or LlmRefusedException) { }
    }

    /// <summary>문서가 있는데 셀박스 로그인이 없으면, 요청을 묻어 둔 채 로그인부터 합니다 — 한 번의 단추로 이어집니다.</summary>
    private void OfferSignIn(string request)
    {
        var signedIn = CellBoxLlm.Account != null;
        var offer = new ChatItem(
            "notice",
            signedIn ? "선택한 문서로 요청을 처리합니다." : "AI 기능을 사용하려면 셀박스에 로그인해 주세요.",
            signedIn ? "AI 사용 안내" : "셀박스 로그인")
        {
            Detail = "요청과 필요한 문서 일부가 AI로 전송됩니다.",
            More = "셀박스 계정의 AI 사용량·크레딧을 사용합니다. 남은 사용량은 계정 표시에서 확인할 수 있습니다. ⋮ 메뉴에서 로그아웃할 수 있습니다.",
        };
        offer.Actions.Add(new ChatAction(signedIn ? "계속" : "셀박스로 로그인", () => SignInAndAnswerAsync(request), Default: true, Keep: false));
        offer.Actions.Add(new ChatAction("취소", () => Task.CompletedTask, Default: false, Keep: false));
        Messages.Add(offer);
    }

    /// <summary>셀박스에 로그인한 뒤 묻어 둔 요청에 답합니다.</summary>
    private async Task SignInAndAnswerAsync(string request)
    {
        // Consent is stored only after sign-in succeeds or when an account already exists, and the
        // held request is answered right after.
        if (_signingIn) return;
        _signingIn = true;
        try
        {
            if (CellBoxLlm.Account is null)
            {
                var waiting = Notice("브라우저에서 셀박스에 로그인해 주세요.", "셀박스 로그인");
                // The service's progress text replaces the waiting card's text as it arrives.
                await CellBoxLlm.SignInAsync(announce: notice => waiting.Text = notice);
                waiting.Text = "로그인했습니다.";
            }
            _state.Consent = 1; _state.Save();
            RefreshAccount();
            Answer(request);
        }
        catch (TimeoutException ex) { Notice(ex.Message + " 다시 보내면 로그인부터 다시 합니다.", "로그인하지 못했습니다"); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or SocketException)
        {
            Notice("셀박스에 연결할 수 없습니다. 이 PC가 외부 AI에 연결할 수 없는 환경이면, 기관에서 허용한 AI 도구(Claude Code 등)를 MelnotorHWP에 연결해 쓰세요.\n(" + ex.Message + ")", "셀박스에 연결할 수 없음");
        }
        catch (Exception ex) when (ex is CellBoxSignInRequiredException or LlmRefusedException or InvalidOperationException or InvalidDataException)
        {
            Notice(ex.Message, "로그인하지 못했습니다");
        }
        finally
        {
            _signingIn = false;
        }
    }
    #endregion

    #region 답하기

    /// <summary>
    /// Lets the synchronous Send and sign-in paths start an answer without awaiting it.
    /// </summary>
    private async void Answer(string request) => await AnswerAsync(request);

    public async Task AnswerAsync(string request)
    {
        // Without a document the answer stops at a notice; the wording depends on whether a file
        // is at least chosen in the combo.
        if (Main.SelectedDocument is not { } doc)
        {
            Notice(Main.SelectedComboItem == null ? "먼저 위에서 한글 문서를 고르세요." : "위의 열기 아이콘으로 선택한 파일을 한컴한글에서 연 뒤 요청하세요.", "문서를 열어 주세요");
            return;
        }
        // Only one answer or undo runs at a time; a second request is refused, not queued.
        if (Working)
        {
            Notice("앞 요청을 처리하는 중입니다. 끝난 뒤 다시 보내거나 Esc로 멈추세요.");
            return;
        }
        var item = new ChatItem("assistant", "읽는 중…", null);
        Messages.Add(item);
        Working = true;
        // The field and the local share one token source; using disposes it when the method ends,
        // and finally clears the field so Stop has nothing to cancel.
        using var run = _run = new CancellationTokenSource();
        var steps = new List<AgentStep>();
        try
        {
            _agent ??= new(null, "jalvera-assistant");
            // The progress callback rewrites the placeholder after each step. It switches to the
            // editing text once any successful edit step has appeared.
            var result = await _agent.RunAsync(doc, Place, _history, request, step =>
            {
                steps.Add(step);
                item.Text = steps.Any(s => s.Edit && !s.Error) ? "고치는 중…" : "읽는 중…";
                item.Detail = StepLine(steps);
            }, run.Token);
            item.Text = result.Answer.Length > 0 ? result.Answer : "(답이 비었습니다)";
            item.Detail = StepLine(result.Steps, result.Model);
            // History grows only when an answer completes, so failed or stopped turns are not sent
            // next time. It keeps the last twelve entries, six exchanges; for example, fourteen
            // entries lose the oldest two.
            _history.Add(("user", request));
            _history.Add(("assistant", item.Text));
            while (_history.Count > 12) _history.RemoveRange(0, _history.Count - 12);
            if (result.Steps.Any(s => s.Edit && !s.Error))
                _ = RefreshSavedAsync(force: true);
            AddEditCards(doc, result.Steps);
        }
        catch (OperationCanceledException)
        {
            item.Text = steps.Any(s => s.Edit && !s.Error) ? "멈췄습니다. 그 사이 고친 곳은 그대로 있습니다(되돌리려면 한글의 되돌리기)." : "멈췄습니다. 문서는 바꾸지 않았습니다.";
            item.Detail = StepLine(steps);
        }
        catch (CellBoxSignInRequiredException)
        {
            // The placeholder is removed and the request is offered again behind a sign-in card.
            Messages.Remove(item);
            RefreshAccount();
            OfferSignIn(request);
        }
        catch (LlmRefusedException ex)
        {
            // Known refusal codes map to fixed messages; any other code shows the service's
            // message text.
            item.Text = ex.Code switch
            {
                "user_daily_limit" => "오늘 쓸 수 있는 AI 몫을 다 썼습니다. 내일 다시 쓰거나, 이 요청을 Claude Code 같은 에이전트에게 주세요.",
                "rate_limit_exceeded" => "AI 요청이 한꺼번에 많습니다. 잠시 뒤 다시 보내세요.",
                "insufficient_credits" => "셀박스 크레딧이 모자랍니다. 셀박스에서 크레딧을 채운 뒤 다시 보내세요.",
                "monthly_key_budget_exhausted" => "이번 달 JalveRa 도우미의 AI 예산을 다 썼습니다. 관리자에게 알려 주세요.",
                "daily_quota_exceeded" => "오늘 JalveRa 도우미 전체의 AI 몫을 다 썼습니다. 내일 다시 쓰거나, Claude Code 같은 에이전트에게 주세요.",
                "branch_not_entitled" or "model_not_allowed" => "셀박스가 이 AI 모델을 아직 허용하지 않습니다(관리자 설정). 관리자에게 알려 주세요.",
                _ => "AI가 요청을 거절했습니다: " + ex.Message,
            };
            item.Detail = StepLine(steps);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            item.Text = "셀박스에 연결할 수 없습니다. 인터넷 연결을 확인하세요. (" + ex.Message + ")";
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or InvalidOperationException or UnauthorizedAccessException)
        {
            // Host or pipe failures drop the agent so the next request starts a new one.
            if (_agent is not null)
            {
                await _agent.DisposeAsync();
                _agent = null;
            }
            item.Text = "JalveRa 호스트와 이야기하지 못했습니다: " + ex.Message;
            item.Detail = StepLine(steps);
        }
        finally
        {
            _run = null;
            Working = false;
        }
    }

    /// <summary>
    /// Reads exclude errors, edits and steps whose tool name starts with '→'. Example: three reads
    /// and one edit with no model give "읽음 3 · 고침 1 · last-tool"; when a model is given, it
    /// replaces the last tool name.
    /// </summary>
    private static string StepLine(IReadOnlyList<AgentStep> steps, string? model = null)
    {
        var parts = new List<string>();
        var reads = steps.Count(s => !s.Edit && !s.Error && !s.Tool.StartsWith('→'));
        var edits = steps.Count(s => s.Edit && !s.Error);
        var errors = steps.Count(s => s.Error);
        if (reads > 0) parts.Add($"읽음 {reads}");
        if (edits > 0) parts.Add($"고침 {edits}");
        if (errors > 0) parts.Add($"실패 {errors}");
        if (steps.LastOrDefault() is { } last && model == null)
            parts.Add(last.Tool);
        if (model != null)
            parts.Add(model);
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Cancels only the running answer; undo runs use no token.
    /// </summary>
    [RelayCommand]
    private void Stop() => _run?.Cancel();

    /// <summary>도우미가 고친 곳을 카드로 보여 줍니다. 되돌릴 때는 고친 호출의 전·후 글을 바꿔 다시 보냅니다.</summary>
    private void AddEditCards(HwpDocumentInfo doc, IReadOnlyList<AgentStep> steps)
    {
        var edits = new List<TextEdit>();
        var others = new List<string>();
        foreach (var step in steps.Where(s => s.Edit && !s.Error))
        {
            if (ToTextEdit(step) is { } e) edits.Add(e);
            else others.Add(step.Tool);
        }
        if (edits.Count > 0 && edits.Count <= MaxCards)
        {
            foreach (var edit in edits)
            {
                // 단추의 act가 이 카드를 담도록 변수에서 나중에 채웁니다 — 컬렉션 식 안에서는 자기 카드를 가리킬 수 없습니다.
                ChatItem? card = null;
                card = Notice(
                    "전: " + Short(edit.Before, 120) + "\n후: " + Short(edit.After, 120), edit.Where,
                    new ChatAction("위치 보기", () => ShowAsync(doc, edit), Default: false, Keep: true),
                    new ChatAction("되돌리기", () => UndoAsync(doc, [edit], card!), Default: false, Keep: false));
            }
        }
        else if (edits.Count > MaxCards)
        {
            ChatItem? card = null;
            card = Notice(
                string.Join("\n", edits.Take(12).Select(e => $"{e.Where}: {Short(e.Before, 24)} → {Short(e.After, 24)}")) + (edits.Count > 12 ? $"\n… 외 {edits.Count - 12}곳" : ""),
                $"고친 곳 {edits.Count}",
                new ChatAction("모두 되돌리기", () => UndoAsync(doc, edits, card!), Default: false, Keep: false));
        }
        if (others.Count > 0)
            Notice(string.Join(", ", others.GroupBy(t => t).Select(g => g.Count() > 1 ? $"{g.Key} ×{g.Count()}" : g.Key)) + " — 이 편집은 한글의 되돌리기(Ctrl+Z)로 되돌립니다.", "그 밖의 편집");
    }

    /// <summary>
    /// Removes CR and shows LF as a marker so the text fits on one line. Example: "abc\r\ndef" with
    /// max 5 becomes "abc ⏎…". Empty text shows a placeholder.
    /// </summary>
    private static string Short(string text, int max = 120)
    {
        var one = text.Replace("\r", "").Replace("\n", " ⏎ ");
        return one.Length == 0 ? "(비어 있음)" : one.Length <= max ? one : one[..max] + "…";
    }

    /// <summary>
    /// Both expectedText and text must be strings. An unparsable reply only loses the cell address
    /// and list. The undo call swaps the two: expected is the new text and the value written is the
    /// old one. Displayed indices are one-based.
    /// </summary>
    private static TextEdit? ToTextEdit(AgentStep step)
    {
        if (step.Args is not JsonObject args || (string?)args["expectedText"] is not { } was || (string?)args["text"] is not { } now) return null;
        JsonNode? reply = null;
        try { reply = step.Result is { Length: > 0 } r ? JsonNode.Parse(r) : null; } catch (System.Text.Json.JsonException) { }
        switch (step.Tool)
        {
            case "set_cell_text" when Int(args["tableIndex"]) is { } ti && Int(args["cellIndex"]) is { } ci:
            {
                var node = reply?["cell"];
                var undo = new JsonObject { ["tableIndex"] = ti, ["cellIndex"] = ci, ["expectedText"] = now, ["text"] = was, ["answerStyle"] = "keep" };
                return new($"표 {ti + 1} · {((string?)node?["address"] ?? $"칸 {ci + 1}")}", (int?)node?["list"] ?? -1, 0, was, now, step.Tool, undo);
            }
            case "set_paragraph_text" when Int(args["list"]) is { } li && Int(args["paragraph"]) is { } pi:
            {
                var undo = new JsonObject { ["list"] = li, ["paragraph"] = pi, ["expectedText"] = now, ["text"] = was, ["answerStyle"] = "keep" };
                // List 0 is the body; any other list is read as a paragraph inside a table cell.
                var where = li == 0 ? $"본문 {pi + 1}번째 문단" : $"표 칸 안 {pi + 1}번째 문단";
                return new(where, li, pi, was, now, step.Tool, undo);
            }
            default:
                return null;
        }
    }

    /// <summary>
    /// Accepts a JSON number or a quoted numeric string, so 3 and "3" both give 3; objects, arrays,
    /// null and non-numeric text give null.
    /// </summary>
    private static int? Int(JsonNode? node) => node is JsonValue && int.TryParse(node.ToJsonString().Trim('"'), out var n) ? n : null;

    /// <summary>
    /// List -1 means the reply gave no list for the cell, so there is nowhere to move the caret.
    /// </summary>
    private async Task ShowAsync(HwpDocumentInfo doc, TextEdit edit)
    {
        if (edit.List < 0)
        {
            Notice("이 칸의 위치를 알지 못합니다.", edit.Where);
            return;
        }
        if (await Main.ShowPlaceAsync(doc, edit.List, edit.Paragraph) is { } error)
            Notice("그곳으로 가지 못했습니다: " + error, edit.Where);
    }

    /// <summary>되돌릴 때는 고친 호출의 인자에서 전·후 글을 바꿔 보냅니다 — 글자가 바뀌기 전의 것으로.</summary>
    private async Task UndoAsync(HwpDocumentInfo doc, IReadOnlyList<TextEdit> edits, ChatItem card)
    {
        if (Working)
        {
            Notice("도우미가 일하는 중에는 되돌리지 않습니다. 끝난 뒤 다시 누르세요.");
            return;
        }
        Working = true;
        var kept = new List<string>();
        var undone = 0;
        try
        {
            _agent ??= new(null, "jalvera-assistant");
            await _agent.SelectAsync(doc, default);
            // Reverse order lets chained edits unwind. Example: A→B then B→C is undone as C→B,
            // which expects C, then B→A, which expects B.
            foreach (var edit in edits.Reverse())
            {
                var (reply, error) = await _agent.CallToolAsync(edit.Tool, edit.Undo);
                // 문단 번호 계약: 같은 번호의 글이 바뀌었으면 아무것도 바꾸지 않습니다.
                if (error || edit.Tool == "set_paragraph_text" && reply.Contains("\"applied\":false"))
                    kept.Add(edit.Where + ": " + Short(reply, 80));
                else
                    undone++;
            }
            // Appends the outcome to the card and lists any places left unchanged with a shortened
            // reply.
            card.Text += kept.Count == 0 ? "\n→ 되돌렸습니다." : $"\n→ {undone}곳 되돌림. 그 사이 바뀌어 그대로 둔 곳: {string.Join("; ", kept)}";
            // 되돌림이 실제로 고쳐진 뒤에는 변경 표시도 맞추어지도록 다시 맞춥니다.
            if (undone > 0) _ = RefreshSavedAsync(force: true);
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or InvalidOperationException or UnauthorizedAccessException)
        {
            // The same host failures as in answering drop the agent; the error notice reuses the
            // card's title.
            if (_agent is not null) { await _agent.DisposeAsync(); _agent = null; }
            Notice("되돌리지 못했습니다: " + ex.Message, card.Title);
        }
        finally
        {
            Working = false;
        }
    }
    #endregion

    #region 연결 — 이미 설치된 에이전트에 JalveRa 도구를 씁니다

    /// <summary>
    /// After signing out, the account text, extension row and tip are reset through RefreshAccount.
    /// </summary>
    [RelayCommand]
    private void SignOut()
    {
        CellBoxLlm.SignOut();
        RefreshAccount();
        Notice("로그아웃했습니다.");
    }

    /// <summary>이 PC에 이미 설치된 에이전트(CLI + MCP 창구를 갖춘 것)에 MelnotorHWP를 연결합니다.</summary>
    public async Task OfferAgentsAsync(bool asked = false)
    {
        // 묻지 않았을 때는 카드를 한 번만 보여 줍니다.
        if (!asked && (_state.AgentCardShown || McpClients.TrayManaged || McpClients.Proxy == null))
            return;
        IReadOnlyList<McpClientState> states;
        try
        {
            states = await McpClients.StatusAsync();
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or TimeoutException or System.ComponentModel.Win32Exception)
        {
            // 상태 확인 실패는 물어본 때만 알립니다.
            if (asked) Notice(ex.Message, "에이전트를 확인하지 못했습니다");
            return;
        }
        // Only installed clients not yet connected are offered; the first one is the default
        // button.
        var available = states.Where(c => c.Available && !c.Current).ToList();
        if (available.Count == 0)
        {
            if (asked) Notice(states.Any(c => c.Current)
                ? string.Join(", ", states.Where(c => c.Current).Select(c => c.Name)) + "에 이미 연결되어 있습니다."
                : "이 PC에서 Claude Code·Codex·Claude Desktop을 찾지 못했습니다. 설치한 뒤 다시 누르거나, 여기서 바로 요청하세요(셀박스 로그인).",
                "에이전트 연결");
            return;
        }
        _state.AgentCardShown = true; _state.Save();
        var names = string.Join("·", available.Select(c => c.Name));
        // 있는 것을 그대로 보여 주고 연결할 곳을 고르게 합니다. 가장 위의 것이 권하는 동작(Default).
        var actions = new List<ChatAction>();
        actions.AddRange(available.Select((c, i) => new ChatAction(c.Name + " 연결", () => ConnectAsync(c), Default: i == 0, Keep: false)));
        actions.Add(new ChatAction("나중에", () => { Notice("필요하면 ⋮ 메뉴의 「에이전트 연결」에서 다시 할 수 있습니다."); return Task.CompletedTask; }, Default: false, Keep: false));
        Notice(
            "이 PC에서 찾은 에이전트: " + names + ". 연결하면 그 에이전트가 MelnotorHWP의 한글 도구로 문서를 읽고 고칩니다. JalveRa 쪽 로그인은 필요 없습니다.",
            "에이전트 연결",
            actions.ToArray());
    }

    [RelayCommand]
    private Task ConnectAgents()
    {
        return OfferAgentsAsync(asked: true);
    }

    /// <summary>
    /// Success is judged from the states returned after registration; the restart wording depends
    /// on the client's Id.
    /// </summary>
    private async Task ConnectAsync(McpClientState client)
    {
        try
        {
            var states = await McpClients.RegisterAsync(client.Id);
            var ok = states.Any(c => c.Id == client.Id && c.Current);
            // 떠 있는 에이전트는 다시 시작해야 새 도구를 봅니다.
            var how = client.Id == "claude-desktop" ? "Claude Desktop을 다시 시작하면" : client.Name + "를 새로 시작하면(떠 있는 세션은 그대로)";
            Notice(ok ? client.Name + "에 연결했습니다. " + how + " 한글 도구(JalveRa)가 보입니다." : client.Name + " 설정을 고쳤지만 확인되지 않았습니다.", ok ? "연결됨" : "연결 확인 안 됨");
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or TimeoutException or System.ComponentModel.Win32Exception)
        {
            // Windows의 접근 거부(Win32Exception)도 앱 전체 예외로 새지 않게 합니다.
            Notice(ex.Message, client.Name + "에 연결하지 못했습니다");
        }
    }
    #endregion

    /// <summary>
    /// The caret is read first, then the text is chosen. A null place with a document selected
    /// shows that another document is in front.
    /// </summary>
    public async Task RefreshPlaceAsync()
    {
        var place = await Main.ReadCaretPlaceAsync();
        Place = Main.SelectedDocument is null
            ? Main.SelectedComboItem == null ? "문서를 고르세요" : "선택한 파일을 한글로 열어 주세요"
            : place?.Describe() ?? "다른 문서가 앞에 있음";
    }
}
