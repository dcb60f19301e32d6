/*
 * Declares immutable positional records for live document edits: a connection to an attached
 * document, an edit request, per-row receipts, and an operation record that embeds its request and
 * can carry those receipts.
 */
using System;

namespace ValsaNix.Services;
public sealed record LiveDocumentConnection(string AttachmentId, ValsaNix.Models.HwpDocumentInfo Document, bool Modified);
/// <summary>
/// Callers that omit the optional members get Bold as null, three padding steps and no restore
/// operation id.
/// </summary>
public sealed record LiveEditRequest(string Kind, string[] RangeIds, bool? Bold = null, int PaddingSteps = 3, string? RestoreOperationId = null);
public sealed record LiveRowReceipt(int TableIndex, int Row, int CellIndex, int Before, int Minimum, int After);
/// <summary>
/// Only the members from BackupPath onward are optional, and each defaults to null.
/// </summary>
public sealed record LiveOperation(
    string OperationId,
    string AttachmentId,
    string DocumentPath,
    string RequestHash,
    LiveEditRequest Request,
    string State,
    string Phase,
    DateTimeOffset StartedAt,
    string? BackupPath = null,
    string? AfterPath = null,
    string? AfterSha256 = null,
    string? Error = null,
    string[]? CompletedRangeIds = null,
    LiveRowReceipt[]? Rows = null);
