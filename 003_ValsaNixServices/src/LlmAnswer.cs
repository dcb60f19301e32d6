/*
 * Holds one model reply with its model, request id and token counts.
 */
namespace ValsaNix.Services;

public sealed record LlmAnswer(string Text, string Model, string RequestId,
                               int PromptTokens, int CompletionTokens);
