/*
 * Exception for a server refusal that keeps the refusal code apart from its message.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValsaNix.Services;

/// <summary>서버가 답을 거절한 것</summary>
public sealed class LlmRefusedException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}
