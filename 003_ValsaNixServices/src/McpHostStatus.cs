/*
 * Holds one immutable status snapshot of the host as a positional record, compared by value like
 * any record.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using ValsaNix.Models;

namespace ValsaNix.Services;

/// <summary>
/// The three nullable members can be left null when a snapshot has no operation start time,
/// connection flag or check time.
/// </summary>
public sealed record McpHostStatus(
    int Connections,
    int Pending,
    string Operation,
    DateTime? OperationStarted,
    bool? HancomConnected,
    HwpDocumentInfo[] Documents,
    string LastError,
    DateTime? LastChecked,
    string[] Sessions,
    string[] Editors);
