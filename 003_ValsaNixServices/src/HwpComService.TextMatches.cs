/*
 * Finds visible text in an HWPX snapshot and records where each match sits. `FindMatches` exports
 * the document as a zip and passes it to `CountMatches`. `CountMatches` walks each section's XML
 * and gathers case-insensitive matches with short context. It also builds a SHA-256 hash of all
 * visible paragraph text, whatever the search term. `StartsWithPageBreak` selects a block through
 * COM and inspects its saved markup. `FitLines` runs `FitOne` per target until a deadline or the
 * thread-static `FitStop` says to stop, then restores the caret.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.CSharp.RuntimeBinder;
using Melnotor.Automation.JalveRa;
using ValsaNix.Models;

namespace ValsaNix.Services;

/// <summary>
/// 한컴한글 COM Automation 래퍼.
/// </summary>
public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    // ── 본문 검색 (CountMatches) ─────────────────────
    static bool StartsWithPageBreak(dynamic h, int p, int count)
    {
        try
        {
            // Paragraph 0 has no previous paragraph to start the selection from, so it is reported
            // as having no page break.
            if (p == 0) return false;
            // pCount comes from the previous paragraph and is used as the selection's start
            // offset, so the block begins at the end of paragraph p-1.
            ParagraphText(h, 0, p - 1, out int _, out int pCount);
            h.HAction.Run("Cancel");
            // The selection ends at the start of paragraph p+1, or stays in p when p is the last
            // paragraph.
            int end = p + 1 < count ? p + 1 : p;
            if (!(bool)h.SelectText(p - 1, pCount, end, 0)) return false;
            string saved = (string)h.GetTextFile("HWPML2X", "saveblock") ?? "";
            h.HAction.Run("Cancel");
            var paras = Regex.Matches(saved, @"<P\s(?<attrs>[^>]*)>");
            // The block spans the tail of p-1 and paragraph p, so the second <P> tag belongs to p,
            // and only its attributes are checked.
            return paras.Count >= 2 && paras[1].Groups["attrs"].Value.Contains("PageBreak=\"true\"");
        }
        catch (Exception ex) when (ex is COMException or RuntimeBinderException or ArgumentException)
        {
            // Any COM, binder or argument failure counts as no page break.
            return false;
        }
    }

    static readonly System.Xml.Linq.XNamespace _ht = "http://www.hancom.co.kr/hwpml/2011/paragraph";
    const int MatchContextChars = 12;

    /// <summary>
    /// 본문에 보이는 문자열을 찾는다. 찾기/바꾸기를 쓰지 않으므로 대화상자는 나오지 않고
    /// 본문도 바뀌지 않는다. 부분일치 보기이며 목록으로 이동하지는 않는다.
    /// </summary>
    public HwpTextMatches FindMatches(HwpDocumentInfo docInfo, string find) =>
        TraceCom($"FindMatches(find={find.Length}ch)", () =>
        {
            var h = FindHwpForDocument(docInfo.Key)
                ?? throw new InvalidOperationException("HWP 인스턴스를 찾을 수 없습니다.");
            return ReadHwpxSnapshot(h, docInfo.DocumentId, "jalvera_find", zip => CountMatches(zip, find));
        });

    public static HwpTextMatches CountMatches(ZipArchive zip, string find)
    {
        var found = new List<HwpTextMatch>();
        int total = 0;
        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        int tableId = 0, secIndex = 0;
        // Sections are read as section0, section1 and so on, and the loop stops at the first
        // missing number.
        while (zip.GetEntry($"Contents/section{secIndex}.xml") is { } entry)
        {
            XDocument doc;
            using (var zs = entry.Open()) doc = XDocument.Load(zs);
            var tables = new Dictionary<XElement, int>();
            // tableId is not reset per section, so table indexes run through the whole document in
            // document order.
            foreach (var tbl in doc.Descendants(_ht + "tbl")) tables[tbl] = tableId++;
            // hp:tc 안에 또 다른 hp:p 가 있으므로 재귀 열거는 문단 위치를 흩뜨린다.
            var bodyOrder = new Dictionary<XElement, int>();
            // Only direct children of the section root get a body order.
            if (doc.Root is { } secRoot)
                foreach (var q in secRoot.Elements(_ht + "p")) bodyOrder[q] = bodyOrder.Count;

            foreach (var p in doc.Descendants(_ht + "p"))
            {
                // Only runs whose nearest paragraph ancestor is p are kept, so text of nested cell
                // paragraphs is not added to the outer paragraph as well.
                string text = string.Concat(p.Descendants(_ht + "t")
                    .Where(t => t.Ancestors(_ht + "p").First() == p)
                    .SelectMany(t => t.Nodes())
                    .Select(n => n switch
                    {
                        XText x => x.Value,
                        XElement e when e.Name == _ht + "lineBreak" => "\n",
                        XElement e when e.Name == _ht + "tab" => "\t",
                        _ => ""
                    }));
                // 문맥 해시는 검색어와 무관하다 — 보이는 본문 기준('변동구간_해시')
                hasher.AppendData(System.Text.Encoding.UTF8.GetBytes(text + "\n"));
                // An empty search term finds nothing, but every paragraph is still hashed.
                int n0 = find.Length == 0 ? -1 : text.IndexOf(find, StringComparison.OrdinalIgnoreCase);
                while (n0 >= 0)
                {
                    total++;
                    found.Add(Locate(p, secIndex, tables, bodyOrder) with
                    { Context = Context(text, n0, find.Length) });
                    // The next search starts after the whole match, so overlaps are skipped: "aa"
                    // in "aaa" counts once.
                    n0 = text.IndexOf(find, n0 + find.Length, StringComparison.OrdinalIgnoreCase);
                }
            }
            secIndex++;
        }
        return new HwpTextMatches(total, found, Convert.ToHexString(hasher.GetHashAndReset()));
    }

    /// <summary>한 문단의 위치(본문·표 셀·메모)를 구한다.</summary>
    static HwpTextMatch Locate(XElement p, int section, Dictionary<XElement, int> tables,
        Dictionary<XElement, int> bodyOrder)
    {
        // Top-level paragraphs are reported as body with their top-level order.
        if (bodyOrder.TryGetValue(p, out int order))
            return new HwpTextMatch("body", section, order, null, null, null, null, "");
        // 표 셀 안에는 문단이 여럿일 수 있으므로 SubList 안의 순번을 구한다.
        if (p.Parent?.Name == _ht + "subList" && p.Parent.Parent is { } tc && tc.Name == _ht + "tc"
            && tc.Ancestors(_ht + "tbl").FirstOrDefault() is { } tbl)
        {
            var (row, col) = CellAddress(tc);
            // The cell index counts cells row by row, across all rows of the nearest enclosing
            // table, up to this cell.
            int idx = tbl.Elements(_ht + "tr").Elements(_ht + "tc")
                .TakeWhile(c => c != tc).Count();
            // The paragraph number is its position inside the cell's subList.
            return new HwpTextMatch("cell", section, p.ElementsBeforeSelf(_ht + "p").Count(),
                tables[tbl], idx, row, col, "");
        }
        // A paragraph under a fieldBegin of type MEMO is reported as a memo, without an index.
        if (p.Ancestors(_ht + "fieldBegin").Any(b => (string?)b.Attribute("type") == "MEMO"))
            return new HwpTextMatch("memo", section, null, null, null, null, null, "");
        return new HwpTextMatch("other", section, null, null, null, null, null, "");
    }

    static string Context(string text, int at, int length)
    {
        // Example: with 40 characters, at=20 and length=3, a=8 and b=35, and the result is "…" +
        // text[8..35] + "…".
        int a = Math.Max(0, at - MatchContextChars);
        int b = Math.Min(text.Length, at + length + MatchContextChars);
        return (a > 0 ? "…" : "") + text[a..b] + (b < text.Length ? "…" : "");
    }

    // ── 한눈에 보기 ──────────────────────────────────
    [ThreadStatic] internal static Func<bool>? FitStop;

    public IReadOnlyList<FitSpacingChange> FitLines(
        HwpDocumentInfo doc, IReadOnlyList<(int Section, int Para, int N)> targets,
        Action<int>? onTarget = null, DateTime? stopAt = null, ICollection<int>? gaveUp = null)
        => TraceCom($"FitLines(doc={doc.DocumentId}, {targets.Count}문단)", () =>
        {
        var hwp = FindHwpForDocument(doc.Key)
                  ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
        return OnActiveDocument(hwp, doc.DocumentId, () =>
        {
        dynamic h = hwp.hwp.hwp;
        h.GetPos(out int sec, out int pa, out int over);
        var result = new List<FitSpacingChange>();
        try
        {
            // Before each target the loop checks the deadline and the stop flag, so targets after
            // a stop are never attempted.
            for (int i = 0; i < targets.Count && !(stopAt is { } t && DateTime.UtcNow >= t) && !FitStopping(); i++)
            {
                onTarget?.Invoke(i);
                var (s, p, n) = targets[i];
                // A null change with giveUpHere set records the target's index in gaveUp; a null
                // change without it is simply skipped.
                var change = FitOne(h, s, p, n, out bool giveUpHere);
                if (change != null) result.Add(change);
                else if (giveUpHere) gaveUp?.Add(i);
            }
        }
        finally
        {
            // The caret position saved before the loop is handed back in finally, so it is
            // restored even when a target throws.
            LeaveCaret(h, null, (sec, pa, over));
        }
        return (IReadOnlyList<FitSpacingChange>)result;
        });
        });

    /// <summary>
    /// With no FitStop set on this thread, fitting never stops early.
    /// </summary>
    internal static bool FitStopping() => FitStop?.Invoke() == true;
}
