/*
 * Turns the outline analysis into a reviewable plan and into requests for suggestions. Plan first
 * merges level style records over the analysed level styles. It then checks for marker collisions
 * and gets marker rewrites from MarkerPlan. Last, it builds one row per heading, rule-leveled or
 * marked paragraph, listing the reasons it differs from its level. PlanId and RequestKey hash
 * their inputs into short ids, so equal inputs give equal ids. SuggestionRequests packs the
 * context of each doubtful heading into JSON, and Canon orders its keys before hashing.
 */
namespace ValsaNix.Services.Outline;

using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

public static class OutlinePlanner
{
	// 分析结果不变式。
	public static OutlinePlan Plan(List<OutlineFeature> blocks, Dictionary<string, OutlinePlace> places,
		OutlineResult result, IReadOnlyList<OutlineOverride> overrides,
		IReadOnlyList<OutlineLevelStyleRecord>? levelStyles = null)
	{
		// ToDictionary throws on duplicate block ids, and the later byId lookups throw for any
		// decision id that has no block.
		var byId = blocks.ToDictionary(b => b.Id);
		var planOf = result.Levels.ToDictionary(l => l.Level);
		var levels = result.Levels.Select(l =>
		{
			// A null levelStyles counts as empty, and when several records share a level the last
			// one wins.
			var s = (levelStyles ?? []).LastOrDefault(x => x.Level == l.Level);  // Overrides 语义：后者优先
			// Each field falls back on its own, so a record that only sets SizePt 14 keeps the
			// level's StyleName, Bold and Face.
			var style = s == null ? l.Style
				: new OutlineLevelStyle(s.StyleName ?? l.Style.StyleName, s.SizePt ?? l.Style.SizePt, s.Bold ?? l.Style.Bold)
				{ Face = s.Face ?? l.Style.Face };
			// A record that sets only MarkerKind leaves Source as "mode" while MarkerKindSource
			// below becomes "user".
			var user = s != null && (s.StyleName ?? s.Face ?? (object?)s.SizePt ?? s.Bold) != null;
			// “用户定过”不只看 StyleRecord——markerKind 自己是一条独立生效的
			// OutlineLevelStyleRecord，也是用户定的（见 OL071）。
			return new OutlinePlanLevel(l.Level,
				s?.MarkerKind ?? l.MarkerKind,
				l.Numbering, l.Count, style, l.Style, user ? "user" : "mode")
			{
				MarkerKindMode = l.MarkerKindMode,
				MarkerKindSource = s?.MarkerKind != null ? "user" : l.MarkerKindSource
			};
		}).ToDictionary(l => l.Level);
		// Notices gather, in order, marker collisions, MarkerPlan overflows, and numbering gaps or
		// restarts per paragraph.
		var notices = new List<string>();

		// OL070：用户指定的相对标记与其他手动编号层级同类时提示冲突。
		foreach (var l in levels.Values.Where(l => l.MarkerKindSource == "user" && l.MarkerKind is { } kind && !OutlineJudge.IsAbsolute(kind)))
			if (levels.Values.Any(o => o.Level != l.Level && o.MarkerKind == l.MarkerKind && o.Numbering == "manual"))
				notices.Add($"lv{l.Level} {l.MarkerKind} marker-collision");

		// This has to run after levels is built, because it reads the merged MarkerKind and
		// Numbering and appends to notices.
		var markerPlan = MarkerPlan(result, levels, notices);
		var rows = new List<OutlinePlanRow>();
		var reviews = new List<string>();
		foreach (var d in result.Paragraphs)
		{
			result.RuleLevels.TryGetValue(d.Id, out var ruleLevel);
			if (!d.IsHeading && ruleLevel == null && d.Marker == null) continue;
			var b = byId[d.Id];
			var target = new OutlineLevelStyle(b.StyleName, b.SizePt, b.Bold) { Face = b.Face };
			// Only headings whose level exists in the plan get a planLevel; for all others current
			// stays null and no style reasons apply.
			var planLevel = d.IsHeading && d.Level is { } cl && levels.TryGetValue(cl, out var lv) ? lv : null;
			var current = planLevel?.Style;
			var flags = d.Flags;
			// For user-sourced levels the style-mismatch flag is recomputed: any existing copies
			// are removed and one is re-added only when the shapes differ; a level with a null
			// Face matches any face.
			if (planLevel is not null && planLevel.Source == "user")
			{
				// 用 User 样式识别出的标题：引擎原生 Heading 样式/大纲级别不是该 User 的，
				// 只要当前形状不是这份 User 样式就真实需要渲染/修正（不伪称单出处修复）
				var diff = current is not null
					&& current.StyleName == target.StyleName && current.SizePt == target.SizePt
					&& current.Bold == target.Bold && (current.Face is null || current.Face == target.Face);
				flags = [.. d.Flags.Where(x => x != "style-mismatch"), .. diff ? Array.Empty<string>() : ["style-mismatch"]];
			}
			// Auto levels turn non-OUTLINE blocks "toAuto", and any other level numbering turns
			// OUTLINE blocks "toManual". Every remaining case, including non-headings, is "keep".
			var numbering = d.IsHeading && d.Level is { } nl && planOf.TryGetValue(nl, out var o)
				? (o.Numbering == "auto"
					? (b.HeadType == "OUTLINE" ? "keep" : "toAuto")
					: (b.HeadType == "OUTLINE" ? "toManual" : "keep"))
				: "keep";
			var reasons = new List<string>();
			if (d.IsHeading)
			{
				// A null ruleLevel also counts as a level difference for a heading.
				if (d.Level != ruleLevel) reasons.Add("level");
				if (current is not null)
				{
					if (current.StyleName != target.StyleName) reasons.Add("style");
					if (current.SizePt != target.SizePt) reasons.Add("size");
					if (current.Bold != target.Bold) reasons.Add("bold");
					if (current.Face is not null && current.Face != target.Face) reasons.Add("face");
				}
				if (b.LeadingSpaces > 0) reasons.Add("leadingSpaces");
				if (numbering != "keep") reasons.Add("numbering");
				// Overflow changes have a null To, so they add no "marker" reason.
				if (markerPlan.TryGetValue(d.Id, out var markerChange) && markerChange.To is not null) reasons.Add("marker");
			}
			else if (ruleLevel != null)
				reasons.Add("notHeading");
			// Review reads the original d.Flags, not the recomputed flags, and skips headings
			// decided by OL060 or OL061.
			var review = d.IsHeading && d.Rule is not ("OL060" or "OL061") &&
				(d.Confidence < 0.7
					|| d.Flags.Any(f => f is "numbering-gap" or "numbering-restart" or "orphan-level" or "level-collision"));
			if (review) reviews.Add(d.Id);
			// Gap and restart flags become notices even for paragraphs that are not headings.
			foreach (var f in d.Flags.Where(x => x is "numbering-gap" or "numbering-restart"))
				notices.Add($"{d.Id} {d.Marker?.Text.Trim()} {f}");
			// places must hold every emitted id; the marker change is copied with this row's
			// review value.
			rows.Add(new OutlinePlanRow(d.Id, places[d.Id].Paragraph, d.Marker?.Text.Trim(), b.Text.Trim(),
				d.Rule, d.Confidence, flags, ruleLevel, d.IsHeading ? d.Level : null,
				target, b.LeadingSpaces, current, numbering, reasons, review)
			{ Marker = markerPlan.TryGetValue(d.Id, out var change) ? change with { Review = review } : null });
		}
		return new OutlinePlan(PlanId(blocks, overrides, levelStyles), result.RulesVersion,
			levels.Values.OrderBy(l => l.Level).ToList(), rows, reviews, notices, result.UnresolvedOverrides, result.Warnings);
	}

	/// <summary>
	/// Groups headings into siblings keyed by (nearest earlier heading of a smaller level, level).
	/// For levels 1,2,2,1,2, the first two level-2 headings share the first level-1 parent and the
	/// last one falls under the second. Headings with no shallower predecessor share a null parent.
	/// </summary>
	static Dictionary<string, OutlineMarkerChange> MarkerPlan(OutlineResult result, Dictionary<int, OutlinePlanLevel> levels, List<string> notices)
	{
		var changes = new Dictionary<string, OutlineMarkerChange>();
		var all = result.Paragraphs.Where(d => d.IsHeading && d.Level != null).ToList();
		var groups = new Dictionary<(string?, int), List<OutlineDecision>>();
		// Keeps first-seen group order, so changes and notices follow document order.
		var order = new List<(string?, int)>();
		for (var i = 0; i < all.Count; i++)
		{
			var level = all[i].Level!.Value;
			var parent = all.Take(i).LastOrDefault(h => h.Level < level)?.Id;
			var key = (parent, level);
			if (!groups.TryGetValue(key, out var group))
			{
				groups[key] = group = [];
				order.Add(key);
			}
			group.Add(all[i]);
		}
		foreach (var key in order)
		{
			// Only manual levels whose kind is relative are rewritten.
			if (!levels.TryGetValue(key.Item2, out var p) || p.Numbering != "manual") continue;
			var kind = p.MarkerKind;
			if (kind == null || OutlineJudge.IsAbsolute(kind)) continue;
			// Markerless headings and absolute markers are left out, so positions count only
			// relative-marked siblings.
			var siblings = groups[key].Where(d => d.Marker is { } m && !OutlineJudge.IsAbsolute(m.Kind)).ToList();
			// A group whose markers all have the level's kind is left alone, even if its values
			// skip.
			if (!siblings.Any(d => d.Marker!.Kind != kind)) continue;
			for (var i = 0; i < siblings.Count; i++)
			{
				var d = siblings[i];
				var from = d.Marker!.Text.Trim();
				// Position i+1 among the filtered siblings: the third such sibling asks for the
				// text of value 3. Null means the kind cannot express that value, which is
				// recorded as an overflow.
				var text = OutlineJudge.MarkerText(kind, i + 1);
				if (text == null)
				{
					changes[d.Id] = new OutlineMarkerChange(from, null, null, false, "marker-overflow");
					notices.Add($"{d.Id} {from} marker-overflow");
					continue;
				}
				// A sibling with the right kind and value gets no entry.
				if (d.Marker.Kind != kind)
					changes[d.Id] = new OutlineMarkerChange(from, text, "kind", false);
				else if (d.Marker.Value != i + 1)
					changes[d.Id] = new OutlineMarkerChange(from, text, "renumber", false);
			}
		}
		return changes;
	}

	public static string PlanId(List<OutlineFeature> blocks, IReadOnlyList<OutlineOverride> overrides,
		IReadOnlyList<OutlineLevelStyleRecord>? levelStyles = null)
	{
		var sb = new StringBuilder();
		// Fields are split by U+001F and records by U+001E. SizePt, Bold and HeadType are appended
		// without separators between them.
		foreach (var b in blocks) sb.Append(b.Id).Append('\u001f').Append(b.Text).Append('\u001f').Append(b.StyleName)
			.Append('\u001f').Append(b.SizePt).Append(b.Bold).Append(b.HeadType).Append('\u001e');
		foreach (var o in overrides) sb.Append(OutlineRecords.Format(o)).Append('\u001e');
		foreach (var s in levelStyles ?? []) sb.Append(OutlineRecords.FormatLevelStyle(s)).Append('\u001e');
		// Keeps the first 16 hex digits, which is 64 bits of the digest.
		return "plan:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()))).ToLowerInvariant()[..16];
	}

	// 队列里的歧义项。
	public static List<JsonObject> SuggestionRequests(List<OutlineFeature> blocks, OutlineResult result)
	{
		var requests = new List<JsonObject>();
		var decisions = result.Paragraphs.ToList();
		var byId = blocks.ToDictionary(b => b.Id);
		var paragraphs = blocks.Where(b => b.Kind == "paragraph").ToList();
		for (var i = 0; i < decisions.Count; i++)
		{
			var d = decisions[i];
			// Same test as review in Plan, except that "level-collision" does not trigger a
			// request.
			if (!(d.IsHeading && d.Rule is not ("OL060" or "OL061")) ||
				(!(d.Confidence < 0.7) &&
					!d.Flags.Any(f => f is "numbering-gap" or "numbering-restart" or "orphan-level"))) continue;
			var ancestors = new JsonArray();
			// Walks back for the chain of ancestors. For a level-3 heading preceded by levels
			// 1,2,3,2, it takes the nearest 2 (need becomes 1), skips 3 and 2, then takes the 1. A
			// null level counts as 1 and yields no ancestors.
			var need = (d.Level ?? 1) - 1;
			var stack = new List<OutlineDecision>();
			for (var j = i - 1; j >= 0 && need > 0; j--)
			{
				if (decisions[j].IsHeading && decisions[j].Level is { } level && level <= need)
				{
					stack.Insert(0, decisions[j]);
					need = level - 1;
				}
			}
			foreach (var a in stack) ancestors.Add(new JsonObject { ["level"] = a.Level, ["text"] = byId[a.Id].Text.Trim() });
			// p indexes paragraph-kind blocks only. At p=5 "before" is paragraphs 3 and 4; at p=1
			// it is paragraph 0. If the block is not a paragraph, p is -1, "before" is empty and
			// "after" holds the first two paragraphs.
			var p = paragraphs.FindIndex(b => b.Id == d!.Id);
			var item = new JsonObject
			{
				["paragraph"] = new JsonObject { ["id"] = d!.Id, ["text"] = byId[d.Id].Text.Trim(), ["marker"] = d.Marker == null ? null : new JsonObject { ["kind"] = d.Marker.Kind, ["value"] = d.Marker.Value, ["text"] = d.Marker.Text } },
				["ancestors"] = ancestors,
				["neighbors"] = new JsonObject
				{
					["before"] = new JsonArray(paragraphs.Skip(Math.Max(0, p - 2)).Take(Math.Min(2, p)).Select(b => (JsonNode?)JsonValue.Create(b.Text.Trim())).ToArray()),
					["after"] = new JsonArray(paragraphs.Skip(p + 1).Take(2).Select(b => (JsonNode?)JsonValue.Create(b.Text.Trim())).ToArray())
				},
				["ruleResult"] = new JsonObject { ["level"] = d.Level, ["rule"] = d.Rule, ["confidence"] = d.Confidence, ["flags"] = new JsonArray(d.Flags.Select(f => (JsonNode?)JsonValue.Create(f)).ToArray()) }
			};
			// Canon drops requestKey, so hashing an item that already carries a key gives the same
			// value.
			item["requestKey"] = RequestKey(item);
			requests.Add(item);
		}
		return requests;
	}

	public static string RequestKey(JsonObject request)
	{
		// Relaxed escaping writes non-ASCII text literally, so the hashed bytes are the UTF-8 of
		// the text itself.
		var canonical = Canon(request)!.ToJsonString(new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
		return "sha256:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical))).ToLowerInvariant()[..16];
	}

	/// <summary>
	/// Drops requestKey at every depth, sorts object keys ordinally and keeps array order. Leaves
	/// are cloned because a JsonNode can only have one parent.
	/// </summary>
	internal static JsonNode? Canon(JsonNode? n) => n switch
	{
		JsonObject o => new JsonObject(o.Where(p => p.Key != "requestKey").OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => KeyValuePair.Create(p.Key, Canon(p.Value)))),
		JsonArray a => new JsonArray(a.Select(Canon).ToArray()),
		null => null,
		_ => n.DeepClone()
	};
}
