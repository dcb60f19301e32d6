/*
 * Tests HancomFiles' format detection, damage reports and Convert's argument checks on files
 * written into the class's temp folder. Bytes writes raw data under any name, so detection is
 * judged by content rather than by extension; Write and P from HwpxFile build valid HWPX packages.
 * The damage test edits one byte of a stored entry after the package is written. The convert test
 * checks that every refusal leaves the folder as it was.
 */
using System.IO.Compression;
using System.Text;
using ValsaNix.Services;
using Xunit;
using static MelnotorHWP.Tests.Hwpx.HwpxFile;

namespace MelnotorHWP.Tests.Hwpx;

/// <summary>check_file (Detect, SuggestedPath, DescribeDamage) and the checks convert_file makes before it starts the word processor.</summary>
public sealed class HancomFilesTests : TempFolder
{
    /// <summary>
    /// Writes the data to the named file in the test folder, replacing any earlier file, and
    /// returns the full path so the call can sit inside Detect.
    /// </summary>
    private string Bytes(string name, byte[] data)
    {
        File.WriteAllBytes(PathOf(name), data);
        return PathOf(name);
    }

    private static byte[] Ascii(string s) => Encoding.ASCII.GetBytes(s);

    /// <summary>
    /// Header bytes that Detect reports as "OLE" when followed by 600 zero bytes, and as "HWP" when
    /// the "HWP Document File" text follows those zeros.
    /// </summary>
    private static readonly byte[] Ole = [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1];

    [Fact]
    public void Check_file_reads_the_format_from_the_bytes_not_the_extension()
    {
        // An HWPX package saved under a .hwp name: Detect goes by content, so Matches is false and
        // SuggestedPath changes only the extension.
        var hwpx = Write(PathOf("saved.hwp"), P("글"));
        var info = HancomFiles.Detect(hwpx);
        Assert.Equal(("HWPX", false), (info.Format, info.Matches));
        Assert.Equal(PathOf("saved.hwpx"), HancomFiles.SuggestedPath(info));
        Assert.Null(HancomFiles.DescribeDamage(hwpx));

        string Format(string name, byte[] data) => HancomFiles.Detect(Bytes(name, data)).Format;
        Assert.Equal("HWP", Format("a.hwp", [.. Ole, .. new byte[600], .. Ascii("HWP Document File")]));
        Assert.Equal("PDF", Format("a.pdf", Ascii("%PDF-1.7\n")));
        Assert.Equal("HWPML", Format("a.hml", Ascii("<?xml version=\"1.0\"?><HWPML Version=\"2.8\">")));
        var hwp3 = HancomFiles.Detect(Bytes("old.hwp", Ascii("HWP Document File V3.00 \x1A\x01\x02\x03\x04\x05\0\0\0\0")));
        Assert.Equal(("HWP", true, "HML"), (hwp3.Format, hwp3.IsHwp3, hwp3.OpenFormat));

        // Files that are not the word processor's are not usable, and check_file says why.
        var doc = Bytes("a.doc", [.. Ole, .. new byte[600]]);
        Assert.Equal("OLE", HancomFiles.Detect(doc).Format);
        Assert.NotNull(HancomFiles.DescribeDamage(doc));
        var zip = PathOf("a.zip");
        // A zip whose only entry is an empty mimetype is reported as plain ZIP, not HWPX, and
        // counts as damaged.
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create)) archive.CreateEntry("mimetype");
        Assert.Equal("ZIP", HancomFiles.Detect(zip).Format);
        Assert.NotNull(HancomFiles.DescribeDamage(zip));
        var text = HancomFiles.Detect(Bytes("a.hwpx", Ascii("plain text")));
        Assert.Equal("UNKNOWN", text.Format);
        Assert.Null(text.ExpectedExtension);
        Assert.Equal("빈 파일", HancomFiles.Detect(Bytes("empty.hwp", [])).Detail);
    }

    [Fact]
    public void Damage_is_found_in_entries_and_in_the_zip_directory()
    {
        var path = Write(PathOf("a.hwpx"), P("글"));
        // The entry is stored with NoCompression so that its text appears verbatim in the file's
        // bytes and can be found and changed in place.
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Update))
        using (var writer = new StreamWriter(zip.CreateEntry("Contents/extra.xml", CompressionLevel.NoCompression).Open()))
            writer.Write("XYZXYZXYZXYZ");
        var bytes = File.ReadAllBytes(path);
        // Changing the first byte leaves the zip directory intact, but the entry's data no longer
        // matches the CRC recorded when it was written.
        bytes[bytes.AsSpan().IndexOf(Ascii("XYZXYZXYZXYZ"))] = (byte)'Q';
        File.WriteAllBytes(path, bytes);

        // The header still reads as HWPX; only reading every entry to the end finds the bad one.
        Assert.Equal("HWPX", HancomFiles.Detect(path).Format);
        var damage = HancomFiles.DescribeDamage(path);
        Assert.Contains("중 1개를", damage);
        Assert.Contains("Contents/extra.xml", damage);

        // Keeping only the first 200 bytes drops the central directory at the end of the archive,
        // so Detect still sees a zip signature but reports a broken ZIP, and DescribeDamage's
        // message points at the missing directory.
        var cut = Bytes("cut.hwpx", File.ReadAllBytes(Write(PathOf("b.hwpx"), P("글")))[..200]);
        Assert.Equal(("ZIP", "깨진 ZIP 파일"), (HancomFiles.Detect(cut).Format, HancomFiles.Detect(cut).Detail));
        Assert.Contains("목차", HancomFiles.DescribeDamage(cut));
    }

    [Fact]
    public void Convert_refuses_before_it_starts_the_word_processor()
    {
        var hwpx = Write(PathOf("a.hwpx"), P("글"));
        var pdf = Bytes("a.pdf", Ascii("%PDF-1.7\n"));
        File.WriteAllText(PathOf("taken.hwp"), "user's file");

        // Each call fails on its arguments alone: a PDF source, an unsupported target format, an
        // unknown pdfMethod, and a zero timeout.
        Assert.Throws<InvalidDataException>(() => HancomFiles.Convert(pdf, "hwpx", null, false));
        Assert.Throws<ArgumentException>(() => HancomFiles.Convert(hwpx, "docx", null, false));
        Assert.Throws<ArgumentException>(() => HancomFiles.Convert(hwpx, "pdf", null, false, pdfMethod: "print"));
        Assert.Throws<ArgumentOutOfRangeException>(() => HancomFiles.Convert(hwpx, "hwp", null, false, timeoutSeconds: 0));
        // The output's extension must be the asked format's.
        Assert.Throws<ArgumentException>(() => HancomFiles.Convert(hwpx, "pdf", PathOf("out.hwp"), false));
        // With the fourth argument false, an existing output path makes Convert throw instead of
        // replacing the user's file.
        var taken = Assert.Throws<IOException>(() => HancomFiles.Convert(hwpx, "hwp", PathOf("taken.hwp"), false));
        Assert.Contains("overwrite", taken.Message);
        Assert.Equal("user's file", File.ReadAllText(PathOf("taken.hwp")));
        // The sorted listing shows that none of the refused calls left an output file or a
        // temporary file behind.
        Assert.Equal(new[] { "a.hwpx", "a.pdf", "taken.hwp" }, Directory.GetFiles(Dir).Select(f => Path.GetFileName(f)).Order());
    }
}
