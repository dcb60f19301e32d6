using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using ValsaNix.ViewModels;

namespace ValsaNix.Views;

/// <summary>
/// 도우미 패널: 트레이가 <c>--panel</c>로 띄운 앱의 주 창. <see cref="ConversationView"/>로
/// <see cref="AssistantViewModel"/>의 대화를 보이고, 끌어 놓으면 한글 창 옆에 붙는다 — 끄는 동안은
/// <see cref="LiveSnap"/>이 붙을 자리를 미리 보이고, 붙은 뒤에는 <see cref="HancomDock"/>이 한글을 따라간다.
/// </summary>
public partial class AssistantWindow : Window
{
    private const int WM_SIZING = 0x0214, WM_MOVING = 0x0216, WM_ENTERSIZEMOVE = 0x0231, WM_EXITSIZEMOVE = 0x0232;

    private readonly AssistantViewModel _vm;
    private readonly MainWindow _developer;
    private readonly HancomDock _dock;
    private readonly LiveSnap _snap;
    private HancomDock.RECT _grab;
    private bool _moving, _sized;

    /// <param name="developer">같은 문서 목록을 쓰는 개발자 창(숨어 있어도 제어 창구를 연다).</param>
    public AssistantWindow(AssistantViewModel vm, MainWindow developer)
    {
        InitializeComponent();
        DataContext = _vm = vm;
        _developer = developer;
        _dock = new HancomDock(this);
        _snap = new LiveSnap(_dock, () => Pid);
        _dock.DockedChanged += docked =>
        {
            _vm.Docked = docked;
            _vm.DockZone = docked ? _dock.Zone : "none";
        };
        SourceInitialized += (_, _) => HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(WndProc);
        // 창 폭으로 모양을 정한다: 넓으면 기능 목록을 옆에, 보통이면 칸으로, 좁으면 대화만.
        SizeChanged += (_, _) => _vm.Mode = ActualWidth >= 760 ? "wide" : ActualWidth < 400 ? "narrow" : "medium";
        vm.Main.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.SelectedDocument)) FollowDocument();
        };
        Loaded += async (_, _) =>
        {
            await _vm.RefreshPlaceAsync();
            await _vm.OfferAgentsAsync();
        };
        // 한글에서 돌아오면 커서 자리를 다시 읽는다 — 요청은 그 자리를 함께 보낸다.
        Activated += async (_, _) => await _vm.RefreshPlaceAsync();
        Closed += (_, _) =>
        {
            _dock.Dispose();
            _vm.ReleaseUserLock();
        };
    }

    private int Pid => _vm.Main.SelectedDocument?.AppProcessId ?? 0;

    /// <summary>한글과 함께 다니기(PinMode "hancom"): 붙어 있는 동안 고른 문서가 다른 한글에 있으면 그 창 옆으로 옮겨 붙는다.</summary>
    private void FollowDocument()
    {
        if (_vm.PinMode == "hancom" && _dock.Docked && Pid > 0 && _dock.DockedProcessId != Pid)
            _dock.Dock(Pid, animate: true);
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        switch (msg)
        {
            case WM_ENTERSIZEMOVE:
                GetWindowRect(hwnd, out _grab);
                _moving = _sized = false;
                break;
            case WM_MOVING:
                // 첫 움직임에서 끌기가 시작된다(크기 바꾸기에는 붙을 자리를 찾지 않는다). 자리를 고정했으면 잡은 자리에 둔다.
                if (!_moving)
                {
                    _moving = true;
                    if (!_vm.PositionLocked) _snap.Begin(_grab);
                }
                var proposed = Marshal.PtrToStructure<HancomDock.RECT>(lParam);
                Marshal.StructureToPtr(_vm.PositionLocked ? _grab : _snap.Moving(proposed), lParam, false);
                handled = true;
                return 1;
            case WM_SIZING:
                _sized = true;
                break;
            case WM_EXITSIZEMOVE:
                if (_moving && !_vm.PositionLocked)
                {
                    var (decision, moved) = _snap.End();
                    if (moved) _dock.UserMoved(Pid, decision, useDecided: true);
                    _vm.DockZone = _dock.Docked ? _dock.Zone : "none";
                }
                else if (_sized && _dock.Docked)
                {
                    // 붙은 채 폭을 바꾸면 그 폭을 붙을 때의 폭으로 삼는다.
                    _dock.Refresh();
                }
                _moving = _sized = false;
                break;
        }
        return 0;
    }

    private void MenuButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement button && button.ContextMenu is { } menu)
        {
            menu.PlacementTarget = button;
            menu.IsOpen = true;
        }
    }

    private void OriginalForm_Click(object sender, RoutedEventArgs e) => _developer.OpenOriginalForm();

    private void DeveloperWindow_Click(object sender, RoutedEventArgs e) => _developer.ShowDeveloperWindow();

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hwnd, out HancomDock.RECT rect);
}
