/*
 * Holds the observable state behind the main window: the selected node, the data source, the busy
 * flag, and the collections and status strings for the layout, navigation, check and activity
 * panels. The CommunityToolkit generators turn each field into a property that raises change
 * notifications. Attributes re-raise dependent properties and re-query command CanExecute. Partial
 * On…Changed hooks reload special-id items when the selected node changes, and re-run the matching
 * filter when a filter input changes.
 */
using System.Collections.ObjectModel;
using System.Windows;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Melnotor.Automation.JalveRa;
using ValsaNix.Models;
using ValsaNix.Services;

namespace ValsaNix.ViewModels;

public partial class MainViewModel : ObservableObject
{
    [ObservableProperty] private HwpNode? selectedNode;

    /// <summary>
    /// Each listed command decides CanExecute from the selection, so all of them are re-queried
    /// here. Without this, buttons would keep the enabled state they had for the previous node.
    /// </summary>
    partial void OnSelectedNodeChanged(HwpNode? value)
    {
        SaveImageCommand.NotifyCanExecuteChanged();
        ExportImageCommand.NotifyCanExecuteChanged();
        ReplaceImageCommand.NotifyCanExecuteChanged();
        RemoveImageCommand.NotifyCanExecuteChanged();
        EditTableCommand.NotifyCanExecuteChanged();
        OpenCellMapCommand.NotifyCanExecuteChanged();

        EditTextCommand.NotifyCanExecuteChanged();
        DeleteTextRunCommand.NotifyCanExecuteChanged();
        DeleteNodeRunsCommand.NotifyCanExecuteChanged();
        MoveNodeUpCommand.NotifyCanExecuteChanged();
        MoveNodeDownCommand.NotifyCanExecuteChanged();
        OpenNodeRunsCommand.NotifyCanExecuteChanged();
        OpenSpecialIdEditorCommand.NotifyCanExecuteChanged();
        SaveSpecialIdsCommand.NotifyCanExecuteChanged();
        // A new collection replaces the old one instead of being cleared in place. A null
        // selection gives an empty list, so the editor shows no stale ids.
        SpecialIdItems = value is null
            ? new ObservableCollection<SpecialIdEditorItem>()
            : new ObservableCollection<SpecialIdEditorItem>(WorkspaceService.LoadSpecialIds(value));
    }

    /// <summary>
    /// IsComSource and IsHwpxSource are computed from DataSource, so they are re-raised whenever it
    /// changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsComSource))]
    [NotifyPropertyChangedFor(nameof(IsHwpxSource))]
    private StructureDataSource? dataSource;

    /// <summary>
    /// IsAgentActive is computed from the token, so editing the token refreshes it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAgentActive))]
    private string agentToken = "";

    [ObservableProperty] private ObservableCollection<string> statusLog = new();

    /// <summary>
    /// Setting IsBusy re-raises IsNotBusy and re-queries each listed command, so long operations
    /// can disable those buttons until the flag clears.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNotBusy))]
    [NotifyCanExecuteChangedFor(nameof(RefreshCommand))]
    [NotifyCanExecuteChangedFor(nameof(OpenPageLayoutCommand))]
    [NotifyCanExecuteChangedFor(nameof(AnalyzeLayoutCommand))]
    [NotifyCanExecuteChangedFor(nameof(LoadStructureCommand))]
    [NotifyCanExecuteChangedFor(nameof(ExportJsonCommand))]
    [NotifyCanExecuteChangedFor(nameof(BenchmarkCommand))]
    [NotifyCanExecuteChangedFor(nameof(OpenStyleSheetCommand))]
    private bool isBusy;

    [ObservableProperty] private ObservableCollection<LayoutRow> layoutRows = new();
    [ObservableProperty] private LayoutRow? selectedLayoutRow;
    [ObservableProperty] private string layoutSummary = "페이지 레이아웃을 불러와 주세요.";
    [ObservableProperty] private bool layoutProblemsOnly;
    [ObservableProperty] private bool layoutSkipEmpty;
    [ObservableProperty] private string liveDocumentStatus = "연결된 한글 문서 없음";
    [ObservableProperty] private bool canRestoreLiveOperation;
    [ObservableProperty] private ObservableCollection<LiveLayoutFinding> liveLayoutFindings = new();

    /// <summary>
    /// The cancel command's availability follows the reading state, so it is re-queried on every
    /// change.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CancelLayoutReadCommand))]
    private bool isLayoutReading;

    [ObservableProperty] private ObservableCollection<OutlinePageView> outlinePages = new();

    [ObservableProperty] private ObservableCollection<NavRow> navRows = new();
    [ObservableProperty] private string navKind = "all";
    [ObservableProperty] private string navFilter = "";
    [ObservableProperty] private string navStatus = "열린 한글에서 「탐색 새로고침」을 눌러 주세요.";
    [ObservableProperty] private bool navNeedsHancom = true;
    [ObservableProperty] private bool navLoading;
    [ObservableProperty] private string navCounts = "";

    [ObservableProperty] private ObservableCollection<CheckRow> checkRows = new();
    [ObservableProperty] private string checkSummary = "「점검 실행」으로 합본·TOC·충돌을 확인합니다.";

    [ObservableProperty] private bool showDevTabs;
    [ObservableProperty] private int rightTabIndex;

    [ObservableProperty] private string documentBadge = "문서 미선택";
    [ObservableProperty] private string hancomStatus = "(Hancom 상태는 새로고침)";
    [ObservableProperty] private string timingStatus = "";
    [ObservableProperty] private bool showLog;
    [ObservableProperty] private ObservableCollection<ActivityRow> activities = new();
    [ObservableProperty] private bool activityThisDocumentOnly;

    /// <summary>
    /// The kind and the filter text each re-apply the navigation filter right away.
    /// </summary>
    partial void OnNavKindChanged(string value) => ApplyNavFilter();
    partial void OnNavFilterChanged(string value) => ApplyNavFilter();

    /// <summary>
    /// Hiding the dev tabs sends an index of 2 or more back to the first tab, e.g. 3 becomes 0
    /// while 1 stays. Showing them leaves the index alone.
    /// </summary>
    partial void OnShowDevTabsChanged(bool value)
    {
        if (value) return;
        if (RightTabIndex >= 2) RightTabIndex = 0;
    }

    /// <summary>
    /// Toggling the document-only option re-applies the activity filter.
    /// </summary>
    partial void OnActivityThisDocumentOnlyChanged(bool value) => ApplyActivityFilter();

    /// <summary>
    /// Both layout options re-run the same layout filter.
    /// </summary>
    partial void OnLayoutProblemsOnlyChanged(bool value) => ApplyLayoutFilter();

    partial void OnLayoutSkipEmptyChanged(bool value) => ApplyLayoutFilter();
}
