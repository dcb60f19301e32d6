using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ValsaNix.Services;

// 도구 인자 읽기.
public sealed partial class McpPipeServer
{
    /// <summary>글 인자. required면 없을 때 "Missing key" 오류, 아니면 null.</summary>
    private static string? Arg(JsonNode? args, string key, bool required = true)
        => (string?)args?[key] ?? (required ? throw new ArgumentException("Missing " + key) : null);

    /// <summary>꼭 있어야 하는 글 인자.</summary>
    private static string ReqArg(JsonNode? args, string key)
        => (string?)args?[key] ?? throw new ArgumentException("Missing " + key);

    private static int? OptionalInt(JsonNode? args, string key) => args?[key] is { } n ? (int?)n : null;

    /// <summary>글 값이면 그 글, 아니면 null.</summary>
    private static string? AsString(JsonNode? node)
        => node is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;

    /// <summary>숫자 또는 숫자 글을 수로 읽는다. 없으면 null, 수가 아니면 오류.</summary>
    private static double? Num(JsonNode? node, string name)
    {
        if (node is null) return null;
        if (node is JsonValue v)
        {
            if (v.GetValueKind() == JsonValueKind.Number) return v.GetValue<double>();
            if (AsString(v) is { } s && double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return d;
        }
        throw new ArgumentException($"{name}은(는) 수입니다(받은 값 {node.ToJsonString()}).");
    }
}
