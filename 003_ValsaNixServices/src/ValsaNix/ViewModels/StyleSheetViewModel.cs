/*
 * Backs a style-sheet view: it holds a document title and its style list and, for the selected
 * style, exposes paragraph and character settings as ready-formatted strings. The generated
 * SelectedStyle property calls OnSelectedStyleChanged on each change. That method resolves the
 * linked style names through a map built once in the constructor and raises change notifications
 * for the computed display getters, which raise none themselves. An empty string stands for no
 * selection or a missing shape.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ValsaNix.Models;

namespace ValsaNix.ViewModels;

public partial class StyleSheetViewModel : ObservableObject
{
    public string DocumentTitle { get; }
    public IReadOnlyList<HwpStyleInfo> Styles { get; }

    /// <summary>
    /// The attributes notify only the three visibility and title properties; OnSelectedStyleChanged
    /// notifies the other display values.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasParaShape))]
    [NotifyPropertyChangedFor(nameof(HasCharShape))]
    [NotifyPropertyChangedFor(nameof(DetailTitle))]
    private HwpStyleInfo? _selectedStyle;

    // 스타일 ID → 이름 맵
    private readonly Dictionary<int, string> _styleNameMap;

    public StyleSheetViewModel(HwpDocumentInfo doc, IReadOnlyList<HwpStyleInfo> styles)
    {
        DocumentTitle = doc.DisplayTitle;
        Styles = styles;
        // ToDictionary throws if two styles share an Id, so style Ids must be unique.
        _styleNameMap = styles.ToDictionary(s => s.Id, s => s.Name);
    }

    // 상세 섹션 표시 조건
    public bool HasParaShape => SelectedStyle?.ParaShape != null;
    public bool HasCharShape => SelectedStyle?.CharShape != null;
    public string DetailTitle => SelectedStyle?.Name ?? "(스타일을 선택하세요)";

    // 연결 스타일 이름
    public string NextStyleDisplay { get; private set; } = "";
    /// <summary>
    /// Set only in OnSelectedStyleChanged, which raises their notifications because these setters
    /// do not.
    /// </summary>
    public string BaseStyleDisplay { get; private set; } = "";

    // 문단 모양 표시
    public string AlignDisplay => SelectedStyle?.ParaShape?.AlignH ?? "";
    public string MarginLeftDisplay => SelectedStyle?.ParaShape is { } ps ? $"{ps.MarginLeft:F1} mm" : "";
    public string MarginRightDisplay => SelectedStyle?.ParaShape is { } ps ? $"{ps.MarginRight:F1} mm" : "";
    /// <summary>
    /// A negative first-line indent is shown by its magnitude as a hanging indent, e.g. -3.5 gives
    /// "내어쓰기 3.5 mm"; zero and above show as they are.
    /// </summary>
    public string IndentDisplay => SelectedStyle?.ParaShape is { } ps
        ? ps.IndentFirst >= 0 ? $"{ps.IndentFirst:F1} mm" : $"내어쓰기 {-ps.IndentFirst:F1} mm"
        : "";
    public string SpacingBeforeDisplay => SelectedStyle?.ParaShape is { } ps ? $"{ps.SpacingBefore:F1} mm" : "";
    public string SpacingAfterDisplay => SelectedStyle?.ParaShape is { } ps ? $"{ps.SpacingAfter:F1} mm" : "";
    /// <summary>
    /// Type 비율 shows a whole-number percent, e.g. 160 gives "160%"; any other type shows one
    /// decimal with pt, e.g. 12 gives "12.0 pt".
    /// </summary>
    public string LineSpacingDisplay => SelectedStyle?.ParaShape is { } ps
        ? ps.LineSpacingType == "비율" ? $"{ps.LineSpacingValue:F0}%" : $"{ps.LineSpacingValue:F1} pt"
        : "";
    public string LineSpacingTypeDisplay => SelectedStyle?.ParaShape?.LineSpacingType ?? "";

    // 글자 모양 표시
    public string FontHangulDisplay => SelectedStyle?.CharShape?.FontHangul ?? "";
    public string FontLatinDisplay => SelectedStyle?.CharShape?.FontLatin ?? "";
    public string PtDisplay => SelectedStyle?.CharShape is { } cs ? $"{cs.Pt:F1} pt" : "";
    /// <summary>
    /// ✓ or ✗ appears only when a character shape exists; otherwise the field is empty.
    /// </summary>
    public string BoldDisplay => SelectedStyle?.CharShape is { } cs ? (cs.Bold ? "✓" : "✗") : "";
    public string ItalicDisplay => SelectedStyle?.CharShape is { } cs ? (cs.Italic ? "✓" : "✗") : "";
    public string UnderlineDisplay => SelectedStyle?.CharShape is { } cs ? (cs.Underline ? "✓" : "✗") : "";
    public string StrikeDisplay => SelectedStyle?.CharShape is { } cs ? (cs.Strikethrough ? "✓" : "✗") : "";
    public string RatioDisplay => SelectedStyle?.CharShape is { } cs ? $"{cs.Ratio}%" : "";
    public string SpacingDisplay => SelectedStyle?.CharShape is { } cs ? $"{cs.Spacing}%" : "";
    public string TextColorDisplay => SelectedStyle?.CharShape?.TextColor ?? "";

    // 하단 바
    public string StyleCount => $"총 {Styles.Count}개 스타일";

    // SelectedStyle 변경 시 파생 표시값 갱신
    partial void OnSelectedStyleChanged(HwpStyleInfo? value)
    {
        // Clearing the selection blanks both linked-style names.
        if (value == null) { NextStyleDisplay = ""; BaseStyleDisplay = ""; }
        else
        {
            // A NextStyleId that is not in the map yields an empty name.
            NextStyleDisplay = _styleNameMap.TryGetValue(value.NextStyleId, out var n) ? n : "";
            // A BaseStyleId of 0 is shown as "(없음)" with no lookup; any other Id that is not in
            // the map gives an empty string.
            BaseStyleDisplay = value.BaseStyleId == 0 ? "(없음)"
                : _styleNameMap.TryGetValue(value.BaseStyleId, out var b) ? b : "";
        }

        // 계산 프로퍼티 알림
        OnPropertyChanged(nameof(NextStyleDisplay));
        // Each display property that depends on SelectedStyle must be listed here, or the view
        // will not refresh it.
        OnPropertyChanged(nameof(BaseStyleDisplay));
        OnPropertyChanged(nameof(AlignDisplay));
        OnPropertyChanged(nameof(MarginLeftDisplay));
        OnPropertyChanged(nameof(MarginRightDisplay));
        OnPropertyChanged(nameof(IndentDisplay));
        OnPropertyChanged(nameof(SpacingBeforeDisplay));
        OnPropertyChanged(nameof(SpacingAfterDisplay));
        OnPropertyChanged(nameof(LineSpacingDisplay));
        OnPropertyChanged(nameof(LineSpacingTypeDisplay));
        OnPropertyChanged(nameof(FontHangulDisplay));
        OnPropertyChanged(nameof(FontLatinDisplay));
        OnPropertyChanged(nameof(PtDisplay));
        OnPropertyChanged(nameof(BoldDisplay));
        OnPropertyChanged(nameof(ItalicDisplay));
        OnPropertyChanged(nameof(UnderlineDisplay));
        OnPropertyChanged(nameof(StrikeDisplay));
        OnPropertyChanged(nameof(RatioDisplay));
        OnPropertyChanged(nameof(SpacingDisplay));
        OnPropertyChanged(nameof(TextColorDisplay));
    }
}
