/*
 * Reacts to the main view model's property changes, mostly by resetting and reloading UI state
 * when a selection changes. The document selection and the combo-box item mirror each other, and
 * the _syncingSelection flag stops each setter from re-triggering the other. A document change
 * resets the live UI and may end an edit session locked to a different document. It then refreshes
 * the snapshot shared with both pipe servers, clears the tree and reloads the structure. Tree and
 * layout-row selections move the HWP cursor, and filter or toggle changes rebuild their views.
 */
using System;
using System.Collections.Generic;
using System.Buffers;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using ValsaNix.Models;
using ValsaNix.Services;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json.Nodes;

namespace ValsaNix.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// The JALVERA_RECENT_FILES environment variable overrides the location; otherwise the list
    /// lives at ValsaNix\recent_files.json under the roaming AppData folder.
    /// </summary>
    private static readonly string RecentFilesPath =
        Environment.GetEnvironmentVariable("JALVERA_RECENT_FILES")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ValsaNix", "recent_files.json");

    private static readonly Brush PaperBr = Frozen(255, 255, 255);
    private static readonly Brush PaperEdgeBr = Frozen(187, 187, 187);
    private static readonly Brush BodyEdgeBr = Frozen(228, 228, 228);
    private static readonly Brush LineBr = Frozen(166, 166, 166);
    private static readonly Brush NoneBr = Brushes.Transparent;
    private static readonly Brush PictureBr = Frozen(220, 233, 245);
    private static readonly Brush PictureEdgeBr = Frozen(127, 164, 201);
    private static readonly Brush MissingFontEdgeBr = Frozen(230, 138, 0);
    private static readonly Brush MissingFontAfterEdgeBr = Frozen(242, 196, 138);
    private static readonly Brush UncertainEdgeBr = Frozen(192, 48, 192);
    private static readonly Dictionary<string, Brush> Colors = new();

    /// <summary>
    /// For example, SkippedState("busy") yields {"state":"skipped","reason":"busy"}.
    /// </summary>
    internal static JsonObject SkippedState(string reason) =>
        new JsonObject { ["state"] = "skipped", ["reason"] = reason };

    // ── 문서 선택 변경 ─────────────────────────────────────────────────────

    partial void OnSelectedDocumentChanged(HwpDocumentInfo? value)
    {
        ResetLiveDocumentUi();
        // Setting SelectedComboItem fires OnSelectedComboItemChanged, which returns early while
        // the flag is set, so the two handlers do not loop.
        if (!_syncingSelection)
        {
            _syncingSelection = true;
            SelectedComboItem = value != null
                ? ComboItems.FirstOrDefault(i => i.Doc?.Key == value.Key)
                : null;
            _syncingSelection = false;
        }

        // v1.1.0 — 선택된 문서가 세션 대상과 **다르면** 세션 무효화(읽기 전용 전환).
        // 핵심 요구("A 문서에만 적용, 다른 문서 안 바꿈")의 단일 지점.
        if (IsAgentActive && _editSession?.LockedDocument is { } lockedKey)
        {
            // A document counts as the same only when its key matches the locked key and, if a
            // locked path was recorded, its FullName matches that path as well; a blank locked
            // path lets the key alone decide.
            var sameDocument = value != null && value.Key == lockedKey;
            if (sameDocument)
            {
                var lockedPath = _editSession.LockedDocumentPath;
                sameDocument = string.IsNullOrWhiteSpace(lockedPath)
                               || AuthoredRangeStore.SamePath(value!.FullName, lockedPath);
            }
            if (!sameDocument)
            {
                InvalidateEditSession(value);
                Log("문서 변경 — 편집 세션 해제 (읽기 연결 유지)");
            }
        }

        // Without a file path the snapshot is cleared on both pipe servers too, so they stop
        // serving the previous document's snapshot.
        if (value != null && !string.IsNullOrEmpty(value.FullName))
            UpdateSnapshot(value.FullName, value.DocumentId);
        else
        {
            _currentSnapshot = null;
            if (_pipeServer is not null) _pipeServer.Snapshot = null;
            if (_publicPipeServer is not null) _publicPipeServer.Snapshot = null;
        }
        RootNodes.Clear();
        _flatParagraphs = [];
        _prevSelectedNode = null;
        // Resetting to -1 means no list or paragraph is remembered from the old document.
        _lastList = _lastPara = -1;
        OnPropertyChanged(nameof(EmptyTreeVisibility));
        OnPanelDocumentChanged(value);
        // The structure tab follows the selection; while busy the next load picks it up.
        if (value != null && !IsBusy) LoadStructureCommand.Execute(null);
    }

    partial void OnSelectedComboItemChanged(ComboDocItem? value)
    {
        if (_syncingSelection) return;
        // An open item selects its document directly, while a closed item that has a path clears
        // the document selection and refreshes the snapshot from the path alone, with no document
        // id.
        if (value?.IsOpen == true && value.Doc != null)
        {
            _syncingSelection = true;
            SelectedDocument = value.Doc;
            _syncingSelection = false;
        }
        else if (value?.IsOpen == false && !string.IsNullOrEmpty(value.FullPath))
        {
            // 닫힌 파일 선택 → 문서 선택을 비우고 경로 기준으로 스냅숏을 갱신한다.
            _syncingSelection = true;
            // The finally block resets the flag even if the setter throws, so later selections are
            // not ignored.
            try { SelectedDocument = null; }
            finally { _syncingSelection = false; }
            UpdateSnapshot(value.FullPath, null);
            Log($"파일 선택 (HWP 미열림): {value.FileName}");
        }
    }

    // ── 트리 노드 선택 → 커서 이동 ──
    partial void OnSelectedNodeChanged(HwpNode? value)
    {
        // The old node is unmarked only when it differs from the new one, so reselecting the same
        // node keeps it highlighted.
        if (_prevSelectedNode != null && !ReferenceEquals(_prevSelectedNode, value))
            _prevSelectedNode.IsSelected = false;
        if (value != null) value.IsSelected = true;
        _prevSelectedNode = value;

        // Any pending cursor move is cancelled and a fresh token is created for each selection, so
        // only the latest selection is passed to MoveCursorDebounced.
        _moveCts?.Cancel();
        _moveCts?.Dispose();
        _moveCts = null;
        // A cleared selection, a negative paragraph index or no selected document stops here, with
        // nothing pending.
        if (value == null || value.HwpPara < 0 || SelectedDocument == null) return;
        var cts = new CancellationTokenSource();
        _moveCts = cts;
        MoveCursorDebounced(SelectedDocument, value.HwpList, value.HwpPara, cts.Token);
    }

    partial void OnSelectedLayoutRowChanged(LayoutRow? value)
    {
        var info = value?.Paragraph;
        // The handler does nothing unless the row carries both COM coordinates, a document is
        // selected and no operation is busy.
        if (info?.ComList is not { } list ||
            info.ComParagraph is not { } para ||
            SelectedDocument is not { } doc ||
            IsBusy) return;

        // 레이아웃 분석 행의 문단 좌표(ComList/ComParagraph)를 그대로
        // MoveCursorToParagraph에 넘긴다.
        RunOnStaThread(() =>
        {
            // A failed cursor move is swallowed and the delegate still returns true.
            try { _hwpService.MoveCursorToParagraph(doc, list, para); }
            catch { }
            return true;
        });
    }

    // ── 레이아웃 분석 필터 / 라이브 배지 / 내비게이션 —
    partial void OnLayoutProblemsOnlyChanged(bool value) => ApplyLayoutFilter();
    partial void OnLayoutSkipEmptyChanged(bool value) => ApplyLayoutFilter();

    partial void OnLiveLayoutFindingsChanged(ObservableCollection<LiveLayoutFinding> value)
    {
        // Every later add or remove in the new collection also triggers RebuildChecks, and the
        // immediate call covers the items it already holds.
        value.CollectionChanged += (_, _) => RebuildChecks();
        RebuildChecks();
    }
    partial void OnNavKindChanged(string value) => ApplyNavFilter();
    partial void OnNavFilterChanged(string value) => ApplyNavFilter();

    partial void OnShowDevTabsChanged(bool value)
    {
        // Hiding the developer tabs while a tab past index 1 is shown switches the view back to
        // the first tab.
        if (!value && RightTabIndex > 1)
            RightTabIndex = 0;
    }

    partial void OnActivityThisDocumentOnlyChanged(bool value) => RebuildActivities();

}
