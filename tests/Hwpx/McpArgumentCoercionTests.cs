/*
 * Checks McpArgumentCoercion.Coerce, which rewrites string arguments into the integer, number or
 * boolean values a JSON schema asks for. It edits the argument node in place and returns the paths
 * it changed. A string it cannot read as the asked type raises McpToolException
 * "INVALID_ARGUMENT", with the path and the expected type as detail. IsConversionError tells a
 * failed JsonNode GetValue apart from other InvalidOperationExceptions.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using ValsaNix.Services;
using Xunit;

namespace MelnotorHWP.Tests.Hwpx;

/// <summary>McpPipeServer.RunTool coerces each call's arguments against the tool's input schema before the handler runs.</summary>
public sealed class McpArgumentCoercionTests
{
    /// <summary>
    /// The schema has plain types, a oneOf, a type array, array items and a nested object.
    /// </summary>
    private static readonly JsonNode Schema = JsonNode.Parse("""
        { "type": "object", "properties": {
            "tableIndex": { "type": "integer" }, "widthPx": { "type": "number" }, "dryRun": { "type": "boolean" },
            "text": { "type": "string" }, "either": { "oneOf": [ { "type": "integer" }, { "type": "string" } ] },
            "flagOrCount": { "type": [ "integer", "boolean" ] },
            "rows": { "type": "array", "items": { "type": "integer" } },
            "cell": { "type": "object", "properties": { "row": { "type": "integer" } } } } }
        """)!;

    [Fact]
    public void Strings_become_the_numbers_and_booleans_the_schema_asks_for()
    {
        var args = JsonNode.Parse("""
            { "tableIndex": " 3 ", "widthPx": "1.5e2", "dryRun": "false", "text": "7", "either": "5", "flagOrCount": "true",
              "rows": ["1", 2, "3000000000"], "cell": { "row": "-4" }, "unknown": "9" }
            """)!;

        var changed = McpArgumentCoercion.Coerce(Schema, args);

        // "text", the oneOf "either", "unknown" and the numeric rows[1] are left alone. Paths use
        // dots for properties and brackets for array indices.
        Assert.Equal(new[] { "tableIndex", "widthPx", "dryRun", "flagOrCount", "rows[0]", "rows[2]", "cell.row" }, changed);
        // " 3 " is trimmed, "1.5e2" becomes 150, and 3000000000 is kept although it is above the
        // Int32 range.
        Assert.Equal("""
            {"tableIndex":3,"widthPx":150,"dryRun":false,"text":"7","either":"5","flagOrCount":true,"rows":[1,2,3000000000],"cell":{"row":-4},"unknown":"9"}
            """, args.ToJsonString());
    }

    [Fact]
    public void Values_that_cannot_be_read_are_refused_with_their_path()
    {
        // "1.5" has a fraction, so it is not an integer, and "1" is not taken as a boolean.
        foreach (var (json, path, expected) in new[]
        {
            ("""{"tableIndex":"1.5"}""", "tableIndex", "integer"),
            ("""{"widthPx":"wide"}""", "widthPx", "number"),
            ("""{"dryRun":"1"}""", "dryRun", "boolean"),
            ("""{"rows":["x"]}""", "rows[0]", "integer"),
        })
        {
            var error = Assert.Throws<McpToolException>(() => McpArgumentCoercion.Coerce(Schema, JsonNode.Parse(json)!));
            Assert.Equal("INVALID_ARGUMENT", error.Code);
            Assert.Equal($$"""{"path":"{{path}}","expected":"{{expected}}"}""", JsonSerializer.Serialize(error.Detail));
        }

        // A handler reading a value of the wrong kind is worded by the front end as a schema mismatch.
        var wrongKind = Assert.ThrowsAny<InvalidOperationException>(() => JsonNode.Parse("""{"n":"x"}""")!["n"]!.GetValue<int>());
        Assert.True(McpArgumentCoercion.IsConversionError(wrongKind));
        Assert.False(McpArgumentCoercion.IsConversionError(new InvalidOperationException("other")));
    }
}
