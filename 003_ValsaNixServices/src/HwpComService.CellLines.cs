/*
 * Restores the HWP caret after cell work, drops cached per-document binding and fit data, and
 * reads a cell's text with its paragraph styles. GetCellLines runs a lambda through InCell wrapped
 * in TraceCom; the lambda stores styles in a captured local that the with expression then copies
 * into the result. Styles come from the cell's block XML, parsed by FormTextStyle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using ValsaNix.Models;

namespace ValsaNix.Services;

/// <summary>
/// Drives the HWP COM automation.
/// </summary>
public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    /// <summary>
    /// A negative Para means the end of the list and a negative Pos the end of the paragraph.
    /// SetPos gets clamped values, and GetPos confirms the landing. For target (5, -1, 0):
    /// SetPos(5, 0, 0), list 5 matches, MoveListEnd runs. On a mismatch or exception, the caret
    /// goes to user instead, and errors there are ignored.
    /// </summary>
    internal static void LeaveCaret(dynamic hwp, (int List, int Para, int Pos)? at, (int List, int Para, int Pos) user)
    {
        if (at is { } target)
        {
            try
            {
                if ((bool)hwp.SetPos(target.List, Math.Max(target.Para, 0), Math.Max(target.Pos, 0)))
                {
                    hwp.GetPos(out int l, out int p, out int o);
                    if (l == target.List && (target.Para < 0 || p == target.Para))
                    {
                        if (target.Para < 0) hwp.HAction.Run("MoveListEnd");
                        else if (target.Pos < 0) hwp.HAction.Run("MoveParaEnd");
                        return;  // caret now where the caller intended
                    }
                }
            }
            catch { /* fall through to the user position */ }
        }

        try { hwp.SetPos(user.List, user.Para, user.Pos); } catch { }
    }

    public void InvalidateCellBindings(HwpDocumentKey? document = null)
    {
        if (document is { } key) _cellBindings.Remove(key);
        else _cellBindings.Clear();

        // ToList snapshots the keys so entries can be removed without changing the dictionary
        // mid-enumeration. A null document clears every entry.
        foreach (var k in _tableBindings.Keys.Where(k => !document.HasValue || k.Item1.Equals(document.Value)).ToList())
            _tableBindings.Remove(k);

        foreach (var k in _fitModels.Keys.Where(k => !document.HasValue || k.Item1.Equals(document.Value)).ToList())
            _fitModels.Remove(k);

        if (document is { } copyKey)
        {
            _fitCopies.Remove(copyKey);
            return;
        }
        _fitCopies.Clear();
    }

    public CellTextResult GetCellLines(HwpDocumentInfo doc, int tableIndex, int cellIndex)
    {
        List<StyledParagraph>? styles = null;
        return TraceCom($"GetCellLines(doc={doc.DocumentId}, t{tableIndex}:c{cellIndex})", () =>
            InCell(doc, tableIndex, cellIndex, (object hwp, int list, OriginalFormTarget target) =>
            {
                if (target.Kind != "container")
                    styles = ReadCellStyles(hwp, list);
                dynamic h = hwp;
                // Puts the caret at the start of the cell's list before CellText reads.
                h.SetPos(list, 0, 0);
                string text = CellText(h);
                return text;
            }, false)) with { ParagraphStyles = styles };
    }

    internal static List<StyledParagraph>? ReadCellStyles(object hwp, int list)
    {
        try
        {
            string? xml = ReadBlockXml(hwp, list, 0, null, out bool empty);
            // An empty block yields one placeholder paragraph tagged "empty". Null XML or an
            // XmlException yields null.
            if (empty)
                return new List<StyledParagraph> { new StyledParagraph(0, "empty", Array.Empty<string>(), Array.Empty<StyledRun>()) };
            return xml == null ? null : FormTextStyle.Parse(xml);
        }
        catch (XmlException)
        {
            return null;
        }
    }
}
