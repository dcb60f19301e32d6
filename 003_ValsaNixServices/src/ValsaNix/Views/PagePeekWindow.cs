/*
 * Shows a read-only outline of a document's pages in the word processor and keeps it tied to the
 * caret. A one-second timer polls the caret's page and follows it whenever that page changes.
 * Between polls, the page can be turned by hand. Each page read after a layout read gets a text
 * fingerprint; if a later poll sees a different fingerprint, the view is dimmed as out of date
 * until the user reads again. Clicking a paragraph or a page head asks the source to move the
 * caret there. Open reuses a window already showing the same source object. The list of shown
 * documents can be written at shutdown and reopened on the next start.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ValsaNix.Models;
using ValsaNix.Services;

namespace ValsaNix.Views;

/// <summary>
/// 문서 보기 창: 한글이 보여 주는 쪽(커서가 있는 쪽)을 쪽윤곽으로 앞·뒤 쪽과 함께 보이고
/// (<see cref="PagePeekCanvas"/>), 문단을 누르면 한글의 그 자리로 옮긴다. 창은 하나만 띄운다.
/// </summary>
public sealed class PagePeekWindow : Window
{
    /// <summary>
    /// Every window still open, added in the constructor and removed on Closed; Open searches it
    /// for a window with the same source, and SaveForRestart walks it.
    /// </summary>
    private static readonly List<PagePeekWindow> Shown = new();
    /// <summary>
    /// Written by SaveForRestart and read, then deleted, by RestoreAsync.
    /// </summary>
    private static readonly string RestoreFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalreRel", "JalveRa", "peek-restore.json");

    private readonly IPagePeekSource _source;
    private readonly PagePeekCanvas _canvas = new();
    private readonly TextBlock _status = new() { Foreground = new SolidColorBrush(Color.FromRgb(107, 114, 128)), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Drives TickAsync once a second for as long as the window is open; Closed stops it.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Keys of the paragraph last clicked, passed to the canvas for highlighting; emptied on every
    /// click and after every layout read.
    /// </summary>
    private readonly HashSet<string> _picked = new();
    /// <summary>읽은 뒤 쪽마다 처음 본 쪽 글의 지문 — 달라지면 쪽윤곽이 지난 것이다.</summary>
    private readonly Dictionary<int, long> _prints = new();
    /// <summary>
    /// The document being shown; null until LoadAsync picks one.
    /// </summary>
    private HwpDocumentInfo? _doc;
    private LayoutAuditReport? _report;
    private List<LayoutPagePresentation> _pages = new();
    /// <summary>
    /// Caret state from the last successful poll, or null when the document was not found.
    /// </summary>
    private PeekState? _state;
    /// <summary>
    /// _page is the 1-based page on screen. _caretSeen is the caret page last followed: the screen
    /// jumps only when the caret reaches a new page, so a page turned by hand stays put until the
    /// caret moves.
    /// </summary>
    private int _page = 1, _caretSeen;
    /// <summary>
    /// _reading and _ticking keep the timer and the buttons from starting a second read or poll
    /// while one is awaiting. _stale stays true until the next successful read.
    /// </summary>
    private bool _reading, _ticking, _stale;
    /// <summary>
    /// Problem text from the last poll; null when the document is active in the word processor.
    /// </summary>
    private string? _message;

    private PagePeekWindow(IPagePeekSource source)
    {
        _source = source;
        Title = "문서 보기";
        Width = 520;
        Height = 820;
        MinWidth = 320;
        MinHeight = 360;
        FontFamily = new FontFamily("Malgun Gothic, Segoe UI");
        Background = Brushes.White;

        var tools = new WrapPanel { Margin = new Thickness(8, 6, 8, 4) };
        tools.Children.Add(Button("새로 읽기", () => ReadAsync()));
        // Turning is synchronous, so it is wrapped to fit the button's Func<Task>.
        tools.Children.Add(Button("◀ 앞 쪽", () => { Turn(-1); return Task.CompletedTask; }));
        tools.Children.Add(Button("뒤 쪽 ▶", () => { Turn(+1); return Task.CompletedTask; }));
        // Clearing _caretSeen makes the next poll treat the caret page as new and jump to it. For
        // example, if the caret is on page 5 and the user turned to page 8, the poll sees 5 ≠ 0
        // and sets _page to 5.
        tools.Children.Add(Button("커서 쪽", () => { _caretSeen = 0; return TickAsync(); }));
        tools.Children.Add(Button("한글 창 보기", ShowHancomAsync));
        var root = new DockPanel();
        DockPanel.SetDock(tools, Dock.Top);
        root.Children.Add(tools);
        var foot = new Border { Padding = new Thickness(8, 3, 8, 5), Child = _status };
        DockPanel.SetDock(foot, Dock.Bottom);
        root.Children.Add(foot);
        // Added last so the DockPanel gives the canvas all the space left between the toolbar and
        // the status line.
        root.Children.Add(_canvas);
        Content = root;

        _canvas.MouseMove += (_, e) => _canvas.Hover = _canvas.HitTest(e.GetPosition(_canvas))?.Key;
        _canvas.MouseLeave += (_, _) => _canvas.Hover = null;
        _canvas.MouseLeftButtonUp += async (_, e) => await ClickAsync(e.GetPosition(_canvas));
        // A positive Delta (wheel rolled away from the user) goes to the previous page.
        _canvas.MouseWheel += (_, e) => Turn(e.Delta > 0 ? -1 : +1);
        // Previewed at window level so page keys turn pages whatever control has focus, and
        // Handled keeps them from scrolling anything else.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key is Key.PageUp or Key.Up) { Turn(-1); e.Handled = true; }
            else if (e.Key is Key.PageDown or Key.Down) { Turn(+1); e.Handled = true; }
        };
        _timer.Tick += async (_, _) => await TickAsync();
        Shown.Add(this);
        Closed += (_, _) =>
        {
            Shown.Remove(this);
            _timer.Stop();
        };
        _timer.Start();
    }

    /// <summary>창을 띄워(떠 있으면 그 창을) 문서를 보인다. 문서가 없으면 한글에서 앞에 있는 문서를 찾는다.</summary>
    public static void Open(IPagePeekSource source, HwpDocumentInfo? doc)
    {
        // Sources are compared by reference, so each source object gets one window through Open.
        var window = Shown.FirstOrDefault(w => w._source == source) ?? new PagePeekWindow(source);
        window.Show();
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
        // Not awaited; LoadAsync reports its own failures on the status line.
        _ = window.LoadAsync(doc);
    }

    /// <summary>앱 종료 직전: 떠 있는 창의 문서를 적어 둔다(다음 기동의 <see cref="RestoreAsync"/>가 다시 연다).</summary>
    public static void SaveForRestart()
    {
        // Only windows with a full path are recorded; if there are none, no file is written.
        var docs = Shown.Where(w => !string.IsNullOrEmpty(w._doc?.FullName)).Select(w => (JsonNode)w._doc!.FullName).ToArray();
        if (docs.Length == 0) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(RestoreFile)!);
            // The round-trip timestamp lets RestoreAsync ignore a file that was left from much
            // earlier.
            File.WriteAllText(RestoreFile, new JsonObject { ["at"] = DateTime.Now.ToString("o"), ["peek"] = new JsonArray(docs) }.ToJsonString());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* 재기는 편의 기능이다 */ }
    }

    /// <summary>다시 시작 다음 기동: 적어 둔 문서가 아직 열려 있으면 문서 보기 창을 다시 연다.</summary>
    public static async Task RestoreAsync(ValsaNix.ViewModels.MainViewModel vm)
    {
        if (!File.Exists(RestoreFile)) return;
        JsonNode? saved;
        // The file is deleted right after it is parsed, so one save restores at most once; any
        // read or parse error quietly gives up.
        try { saved = JsonNode.Parse(File.ReadAllText(RestoreFile)); File.Delete(RestoreFile); }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException) { return; }
        // A missing or unreadable time, or one more than ten minutes old, skips the restore; a
        // file saved twelve minutes before this start is ignored.
        if (!DateTime.TryParse((string?)saved?["at"], out var at) || DateTime.Now - at > TimeSpan.FromMinutes(10)) return;
        if (vm.PagePeekSource is not { } source) return;
        // Refreshes the document list first so that Documents holds what is open in the word
        // processor right now.
        if (vm.RefreshCommand.CanExecute(null)) await vm.RefreshCommand.ExecuteAsync(null);
        // Paths are matched without regard to case, and paths that are no longer open are skipped.
        // Each match goes through Open, which reuses this source's single window.
        foreach (var path in (saved?["peek"] as JsonArray ?? []).Select(n => (string?)n))
            if (vm.Documents.FirstOrDefault(d => string.Equals(d.FullName, path, StringComparison.OrdinalIgnoreCase)) is { } doc)
                Open(source, doc);
    }

    private Button Button(string text, Func<Task> click)
    {
        // Buttons do not take keyboard focus.
        var b = new Button { Content = text, Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(2, 0, 2, 0), Focusable = false };
        b.Click += async (_, _) => await click();
        return b;
    }

    /// <summary>
    /// With no document given, uses the first open document whose state is active. Resets the view
    /// and reads the layout unless that same document has already been read.
    /// </summary>
    private async Task LoadAsync(HwpDocumentInfo? doc)
    {
        if (doc is null)
        {
            // 고른 문서가 없으면 한글에서 지금 앞에 있는 문서를 쓴다.
            try
            {
                foreach (var open in await _source.DocumentsAsync())
                    if (await _source.StateAsync(open) is { Active: true }) { doc = open; break; }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { Say("한글의 문서를 읽지 못했습니다: " + ex.Message); return; }
            if (doc is null) { Say("한글에 보이는 문서가 없습니다."); return; }
        }
        // Same key with a report in hand means nothing to do. If an earlier read failed, _report
        // is null, so the read is tried again.
        if (_doc?.Key == doc.Key && _report is not null) return;
        _doc = doc;
        _report = null;
        _pages = new();
        _caretSeen = 0;
        Title = "문서 보기 — " + doc.DisplayTitle;
        await ReadAsync();
    }

    /// <summary>문서의 쪽윤곽을 한글에서 다시 읽는다.</summary>
    private async Task ReadAsync()
    {
        // Returns at once with no document or while a read is running.
        if (_doc is not { } doc || _reading) return;
        _reading = true;
        Say("쪽윤곽을 읽는 중…");
        try
        {
            var report = await _source.ReadLayoutAsync(doc);
            // The user switched documents during the await; the result belongs to the old one and
            // is dropped.
            if (_doc?.Key != doc.Key) return;
            _report = report;
            _pages = report.Outline.Select(p => PageLayoutDrawing.Create(p)).ToList();
            // Fingerprints, the dimmed state and the highlight describe the old layout, so they
            // are reset along with the pages.
            _prints.Clear();
            _stale = false;
            _picked.Clear();
            Say($"{_pages.Count}쪽 · 문단을 누르면 한글의 그 자리로 옮깁니다.");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Say("쪽윤곽을 읽지 못했습니다: " + ex.Message);
        }
        finally
        {
            _reading = false;
        }
        // Polls even after a failed read, so the caret and status are redrawn.
        await TickAsync();
    }

    /// <summary>한글의 커서 쪽을 읽어 그 쪽을 따라가고, 쪽 글이 바뀌었으면 흐리게 보인다.</summary>
    private async Task TickAsync()
    {
        // Skipped when there is no document, a read or another poll is running, the window is
        // hidden or the source is busy; it still redraws so turned pages show.
        if (_doc is not { } doc || _reading || _ticking || !IsVisible || _source.Busy) { Draw(); return; }
        _ticking = true;
        try
        {
            var state = await _source.StateAsync(doc);
            _state = state;
            if (state is null) _message = "한글에서 이 문서를 찾지 못했습니다.";
            else if (!state.Active) _message = "다른 문서가 한글 앞에 있습니다.";
            else
            {
                _message = null;
                // 읽은 뒤 처음 본 쪽 글의 지문을 적어 두고, 달라지면 쪽윤곽을 다시 읽어야 한다.
                if (_prints.TryGetValue(state.Page, out var print)) _stale |= print != state.TextPrint;
                else if (_report is not null) _prints[state.Page] = state.TextPrint;
                // The view jumps only on a caret page change, not on every poll, so manual turning
                // survives until the caret moves.
                if (state.Page != _caretSeen)
                {
                    _caretSeen = state.Page;
                    _page = state.Page;
                }
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _message = "한글을 읽지 못했습니다: " + ex.Message;
        }
        finally
        {
            _ticking = false;
        }
        Draw();
    }

    private void Turn(int step)
    {
        if (_pages.Count == 0) return;
        // Clamped to the pages read; on page 10 of 10, a step of +1 stays on 10.
        _page = Math.Clamp(_page + step, 1, _pages.Count);
        Draw();
    }

    private void Draw()
    {
        if (_pages.Count == 0)
        {
            // With no pages, the canvas only shows the problem text, or else the current status
            // line.
            _canvas.Show(null!, null!, null!, 0, null, _picked, false, _message ?? _status.Text);
            return;
        }
        // Clamped again because a fresh read can return fewer pages than before.
        _page = Math.Clamp(_page, 1, _pages.Count);
        var shown = _pages[_page - 1];
        // The caret is marked only while the document is active in the word processor.
        var caretPage = _state is { Active: true } s ? s.Page : 0;
        // A paragraph key is looked up only when the caret is on the page being shown.
        var caret = caretPage == _page && _state is { } c ? PagePeekModel.CaretKey(shown, c.List, c.Paragraph) : null;
        // The neighbors are the previous and next pages when they exist. The view is dimmed when
        // the layout is out of date or the last poll had a problem.
        _canvas.Show(_page > 1 ? _pages[_page - 2] : null!, shown, _page < _pages.Count ? _pages[_page] : null!,
            caretPage, caret, _picked, _stale || _message is not null);
        if (_stale) Say("문서가 바뀌었습니다 — 「새로 읽기」로 쪽윤곽을 다시 읽으세요.");
        else if (_message is not null) Say(_message);
    }

    private async Task ClickAsync(Point at)
    {
        // Does nothing until a layout is read or when the click hits nothing.
        if (_doc is not { } doc || _report is not { } report || _canvas.HitTest(at) is not { } hit) return;
        string? why;
        LayoutNavigationTarget? target;
        // A page head or a spot with no paragraph key moves to the start of that page; otherwise
        // the move goes to the clicked paragraph, which is then highlighted.
        if (hit.Head || hit.Key is null)
        {
            target = PagePeekModel.PageStart(report, hit.Slot.Page, out why);
            _picked.Clear();
        }
        else
        {
            target = PagePeekModel.Target(report, hit.Slot.Page, hit.Key, out why);
            _picked.Clear();
            _picked.Add(hit.Key);
        }
        Draw();
        // When no position can be worked out, the reason from PagePeekModel is shown instead.
        if (target is null) { Say(why ?? "한글 위치를 모릅니다."); return; }
        try
        {
            var instruction = await _source.NavigateAsync(doc, target);
            // The source may return its own instruction text, which replaces the default message.
            Say(instruction ?? $"한글의 {target.Page}쪽 그 자리로 옮겼습니다.");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Say("한글로 옮기지 못했습니다: " + ex.Message);
        }
    }

    private async Task ShowHancomAsync()
    {
        if (_doc is not { } doc) return;
        try { await _source.ShowAsync(doc); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { Say("한글 창을 보이지 못했습니다: " + ex.Message); }
    }

    /// <summary>
    /// Also the fallback text that Draw shows on an empty canvas.
    /// </summary>
    private void Say(string text) => _status.Text = text;
}
