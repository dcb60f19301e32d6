/*
 * Matches body memos to the memo controls of paragraphs, and runs a paragraph-fit request against
 * the document's open window. MemoPool holds the memos and a set of those already used.
 * AttachMemos makes one MemoAttacher per paragraph, and its AttachMemo fills each memo control
 * from the first unused body memo whose anchor text starts at that control's offset.
 * ParagraphTextRequest.Run finds the automation object for the document, wraps itself in a
 * ParagraphTextJob and calls FitParagraph through OnActiveDocument.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Melnotor.Automation.JalveRa;
using ValsaNix.Models;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    private sealed class MemoPool
    {
        public IReadOnlyList<HwpMemo> memos;

        /// <summary>
        /// Shared across calls, so each memo fills at most one control; it must be set before
        /// AttachMemos runs.
        /// </summary>
        public HashSet<HwpMemo> used;

        internal ParagraphInfo AttachMemos(ParagraphInfo r)
        {
            HwpComService.MemoAttacher attacher = new HwpComService.MemoAttacher();
            attacher.owner = this;
            attacher.r = r;
            // A paragraph with null Controls comes back as is; otherwise a copy is built, and the
            // input record keeps its controls.
            if (attacher.r.Controls != null)
            {
                return attacher.r with
                {
                    Controls = attacher.r.Controls.Select(attacher.AttachMemo).ToList()
                };
            }

            return attacher.r;
        }
    }

    private sealed class MemoAttacher
    {
        public ParagraphInfo r;

        public HwpComService.MemoPool owner;

        internal ParagraphControl AttachMemo(ParagraphControl c)
        {
            if (c.Type != "memo")
            {
                return c;
            }

            // Takes the text from the control's offset to the end of the paragraph; At must lie
            // within the text length or Substring throws.
            string after = r.Text.Substring(c.At);
            // Memos with an empty anchor are skipped, because every string starts with the empty
            // string; among the rest, list order decides which one wins.
            HwpMemo hwpMemo = owner.memos.FirstOrDefault((HwpMemo m) => !owner.used.Contains(m) && m.Where == "body" && m.AnchorText.Length > 0 && after.StartsWith(m.AnchorText, StringComparison.Ordinal));
            if (hwpMemo == null)
            {
                return c;
            }

            owner.used.Add(hwpMemo);
            // A 250-character memo keeps its first 200 characters with Clipped true; one of 200 or
            // fewer leaves Clipped null rather than false.
            bool num = hwpMemo.Text.Length > 200;
            ParagraphControl paragraphControl = c with
            {
                Text = (num ? hwpMemo.Text.Substring(0, 200) : hwpMemo.Text),
                Clipped = (num ? new bool?(true) : ((bool?)null)),
                Number = hwpMemo.Number
            };
            return paragraphControl;
        }
    }

    private sealed class ParagraphTextRequest
    {
        public HwpDocumentInfo doc;

        public int list;

        public int paragraph;

        public string expectedText;

        public string text;

        public bool keepCommon;

        public bool answerStyle;

        public int? color;

        public HwpComService service;

        public bool colorHead;

        public bool hangingIndent;

        public ParagraphShapeRequest paraShape;

        public int? maxLines;

        internal (ParagraphFit Fit, bool TextRewritten, HangingIndentResult Indent, ParagraphShapeChange? ParaShape, List<StyleFix> StyleFixes) Run()
        {
            HwpComService.ParagraphTextJob job = new HwpComService.ParagraphTextJob();
            job.request = this;
            // Throws InvalidOperationException when no open document matches the key, before any
            // fitting starts.
            job.hwp = FindHwpForDocument(doc.Key) ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
            return OnActiveDocument(job.hwp, doc.DocumentId, job.Fit);
        }
    }

    private sealed partial class ParagraphTextJob
    {
        public Melnotor.Automation.JalveRa.JalveRa hwp;

        public HwpComService.ParagraphTextRequest request;

        /// <summary>
        /// Passes every request field to FitParagraph in its parameter order; this runs inside
        /// OnActiveDocument.
        /// </summary>
        internal (ParagraphFit Fit, bool TextRewritten, HangingIndentResult Indent, ParagraphShapeChange? ParaShape, List<StyleFix> StyleFixes) Fit()
        {
            return request.service.FitParagraph(request.doc, request.list, request.paragraph, request.text, request.color, request.colorHead, request.maxLines,
                request.answerStyle, request.keepCommon, request.hangingIndent, request.paraShape, request.expectedText);
        }
    }
}
