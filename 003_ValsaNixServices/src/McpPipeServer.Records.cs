using System.IO.Pipes;
using System.Text.Json;
using ValsaNix.Models;

namespace ValsaNix.Services;

/// <summary>
/// MCP 3차 — 로컬 도구 서버. 명명 파이프(`hwp4o-mcp`)로 외부에 노출한다(사양 §6.1 경로 A).
/// 매 요청마다 그 순간 열린 문서를 다시 알아내므로(<c>GetCurrentDocument</c>/<c>SyncDocumentList</c>)
/// 문서를 바꾼 뒤에도 MCP가 자동으로 따라간다 — MCP는 GUI 내부값(id/revision)을 캡처해 들고 있지 않는다.
///
/// 와이어 형식은 <see cref="McpPipeProtocol"/>에 문서화된 <c>string? → string</c>:
/// GUI 런타임이 없으면 항상 오류 JSON을 돌려준다(IPC 수준 오류만 아니다). 직렬화 실패까지 응답으로
/// 끌어올려 수신 스레드가 조용히 죽지 않게 한다(BX-0039).
/// </summary>
public sealed partial class McpPipeServer : IDisposable
{
    /// <summary>본문 표 한 칸의 교체안(`fill_cells` 항목). `text`가 빈 문자열이면 "그 칸을 비워라"다.
    /// 새 escape는 없다 — 항목별 브리지 요청(`{"action":"insert_text"...}`)이 새지 않는 텍스트를
    /// 쓰는 바로 그 경로다.</summary>
    private sealed partial record CellEdit(int Table, int Cell, string Expected, string Text);
    /// <summary>5단계 — 이 GUI 프로세스가 큐 워커 스레드에서 돌리는 도구의 취소 창구. 도구 단위로
    /// 하나만 둔다 — STA는 동메, 한 번에 하나라는 전제(사양 §2). 취소는 워커가 받지 못한 작업을
    /// 버리는 queued 단계까지만이다.</summary>
    private sealed class StaRun
    {
        public StaRun(string tool, DateTime startedAt)
        {
            Tool = tool;
            StartedAt = startedAt;
            // Each run owns its own token source, so cancelling one run never affects a later run
            // of the same tool.
            Cancel = new CancellationTokenSource();
        }
        /// <summary>세션 편입(BX-0082) 뒤 도구 하나는 때가 같은 다른 도구와 STA 하나를 나눠 쓸 수
        /// 있다. 묶음 행의 표기에 쓰는 세션 레이블 — 편입되지 않은 도구의 묶음에는 없다.</summary>
        public string Session { get; init; }
        public string Tool { get; }
        public DateTime StartedAt { get; }
        public CancellationTokenSource Cancel { get; }
        /// <summary>운영자가 눌렀는가를 도구가 스스로 재지 않게 명분을 한 번 적는다(이후 건은 첫 명분
        /// 그대로 — dead 전사가 한 전사의 몫이듯).
        /// "전사 N초 갱신 없음"·"paced ~Ns만큼 멈춤" — 진행 보고가 멈춘 때는 명분이 다르다(§4).</summary>
        public volatile string CancelReason;
        /// <summary>지금 어느 단계인가(§5.1) — 전사가 그 순간마다 갱신한다. null이면 진행 보고가
        /// 한 번도 오지 않은 것 — paced 구간 안이거나 optional 단계라서다(무음을 오가던 곳들이 그 빈칸).</summary>
        public volatile LayoutReadProgress Stage;
        public DateTime StageAt;
        /// <summary>운영 패널 한 줄('단계 · 커서 · N초 전') — null이면 아직 단계 보고가 없는 때(그 빈칸이
        /// 곧 블로킹 걸) 다른 깜빡임(§5.3).</summary>
        public string StageText
        {
            get
            {
                // Stage is read once into a local so a concurrent writer cannot swap it between
                // the null check and the field reads.
                var s = Stage;
                if (s is null) return null;                          // 블로킹 걸 자리
                // Caret is optional; when absent the line carries no cursor part rather than an
                // empty "(커서 )".
                var caret = s.Caret is { } c ? $" (커서 {c.Item1}:{c.Item2}:{c.Item3})" : "";
                // A non-positive Total means the count is unknown, so no "Done/Total" span is
                // shown; e.g. Done 3, Total 10 gives " 3/10".
                var span = s.Total > 0 ? $" {s.Done}/{s.Total}" : "";
                // Age is measured from StageAt, not from the Stage object, so StageAt must be
                // written together with Stage; a stale StageAt makes a fresh stage look old.
                // Seconds are truncated, so 2.9 seconds shows as "2초 전".
                return $"{s.Stage}{span}{caret}, {(int)(DateTime.Now - StageAt).TotalSeconds}초 전";
            }
        }
        public void RequestCancel(string reason)
        {
            // Only the first reason is kept; later cancel requests leave CancelReason unchanged
            // even though they still signal the token.
            CancelReason ??= reason;
            // Cancelling an already-cancelled source is harmless; only a disposed source throws,
            // which means the run already ended.
            try { Cancel.Cancel(); }
            catch (ObjectDisposedException) { }                      // 그 사이 끝났다 — no-op이 맞다
        }
    }
    /// <summary>표 한 벌의 이전 — 표 사본 워터마크/앵커. 표 경로가 행·열을 다루듯(사양 §3.7.4) 형태로
    /// 나무는다: 표 한 벌을 옮긴 '표'의 값이지 넣어서 옮긴 행·열의 권유가 아니다. <paramref name="From"/>
    /// 은 0부터의 originalTableIndex — 1부터인 LOG 번호가 아니다(§8.3).</summary>
    internal sealed record TableCopy(
        int? From, int To,
        int Rows, int Cols);
    /// <summary>이 세션이 새로 만든 참조 하나의 매핑 — `reopen_and_edit` 복원 요약에 싣는다(사양 §7).
    /// 이전 문서의 세션이나 남의 묶음이 낸 참조는 여기에 들어오지 않는다(§3.7.3) — 이 목록은 이
    /// 묶음("배치")이 새로 만든 참조뿐이다. TableIndex/CellIndex는 preview의 이름 그대로(Word측 번호)
    /// — 옮겨지기 전 이름이 아니다(§3.7.3의 role 일관성).</summary>
    internal sealed record RefMatch(
        string RefId, string Status,
        int List, int Paragraph, int? WasParagraph, int? IssuedAtRevision,
        int? TableIndex, int? CellIndex);
    /// <summary>라이브 리라이트 미리보기 결과(사양 §3.7.7) — actions[]가 실림을 알았을 때 쓴다.</summary>
    private sealed record LiveRewritePreview(
        HwpxLayoutContext Context, ParagraphLayoutResult Before, ParagraphLayoutResult After,
        int LineCountDelta, bool Applied);
    /// <summary>제안 재료 한 단락과 LLM 답(BX-0082) — GUI 내부 이름공간 paragraphId로 되묶여 나온다.</summary>
    private sealed record OutlineSuggestion(
        string RequestKey, string ParagraphId,
        bool IsHeading, int? Level, string Reason, string Status);
    /// <summary>개요 회수점(BX-0082, 사양 §3.7.8) — outline-unflow가 적용 직전 스냅샷을 쥐는 자리.
    /// 적용 때 블록별 before/after 회수 문자열을 넣고(BX-0123) 문서별 DocumentViewProjection을
    /// 스냅샷에 싣는다(BX-0042·BX-0121) — STA 전사가 캡처한 이유는 같다: JSON 직렬화를 STA에
    /// 끌어올리지 않고(사양 §4.5.4) 그사이 UI 스레드가
    /// 섞는 일 없이 만드는 쪽에 맡긴다. Id는 회수점 디렉터리 경로가 아니라 화이트리스트를 거친
    /// clpwr- 토큰이다. 적용된 건은 자동 파기한다(문서는 적용 결과로의 진전이지 회수 상태가 아니다).
    /// <see cref="Before"/> 캡처에 단락별 발췌(§3.7.8).</summary>
    private sealed partial record OutlineApplyCheckpoint(
        string Id, string Doc, string PlanId,
        IReadOnlyList<OutlineCheckpointBlock> Blocks,
        Dictionary<string, string> Before, DateTime At)
    {
        /// <summary>
        /// Mutable so a checkpoint can be marked as reverted in place while its captured snapshot
        /// fields stay fixed.
        /// </summary>
        public bool Reverted { get; set; }
    }
}
