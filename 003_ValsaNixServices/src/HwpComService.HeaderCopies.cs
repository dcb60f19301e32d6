/*
 * Copies the header or footer in effect at a chosen body paragraph, applies text substitutions to
 * the copies, and inserts them as new controls anchored at that paragraph. Body anchors are paired
 * by index with header or footer elements from the HWPML2X export. The latest copies of each page
 * type before the target decide which copies apply. All checks and substitutions run before the
 * document changes; the HeaderFooter actions come after. The result is then reread and compared,
 * and any difference is undone and reported with an exception.
 */
using System.Xml;
using System.Xml.Linq;
using Melnotor.Automation.JalveRa;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    /// <summary>
    /// paragraph is a body paragraph index in list 0, and kind appears only in messages. pageType,
    /// when given, keeps only copies of that page type, and the replace pairs are applied in order
    /// to each copy.
    /// </summary>
    private static SetHeaderResult InsertHeaderCopies(object hwp, int paragraph, bool footer, string kind,
        string? pageType, IReadOnlyList<(string From, string To)> replace)
    {
        dynamic h = hwp;
        int x, y, z;
        // The caret's starting position, handed to LeaveCaret at the end.
        h.GetPos(out x, out y, out z);
        (int, int, int)? leaveAt = null;
        try
        {
            h.HAction.Run("Cancel");
            h.HAction.Run("Cancel");
            var count = BodyParagraphCount(hwp);
            if (paragraph < 0 || paragraph >= count)
            {
                throw new ArgumentException(
                    $"본문 문단 {paragraph}이(가) 없습니다. 본문은 0~{count - 1}입니다.");
            }

            var id = footer ? "foot" : "head";
            var tag = footer ? "FOOTER" : "HEADER";

            var anchors = BodyHeaderAnchors(hwp, id);
            string xml = (string)h.GetTextFile("HWPML2X", "") ?? "";
            var elements = HeaderElements(xml, tag);
            // Anchors and XML elements are matched by position, so their counts must be equal; the
            // message suggests one inside a table cell as a cause.
            if (elements.Count != anchors.Count)
            {
                throw new InvalidOperationException(
                    $"문서 XML의 {kind} {elements.Count}개와 본문 {kind} 컨트롤 {anchors.Count}개가 맞지 않습니다(표 칸 안 {kind}?).");
            }

            var copies = anchors
                .Select((a, n) => (Para: a.Item1, Pos: a.Item2, Type: PageTypeOf(elements[n]), Xml: elements[n]))
                .ToList();
            // The target must not already carry a header or footer of this kind; its text is to be
            // changed with find_replace instead.
            if (copies.Any(c => c.Para == paragraph))
            {
                throw new InvalidOperationException(
                    $"문단 0:{paragraph}에 이미 {kind}가 있습니다. 그 글은 find_replace로 바꾸세요.");
            }

            var before = copies.Where(c => c.Para < paragraph).ToList();

            // Gives the index in before of the last copy of a type, or -1 if there is none.
            int LastOfType(string type) => before.FindLastIndex(c => c.Type == type);

            var both = LastOfType("both");
            var odd = LastOfType("odd");
            var even = LastOfType("even");
            var inEffect = new List<int>();
            // A "both" copy still applies while odd or even pages have no later copy of their own,
            // and -1 for a missing type counts as not later. Example: before types [odd, both,
            // even] give odd 0, both 1 and even 2, so both and even are in effect and the older
            // odd is not.
            if (both >= 0 && (odd <= both || even <= both))
            {
                inEffect.Add(both);
            }

            // An odd or even copy after the last "both" overrides it for those pages, and it is
            // kept when there is no "both" (both is -1).
            if (odd > both)
            {
                inEffect.Add(odd);
            }

            if (even > both)
            {
                inEffect.Add(even);
            }

            var effective = inEffect
                .Select(n => before[n])
                .Where(c => pageType == null || c.Type == pageType)
                .ToList();
            // The message tells apart the case with nothing before the paragraph and the case
            // where none of the in-effect copies has the requested page type.
            if (effective.Count == 0)
            {
                throw new InvalidOperationException(before.Count == 0
                    ? $"문단 0:{paragraph} 앞에 복제할 {kind}가 없습니다(본문의 {kind} {copies.Count}개)."
                    : $"문단 0:{paragraph}에서 효력 있는 {kind}의 쪽 종류는 {string.Join("·", inEffect.Select(n => before[n].Type))}입니다(kind {pageType} 없음).");
            }

            var planned = new List<(string Type, string Block, string Text, HeaderCopy Applied)>();
            // Each From that changes at least one effective copy is removed from this set, so
            // whatever remains never matched.
            var missing = replace.Select(r => r.From).ToHashSet();
            foreach (var copy in effective)
            {
                var before0 = XmlText(copy.Xml);
                var text = copy.Xml;
                foreach (var (from, to) in replace)
                {
                    // The pairs chain, so each replacement works on the output of the one before
                    // it.
                    var next = ReplaceInChars(text, from, to);
                    if (next != text)
                    {
                        missing.Remove(from);
                    }

                    text = next;
                }

                // A copy that no pair changed is left out, so only headers whose text actually
                // differs are duplicated.
                if (text == copy.Xml)
                {
                    continue;
                }

                // The insertable block is taken from the full document XML together with the
                // edited element. A null result aborts the call while the document is still
                // unchanged.
                var block = ParagraphsBlock(xml, text) ?? throw new InvalidOperationException(
                    $"{kind}({copy.Type}, 문단 0:{copy.Para})의 문단을 XML에서 꺼내지 못했습니다.");
                planned.Add((copy.Type, block, XmlText(text),
                    new HeaderCopy(copy.Type, 0, copy.Para, Clip(before0), Clip(XmlText(text)))));
            }

            // Throwing here still leaves the document unchanged, because nothing has been inserted
            // yet.
            if (missing.Count > 0)
            {
                throw new ArgumentException(
                    $"{string.Join(", ", missing.Select(f => "「" + Clip(f) + "」"))}이(가) 효력 있는 {kind}에 없습니다(한 글자 덩어리 안에 있어야 합니다). {kind} 글: {
                        string.Join(" / ", effective.Select(c => c.Type + " 「" + Clip(XmlText(c.Xml)) + "」"))}.");
            }

            // Kept so the check afterwards can confirm that the insertion did not alter the
            // paragraph's own text.
            var paragraphBefore = ParagraphText(hwp, 0, paragraph, out _, out _);

            var insertedItems = new List<string>();
            foreach (var (type, block, _, _) in planned)
            {
                // Each control is created at the start of the target paragraph, so its anchor
                // lands there.
                h.SetPos(0, paragraph, 0);
                dynamic ctrl = h.CreateAction("HeaderFooter");
                dynamic set = ctrl.CreateSet();
                ctrl.GetDefault(set);
                // The page type maps to the Type item: even is 1, odd is 2, and both or anything
                // else is 0.
                var typeCode = type switch
                {
                    "even" => 1,
                    "odd" => 2,
                    _ => 0,
                };
                foreach (var (name, value) in new[]
                         {
                             ("HeaderFooterCtrlType", footer ? 1 : 0),
                             ("HeaderFooterStyle", 0),
                             ("Type", typeCode),
                         })
                {
                    // Items rejected through COM or dynamic binding errors are skipped so the
                    // remaining items are still set.
                    try { set.SetItem(name, value); }
                    catch (Exception e) when (e is System.Runtime.InteropServices.COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { }
                }
                // Records which candidate item names exist on the set; the list is shown in the
                // mismatch message later.
                HeaderSetItems = string.Join(",", HeaderItemCandidates.Where(n => { try { return (bool)set.ItemExist(n); } catch { return false; } }));
                bool opened = (bool)ctrl.Execute(set);
                int list;
                int listPara;
                int listPos;
                // A list other than 0 after Execute means the caret is inside the new control's
                // text; 0 means it is still in the body.
                h.GetPos(out list, out listPara, out listPos);
                try
                {
                    if (!opened || list == 0)
                    {
                        throw new InvalidOperationException($"{kind} 만들기(HeaderFooter)가 열리지 않았습니다(Execute {opened}, list {list}).");
                    }

                    // Each insertfile result is kept only for the diagnostic message.
                    insertedItems.Add($"list {list}: {Convert.ToString((object)h.SetTextFile(block, "HWPML2X", "insertfile")) ?? "null"}");
                }
                finally
                {
                    // CloseEx runs even when opening failed, so header editing is left before the
                    // next copy or the checks.
                    h.HAction.Run("CloseEx");
                }
            }

            // Reread after insertion, pairing anchors and elements by index as before and keeping
            // only those at the target paragraph.
            var anchorsAfter = BodyHeaderAnchors(hwp, id);
            var elementsAfter = HeaderElements(
                (string)h.GetTextFile("HWPML2X", "") ?? "", tag);
            var atParagraph = anchorsAfter
                .Select((a, n) => (Para: a.Item1, Xml: elementsAfter[n]))
                .Where(a => a.Para == paragraph)
                .ToList();
            // Both sides are reduced to sorted "type 「text」" strings, so the order of the controls
            // does not matter.
            var wanted = planned.Select(c => c.Type + " 「" + Clip(CompactText(c.Text)) + "」").OrderBy(s => s).ToList();
            var made = atParagraph.Select(m => PageTypeOf(m.Xml) + " 「" + Clip(CompactText(XmlText(m.Xml))) + "」").OrderBy(s => s).ToList();
            var countAfter = BodyParagraphCount(hwp);
            // The first failing check wins: paragraph count, then paragraph text, then the number
            // of controls at the paragraph, then their types and texts.
            var failure = countAfter != count
                ? $"문단 수가 {count} → {countAfter}로 바뀌었습니다"
                : CompactText(ParagraphText(hwp, 0, paragraph, out _, out _)) != CompactText(paragraphBefore)
                    ? $"문단 0:{paragraph}의 글이 바뀌었습니다"
                    : atParagraph.Count != planned.Count
                        ? $"문단 0:{paragraph}에 {kind} {atParagraph.Count}개가 생겼습니다({planned.Count}개 넣음, {string.Join(" · ", insertedItems)}, 전 {anchors.Count}개 → 후 {anchorsAfter.Count}개)"
                        : !wanted.SequenceEqual(made)
                            ? $"새 {kind}가 바라던 것과 다릅니다(바람 {string.Join(", ", wanted)} / 생김 {string.Join(", ", made)}; 동작 항목 {HeaderSetItems}; 컨트롤 항목 {CtrlItems(hwp, id)})"
                            : null;
            if (failure != null)
            {
                // Undo repeats until the paragraph and anchor counts are back to their originals,
                // for at most 4 steps per inserted copy plus 2; the message is used if they never
                // get there.
                UndoUntil(hwp, () => BodyParagraphCount(hwp) == count && BodyHeaderAnchors(hwp, id).Count == anchors.Count,
                    failure + ". 되돌리려 했지만 원래대로 돌아오지 않았습니다 — 한글에서 Ctrl+Z로 확인하세요.", 4 * planned.Count + 2);
                throw new InvalidOperationException(failure + ". " + kind + " 넣기를 되돌렸습니다.");
            }

            h.SetPos(0, paragraph, 0);
            int? pageNumber = HancomPage.Sheet(hwp);
            // Only on success is the caret to be left at the start of the target paragraph, where
            // pageNumber was also read.
            leaveAt = (0, paragraph, 0);
            return new SetHeaderResult(
                footer ? "footer" : "header",
                paragraph,
                pageNumber,
                planned.Select(c => c.Applied).ToList());
        }
        finally
        {
            LeaveCaret(hwp, leaveAt, (x, y, z));
        }
    }
}
