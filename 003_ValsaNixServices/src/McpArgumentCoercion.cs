using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ValsaNix.Services;

/// <summary>
/// 인자 보정 — 로컬 모델이 숫자·불을 문자로 보내는 일을 줄인다.
///
/// 스키마가 시키는 대로만 한다. 문자로 온 값을 숫자·불로 고쳐 쓸 뿐
/// 없는 값은 만들지 않는다. 매칭은 이름이 아니라 스키마의 type으로 한다.
///
/// 스키마가 숫자·불을 시키는데 받은 값을 고치지 못하면 여기서 멈추고
/// 경로와 기대한 형식을 담은 이름 있는 실패로 알린다.
/// </summary>
public static class McpArgumentCoercion
{
    /// <summary>바꾼 자리의 경로를 돌려준다. 바꾼 것이 없으면 비어 있다.</summary>
    public static IReadOnlyList<string> Coerce(JsonNode schema, JsonNode arguments)
    {
        var changed = new List<string>();
        // A non-object schema or argument set is left untouched, and an empty list is returned.
        if (schema is JsonObject && arguments is JsonObject)
            Walk(schema, arguments, "", changed);
        return changed;
    }

    /// <param name="path">이 값의 경로. 최상위는 비어 있다.</param>
    static void Walk(JsonNode schema, JsonNode value, string path, List<string> changed)
    {
        switch (value)
        {
            case JsonObject o when schema["properties"] is JsonObject properties:
                // 스키마가 모르는 키는 건드리지 않는다.
                foreach (var (key, sub) in properties)
                    if (sub is not null && o[key] is { } v)
                    {
                        var p = path.Length == 0 ? key : path + "." + key;
                        // Only string values are coerced. A replaced value is not walked further,
                        // and any other value is descended into.
                        if (v is JsonValue { } js && js.GetValueKind() == JsonValueKind.String &&
                            Scalar(sub, js.GetValue<string>(), p) is { } fixed_)
                        {
                            o[key] = fixed_;
                            changed.Add(p);
                        }
                        else Walk(sub, v, p, changed);
                    }
                break;
            // Only a single items schema is followed. Arrays whose items is not an object are left
            // as they are.
            case JsonArray a when schema["items"] is JsonObject items:
                for (var i = 0; i < a.Count; i++)
                    if (a[i] is { } v)
                    {
                        var p = path + "[" + i + "]";
                        if (v is JsonValue { } js && js.GetValueKind() == JsonValueKind.String &&
                            Scalar(items, js.GetValue<string>(), p) is { } fixed_)
                        {
                            a[i] = fixed_;
                            changed.Add(p);
                        }
                        else Walk(items, v, p, changed);
                    }
                break;
        }
    }

    /// <summary>받은 값이 숫자·불로 읽히고 스키마가 그 형식을 시킬 때 고친 값을 돌려준다.</summary>
    static JsonNode? Scalar(JsonNode schema, string text, string path)
    {
        var types = Types(schema);
        // If the schema allows a string, or gives no type at all, the text is already valid and is
        // kept.
        if (types.Count == 0 || types.Contains("string")) return null;
        var s = text.Trim();
        if (types.Contains("integer"))
        {
            // Only a leading sign is allowed. "1,000" or "1.0" fail here, though "1.0" may still
            // pass as a number below.
            if (long.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var n))
            {
                // int 범위면 int, 아니면 long으로 둔다.
                if (n is >= int.MinValue and <= int.MaxValue)
                    return JsonValue.Create((int)n);
                return JsonValue.Create(n);
            }
            // An error is thrown only when no other allowed type is left to try.
            if (!types.Contains("number") && !types.Contains("boolean"))
                throw Invalid(path, "integer", "정수가 와야 합니다(예: 1, -2)");
        }
        if (types.Contains("number"))
        {
            if (double.TryParse(s, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent,
                    CultureInfo.InvariantCulture, out var d) && double.IsFinite(d))
                return JsonValue.Create(d);
            if (!types.Contains("boolean"))
                throw Invalid(path, "number", "숫자가 와야 합니다(예: 1.5)");
        }
        if (types.Contains("boolean"))
        {
            // 1·0을 불로 읽지 않는다.
            if (s == "true") return JsonValue.Create(true);
            if (s == "false") return JsonValue.Create(false);
            throw Invalid(path, "boolean", "true 또는 false가 와야 합니다");
        }
        return null;
    }

    static McpToolException Invalid(string path, string expected, string what) => new(
        "INVALID_ARGUMENT",
        path + " — " + what + ". 받은 값은 숫자·불로 읽을 수 없는 문자열입니다.",
        new { path, expected });

    /// <summary>type과 oneOf·anyOf의 type을 모은다 — 어느 쪽이든 받아들이는 형식이 있으면 고친다.</summary>
    static HashSet<string> Types(JsonNode schema)
    {
        var s = new HashSet<string>(System.StringComparer.Ordinal);
        switch (schema["type"])
        {
            case JsonValue one when one.GetValueKind() == JsonValueKind.String:
                s.Add(one.GetValue<string>());
                break;
            case JsonArray many:
                foreach (var t in many)
                    if ((string?)t is { } sv) s.Add(sv);
                break;
        }
        // Types are collected recursively from oneOf and anyOf, so nested choices count too.
        foreach (var key in new[] { "oneOf", "anyOf" })
            if (schema[key] is JsonArray choices)
                foreach (var c in choices)
                    if (c is not null) s.UnionWith(Types(c));
        return s;
    }

    /// <summary>형식 변환 실패로 난 예외인지 본다.</summary>
    public static bool IsConversionError(Exception ex) => ex is InvalidOperationException &&
        ex.Message.Contains("cannot be converted to", StringComparison.Ordinal);
}
