/*
 * Wraps navigator items, activity entries, check results and original-form targets and drafts as
 * rows for WPF binding. Each row derives its display text, indentation, tooltip or font weight
 * from the wrapped record. Draft rows are observable, so their inclusion and execution status can
 * change while they are bound.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ValsaNix.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ValsaNix.ViewModels;

public sealed record OutlinePageView(string Title, string Summary, double Width, double Height, IReadOnlyList<object> Shapes, IReadOnlyList<string> Notes);

public sealed record NavRow(NavigatorItem Item)
{
    /// <summary>
    /// Only "개요" items are indented, by 14 per level beyond the first: level 3 gives 28, while
    /// levels 0 and 1 give 0.
    /// </summary>
    public Thickness Indent => new(Item.Kind == "개요" ? Math.Max(0, Item.Level - 1) * 14 : 0, 0, 0, 0);
    public string Display => Item.Display;
    /// <summary>
    /// A problem takes precedence over the numbering tips, and a manual-number tip appears only
    /// when Number is non-empty.
    /// </summary>
    public string Tip => Item.Problem is not null ? "⚠ " + Item.Problem : Item.Auto ? "자동 번호" : Item.Number.Length > 0 ? "직접 쓴 번호" : "";
    public bool HasProblem => Item.HasProblem;
    public FontWeight Weight => Item.Kind == "개요" && Item.Level <= 1 ? FontWeights.SemiBold : FontWeights.Normal;
}
public sealed record ActivityRow(DateTime Time, string Tool, string? File, string State, string Elapsed, string? Error)
{
    public string TimeText => Time.ToString("HH:mm:ss");
    public bool Running => State == "진행 중";
    public bool Failed => State == "실패";
    public string FileText => File ?? "";
}
public sealed record CheckRow(
    string Kind,
    string Title,
    string Detail,
    NavigatorItem? Item,
    LiveLayoutFinding? Finding);

public sealed record OriginalFormTargetRow(OriginalFormTarget Target)
{
    /// <summary>
    /// The indexes are zero-based and shown one-based, so TableIndex 0, Row 2 and Col 1 display as
    /// table 1, row 3, column 2.
    /// </summary>
    public string Address => $"표 {Target.TableIndex + 1} · 행 {Target.Row + 1} · 열 {Target.Col + 1}";
    public string Kind => Target.Kind switch { "empty" => "빈칸", "choices" => "선택지", "container" => "표 묶음", _ => "본문" };
    public string Text => Target.Text;
}

public partial class OriginalFormDraftRow : ObservableObject
{
    public OriginalFormDraft Draft { get; }
    public string Address { get; }
    public string Before => Draft.ExpectedText;
    public string After => Draft.Text;
    /// <summary>
    /// Any status other than "valid" shows Reason, or the fallback text when Reason is null.
    /// </summary>
    public string Validation => Draft.Status == "valid" ? "작성안 확인됨" : Draft.Reason ?? "확인 필요";
    /// <summary>
    /// Every draft starts included and not yet applied.
    /// </summary>
    [ObservableProperty] private bool _included = true;
    [ObservableProperty] private string _executionStatus = "미반영";
    [ObservableProperty] private string _executionDetail = "";

    public OriginalFormDraftRow(OriginalFormDraft draft, string address)
    {
        Draft = draft;
        Address = address;
    }
}
