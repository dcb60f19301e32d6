/*
 * Builds the outline window for one document: a toolbar, the row list, a side column with level
 * cards and details, and a footer with the status line and key hints. The constructor wires the
 * controls to the behaviour methods. Filter, search and fold changes call ShowList; selection
 * changes call ShowDetail and a debounced reveal; keys and menus call AdjustAsync, Step and
 * UndoAsync; Loaded starts the first plan read. Each window owns its AssistantAgent and dock
 * helper, registers itself in Open, and releases them when closed. The internal members at the end
 * expose drawn state and single actions without the mouse.
 */
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ValsaNix.Models;
using ValsaNix.Services;

namespace ValsaNix.Views;

/// <summary>
/// 개요 기여자 창 ([0A-PAR-071]). 판정과 근거는 코어가 만들고, 이 창은 그것을 줄마다 보이며
/// 조정·적용은 코어의 도구를 불러 한다.
/// </summary>
public sealed partial class OutlineWindow : Window
{
    // 이 식구의 글꼴: 본문·제목은 흑색 계열, 보조 글은 회색, 경고만 붉게.
    private static readonly Brush Ink = Rgb(31, 41, 55), Sub = Rgb(107, 114, 128), Faint = Rgb(161, 161, 170);
    private static readonly Brush Blue = Rgb(37, 99, 235), BlueBack = Rgb(238, 243, 255);
    private static readonly Brush Amber = Rgb(180, 83, 9), AmberBack = Rgb(254, 243, 199), Red = Rgb(220, 38, 38), RedBack = Rgb(254, 242, 242);
    private static readonly Brush Line = Rgb(229, 231, 235), Here = Rgb(236, 253, 245), SideBack = Rgb(249, 250, 251);
    // 여러 장이 떠 있을 수 있다.
    private static readonly List<OutlineWindow> Open = new();

    private readonly HwpDocumentInfo _doc;
    private readonly AssistantAgent _host;
    private readonly HancomDock _dock;
    /// <summary>
    /// Replaced as a whole list by each plan read, never edited in place.
    /// </summary>
    private List<Row> _rows = new();
    private readonly ListBox _list;
    private readonly StackPanel _levels, _detail;
    private readonly TextBlock _status;
    private readonly TextBox _find;
    private readonly CheckBox _subtree, _others, _follow;
    private readonly ToggleButton _docked, _pin;
    private readonly RadioButton[] _filters;
    /// <summary>
    /// Debounces reveal: every selection change restarts the 250 ms timer, so the editor moves only
    /// once the selection has settled.
    /// </summary>
    private readonly DispatcherTimer _revealTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };

    /// <summary>
    /// Polls the editor caret every 2 s while following is checked.
    /// </summary>
    private readonly DispatcherTimer _followTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Ids of folded rows. These persist across plan reads and are cleared by Step when its target
    /// is hidden, or by 'expand all'.
    /// </summary>
    private readonly HashSet<string> _collapsed = new();
    /// <summary>
    /// Paragraph number and text prefix for each adjustment, most recent on top.
    /// </summary>
    private readonly Stack<(int Paragraph, string Expected)> _undo = new();
    /// <summary>
    /// Maps row id to list item, only for rows drawn in the last ShowList.
    /// </summary>
    private readonly Dictionary<string, ListBoxItem> _items = new();
    private JsonArray? _levelData;
    /// <summary>
    /// Set by each plan read and sent with apply.
    /// </summary>
    private string? _planId;
    /// <summary>
    /// Set from the last apply reply and cleared by restore.
    /// </summary>
    private string? _checkpoint;
    private Button? _applyButton, _restoreButton;
    /// <summary>
    /// _busy is the Run guard. _selected records that select_document has been done on this
    /// window's agent.
    /// </summary>
    private bool _busy, _selected;
    /// <summary>
    /// 0 shows all rows, 1 different rows and 2 rows needing review, matching the index in
    /// _filters.
    /// </summary>
    private int _filter;
    /// <summary>
    /// _revealed is the paragraph last shown in the editor. _restoreSelection is a paragraph to
    /// select on the first redraw only.
    /// </summary>
    private int? _revealed, _restoreSelection;
    /// <summary>
    /// Id of the row highlighted as the caret location.
    /// </summary>
    private string? _here;
    /// <summary>
    /// Changes that make a row eligible for apply. Unlike Off, this also includes marker and
    /// leadingSpaces.
    /// </summary>
    private static readonly string[] ApplyFields = { "marker", "style", "size", "bold", "face", "leadingSpaces" };
    // M-B: 번호 꼴 표시는 보라.
    private static readonly Brush Violet = Rgb(109, 40, 217), VioletBack = Rgb(245, 243, 255);
    /// <summary>마지막 적용의 응답.</summary>
    internal JsonNode? LastApply { get; private set; }
    /// <summary>마지막 되돌리기의 응답.</summary>
    internal JsonNode? LastRestore { get; private set; }

    public OutlineWindow(HwpDocumentInfo doc, int filter = 0, int? select = null)
    {
        // Each window has its own agent, disposed when the window closes.
        _host = new AssistantAgent(cwd: null, "jalvera-outline-window");
        _list = new ListBox
        {
            SelectionMode = SelectionMode.Extended,
            BorderThickness = new Thickness(0),
            Background = Brushes.White,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        _levels = new StackPanel { Margin = new Thickness(10, 8, 10, 4) };
        _detail = new StackPanel { Margin = new Thickness(10, 4, 10, 10) };
        _status = T("", color: Sub);
        _find = new TextBox { Width = 140, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 8, 0), ToolTip = "제목 글로 거르기 (Ctrl+F)" };
        _subtree = new CheckBox { Content = T("하위 포함"), IsChecked = true, Margin = new Thickness(0, 6, 0, 0) };
        _others = new CheckBox { Content = T("제목 아닌 줄도"), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        _follow = new CheckBox { Content = T("한글 커서 따라가기"), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, ToolTip = "한글에서 커서가 있는 장을 목록에서 밝게 표시합니다(2초마다 커서를 읽음)" };
        _docked = new ToggleButton { Content = T("붙이기"), ToolTip = "한글 창 옆에 붙어 따라다닙니다", Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(2, 0, 2, 0) };
        _pin = new ToggleButton { Content = T("📌"), ToolTip = "다른 창 위에 두기", Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(2, 0, 2, 0) };
        _doc = doc;
        _restoreSelection = select;
        _dock = new HancomDock(this);
        Title = "개요 — " + (string.IsNullOrEmpty(doc.FileName) ? "(새 문서)" : doc.FileName);
        Width = 1080;
        Height = 780;
        MinWidth = 760;
        MinHeight = 460;
        FontFamily = new FontFamily("Malgun Gothic, Segoe UI");
        Background = Brushes.White;
        // Runs after the default and minimum sizes are set, so a saved size is checked against
        // MinWidth and MinHeight. It also runs before the toggle handlers below are attached.
        RestorePlacement();
        _pin.Checked += (_, _) => Topmost = true;
        _pin.Unchecked += (_, _) => Topmost = false;
        _docked.Checked += (_, _) => DockBeside();
        _docked.Unchecked += (_, _) => _dock.Undock();
        _filters = new[] { "전체", "다른 것", "확인 필요" }.Select((f, i) =>
        {
            // IsChecked is set before Checked is subscribed, so building the radios draws nothing
            // yet.
            var b = new RadioButton { Content = T(f), GroupName = "of", IsChecked = i == filter, Margin = new Thickness(4, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center };
            b.Checked += (_, _) => { _filter = i; ShowList(); };
            return b;
        }).ToArray();
        // Set directly, because the initial radio check did not run its handler.
        _filter = filter;
        _others.Checked += (_, _) => ShowList();
        _others.Unchecked += (_, _) => ShowList();
        _find.TextChanged += (_, _) => ShowList();
        _follow.Checked += (_, _) => _followTimer.Start();
        // Unchecking also clears the caret highlight.
        _follow.Unchecked += (_, _) => { _followTimer.Stop(); MarkHere(null); };
        _followTimer.Tick += async (_, _) => await FollowAsync();

        var tools = new WrapPanel { Margin = new Thickness(10, 8, 10, 6) };
        tools.Children.Add(Button("새로 읽기", LoadAsync));
        tools.Children.Add(T("   찾기", color: Sub));
        tools.Children.Add(_find);
        tools.Children.Add(T("거르기:", color: Sub));
        foreach (var b in _filters) tools.Children.Add(b);
        tools.Children.Add(_others);
        tools.Children.Add(_follow);
        tools.Children.Add(T("   ", Sub));
        tools.Children.Add(_docked);
        tools.Children.Add(_pin);
        tools.Children.Add(Button("내보내기 ▾", ExportMenu));
        _applyButton = Button("일반화 적용", () => ApplyAsync(true));
        _applyButton.ToolTip = "계획(번호 꼴·대표 모양·앞 공백)을 한글 문서에 적용합니다. 확인 필요 줄은 골라 둔 것만. 한글 창은 저장하지 않고, 「적용 되돌리기」로 통째 되돌립니다.";
        _restoreButton = Button("적용 되돌리기", RestoreAsync);
        // Stays disabled until an apply returns a checkpoint.
        _restoreButton.IsEnabled = false;
        tools.Children.Add(_applyButton);
        tools.Children.Add(_restoreButton);
        // The detail pane updates at once, while the reveal waits for the debounce timer.
        _list.SelectionChanged += (_, _) =>
        {
            ShowDetail();
            _revealTimer.Stop();
            _revealTimer.Start();
        };
        _revealTimer.Tick += async (_, _) => { _revealTimer.Stop(); await RevealAsync(); };
        _list.PreviewKeyDown += async (_, e) =>
        {
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            // Enter clears _revealed to force a reveal of the same row.
            if (e.Key == Key.Enter) { e.Handled = true; _revealed = null; await RevealAsync(); return; }

            if (e.Key == Key.Tab)
            {
                e.Handled = true;
                // Tab demotes and Shift+Tab promotes. Handling the key stops focus from leaving
                // the list.
                await AdjustAsync(shift ? "promote" : "demote");
                return;
            }
            // Delete: 제목을 본문으로 내리는 코어 조정.
            if (e.Key is Key.Delete) { e.Handled = true; await AdjustAsync("notHeading"); return; }
            // [OL] ←는 접기, →는 펴기(Windows 파일 탐색기 감각). 제치기는 위 Tab/Shift+Tab.
            if (e.Key is Key.Left or Key.Right && _list.SelectedItem is ListBoxItem held
                && held.Tag is Row heldRow && HasChildren(heldRow))
            {
                // Only rows with children fold. On other rows the arrows keep their normal list
                // behaviour.
                e.Handled = true;
                if (e.Key == Key.Left) _collapsed.Add(heldRow.Id); else _collapsed.Remove(heldRow.Id);
                ShowList();
            }
        };
        PreviewKeyDown += async (_, e) =>
        {
            // F8 steps forward and Shift+F8 steps back, at window level so it works from any
            // control.
            if (e.Key == Key.F8) { e.Handled = true; Step((Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? -1 : +1); return; }
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0 && e.Key == Key.F) { e.Handled = true; _find.Focus(); _find.SelectAll(); return; }
            // Ctrl+Z는 찾기 칸의 글 되돌리기와 겹친다 — 글 칸에 있을 때는 글 되돌리기에 맡긴다.
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0 && e.Key == Key.Z && !_find.IsKeyboardFocused)
            {
                e.Handled = true;
                await UndoAsync();
            }
            else if (e.Key == Key.Escape && _find.IsKeyboardFocused)
            {
                e.Handled = true;
                _find.Text = "";
                _list.Focus();
            }
        };

        // Menu entries act on the selection at the time they are clicked.
        _list.ContextMenu = Menu();
        ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Disabled);
        var side = new StackPanel();
        side.Children.Add(T("  수준별 모양 — 누르면 그 수준 줄을 모두 고릅니다", Sub, 11));
        side.Children.Add(_levels);
        side.Children.Add(new Border { BorderBrush = Line, BorderThickness = new Thickness(0, 1, 0, 0), Margin = new Thickness(10, 4, 10, 6) });
        side.Children.Add(_detail);
        var sideScroller = new ScrollViewer { Content = side, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Background = SideBack };
        var split = new Grid();
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The side column has a fixed width; the list takes the rest.
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(330) });
        var side2 = new Border { BorderBrush = Line, BorderThickness = new Thickness(1, 0, 0, 0), Child = sideScroller };
        Grid.SetColumn(side2, 1);
        split.Children.Add(_list);
        split.Children.Add(side2);

        var foot = new DockPanel { Margin = new Thickness(10, 4, 10, 6) };
        var keys = new StackPanel { Orientation = Orientation.Horizontal };
        keys.Children.Add(Button("◀ 이전 다른 것", () => { Step(-1); return Task.CompletedTask; }));
        keys.Children.Add(Button("다음 다른 것 ▶", () => { Step(+1); return Task.CompletedTask; }));
        keys.Children.Add(T("  F8 · Tab 내리기 · Shift+Tab 올리기 · Delete 개요 아님 · ←→ 접기 · Ctrl+Z 되돌리기", Faint, 11));
        DockPanel.SetDock(keys, Dock.Right);
        foot.Children.Add(keys);
        foot.Children.Add(_status);
        var root = new DockPanel();
        DockPanel.SetDock(tools, Dock.Top);
        root.Children.Add(tools);
        var headRow = new Border { BorderBrush = Line, BorderThickness = new Thickness(0, 1, 0, 0) };
        DockPanel.SetDock(headRow, Dock.Top);
        root.Children.Add(headRow);
        DockPanel.SetDock(foot, Dock.Bottom);
        root.Children.Add(foot);
        // Added last so it fills the DockPanel space left by the toolbar and footer.
        root.Children.Add(split);
        Content = root;

        // Shows the empty-selection hint before any plan is read.
        ShowDetail();
        Loaded += async (_, _) =>
        {
            // The docked state restored from placement takes effect here, because the toggle was
            // set before its Checked handler was attached.
            if (_docked.IsChecked == true) DockBeside();
            await LoadAsync();
        };
        Open.Add(this);
        // Placement is saved on Closing. Closed then unregisters the window, stops the follow
        // timer and disposes the dock and the agent.
        Closing += (_, _) => SavePlacement();
        Closed += async (_, _) =>
        {
            Open.Remove(this);

            _followTimer.Stop();
            _dock.Dispose();
            await _host.DisposeAsync();
        };
    }

    private static SolidColorBrush Rgb(byte r, byte g, byte b) => new(Color.FromRgb(r, g, b));

    /// <summary>
    /// bold gives SemiBold; the list title sets Bold itself, which is what Listed tests for.
    /// </summary>
    private static TextBlock T(string text, Brush? color = null, double? size = null, bool bold = false) => new()
    {
        Text = text,
        Foreground = color ?? Ink,
        FontSize = size ?? 12.5,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        VerticalAlignment = VerticalAlignment.Center,
    };

    private Button Button(string text, Func<Task> click)
    {
        var b = new Button { Content = T(text), Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(2, 0, 2, 0) };
        b.Click += async (_, _) => await click();
        return b;
    }

    private ContextMenu Menu()
    {
        var menu = new ContextMenu();
        void item(string text, Func<Task> act)
        {
            var mi = new MenuItem { Header = T(text) };
            mi.Click += async (_, _) => await act();
            menu.Items.Add(mi);
        }

        item("한글에서 보기 (Enter)", async () => { _revealed = null; await RevealAsync(); });
        menu.Items.Add(new Separator());
        item("↑ 올리기 (Shift+Tab)", () => AdjustAsync("promote"));
        item("↓ 내리기 (Tab)", () => AdjustAsync("demote"));
        item("개요 아님 (Delete)", () => AdjustAsync("notHeading"));

        // [OL] 고른 줄 가운데 제안이 있는 줄만 받아들인다(작업 ④).
        item("제안대로", AcceptSuggestionsAsync);
        item("조정 지우기", () => AdjustAsync("clear"));
        menu.Items.Add(new Separator());
        item("모두 펼치기", () => { _collapsed.Clear(); ShowList(); return Task.CompletedTask; });
        // [OL] 대제목(수준 1)만 남겨 책의 골격을 한눈에 본다.
        item("1수준만 보기(모두 접기)", () =>
        {
            // Folds only level-1 rows that have children.
            foreach (var h in _rows.Where(r => r.After == 1 && HasChildren(r))) _collapsed.Add(h.Id);
            ShowList();
            return Task.CompletedTask;
        });
        return menu;
    }

    private Task ExportMenu()
    {
        // Opens at the mouse position, not under the toolbar button.
        var menu = new ContextMenu { PlacementTarget = this, Placement = PlacementMode.MousePoint };
        foreach (var ext in new[] { ".json", ".csv" })
        {
            var mi = new MenuItem { Header = T(ext == ".json" ? "JSON으로 (fixtures·디버깅)" : "CSV로 (표 프로그램)") };
            mi.Click += async (_, _) => await ExportAsync(ext);
            menu.Items.Add(mi);
        }

        menu.IsOpen = true;
        return Task.CompletedTask;
    }

    /// <summary>[0A-FLOW-001] 창 자리·크기·제치기 상태 — 앱 로컬에만 둔다.</summary>
    private static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalreRel", "JalveRa");
    private static readonly string RestoreFile = Path.Combine(Folder, "app-restore.json");
    private static readonly string PlacementFile = Path.Combine(Folder, "outline-window.json");

    internal IReadOnlyList<Row> Rows => _rows;

    internal string StatusText => _status.Text;

    internal bool Busy => _busy;

    /// <summary>목록에 그려진 줄 — 들여쓰기·글자 크기·굵기·글색.</summary>
    internal IEnumerable<(Row Row, double Indent, double Size, bool Bold, Brush Color)> Listed =>
        _list.Items.OfType<ListBoxItem>().Select(i =>
        {
            // The row layout is fixed: Margin.Left is the indent and the last TextBlock is the
            // title, since the toggle comes first and the badges are in a StackPanel.
            var row = (DockPanel)i.Content;
            var text = row.Children.OfType<TextBlock>().Last();
            return ((Row)i.Tag, row.Margin.Left, text.FontSize, text.FontWeight == FontWeights.Bold, text.Foreground);
        });

    internal Task SelectAndAdjust(int paragraph, string op)
    {
        _list.SelectedItems.Clear();
        // Selects only drawn rows with that paragraph number.
        foreach (var item in _list.Items.OfType<ListBoxItem>().Where(i => ((Row)i.Tag).Paragraph == paragraph)) item.IsSelected = true;
        // Turns the subtree option off so only the selected row moves.
        _subtree.IsChecked = false;
        return AdjustAsync(op);
    }

    internal Task Undo() => UndoAsync();

    internal void Next() => Step(1);

    internal Row? SelectedRow => _list.SelectedItem is ListBoxItem { Tag: Row r } ? r : null;

    internal void Fold(int paragraph)
    {
        // Folds the first row with that paragraph number, if any.
        if (_rows.FirstOrDefault(r => r.Paragraph == paragraph) is { } row)
        {
            _collapsed.Add(row.Id);
            ShowList();
        }
    }

    internal int ListedCount => _list.Items.Count;

    internal Task ChooseKind(int level, string kind) => Run("번호 꼴 기록 중", async () =>
    {
        await CallAsync("outline_level_style", new JsonObject { ["level"] = level, ["markerKind"] = kind });
        await ReadPlanAsync();
    });

    internal Task ClearLevel(int level) => Run("대표 모양 되돌리는 중", async () =>
    {
        await CallAsync("outline_level_style", new JsonObject { ["level"] = level, ["clear"] = true });
        await ReadPlanAsync();
    });

    internal void UnfoldAll()
    {
        _collapsed.Clear();
        ShowList();
    }

    /// <summary>첫 수준 카드의 설명 줄 첫 글 조각.</summary>
    internal System.Windows.Documents.Inline? FirstLevelCardRun =>
        _levels.Children.OfType<Border>().FirstOrDefault()?.Child is StackPanel card && card.Children.Count > 1 && card.Children[1] is DockPanel line
            ? line.Children.OfType<TextBlock>().FirstOrDefault()?.Inlines.FirstInline
            : null;
}
