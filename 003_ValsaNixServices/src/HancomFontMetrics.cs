using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Media;

namespace ValsaNix.Services;

/// <summary>Reads advance widths straight out of the font files used to draw documents.</summary>
public static class HancomFontMetrics
{
    /// <summary>
    /// Guards every mutable static below. Glyph width reads also happen under it.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Null results are stored too, so a face that cannot be resolved is tried only once.
    /// </summary>
    private static readonly Dictionary<string, GlyphTypeface?> Faces =
        new(StringComparer.OrdinalIgnoreCase);
    private static Dictionary<string, FontFamily>? _families;
    /// <summary>
    /// Compared by reference. An equal string from another instance takes the dictionary path and
    /// still finds the same table.
    /// </summary>
    private static string? _lastFace;
    private static Dictionary<int, int?>? _lastEms;

    /// <summary>
    /// Ordinal, unlike Faces. Names differing only in case get separate memo tables but share one
    /// GlyphTypeface.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<int, int?>> Ems =
        new(StringComparer.Ordinal);

    /// <summary>Memoise <see cref="Em"/> per (face, code point).</summary>
    public static bool EmCache { get; set; } = true;

    /// <summary>Also read the fonts HancomOffice ships in its own folders.</summary>
    public static bool PrivateMetrics { get; set; } = true;

    /// <summary>Let <see cref="WarmFor"/> start its background warm-up.</summary>
    public static bool WarmEarly { get; set; } = true;

    /// <summary>Advance width of one code point in the face's own units, 1000 to the em;
    /// null when the face or the glyph is unknown.</summary>
    /// <remarks>Memoised per face and code point while <see cref="EmCache"/> is on.</remarks>
    public static int? Em(int cp, string face)
    {
        if (string.IsNullOrEmpty(face)) return null;
        Dictionary<int, int?>? byCp = null;
        if (EmCache)
        {
            lock (Gate)
            {
                // Consecutive lookups usually share the face, so the outer search is skipped
                // for all but the first of them.
                if (ReferenceEquals(face, _lastFace))
                {
                    byCp = _lastEms!;
                }
                else
                {
                    if (!Ems.TryGetValue(face, out byCp)) Ems[face] = byCp = new();
                    _lastFace = face;
                    _lastEms = byCp;
                }

                // A memoised null also returns here, so a missing glyph is not looked up again.
                if (byCp.TryGetValue(cp, out var memoed)) return memoed;
            }
        }

        // Resolved outside the memo lock, so two threads can both measure the same code point.
        // Both get the same value.
        int? value = null;
        if (Glyphs(face) is { } g && g.CharacterToGlyphMap.TryGetValue(cp, out ushort index))
            lock (Gate) value = (int)Math.Round(g.AdvanceWidths[index] * 1000);

        // byCp is null only when EmCache was off at lookup time, so nothing is stored.
        if (byCp != null) lock (Gate) byCp[cp] = value;
        return value;
    }

    private static GlyphTypeface? Glyphs(string face)
    {
        lock (Gate)
        {
            if (Faces.TryGetValue(face, out var cached)) return cached;
            GlyphTypeface? glyphs = null;
            try
            {
                // The first call builds the whole name table while holding Gate. Every other
                // caller waits until it is done.
                _families ??= LoadFamilies();
                var weight = FontWeights.Normal;
                var name = face;
                // A face that is not a family of its own may be a family followed by a weight word.
                if (!_families.ContainsKey(face))
                {
                    // Only the last word is tried as a weight. For example, "X Bold" becomes
                    // family "X" at Bold weight. A split at position 0 is refused, so the family
                    // name is never empty.
                    var split = face.LastIndexOf(' ');
                    if (split > 0 && WeightOf(face[(split + 1)..]) is { } w)
                        (weight, name) = (w, face[..split]);
                }
                if (_families.TryGetValue(name, out var family)
                    && new Typeface(family, FontStyles.Normal, weight, FontStretches.Normal)
                          .TryGetGlyphTypeface(out var gt)) glyphs = gt;
            }
            catch
            {
                // A failure is cached as null and never retried for this face.
                glyphs = null;
            }
            Faces[face] = glyphs;
            return glyphs;
        }
    }

    /// <summary>Start building the font-name → file table on a background thread and, for an
    /// .hwpx, measure the faces it uses, so later measurements find them ready. Null when
    /// <see cref="WarmEarly"/> is off.</summary>
    public static Thread? WarmFor(string? hwpx)
    {
        if (!WarmEarly) return null;
        var thread = new Thread(() =>
        {
            try
            {
                // Under Gate, so a concurrent Glyphs call waits instead of building the table a
                // second time.
                lock (Gate) _families ??= LoadFamilies();

                if (hwpx is not null && Path.GetExtension(hwpx).Equals(".hwpx", StringComparison.OrdinalIgnoreCase))
                    foreach (var face in MachineFonts.UsedFaces(hwpx, null))
                    {
                        // One Hangul and one Latin glyph per face. This fills Faces and the memo
                        // tables ahead of real measurement.
                        Em('가', face); Em('A', face);
                    }
            }
            catch
            {
                // Best effort: the table is built on first use if this failed.
            }
        })
        {
            // A background thread does not keep the process alive on exit.
            IsBackground = true,
            Priority = ThreadPriority.BelowNormal,
            Name = "JalveRa font warm-up",
        };
        thread.Start();
        return thread;
    }

    /// <summary>Shared font folders of every installed HancomOffice (HNC\HOffice*),
    /// enumerated rather than guessed at.</summary>
    private static IEnumerable<string> HancomPrivateFontFolders()
    {
        // Distinct, because both folder paths can be the same path.
        foreach (var root in new[]
                 { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                   Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) }.Distinct())
        {
            var hnc = Path.Combine(root, "HNC");
            if (!Directory.Exists(hnc)) continue;
            // AllDirectories also finds HOffice folders nested deeper under HNC.
            foreach (var office in Directory.EnumerateDirectories(hnc, "HOffice*", SearchOption.AllDirectories))
                foreach (var folder in new[] { "All", "Hwp" })
                {
                    var dir = Path.Combine(office, "Shared", "TTF", folder);
                    if (Directory.Exists(dir)) yield return dir;
                }
        }
    }

    private static Dictionary<string, FontFamily> LoadFamilies()
    {
        var map = new Dictionary<string, FontFamily>(StringComparer.OrdinalIgnoreCase);
        // FamilyNames holds the names in every language, so a localised name resolves too. The
        // first family listed under a name keeps it.
        foreach (var family in Fonts.SystemFontFamilies)
            foreach (var name in family.FamilyNames.Values) map.TryAdd(name, family);

        // Per-user installs are not in SystemFontFamilies.
        var userFonts = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "Microsoft\\Windows\\Fonts") + "\\";
        try
        {
            if (Directory.Exists(userFonts))
                foreach (var family in Fonts.GetFontFamilies(userFonts))
                    foreach (var name in family.FamilyNames.Values) map.TryAdd(name, family);
        }
        catch
        {
        }

        // Faces WPF's family index does not list are read from the font files themselves,
        // including HancomOffice's own folders when PrivateMetrics is on; each file fills only
        // names nothing listed so far.
        IEnumerable<string> privateFolders =
            PrivateMetrics ? HancomPrivateFontFolders() : Enumerable.Empty<string>();

        // The system folder is scanned again for files whose names the family index missed.
        foreach (var folder in new[] { Environment.GetFolderPath(Environment.SpecialFolder.Fonts), userFonts }
                     .Concat(privateFolders))
        {
            if (!Directory.Exists(folder)) continue;
            foreach (var file in Directory.EnumerateFiles(folder))
            {
                var ext = Path.GetExtension(file).ToLowerInvariant();
                if (ext is not (".ttf" or ".otf" or ".ttc")) continue;
                try
                {
                    var names = FamilyNamesOf(file);
                    // A file whose names are all mapped already is never opened as a FontFamily. A
                    // file with no family names is skipped.
                    if (names.Count == 0 || names.All(map.ContainsKey)) continue;
                    var family = Fonts.GetFontFamilies(file).FirstOrDefault();
                    if (family is null) continue;
                    foreach (var name in names) map.TryAdd(name, family);
                }
                catch
                {
                }
            }
        }
        return map;
    }

    /// <summary>The family names (name ID 1, Windows platform) in a font file's name table;
    /// for a collection, those of its first member.</summary>
    private static List<string> FamilyNamesOf(string path)
    {
        var names = new List<string>();
        using var fs = File.OpenRead(path);
        using var reader = new BinaryReader(fs);
        // sfnt integers are big-endian. A truncated file makes ReadBytes return too few bytes and
        // throws, and the caller's catch skips that file.
        uint U32() { var b = reader.ReadBytes(4); return (uint)b[0] << 24 | (uint)b[1] << 16 | (uint)b[2] << 8 | b[3]; }
        ushort U16() { var b = reader.ReadBytes(2); return (ushort)(b[0] << 8 | b[1]); }

        var sfnt = 0u;
        if (U32() == 0x74746366) { fs.Position = 12; sfnt = U32(); } // ttcf: first member
        // numTables sits at offset 4 of the table directory.
        fs.Position = sfnt + 4;
        var tables = U16();
        for (var i = 0; i < tables; i++)
        {
            // Table records start at 12, 16 bytes each: tag, checksum, offset, length.
            fs.Position = sfnt + 12 + 16 * i;
            var tag = U32(); U32();
            var offset = U32();
            if (tag != 0x6E616D65) continue; // 'name'
            // The name table header holds format, record count and string storage offset.
            fs.Position = offset + 2; // format
            var records = U16();
            var storage = U16();
            for (var r = 0; r < records; r++)
            {
                // Name records start at 6, 12 bytes each: platform, encoding, language, name ID,
                // length, offset.
                fs.Position = offset + 6 + 12 * r;
                var platform = U16(); U16(); U16();
                var nameId = U16();
                var length = U16();
                var at = U16();
                // Windows-platform family names in every language are kept.
                if (platform != 3 || nameId != 1 || length == 0) continue;
                fs.Position = offset + storage + at;
                // Windows-platform strings are UTF-16 big-endian.
                var text = Encoding.BigEndianUnicode.GetString(reader.ReadBytes(length)).Trim();
                if (text.Length > 0 && !names.Contains(text)) names.Add(text);
            }
            // Only the first name table is read.
            break;
        }
        return names;
    }

    /// <summary>Weight words that follow a family name in HancomOffice's styling names.</summary>
    private static FontWeight? WeightOf(string word) => word.ToLowerInvariant() switch
    {
        "thin" => FontWeights.Thin,
        "extralight" or "ultralight" => FontWeights.ExtraLight,
        "light" => FontWeights.Light,
        "regular" or "normal" => FontWeights.Normal,
        "medium" => FontWeights.Medium,
        "semibold" or "demibold" => FontWeights.SemiBold,
        "bold" => FontWeights.Bold,
        "extrabold" or "ultrabold" => FontWeights.ExtraBold,
        "black" or "heavy" => FontWeights.Black,
        _ => null,
    };
}
