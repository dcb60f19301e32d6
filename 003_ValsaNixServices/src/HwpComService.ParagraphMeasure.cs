/*
 * Measures paragraph fit and reads per-paragraph run styles in an open Hangul document over COM.
 * Each public method wraps its work in TraceCom, finds the Hangul instance for the document's key
 * and runs on that document through OnActiveDocument. The dynamic COM object's caret is saved with
 * GetPos before any movement and put back with SetPos in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using Melnotor.Automation.JalveRa;
using ValsaNix.Models;
using System.IO;
using System.Net.Sockets;
using System.Text.Json.Serialization;
using System.Xml;
using System.Windows.Interop;
using ValsaNix.Services;



namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{

    /// <summary>
    /// 현재 페이지(1부터). <c>XHwpDocumentInfo.CurrentPage</c>에 1을 더한다.
    /// </summary>
    private static int CurrentPage(dynamic hwp) =>
        (int)hwp.XHwpDocuments.Active_XHwpDocument.XHwpDocumentInfo.CurrentPage + 1;

    /// <summary>
    /// 문단의 맞춤 상태를 재고, 호출 직전 캐럿으로 되돌린다.
    /// </summary>
    public ParagraphFit MeasureParagraph(HwpDocumentInfo doc, int? list, int? paragraph)
    {
        return TraceCom($"MeasureParagraph(doc={doc.DocumentId}, {list}:{paragraph})", () =>
        {
            // A null lookup result becomes an InvalidOperationException, so the work below never
            // runs without a document.
            var hwp = FindHwpForDocument(doc.Key)
                ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");

            return OnActiveDocument(hwp, doc.DocumentId, () =>
            {
                dynamic dyn = hwp.hwp.hwp;
                // These three values are the only record of the caller's caret, and the finally
                // block restores from them.
                dyn.GetPos(out int sList, out int sPara, out int sPos);
                try
                {
                    // A null list or paragraph falls back to the caret's own value; for example
                    // MeasureParagraph(doc, null, 3) measures paragraph 3 of the list the caret is
                    // in.
                    ParagraphFit fit = ParagraphFitReader.Measure((object)dyn, list ?? sList, paragraph ?? sPara, sameCell: null);
                    return fit;
                }
                finally
                {
                    // 예외가 나도 캐럿을 되돌린다.
                    try { dyn.SetPos(sList, sPara, sPos); } catch { }
                }
            });
        });
    }

    /// <summary>list의 from~to 문단 글자 모양 묶음을 읽고, 캐럿을 되돌린다.</summary>
    public IReadOnlyList<IReadOnlyList<StyledRun>> ReadParagraphRuns(
        HwpDocumentInfo doc, int list, int from, int to)
    {
        return TraceCom($"ReadParagraphRuns(doc={doc.DocumentId}, {list}:{from}-{to})", () =>
        {
            var hwp = FindHwpForDocument(doc.Key)
                ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");

            return OnActiveDocument(hwp, doc.DocumentId, () =>
            {
                dynamic dyn = hwp.hwp.hwp;
                dyn.GetPos(out int sList, out int sPara, out int sPos);
                try
                {
                    var result = new List<IReadOnlyList<StyledRun>>();
                    // The range is inclusive; when from is greater than to the loop never runs and
                    // an empty list is returned.
                    for (var p = from; p <= to; p++)
                    {
                        if (!(bool)dyn.SetPos(list, p, 0))
                        {
                            // The first position SetPos rejects ends reading, so the result can
                            // hold fewer than to - from + 1 entries.
                            break;
                        }

                        // SetPos가 다른 문단에 머무를 수 있으므로, 캐럿이 실제로 p 문단에 닿았을 때만 읽는다.
                        dyn.GetPos(out int readList, out int reachedParagraph, out int _);
                        if (readList != list || reachedParagraph != p)
                        {
                            break;
                        }

                        List<StyledParagraph> paragraphs = ReadBlockStyles((object)dyn, list, p, last: p);
                        // A null entry keeps positions aligned, so result[i] always belongs to
                        // paragraph from + i.
                        result.Add(paragraphs is { Count: > 0 } ? paragraphs[0].Runs : null);
                    }

                    return (IReadOnlyList<IReadOnlyList<StyledRun>>)result;
                }
                finally
                {
                    // Restore errors are swallowed so they cannot replace the returned result or
                    // an exception already in flight.
                    try { dyn.SetPos(sList, sPara, sPos); } catch { }
                }
            });
        });
    }
}
