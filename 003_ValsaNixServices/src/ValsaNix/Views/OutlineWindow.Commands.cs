/*
 * Commands that change the outline judgement through the core tools: a modal editor for a level's
 * representative look, per-row adjustments with an undo stack, accepting suggestions, export, and
 * revealing a row in the editor. Each change runs inside Run and ends with ReadPlanAsync, so the
 * list is redrawn from the core's new plan rather than patched locally. Adjustments name a
 * paragraph by its number plus the first 20 characters of its trimmed text. The same pair is
 * pushed onto _undo so UndoAsync can address it later.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace ValsaNix.Views;

public sealed partial class OutlineWindow
{
    /// <summary>이 수준의 대표 모양을 묻는 작은 창을 열고, 고르면 대표로 기록한다([OL-NEST-02]).</summary>
    private Task EditLevelAsync(int level, JsonNode? style)
    {
        // The dialog is modal. Only the OK button sets save, so closing it any other way records
        // nothing.
        var dialog = new Window
        {
            Title = $"{level}수준 대표 모양",
            Owner = this, Width = 360, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize, Background = Brushes.White, FontFamily = FontFamily,
        };
        var name = new TextBox { Text = (string?)style?["styleName"] ?? "", Margin = new Thickness(0, 2, 0, 8) };
        var face = new TextBox { Text = (string?)style?["face"] ?? "", Margin = new Thickness(0, 2, 0, 8) };
        var size = new TextBox { Text = ((double?)style?["sizePt"])?.ToString() ?? "", Margin = new Thickness(0, 2, 0, 8) };
        var bold = new CheckBox { Content = T("굵게"), IsChecked = (bool?)style?["bold"] == true, Margin = new Thickness(0, 2, 0, 10) };
        var save = false;
        var ok = new Button { Content = T("이 모양으로"), Padding = new Thickness(12, 3, 12, 3), IsDefault = true };
        ok.Click += (_, _) => { save = true; dialog.Close(); };
        var panel = new StackPanel { Margin = new Thickness(14) };
        panel.Children.Add(T("스타일 이름", Sub, 11)); panel.Children.Add(name);
        panel.Children.Add(T("글꼴 (비우면 그대로)", Sub, 11)); panel.Children.Add(face);
        panel.Children.Add(T("크기 (pt)", Sub, 11)); panel.Children.Add(size);
        panel.Children.Add(bold); panel.Children.Add(ok);
        dialog.Content = panel;
        dialog.ShowDialog();
        if (!save) return Task.CompletedTask;
        return Run("대표 모양 기록 중", async () =>
        {
            // bold is always sent. An empty name or face is left out, and the size is sent only
            // when it parses to a positive number.
            var args = new JsonObject { ["level"] = level, ["bold"] = bold.IsChecked == true };
            if (name.Text.Trim().Length > 0) args["styleName"] = name.Text.Trim();
            if (face.Text.Trim().Length > 0) args["face"] = face.Text.Trim();
            if (double.TryParse(size.Text.Trim(), out var pt) && pt > 0) args["sizePt"] = pt;
            await CallAsync("outline_level_style", args);
            await ReadPlanAsync();
        });
    }

    /// <summary>기록할 글 — 줄 글의 앞 20자.</summary>
    private static string Expected(Row r) => r.Text.Trim().Length <= 20 ? r.Text.Trim() : r.Text.Trim()[..20];

    /// <summary>고른 줄에 수동 조정을 건다 — 목록을 다시 읽어 바뀐 줄을 보여 준다([0A-PAR-071]).</summary>
    private Task AdjustAsync(string op, int? setLevel = null) => Run("조정 기록 중", async () =>
    {
        // For clear, only rows that already carry a user adjustment or an accepted suggestion
        // (OL060, OL061) are targeted.
        var targets = Picked.Where(r => op != "clear" || r.Rule is "OL060" or "OL061").ToList();
        if (targets.Count == 0) { _status.Text = op == "clear" ? "고른 줄에 조정이 없습니다." : "먼저 목록에서 줄을 고르세요."; return; }
        var subtree = op is "promote" or "demote" && _subtree.IsChecked == true;
        // With the subtree option, a picked row that Under finds beneath an earlier picked row is
        // dropped, because moving the parent already moves it. Example: parent level 2 at
        // paragraph 10, rows 11 to 13 at levels 3, 4 and 3, so paragraph 14 counts as under it; a
        // level 2 at 12 would break the run.
        if (subtree) targets = targets.Where((r, i) => !targets.Take(i).Any(up => Under(up, r))).ToList();  // 함께 올라간 하위는 두 번 받지 않는다
        // 아래 끝부터 건다: 앞줄이 들여쓰기를 바꿔도 뒷줄의 계획 행 좌표가 흔들리지 않는다.
        foreach (var r in targets.AsEnumerable().Reverse())
        {
            var args = new JsonObject { ["paragraph"] = r.Paragraph, ["expectedText"] = Expected(r), ["op"] = op };
            if (op == "setLevel") args["level"] = setLevel;
            if (op is "promote" or "demote") args["subtree"] = subtree;
            await CallAsync("outline_adjust", args);
            // Rows are pushed bottom first, so the first undo reverts the topmost row. A multi-row
            // change needs one undo per row, and clear is never pushed.
            if (op != "clear") _undo.Push((r.Paragraph, Expected(r)));
        }
        await ReadPlanAsync();
    });

    /// <summary>r이 up의 하위로 함께 움직이는 줄인지 본다.</summary>
    private bool Under(Row up, Row r) =>
        up.After is int top && r.Paragraph > up.Paragraph && _rows.Where(x => x.Paragraph > up.Paragraph && x.Paragraph < r.Paragraph).All(x => x.After > top);

    private Task UndoAsync() => Run("되돌리는 중", async () =>
    {
        // Each call undoes only one paragraph's last adjustment. An empty stack just sets a status
        // message.
        if (!_undo.TryPop(out var last)) { _status.Text = "되돌릴 조정이 없습니다."; return; }
        await CallAsync("outline_adjust", new JsonObject { ["paragraph"] = last.Paragraph, ["expectedText"] = last.Expected, ["op"] = "undo" });
        await ReadPlanAsync();
        _status.Text = $"본문 문단 {last.Paragraph}의 마지막 조정을 되돌렸습니다. · " + _status.Text;
    });

    private Task AcceptSuggestionsAsync() => Run("제안 받아들이는 중", async () =>
    {
        // 제안이 있는 줄만 적용한다 — 없는 줄을 고르면 clear로 적혀 할 일을 안 한다(작업 ④).
        var targets = Picked.Where(r => r.RequestKey is not null).ToList();
        if (targets.Count == 0) { _status.Text = "고른 줄에 받아들일 제안이 없습니다."; return; }
        foreach (var r in targets)
        {
            var args = new JsonObject { ["paragraph"] = r.Paragraph, ["expectedText"] = Expected(r),
                ["source"] = "llm-suggestion", ["requestKey"] = r.RequestKey };
            // A heading suggestion becomes setLevel with its level; anything else becomes
            // notHeading. source and requestKey are sent along.
            if (r.SuggestHeading == true) { args["op"] = "setLevel"; args["level"] = r.SuggestLevel; }
            else args["op"] = "notHeading";
            await CallAsync("outline_adjust", args);
            _undo.Push((r.Paragraph, Expected(r)));
        }
        await ReadPlanAsync();
    });

    private async Task ExportAsync(string extension)
    {
        // The save dialog comes before Run, so a cancel makes no tool call.
        var dialog = new SaveFileDialog { FileName = "개요-" + Path.GetFileNameWithoutExtension(_doc.FileName) + extension, Filter = extension == ".csv" ? "CSV|*.csv" : "JSON|*.json" };
        if (dialog.ShowDialog(this) != true) return;
        await Run("내보내는 중", async () =>
        {
            // 확장자로 형식이 정해진다 — csv는 평평한 표, json은 줄 하나의 fixture(핵심 G-OUTLINE-01) 묶음.
            var plan = await CallAsync("outline_plan", new JsonObject { ["saveTo"] = dialog.FileName });
            _status.Text = $"내보냄: {dialog.FileName} ({plan?["rows"]}줄)";
        });
    }

    /// <summary>고른 줄 하나를 한글에서 보여 준다.</summary>
    private async Task RevealAsync()
    {
        // Acts only when exactly one row is selected and it is not the paragraph revealed last, so
        // repeated timer ticks on the same selection do nothing. Enter and the menu clear
        // _revealed to force a reveal.
        if (_busy || _list.SelectedItems.Count != 1 || _list.SelectedItem is not ListBoxItem item || item.Tag is not Row r || r.Paragraph == _revealed) return;
        _revealed = r.Paragraph;
        // On failure _revealed is reset so the same row can be tried again.
        try { await CallAsync("reveal", new JsonObject { ["list"] = 0, ["paragraph"] = r.Paragraph }); }
        catch (Exception ex) { _status.Text = "이동 실패: " + ex.Message; _revealed = null; }
    }
}
