/*
 * Tests HwpxCompare.Compare by writing two HWPX packages from section bodies and opening both as
 * read-only zip archives. The helper returns the list of changes, the total number of changes, and
 * a summary of each side. The tests cover paragraph and cell pairing, picture sizes, and the limit
 * on how many changes are listed.
 */
using System.IO.Compression;
using ValsaNix.Services;
using Xunit;
using static MelnotorHWP.Tests.Hwpx.HwpxFile;

namespace MelnotorHWP.Tests.Hwpx;

/// <summary>compare_documents with path and otherPath: HwpxCompare.Compare over the two packages.</summary>
public sealed class HwpxCompareTests : TempFolder
{
    private (List<VersionChange> Changes, int Total, VersionSummary Old, VersionSummary New) Compare(string[] old, string[] @new)
    {
        // Guid file names keep each package distinct in the shared folder. Both archives are
        // disposed when the helper returns, so Compare must finish reading them before then.
        using var a = ZipFile.OpenRead(Write(PathOf(Guid.NewGuid() + ".hwpx"), old));
        using var b = ZipFile.OpenRead(Write(PathOf(Guid.NewGuid() + ".hwpx"), @new));
        return HwpxCompare.Compare(a, b);
    }

    [Fact]
    public void Two_files_compare_paragraph_by_paragraph_and_cell_by_cell()
    {
        // The picture's width and height attributes are expected back as "50×25 mm" in
        // PictureSizesAfter.
        const string picture = "<hp:pic><hp:sz width=\"14173\" height=\"7087\"/></hp:pic>";
        var (changes, total, old, @new) = Compare(
            [P("제목") + P("둘째") + Table(["a", "b"])],
            [P("제목") + P("둘째 고침") + P("새 문단", inner: picture) + Table(["a", "c"])]);

        Assert.Equal(new VersionSummary(3, 1, 0, 0), old);
        Assert.Equal(new VersionSummary(4, 1, 1, 0), @new);
        // Three changes: the edited second paragraph, the added paragraph, and cell "b" becoming
        // "c". The unchanged title and cell "a" produce none.
        Assert.Equal(3, total);
        Assert.Equal(new[] { "changed", "added", "changed" }, changes.Select(c => c.Kind));
        Assert.Equal(("문단 1", "둘째", "둘째 고침"), (changes[0].Where, changes[0].Before, changes[0].After));
        Assert.Equal(("문단 2", "새 문단", 1, "50×25 mm"), (changes[1].Where, changes[1].After, changes[1].PicturesAfter!.Value, changes[1].PictureSizesAfter));
        Assert.Equal(("표 0 칸 1", "b", "c"), (changes[2].Where, changes[2].Before, changes[2].After));
    }

    [Fact]
    public void A_paragraph_replaced_by_a_cell_is_two_changes_and_the_list_is_capped()
    {
        // An edited unit is paired into one change only with a unit of its own kind.
        var (changes, _, _, _) = Compare([Table(["a"]) + P("x")], [Table(["a", "y"])]);
        Assert.Equal(new[] { ("removed", "문단 1"), ("added", "표 0 칸 1") }, changes.Select(c => (c.Kind, c.Where)));

        // Every one of the 250 paragraphs changes, so Total counts all 250, while Changes stops at
        // MaxChanges.
        var many = Compare(
            [string.Concat(Enumerable.Range(0, 250).Select(i => P("old " + i)))],
            [string.Concat(Enumerable.Range(0, 250).Select(i => P("new " + i)))]);
        Assert.Equal(250, many.Total);
        Assert.Equal(HwpxCompare.MaxChanges, many.Changes.Count);
    }
}
