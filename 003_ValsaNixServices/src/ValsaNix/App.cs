using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ValsaNix.Services;
using ValsaNix.ViewModels;
using ValsaNix.Views;

namespace ValsaNix;

/// <summary>
/// MelnotorHWP-App.exe의 시작. 이미 떠 있는 앱이 제어 창구(<see cref="AppControl"/>)의 "show"에
/// 답하면 그 앱이 창을 앞으로 올리고 이 실행은 끝난다. 아니면 문서 목록을 쥔 개발자 창
/// (<see cref="Views.MainWindow"/>, 보이지 않아도 제어 창구를 연다)을 만들고, 트레이가 준 <c>--panel</c>이면
/// 도우미 패널(<see cref="AssistantWindow"/>)을, 아니면 개발자 창을 앱의 주 창으로 띄운다.
/// 스위치: --panel, --dev-window(패널과 함께 개발자 창도), --auto-agent, --no-auto-refresh-docs.
/// </summary>
public sealed class App : Application
{
    [STAThread]
    public static void Main(string[] args)
    {
        // 입력 막기 감시 모드(--input-lock-guard)는 떠 있는 앱에 넘기기 전에 본다.
        if (HancomInputLock.RunGuard(args))
            return;
        var show = new JsonObject
        {
            ["command"] = "show",
            ["args"] = new JsonArray(args.Select(a => (JsonNode?)JsonValue.Create(a)).ToArray()),
        };
        if (AppControl.Send(show, 1000) is { } reply && (bool?)reply["ok"] == true)
            return;
        new App().Run();
    }

    public App()
    {
        // 주 창(패널)을 닫으면 끝난다 — 숨은 개발자 창은 앱을 붙잡지 않는다.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        // 대화 화면의 단추 모양(ConversationView가 찾는다): 권하는 단추와 조용한 단추.
        Resources["Primary"] = ButtonStyle(Color.FromRgb(0x25, 0x63, 0xEB), Colors.White, Color.FromRgb(0x25, 0x63, 0xEB));
        Resources["Ghost"] = ButtonStyle(Colors.White, Color.FromRgb(0x1F, 0x23, 0x28), Color.FromRgb(0xE5, 0xE7, 0xEB));
    }

    private static Style ButtonStyle(Color back, Color ink, Color edge)
    {
        var style = new Style(typeof(Button));
        style.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(back)));
        style.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(ink)));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, new SolidColorBrush(edge)));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(10, 3, 10, 3)));
        style.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Hand));
        return style;
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var developer = new Views.MainWindow();
        var vm = (MainViewModel)developer.DataContext;
        developer.StartHostServices();
        if (e.Args.Contains("--panel"))
        {
            var panel = new AssistantWindow(new AssistantViewModel(vm), developer);
            MainWindow = panel;
            panel.Show();
            if (e.Args.Contains("--dev-window")) developer.Show();
        }
        else
        {
            MainWindow = developer;
            developer.Show();
        }
        // "update-restart"로 닫기 전에 떠 있던 개요·문서 보기 창을 다시 연다.
        Dispatcher.BeginInvoke(async () =>
        {
            await OutlineWindow.RestoreAsync(vm);
            await PagePeekWindow.RestoreAsync(vm);
        }, DispatcherPriority.Background);
    }
}
