using System.IO;
using System.Runtime.InteropServices;
using ValsaNix.Models;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    private static List<StyleFix> AnswerStyle(object hwp, int list, List<StyledParagraph> before,
        StyledRun? answer, int first = 0, int? last = null)
    {
        var fixes = new List<StyleFix>();
        var now = first == 0 && last == null ? ReadCellStyles(hwp, list) : ReadBlockStyles(hwp, list, first, last);
        if (now == null)
        {
            // One "read" fix stands in for the whole block, so callers see that styling went
            // unchecked instead of an empty list.
            return [new StyleFix(first, 0, 0, "read", "", "") { Reason = "actual runs unavailable; automatic styling not verified" }];
        }

        var used = new HashSet<int>();
        var requested = new Dictionary<(int paragraph, int start, int end), (string color, bool italic, bool? bold, double sizePt)>();
        // 문단(블록 안 번호)의 글자 구간에 모양을 입히고 요청과 고친 것을 적는다(문단 번호는 목록 번호로).
        var scope = new StyleRunScope { now = now, requested = requested, first = first, h = hwp, list = list, fixes = fixes, hwp = hwp, used = used };
        void RequestColor(int paragraph, int start, int end, string color, bool italic, bool? bold, double sizePt, string action)
            => scope.Apply(paragraph, start, end, color, italic, bold, sizePt, action);
        foreach (var n in now)
        {
            var text = Flat(n);
            // the paragraph as it read before the fill: same index, or the
            // nearest unmatched one sharing most of its text (cell wrap can
            // add or merge paragraphs)
            var at = before.FindIndex(b => !used.Contains(b.Paragraph)
                                           && Signature(b) == Signature(n));
            // Falls back to the same paragraph index only when no unused paragraph with the same
            // signature exists and that index is still free, so one original never feeds two
            // current paragraphs.
            if (at < 0 && n.Paragraph < before.Count && !used.Contains(n.Paragraph))
            {
                at = n.Paragraph;
            }
            // the part left of it: answer text may follow the original text
            // (번호, 단위), or precede it (보기 64A)
            var head = 0;
            var tail = 0;
            if (at >= 0)
            {
                var original = before[at];
                used.Add(at);
                var originalText = Flat(original);
                while (head < text.Length && head < originalText.Length && text[head] == originalText[head])
                {
                    head++;
                }
                // The tail match stops at text.Length - head and originalText.Length - head so the
                // common prefix and suffix never overlap; for "12" filled to "12cm" head is 2 and
                // tail is 0.
                while (tail < text.Length - head && tail < originalText.Length - head
                    && text[^(1 + tail)] == originalText[^(1 + tail)])
                {
                    tail++;
                }
                var full = originalText != text;
                // a run the fill removed altogether writes nothing (blank
                // guides, cell-filling spaces) — neither kept nor an allowlist
                // miss. One the fill left intact was handled already (0026.3)
                foreach (var run in original.Runs.Where(r => !full || !FormTextStyle.IsGuide(r)))
                {
                    // Only the part of a run inside the unchanged prefix is kept; its end is
                    // clipped to head.
                    if (run.Start < head)
                    {
                        RequestColor(n.Paragraph, run.Start, Math.Min(run.End, head), run.Color,
                            run.Italic, run.Bold, run.SizePt, "kept");
                    }
                    var keepFrom = Math.Max(run.Start, originalText.Length - tail);
                    var keepUntil = run.End;
                    if (keepUntil > keepFrom)
                    {
                        // Kept tail runs are shifted by the length change: a run ending at the
                        // original end maps to text.Length, and one starting tail characters from
                        // the end maps to text.Length - tail.
                        RequestColor(n.Paragraph, text.Length - (originalText.Length - keepFrom),
                            text.Length - (originalText.Length - keepUntil), run.Color, run.Italic, run.Bold, run.SizePt, "kept");
                    }
                }
            }
            foreach (var range in FormTextStyle.AnswerRanges(at >= 0 ? before[at] : null, n, head, tail))
            {
                RequestColor(n.Paragraph, range.Start, range.End, "#000000", false, null,
                    answer?.SizePt ?? range.SizePt, "answer");
            }
        }
        // the fill replaces paragraphs: verify the requested formatting landed
        // on the typed text and the paragraph's other runs kept theirs
        var after = first == 0 && last == null ? ReadCellStyles(hwp, list) : ReadBlockStyles(hwp, list, first, last);
        for (var i = 0; i < fixes.Count; i++)
        {
            var fix = fixes[i];
            var paragraph = after?.FirstOrDefault(p => p.Paragraph == fix.Paragraph - first);
            var change = paragraph?.Runs.Where(r => r.End > fix.Start && r.Start < fix.End).ToList();
            // A fix counts as covered only when the read-back runs span it from its start to its
            // end; a gap at either edge leaves it unverified rather than mismatched.
            var covered = change is { Count: > 0 } && change[0].Start <= fix.Start && change[^1].End >= fix.End;
            // Every fix is expected to have an entry in requested under the same paragraph, start
            // and end; a missing key throws here.
            var target = requested[(fix.Paragraph, fix.Start, fix.End)];
            // Bold is compared only when the request set it, and size within 0.05 pt so rounding
            // in the read-back does not turn a match into a mismatch. Requested colours come from
            // read runs or "#000000", already in the read-back form.
            var matched = covered && change!.All(r => r.Color == target.color
                && r.Italic == target.italic && (target.bold is not { } bold || r.Bold == bold)
                && r.SizePt >= target.sizePt - 0.05 && r.SizePt <= target.sizePt + 0.05);
            fixes[i] = fix with
            {
                Verification = !covered ? "unverified" : matched ? "verified" : "mismatch",
                Reason = !covered ? "actual run coverage unavailable"
                    : matched ? null : "actual formatting differs from requested formatting",
                ActualRuns = change
            };
        }
        return fixes;
    }

    // Strike-out and super/subscript state of a cell list's whole text:
    // 1 set, 0 not set, -1 mixed or unknown; nulls when it can't be read.
    internal static (int? , int?) ListMarks(object hwp, int list)
    {
        dynamic h = hwp;
        try
        {
            h.SetPos(list, 0, 0);
            h.HAction.Run("MoveListBegin");
            h.HAction.Run("MoveSelListEnd");
            try
            {
                var shape = h.CharShape;
                int? Item(string key)
                {
                    try
                    {
                        // An unreadable property gives null for that key alone instead of failing
                        // the other marks.
                        var value = (object?)shape.Item(key);
                        return value is null ? null : Convert.ToInt32(value);
                    }
                    catch { return null; }
                }
                var strikeType = Item("StrikeOutType");
                var strikeShape = Item("StrikeOutShape");
                var superScript = Item("SuperScript");
                var subScript = Item("SubScript");
                // Strike-out type 1 counts as set only when the shape says it is shown; type 1
                // with no shape, or any other type, is reported as unknown.
                var struck = strikeType switch
                {
                    0 => 0,
                    1 when strikeShape is { } shown => CharShapeRequest.StrikeoutShown(1, shown) ? 1 : 0,
                    _ => -1
                };
                // Either script flag set wins; both must read 0 for "not set", and anything else
                // is -1.
                var form = superScript is 1 || subScript is 1 ? 1
                    : superScript is 0 && subScript is 0 ? 0 : -1;
                return (struck, form);
            }
            finally
            {
                // Cancel drops the whole-list selection even when reading the shape throws, so
                // later actions do not act on a selection left over from here.
                h.HAction.Run("Cancel");
            }
        }
        catch (Exception ex) when (ex is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            return (null, null);
        }
    }

    /// <summary>
    /// Reads the styled paragraphs of a paragraph range in a list: a single
    /// "empty" paragraph when the block holds no text, null when it can't be read.
    /// </summary>
    internal static List<StyledParagraph>? ReadBlockStyles(object hwp, int list, int first, int? last)
    {
        try
        {
            var xml = ReadBlockXml(hwp, list, first, last, out var empty);
            if (empty)
            {
                // An empty block yields one placeholder paragraph, not an empty list, so callers
                // can tell "no text" from "unreadable" (null).
                return [new StyledParagraph(0, "empty", [], [])];
            }
            return xml == null ? null : FormTextStyle.Parse(xml);
        }
        catch (System.Xml.XmlException)
        {
            return null;
        }
    }

    /// <summary>
    /// The answer look of the paragraphs around the block, or else of the
    /// neighbouring cells of the same table.
    /// </summary>
    private StyledRun? AnswerLookNear(object hwp, HwpDocumentInfo doc, int list, int first, int last)
    {
        // Widens the block by up to three paragraphs each way, clamped to 0 and the list's last
        // paragraph.
        var through = Math.Min(LastParagraph(hwp, list), last + 3);
        if (FormTextStyle.AnswerLook(ReadBlockStyles(hwp, list, Math.Max(0, first - 3), through) ?? []) is { } near)
        {
            return near;
        }
        // Without a known table cell for the list there are no neighbours to ask.
        if (CellOfList(doc, list) is not (var tableIndex, var cellIndex))
        {
            return null;
        }
        return NeighbourAnswerLook(hwp, doc, tableIndex, cellIndex);
    }

    /// <summary>
    /// Searches first the cells in the same column as the failed cell, then the
    /// other cells in the same table. Only the bounded nearby cells obtained through preliminary read-back are handed back for sharing characteristics.
    /// </summary>
    private StyledRun? NeighbourAnswerLook(object hwp, HwpDocumentInfo doc, int tableIndex, int cellIndex)
    {
        if (!_cellBindings.TryGetValue(doc.Key, out var binding))
        {
            return null;
        }
        var same = binding.Snapshot.Targets.Where(t => t.TableIndex == tableIndex && t.CellIndex != cellIndex && t.Kind != "container").ToList();
        var selfTarget = binding.Snapshot.Targets.FirstOrDefault(t => t.TableIndex == tableIndex && t.CellIndex == cellIndex);
        // The same-column cells are tried first; the whole table is the fallback only when they
        // yield no answer look.
        foreach (var candidates in new List<OriginalFormTarget>[]
                 {
                     [.. same.Where(c => selfTarget != null && c.Col == selfTarget.Col)],
                     same
                 })
        {
            var paragraphs = new List<StyledParagraph>();
            // At most six cells are read per pass, to bound the automation calls.
            foreach (var t in candidates.Take(6))
            {
                if (binding.Positions.TryGetValue((tableIndex, t.CellIndex), out var pos) && ReadCellStyles(hwp, pos.List) is { } more)
                {
                    paragraphs.AddRange(more);
                }
            }
            if (FormTextStyle.AnswerLook(paragraphs) is { } neighbour)
            {
                return neighbour;
            }
        }
        return null;
    }

    public IReadOnlyList<HangingIndentResult> ApplyHangingIndentInCell(HwpDocumentInfo doc, int tableIndex, int cellIndex, string? headSpace = null)
    {
        var results = new List<HangingIndentResult>();
        TraceCom($"ApplyHangingIndentInCell(doc={doc.DocumentId}, t{tableIndex}:c{cellIndex})",
            () => InCell(doc, tableIndex, cellIndex,
                (hwp, list, target) =>
                {
                    // Container cells hold a table or picture, so indenting is refused with a
                    // message asking for an inner cell.
                    if (target.Kind == "container")
                    {
                        throw new InvalidDataException(
                            $"t{tableIndex}:c{cellIndex}에는 표나 그림이 있습니다. 안쪽 칸을 고르세요.");
                    }
                    results = HangingIndentList(hwp, list, headSpace);
                    return "";
                }, writable: true));
        return results;
    }

    private static int CellLineCount(object hwp, int list)
    {
        dynamic h = hwp;
        var lines = 0;
        // The 500 paragraph cap stops the walk if positioning never fails or leaves the list.
        for (var paragraph = 0; paragraph < 500; paragraph++)
        {
            if (!(bool)h.SetPos(list, paragraph, 0))
            {
                break;
            }
            h.GetPos(out int current, out int currentParagraph, out int position);
            // SetPos can succeed while placing the caret elsewhere, so the position is read back
            // before its lines are counted.
            if (current != list || currentParagraph != paragraph)
            {
                break; // landed elsewhere: past the cell's last paragraph
            }
            lines += ParagraphFitReader.ReadLines(hwp, list, paragraph).Count;
        }
        return lines;
    }
}
