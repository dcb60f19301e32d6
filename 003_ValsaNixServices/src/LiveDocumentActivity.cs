/*
 * Positional record bundling a file's name, attachment id, modified flag and message; instances
 * compare by value.
 */
using System.Net.Sockets;
using System.Text.Json;

namespace ValsaNix.Services;

/// <summary>
/// When omitted, Operation stays null and Connected stays true.
/// </summary>
public sealed record LiveDocumentActivity(
    string FileName,
    string AttachmentId,
    bool Modified,
    string Message,
    LiveOperation? Operation = null,
    bool Connected = true);
