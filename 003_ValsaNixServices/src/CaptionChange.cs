/*
 * Holds one caption edit: its before and after text and a status.
 */
namespace ValsaNix.Services;

using System.Text.Json.Serialization;

public sealed record CaptionChange(string Kind, int Index, int List, string Before, string After, string Status)
{
    /// <summary>
    /// The undo state is left out of JSON output.
    /// </summary>
    [JsonIgnore]
    public UndoBlockState Undo { get; init; }
}
