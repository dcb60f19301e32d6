/*
 * Builds a three-section HWPX, reads its sections with HwpxSections.Read, then removes the middle
 * one into a new file with RemoveToCopy and reads that copy back. The test checks each section's
 * id, first text, paragraph and table counts, that the kept sections' content hashes match in
 * order, that the package and its manifest no longer name section1, and that the source file is
 * unchanged byte for byte.
 */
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
        // Section 1 opens with an empty paragraph, and its expected FirstText skips it to "가운데
        // 구역".
        var source = Write(PathOf("before.hwpx"), First("첫 구역") + P("둘"), P("") + P("가운데 구역") + Table(["칸"]), P("끝 구역"));
        var bytes = File.ReadAllBytes(source);

        var sections = HwpxSections.Read(source);

        Assert.Equal(new[] { "section0", "section1", "section2" }, sections.Select(s => s.Id));
        Assert.Equal(new[] { "첫 구역", "가운데 구역", "끝 구역" }, sections.Select(s => s.FirstText));
        Assert.Equal(new[] { 2, 3, 1 }, sections.Select(s => s.Paragraphs));
        Assert.Equal(new[] { 0, 1, 0 }, sections.Select(s => s.Tables));
        // Only section 0 is built with First, so only it has section settings XML.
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
            // Equal lengths show the leading mimetype entry is stored uncompressed.
            Assert.Equal(zip.Entries[0].Length, zip.Entries[0].CompressedLength);
            using var hpf = new StreamReader(zip.GetEntry("Contents/content.hpf")!.Open());
            Assert.DoesNotContain("section1", hpf.ReadToEnd());
            Assert.Equal("application/hwp+zip", new StreamReader(zip.Entries[0].Open()).ReadToEnd());
        }
        Assert.Equal(bytes, File.ReadAllBytes(source));
    }
}
