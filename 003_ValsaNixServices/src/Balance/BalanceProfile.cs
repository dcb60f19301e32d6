/*
 * Builds the settings that drive the layout-balance rule codes (BL002, BL003 and others) from a
 * JSON profile, optionally overlaid with a partial override object. Parse merges the overrides
 * into the parsed tree, serializes the result and reads each threshold with a default for anything
 * absent. The resulting immutable record answers three questions for callers: a rule's severity
 * (SeverityOf), the penalty for a severity (PenaltyOf), and whether a rule runs (On).
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ValsaNix.Services.Balance;

/// <summary>
/// The constructor defaults match the fallbacks in Parse, so a record built directly behaves like
/// one parsed from a profile that omits those keys.
/// </summary>
public sealed record BalanceProfile(
    string Id = "report-altatia",
    int Version = 1,
    double MinLastLineFill = 0.30,
    IReadOnlyDictionary<string, string>? Severity = null,
    IReadOnlySet<string>? Disabled = null,
    // 기본 OFF 규칙(BL018)을 프로파일에서 켤 때 쓴다. null = 끔.
    IReadOnlySet<string>? Enabled = null,
    int MaxTrailingLines = 3,
    double MaxPageRatio = 0.15,
    double MinPageUse = 0.25,
    double MinFigureHeightMm = 30.0,
    double MinPreviousPageGapMm = 20.0,
    // BL016 근접 기준. null = 설정 없음
    double? MaxBottomGapMm = null,
    double MinPictureScale = 0.70,
    IReadOnlyDictionary<string, double>? Penalty = null,
    int MaxBlankRun = 1,
    double MaxAvoidableGainRatio = 0.25,
    // 그림 크기 조정 시 비율 오차 (constraints.aspectTolerance)
    double AspectTolerance = 0.01)
{
    /// <summary>
    /// Rules listed here run only when the profile names them in Enabled. Disabled alone cannot
    /// switch them on.
    /// </summary>
    public static readonly string[] OffByDefault = ["BL018"];

    // 빈 줄 권장 개수 (preferences)
    public int BlankBeforeFigure { get; init; } = 1;     // 그림 앞
    public int BlankAfterCaption { get; init; } = 1;     // 캡션 뒤
    public int BlankBeforeHeading { get; init; } = 1;    // 제목 앞
    // BL019 비움칸 관행 기준 비율 (기본 0.8)
    public double ConventionRatio { get; init; } = 0.8;

    // BL020: 표 셀 안의 번호 붙은 빈 문단을 허용할지. 기본 false = 항상 경고.
    public bool AllowEmptyNumberedInCell { get; init; }

    /// <summary>
    /// Reads the whole file as text and hands it to Parse. File errors and JSON errors propagate to
    /// the caller.
    /// </summary>
    public static BalanceProfile Read(string path, JsonObject? overrides = null)
        => Parse(File.ReadAllText(path), overrides);

    // overrides = balance 섹션 — 최상위 키(rules/constraints/preferences)
    // 단위로 프로파일에 얹는다
    public static BalanceProfile Parse(string json, JsonObject? overrides = null)
    {
        // Throws if the text is the JSON literal null or its root is not an object.
        var obj = JsonNode.Parse(json)!.AsObject();
        if (overrides is not null)
        {
            // Only these three top-level keys are taken from overrides. Any other key in
            // overrides, such as weights or id, is ignored.
            foreach (var key in new[] { "rules", "constraints", "preferences" })
            {
                if (overrides[key] is not JsonObject src) continue;
                if (obj[key] is not JsonObject dst) obj[key] = dst = new JsonObject();
                // Each node is cloned because a JsonNode can belong to only one parent, and adding
                // it directly would detach it from overrides.
                foreach (var (section, node) in src)
                    if (key == "rules" && node is JsonObject ruleDef)   // 규칙 정의는 필드 단위로 합친다
                    {
                        // For example, a base rules.BL002 of {severity:"warning",
                        // minLastLineFill:0.3} with override {minLastLineFill:0.5} keeps the
                        // severity and takes 0.5. Outside rules, or when a rule value is not an
                        // object, the whole entry is replaced.
                        if (dst[section] is JsonObject existing)
                            foreach (var (field, v) in ruleDef) existing[field] = v?.DeepClone();
                        else dst[section] = node.DeepClone();
                    }
                    else dst[section] = node?.DeepClone();
            }
        }
        // Reading through JsonDocument gives typed getters. These throw on mismatched kinds, for
        // example GetDouble on a string.
        using var doc = JsonDocument.Parse(obj.ToJsonString());
        var root = doc.RootElement;
        // Falls back when preferences or the key is missing, or when the value is not a 32-bit
        // integer.
        int Pref(string name, int fallback)
            => root.TryGetProperty("preferences", out var p) && p.TryGetProperty(name, out var v) && v.TryGetInt32(out var i) ? i : fallback;

        var severity = new Dictionary<string, string>();
        var disabled = new HashSet<string>();
        var enabled = new HashSet<string>();
        double minFill = 0.30, maxPageRatio = 0.15, minPageUse = 0.25, minFigureMm = 30.0,
               minPrevGapMm = 20.0;
        double? maxBottomGapMm = null;
        var penalty = new Dictionary<string, double>();
        // The penalty weights come only from the base profile. If weights.penalty is absent, the
        // dictionary stays empty and PenaltyOf uses its built-in table.
        if (root.TryGetProperty("weights", out var w) && w.TryGetProperty("penalty", out var pen))
            foreach (var p in pen.EnumerateObject()) penalty[p.Name] = p.Value.GetDouble();
        double minScale = 0.70;
        int maxBlankRun = 1;
        double maxAvoidableGain = 0.25;
        double aspectTolerance = 0.01;
        int maxTrail = 3;
        double convRatio = 0.8;
        bool allowEmptyNumberedInCell = false;
        if (root.TryGetProperty("rules", out var rules))
            foreach (var r in rules.EnumerateObject())
            {
                if (r.Value.TryGetProperty("severity", out var s) && s.GetString() is { } sev)
                    severity[r.Name] = sev;
                // An enabled of false puts the rule in disabled. Any other value, including true
                // or a non-boolean, puts it in enabled.
                if (r.Value.TryGetProperty("enabled", out var en))
                    (en.ValueKind == JsonValueKind.False ? disabled : enabled).Add(r.Name);
                if (r.Name == "BL002" && r.Value.TryGetProperty("minLastLineFill", out var f))
                    minFill = f.GetDouble();
                // BL003: 끝에 남는 줄 수 상한 — 기본 3
                if (r.Name == "BL003" && r.Value.TryGetProperty("maxTrailingLines", out var mt))
                    maxTrail = mt.GetInt32();
                // BL003: 페이지 차지율 상한 — 기본 0.15
                if (r.Name == "BL003" && r.Value.TryGetProperty("maxPageRatio", out var mpr))
                    maxPageRatio = mpr.GetDouble();
                // BL009: 페이지 사용량 하한 — 기본 0.25
                if (r.Name == "BL009" && r.Value.TryGetProperty("minPageUse", out var pu))
                    minPageUse = pu.GetDouble();
                // BL008: 이전 페이지 간격 하한(mm) — 기본 20
                if (r.Name == "BL008" && r.Value.TryGetProperty("minPreviousPageGapMm", out var mg))
                    minPrevGapMm = mg.GetDouble();
                // BL016: 하단 근접 기준(mm) — 미설정이면 null
                if (r.Name == "BL016" && r.Value.TryGetProperty("maxBottomGapMm", out var mbg))
                    maxBottomGapMm = mbg.GetDouble();
                // BL006: 연속 빈 줄 상한 — 기본 1
                if (r.Name == "BL006" && r.Value.TryGetProperty("maxBlankRun", out var mbr))
                    maxBlankRun = mbr.GetInt32();
                // BL017: 묶인 덩어리 회피비용 감도
                if (r.Name == "BL017" && r.Value.TryGetProperty("maxAvoidableGainRatio", out var mag))
                    maxAvoidableGain = mag.GetDouble();
                // BL019: 비움칸 관행 기준 비율 (기본 0.8)
                if (r.Name == "BL019" && r.Value.TryGetProperty("conventionRatio", out var cr))
                    convRatio = cr.GetDouble();
                // BL020: allowInTableCell이 true면 셀 안 빈 번호 문단 허용 (기본 false)
                if (r.Name == "BL020" && r.Value.TryGetProperty("allowInTableCell", out var at))
                    allowEmptyNumberedInCell = at.ValueKind == JsonValueKind.True;
            }
        if (root.TryGetProperty("constraints", out var c) &&
            c.TryGetProperty("minFigureHeightMm", out var f2))
            minFigureMm = f2.GetDouble();
        // constraints.aspectTolerance — 그림 크기 조정 시 비율 오차
        if (root.TryGetProperty("constraints", out var c2) &&
            c2.TryGetProperty("aspectTolerance", out var f3))
            aspectTolerance = f3.GetDouble();
        // Only the first element of pictureScaleRange is used, as the minimum scale. Any later
        // elements are not read, and an empty array keeps 0.70.
        if (root.TryGetProperty("constraints", out var c3) &&
            c3.TryGetProperty("pictureScaleRange", out var pr) &&
            pr.ValueKind == JsonValueKind.Array && pr.GetArrayLength() > 0)
            minScale = pr[0].GetDouble();
        // A missing id throws. A JSON null id becomes "?".
        var id = root.GetProperty("id").GetString() ?? "?";
        var version = root.TryGetProperty("version", out var ver) ? ver.GetInt32() : 1;
        // The parsed collections are always non-null here, so the null checks in the members below
        // matter only for records built directly.
        return new BalanceProfile(id, version, minFill, severity, disabled, enabled, maxTrail, maxPageRatio, minPageUse, minFigureMm,
                                  minPrevGapMm, maxBottomGapMm, minScale, penalty, maxBlankRun, maxAvoidableGain, aspectTolerance)
        {
            BlankBeforeFigure = Pref("blankBeforeFigure", 1),
            BlankAfterCaption = Pref("blankAfterCaption", 1),
            BlankBeforeHeading = Pref("blankBeforeHeading", 1),
            ConventionRatio = convRatio,
            AllowEmptyNumberedInCell = allowEmptyNumberedInCell,
        };
    }

    /// <summary>
    /// A rule without a configured severity gets the caller's fallback.
    /// </summary>
    public string SeverityOf(string code, string fallback) =>
        Severity?.GetValueOrDefault(code) ?? fallback;

    /// <summary>
    /// A configured weight wins. Otherwise, for example, "warning" yields 3, and an unknown
    /// severity yields 0.
    /// </summary>
    public double PenaltyOf(string severity) =>
        Penalty?.TryGetValue(severity, out var v) == true ? v
        : severity switch { "error" => 10, "warning" => 3, "info" => 1, _ => 0 };

    /// <summary>
    /// Disabled always wins. For example, BL018 is on only if it is in Enabled and not in Disabled,
    /// while BL002 is on unless it is in Disabled.
    /// </summary>
    public bool On(string code) =>
        Disabled?.Contains(code) != true && (!OffByDefault.Contains(code) || (Enabled?.Contains(code) == true));
}
