/*
 * Reads paragraph text and cursor positions through a running HWP automation object, and counts
 * body paragraphs in a zipped document. ParagraphTextWithBreaks selects one paragraph, exports the
 * selection as HWPML and rebuilds its text with line breaks and tabs. CharacterPositions steps the
 * cursor right through a paragraph to pair each character of a given text with a cursor position,
 * calling CharacterAt to check wide steps. The three COM routines move the document's cursor and
 * selection. BodyParagraphOffsets works on the archive alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Melnotor.Automation.JalveRa;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Win32;

namespace ValsaNix.Services;

/// <summary>HWP 한컴 오토메이션 COM 서비스 구현.</summary>
public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    private static string? ParagraphTextWithBreaks(dynamic hwp, int list, int para)
    {
        try
        {
            hwp.SetPos(list, para, 0);
            // Selecting from the paragraph start to its end makes the saveblock export cover only
            // this paragraph.
            hwp.HAction.Run("MoveSelParaEnd");
            string xml;
            try
            {
                xml = (string)hwp.GetTextFile("HWPML2X", "saveblock") ?? "";
            }
            finally
            {
                // Cancelling in finally clears the selection even when the export throws.
                hwp.HAction.Run("Cancel");
            }

            XElement? paragraph = XDocument.Parse(xml).Descendants("BODY").Descendants("P").FirstOrDefault();
            if (paragraph is null)
            {
                return null;
            }

            var sb = new StringBuilder();
            IEnumerable<XElement> chars = paragraph.Descendants("CHAR")
                .Where(c => !c.Ancestors("PARALIST").Any(a => a.Ancestors().Contains(paragraph)));
            foreach (XElement c in chars)
            {
                foreach (XNode node in c.Nodes())
                {
                    // Control elements become plain characters; any other element adds nothing.
                    sb.Append(node switch
                    {
                        XText t => t.Value,
                        XElement e when e.Name?.LocalName == "LINEBREAK" => "\n",
                        XElement e when e.Name?.LocalName == "TAB" => "\t",
                        XElement e when e.Name?.LocalName is "NBSPACE" or "FWSPACE" => " ",
                        XElement e when e.Name?.LocalName == "HYPHEN" => "-",
                        _ => "",
                    });
                }
            }
            return sb.ToString();
        }
        catch (COMException)
        {
            // A COM failure yields null, the same as a missing paragraph.
            return null;
        }
        catch (Exception ex) when (ex is XmlException or InvalidCastException)
        {
            return null;
        }
    }

    /// <summary>문단 안 각 글자의 커서 위치를 구한다. length 와 글자 수가 같으면 0부터 차례대로 돌려준다.</summary>
    private static List<int> CharacterPositions(dynamic hwp, int list, int para, int length, string text)
    {
        int count = text.Length;
        // When the lengths match, every character is taken as one cursor step, e.g. length 5 with
        // "hello" gives 0 to 4.
        if (length == count)
        {
            return Enumerable.Range(0, length).ToList();
        }

        var positions = new List<int>();
        var pending = new List<(int Start, int End)>();
        hwp.SetPos(list, para, 0);
        // The guard caps the loop at length + 2 passes even if the cursor keeps advancing by small
        // steps.
        for (int i = 0, guard = 0; guard <= length + 1 && i < length; guard++)
        {
            hwp.HAction.Run("MoveRight");
            hwp.GetPos(out int gotList, out int gotPara, out int gotPos);
            // Leaving the paragraph or failing to advance ends the walk.
            if (gotList != list || gotPara != para || gotPos <= i)
            {
                break;
            }
            if (gotPos - i == 1)
            {
                positions.Add(i);
            }
            else
            {
                // A step wider than one is kept as a span to be checked later.
                pending.Add((i, gotPos));
            }
            i = gotPos;
        }

        foreach ((int start, int end) in pending)
        {
            if (positions.Count >= count)
            {
                break;
            }
            // Only spans whose width leaves 1 modulo 8 are tried, e.g. a span from 3 to 12 tests
            // positions 3 and 11.
            if ((end - start) % 8 != 1)
            {
                continue;
            }
            foreach (int position in new[] { start, end - 1 })
            {
                // insertAt is the index the position would take in sorted order; it is inserted
                // only when the character read there matches text at that index, keeping positions
                // sorted and aligned with text.
                int insertAt = positions.Count(c => c < position);
                if (insertAt < count && CharacterAt(hwp, list, para, position) == text[insertAt])
                {
                    positions.Insert(insertAt, position);
                    break;
                }
            }
        }
        return positions;
    }

    private static char CharacterAt(dynamic hwp, int list, int para, int at)
    {
        try
        {
            hwp.SetPos(list, para, at);
            // A failed one-character selection returns '\0', which never matches an ordinary text
            // character.
            if (!(bool)hwp.SelectText(para, at, para, at + 1))
            {
                return '\0';
            }
            string text = (string)hwp.GetTextFile("UNICODE", "saveblock") ?? "";
            return text.Length > 0 ? text[0] : '\0';
        }
        catch (Exception ex) when (ex is COMException or RuntimeBinderException)
        {
            return '\0';
        }
        finally
        {
            // Errors from Cancel are swallowed so the finally block cannot replace the result.
            try { hwp.HAction.Run("Cancel"); } catch { }
        }
    }

    /// <summary>Contents/sectionN.xml 의 본문 문단 수로 구간 시작 문단 번호를 계산한다.</summary>
    public static int[] BodyParagraphOffsets(ZipArchive zip)
    {
        var offsets = new List<int>();
        int offset = 0;
        // Sections are read from 0 upward; the first missing section number ends the loop.
        for (int section = 0; ; section++)
        {
            ZipArchiveEntry? entry = zip.GetEntry($"Contents/section{section}.xml");
            if (entry is null)
            {
                break;
            }
            // The offset is added before counting, so sections of 4 and 6 paragraphs give [0, 4].
            offsets.Add(offset);
            using Stream stream = entry.Open();
            int count = XDocument.Load(stream).Root?.Elements(_ht + "p").Count() ?? 0;
            offset += count;
        }
        return offsets.ToArray();
    }
}
