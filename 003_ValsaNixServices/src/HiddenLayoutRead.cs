using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ValsaNix.Services;

/// <summary>
/// 문서의 HWPX 사본을 이 호출이 띄운 숨은 한글에서 열어 쪽 배치를 읽는다. 사용자 한글은 건드리지 않고,
/// 읽는 자리(캐럿)는 진행으로 알려 사용자 창이 따라가게 할 수 있다.
/// </summary>
public static class HiddenLayoutRead
{
    /// <summary>읽는 동안 사용자 한글의 입력을 잠근다(캐럿 따라가기는 잠겼을 때만 한다).</summary>
    public static bool LockUserHancom { get; set; } = true;

    /// <summary>입력 잠금을 길게 잡아 두는 한도.</summary>
    public static TimeSpan? MaxLock { get; set; } = TimeSpan.FromMinutes(10);

    /// <summary>사용자 창의 캐럿이 숨은 한글이 읽는 자리를 따라간다.</summary>
    public static bool MirrorCaret { get; set; } = true;

    /// <summary>
    /// 사본(copy)을 숨은 한글에서 열고 끝까지 조판한 뒤 folder에 다시 저장해 그 모델로 읽는다.
    /// verify면 줄마다 캐럿으로 읽고, 아니면 저장된 줄을 쪽 글과 캐럿으로 묻는 쪽으로 놓는다.
    /// onlyPage와 previous가 있으면 앞 결과에서 그 쪽에 있던 문단만 다시 읽는다. 멈춤(cancel)은 다음 줄에서 듣는다.
    /// </summary>
    public static LayoutAuditReport Run(string copy, string folder, bool verify, CancellationToken cancel,
        Action<LayoutReadProgress>? progress = null, LayoutAuditReport? previous = null, int? onlyPage = null)
    {
        var prior = DocumentLayoutAudit.Progress;
        DocumentLayoutAudit.Progress = p => { progress?.Invoke(p); prior?.Invoke(p); };
        using var stop = HancomCancel.Enter(cancel, () => "쪽 배치 읽기 멈춤 요청");
        var clock = Stopwatch.StartNew();
        dynamic? hwp = null;
        try
        {
            DocumentLayoutAudit.Progress?.Invoke(new LayoutReadProgress("숨은 한글에서 사본 여는 중"));
            hwp = OriginalFormComRunner.CreateOwnedInstance();
            hwp.XHwpWindows.Item(0).Visible = false;
            OriginalFormComRunner.RegisterExistingSecurityModule(hwp);
            if (!(bool)hwp.Open(copy, "HWPX", ""))
                throw new IOException("숨은 한글이 사본을 열지 못했습니다: " + copy);
            long openMs = clock.ElapsedMilliseconds;
            object native = hwp;

            DocumentLayoutAudit.LayOutAllPages(native);
            // 조판을 마친 사본을 다시 저장해야 모든 문단에 한글의 줄이 담긴다.
            string fresh = Path.Combine(folder, "fresh.hwpx");
            if (!LayoutCom.Step("SaveAs:HWPX", () => (bool)hwp.SaveAs(fresh, "HWPX", DocumentLayoutAudit.SnapshotSaveArguments)))
                throw new IOException("숨은 한글이 조판한 사본을 저장하지 못했습니다.");
            HwpxLayoutModel model = LayoutCom.Step("단계:사본 모델 읽기", () => HwpxLayoutModel.Read(fresh));
            List<string> pageTexts = DocumentLayoutAudit.PageTexts(native);
            long laidMs = clock.ElapsedMilliseconds - openMs;
            string name = Path.GetFileName(copy);

            LayoutAuditReport report;
            if (onlyPage is int page && previous is not null && previous.Items.Count == model.Paragraphs.Count)
            {
                // 그 쪽에 있던 문단만 다시 읽고, 나머지는 앞 결과의 줄을 쓴다.
                var saved = DocumentLayoutAudit.Run(native, name, model, null, 0, verify: false, outline: false);
                var items = saved.Items.Select((item, i) => previous.Items[i].Lines.Any(l => l.Page == page) ? item : previous.Items[i]).ToList();
                items = DocumentLayoutAudit.Read(native, model, items, i => previous.Items[i].Lines.Any(l => l.Page == page));
                report = DocumentLayoutAudit.WithOutline(saved with
                {
                    Items = items,
                    Lines = items.Sum(i => i.LineCount),
                    Matched = items.Count(i => i.MatchesSaved == true),
                    Mismatched = items.Count(i => i.MatchesSaved == false),
                    Verified = previous.Verified,
                    TextsFromModel = previous.TextsFromModel,
                    PageTexts = pageTexts,
                }, model, pageTexts.Count);
            }
            else if (verify)
                report = DocumentLayoutAudit.Run(native, name, model, null, 0) with { PageTexts = pageTexts };
            else
            {
                report = DocumentLayoutAudit.WithPageTexts(
                    DocumentLayoutAudit.Run(native, name, model, null, 0, verify: false, outline: false),
                    model, pageTexts, !DocumentLayoutAudit.ExactPages);
                if (DocumentLayoutAudit.ExactPages) report = DocumentLayoutAudit.WithExactPages(report, model, native, pageTexts.Count);
            }
            return report with
            {
                Timings = $"열기 {openMs} ms · 조판·저장 {laidMs} ms · 읽기 {clock.ElapsedMilliseconds - openMs - laidMs} ms · {report.Timings}",
            };
        }
        finally
        {
            DocumentLayoutAudit.Progress = prior;
            if (hwp is not null)
            {
                // 사본을 버리고 이 호출이 띄운 한글만 끝낸다.
                try { hwp.Clear(1); hwp.Quit(); } catch { }
                try { Marshal.FinalReleaseComObject(hwp); } catch { }
            }
        }
    }
}
