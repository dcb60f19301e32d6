using System.Text.Json.Nodes;


namespace ValsaNix.Services.Balance;

/// <summary>균형 판의 수단(빈 문단 덜어내기·짝 보호·그림 크기)을 실제 문서에 적용하고 되돌린다.
/// 문단을 바꾸는 수단은 적용 전에 그 문단 범위의 되돌림 확인값을 읽어 두고, 되돌린 뒤 같은지 확인한다.
/// 그림 크기는 바꾸기 전의 크기를 읽어 두었다가 그 값으로 다시 놓는다.</summary>
public static class BalanceApply
{
    /// <summary>문단 first~last의 되돌림 확인값(HWPML)을 읽는다. 읽지 못하면 적용하지 않는다.</summary>
    private static string Capture(HwpComService service,
        ValsaNix.Models.HwpDocumentInfo doc, int first, int last)
    {
        var capture = service.ReadUndoBlock(doc, 0, first, last);
        string? fingerprint = capture?.Fingerprint;
        if (fingerprint == null)
            throw new InvalidOperationException(
                $"문단 0:{first}~{last}의 되돌림 확인값을 읽지 못해 적용하지 않습니다.");
        return fingerprint;
    }
    /// <summary>판을 맨 나중 문단부터 적용하는 순서로 늘어놓는다(앞 것을 고치다가 뒤의 문단
    /// 번호를 밀어 엉뚱한 문단을 건드리지 않는다).</summary>
    public static List<JsonObject> BottomUp(IEnumerable<JsonObject> plans) =>
        plans.OrderByDescending(p => p["actions"]!.AsArray()
            .Select(a => Paragraphs(a!.AsObject()).DefaultIfEmpty(-1).Max())
            .DefaultIfEmpty(-1).Max()).ToList();
    /// <summary>plan.validate.json의 anchors에서 본문 문단 번호를 차례대로 뽑는다.</summary>
    public static IEnumerable<int> Paragraphs(JsonObject action)
    {
        if (action["value"]?["anchors"] is JsonArray anchors)
            foreach (var a in anchors)
                if (Lan((string?)a?["id"]) is { } p) yield return p;
        if (Lan((string?)action["anchor"]?["id"]) is { } single) yield return single;
    }
    /// <summary>판 여럿 가운데 이미 남긴 판과 문단이 겹치는 판을 빼고, 앞엣것부터 남겨
    /// 실제 적용할 것과 뺀 것을 나눈다.</summary>
    public static (List<JsonObject> Keep, List<JsonObject> Skip) WithoutConflicts(
        IEnumerable<JsonObject> plans)
    {
        var keep = new List<JsonObject>();
        var skip = new List<JsonObject>();
        var claimed = new HashSet<int>();
        foreach (var plan in plans)
        {
            var paras = plan["actions"]!.AsArray()
                .SelectMany(a => Paragraphs(a!.AsObject())).ToHashSet();
            // Plans earlier in the given order win; a later plan touching any already claimed
            // paragraph is dropped whole, not trimmed.
            if (paras.Overlaps(claimed)) { skip.Add(plan); continue; }
            claimed.UnionWith(paras);
            keep.Add(plan);
        }
        return (keep, skip);
    }
    /// <summary>판의 동작 하나를 실제로 적용한다. 되돌림 기록(필요한 되돌리기 횟수·감싼 문단
    /// 범위·적용 전 되돌림 확인값, 또는 바꾸기 전 그림 크기)을 돌려준다.</summary>
    public static List<Back> Apply(
        HwpComService service, ValsaNix.Models.HwpDocumentInfo doc, JsonObject action)
    {
        int Para()
        {
            // Only the single anchor is read here; value anchors are deliberately left out of this
            // lookup.
            var ps = Paragraphs(new JsonObject { ["anchor"] = action["anchor"]?.DeepClone() });
            int p = ps.FirstOrDefault(-1);
            if (p < 0) throw new ArgumentException($"본문 문단이 아닌 앵커: {action["anchor"]}");
            return p;
        }
        string lever = (string?)action["lever"] ?? "";
        var value = action["value"] as JsonObject ?? new JsonObject();
        var steps = new List<Back>();
        switch (lever)
        {
            case "blank.delete":
                var targets = Paragraphs(new JsonObject { ["value"] = value.DeepClone() })
                    .Distinct().OrderByDescending(p => p).ToList();
                if (targets.Count > 0)
                {
                    // 손댄 문단 범위의 확인값을 읽어 두고, 지운 횟수만큼 되돌리기로 되돌린다.
                    int first = Math.Max(0, targets.Min() - 1);
                    int last = targets.Max();
                    // The fingerprint is read before any deletion, so a read failure throws and
                    // leaves the document untouched; range starts one paragraph above the topmost
                    // target, clamped at 0.
                    string fingerprint = Capture(service, doc, first, last);
                    int deleted = 0;
                    try
                    {
                        // Targets run from the highest number down, so deleting one never shifts
                        // the numbers of those still to delete.
                        foreach (int p in targets)
                        {
                            service.DeleteParagraph(doc, 0, p, "", false, false);
                            deleted++;
                        }
                    }
                    finally
                    {
                        // Recorded in finally so a failure midway still leaves an undo count
                        // matching the deletions actually made; with no deletion nothing is
                        // recorded.
                        if (deleted > 0)
                            steps.Add(new Back(Undo: deleted, First: first, Last: last,
                                               Fingerprint: fingerprint));
                    }
                }
                break;
            case "keepWithNext":    // 짝 보호 — 되돌림: 되돌리기 1회
                int p0 = Para();
                string p0Fx = Capture(service, doc, p0, p0);
                var changes = service.SetParagraphShape(doc, new ParagraphShapeScope([], [(0, p0)]),
                    new ParagraphShapeRequest(KeepWithNext: (bool?)value["on"] ?? true));
                // Only an "applied" status produces a record, so an unchanged paragraph never
                // costs an undo step.
                if (changes.Any(c => c.Status == "applied"))
                    steps.Add(new Back(Undo: 1, First: p0, Last: p0, Fingerprint: p0Fx));
                break;
            case "picture.size": // 되돌림: 바꾸기 전의 크기를 다시 놓는다
                int pic = Para();
                var before = service.ResizePicture(doc, 0, pic, null,
                    widthMm: (double?)value["widthMm"] ?? 0,
                    heightMm: (double?)value["heightMm"] ?? 0, fit: null!);
                bool pictureDescription = false;
                string? pdHwpml = null;
                // The description entry is written only when both previous sizes are known; any
                // failure there except running out of memory is swallowed, so the resize still
                // counts and Recorded stays false.
                if (before.PreviousWidthMm is { } pw && before.PreviousHeightMm is { } ph)
                {
                    try
                    {
                        if (service.BalancePictureKey(doc, pic) is { } key)
                        {
                            pdHwpml = service.ChangeDocumentDescription(
                                doc, d => BalanceBase.AddTo(
                                    d, key, pw, ph, DateTime.Now));
                            pictureDescription = true;
                        }
                    }
                    catch (Exception payload) when (payload is not OutOfMemoryException) { }
                }
                // When a previous size is unknown, HeightMm becomes 0 and Undo skips this record,
                // leaving the new size in place.
                steps.Add(new Back(Paragraph: pic,
                                   WidthMm: before.PreviousWidthMm ?? 0,
                                   HeightMm: before.PreviousHeightMm ?? 0,
                                   Recorded: pictureDescription,
                                   DescriptionBefore: pdHwpml));
                break;
            default:
                throw new NotSupportedException("이 판이 적용하지 않는 수단: " + lever);
        }
        return steps;
    }
    /// <summary>Apply가 돌려주는 되돌림 기록 한 건.</summary>
    public sealed record Back(int Undo = 0, int First = 0, int Last = 0, string? Fingerprint = null,
                              int? Paragraph = null, double WidthMm = 0, double HeightMm = 0,
                              bool Recorded = false, string? DescriptionBefore = null);

    /// <summary>적용 기록을 주어진 순서대로 밟아 되돌린다. 문서가 그 사이 달라진 경우는
    /// 알림 줄을 돌려준다.</summary>
    public static List<string> Undo(HwpComService service,
        ValsaNix.Models.HwpDocumentInfo doc, IEnumerable<Back> steps)
    {
        var notices = new List<string>();
        foreach (var step in steps)
        {
            try
            {
                if (step.Undo > 0)
                {
                    int did = service.HancomUndo(doc, step.Undo);
                    string? after = service.ReadUndoBlock(doc, 0, step.First, step.Last)?.Fingerprint;
                    // Either fewer undos than asked or a differing range text means the document
                    // changed meanwhile; this only warns and never reapplies.
                    if (did != step.Undo || after != step.Fingerprint)
                        notices.Add($"문단 0:{step.First}~{step.Last}이(가) 적용 전과 다릅니다"
                            + $"(되돌리기 {did}/{step.Undo}) — 한글에서 확인하세요.");
                }
                else if (step.Paragraph is { } p && step.HeightMm > 0)
                {
                    service.ResizePicture(doc, 0, p, null, widthMm: step.WidthMm, heightMm: step.HeightMm, fit: null!);
                    if (step.Recorded)
                        service.ChangeDocumentDescription(doc, _ => step.DescriptionBefore ?? "");
                }
            }
            catch (Exception payload) when (payload is not OutOfMemoryException)
            {
                // One failing step adds a notice and the loop continues with the rest.
                notices.Add(step.Undo > 0
                    ? $"문단 0:{step.First}~ 되돌리지 못함: {payload.Message}"
                    : $"그림 0:{step.Paragraph} 되돌리지 못함: {payload.Message}");
            }
        }
        return notices;
    }

    /// <summary>
    /// Accepts ids like "p12" giving 12; anything without a leading 'p' or with a non-integer tail
    /// yields null and is ignored.
    /// </summary>
    internal static int? Lan(string? id) =>
        id is not null && id.StartsWith('p') && int.TryParse(id[1..], out var n) ? n : null;
}
