using System.Text.Json.Nodes;
using System.Windows;

namespace ValsaNix.Views;

public sealed partial class OutlineWindow
{
    /// <summary>창 자리를 복원한다 — 화면 밖이면 자리는 되살리지 않는다.</summary>
    private void RestorePlacement()
    {
        try
        {
            if (!File.Exists(PlacementFile) || JsonNode.Parse(File.ReadAllText(PlacementFile)) is not { } p) return;
            var left = (double?)p["left"] ?? double.NaN; var top = (double?)p["top"] ?? double.NaN;
            var w = (double?)p["width"] ?? Width; var h = (double?)p["height"] ?? Height;   // [0A-FIX-03] 크기도 되살린다
            // 두 화면 배치가 바뀌었을 수 있으니 모든 화면 전체로 잰다(SystemParameters.WorkArea는
            // 주 화면뿐이라 보조 화면의 좌표를 밀어냈다 — 강한 재독 D1).
            var all = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
            if (!double.IsNaN(left) && all.IntersectsWith(new Rect(left, top, w, 40)))
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = left; Top = top;
            }
            if (w >= MinWidth && h >= MinHeight) { Width = w; Height = h; }
            _pin.IsChecked = (bool?)p["pinned"] == true;
            _docked.IsChecked = (bool?)p["docked"] == true;
            _follow.IsChecked = (bool?)p["follow"] == true;
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException) { /* 자리가 없어도 창은 연다 */ }
    }

    private void SavePlacement()
    {
        try
        {
            // 최대화 중이면 복원 경계를 남긴다.
            var bounds = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
            Directory.CreateDirectory(Folder);
            File.WriteAllText(PlacementFile, new JsonObject
            {
                ["left"] = bounds.Left, ["top"] = bounds.Top, ["width"] = bounds.Width, ["height"] = bounds.Height,
                ["pinned"] = _pin.IsChecked == true,
                ["docked"] = _docked.IsChecked == true,
                ["follow"] = _follow.IsChecked == true,
            }.ToJsonString());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* 자리는 편의이지 갱신의 조건이 아니다 */ }
    }
}
