/*
 * Works out which font faces a packaged document uses and whether this Windows machine can supply
 * them. UsedFaces reads the document's header and sections, following character properties to font
 * references to fontface entries, and splits HFT faces from TrueType ones. TrueType faces are
 * checked against GDI font mapping and against the private font lists found under HNC office
 * folders in Program Files. HFT faces are checked against definitions in hftinfo.dat whose
 * resource file is present. Each scan and each per-face answer is computed once and kept for the
 * life of the process, so fonts installed later are not seen until restart.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace ValsaNix.Services;

public static class MachineFonts
{
    [DllImport("gdi32.dll", EntryPoint = "EnumFontFamiliesEx", CharSet = CharSet.Unicode)]
    private static extern int EnumFontFamiliesEx(nint dc, ref LOGFONT lf, EnumProc proc, nint param, uint flags);

    [DllImport("gdi32.dll", EntryPoint = "CreateFontIndirect", CharSet = CharSet.Unicode)]
    private static extern nint CreateFontIndirect(ref LOGFONT lf);

    [DllImport("gdi32.dll")]
    private static extern uint GetFontData(nint dc, uint table, uint offset, byte[]? buffer, uint length);

    [DllImport("gdi32.dll", EntryPoint = "GetTextFace", CharSet = CharSet.Unicode)]
    private static extern int GetTextFace(nint dc, int count, StringBuilder name);

    [DllImport("gdi32.dll")]
    private static extern nint CreateCompatibleDC(nint dc);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(nint dc);

    [DllImport("gdi32.dll")]
    private static extern nint SelectObject(nint dc, nint obj);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint obj);

    [DllImport("gdi32.dll")]
    private static extern int GetDeviceCaps(nint dc, int index);

    [DllImport("user32.dll")]
    private static extern nint GetDC(nint wnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(nint wnd, nint dc);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct LOGFONT
    {
        public int lfHeight, lfWidth, lfEscapement, lfOrientation, lfWeight;
        public byte lfItalic, lfUnderline, lfStrikeOut, lfCharSet, lfOutPrecision, lfClipPrecision, lfQuality, lfPitchAndFamily;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string lfFaceName;
    }

    private delegate int EnumProc(ref LOGFONT lf, nint metrics, uint type, nint param);

    /// <summary>
    /// Both sets are built on first use and never refreshed.
    /// </summary>
    private static readonly Lazy<SortedSet<string>> GdiFamilies = new(ReadGdiFamilies);
    private static readonly Lazy<SortedSet<string>> PrivateFaces = new(ReadHancomPrivateFaces);

    public static (int count, string version) FamilySet => Families.Value;

    /// <summary>
    /// The fingerprint is the first 16 hex digits of a SHA-256 over the newline-joined names,
    /// lowercased. GDI names come first in ordinal order, then private faces in ordinal order with
    /// an "hnc:" prefix, so the same font set always yields the same value.
    /// </summary>
    private static readonly Lazy<(int count, string version)> Families = new(() =>
    {
        var names = GdiFamilies.Value.Concat(PrivateFaces.Value.Select(f => "hnc:" + f)).ToList();
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", names)));
        return (names.Count, Convert.ToHexString(hash)[..16].ToLowerInvariant());
    });

    /// <summary>
    /// Yields the same sequence that the fingerprint hashes, but is rebuilt on every enumeration.
    /// </summary>
    public static IEnumerable<string> FamilyNames =>
        GdiFamilies.Value.Concat(PrivateFaces.Value.Select(f => "hnc:" + f));

    /// <summary>
    /// Scans every HOffice* folder at any depth under HNC in both Program Files roots. Distinct
    /// avoids scanning twice when both roots resolve to the same path. Only offices with a
    /// Bin\FontDB folder are read.
    /// </summary>
    private static SortedSet<string> ReadHancomPrivateFaces()
    {
        var names = new SortedSet<string>(StringComparer.Ordinal);
        var roots = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        };
        foreach (var root in roots.Distinct())
        {
            var hncRoot = Path.Combine(root, "HNC");
            if (!Directory.Exists(hncRoot)) continue;
            foreach (var office in Directory.EnumerateDirectories(hncRoot, "HOffice*", SearchOption.AllDirectories))
            {
                var db = Path.Combine(office, "Bin", "FontDB");
                if (!Directory.Exists(db)) continue;
                // A listed face counts only if its file exists in Shared\TTF\All or Shared\TTF\Hwp
                // of the same office.
                var directories = new[] { "All", "Hwp" }.Select(d => Path.Combine(office, "Shared", "TTF", d)).Where(Directory.Exists).ToList();
                // The list files are read as UTF-16 little-endian text.
                foreach (var list in Directory.EnumerateFiles(db, "PrivateFontList*.ini"))
                    foreach (var line in File.ReadAllLines(list, Encoding.Unicode))
                    {
                        var equals = line.IndexOf('=');
                        // Skips section headers and any line with no '=' or with '=' as its first
                        // character. For "Foo = foo.ttf" the key is "Foo" and the file is
                        // "foo.ttf".
                        if (equals <= 0 || line.StartsWith('[')) continue;
                        var key = line[..equals].Trim();
                        var font = line[(equals + 1)..].Trim();
                        if (directories.Any(d => File.Exists(Path.Combine(d, font))))
                            names.Add(key);
                    }
            }
        }
        return names;
    }

    /// <summary>
    /// Returns what GetDeviceCaps reports for index 90 on the whole-screen DC, and releases that DC
    /// even if the call throws.
    /// </summary>
    public static int ScreenDpi()
    {
        var dc = GetDC(nint.Zero);
        try { return GetDeviceCaps(dc, 90); }
        finally { ReleaseDC(nint.Zero, dc); }
    }

    // Hancom HFT faces must be checked against Hancom's installed HFT resources;
    // the private TrueType registry must not turn nonexistent HFT geometry into
    // a false "installed" result.
    public static List<string> MissingFaces(string hwpx)
    {
        SortedSet<string> hft = new(StringComparer.Ordinal);
        var used = UsedFaces(hwpx, hft);
        // UsedFaces fills the HFT set as a side effect. TrueType faces are checked on the non-HFT
        // path and HFT faces on the HFT path. The results are merged, duplicates are dropped and
        // the list is sorted ordinally.
        return used.Where(f => !Available(f, false)).Concat(hft.Where(f => !Available(f, true))).Distinct(StringComparer.Ordinal)
            .OrderBy(f => f, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Keyed by face and render path. Entries are never removed, and the two caches are filled
    /// independently.
    /// </summary>
    private static readonly ConcurrentDictionary<(string face, bool isHft), bool> AvailableCache = new();
    private static readonly ConcurrentDictionary<(string face, bool isHft), bool> DrawnCache = new();

    // BCKHWP_TREAT_MISSING_FONTS: faces listed here are reported as not available
    // even when the font is physically installed. Read once; independent of
    // Installed()'s own result.
    private static readonly Lazy<HashSet<string>> TreatedMissing = new(() =>
        new HashSet<string>((Environment.GetEnvironmentVariable("BCKHWP_TREAT_MISSING_FONTS") ?? "")
            .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), StringComparer.OrdinalIgnoreCase));

    // Whether a face can be drawn, per face per render path.
    public static bool Drawn(string face, bool hft) => DrawnCache.GetOrAdd((face, hft), k =>
        k.isHft ? HftFaces.Value.Contains(k.face) : PrivateFaces.Value.Contains(k.face) || Installed(k.face));

    /// <summary>
    /// Matches Drawn except that faces named in the environment override always report false. The
    /// ternary binds looser than ||, so on the non-HFT path a face passes if it is in the private
    /// list or Installed accepts it.
    /// </summary>
    public static bool Available(string face, bool hft) => AvailableCache.GetOrAdd((face, hft), k =>
        !TreatedMissing.Value.Contains(k.face) && (k.isHft ? HftFaces.Value.Contains(k.face) : PrivateFaces.Value.Contains(k.face) || Installed(k.face)));

    // Faces defined in Hancom's hftinfo.dat whose HFT resource file is installed.
    private static readonly Lazy<HashSet<string>> HftFaces = new(ReadHancomHftFaces);

    /// <summary>
    /// For each office that has Bin\FontDB\hftinfo.dat, gathers the file names in Shared\Fonts and
    /// Bin\Shared\Fonts, compared case-insensitively, and accepts only definitions whose resource
    /// file is among them.
    /// </summary>
    private static HashSet<string> ReadHancomHftFaces()
    {
        HashSet<string> names = new(StringComparer.Ordinal);
        var roots = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        };
        foreach (var root in roots.Distinct())
        {
            var hncRoot = Path.Combine(root, "HNC");
            if (!Directory.Exists(hncRoot)) continue;
            foreach (var office in Directory.EnumerateDirectories(hncRoot, "HOffice*", SearchOption.AllDirectories))
            {
                var db = Path.Combine(office, "Bin", "FontDB", "hftinfo.dat");
                if (!File.Exists(db)) continue;
                HashSet<string> resources = new(new[] { Path.Combine(office, "Shared", "Fonts"), Path.Combine(office, "Bin", "Shared", "Fonts") }
                    .Where(Directory.Exists).SelectMany(d => Directory.EnumerateFiles(d)).Select(Path.GetFileName).OfType<string>(), StringComparer.OrdinalIgnoreCase);
                var definition = false;
                foreach (var line in File.ReadAllLines(db, Encoding.Unicode))
                {
                    // A bracketed line starts a new section, and only entries inside sections
                    // beginning "[Font Definition" are read. Lines starting with ';' are skipped.
                    if (line.StartsWith('[')) { definition = line.StartsWith("[Font Definition", StringComparison.Ordinal); continue; }
                    var eq = line.IndexOf('=');
                    if (!definition || eq <= 0 || line.StartsWith(';')) continue;
                    // The first comma-separated field is the resource file name. When there are at
                    // least eight fields, the eighth gives a second name.
                    var value = line[(eq + 1)..].Split(',');
                    if (!resources.Contains(value[0].Trim())) continue;
                    // Each name is stored both as written and without leading '#' characters, so
                    // "#Foo" adds "#Foo" and "Foo". Empty names are skipped.
                    foreach (var name in new[] { line[..eq].Trim(), value.Length >= 8 ? value[7].Trim() : "" })
                        if (name.Length > 0) { names.Add(name); names.Add(name.TrimStart('#')); }
                }
            }
        }
        return names;
    }

    // The faces a document draws with: charPr -> fontRef -> fontface table. The HFT
    // ones are collected into `hft`; the TrueType ones are returned.
    public static SortedSet<string> UsedFaces(string hwpx, ISet<string>? hft = null)
    {
        // Reads a whole archive entry as UTF-8 text.
        string Read(ZipArchiveEntry e) { using var s = new StreamReader(e.Open(), Encoding.UTF8); return s.ReadToEnd(); }
        SortedSet<string> names = new(StringComparer.Ordinal);
        using var zip = ZipFile.OpenRead(hwpx);
        var headerEntry = zip.GetEntry("Contents/header.xml");
        // With no header entry the result is empty and the HFT set is left untouched.
        if (headerEntry == null) return names;
        var header = Read(headerEntry);
        Dictionary<(string lang, string id), (string face, bool isHft)> faces = new();
        // Faces are keyed by the lowercased lang attribute and the font id, so LANG="HANGUL" with
        // id "0" becomes ("hangul", "0"). A later duplicate key overwrites an earlier one. Face
        // names are HTML-decoded, and type="HFT" is matched ignoring case.
        foreach (Match lang in Regex.Matches(header, @"<hh:fontface\b[^>]*lang=""([A-Z]+)""[^>]*>(.*?)</hh:fontface>", RegexOptions.Singleline))
            foreach (Match f in Regex.Matches(lang.Groups[2].Value, @"<hh:font\b[^>]*>"))
            {
                var id = Attr(f.Value, "id"); var face = Attr(f.Value, "face");
                if (id.Length > 0 && face.Length > 0)
                    faces[(lang.Groups[1].Value.ToLowerInvariant(), id)] = (System.Net.WebUtility.HtmlDecode(face),
                        Attr(f.Value, "type").Equals("HFT", StringComparison.OrdinalIgnoreCase));
            }
        Dictionary<string, string> charPrs = new();
        // Maps each charPr id to the attribute text of the first fontRef that follows it in the
        // header.
        foreach (Match c in Regex.Matches(header, @"<hh:charPr\b[^>]*\bid=""(\d+)""[^>]*>.*?<hh:fontRef\b([^>]*)/>", RegexOptions.Singleline))
            charPrs[c.Groups[1].Value] = c.Groups[2].Value;
        HashSet<string> charPrIds = new();
        // Only entries named Contents/sectionN.xml are scanned, and the ids referenced in all
        // sections are merged.
        foreach (var entry in zip.Entries.Where(e => Regex.IsMatch(e.FullName, @"^Contents/section\d+\.xml$")))
            foreach (Match r in Regex.Matches(Read(entry), @"charPrIDRef=""(\d+)"""))
                charPrIds.Add(r.Groups[1].Value);
        // A referenced id that has no charPr entry is ignored.
        foreach (var cp in charPrIds)
        {
            if (!charPrs.TryGetValue(cp, out var refs)) continue;
            // For each of the four languages, the fontRef attribute gives a font id. A missing
            // attribute yields "", which matches no face unless a font has an empty id.
            foreach (var lang in new[] { "hangul", "latin", "hanja", "symbol" })
                if (faces.TryGetValue((lang, Attr(refs, lang)), out var face))
                    if (!face.isHft) names.Add(face.face); else hft?.Add(face.face);
        }
        return names;
    }

    /// <summary>
    /// Finds name="value" at a word boundary and returns the value, or "" when the attribute is
    /// absent. The name is placed into the pattern unescaped.
    /// </summary>
    private static string Attr(string tag, string name)
    {
        var m = Regex.Match(tag, @"\b" + name + @"=""([^""]*)""");
        return m.Success ? m.Groups[1].Value : "";
    }
    /// <summary>
    /// The face GDI picks for a name that cannot exist, which serves as the system's default
    /// substitute.
    /// </summary>
    private static readonly Lazy<string> FallbackFace = new(() => SelectedFace("BckHwp No Such Font 7f3a"));
    /// <summary>
    /// Value names under the FontSubstitutes key, cut at the first comma, so "Foo,0" contributes
    /// "Foo".
    /// </summary>
    private static readonly Lazy<HashSet<string>> Substituted = new(() =>
    {
        using var key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\FontSubstitutes");
        return new HashSet<string>((key?.GetValueNames() ?? []).Select(n => n.Split(',')[0]), StringComparer.OrdinalIgnoreCase);
    });

    public static bool Installed(string face)
    {
        // A face name of 32 chars or more does not fit LOGFONT's lfFaceName; treat it as absent.
        if (face.Length == 0 || face.Length >= 32) return false;
        // Decides in order. An exact match of the mapped face is installed. An empty mapping or a
        // face listed as a substitute is not. A mapping to anything other than the fallback face
        // counts as installed. A mapping to the fallback face passes only if the font's own family
        // names include the requested name.
        var selected = SelectedFace(face);
        if (string.Equals(selected, face, StringComparison.OrdinalIgnoreCase)) return true;
        if (selected.Length == 0 || Substituted.Value.Contains(face)) return false;
        return !string.Equals(selected, FallbackFace.Value, StringComparison.OrdinalIgnoreCase)
            || FamilyNamesOf(face).Contains(face, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Creates a font for the face, selects it into a memory DC and reads the name table raw. The
    /// selection is restored and the font and DC are freed on every path.
    /// </summary>
    private static List<string> FamilyNamesOf(string face)
    {
        List<string> names = new();
        var dc = CreateCompatibleDC(nint.Zero);
        try
        {
            LOGFONT lf = new() { lfHeight = -12, lfCharSet = 1, lfFaceName = face };
            var hfont = CreateFontIndirect(ref lf);
            if (hfont == nint.Zero) return names;
            var old = SelectObject(dc, hfont);
            try
            {
                const uint nameTag = 0x656D616E; // 'name'
                // The first call asks only for the size. The second fills the buffer, and a short
                // read gives up.
                var size = GetFontData(dc, nameTag, 0, null, 0);
                // Rejects the error result and any table smaller than its 6-byte header of
                // version, record count and string-storage offset.
                if (size == 0xFFFFFFFF || size < 6) return names;
                var data = new byte[size];
                if (GetFontData(dc, nameTag, 0, data, size) != size) return names;
                // Reads a big-endian 16-bit value and returns 0 instead of reading past the
                // buffer.
                int U16(int at) => at + 1 >= data.Length ? 0 : (data[at] << 8) | data[at + 1];
                var count = U16(2);
                var stringBase = U16(4);
                for (var i = 0; i < count; i++)
                {
                    // Name records are 12 bytes each and start after the header, so record 2 sits
                    // at byte 30. Within a record, platform is at +0, name id at +6, length at +8
                    // and string offset at +10.
                    var record = 6 + (12 * i);
                    if (record + 12 > data.Length) break;
                    var platform = U16(record);
                    var id = U16(record + 6);
                    var length = U16(record + 8);
                    var offset = U16(record + 10);
                    // Keeps only Windows-platform records for name ids 1 and 16, the family and
                    // typographic family names, whose strings lie fully inside the table. They are
                    // decoded as big-endian UTF-16.
                    if (platform != 3 || (id != 1 && id != 16) || stringBase + offset + length > data.Length) continue;
                    names.Add(Encoding.BigEndianUnicode.GetString(data, stringBase + offset, length));
                }
            }
            finally { SelectObject(dc, old); DeleteObject(hfont); }
        }
        finally { DeleteDC(dc); }
        return names;
    }

    /// <summary>
    /// Returns the face name GDI actually maps the request to, or "" when the font cannot be
    /// created.
    /// </summary>
    private static string SelectedFace(string face)
    {
        var dc = CreateCompatibleDC(nint.Zero);
        try
        {
            LOGFONT lf = new() { lfHeight = -12, lfCharSet = 1, lfFaceName = face };
            var hfont = CreateFontIndirect(ref lf);
            if (hfont == nint.Zero) return "";
            var old = SelectObject(dc, hfont);
            var name = new StringBuilder(64);
            GetTextFace(dc, name.Capacity, name);
            SelectObject(dc, old); DeleteObject(hfont);
            return name.ToString();
        }
        finally { DeleteDC(dc); }
    }

    // Enumerate with face="" so GDI returns every family.
    private static SortedSet<string> ReadGdiFamilies()
    {
        var names = new SortedSet<string>(StringComparer.Ordinal);
        var dc = CreateCompatibleDC(nint.Zero);
        try
        {
            LOGFONT lf = new() { lfCharSet = 1, lfFaceName = "" };
            // The callback returns 1 so enumeration continues. The SortedSet merges the repeated
            // entries GDI reports for one family and keeps ordinal order for the fingerprint.
            EnumFontFamiliesEx(dc, ref lf, (ref LOGFONT f, nint a, uint b, nint c) =>
            {
                names.Add(f.lfFaceName);
                return 1;
            }, nint.Zero, 0);
        }
        finally { DeleteDC(dc); }
        return names;
    }
}
