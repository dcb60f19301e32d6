/*
 * Fingerprints blocks of paragraphs in an open document and uses those fingerprints to guard undo
 * operations. A block is read in serialised form, trimmed to its body, stripped of volatile parts
 * and hashed. Each undo first compares the current fingerprint with the one the edit left, applies
 * its change only on a match, then returns the block's new fingerprint. The public entry points
 * run through OnDocumentKeepingCaret, so the caret goes back to its saved position afterwards.
 * ScanTextBoxes separately maps nested lists back to the body paragraph that anchors them, caching
 * each lookup.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Melnotor.Automation.JalveRa;
using ValsaNix.Models;

namespace ValsaNix.Services
{
    public partial class HwpComService : IHwpComService, IHwpDocumentWindows
    {
        /// <summary>
        /// Climbs from a nested list through each parent control's anchor until an anchor lies in
        /// list 0, and returns that anchor's paragraph. For example, a box in list 7 anchored at
        /// 3:2, where list 3 is anchored at 0:12, gives 12. It returns null for list 0 itself, for
        /// a list SetPos cannot reach or that GetPos reports as a different list, for a list with
        /// no parent control, and after 16 hops.
        /// </summary>
        internal static int? BodyParagraphOf(dynamic h, int list)
        {
            for (int hop = 0; hop < 16; hop++)
            {
                if (list == 0) return null;
                if (!(bool)h.SetPos(list, 0, 0)) return null;
                h.GetPos(out int back, out int _, out int _);
                if (back != list) return null;
                dynamic parent = h.ParentCtrl;
                if (parent == null) return null;
                var a = OriginalFormComRunner.Anchor(parent.GetAnchorPos(0));
                if (a.list == 0) return a.para;
                list = a.list;
            }
            return null;
        }
        /// <summary>The text boxes whose body paragraph lies between <paramref name="from"/> and <paramref name="to"/>,
        /// with their host control and their text on one line.</summary>
        internal static List<HostedTextBox> ScanTextBoxes(object h, int from, int to)
        {
            var boxes = new List<HostedTextBox>();
            // Memoises BodyParagraphOf per list, so the search and the scan below never ask the
            // document twice about the same list.
            var cache = new Dictionary<int, int?>();
            // Galloping then bisecting keeps the number of SetPos calls tiny even for a list past the first 20,000.
            int lo = 1;
            int hi = 1;
            // Doubles hi until its list's body paragraph is at or past from, keeping lo just above
            // the last miss. With the first such list at 6, hi goes 1, 2, 4, 8 and leaves the
            // range 5..8. Passing 8 * MaxScannedLists returns no boxes.
            while (!PastBox(hi)) { lo = hi + 1; if (hi > 8 * MaxScannedLists) return boxes; hi *= 2; }
            // Bisects lo..hi down to the lowest list whose body paragraph reaches from, which is
            // the first such list only where body paragraphs rise with list number.
            while (lo < hi) { int mid = lo + (hi - lo) / 2; if (PastBox(mid)) hi = mid; else lo = mid + 1; }
            int run = 0, from2 = lo;
            // Walks forward from that list and stops after ListGap consecutive lists without a
            // body paragraph, after MaxScannedLists lists, or at the first body paragraph beyond
            // to.
            for (int list = from2, scanned = 0; run < ListGap && scanned < MaxScannedLists; list++, scanned++)
            {
                var bodies = BodyOf(list);
                if (bodies is not int b) { run++; continue; }
                run = 0;
                if (b > to) break;
                if (b < from) continue;
                // A list whose body paragraph falls in range but that has no text box host is
                // skipped.
                var spot = TextBoxHost(h, list);
                if (spot is null) continue;
                string text = "";
                // A read that fails with one of these errors keeps the box with empty text rather
                // than dropping it.
                try { text = OneLine(Cp949Fix(OriginalFormComRunner.ReadTextAt(h, list))); }
                catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or COMException) { }
                boxes.Add(new HostedTextBox(spot.Value.Item3, list, text, spot.Value.Item1, spot.Value.Item2));
            }
            return boxes;
            bool PastBox(int list) => BodyOf(list) is int b && b >= from;
            int? BodyOf(int list)
            {
                if (!cache.TryGetValue(list, out var body)) cache[list] = body = BodyParagraphOf(h, list);
                return body;
            }
        }
        /// <summary>The digest of the block's serialised form, or "empty" for an empty block.</summary>
        internal static string BlockFingerprint(object hwp, int list, int first, int last) =>
            BlockXmlAndFingerprint(hwp, list, first, last).fp;
        /// <summary>The block's serialised form and its digest, from one read.</summary>
        internal static (string xml, string fp) BlockXmlAndFingerprint(object hwp, int list, int first, int last)
        {
            string xml = ReadBlockXml(hwp, list, first, last, out bool empty);
            // An empty block gets a fixed fingerprint without hashing, so it compares equal across
            // reads.
            if (empty) return ("", "empty");
            if (xml is null) throw new UndoRefusedException("not_found",
                $"문단 {list}:{first}~{last}을(를) 읽지 못했습니다.");
            return (xml, FingerprintOf(xml));
        }
        /// <summary>A short digest of the serialised body that ignores section and column definitions, instance ids,
        /// memo numbers, identity matrices and long encoded data.</summary>
        internal static string FingerprintOf(string xml)
        {
            int bodyAt = xml.IndexOf("<BODY", StringComparison.Ordinal);
            int bodyEnd = xml.LastIndexOf("</BODY>", StringComparison.Ordinal);
            // Keeps everything from "<BODY" up to, but not including, the last "</BODY>". If
            // either marker is missing, the whole text is hashed.
            if (bodyAt >= 0 && bodyEnd > bodyAt) xml = xml[bodyAt..bodyEnd];
            xml = System.Text.RegularExpressions.Regex.Replace(xml, @"<SECDEF\b.*?</SECDEF>|<COLDEF\b[^>]*/>", "",
                System.Text.RegularExpressions.RegexOptions.Singleline);
            xml = System.Text.RegularExpressions.Regex.Replace(xml, @"\sInstI[dD]=""\d+""", "");
            // Drops the third number of a memo command, so MEMO/1/2/37/ becomes MEMO/1/2//.
            xml = System.Text.RegularExpressions.Regex.Replace(xml, @"(Command=""MEMO/\d+/\d+/)\d+/", "$1/");
            xml = System.Text.RegularExpressions.Regex.Replace(xml, @"<(SCAMATRIX|ROTMATRIX) E1=""1\.000000"" E2=""0\.000000"" E3=""0\.000000"" E4=""0\.000000"" E5=""1\.000000"" E6=""0\.000000""/>", "");
            // Removes any run of 200 or more letters, digits, '+', '/', '=' or line breaks, which
            // covers long encoded data.
            xml = System.Text.RegularExpressions.Regex.Replace(
                xml, @"[A-Za-z0-9+/=\r\n]{200,}", "");
            xml = xml.Replace("\r", "");
            // Hashes the UTF-8 bytes with SHA-256 and keeps the first 20 uppercase hex digits,
            // which is 80 bits.
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(xml))).AsSpan(0, 20).ToString();
        }

        /// <summary>Checks that the block still has the fingerprint the remembered edit left (anchors move when
        /// preceding paragraphs are split or merged) and returns the serialised paragraphs.</summary>
        private static string Guard(object hwp, int list, int first, int last, string expected)
        {
            (string xml, string fp) now;
            // An ArgumentException from the read is taken to mean no paragraph exists at that
            // number any more.
            try { now = BlockXmlAndFingerprint(hwp, list, first, last); }
            catch (ArgumentException) { throw new UndoRefusedException("not_found",
                $"문단 {list}:{first}이(가) 없습니다(문단이 지워졌거나 앞에 문단이 생겨 번호가 바뀜)."); }
            if (now.fp != expected)
                throw new UndoRefusedException("changed_since",
                    $"문단 {list}:{first}{(last > first ? $"~{last}" : "")}이(가) 그 편집 뒤에 다시 바뀌었습니다(또는 앞에 문단이 생겨 번호가 밀림). "
                    + "덮어쓰지 않으려고 되돌리지 않았습니다.");
            return now.xml;
        }

        /// <summary>
        /// Reads the same digest that Guard compares against expected, with the caret restored
        /// afterwards.
        /// </summary>
        public string Fingerprint(HwpDocumentInfo doc, int list, int first, int last) =>
            OnDocumentKeepingCaret(doc, h => BlockFingerprint(h, list, first, last));
        /// <summary>Runs the work with the caret back where it was before, since <c>SetPos</c> and
        /// <c>SelectText</c> move that.</summary>
        private T OnDocumentKeepingCaret<T>(HwpDocumentInfo doc, Func<object, T> read)
        {
            // Fails with InvalidOperationException when no open document matches the key.
            var hwp = FindHwpForDocument(doc.Key) ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
            return OnActiveDocument(hwp, doc.DocumentId, () =>
            {
                object h = hwp.hwp.hwp;
                ((dynamic)h).GetPos(out int list0, out int para0, out int pos0);
                // The finally restores the saved caret even when read throws.
                try { return read(h); }
                finally { LeaveCaret(h, null, (list0, para0, pos0)); }
            });
        }
        /// <summary>The nth picture anchored in the paragraph.</summary>
        private static object NthPicture(object hwp, int list, int para, int nth)
        {
            // nth counts from zero among pictures only, in the order ControlsAnchoredAt returns
            // the controls.
            var pics = ControlsAnchoredAt(hwp, list, para).Where(IsPicture).ToList();
            if (nth < 0 || nth >= pics.Count)
                throw new UndoRefusedException("not_found", $"문단 {list}:{para}에 {nth}번째 그림이 없습니다.");
            return pics[nth];
        }

        /// <summary>These two run only while the block still has the fingerprint the edit left, and return the
        /// block's new fingerprint.</summary>
        public string UndoPictureSize(HwpDocumentInfo doc, int list, int para, int nth, double widthMm, double heightMm, string expected) =>
            TraceCom($"UndoPictureSize(doc={doc.DocumentId}, {list}:{para})", () => OnDocumentKeepingCaret(doc, h =>
            {
                // Nothing is resized unless the paragraph still matches expected, and the returned
                // fingerprint reflects the new size.
                Guard(h, list, para, para, expected);
                SetPictureSize(NthPicture(h, list, para, nth), widthMm, heightMm);
                return BlockFingerprint(h, list, para, para);
            }));
        public string UndoCharShape(HwpDocumentInfo doc, int list, int first, int last, int from, int to, CharShapeRequest previous, string expected) =>
            TraceCom($"UndoCharShape(doc={doc.DocumentId}, {list}:{first}-{last})", () => OnDocumentKeepingCaret(doc, h =>
            {
                dynamic d = h;
                Guard(h, list, first, last, expected);
                d.SetPos(list, first, from);
                // A collapsed range inside one paragraph selects nothing, so the shape applies at
                // the caret set just above.
                if (first != last || from != to)
                    if (!(bool)d.SelectText(first, from, last, to))
                        throw new UndoRefusedException("not_found", $"문단 {list}:{first}~{last}을(를) 고르지 못했습니다.");
                // Cancel runs even when applying fails or throws, so the selection never outlives
                // the undo.
                try { if (!previous.ApplyToSelection(h)) throw new InvalidOperationException("한글이 글자 모양을 되돌리지 않았습니다."); }
                finally { d.HAction.Run("Cancel"); }
                return BlockFingerprint(h, list, first, last);
            }));
    }
}
