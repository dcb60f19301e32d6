/*
 * Checks how a collection of named fields ranks repeats: after CorrectFieldNumberAndCount each
 * field holds its rank among fields of the same name and that name's total, and FindBackward picks
 * a same-named field by counting from the last.
 */
using Melnotor.Automation.JalveRa;
using Xunit;

namespace MelnotorHWP.Tests.Library;

public class HwpFieldCollectionTests
{
    private static HwpFieldCollection Fields(params string[] names)
    {
        var fields = new HwpFieldCollection();
        foreach (var name in names)
            fields.Add(new HwpField { name = name });
        fields.CorrectFieldNumberAndCount();
        return fields;
    }

    [Fact]
    public void Same_named_fields_get_their_rank_and_the_shared_count()
    {
        var fields = Fields("A", "B", "A", "A");

        Assert.Equal(new[] { 0, 0, 1, 2 }, fields.Select(f => f.numberCorrected));
        Assert.Equal(new[] { 3, 1, 3, 3 }, fields.Select(f => f.count));
    }

    [Fact]
    public void FindBackward_counts_same_named_fields_from_the_end()
    {
        var fields = Fields("A", "B", "A", "A");

        Assert.Same(fields[3], fields.FindBackward("A"));
        // The three "A" fields, counted from the end, are 3, 2 and 0, so index 2 lands on the
        // first one and index 3 runs past them to null.
        Assert.Same(fields[0], fields.FindBackward("A", 2));
        Assert.Null(fields.FindBackward("A", 3));
        Assert.Null(fields.FindBackward("C"));
    }
}
