using System;
using System.Collections.Generic;

namespace ValsaNix.Services;

/// <summary>One language group (HANGUL/LATIN/…) of a char shape — face name, relative size,
/// ratio and spacing.</summary>
public sealed record HwpxLangShape(string Face, int RelSize, int Ratio, int Spacing)
{
    /// <summary>
    /// Whether Face is one of the word processor's own fonts; kept beside the face so the flag
    /// travels with it.
    /// </summary>
    public bool HancomFont { get; init; }

    /// <summary>The substitute face for this language group, if any.</summary>
    public string? SubstFace { get; init; }
    /// <summary>
    /// The same flag for SubstFace, kept separate because the substitute may differ in kind from
    /// the primary face.
    /// </summary>
    public bool SubstHancomFont { get; init; }
}

/// <summary>One <c>&lt;hh:charPr&gt;</c> — the properties run-by-run editing needs.</summary>
public sealed record HwpxCharShape(int Height, IReadOnlyDictionary<string, HwpxLangShape> Langs)
{
    /// <summary>
    /// Plain flags default to false, so a record built from Height and Langs alone is upright,
    /// regular weight.
    /// </summary>
    public bool Bold { get; init; }
    public bool Italic { get; init; }
    /// <summary>
    /// Black unless the source sets a colour, so a run without one still renders visibly.
    /// </summary>
    public string TextColor { get; init; } = "#000000";

    /// <summary>
    /// Vertical script position of the run; false by default.
    /// </summary>
    public bool Script { get; init; }

    /// <summary>
    /// Carries the font's own spacing choice alongside the numeric Spacing values in Langs.
    /// </summary>
    public bool UseFontSpace { get; init; }

    /// <summary>
    /// Drop-shadow X/Y offsets; null when the run has no shadow offsets.
    /// </summary>
    public (int X, int Y)? TextShadow { get; init; }

    /// <summary>
    /// Outline-only glyphs; independent of TextShadow, so both may be set at once.
    /// </summary>
    public bool Hollow { get; init; }

    /// <summary>
    /// A separate flag from TextShadow: a run can have shadow offsets while this is false, and the
    /// reverse.
    /// </summary>
    public bool Shadowed { get; init; }

    /// <summary>
    /// Vertical manual offset, a signed percentage.
    /// </summary>
    public int Offset { get; init; }
}

/// <summary>
/// One page geometry record from <c>Contents/section{N}.xml</c> — paper size and margins,
/// in HWPUNIT (1/7200 inch).
/// </summary>
public sealed record HwpxPage(int Section, int Width, int Height, bool Landscape,
    int Left, int Right, int Top, int Bottom, int Header, int Footer, int Gutter)
{
    /// <summary>
    /// Full physical paper width, taking the landscape flag into account.
    /// </summary>
    public int PaperWidth => Landscape ? Height : Width;

    /// <summary>secPr columnSpacing. Not subtracted from <see cref="TextWidth"/>.</summary>
    public int ColumnSpacing { get; init; }

    /// <summary>The document-wide line grid (secPr linePitch); 0 when not set.</summary>
    public int LineGrid { get; init; }

    /// <summary>Full paper height — mirrors <see cref="PaperWidth"/>.</summary>
    public int PaperHeight => Landscape ? Width : Height;

    /// <summary>Geometric body text-area width — the paper width minus both margins
    /// and the gutter.</summary>
    public int TextWidth => PaperWidth - Left - Right - Gutter;

    /// <summary>The gutter type: LEFT_ONLY or LEFT_RIGHT; any other value means no gutter shift.</summary>
    public string GutterType { get; init; } = "LEFT_ONLY";
    /// <summary>secPr startPageNum (1 = start from the first page).</summary>
    public int StartPageNumber { get; init; }

    /// <summary>Horizontal shift of the page's text area caused by the gutter.
    /// LEFT_ONLY shifts every page by the gutter width; LEFT_RIGHT shifts odd pages by the
    /// gutter width and even pages by right − left.</summary>
    /// <param name="page">1-based page number.</param>
    public int GutterShift(int page) => GutterType switch
    {
        "LEFT_ONLY" => Math.Max(0, Gutter),
        "LEFT_RIGHT" => page % 2 == 1 ? Math.Max(0, Gutter) : Right - Left,
        _ => 0,
    };

    /// <summary>Body-top y (<see cref="Top"/> + <see cref="Header"/>).</summary>
    public int BodyTop => Top + Header;

    /// <summary>True iff the source XML had <c>&lt;hp:footer</c>.</summary>
    public bool HasFooter { get; init; }

    /// <summary>secPr footNotePr spacing pair (above / below).</summary>
    public (int Above, int Below) NoteSpacing { get; init; }

    /// <summary>Geometric body-area height — the full paper height minus margins,
    /// header and footer.</summary>
    public int BodyHeight => PaperHeight - Top - Bottom - Header - Footer;
}
