using System.Threading;
using System.Threading.Tasks;
using ValsaNix.Models;

namespace ValsaNix.Services;

/// <summary>
/// 쪽 훑기 화면의 연결 — 한 STA 스레드를 돌려 쓰고(COM 창고에 매
/// 묶인다), 다른 작업과 겹치지 않게 한 번만 맡긴다.
/// </summary>
public sealed class ComPagePeekSource : IPagePeekSource
{
    private readonly HwpComService _service;
    private readonly Func<bool> _busy;
    private readonly Action<bool> _setBusy;
    /// <summary>
    /// A single slot means only one piece of work runs at a time, shared or exclusive.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>지금 본문을 손보는 중인지와, 그 올림기를 잡고 내리는 쪽 — 화면의 놀음 읽기가 기다린다.</summary>
    public ComPagePeekSource(HwpComService service, Func<bool>? busy = null,
        Action<bool>? setBusy = null)
    {
        _service = service;
        _busy = busy ?? (() => false);
        _setBusy = setBusy ?? (_ => { });
    }

    /// <summary>손보기·돌리기·되돌리기가 도는 동안은 훑기를 새로 읽지 않는다.</summary>
    public bool Busy => _busy() || _gate.CurrentCount == 0;

    /// <summary>
    /// STA 스레드에서 한 토막을 돌리고 결과를 받는다. 실제 COM 문서의
    /// 임시 자리 바꾸기·되돌리기는 exclusive로 다른 작업과 겹치지 않게 한다.
    /// </summary>
    private async Task<T> Run<T>(Func<T> work, bool exclusive = false)
    {
        await _gate.WaitAsync();
        // 되돌림 자리는 글 하나에 붙어 가며, 다른 일이 도는 사이에는 맡지 않는다
        // (훑음이 돌리기 중의 조판을 읽거나 문서 목록이 엉키는 것을 막는다).
        // 되돌리기는 후속 지시 중간에 간섭하지 않도록 pause·continue가 아니라
        // 전체 직렬화로 다룬다.
        if (exclusive)
        {
            var waited = 0;
            // The wait gives up after about 15 seconds, in 100 ms steps, while still holding the
            // gate.
            while (_busy() && waited < 15000)
            {
                await Task.Delay(100);
                waited += 100;
            }
            if (_busy())
            {
                // The gate is released here because this path leaves before the try/finally that
                // normally releases it.
                _gate.Release();
                throw new InvalidOperationException("다른 작업이 끝난 뒤 다시 눌러 주세요.");
            }
            _setBusy(true);
        }
        try
        {
            // Continuations run asynchronously so that the awaiting code does not resume on the
            // short-lived STA thread.
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Each piece of work gets a new STA thread because the COM calls need a
            // single-threaded apartment.
            var thread = new Thread(() =>
            {
                try { done.SetResult(work()); }
                catch (Exception ex) { done.SetException(ex); }
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return await done.Task;
        }
        finally
        {
            // Busy is cleared before the gate is released, so the next waiter does not see stale
            // busy state.
            if (exclusive) _setBusy(false);
            _gate.Release();
        }
    }

    public Task<IReadOnlyList<HwpDocumentInfo>> DocumentsAsync()
        => Run(_service.GetOpenDocuments);

    public Task<PeekState> StateAsync(HwpDocumentInfo doc)
        => Run(() => _service.ReadPeekState(doc));

    /// <summary>
    /// 오디트용 — 문단·줄 모양 읽기가 자리를 임시로 옮기므로
    /// 본문 손보기와 같은 자리바꿈 옷을 입힌다(겹치면 한컴이 돎).
    /// pause/continue가 아니라 자리를 맡아 다른 일이 끼어들지
    /// 못하게 한다(지시 중간에서 자리·view가 흔들리지 않게).
    /// </summary>
    public Task<LayoutAuditReport> ReadLayoutAsync(HwpDocumentInfo doc)
        => Run(() => _service.AuditLayout(doc), exclusive: true);

    public Task<string?> NavigateAsync(HwpDocumentInfo doc, LayoutNavigationTarget target)
        => Run(() => _service.MoveCursorToLayoutLine(doc, target), exclusive: true);

    public Task SelectParagraphAsync(HwpDocumentInfo doc, int list, int paragraph)
        => Run(() => { _service.SelectLayoutParagraph(doc, list, paragraph); return true; }, exclusive: true);

    public Task PlaceCaretAsync(HwpDocumentInfo doc, int list, int paragraph, int position)
        => Run(() => { _service.PlaceLayoutCaret(doc, list, paragraph, position); return true; }, exclusive: true);

    public Task ShowAsync(HwpDocumentInfo doc)
        => Run(() => { _service.ShowDocumentWindow(doc); return true; }, exclusive: true);
}
