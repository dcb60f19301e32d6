using System.IO.Compression;
using ValsaNix.Services;
using Xunit;
using static MelnotorHWP.Tests.Hwpx.HwpxFile;

namespace MelnotorHWP.Tests.Hwpx;

/// <summary>get_sections and delete_section read the snapshot with HwpxSections.Read and write the candidate with RemoveToCopy.</summary>
public sealed class HwpxSectionsTests : TempFolder
{
    [Fact]
    public void Sections_are_read_and_one_is_removed_into_a_copy()
    {
        var source = Write(PathOf("before.hwpx"), First("첫 구역") + P("둘"), P("") + P("가운데 구역") + Table(["칸"]), P("끝 구역"));
        var bytes = File.ReadAllBytes(source);

        var sections = HwpxSections.Read(source);

        Assert.Equal(new[] { "section0", "section1", "section2" }, sections.Select(s => s.Id));
        Assert.Equal(new[] { "첫 구역", "가운데 구역", "끝 구역" }, sections.Select(s => s.FirstText));
        Assert.Equal(new[] { 2, 3, 1 }, sections.Select(s => s.Paragraphs));
        Assert.Equal(new[] { 0, 1, 0 }, sections.Select(s => s.Tables));
        Assert.StartsWith("<hp:secPr>", sections[0].SettingsXml);
        Assert.Null(sections[1].SettingsXml);

        var copy = PathOf("candidate.hwpx");
        HwpxSections.RemoveToCopy(source, copy, 1, sections[1].Fingerprint);

        // The handler's check: the remaining section XML survives byte for byte, in order.
        var left = HwpxSections.Read(copy);
        Assert.Equal(new[] { sections[0].ContentHash, sections[2].ContentHash }, left.Select(s => s.ContentHash));
        Assert.Equal(new[] { "section0", "section2" }, left.Select(s => s.Id));
        using (var zip = ZipFile.OpenRead(copy))
        {
            Assert.Null(zip.GetEntry("Contents/section1.xml"));
            Assert.Equal("mimetype", zip.Entries[0].FullName);
            Assert.Equal(zip.Entries[0].Length, zip.Entries[0].CompressedLength);
            using var hpf = new StreamReader(zip.GetEntry("Contents/content.hpf")!.Open());
            Assert.DoesNotContain("section1", hpf.ReadToEnd());
            Assert.Equal("application/hwp+zip", new StreamReader(zip.Entries[0].Open()).ReadToEnd());
        }
        Assert.Equal(bytes, File.ReadAllBytes(source));
    }

    [Fact]
    public void Removal_is_refused_unless_the_section_is_the_one_read_and_not_the_only_one()
    {
        var source = Write(PathOf("a.hwpx"), P("하나"), P("둘"));
        var sections = HwpxSections.Read(source);
        var copy = PathOf("copy.hwpx");

        // The fingerprint holds the section's place: section 1's fingerprint does not remove section 0.
        Assert.Throws<InvalidOperationException>(() => HwpxSections.RemoveToCopy(source, copy, 0, sections[1].Fingerprint));
        Assert.Throws<ArgumentOutOfRangeException>(() => HwpxSections.RemoveToCopy(source, copy, 2, sections[1].Fingerprint));
        var single = Write(PathOf("single.hwpx"), P("하나"));
        Assert.Throws<InvalidOperationException>(() => HwpxSections.RemoveToCopy(single, copy, 0, HwpxSections.Read(single)[0].Fingerprint));
        Assert.False(File.Exists(copy));
        File.WriteAllText(copy, "user's file");
        Assert.Throws<IOException>(() => HwpxSections.RemoveToCopy(source, copy, 1, sections[1].Fingerprint));
        Assert.Equal("user's file", File.ReadAllText(copy));
    }

    [Fact]
    public void Without_content_hpf_sections_follow_their_number()
    {
        var source = Write(PathOf("a.hwpx"), Enumerable.Range(0, 11).Select(i => P("s" + i)).ToArray());
        using (var zip = ZipFile.Open(source, ZipArchiveMode.Update))
            zip.GetEntry("Contents/content.hpf")!.Delete();

        Assert.Equal(Enumerable.Range(0, 11).Select(i => "s" + i), HwpxSections.Read(source).Select(s => s.FirstText));
    }
}
