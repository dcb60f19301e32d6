/*
 * Holds per-call state for HwpComService. PageElementsState keeps a document handle, its element
 * lists and a snapshot of paragraph count and header anchors, so callers can build before and
 * after entries and tell whether the body changed. InsertLinesState gathers every argument for
 * InsertAfter so the insertion can run as a parameterless delegate through OnActiveDocument.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using Melnotor.Automation.JalveRa;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    private sealed class PageElementsState
    {
        public object h;

        public List<string> elements;

        public List<(int, int, string, string)> before;

        public List<string> elementsAfter;

        public int count;

        public string id;

        public List<(int, int)> anchors;

        /// <summary>
        /// The type comes from PageTypeOf on the same element, so i must be a valid index into
        /// elements.
        /// </summary>
        internal (int, int, string, string) BuildBeforeEntry((int, int) a, int i)
        {
            return (a.Item1, a.Item2, PageTypeOf(elements[i]), elements[i]);
        }

        /// <summary>
        /// Returns -1 when no before entry has that type.
        /// </summary>
        internal int LastIndexOfType(string type)
        {
            return before.FindLastIndex((((int, int, string, string) c) => c.Item3 == type));
        }

        internal (int, int, string, string) BeforeAt(int i)
        {
            return before[i];
        }

        internal string BeforeTypeAt(int i)
        {
            return before[i].Item3;
        }

        internal (int, string) AfterEntry((int, int) a, int i)
        {
            // An index past the end of elementsAfter gives an empty string instead of throwing.
            return (a.Item1, (i < elementsAfter.Count ? elementsAfter[i] : ""));
        }

        internal bool IsUnchanged()
        {
            // Only counts are compared, so an edit that keeps the paragraph count and anchor count
            // the same still counts as unchanged.
            return BodyParagraphCount(h) == count && BodyHeaderAnchors(h, id).Count == anchors.Count;
        }
    }

    private sealed partial class InsertLinesState
    {
        public IReadOnlyList<InsertLineSpec> specs;

        public JalveRa hwp;

        public ValsaNix.Models.HwpDocumentInfo doc;

        public InsertScope scope;

        public bool byMarker;

        public HwpComService owner;

        public string marker;

        public int count;

        public Func<int, int, UndoBlockBefore> captureUndoBefore;

        public ParagraphShapeRequest paraShape;

        public int? color;

        public bool colorHead;

        public string[] lines;

        public bool hangingIndent;

        public bool answerStyle;

        public Func<InsertAfterResult> insertOnDocument;

        /// <summary>
        /// Forwards every field to InsertAfter in its parameter order.
        /// </summary>
        private InsertAfterResult oxw()
        {
            return owner.InsertAfter(hwp, doc, scope, marker, lines, count, answerStyle, paraShape, specs,
                color, colorHead, hangingIndent, captureUndoBefore);
        }

        internal InsertAfterResult InsertOnActiveDocument()
        {
            // The delegate is built on first use and cached in insertOnDocument; a delegate set
            // there beforehand is used in place of oxw.
            return OnActiveDocument(hwp, doc.DocumentId, insertOnDocument ?? (insertOnDocument = new Func<InsertAfterResult>(oxw)));
        }
    }
}
