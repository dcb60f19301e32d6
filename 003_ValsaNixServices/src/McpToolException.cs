namespace ValsaNix.Services;

/// <summary>A failure an MCP client can act on rather than read: a stable <c>code</c>, a human <c>message</c>, and a machine <c>detail</c> value.</summary>
public sealed class McpToolException : ArgumentException
{
    /// <summary>
    /// Get-only, so the code a client matches on cannot change after construction.
    /// </summary>
    public string Code { get; }
    /// <summary>
    /// May be null when there is no machine detail to carry.
    /// </summary>
    public object? Detail { get; }

    public McpToolException(string code, string message, object? detail = null) : base(message)
    {
        Code = code;
        Detail = detail;
    }
}
