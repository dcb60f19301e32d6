using ValsaNix.Services;
using Xunit;
using static MelnotorHWP.Tests.Mcp.FormHwpx;

namespace MelnotorHWP.Tests.Mcp;

/// <summary>
/// Original-form filling as original_form_stage / original_form_prepare / original_form_save run it:
/// a session over the form's snapshot stages proposals, prepares a validated job, and the saved
/// copy is checked by OriginalFormOutputVerifier. The snapshot is read with ReadStructure; the COM
/// inspection that marks it ComVerified needs the word processor, so the test marks it.
/// </summary>
public sealed class OriginalFormTests : IDisposable
{
    private readonly DirectoryInfo _dir = Directory.CreateTempSubdirectory("original-form-");
    private readonly string _form;

    // Cells: t0:c0 label, t0:c1 empty answer, t0:c2 choices, t0:c3 a blank to fill.
    private static readonly (string, string)[][][] Cells =
    [
        [Run("성명")], [Run("")], [Run("□ 예 □ 아니오")], [Run("기간: (    ) 개월")],
    ];

    public OriginalFormTests()
    {
        _form = Path.Combine(_dir.FullName, "form.hwpx");
        Write(_form, ["신청서"], 2, Cells);
    }

    public void Dispose() => _dir.Delete(true);

    private OriginalFormSession Open() =>
        new(new OriginalFormReader().ReadStructure(_form) with { ComVerified = true });

    private string Out(string name) => Path.Combine(_dir.FullName, name);

    [Fact]
    public void Stage_keeps_valid_proposals_and_rejects_the_rest()
    {
        var session = Open();
        var snap = session.SnapshotId;

        Assert.Equal("valid", session.Stage(snap, "t0:c1", "insert-empty", "", "홍길동").Status);
        Assert.Equal("valid", session.Stage(snap, "t0:c2", "checkmark", "□ 예 □ 아니오", "■ 예 □ 아니오", "예").Status);
        var blank = session.Stage(snap, "t0:c3", "edit", "기간: (    ) 개월", null, blank: 1, replacement: "12");
        Assert.Equal("valid", blank.Status);
        Assert.Equal("기간: (12) 개월", blank.Text);
        Assert.Equal(new[] { new OriginalFormSpan(0, 5, 4, "12") }, blank.Change!.Spans!);

        // Rejected proposals are kept with their reason; a second proposal for a cell is refused.
        Assert.Equal("Expected text does not match the snapshot", session.Stage(snap, "t0:c0", "edit", "이름", "성명(한글)").Reason);
        Assert.Equal("An empty answer cell and nonempty answer are required", session.Stage(snap, "t0:c0", "insert-empty", "성명", "x").Reason);
        Assert.Throws<InvalidDataException>(() => session.Stage(snap, "t0:c1", "insert-empty", "", "김철수"));
        Assert.Throws<InvalidDataException>(() => session.Stage("old", "t0:c1", "insert-empty", "", "김철수"));
        var ids = session.List().Where(d => d.Status == "valid").Select(d => d.Id).ToArray();
        Assert.Equal(3, ids.Length);

        var job = session.Prepare(snap, ids, Out("review.hwpx"), "review");
        Assert.Equal("#FF0000", job.ReviewColor);
        Assert.Equal(3, job.Changes.Count);
        Assert.Throws<InvalidDataException>(() => session.Prepare(snap, [session.List().First(d => d.Status == "rejected").Id], Out("x.hwpx"), "review"));
        Assert.Throws<IOException>(() => session.Prepare(snap, ids, _form, "submission"));

        // A form changed on disk after the snapshot is refused.
        File.AppendAllText(_form, " ");
        Assert.Throws<InvalidDataException>(() => session.Prepare(snap, ids, Out("late.hwpx"), "review"));
    }

    [Fact]
    public void The_saved_copy_must_hold_exactly_the_changes_in_the_review_colour()
    {
        var session = Open();
        var snap = session.SnapshotId;
        var ids = new[]
        {
            session.Stage(snap, "t0:c1", "insert-empty", "", "홍길동").Id,
            session.Stage(snap, "t0:c2", "checkmark", "□ 예 □ 아니오", "■ 예 □ 아니오", "예").Id,
            session.Stage(snap, "t0:c3", "edit", "기간: (    ) 개월", "기간: (12) 개월").Id,
        };
        var job = session.Prepare(snap, ids, Out("out.hwpx"), "review");

        // What the word processor saves: the changed glyphs in red, everything else as it was.
        (string, string)[][] insert = [Run("홍길동", Red)], check = [[("■ 예", Red), (" □ 아니오", Black)]],
            edit = [[("기간: (", Black), ("12", Red), (") 개월", Black)]];
        var good = Out("good.hwpx");
        Write(good, ["신청서"], 2, Cells[0], insert, check, edit);
        OriginalFormOutputVerifier.Verify(job, good);

        var black = Out("black.hwpx");
        Write(black, ["신청서"], 2, Cells[0], [Run("홍길동")], check, edit);
        Assert.Contains("color", Assert.Throws<InvalidDataException>(() => OriginalFormOutputVerifier.Verify(job, black)).Message);
        var touched = Out("touched.hwpx");
        Write(touched, ["신청서"], 2, [Run("성명 ")], insert, check, edit);
        Assert.Contains("content", Assert.Throws<InvalidDataException>(() => OriginalFormOutputVerifier.Verify(job, touched)).Message);
        var body = Out("body.hwpx");
        Write(body, ["신청서", "덧붙인 문단"], 2, Cells[0], insert, check, edit);
        Assert.Contains("body", Assert.Throws<InvalidDataException>(() => OriginalFormOutputVerifier.Verify(job, body)).Message);

        // The edit's spans must come from the source: a job whose spans were altered is invalid.
        var forged = job with { Changes = job.Changes.Select(c => c.Mode == "edit" ? c with { Spans = [new(0, 3, 5, "12")] } : c).ToList() };
        Assert.Throws<InvalidDataException>(forged.Validate);
    }

    [Fact]
    public void Saving_freezes_the_drafts_and_records_a_result_that_does_not_match_as_failed()
    {
        var session = Open();
        var snap = session.SnapshotId;
        var id = session.Stage(snap, "t0:c1", "insert-empty", "", "홍길동").Id;
        var (executionId, job) = session.BeginSave(snap, [id], Out("saved.hwpx"), "review");

        Assert.True(session.IsFrozen);
        Assert.Throws<InvalidOperationException>(() => session.Stage(snap, "t0:c3", "edit", "기간: (    ) 개월", "기간: (1) 개월"));
        Assert.Throws<InvalidOperationException>(() => session.BeginSave(snap, [id], Out("again.hwpx"), "review"));

        session.RecordItem(executionId, new OriginalFormItemProgress(id, "applying", null));
        Assert.Throws<InvalidOperationException>(() => session.RecordItem(executionId, new OriginalFormItemProgress(id, "applying", null)));
        var result = session.FinishSave(executionId, () =>
            new OriginalFormResult(true, job.OutputPath, 2, "", 0, job.OriginalSha256));
        Assert.Equal("failed", result.State);
        Assert.Equal("failed", result.Items!.Single().State);
        Assert.Equal("failed", session.Results().Single().State);
    }
}
