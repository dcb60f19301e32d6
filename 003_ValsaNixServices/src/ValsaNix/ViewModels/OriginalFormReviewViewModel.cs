/*
 * A review screen for filling in an HWPX form. Opening or recovering a file reads it into a
 * snapshot through _queue and builds a session of drafts, one per target cell. Every change to the
 * drafts or to their Included flags is written to a recovery store. Saving runs the included
 * drafts through the COM runner on the same queue and records each item's outcome in the session
 * and the store as it arrives. CanEdit turns false once the session is frozen; ReviewNotice tells
 * the user that the first save freezes the list.
 */
using System.Collections.ObjectModel;
using System.IO;
using ValsaNix.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace ValsaNix.ViewModels;

public partial class OriginalFormReviewViewModel : ObservableObject
{
    /// <summary>
    /// Reading the form, showing a preview and running the COM save all go through this queue. The
    /// preview is disposed inside the queue before a new read or apply.
    /// </summary>
    private readonly OriginalFormStaQueue _queue = new();
    private readonly OriginalFormPreview _preview = new();
    private OriginalFormSession? _session;
    private OriginalFormSnapshot? _snapshot;
    private OriginalFormRecoveryStore? _recovery;
    /// <summary>
    /// Set while Install restores saved Included flags, so the row handlers in RefreshDrafts skip
    /// Persist for each flag it sets.
    /// </summary>
    private bool _updatingRows;
    public string RecoveryDirectory { get; set; } = OriginalFormRecoveryStore.DefaultDirectory;
    public ObservableCollection<OriginalFormTargetRow> Targets { get; } = [];
    public ObservableCollection<OriginalFormDraftRow> Drafts { get; } = [];
    [ObservableProperty] private string _sourcePath = "원본 HWPX를 선택하세요.";
    [ObservableProperty] private string _summary = "";
    [ObservableProperty] private string _bodyText = "";
    [ObservableProperty] private string _status = "원본을 분석한 뒤 빈칸과 선택지를 선택해 작성안을 등록하세요.";
    [ObservableProperty] private string _results = "";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _answer = "";
    [ObservableProperty] private string _selectedChoice = "";
    [ObservableProperty] private OriginalFormTargetRow? _selectedTarget;
    [ObservableProperty] private OriginalFormDraftRow? _selectedDraft;
    public string ReviewNotice => _session?.IsFrozen == true
        ? "작성안이 확정되었습니다. 같은 목록으로 다른 결과본을 저장할 수 있습니다."
        : "첫 저장부터 작성안과 선택 목록이 확정됩니다.";
    public bool CanEdit => !IsBusy && _session is { IsFrozen: false };
    private bool CanOpen() => !IsBusy;
    private bool CanStage() => CanEdit && SelectedTarget is not null;
    private bool CanRemove() => CanEdit && SelectedDraft is not null;
    private bool CanPreview() => !IsBusy && SelectedTarget is not null;
    /// <summary>
    /// Each variant can be saved once per session: any recorded result with the same variant
    /// disables the command. That result can be saved, failed or interrupted. At least one draft
    /// must exist.
    /// </summary>
    private bool CanSave(string? variant) =>
        !IsBusy && _session is not null && Drafts.Count > 0
        && _session.Results().All(e => e.Variant != variant);
    private bool CanImport() => CanEdit;
    /// <summary>
    /// Called after every state change that a CanExecute method reads, because these methods depend
    /// on fields that raise no change notification of their own.
    /// </summary>
    private void RefreshCommands()
    {
        OnPropertyChanged(nameof(CanEdit));
        OnPropertyChanged(nameof(ReviewNotice));
        OpenCommand.NotifyCanExecuteChanged();
        ImportCommand.NotifyCanExecuteChanged();
        RecoverCommand.NotifyCanExecuteChanged();
        StageCommand.NotifyCanExecuteChanged();
        RemoveCommand.NotifyCanExecuteChanged();
        PreviewCommand.NotifyCanExecuteChanged();
        SaveCommand.NotifyCanExecuteChanged();
    }
    private Action<string> Progress()
    {
        // Progress<string> captures the caller's synchronization context. Because Progress() is
        // called from command code, a report made inside the queue still sets Status on that
        // context.
        var progress = new Progress<string>(s => Status = s switch
        {
            "reading-structure" => "양식 구조를 읽고 있습니다…",
            "binding" => "셀 위치를 확인하고 있습니다…",
            "opening" => "작업 복제본을 열고 있습니다…",
            "saving" => "문서를 저장하고 있습니다…",
            "verifying-saved-copy" => "저장 파일의 내용·구조·색상을 확인하고 있습니다…",
            _ when s.StartsWith("applying ") => "작성안을 반영하고 있습니다: " + s.Split(' ')[1],
            _ => s
        });
        // The returned delegate is handed to worker code that takes an Action<string> rather than
        // an IProgress.
        return s => ((IProgress<string>)progress).Report(s);
    }
    [RelayCommand(CanExecute = nameof(CanOpen))]
    private async Task OpenAsync()
    {
        var dialog = new OpenFileDialog { Filter = "한글 양식 (*.hwpx)|*.hwpx", Title = "작성할 원본 양식 선택" };
        if (dialog.ShowDialog() != true) return;
        IsBusy = true;
        try
        {
            var report = Progress();
            // The snapshot is returned from the queue, and the view model's own state is only
            // replaced after the await, so a failed read leaves the current session untouched.
            var snapshot = await _queue.RunAsync(() => { _preview.Dispose(); return new OriginalFormReader().Read(dialog.FileName, report); });
            Load(snapshot, new(snapshot));
            Status = "분석을 마쳤습니다. 셀을 선택하고 작성안을 등록하세요.";
        }
        catch (Exception ex) { Status = "원본 분석 실패: " + ex.Message; }
        finally { IsBusy = false; }
    }
    /// <summary>
    /// Wraps a freshly read snapshot in a new recovery store and installs both.
    /// </summary>
    private void Load(OriginalFormSnapshot snapshot, OriginalFormSession session)
    {
        var name = Path.GetFileNameWithoutExtension(snapshot.OriginalPath);
        // The name part is cut to at most 40 characters. The session Id must have at least 8
        // characters, or the slice throws.
        var recovery = new OriginalFormRecoveryStore(Path.Combine(RecoveryDirectory,
            $"{DateTime.Now:yyyyMMdd-HHmmss}_{name[..Math.Min(name.Length, 40)]}_{session.Id[..8]}.json"));
        try
        {
            Install(snapshot, session, recovery, null);
        }
        catch
        {
            // Install only takes ownership once it has assigned _recovery. If it failed before
            // that point, the new store is unused here and is disposed.
            if (!ReferenceEquals(_recovery, recovery)) recovery.Dispose();
            throw;
        }
    }
    private void Install(OriginalFormSnapshot snapshot, OriginalFormSession session,
        OriginalFormRecoveryStore recovery, string[]? included)
    {
        // The checkpoint is written before any field changes. If this save throws, the previous
        // session, store and lists stay as they were. A null included list checkpoints every
        // draft.
        recovery.Save(session, included ?? session.List().Select(d => d.Id).ToArray());
        // The previous store is released only after the new one has saved successfully.
        _recovery?.Dispose();
        _recovery = recovery;
        _snapshot = snapshot;
        _session = session;
        SourcePath = snapshot.OriginalPath;
        Summary = $"표 {snapshot.Tables.Count}개 · 셀 {snapshot.Targets.Count}개 · 빈칸 {snapshot.Targets.Count(t => t.Kind == "empty")}개 · 선택지 셀 {snapshot.Targets.Count(t => t.Kind == "choices")}개";
        BodyText = string.Join("\n", snapshot.BodyParagraphs);
        SelectedTarget = null;
        SelectedDraft = null;
        Answer = "";
        SelectedChoice = "";
        Results = "";
        Targets.Clear();
        foreach (var target in snapshot.Targets) Targets.Add(new OriginalFormTargetRow(target));
        RefreshDrafts();
        if (included is not null)
        {
            _updatingRows = true;
            try
            {
                // Applies the recovered selection. A draft whose Id is not in the list is
                // excluded.
                foreach (var draft in Drafts) draft.Included = included.Contains(draft.Draft.Id);
            }
            finally { _updatingRows = false; }
        }
        UpdateExecutionDisplay();
    }
    private void Persist()
    {
        _recovery?.Save(_session!, Drafts.Where(d => d.Included).Select(d => d.Draft.Id).ToArray());
    }
    private void UpdateExecutionDisplay()
    {
        // Recomputes every draft row from all recorded executions, so rows and Results always
        // reflect the whole history rather than just the latest save.
        var executions = _session?.Results() ?? [];
        foreach (var row in Drafts)
        {
            row.ExecutionDetail = string.Join(
                "\n",
                executions.SelectMany(e => e.Items ?? [])
                    .Where(i => i.ChangeId == row.Draft.Id && i.Error is not null)
                    .Select(i => i.Error));
            // Lists one entry per execution that contains this draft, for example "검토: 저장·검증 완료 ·
            // 제출: 실패". Single assumes an execution holds at most one item per change Id.
            row.ExecutionStatus = string.Join(" · ", executions
                .Where(e => e.Items?.Any(i => i.ChangeId == row.Draft.Id) == true)
                .Select(e =>
                {
                    var item = e.Items!.Single(i => i.ChangeId == row.Draft.Id);
                    return (e.Variant == "review" ? "검토" : "제출") + ": " + ItemStatus(item.State);
                }));
            // A draft that appears in no execution shows "미반영".
            if (row.ExecutionStatus.Length == 0) row.ExecutionStatus = "미반영";
        }
        Results = string.Join("\n", executions.Select(e =>
            $"{(e.Variant == "review" ? "검토본" : "제출본")} · {ItemStatus(e.State)}\n{e.OutputPath}\n{e.Error}\n{string.Join("\n", e.Result?.Layout?.Warnings ?? [])}"));
        RefreshCommands();
    }
    /// <summary>
    /// Unrecognised states are shown as their raw string.
    /// </summary>
    private static string ItemStatus(string state) => state switch
    {
        "pending" => "대기",
        "running" or "applying" => "반영 중",
        "verified" => "내용 확인됨",
        "saved" => "저장·검증 완료",
        "not-published" => "결과 미확정",
        "failed" => "실패",
        "skipped" => "미실행",
        "interrupted" => "중단됨",
        _ => state
    };
    private void RefreshDrafts()
    {
        // Included flags are kept by TargetId across the rebuild, so toggles survive a Stage,
        // Remove or Import. Drafts with no earlier row default to included. ToDictionary expects
        // one row per target, which Stage keeps true.
        var oldSelection = Drafts.ToDictionary(d => d.Draft.TargetId, d => d.Included);
        SelectedDraft = null;
        Drafts.Clear();
        foreach (var draft in _session?.List() ?? [])
        {
            // Each draft's target must be among the loaded Targets, or Single throws.
            var row = new OriginalFormDraftRow(draft, Targets.Single(t => t.Target.Id == draft.TargetId).Address)
            {
                Included = oldSelection.GetValueOrDefault(draft.TargetId, true)
            };
            row.PropertyChanged += (_, e) =>
            {
                // Persists each user toggle of Included. A failed write is only reported in
                // Status, and the toggle stays.
                if (e.PropertyName != nameof(OriginalFormDraftRow.Included) || _updatingRows) return;
                try { Persist(); }
                catch (Exception ex) { Status = "복구 기록 저장 실패: " + ex.Message; }
            };
            Drafts.Add(row);
        }
        RefreshCommands();
    }
    [RelayCommand(CanExecute = nameof(CanStage))]
    private void Stage()
    {
        try
        {
            var target = SelectedTarget!.Target;
            // Choice cells become a checkmark draft carrying SelectedChoice. Every other kind
            // becomes an insert-empty draft with no choice.
            var kind = target.Kind == "choices" ? "checkmark" : "insert-empty";
            // The draft is first tried on a throwaway session built from the snapshot. An invalid
            // answer is therefore rejected before the existing draft for this cell is removed from
            // the real session.
            var staged = new OriginalFormSession(_snapshot!).Stage(_snapshot!.SnapshotId, target.Id, kind,
                target.Text, Answer, kind == "checkmark" ? SelectedChoice : null);
            if (staged.Status != "valid")
            {
                Status = "작성안을 확인하세요: " + staged.Reason;
                return;
            }
            // Replaces any existing draft for the same cell, keeping at most one draft per target.
            var existing = _session!.List().SingleOrDefault(d => d.TargetId == target.Id);
            if (existing is not null)
                _session.Remove(_snapshot!.SnapshotId, existing.Id);
            _session.Stage(_snapshot!.SnapshotId, target.Id, kind, target.Text, Answer,
                kind == "checkmark" ? SelectedChoice : null);
            RefreshDrafts();
            Persist();
            Status = "작성안을 등록했습니다. 아래 목록에서 반영할 항목을 선택하세요.";
        }
        catch (Exception ex) { Status = "작성안 등록 실패: " + ex.Message; }
    }
    [RelayCommand(CanExecute = nameof(CanRemove))]
    private void Remove()
    {
        try
        {
            // The row selection is cleared before the rebuild, because the removed row no longer
            // exists.
            _session!.Remove(_snapshot!.SnapshotId, SelectedDraft!.Draft.Id);
            SelectedDraft = null;
            RefreshDrafts();
            Persist();
            Status = "작성안을 제외했습니다.";
        }
        catch (Exception ex) { Status = "작성안 제외 실패: " + ex.Message; }
    }
    [RelayCommand(CanExecute = nameof(CanImport))]
    private async Task ImportAsync()
    {
        var dialog = new OpenFileDialog { Filter = "작성 작업 (*.json)|*.json", Title = "에이전트 작성안 가져오기" };
        if (dialog.ShowDialog() != true) return;
        IsBusy = true;
        try
        {
            var snapshot = _snapshot!;
            // The imported job replaces the whole session. The snapshot is captured first so the
            // background task does not read the field.
            _session = await Task.Run(() => OriginalFormJobImporter.Import(snapshot, OriginalFormJob.Load(dialog.FileName)));
            RefreshDrafts();
            Persist();
            Status = $"작성안 {Drafts.Count}개를 가져왔습니다. 기존 내용과 작성안을 검토하세요.";
        }
        catch (Exception ex) { Status = "작성안 가져오기 실패: " + ex.Message; }
        finally { IsBusy = false; }
    }
    [RelayCommand(CanExecute = nameof(CanOpen))]
    private async Task RecoverAsync()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "양식 작업 복구 (*.json)|*.json",
            Title = "이전 양식 작업 복구",
            InitialDirectory = RecoveryDirectory
        };
        if (dialog.ShowDialog() != true) return;
        IsBusy = true;
        OriginalFormRecoveryStore? loaded = null;
        try
        {
            // The store is owned here until Install accepts it. Setting loaded to null afterwards
            // stops the finally block from disposing the store that is now in use.
            loaded = new(dialog.FileName);
            var document = loaded.Read();
            var report = Progress();
            var snapshot = await _queue.RunAsync(
                () => { _preview.Dispose(); return new OriginalFormReader().Read(document.Snapshot.OriginalPath, report); });
            var recovered = await Task.Run(() => OriginalFormRecoveryStore.Restore(document, snapshot));
            Install(snapshot, recovered.Session, loaded, recovered.IncludedChangeIds);
            loaded = null;
            Status = recovered.HadInterruptedWork
                ? "중단된 작업을 복구했습니다. 원본에서 새 복제본을 만들며 재시도할 때는 새 저장 경로를 선택하세요."
                : "이전 작성안과 선택 목록·실행 이력을 복구했습니다.";
        }
        catch (Exception ex) { Status = "작업 복구 실패: " + ex.Message; }
        finally { loaded?.Dispose(); IsBusy = false; }
    }
    [RelayCommand(CanExecute = nameof(CanPreview))]
    private async Task PreviewAsync()
    {
        IsBusy = true;
        try
        {
            var snapshot = _snapshot!;
            var id = SelectedTarget!.Target.Id;
            // Returns a dummy value because RunAsync takes a function.
            await _queue.RunAsync(() => { _preview.Show(snapshot, id); return true; });
            Status = "한글 복제본에서 선택한 위치를 표시했습니다.";
        }
        catch (Exception ex) { Status = "위치 표시 실패: " + ex.Message; }
        finally { IsBusy = false; }
    }
    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync(string? variant)
    {
        // Guards against any other parameter value. CanSave alone does not restrict the variant
        // string.
        if (variant is not ("review" or "submission")) return;
        var dialog = new SaveFileDialog
        {
            Filter = "한글 양식 (*.hwpx)|*.hwpx",
            Title = "새 결과 파일 저장",
            OverwritePrompt = false,
            FileName = Path.GetFileNameWithoutExtension(SourcePath) + (variant == "review" ? "_검토본.hwpx" : "_제출본.hwpx")
        };
        if (dialog.ShowDialog() != true) return;
        IsBusy = true;
        string? executionId = null;
        try
        {
            var session = _session!;
            var execution = session.BeginSave(_snapshot!.SnapshotId,
                Drafts.Where(d => d.Included).Select(d => d.Draft.Id).ToArray(), dialog.FileName, variant);
            executionId = execution.Id;
            RefreshCommands();
            try { Persist(); }
            catch (Exception ex)
            {
                // COM is not started if the recovery checkpoint could not be saved.
                session.FinishSave(execution.Id, () =>
                    throw new IOException("Recovery checkpoint could not be saved; COM was not started", ex));
                throw;
            }
            var report = Progress();
            var store = _recovery!;
            var included = Drafts.Where(d => d.Included).Select(d => d.Draft.Id).ToArray();
            // Persist before COM starts, then persist before each durable item
            // report, so recovery never waits for every worker to return.
            var itemUpdates = new Progress<OriginalFormItemProgress>(_ => UpdateExecutionDisplay());
            var result = await _queue.RunAsync(() =>
            {
                var finished = session.FinishSave(execution.Id,
                    () =>
                    {
                        _preview.Dispose();
                        return new OriginalFormComRunner().Apply(
                            execution.Job,
                            report,
                            false,
                            null,
                            item =>
                            {
                                // The session records each item and the store is saved before the
                                // UI is notified. Recovery therefore already holds every item that
                                // has been reported.
                                session.RecordItem(execution.Id, item);
                                store.Save(session, included);
                                ((IProgress<OriginalFormItemProgress>)itemUpdates).Report(item);
                            });
                    });
                // A final checkpoint covering the finished execution state.
                store.Save(session, included);
                return finished;
            });
            UpdateExecutionDisplay();
            Status = result.State == "saved"
                ? "저장과 검증을 마쳤습니다. 한글에서 페이지 배치를 확인하세요."
                : "저장 실패: " + result.Error;
        }
        catch (Exception ex)
        {
            UpdateExecutionDisplay();
            // Tells apart a save whose file was written and verified, but whose later checkpoint
            // write failed, from a save that failed outright.
            Status = _session?.Results().Any(e => e.Id == executionId && e.State == "saved") == true
                ? "결과 파일은 저장·검증됐지만 복구 기록을 갱신하지 못했습니다: " + ex.Message
                : "저장 실패: " + ex.Message;
        }
        finally { IsBusy = false; }
    }
    public void Close()
    {
        _recovery?.Dispose();
        // The preview disposal is queued without awaiting it, and the queue is disposed straight
        // after.
        _queue.RunAsync(() => { _preview.Dispose(); return true; });
        _queue.Dispose();
    }

    partial void OnIsBusyChanged(bool value) => RefreshCommands();
    /// <summary>
    /// Loads the cell's existing draft into the editors, or clears them when the cell has none.
    /// </summary>
    partial void OnSelectedTargetChanged(OriginalFormTargetRow? value)
    {
        var draft = Drafts.FirstOrDefault(d => d.Draft.TargetId == value?.Target.Id);
        // SelectedChoice is set before Answer because changing it rewrites Answer. Setting Answer
        // last keeps the draft's stored text.
        SelectedChoice = draft?.Draft.SelectedChoice ?? "";
        Answer = draft?.Draft.Text ?? "";
        RefreshCommands();
    }
    partial void OnSelectedChoiceChanged(string value)
    {
        if (SelectedTarget?.Target.Kind == "choices")
            Answer = string.IsNullOrWhiteSpace(value) ? "" : SelectedTarget.Target.Text.Replace("□" + value, "■" + value);
    }
    partial void OnSelectedDraftChanged(OriginalFormDraftRow? value)
    {
        // Selecting a draft also selects its cell, which in turn loads that draft's text into the
        // editors.
        if (value is not null) SelectedTarget = Targets.Single(t => t.Target.Id == value.Draft.TargetId);
        RefreshCommands();
    }
}
