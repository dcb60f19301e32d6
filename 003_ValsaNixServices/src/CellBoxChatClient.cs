/*
 * Types a chat client passes around: the signed-in account, an exception signalling that sign-in
 * is needed, and a reply that reads its content and tool calls from the JSON message.
 */
using System.Text.Json.Nodes;

namespace ValsaNix.Services;

public sealed record CellBoxAccount(string UserId, string Email, string Name, DateTime SignedInAt)
{
    /// <summary>
    /// Falls back from Name to Email, and to a fixed label when Email is null.
    /// </summary>
    public string Display => !string.IsNullOrEmpty(Name) ? Name : Email ?? "셀박스 사용자";
}

public sealed class CellBoxSignInRequiredException : Exception { public CellBoxSignInRequiredException(string message) : base(message) { } }

/// <summary>
/// Text yields an empty string when "content" is missing or null.
/// </summary>
public sealed record CellBoxReply(JsonObject Message, string FinishReason, string Model, string RequestId, int PromptTokens, int CompletionTokens, string? Cache = null)
{ public string Text => (string?)Message["content"] ?? ""; public JsonArray? ToolCalls => Message["tool_calls"] as JsonArray; }
