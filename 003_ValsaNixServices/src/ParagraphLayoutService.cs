/*
 * Lays out a plain-text paragraph with the WPF TextFormatter at a given width and font. It returns
 * per-line metrics, layout hints, a PNG snapshot and a SHA-256 hex digest of the
 * line-ending-normalized text. Inspect makes sure the work runs on an STA thread. InspectCore then
 * validates the input and feeds a Source to FormatLine one line at a time, passing each line's
 * break state into the next call. Source splits the text into character runs at '\n', all sharing
 * one RunProperties, and ParagraphProperties wraps those same properties for every line.
 */
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.TextFormatting;

namespace ValsaNix.Services;

// Scope: explicit text/style input with wrapping and overflow metrics; it is not a replacement for the Hancom document engine.
internal sealed class RunProperties : TextRunProperties
{
    /// <summary>
    /// Only the font family, bold flag and point size of the style reach the runs; InspectCore
    /// checks that the family is installed before any run is built.
    /// </summary>
    private readonly ParagraphLayoutStyle style;
    public RunProperties(ParagraphLayoutStyle style) { this.style = style; }
    public override Typeface Typeface => new(new FontFamily(style.FontFamily), FontStyles.Normal, style.Bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
    /// <summary>
    /// Converts points to device-independent pixels at 96 per inch: 12 pt becomes 12 × 96 / 72 = 16
    /// px.
    /// </summary>
    public override double FontRenderingEmSize => style.FontSizePt * 96.0 / 72.0;
    public override double FontHintingEmSize => FontRenderingEmSize;
    public override TextDecorationCollection? TextDecorations => null;
    public override Brush ForegroundBrush => Brushes.Black;
    public override Brush? BackgroundBrush => null;
    public override System.Globalization.CultureInfo CultureInfo => System.Globalization.CultureInfo.GetCultureInfo("ko-KR");
    public override TextEffectCollection? TextEffects => null;
}

internal sealed class ParagraphProperties : TextParagraphProperties
{
    private readonly TextRunProperties properties;
    public ParagraphProperties(TextRunProperties properties) { this.properties = properties; }
    public override FlowDirection FlowDirection => FlowDirection.LeftToRight;
    public override TextAlignment TextAlignment => TextAlignment.Left;
    /// <summary>
    /// A LineHeight of 0 lets the formatter use the font's own height; InspectCore applies the
    /// line-height multiplier itself when stacking lines.
    /// </summary>
    public override double LineHeight => 0;
    public override bool FirstLineInParagraph => true;
    public override TextRunProperties DefaultTextRunProperties => properties;
    /// <summary>
    /// WrapWithOverflow breaks only at wrap opportunities, so a word wider than WidthPx stays whole
    /// and makes its line wider than the limit, which InspectCore flags as overflow.
    /// </summary>
    public override TextWrapping TextWrapping => TextWrapping.WrapWithOverflow;
    public override TextMarkerProperties? TextMarkerProperties => null;
    public override double Indent => 0;
}

internal sealed class Source : TextSource
{
    private readonly string text;
    public Source(string text, ParagraphLayoutStyle style) { this.text = text; Properties = new RunProperties(style); }
    public RunProperties Properties { get; }
    public override TextRun GetTextRun(int index)
    {
        // Past the end the formatter gets a one-character paragraph end, which is what stops the
        // last line.
        if (index >= text.Length) return new TextEndOfParagraph(1);
        // A '\n' becomes a one-character end-of-line run, so the line containing it counts the
        // newline in its Length.
        if (text[index] == '\n') return new TextEndOfLine(1);
        int end = text.IndexOf('\n', index);
        // A character run extends to the next newline or to the end: for "ab\ncd" index 0 yields
        // "ab" (length 2) and index 3 yields "cd".
        return new TextCharacters(text, index, (end < 0 ? text.Length : end) - index, Properties);
    }
    public override TextSpan<CultureSpecificCharacterBufferRange> GetPrecedingText(int limit)
        => new(limit, new CultureSpecificCharacterBufferRange(System.Globalization.CultureInfo.GetCultureInfo("ko-KR"), new CharacterBufferRange(text, 0, limit)));
    public override int GetTextEffectCharacterIndexFromTextSourceCharacterIndex(int index) => index;
}

public static class ParagraphLayoutService
{
    /// <summary>
    /// On an STA caller the work runs inline; otherwise a background STA thread runs it while this
    /// call blocks for up to 30 seconds.
    /// </summary>
    public static ParagraphLayoutResult Inspect(string text, ParagraphLayoutStyle style)
    {
        // WPF text formatting is apartment-bound; run it on a dedicated STA thread.
        if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA) return InspectCore(text, style);
        ParagraphLayoutResult? result = null; Exception? error = null;
        // Result and error are captured by the closure and read only after Join returns true.
        var thread = new Thread(() => { try { result = InspectCore(text, style); } catch (Exception ex) { error = ex; } }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        if (!thread.Join(TimeSpan.FromSeconds(30))) throw new TimeoutException("Layout preview timed out; document was not modified");
        // Rethrows the worker's exception on the caller's thread and keeps its original stack
        // trace.
        if (error is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
        return result!;
    }
    private static ParagraphLayoutResult InspectCore(string text, ParagraphLayoutStyle style)
    {
        if (text.Length > 20000) throw new ArgumentException("Text exceeds 20000 UTF-16 units");
        // IsFinite is needed because NaN fails both sides of each range pattern and would
        // otherwise pass the check.
        if (!double.IsFinite(style.WidthPx) || style.WidthPx is < 24 or > 2000 || !double.IsFinite(style.FontSizePt) || style.FontSizePt is < 6 or > 72 || !double.IsFinite(style.LineHeightMultiplier) || style.LineHeightMultiplier is < 1 or > 3)
            throw new ArgumentException("Invalid layout dimensions: widthPx 24..2000, fontSizePt 6..72, lineHeightMultiplier 1..3");
        // The name may match a family's Source or any of its localized family names, compared
        // case-insensitively.
        if (!Fonts.SystemFontFamilies.Any(f => string.Equals(f.Source, style.FontFamily, StringComparison.OrdinalIgnoreCase) || f.FamilyNames.Values.Any(n => string.Equals(n, style.FontFamily, StringComparison.OrdinalIgnoreCase))))
            throw new ArgumentException($"Font family is not installed: {style.FontFamily}");
        // "\r\n" is replaced before any lone '\r', so "a\r\nb\rc" becomes "a\nb\nc"; the other
        // order would turn each CRLF into two newlines.
        text = text.Replace("\r\n", "\n").Replace('\r', '\n');
        var source = new Source(text, style);
        using var formatter = TextFormatter.Create();
        var visual = new DrawingVisual();
        var lines = new List<ParagraphLayoutLine>();
        double y = 12;
        using (var dc = visual.RenderOpen())
        {
            // The white background is 16000 px tall, more than the 15000 px cap, and the bitmap
            // later crops it to the height actually used.
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, style.WidthPx + 24, 16000));
            int start = 0; TextLineBreak? previousBreak = null;
            try
            {
                while (true)
                {
                    using var line = formatter.FormatLine(source, start, style.WidthPx, new ParagraphProperties(source.Properties), previousBreak);
                    // The previous break object is disposed only after FormatLine has consumed it.
                    previousBreak?.Dispose();
                    previousBreak = line.GetTextLineBreak();
                    // line.Length can count the one-character paragraph end beyond the text, so it
                    // is clamped to what remains before the substring is taken.
                    int length = Math.Min(line.Length, text.Length - start);
                    var raw = text.Substring(start, length);
                    // FillRatio is width over WidthPx, e.g. 150 px in 300 px gives 0.5; a line
                    // counts as overflowing only when it exceeds WidthPx by more than half a
                    // pixel.
                    var snapshot = new ParagraphLayoutLine(lines.Count, start, length, raw.TrimEnd('\n'), line.Width, style.WidthPx, line.Width / style.WidthPx, raw.EndsWith('\n'), line.Width > style.WidthPx + 0.5);
                    lines.Add(snapshot);
                    // Takes the larger of the formatter's height and size × multiplier: 12 pt at
                    // 1.5 gives 16 × 1.5 = 24 px.
                    double lineHeight = Math.Max(line.Height, style.FontSizePt * 96.0 / 72.0 * style.LineHeightMultiplier);
                    dc.DrawRectangle(null, new Pen(Brushes.LightGray, .5), new Rect(12, y, style.WidthPx, lineHeight));
                    line.Draw(dc, new Point(12, y), InvertAxes.None);
                    y += lineHeight;
                    // Checked after drawing, so the line that crosses a limit is laid out and then
                    // the whole call fails.
                    if (y > 15000 || lines.Count > 200) throw new ArgumentException("Preview exceeds 200 lines or 15000 pixels");
                    start += length;
                    // If the text ends in '\n', one more empty line is formatted, so "a\n" yields
                    // two lines; empty text yields one zero-length line, so lines is never empty.
                    if (length == 0 || start >= text.Length && !raw.EndsWith('\n')) break;
                }
            }
            finally { previousBreak?.Dispose(); }
        }
        var recovery = new List<string>();
        var last = lines[^1];
        // The hint applies when the previous line wrapped rather than breaking explicitly and the
        // non-empty last line fills under a quarter, e.g. 60 px of 300 px (0.2).
        if (lines.Count > 1 && !lines[^2].ExplicitBreak && last.FillRatio < .25 && last.Text.Length > 0)
            recovery.Add("short-last-line: Try a shorter wording and compare; preserve meaning. This is a suggestion, not a defect.");
        if (lines.Any(l => l.Overflows)) recovery.Add("horizontal-overflow");
        recovery.Add("Standalone preview with supplied style; excludes full-document pagination, mixed runs, indentation and character spacing. Font fallback may occur for individual glyphs.");
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalreRel", "JalveRa", "LayoutPreviews");
        Directory.CreateDirectory(dir);
        // A new GUID name together with FileMode.CreateNew means a file is never overwritten; a
        // collision throws instead.
        var png = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".png");
        // The bitmap adds a 12 px margin on each side and below the last line, at 96 dpi so that
        // pixels equal layout units.
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(style.WidthPx + 24), (int)Math.Ceiling(y + 12), 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (var stream = new FileStream(png, FileMode.CreateNew)) encoder.Save(stream);
        return new ParagraphLayoutResult("wpf-textformatter-v1", style, lines.Count, lines, recovery.ToArray(), png, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))));
    }
}
