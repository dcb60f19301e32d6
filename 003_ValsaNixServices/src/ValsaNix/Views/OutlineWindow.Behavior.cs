/*
 * Turns the outline plan returned by the core tools into rows, list items, level cards and a
 * detail pane, and sends adjustments and apply or restore requests back through CallAsync.
 * ReadPlanAsync is the single reader: it parses the plan into Row records in _rows, then redraws
 * the list and the level cards, and ShowList in turn redraws the detail pane. Commands run inside
 * Run, which allows one operation at a time through _busy and reports failures in the status line.
 * Most commands end with ReadPlanAsync, so the display is rebuilt from the core's new judgement.
 * Folding, filtering and search are view state only (_collapsed, _filter, _find) and are reapplied
 * on every ShowList.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ValsaNix.Services.Outline;

namespace ValsaNix.Views;

/// <summary>
/// 개요 기여자의 동작과 그리기([0A-PAR-071]). 검증(OutlineJudge)은 코어가 한 번 짜고, 여기는
/// 그 판정을 쓰는 기여자라 읽고 표시하고 지시를 내리는 일만 한다 — 글자 꼴로 수를 다시
/// 세지 않는다(정본은 하나).
/// </summary>
public sealed partial class OutlineWindow
{
    /// <summary>
    /// Visual style of a paragraph as read from the plan. Every part is nullable because the plan
    /// may omit it. ToString gives, for Style "본문", Size 11, Bold true and no Face, the text "본문 ·
    /// 11pt · 굵게".
    /// </summary>
    public sealed record Look(string? Style, double? Size, bool? Bold, string? Face)
    {
        public override string ToString() =>
            $"{Style} · {Size}pt{(Bold == true ? " · 굵게" : "")}{(string.IsNullOrEmpty(Face) ? "" : " · " + Face)}";
    }

    /// <summary>
    /// An absent style node gives null. Missing fields inside the node become null parts rather
    /// than errors.
    /// </summary>
    internal static Look? ReadLook(JsonNode? s) => s is null ? null : new((string?)s["styleName"], (double?)s["sizePt"], (bool?)s["bold"], (string?)s["face"]);

    /// <summary>
    /// A missing array gives an empty list, and OfType&lt;string&gt; drops null entries.
    /// </summary>
    internal static List<string> Strings(JsonNode? a) => a?.AsArray().Select(x => (string?)x).OfType<string>().ToList() ?? [];

    /// <summary>읽은 줄 하나 — 판정(이름표·수준)과 보는 문제(경고·적용할 조정)를 함께 담는다.</summary>
    public sealed record Row(string Id, int Paragraph, string Text, string Rule, double? Confidence, IReadOnlyList<string> Flags,
        int? Before, int? After, Look LookBefore, int LeadingSpaces, Look? LookAfter, IReadOnlyList<string> Changes, bool Review,
        string? Suggestion, string? RequestKey, bool? SuggestHeading, int? SuggestLevel, int? Page,
        // M-B: 번호를 쓰는 줄의 예정 번호 글("1.2"·"가.")과 대표로 다시 세기("renumber")/대표 꼴("normalize").
        string? MarkerTo = null, string? MarkerReason = null, bool MarkerOverflow = false)
    {
        /// <summary>
        /// Off means a heading whose look differs from its level's representative look. Only the
        /// four look fields count, so a row whose only changes are marker or leadingSpaces is not
        /// Off.
        /// </summary>
        public bool Off => After is not null && Changes.Any(c => c is "style" or "size" or "bold" or "face");
        /// <summary>
        /// Different drives the 'different' filter, its count and F8 stepping. Before and After are
        /// nullable, so a new heading (null → 2) or a dropped one (2 → null) also counts.
        /// </summary>
        public bool Different => Off || Review || Before != After || MarkerTo is not null || MarkerOverflow;
    }

    /// <summary>도구를 부른다 — 고른 문서가 밀려났으면 한 번 다시 고른다.</summary>
    private async Task<JsonNode?> CallAsync(string tool, JsonObject args)
    {
        // The loop makes at most two passes. On the first pass, a reply that looks like a lost
        // document selection, or an IOException, clears _selected and loops once so
        // select_document runs again. On the second pass any error propagates.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                // _selected is kept per window. select_document runs before the first tool call
                // and again after any reset.
                if (!_selected)
                {
                    // Item2 of the reply tuple is the error flag. A failed selection throws at
                    // once instead of retrying.
                    if ((await _host.CallToolAsync("select_document", new JsonObject { ["documentId"] = _doc.DocumentId, ["appProcessId"] = _doc.AppProcessId })).Item2)
                        throw new InvalidOperationException("이 문서를 고르지 못했습니다 — 한글에서 닫혔을 수 있습니다.");
                    _selected = true;
                }
                var (text, error) = await _host.CallToolAsync(tool, args);
                // The retry applies only to attempt 0 and only to error text that mentions an
                // unopened document or select_document. Other errors throw immediately.
                if (error && attempt == 0 && (text.Contains("문서가 열려 있지 않습니다") || text.Contains("select_document")))
                {
                    _selected = false; continue; // 고른 문서가 다른 창에 밀려났다 — 그 사이에 다시 고른다.
                }
                if (error) throw new InvalidOperationException(text);
                // A successful reply that is not JSON yields null, and callers treat that as an
                // empty reply.
                try { return JsonNode.Parse(text); } catch { return null; }
            }
            catch (IOException) when (attempt == 0) { _selected = false; }
        }
    }

    private async Task Run(string doing, Func<Task> work)
    {
        // A second command while one is running is dropped silently, not queued, and the caller's
        // task completes at once.
        if (_busy) return;
        _busy = true;
        Cursor = Cursors.Wait;
        _status.Text = doing + "…";
        // The status shows the action until work overwrites it. Any exception ends as '실패: ' plus
        // its message, and finally always clears _busy and the wait cursor.
        try { await work(); }
        catch (Exception ex) { _status.Text = "실패: " + ex.Message; }
        finally { _busy = false; Cursor = null; }
    }

    private Task LoadAsync() => Run("개요 판정 읽는 중", ReadPlanAsync);

    /// <summary>
    /// With confirm false the message box is skipped and the apply starts straight away.
    /// </summary>
    internal Task ApplyAsync(bool confirm) => Run("일반화 적용 중", async () =>
    {
        // Apply needs a planId, so the plan is read first if none has been read yet.
        if (_planId is null) await ReadPlanAsync();
        // Review rows are applied only when the user has picked them. Clear rows are only counted
        // for the prompt; their ids are not sent.
        var clear = _rows.Where(r => !r.Review && r.Changes.Any(c => ApplyFields.Contains(c))).ToList();
        var held = Picked.Where(r => r.Review && r.Changes.Any(c => ApplyFields.Contains(c))).ToList();
        if (clear.Count + held.Count == 0) { _status.Text = "적용할 줄이 없습니다."; return; }
        if (confirm && System.Windows.MessageBox.Show(this,
                $"{clear.Count}줄{(held.Count > 0 ? $"과 고른 확인 필요 {held.Count}줄" : "")}의 번호 꼴·대표 모양·앞 공백을 한글 문서에 적용합니다.\n한글 창은 저장하지 않습니다. 「적용 되돌리기」로 이번 적용을 통째로 되돌릴 수 있습니다.",
                "개요 일반화 적용", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
        { _status.Text = "적용하지 않았습니다."; return; }
        var args = new JsonObject { ["planId"] = _planId };
        // include lists only the ids of picked review rows. When there are none, the key is left
        // out.
        if (held.Count > 0) args["include"] = new JsonArray(held.Select(r => (JsonNode?)JsonValue.Create(r.Id)).ToArray());
        var reply = await CallAsync("outline_apply", args);
        LastApply = reply;
        // A checkpoint in the reply is what enables the restore button. A reply without one leaves
        // the button disabled.
        _checkpoint = (string?)reply?["checkpoint"];
        if (_restoreButton is not null) _restoreButton.IsEnabled = _checkpoint is not null;
        // Rereading the plan overwrites the status with fresh counts, and the summary below keeps
        // that text as its tail.
        await ReadPlanAsync();
        // A missing skipped or mismatches array counts as zero.
        var skipped = reply?["skipped"]?.AsArray().Count ?? 0;
        var mismatches = reply?["mismatches"]?.AsArray().Count ?? 0;
        _status.Text = $"적용 {(int?)reply?["applied"]}줄 · 건너뜀 {skipped} · 계획과 다름 {mismatches}" + (_checkpoint is null ? "" : " — 「적용 되돌리기」로 통째 되돌림") + " · " + _status.Text;
    });

    internal Task RestoreAsync() => Run("적용 되돌리는 중", async () =>
    {
        // Only one checkpoint is kept, so only the latest apply can be restored.
        if (_checkpoint is null) { _status.Text = "되돌릴 적용이 없습니다."; return; }
        var reply = await CallAsync("outline_restore", new JsonObject { ["checkpoint"] = _checkpoint });
        LastRestore = reply;
        // The checkpoint is dropped before rereading, so a second restore reports that there is
        // nothing to restore.
        _checkpoint = null;
        if (_restoreButton is not null) _restoreButton.IsEnabled = false;
        await ReadPlanAsync();
        // Only an explicit sameAsBefore true shows the 'same as before' wording. False or absent
        // shows the 'differs' wording.
        _status.Text = $"되돌림 {(int?)reply?["restored"]}문단{((bool?)reply?["sameAsBefore"] == true ? " · 적용 전과 같음" : " · 적용 전과 다른 곳 있음")}" + " · " + _status.Text;
    });

    /// <summary>개요 계획을 읽어 줄·수준·표시를 새로 그린다([0A-PAR-071]).</summary>
    private async Task ReadPlanAsync()
    {
        JsonNode? plan;
        // A null reply is turned into an exception so it takes the same path as a tool error.
        try { plan = await CallAsync("outline_plan", new JsonObject()) ?? throw new InvalidOperationException("빈 응답"); }
        catch (InvalidOperationException ex) when (ex.Message.Contains("멈춤") || ex.Message.Contains("중단") || ex.Message.Contains("lock_input"))
        {
            // 한 번 흔들리면 잠깐 쉬고 한 번 더 — 그래도 멈춤이면 문구 그대로 보인다.
            _status.Text = "읽기가 중단되어 다시 읽습니다…";
            // Errors whose message mentions a pause, an interruption or lock_input get one retry
            // after 1.5 s. A second failure propagates to Run with its own message.
            await Task.Delay(1500);
            plan = await CallAsync("outline_plan", new JsonObject()) ?? throw new InvalidOperationException("빈 응답");
        }

        // Suggestions are keyed by paragraphId and requests by paragraph.id, so each row can look
        // up its own. A duplicate key makes ToDictionary throw, and the read ends in Run's failure
        // message.
        var suggestions = (plan!["suggestions"]?.AsArray() ?? new JsonArray()).Where(s => s is not null).ToDictionary(s => (string)s!["paragraphId"]!, s => s!);
        var requests = (plan!["suggestionRequests"]?.AsArray() ?? new JsonArray()).Where(r => r is not null).ToDictionary(r => (string)r!["paragraph"]!["id"]!, r => (string)r!["requestKey"]!);
        // Rows keep the plan's order. HasChildren and Step depend on that order following the
        // paragraph numbers.
        _rows = (plan!["rows"]?.AsArray() ?? new JsonArray()).Where(r => r is not null).Select(r =>
        {
            var id = (string)r!["id"]!;
            suggestions.TryGetValue(id, out var sug);
            requests.TryGetValue(id, out var reqKey);
            // The suggestion text is '{level}수준' or '개요 아님' plus status and reason when a
            // suggestion exists, and a waiting note when only a request exists; otherwise it is
            // null. RequestKey is kept only for status 'suggested', which is what enables 제안대로.
            // The page prefers displayPage over page.
            return new Row(id, (int)r["paragraph"]!, (string?)r["text"] ?? "", (string?)r["rule"] ?? "", (double?)r["confidence"],
                Strings(r["flags"]), (int?)r["levelBefore"], (int?)r["levelAfter"],
                ReadLook(r["styleBefore"])!, (int?)r["leadingSpacesBefore"] ?? 0, ReadLook(r["styleAfter"]),
                Strings(r["changes"]), (bool?)r["review"] == true,
                sug is null ? (reqKey is null ? null : "요청됨 — 에이전트가 제안을 만들면 여기 보입니다")
                    : $"{((bool?)sug["isHeading"] == true ? $"{(int?)sug["level"]}수준" : "개요 아님")} [{(string?)sug["status"]}] {(string?)sug["reason"]}",
                sug is not null && (string?)sug["status"] == "suggested" ? (string?)sug["requestKey"] : null,
                (bool?)sug?["isHeading"], (int?)sug?["level"], (int?)r["displayPage"] ?? (int?)r["page"],
                MarkerTo: (string?)r["marker"]?["to"], MarkerReason: (string?)r["marker"]?["reason"],
                MarkerOverflow: (string?)r["marker"]?["skipped"] is not null);
        }).ToList();
        // _levelData and _planId are replaced together with _rows, so the cards and apply use the
        // same plan.
        _levelData = plan["levels"]?.AsArray();
        _planId = (string?)plan["planId"];
        // The filter labels carry live counts: index 1 is 'different' and index 2 is 'review'.
        _filters[1].Content = T($"다른 것 {_rows.Count(r => r.Different)}");
        _filters[2].Content = T($"확인 필요 {_rows.Count(r => r.Review)}");
        ShowList();
        ShowLevels();
        // The 'different from representative' number is counted from the rows here. Headings,
        // review and overrides come from the plan's counts object.
        var counts = plan["counts"];
        // [OL부록A] 몇 줄을 대표 꼴로 바꾸나를 숨기지 않는다(대표와 다름 N).
        _status.Text = $"제목 {counts?["headings"]} · 대표 모양과 다름 {_rows.Count(r => r.Off)} · 확인 필요 {counts?["review"]} · 조정 {counts?["overrides"]}"
            + (plan["unresolvedOverrides"] is JsonArray u && u.Count > 0 ? $" · 문단을 못 찾은 조정 {u.Count}" : "");
    }

    /// <summary>
    /// Converts point size to display pixels, clamped so rows stay similar in height. For example,
    /// 10pt gives 11.5 (the floor), a missing size gives 11 × 1.15 = 12.65, and 20pt gives 23,
    /// which is clamped to 16.5.
    /// </summary>
    private static double Px(double? pt) => Math.Clamp((pt ?? 11) * 1.15, 11.5, 16.5);

    private bool HasChildren(Row r)
    {
        // A row has children when the next heading after it, skipping non-heading rows, is deeper.
        // Level 2 followed by body text and then level 3 gives true; level 2 followed by level 2
        // gives false. A non-heading row never has children.
        var i = _rows.IndexOf(r);
        var next = _rows.Skip(i + 1).FirstOrDefault(x => x.After is not null);
        return r.After is not null && next is not null && next.After > r.After;
    }

    /// <summary>목록을 거르고 그린다([0A-PAR-071]). 전체 보기에서 접힌 수준은 하위를 숨기고 표식을 단다.</summary>
    private void ShowList()
    {
        // The selection is kept by row id across redraws. The one-shot _restoreSelection from the
        // constructor replaces it with the rows of that paragraph and is then cleared.
        var keep = Picked.Select(r => r.Id).ToHashSet();          // 현재 선택(되돌리기 복원이 있으면 아래)
        if (_restoreSelection is int restore) { keep = _rows.Where(r => r.Paragraph == restore).Select(r => r.Id).ToHashSet(); _restoreSelection = null; }
        var others = _others.IsChecked == true;
        var needle = _find.Text.Trim();
        _list.Items.Clear();
        _items.Clear();
        // skipUnder holds the level of the last folded row drawn. While it is set, deeper rows are
        // hidden, and so are non-heading rows, which are read as int.MaxValue.
        int? skipUnder = null;
        foreach (var r in _rows)
        {
            // Folding is ignored while a search is active, so matches are never hidden. Example: a
            // folded level 2 followed by level 3, body, level 3 and level 2 hides the middle three
            // rows.
            if (needle.Length == 0 && skipUnder is int su && (r.After ?? int.MaxValue) > su) continue;  // 접힌 줄의 하위
            // Reached only by a row at the same or a shallower level. It ends the hidden run even
            // if that row is then filtered out.
            skipUnder = null;
            if (r.After is null && !others) continue;
            if (_filter == 1 && !r.Different) continue;
            // 확인 필요 보기는 경고가 있는 줄이 아니라 답을 기다리는 줄이다([OL O1]).
            if (_filter == 2 && !r.Review) continue;
            if (needle.Length > 0 && r.Text.IndexOf(needle, StringComparison.OrdinalIgnoreCase) < 0) continue;
            var kids = HasChildren(r);
            var folded = _collapsed.Contains(r.Id);
            // A folded row that is not a heading sets int.MaxValue, which hides nothing because no
            // row compares greater.
            if (folded && needle.Length == 0) skipUnder = r.After ?? int.MaxValue;
            // Indent comes from the planned level, then the current one, then 1. For example,
            // level 3 gives a left margin of 4 + 44 = 48.
            var level = r.After ?? r.Before ?? 1;

            // 이름표 칸을 따로 두지 않는다 — 들여쓰기 폭으로 수준을 보인다.
            var row = new DockPanel { Margin = new Thickness(4 + 22 * (level - 1), 2, 6, 2) };

            // 오른쪽 끝: 표식과 쪽.
            var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            foreach (var mark in Marks(r)) right.Children.Add(mark);
            if (r.Page is int page) right.Children.Add(new TextBlock { Text = $"{page}쪽", Foreground = Faint, FontSize = 11, Width = 40, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center });
            DockPanel.SetDock(right, Dock.Right);
            row.Children.Add(right);

            // 하위가 있는 줄에만 펼침표([OL-UI-PLAIN-01]) — 흐름에서 맨 앞에 선다.
            var toggle = new TextBlock { Text = kids ? (folded ? "▸" : "▾") : "", Width = 14, Foreground = Sub, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Cursor = kids ? Cursors.Hand : null };
            if (kids)
            {
                // Handled keeps the click from also acting on the row. Toggling rebuilds the whole
                // list.
                toggle.MouseLeftButtonUp += (_, e) => { e.Handled = true; if (!_collapsed.Remove(r.Id)) _collapsed.Add(r.Id); ShowList(); };
            }
            DockPanel.SetDock(toggle, Dock.Left);
            row.Children.Add(toggle);
            // The title is added last so it fills the space between the toggle and the badges, and
            // Listed reads it back as the last TextBlock. Colour is faint for non-headings and red
            // for Off.
            row.Children.Add(new TextBlock
            {
                Text = r.Text, FontSize = Px(r.LookBefore.Size), FontWeight = r.LookBefore.Bold == true ? FontWeights.Bold : FontWeights.Normal,
                Foreground = r.After is null ? Faint : (r.Off ? Red : Ink), TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,   // 줄이 차례로 박히지 않도록 이름표·글 칸의 한가운데를 맞춘다.
                ToolTip = $"본문 문단 {r.Paragraph} · {r.LookBefore}{(r.LookAfter is { } a && r.Off ? $"\n수준 대표: {a}" : "")}",
            });

            // Tag holds the Row. Selection, Picked, Step and the level cards all read it back from
            // here.
            var item = new ListBoxItem { Content = row, Tag = r, Padding = new Thickness(0), BorderThickness = new Thickness(0, 0, 0, 1), BorderBrush = Rgb(243,244,246) };
            // The caret highlight survives redraws because _here is reapplied on each pass.
            if (r.Id == _here) item.Background = Here;
            _list.Items.Add(item);
            // _items holds only the rows drawn in this pass, so hidden rows cannot be found by id.
            _items[r.Id] = item;
            if (keep.Contains(r.Id)) item.IsSelected = true;
        }
        if (_list.SelectedItem is ListBoxItem visible) _list.ScrollIntoView(visible);
        // Runs on every redraw so the detail pane matches the kept selection.
        ShowDetail();
    }

    /// <summary>표식 — 붉은 글자(대표와 다름)보다 먼저 눈에 든다. 배경과 글색으로 색맹을 거른다.</summary>
    private static IEnumerable<System.Windows.Controls.Border> Marks(Row r)
    {
        // A non-heading row gets only the '제목 아님' badge, whatever else the plan says.
        if (r.After is null) { yield return Mark("제목 아님", Sub, null); yield break; }
        // A level change shows as before→after, with '-' for no level, so null → 2 reads '-→2'.
        if (r.Before != r.After) yield return Mark($"{r.Before?.ToString() ?? "-"}→{r.After}", Blue, BlueBack);
        if (r.Review) yield return Mark("⚠" + Reason(r), Amber, AmberBack);
        // Lists only the look parts named in Changes. For example, size 10 → 12 plus bold gives
        // '크기 10→12·굵게'.
        if (r.Off && r.LookAfter is { } a)
        {
            var changed = new List<string>();
            if (r.Changes.Contains("size")) changed.Add($"크기 {r.LookBefore.Size}→{a.Size}");
            if (r.Changes.Contains("bold")) changed.Add(a.Bold == true ? "굵게" : "굵게 해제");
            if (r.Changes.Contains("style")) changed.Add("스타일");
            if (r.Changes.Contains("face")) changed.Add("글꼴");
            yield return Mark(string.Join("·", changed), Red, RedBack);
        }
        if (r.Changes.Contains("leadingSpaces")) yield return Mark("앞 공백", Faint, null);
        // M-B: 번호를 쓰는 줄 — 예정 번호("1.2→1.3")와 대표 꼴로 쓸 수 없는 넘침.
        if (r.MarkerTo is not null)
            yield return Mark($"번호 {MarkerOf(r)}→{r.MarkerTo}", Violet, VioletBack);
        if (r.MarkerOverflow)
            yield return Mark("번호 넘침", Amber, null);
        // Shown only for rows whose suggestion status is 'suggested'.
        if (r.RequestKey is not null) yield return Mark("제안", Blue, null);
    }

    /// <summary>
    /// Flags are checked in a fixed order and the first match wins. With no known flag the
    /// confidence is shown to two decimals; with neither, the badge is just the warning sign.
    /// </summary>
    private static string Reason(Row r) =>
        r.Flags.Contains("numbering-gap") ? "번호 건너뜀"
        : r.Flags.Contains("numbering-restart") ? "번호 다시 시작"
        : r.Flags.Contains("orphan-level") ? "위 수준 없음"
        : r.Flags.Contains("level-collision") ? "부모와 같은 수준"
        : r.Confidence is double c ? $"신뢰도 {c:0.00}" : "";

    /// <summary>
    /// Badges with a background are filled and get a transparent border; those without get a grey
    /// outline. The 1px border is kept in both cases so the badges keep the same size.
    /// </summary>
    private static System.Windows.Controls.Border Mark(string text, Brush? color, Brush? back) => new()
    {
        Child = T(text, color, 11), Background = back ?? Brushes.Transparent,
        BorderBrush = back is null ? Line : Brushes.Transparent, BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(8), Padding = new Thickness(6, 0, 6, 1), Margin = new Thickness(4, 0, 0, 0),
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>F8·Shift+F8 — [0A-PAR-071]. 거르기와 접기는 유지한다.</summary>
    private void Step(int direction)
    {
        // Candidates come from all rows, not only the listed ones, so stepping can reach rows
        // hidden by folding, filter or search. Non-heading rows count only when they are being
        // shown.
        var diffs = _rows.Where(r => r.Different && (r.After is not null || _others.IsChecked == true)).ToList();
        if (diffs.Count == 0) { _status.Text = "다른 줄이 없습니다."; return; }
        // With nothing selected, forward starts before everything and backward after everything,
        // so the first step lands on the first or the last different row.
        var current = _list.SelectedItem is ListBoxItem cur && cur.Tag is Row r0 ? r0.Paragraph : (direction > 0 ? int.MaxValue : -1);
        // Stepping wraps around: forward from the last different row returns to the first, and
        // backward from the first goes to the last.
        var next = direction > 0 ? (diffs.FirstOrDefault(r => r.Paragraph > current) ?? diffs[0])
            : (diffs.LastOrDefault(r => r.Paragraph < current) ?? diffs[^1]);
        // When the target is not drawn, the view is opened up. Folds are cleared, the review
        // filter is swapped for 'different' if the target needs no review, and the search is
        // emptied.
        if (!_items.ContainsKey(next.Id))
        {
            _collapsed.Clear();                                   // 접힌 줄에 숨지 않게
            // Checking the radio runs its Checked handler, which sets _filter and redraws.
            if (_filter == 2 && !next.Review) _filters[1].IsChecked = true;
            _find.Text = "";
            // Emptying the search fires TextChanged and a redraw; this explicit redraw covers the
            // case where the text was already empty.
            ShowList();
        }
        // The target replaces any multi-selection and takes focus.
        if (_items.TryGetValue(next.Id, out var item)) { _list.SelectedItems.Clear(); item.IsSelected = true; _list.ScrollIntoView(item); item.Focus(); }
    }

    /// <summary>번호 꼴 이름을 보기 글자로 바꾼다 — 1.2 꼴은 수준만큼 잇는다.</summary>
    private static string SampleMarker(string? kind, int level) => kind switch
    {
        "decimal-dot" => "1.",
        "decimal-paren" => "1)",
        "paren-decimal" => "(1)",
        "hangul-dot" => "가.",
        "hangul-paren" => "가)",
        "paren-hangul" => "(가)",
        "circled" => "①",
        "circled-hangul" => "㉮",
        "latin-dot" => "A.",
        "roman" => "Ⅰ.",
        "chapter" => "제1장",
        "dotted" => string.Join(".", Enumerable.Repeat("1", level)),
        _ => "",
    };

    /// <summary>수준별 모양 카드를 그린다([OL-NEST-02]) — 누르면 그 수준 줄을 모두 고른다.</summary>
    private void ShowLevels()
    {
        // The cards are rebuilt from _levelData on every call. An absent levels array gives no
        // cards.
        _levels.Children.Clear();
        foreach (var s in _levelData?.AsArray() ?? new JsonArray())
        {
            if (s is null) continue;
            var level = (int)s["level"]!;
            var style = s["style"];
            // source 'user' marks a level with a user-set look. Only then is the 최빈값 button
            // offered, which sends clear for the level.
            var styled = (string?)s["source"] == "user";
            // Counts all Off rows at this level, including rows hidden by folding or filters.
            var count = _rows.Count(r => r.After == level && r.Off);
            // 첫 글자대로: 이 꼴의 글씨체·크기·굵기. 제목이 아닌 문단을 제목으로 올리기 전에
            // 「이런 글자」를 보게 되고, 글씨가 맞지 않으면 「바꾸기」로 고친다.
            var photo = new StackPanel();
            // The sample uses this level's marker, so dotted at level 3 gives '1.1.1 가나다 제목'. It
            // is sized with Px from the level's representative size.
            var sample = T(SampleMarker((string?)s["markerKind"], level) + " 가나다 제목", Ink, Px((double?)style?["sizePt"]));
            sample.FontWeight = (bool?)style?["bold"] == true ? FontWeights.Bold : FontWeights.Normal;
            sample.Margin = new Thickness(12 * (level - 1), 0, 0, 1);
            var summary = new DockPanel();
            var tag = T($"{level}", color: Sub, size: 11, bold: true);
            tag.Width = 16;
            DockPanel.SetDock(tag, Dock.Left);
            summary.Children.Add(tag);
            summary.Children.Add(sample);
            photo.Children.Add(summary);

            var line = new DockPanel { Margin = new Thickness(16, 0, 0, 0) };
            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            // 손 번호 수준이고 꼴이 알려진 때만 번호 꼴 단추를 단다.
            if ((string?)s["numbering"] == "manual" && (string?)s["markerKind"] is { } kind
                && OutlineJudge.Ladder.Contains(kind))
                buttons.Children.Add(KindButton(level, kind));
            // The edit dialog starts from the level's current representative style node.
            buttons.Children.Add(SmallButton("바꾸기", () => EditLevelAsync(level, style)));
            if (styled) buttons.Children.Add(SmallButton("최빈값", () => Run("대표 모양 되돌리는 중", async () =>
            {
                // clear true drops the user-set look for the level, and the reread redraws the
                // cards.
                await CallAsync("outline_level_style", new JsonObject { ["level"] = level, ["clear"] = true });
                await ReadPlanAsync();
            })));
            DockPanel.SetDock(buttons, Dock.Right);
            line.Children.Add(buttons);
            // 대표 모양·번호 방식·줄 수를 글로 풀어 준다.
            var detail = new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
            // Numbering 'auto' reads as 개요 머리 and any other value as 손 번호. The count is the
            // level's count from the plan, not the number of drawn rows.
            detail.Inlines.Add(new System.Windows.Documents.Run(
                $"{(string?)style?["styleName"]} {(double?)style?["sizePt"]}pt{((bool?)style?["bold"] == true ? " 굵게" : "")}"
                + $" · {((string?)s["numbering"] == "auto" ? "개요 머리" : "손 번호")} · {(int?)s["count"]}개" + (styled ? " · 모양 지정" : "")) { Foreground = Sub });
            // 번호 꼴의 출처가 있으면 덧붙인다.
            if (KindSource((string?)s["markerKindSource"], (string?)s["markerKindMode"], level) is { } src)
                detail.Inlines.Add(new System.Windows.Documents.Run(" · " + src) { Foreground = Violet });
            // The red suffix appears only when some row at this level is Off.
            if (count > 0)
                detail.Inlines.Add(new System.Windows.Documents.Run($" · 다름 {count}") { Foreground = Red });
            line.Children.Add(detail);
            photo.Children.Add(line);
            var card = new Border
            {
                Child = photo, Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(0, 0, 0, 4),
                CornerRadius = new CornerRadius(6), Background = Brushes.White, BorderBrush = Line, BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand, ToolTip = "누르면 이 수준의 줄을 모두 고릅니다",
            };
            card.MouseLeftButtonUp += (_, e) =>
            {
                // Clicks that start inside a card button are ignored here, so pressing 바꾸기 or 꼴
                // does not also select the level's rows.
                if (e.OriginalSource is DependencyObject hit && FindParent<System.Windows.Controls.Button>(hit) is not null) return;
                _list.SelectedItems.Clear();
                // Only drawn rows in _items are selected. Rows at this level that are hidden stay
                // unselected, and the status count reflects that.
                foreach (var item in _items.Values.Where(i => ((Row)i.Tag).After == level)) item.IsSelected = true;
                _status.Text = $"{level}수준 {_list.SelectedItems.Count}줄을 골랐습니다.";
            };
            _levels.Children.Add(card);
        }
    }

    /// <summary>줄 글 앞의 번호 글자.</summary>
    private static string MarkerOf(Row r) => OutlineJudge.MarkerOf(r.Text.TrimStart(), true, out _)?.Text ?? "";

    /// <summary>번호 꼴의 출처를 글로 푼다.</summary>
    private static string? KindSource(string? source, string? mode, int level) => source switch
    {
        "unique" => $"번호 꼴: 최빈 {SampleMarker(mode, level)}이 위 수준과 겹쳐 다음 꼴",
        "ladder" => "번호 꼴: 모두 위 수준과 겹쳐 기본 순서에서",
        "user" => "번호 꼴: 지정",
        _ => null,
    };

    /// <summary>이 수준의 번호 꼴을 고르는 단추 — 누르면 꼴 목록을 펼친다.</summary>
    private System.Windows.Controls.Button KindButton(int level, string current)
    {
        var button = new System.Windows.Controls.Button { Content = T($"꼴 {SampleMarker(current, level)} ▾", color: Ink, size: 11),
            Padding = new Thickness(6, 0, 6, 0), Margin = new Thickness(2, 0, 0, 0), ToolTip = "이 수준의 대표 번호 꼴 — 일반화가 번호 글자를 이 꼴로 맞춥니다" };
        button.Click += (_, _) =>
        {
            // A fresh menu is built on each click, with the current kind ticked.
            var menu = new ContextMenu { PlacementTarget = button, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            foreach (var kind in OutlineJudge.Ladder)
            {
                // Each entry shows two samples, the second with its first digit or letter bumped:
                // '1.' and '2.', '(가)' and '(나)', '제1장' and '제2장'. A kind with none of those
                // characters, such as roman, shows the same text twice.
                var item = new MenuItem { Header = T(SampleMarker(kind, level) + "  " + SampleMarker(kind, level).Replace("1", "2").Replace("가", "나").Replace("①", "②").Replace("㉮", "㉯").Replace("A", "B")),
                    IsChecked = kind == current };
                item.Click += async (_, _) => await Run("번호 꼴 기록 중", async () =>
                {
                    // The notice prefix is added after the reread, so the reread's counts do not
                    // overwrite the overlap warning.
                    var reply = await CallAsync("outline_level_style", new JsonObject { ["level"] = level, ["markerKind"] = kind });
                    await ReadPlanAsync();
                    if (reply?["notices"] is JsonArray n && n.Count > 0)
                        _status.Text = $"{level}수준 꼴 {SampleMarker(kind, level)}이 다른 수준과 겹칩니다 — 그대로 씁니다. · " + _status.Text;
                });
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        };
        return button;
    }

    internal static T? FindParent<T>(System.Windows.DependencyObject? d) where T : System.Windows.DependencyObject
    {
        // Starts at d itself and walks up. Visual and Visual3D nodes use the visual parent; other
        // nodes, such as a Run inside a TextBlock, and nodes with no visual parent fall back to
        // the logical parent. Returns the first node of type T, or null at the root.
        for (; d is not null; d = (d is System.Windows.Media.Visual || d is System.Windows.Media.Media3D.Visual3D ? System.Windows.Media.VisualTreeHelper.GetParent(d) : null) ?? System.Windows.LogicalTreeHelper.GetParent(d))
            if (d is T t) return t;
        return null;
    }

    private System.Windows.Controls.Button SmallButton(string text, Func<Task> click)
    {
        // A compact variant of Button for the level cards, with size 11 text and narrower padding.
        var button = new System.Windows.Controls.Button { Content = T(text, color: Ink, size: 11), Padding = new Thickness(6, 0, 6, 0), Margin = new Thickness(2, 0, 0, 0) };
        button.Click += async (_, _) => await click();
        return button;
    }

    /// <summary>고른 줄 — 위에서 아래.</summary>
    private IEnumerable<Row> Picked => _list.SelectedItems.OfType<ListBoxItem>().Select(i => (Row)i.Tag).OrderBy(r => r.Paragraph);

    /// <summary>고른 줄이 하나면 판정과 모양, 여러 줄이면 한꺼번에 바꿀 단추 — [0A-PAR-071].</summary>
    private void ShowDetail()
    {
        // Adds one 'label  value' line to the detail pane, with the value coloured Ink unless a
        // colour is given.
        void Label(string label, string value, Brush? color = null)
        {
            var text = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 3) };
            text.Inlines.Add(new System.Windows.Documents.Run(label + "  ") { Foreground = Sub, FontSize = 11 });
            text.Inlines.Add(new System.Windows.Documents.Run(value) { Foreground = color ?? Ink });
            _detail.Children.Add(text);
        }

        // 하위 포함 칸은 다시 붙이기 전에 예전 부모에서 뗀다.
        if (_subtree.Parent is System.Windows.Controls.Panel oldParent) oldParent.Children.Remove(_subtree);
        _detail.Children.Clear();
        // _detail is rebuilt from scratch on each call, and one holds the picked rows in paragraph
        // order.
        var one = Picked.ToList();
        if (one.Count == 0)
        {
            _detail.Children.Add(T("줄을 고르면 판정과 모양이 여기 나옵니다. 여러 줄을 골라 한 번에 바꿀 수 있습니다(Ctrl·Shift+클릭).", Sub, 11.5) is var hint ? hint : hint);
            (_detail.Children[0] as TextBlock)!.TextWrapping = TextWrapping.Wrap;
            return;
        }
        if (one.Count == 1)
        {
            var r = one[0];
            var snippet = T(r.Text.Trim(), r.Off ? Red : Ink, 13.5, bold: true);
            snippet.TextWrapping = TextWrapping.Wrap;
            snippet.Margin = new Thickness(0, 0, 0, 6);
            _detail.Children.Add(snippet);
            // Non-headings show '제목 아님'; otherwise 'before → ' appears only when the level
            // changes. The rule name follows, and blue marks a change.
            Label("수준", r.After is null ? $"제목 아님 · {RuleName(r.Rule)}" : $"{(r.Before == r.After ? "" : $"{r.Before?.ToString() ?? "-"} → ")}{r.After} · {RuleName(r.Rule)}", r.Before == r.After ? null : Blue);
            if (r.Confidence is double c) Label("신뢰도", $"{c:0.00}{(r.Review ? " — 확인 필요: " + Reason(r) : "")}", r.Review ? Amber : null);
            if (r.Flags.Count > 0) Label("표시", string.Join(", ", r.Flags.Select(FlagName)));
            Label("지금", r.LookBefore + (r.LeadingSpaces > 0 ? $" · 앞 공백 {r.LeadingSpaces}" : ""), r.Off ? Red : null);
            if (r.LookAfter is not null) Label("수준 대표", r.LookAfter.ToString());
            // Reason 'renumber' shows as 다시 세기; any other reason shows as conforming to the
            // level's representative form.
            if (r.MarkerTo is not null) Label("번호", $"{MarkerOf(r)} → {r.MarkerTo} ({(r.MarkerReason == "renumber" ? "다시 세기" : "수준 대표 꼴로")})", Violet);
            else if (r.MarkerOverflow) Label("번호", "대표 꼴로 쓸 수 있는 범위를 넘어 그대로 둠", Amber);
            if (r.Suggestion is { } s) Label("", s);
            Label("자리", $"본문 문단 {r.Paragraph}" + (r.Page is int p ? $" · {p}쪽" : ""));
        }
        else _detail.Children.Add(T($"{one.Count}줄 고름", Ink, 13.5, bold: true));

        // The action buttons are shared by single and multi-selection. Each one acts on Picked at
        // the moment it is clicked.
        var buttons = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        buttons.Children.Add(Button("↑ 올리기", () => AdjustAsync("promote")));
        buttons.Children.Add(Button("↓ 내리기", () => AdjustAsync("demote")));
        _detail.Children.Add(buttons);
        // The _subtree checkbox is re-added on every call, which is why it is first detached from
        // its old parent. An element can have only one parent.
        _detail.Children.Add(_subtree);
        var fix = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        fix.Children.Add(T("수준 "));
        // Starts from the first picked row's planned level, or 3 when that row has none.
        var box = new TextBox { Width = 34, Text = (one[0].After ?? 3).ToString(), VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) };
        fix.Children.Add(box);
        // Only levels 1 to 9 are sent. Other or non-numeric input leaves a status message and
        // makes no call.
        fix.Children.Add(Button("으로 지정", () => int.TryParse(box.Text, out var level) && level is >= 1 and <= 9 ? AdjustAsync("setLevel", level) : SetStatus("수준은 1~9입니다.")));
        _detail.Children.Add(fix);
        var rest = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        rest.Children.Add(Button("개요 아님", () => AdjustAsync("notHeading")));
        // [OL O1/O3] 제안이 있는 줄을 고르면 「제안대로」를 보인다.
        if (one.Any(r => r.RequestKey is not null)) rest.Children.Add(Button("제안대로", AcceptSuggestionsAsync));
        // Offered only when a picked row's rule is OL060 or OL061, the same rules AdjustAsync
        // accepts for clear.
        if (one.Any(r => r.Rule is "OL060" or "OL061")) rest.Children.Add(Button("조정 지우기", () => AdjustAsync("clear")));
        _detail.Children.Add(rest);
        var footnote = T("바꾸면 문서 정보 「설명」에 기록되고(저장해야 남음) 다시 읽습니다. 본문은 아직 바꾸지 않습니다.", Faint, 11);
        footnote.TextWrapping = TextWrapping.Wrap;
        footnote.Margin = new Thickness(0, 8, 0, 0);
        _detail.Children.Add(footnote);
    }

    /// <summary>
    /// Returns a completed task so a status message can stand where an adjustment task is expected.
    /// </summary>
    private Task SetStatus(string text) { _status.Text = text; return Task.CompletedTask; }

    /// <summary>
    /// Known rule codes get a label followed by the code in parentheses. An unknown code reads
    /// 'code (code)'.
    /// </summary>
    private static string RuleName(string rule) => (rule switch
    {
        "OL010" => "한글 개요 머리", "OL020" => "번호 꼴 쌓기", "OL021" => "1.2 꼴", "OL022" => "장·로마 숫자",
        "OL024" => "같은 꼴 재시작 = 하위", "OL025" => "빈 상위 당김", "OL026" => "부모보다 깊게",
        "OL060" => "사용자 조정", "OL061" => "받아들인 제안", "OL050" => "표 설명 줄",
        "OL031" => "서술형 목록", "OL051" => "부모가 목록", "OL033" => "신뢰도 낮음", "OL030" => "100자 넘음", _ => rule,
    }) + " (" + rule + ")";

    /// <summary>
    /// An unknown flag is shown as its raw name.
    /// </summary>
    private static string FlagName(string flag) => flag switch
    {
        "numbering-gap" => "번호 건너뜀", "numbering-restart" => "번호 다시 시작", "orphan-level" => "위 수준 없음",
        "style-mismatch" => "모양이 수준 대표와 다름", "size-inversion" => "글자가 부모보다 큼",
        "long-text" => "80자 넘음", "level-collision" => "부모와 같은 수준이라 내림", _ => flag,
    };
}
