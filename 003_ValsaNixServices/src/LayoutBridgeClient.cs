/*
 * Defines two immutable records that locate selections by list, paragraph and position indices.
 */
using System.Net.Sockets;
using System.Text.Json;

namespace ValsaNix.Services;

/// <summary>
/// The start and the end each take a list, a paragraph and an offset.
/// </summary>
public sealed record LayoutSelectedRange(int List, int Paragraph, int Start, int EndList, int EndParagraph, int End);
public sealed record LayoutControlSelection(int List, int Paragraph, int Position, string ControlType);
