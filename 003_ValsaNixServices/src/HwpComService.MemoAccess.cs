/*
 * Exposes memo access on an open Hangul document, plus a helper that applies a page setup through
 * the automation action interface. Each public method runs inside TraceCom under a label naming
 * the document. It looks up the automation host by document key and throws when none is found.
 * Single-memo adds go through the batch AddMemos path.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ValsaNix.Models;
using Melnotor.Automation.JalveRa;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using System.Xml.XPath;

namespace ValsaNix.Services
{
    public partial class HwpComService : IHwpComService, IHwpDocumentWindows
    {
        /// <summary>
        /// Moves the caret to the start of the given paragraph in list 0 first, so PageSetup acts
        /// on the section at that position; a false result from Execute becomes an exception.
        /// </summary>
        private static void ApplyPageSpec(dynamic hwp, int paragraph, HwpxRange.PageSpec page)
        {
            hwp.SetPos(0, paragraph, 0);
            dynamic pageSetup = hwp.CreateAction("PageSetup");
            dynamic setup = pageSetup.CreateSet();
            // Fills the parameter set with the action's default values before the page fields
            // below overwrite them.
            pageSetup.GetDefault(setup);
            dynamic pageDef = setup.CreateItemSet("PageDef", "PageDef");
            pageDef.SetItem("PaperWidth", page.Width);
            pageDef.SetItem("PaperHeight", page.Height);
            pageDef.SetItem("Landscape", page.Landscape ? 1 : 0);
            pageDef.SetItem("LeftMargin", page.Left);
            pageDef.SetItem("RightMargin", page.Right);
            pageDef.SetItem("TopMargin", page.Top);
            pageDef.SetItem("BottomMargin", page.Bottom);
            pageDef.SetItem("HeaderLen", page.Header);
            pageDef.SetItem("FooterLen", page.Footer);
            pageDef.SetItem("GutterLen", page.Gutter);
            setup.SetItem("ApplyClass", 24);
            setup.SetItem("ApplyTo", 2);
            if (!(bool)pageSetup.Execute(setup))
                throw new InvalidOperationException("한글이 새 구역의 쪽 설정(용지·여백)을 거절했습니다(PageSetup).");
        }

        public bool HasMemos(HwpDocumentInfo doc)
        {
            return TraceCom<bool>($"HasMemos(doc={doc.DocumentId})", () =>
            {
                JalveRa hwp = FindHwpForDocument(doc.Key) ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
                // Counts memo controls while the given document is made active; one or more memos
                // gives true, none gives false.
                return OnActiveDocument<bool>(hwp, doc.DocumentId, () => MemoControls(hwp.hwp.hwp).Count > 0);
            });
        }

        public IReadOnlyList<HwpMemo> GetMemos(HwpDocumentInfo doc)
        {
            // Reads memos from an HWPX snapshot of the found document, tagged "jalvera_memo" and
            // parsed by ReadMemos.
            return TraceCom<IReadOnlyList<HwpMemo>>($"GetMemos(doc={doc.DocumentId})", () =>
                ReadHwpxSnapshot<IReadOnlyList<HwpMemo>>(
                    FindHwpForDocument(doc.Key) ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다."),
                    doc.DocumentId,
                    "jalvera_memo",
                    ReadMemos));
        }

        /// <summary>
        /// Wraps the arguments in one MemoRequest, sends a one-element batch to AddMemos and
        /// returns its first result.
        /// </summary>
        public AddMemoResult AddMemo(HwpDocumentInfo doc, int? tableIndex, int? cellIndex, int? list, int? paragraph, string find, int occurrence, string text)
        {
            return AddMemos(doc, [new MemoRequest(tableIndex, cellIndex, list, paragraph, find, occurrence, text)])[0];
        }
    }
}
