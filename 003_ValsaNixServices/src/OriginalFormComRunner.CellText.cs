/*
 * Reads text from a dynamic automation object by scanning from its current position, and inserts
 * text through a named action. Both readers start a scan, call GetText until it returns state 0 or
 * 1, and release the scan in a finally block, so the scan is ended even when a call throws.
 * ReadTextAt first moves the position to the start of the given list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Melnotor.Automation.JalveRa;
using Docnet.Core;
using Docnet.Core.Models;

namespace ValsaNix.Services;

public sealed partial class OriginalFormComRunner
{
    private static Position GetPosition(dynamic hwp)
    {
        // GetPos fills three out values, which become the Position in the same order.
        hwp.GetPos(out int list, out int para, out int pos);
        return new Position(list, para, pos);
    }

    internal static string ReadTextAt(dynamic hwp, int list)
    {
        hwp.SetPos(list, 0, 0);
        return ReadCellText(hwp);
    }

    private static string ReadCellText(dynamic hwp)
    {
        var builder = new StringBuilder();
        // If the scan cannot start, this throws before the try, so ReleaseScan is not called.
        if ((bool)hwp.InitScan(0, 85, 0, 0, 0, 0) == false)
        {
            throw new InvalidOperationException("Cell scan failed");
        }

        string text = null;
        try
        {
            // The loop stops after 10000 GetText calls and then throws, so a scan that never ends
            // cannot spin forever.
            for (var i = 0; i < 10000; i++)
            {
                int state = hwp.GetText(out text);
                if (state is 0 or 1)
                {
                    return builder.ToString();
                }

                // Any state other than 0 to 3 is skipped and adds no text.
                if (state is 2 or 3)
                {
                    builder.Append(text);
                }
            }

            throw new InvalidDataException("Cell scan limit exceeded");
        }
        finally
        {
            hwp.ReleaseScan();
        }
    }

    internal static List<TextPart> ReadCell(dynamic hwp)
    {
        var parts = new List<TextPart>();
        if ((bool)hwp.InitScan(0, 85, 0, 0, 0, 0) == false)
        {
            throw new InvalidOperationException("Cell scan failed");
        }

        string text = null;
        try
        {
            for (var i = 0; i < 10000; i++)
            {
                int state = hwp.GetText(out text);
                if (state is 0 or 1)
                {
                    return parts;
                }

                if (state is 2 or 3)
                {
                    // The move happens before GetPosition, so each part records where the cursor
                    // is after the move.
                    hwp.MovePos(201, 0, 0);
                    Position position = GetPosition(hwp);
                    parts.Add(new TextPart(position, text ?? ""));
                }
            }

            throw new InvalidDataException("Cell scan limit exceeded");
        }
        finally
        {
            hwp.ReleaseScan();
        }
    }

    internal static void InsertText(dynamic hwp, string text)
    {
        var action = hwp.CreateAction("InsertText");
        var parameters = action.CreateSet();
        // GetDefault fills the set first, so every item other than Text keeps its default value.
        action.GetDefault(parameters);
        parameters.SetItem("Text", text);
        if ((bool)action.Execute(parameters) == false)
        {
            throw new InvalidOperationException("InsertText failed");
        }
    }
}
