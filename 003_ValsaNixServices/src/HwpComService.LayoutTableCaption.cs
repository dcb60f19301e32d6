/*
 * Moves the editor cursor from a table cell into that table's caption and selects a caption line
 * there. It first checks that the table's current text still matches the text read earlier. It
 * then confirms that the parent control is the same table by comparing anchor positions, enters
 * the caption and passes the caption's list to SelectLayoutTextLine. Any failed check throws
 * InvalidOperationException.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using ValsaNix.Models;
using Docnet.Core;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content.Objects;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    internal static void SelectLayoutTableCaption(dynamic native, LayoutNavigationTarget target)
    {
        // Dropping whitespace and BOM characters lets the comparison ignore spacing changes.
        static string Clean(string text) => new(text.Where(o => !char.IsWhiteSpace(o) && o != '\uFEFF').ToArray());
        if (target.CaptionOwnerText is null || (bool)native.SetPos(target.List, 0, 0) is false) throw new InvalidOperationException("캡션의 표 위치를 확인하지 못했습니다.");
        // Joins the line texts read from the target list; any difference means the document
        // changed since it was read.
        if (Clean(ParagraphFitReader.ReadLines((object)native, target.List, 0).Select(l => l.Text).Aggregate(string.Empty, (a, b) => a + b)) != Clean(target.CaptionOwnerText)) throw new InvalidOperationException("캡션의 표 내용이 바뀌었습니다. 다시 읽어 주세요.");
        native.SetPos(target.List, 0, 0);
        dynamic captionParent = native.ParentCtrl;
        if (captionParent is null || (string)captionParent.CtrlID != "tbl") throw new InvalidOperationException("캡션의 표를 찾지 못했습니다.");
        // The anchor becomes a (list, paragraph, position) tuple, used both to move the cursor and
        // to compare tables.
        var expected = OriginalFormComRunner.Anchor(captionParent.GetAnchorPos(0));
        native.SetPos(expected.Item1, expected.Item2, expected.Item3);
        native.FindCtrl();
        dynamic selected = native.CurSelectedCtrl;
        // The control that FindCtrl selects must be a table whose anchor equals the expected one.
        if (selected is null || (string)selected.CtrlID != "tbl" || !expected.Equals(OriginalFormComRunner.Anchor(selected.GetAnchorPos(0)))) throw new InvalidOperationException("캡션의 표 선택을 확인하지 못했습니다.");
        native.HAction.Run("Cancel");
        native.SetPos(expected.Item1, expected.Item2, expected.Item3);
        // When view flag bit 2 is set or the table is placed as a character, an extra MovePos(16)
        // runs first.
        bool optionFlagSet = (Convert.ToInt32(native.ViewProperties.Item("OptionFlag")) & 2) != 0;
        if (optionFlagSet || Convert.ToBoolean(captionParent.Properties.Item("TreatAsChar")))
            native.MovePos(16, 0, 0);
        if ((bool)native.MovePos(15, 0, 0) is not true) throw new InvalidOperationException("표 캡션에 들어가지 못했습니다.");
        native.GetPos(out int olp, out int _, out int opc);
        // Landing in the cell's list or the anchor's list means the cursor never entered a
        // caption.
        if (olp == target.List || olp == expected.Item1) throw new InvalidOperationException("표 캡션 위치를 확인하지 못했습니다.");
        dynamic currentCaption = native.ParentCtrl;
        if (currentCaption is null || (string)currentCaption.CtrlID != "tbl" || !expected.Equals(OriginalFormComRunner.Anchor(currentCaption.GetAnchorPos(0)))) throw new InvalidOperationException("현재 캡션이 대상 표에 속하는지 확인하지 못했습니다.");
        // IsTableCaption is false, so the caption's list is handled as ordinary text lines.
        SelectLayoutTextLine(native, target with { List = olp, IsTableCaption = false });
    }
}
