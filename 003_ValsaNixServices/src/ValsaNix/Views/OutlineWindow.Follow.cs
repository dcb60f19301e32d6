using System.Text.Json.Nodes;

namespace ValsaNix.Views;

public sealed partial class OutlineWindow
{
    /// <summary>읽고 고르기 중이 아니면 한글 커서가 있는 줄을 확인해 목록을 밝힌다.</summary>
    private async Task FollowAsync()
    {
        if (_busy || !IsVisible) return;
        try
        {
            var selection = await CallAsync("get_selection", new JsonObject());
            var pos = selection?["caret"] ?? selection?["start"];
            if ((int?)pos?["list"] != 0 || (int?)pos?["paragraph"] is not int at) return;
            var row = _rows.LastOrDefault(r => r.After is not null && r.Paragraph <= at);
            MarkHere(row?.Id);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException) { }  // 표시만 하는 기능이라 조용히 넘긴다
    }
}
