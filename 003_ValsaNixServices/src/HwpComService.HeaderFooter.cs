/*
 * Reads header and footer controls from an open Hwp document through COM late binding, and works
 * on its saved markup as plain text. Controls are walked as a linked list from HeadCtrl through
 * Next and filtered by control ID. Property and anchor reads are guarded, so a failing control is
 * reported or skipped instead of thrown. The string helpers cut BODY-scoped elements out with
 * regexes, rebuild a document whose body holds one element's paragraph list, and read or replace
 * CHAR text. ApplyHangingIndent indents each target on the active document and restores the caret
 * in a finally block.
 */
using System.Net;
using System.Runtime.InteropServices;
using System.Security;
using System.Text.RegularExpressions;
using ValsaNix.Models;
using Microsoft.CSharp.RuntimeBinder;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    // 지정한 컨트롤 ID의 첫 컨트롤에서 후보 항목 중 실제 있는 것만 "이름=값"으로 모은다.
    private static string CtrlItems(object hwp, string id)
    {
        for (dynamic ctrl = ((dynamic)hwp).HeadCtrl; ctrl != null; ctrl = ctrl.Next)
        {
            // Only the first control whose ID matches is read, because the loop returns inside
            // this branch.
            if (CtrlId((object)ctrl) != id) continue;

            try
            {
                dynamic props = ctrl.Properties;
                // A name that ItemExist rejects, or whose check throws, is dropped. A name whose
                // value read throws is still listed, without "=value".
                return string.Join(",", HeaderItemCandidates
                    .Where(n =>
                    {
                        try
                        {
                            return (bool)props.ItemExist(n);
                        }
                        catch
                        {
                            return false;
                        }
                    })
                    .Select(n =>
                    {
                        try
                        {
                            object value = props.Item(n);
                            return $"{n}={value}";
                        }
                        catch
                        {
                            return n;
                        }
                    }));
            }
            catch (Exception e)
            {
                // If reading the control's properties fails, the caller gets a message naming the
                // exception type instead of an exception.
                return "읽기 실패 " + e.GetType().Name;
            }
        }

        // An empty string means no control has the ID.
        return "";
    }

    // 본문(목록 0)에 고정된 지정 ID 컨트롤들의 문단·위치를 순서대로 돌려준다.
    private static List<(int, int)> BodyHeaderAnchors(object hwp, string id)
    {
        var anchors = new List<(int, int)>();

        for (dynamic ctrl = ((dynamic)hwp).HeadCtrl; ctrl != null; ctrl = ctrl.Next)
        {
            if (CtrlId((object)ctrl) != id) continue;

            try
            {
                (int, int, int) anchor = OriginalFormComRunner.Anchor((object)ctrl.GetAnchorPos(0));
                // The anchor is read as list, paragraph and position, and only anchors in list 0
                // are kept.
                if (anchor.Item1 == 0)
                    anchors.Add((anchor.Item2, anchor.Item3));
            }
            catch (Exception e) when (e is COMException || e is RuntimeBinderException)
            {
            }
        }

        // Sorted by paragraph, then position, so anchors come in document order whatever order the
        // controls were linked in.
        return anchors.OrderBy(a => a.Item1).ThenBy(a => a.Item2).ToList();
    }

    internal static List<string> HeaderElements(string document, string tag)
    {
        var bodyStart = document.IndexOf("<BODY", StringComparison.Ordinal);
        var bodyEnd = document.IndexOf("</BODY>", StringComparison.Ordinal);
        // Without a BODY opening tag followed by a closing one, there is nothing to search.
        if (bodyStart < 0 || bodyEnd < bodyStart)
            return new List<string>();

        // With the lazy match and Singleline, each element runs to its nearest closing tag, across
        // line breaks.
        return Regex.Matches(document.Substring(bodyStart, bodyEnd - bodyStart), $"<{tag}\\b.*?</{tag}>", RegexOptions.Singleline)
            .Select(m => m.Value)
            .ToList();
    }

    internal static string PageTypeOf(string element)
    {
        // Only the element's opening tag is searched. For example, ApplyPageType="Even" gives
        // "even", and a missing or unknown value gives "both".
        return Regex.Match(element, "^<[A-Z]+\\b[^>]*\\bApplyPageType=\"(\\w+)\"").Groups[1].Value.ToLowerInvariant() switch
        {
            "even" => "even",
            "odd" => "odd",
            _ => "both",
        };
    }

    // 머리말·꼬리말 요소의 문단 목록만 본문으로 옮긴 문서를 만든다.
    internal static string ParagraphsBlock(string document, string element)
    {
        var listOpen = Regex.Match(element, "<PARALIST\\b[^>]*>");
        var listClose = element.LastIndexOf("</PARALIST>", StringComparison.Ordinal);
        var bodyStart = document.IndexOf("<BODY", StringComparison.Ordinal);
        var bodyEnd = document.IndexOf("</BODY>", StringComparison.Ordinal);
        if (!listOpen.Success || listClose < listOpen.Index || bodyStart < 0 || bodyEnd < bodyStart)
            return null;

        // The first SECTION opening tag after BODY is reused, so the rebuilt body keeps its
        // attributes.
        var section = Regex.Match(document.Substring(bodyStart), "<SECTION\\b[^>]*>");
        if (!section.Success)
            return null;

        var contentStart = listOpen.Index + listOpen.Length;
        var paragraphs = element.Substring(contentStart, listClose - contentStart);
        // Everything before BODY and after </BODY> is kept. The body becomes <BODY><SECTION
        // ...>paragraphs</SECTION></BODY>.
        return document.Substring(0, bodyStart) + "<BODY>" + section.Value + paragraphs + "</SECTION></BODY>" + document.Substring(bodyEnd + "</BODY>".Length);
    }

    internal static string XmlText(string data)
    {
        // Joins the decoded text of every CHAR element in document order, with no separators.
        return string.Concat(Regex.Matches(data, "<CHAR[^>]*>(.*?)</CHAR>", RegexOptions.Singleline)
            .Select(m => WebUtility.HtmlDecode(m.Groups[1].Value)));
    }

    // 글자 요소 하나 안에서 처음 찾은 문자열만 바꾼다.
    internal static string ReplaceInChars(string data, string find, string text)
    {
        foreach (Match match in Regex.Matches(data, "(<CHAR[^>]*>)(.*?)(</CHAR>)", RegexOptions.Singleline))
        {
            var decoded = WebUtility.HtmlDecode(match.Groups[2].Value);
            var index = decoded.IndexOf(find, StringComparison.Ordinal);
            if (index < 0) continue;

            var replaced = decoded.Substring(0, index) + text + decoded.Substring(index + find.Length);
            // The edited text is escaped again for XML. If Escape returns null, the raw text is
            // used.
            var escaped = SecurityElement.Escape(replaced) ?? replaced;
            // Only the content group is spliced, so the CHAR tags and all later elements are left
            // unchanged.
            return data.Substring(0, match.Groups[2].Index) + escaped + data.Substring(match.Groups[2].Index + match.Groups[2].Length);
        }

        return data;
    }

    public static int? BulletPrefixLength(string text)
    {
        var match = BulletHead.Match(text);
        // Returns null when no bullet head matches or it covers the whole trimmed text, as for
        // text that is only a bullet.
        if (!match.Success || match.Length >= text.TrimEnd().Length)
            return null;
        return match.Length;
    }

    public IReadOnlyList<HangingIndentResult> ApplyHangingIndent(HwpDocumentInfo doc, IReadOnlyList<(int, int, int?)> targets, string headSpace = null)
    {
        return TraceCom<IReadOnlyList<HangingIndentResult>>($"ApplyHangingIndent(doc={doc.DocumentId}, {targets.Count})", () =>
        {
            var hwp = FindHwpForDocument(doc.Key) ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
            return OnActiveDocument<IReadOnlyList<HangingIndentResult>>(hwp, doc.DocumentId, () =>
            {
                // The caret is saved before any target is changed.
                object h = hwp.hwp.hwp;
                ((dynamic)h).GetPos(out int list, out int para, out int pos);

                (int, int, int)? endCaret = null;
                try
                {
                    var results = targets.Select(t => HangingIndentAt(h, t.Item1, t.Item2, t.Item3, headSpace)).ToList();
                    if (targets.Count > 0)
                        endCaret = (targets[^1].Item1, targets[^1].Item2, -1);
                    return results;
                }
                finally
                {
                    // Runs even when an indent fails. It gets both the end caret and the saved
                    // one.
                    LeaveCaret(h, endCaret, (list, para, pos));
                }
            });
        });
    }
}
