using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using ValsaNix.Models;
using Microsoft.CSharp.RuntimeBinder;

namespace ValsaNix.Services;

/// <summary>Drives an HWP / HWPX document through the Hancom "Hwp.Application" COM controller (ActiveX).</summary>
public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    private sealed partial class NeighbourLook
    {
        private static readonly string[] ParaItems =
        {
            "LeftMargin", "RightMargin", "Indentation", "LineSpacing",
            "LineSpacingType", "AlignType", "PrevSpacing", "NextSpacing",
        };

        private static readonly string[] CharItems =
        {
            "Height", "FaceNameHangul", "FaceNameLatin", "TextColor", "Bold", "Italic",
        };

        private string _paraKey = "";            // paragraph formatting snapshot (always captured)
        private string _charKey = "";            // first-segment character snapshot (optional)
        private int _styleId = -1;               // neighbour's paragraph style (ParaShape.StyleIDRef); restored before para values, or they drift

        /// <summary>Move back to the captured paragraph and put both ParameterSets back. Returns whether anything was written.</summary>
        internal bool Restore(object hwp, int list, int paragraph)
        {
            dynamic h = hwp;
            try
            {
                // Find where the captured paragraph starts; every write below moves the caret back
                // to that start first.
                ParagraphText(hwp, list, paragraph, out int start, out int end);
                bool wrote = false;

                // A style id below zero means no style was captured, so only the paragraph and
                // character snapshots are compared.
                if (_styleId >= 0)
                {
                    int styleId = ReadStyleId(hwp, list, paragraph);
                    if (styleId != _styleId)
                    {
                        // The style is applied before the paragraph values because applying it
                        // resets them; in the other order they would drift.
                        h.SetPos(list, paragraph, start);
                        if (ApplyStyleAtCaret(hwp, _styleId))
                        {
                            // Keep the style that was there so the change can be reported or
                            // undone.
                            StyleWas = styleId;
                            wrote = true;
                        }
                    }
                }

                // Applying the style may have moved the caret, so it is set back before reading
                // the paragraph values.
                h.SetPos(list, paragraph, start);
                // Compare the serialised values with the snapshot and write only when they differ;
                // an unchanged paragraph reports nothing written.
                if (Key(hwp, true, ParaItems) != _paraKey)
                {
                    ((dynamic)_paraAction).Execute(_paraSet);
                    wrote = true;
                }

                // Character values are restored only when a set was captured and the paragraph
                // holds no text (end not past start), so existing text keeps its own formatting.
                if (_charSet != null && end <= start)
                {
                    h.SetPos(list, paragraph, start);
                    if (Key(hwp, false, CharItems) != _charKey)
                    {
                        ((dynamic)_charAction).Execute(_charSet);
                        wrote = true;
                    }
                }
                return wrote;
            }
            catch (Exception ex) when (ex is COMException or RuntimeBinderException or ArgumentException)
            {
                // COM, late-binding and argument failures count as nothing written rather than as
                // errors, so a vanished document or window does not stop the caller.
                return false;                    // nothing to restore
            }
        }
    }

    /// <summary>The caret moved onto another paragraph to read what it looks like; the writer goes back to it.</summary>
    public sealed record ParagraphMatch(string Status, int List, int Paragraph, int? WasParagraph);

    /// <summary>A running Hancom window that is worth talking to.</summary>
    internal sealed record ScannedHancom(HancomRot.Entry Entry, int AppProcessId, bool Visible,
        IReadOnlyList<HwpDocumentInfo> Documents, bool Answered);

    /// <summary>Where the caret and selection were before the service wrote anywhere.</summary>
    private sealed record UserSelection(SelectionPoint Caret, int Mode, SelectionPoint Start,
        SelectionPoint End, object? Ctrl, (int Di, int Ri, int Ci)? CtrlAnchor, List<(int Row, int Col)> BlockCells);

    /// <summary>HWPX source and its copy simplification is undone on.</summary>
    private sealed class FitCopy
    {
        public FitCopy(HwpxLayoutModel model, string path)
        {
            Model = model;
            Path = path;
        }

        public HwpxLayoutModel Model { get; }
        public string Path { get; }

        /// <summary>The copy's header / tables / frames / stream, kept to restore it on undo.</summary>
        public OriginalFormSnapshot? Structure { get; set; }
    }

    /// <summary>The foreground window and the process that owns it.</summary>
    internal static class ForegroundWindow
    {
        public static nint Get() => GetForegroundWindow();
        /// <summary>
        /// Returns the id of the process that owns the window, taken from the unsigned value the
        /// API writes out.
        /// </summary>
        public static int Process(nint window)
        {
            GetWindowThreadProcessId(window, out uint pid);
            return (int)pid;
        }

        [DllImport("user32.dll")]
        private static extern nint GetForegroundWindow();
    }
}
