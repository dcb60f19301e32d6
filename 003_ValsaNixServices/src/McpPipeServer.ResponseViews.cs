using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using ValsaNix.Models;

namespace ValsaNix.Services;

/// <summary>
/// WPF GUI 프로세스 내부 Named Pipe 서버.
/// - GUI의 Dispatcher에 작업을 등록해 UI 스레드에서 화면 문서를 조작
/// - 화면의 현재 문서를 대상으로 작업을 수행
/// </summary>
public sealed partial class McpPipeServer : IDisposable
{
    /// <summary>
    /// 문단 개요 단계 적용 전 본문 스냅샷.
    /// 적용 전(before) 본문을 저장해 두고 되돌릴 때 사용한다.
    /// </summary>
    private sealed partial record OutlineApplyCheckpoint
    {
        /// <summary>
        /// Maps each key to its body text as it was before the outline step was applied, so
        /// restoring writes these values back.
        /// </summary>
        public Dictionary<string, string> Before { get; init; } = Before;

        /// <summary>
        /// Time the snapshot was taken.
        /// </summary>
        public DateTime At { get; init; } = At;

        /// <summary>되돌림을 한 번만 수행한다(이중 되돌림이 사용자 편집 본문을 덮어쓰는 것을 막음).</summary>
        public bool Restored { get; set; }
    }

    #region OverflowSummary

    /// <summary>응답 JSON에 담는 숨은 줄 한 줄.</summary>
    private sealed record HiddenLineView(string Cell, string Text, string? RefId);

    /// <summary>개요/본문 넘침 경고의 응답 형태(안 들어간 부분이 포함된다).</summary>
    private sealed record OverflowWarningView(
        string Level,
        int Page,
        int TableIndex,
        string OverflowKind,
        double IntoMarginMm,
        double BeyondPaperMm,
        string Message,
        IReadOnlyList<HiddenLineView> HiddenLines,
        int? MoreHiddenLines)
    {
        // 다음 조치: "allow_page_split" / "shorten_text"(텍스트를 줄임) / "shrink_format"(글꼴·칸 나누기를 조정해 쪽 칸에 맞춘다).
        public string[] Options => new[] { "allow_page_split", "shorten_text", "shrink_format" };

        /// <summary>
        /// Optional fields left null when there is no baseline to compare against.
        /// </summary>
        public string? Origin { get; init; }

        /// <summary>
        /// Margin intrusion measured before the change, for comparison with IntoMarginMm.
        /// </summary>
        public double? BaselineIntoMarginMm { get; init; }

        /// <summary>
        /// Overrun past the paper edge measured before the change, for comparison with
        /// BeyondPaperMm.
        /// </summary>
        public double? BaselineBeyondPaperMm { get; init; }
    }

    /// <summary>이 세션에서 연 대상 문서 하나.</summary>
    private sealed record OpenedDocument(
        HwpDocumentInfo Doc,
        string Role,
        DateTime At,
        bool Owned)
    {
        /// <summary>리마인더를 이 문서에 한 번이라도 붙였는지(같은 문서 반복 리마인더 방지).</summary>
        public bool Reminded { get; set; }
    }

    #endregion
}
