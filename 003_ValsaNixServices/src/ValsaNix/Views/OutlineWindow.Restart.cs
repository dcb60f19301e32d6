/*
 * When the app closes, saves each open outline window's document path, filter and first picked
 * paragraph to a file. On the next start it reopens windows for the documents that are still
 * listed.
 */
using System.Text.Json.Nodes;

namespace ValsaNix.Views;

public sealed partial class OutlineWindow
{
    /// <summary>앱 종료 직전: 열린 개요 창의 문서·거르기·골라 둔 줄을 저장하고 정리한다.</summary>
    public static void SaveForRestart()
    {
        if (Open.Count == 0) return;
        // Documents without a full path are skipped. select is the topmost picked paragraph, or
        // null when nothing is picked.
        var items = new JsonArray(Open.Where(w => !string.IsNullOrEmpty(w._doc.FullName)).Select(w => (JsonNode)new JsonObject
        {
            ["path"] = w._doc.FullName, ["filter"] = w._filter,
            ["select"] = w.Picked.FirstOrDefault()?.Paragraph,
        }).ToArray());
        foreach (var w in Open) w.SavePlacement();
        try
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(RestoreFile, new JsonObject { ["at"] = DateTime.Now.ToString("o"), ["outline"] = items }.ToJsonString());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* 재기는 편의 기능이다 */ }
    }

    /// <summary>다시 시작 다음 기동: 저장된 개요를 현재 문서 목록에서 맞추어 다시 연다(열기만 한다).</summary>
    public static async Task RestoreAsync(ValsaNix.ViewModels.MainViewModel vm)
    {
        if (!File.Exists(RestoreFile)) return;
        JsonNode? saved;
        try { saved = JsonNode.Parse(File.ReadAllText(RestoreFile)); File.Delete(RestoreFile); }   // 한 번만 — 다음 실행까지 남기지 않는다
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException) { return; }
        // A missing or unparsable time, or one older than ten minutes, discards the saved list.
        if (!DateTime.TryParse((string?)saved?["at"], out var at) || DateTime.Now - at > TimeSpan.FromMinutes(10)) return;
        // The document list is refreshed first, then saved paths are matched case-insensitively.
        if (vm.RefreshCommand.CanExecute(null)) await vm.RefreshCommand.ExecuteAsync(null);
        foreach (var n in saved?["outline"]?.AsArray() ?? new JsonArray())
        {
            var path = (string?)n?["path"];
            if (vm.Documents.FirstOrDefault(d => string.Equals(d.FullName, path, StringComparison.OrdinalIgnoreCase)) is { } doc)
                new OutlineWindow(doc, (int?)n!["filter"] ?? 0, (int?)n["select"]).Show();
        }
    }
}
