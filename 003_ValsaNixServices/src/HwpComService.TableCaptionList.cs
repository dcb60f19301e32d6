/*
 * Moves the document caret to the start of the given cell list, checks that the control holding it
 * is a table, and returns what CaptionListOf gives for that table.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Windows.Threading;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    private static int TableCaptionList(object hwp, int cellList)
    {
        dynamic doc = hwp;
        // Positions at paragraph 0, offset 0 of the list; a false result means the list could not
        // be reached, so the method throws instead of reading a parent.
        if (!(bool)doc.SetPos(cellList, 0, 0))
            throw new InvalidOperationException("표 칸으로 가지 못했습니다.");
        dynamic parent = doc.ParentCtrl;
        // A missing parent or any control ID other than "tbl" throws.
        if (parent is null || (string)parent.CtrlID != "tbl")
            throw new InvalidOperationException("표를 찾지 못했습니다.");
        return CaptionListOf(hwp, parent, cellList);
    }
}
