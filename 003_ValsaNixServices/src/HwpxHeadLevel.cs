/*
 * Immutable record holding one heading level's text, numbering format, start, offset and width
 * settings.
 */
using System.IO.Compression;

namespace ValsaNix.Services;

/// <summary>
/// Value equality compares all nine fields; InstanceWidth is false when omitted.
/// </summary>
public sealed record HwpxHeadLevel(
    string Text,
    string NumFormat,
    int Start,
    string OffsetType,
    int Offset,
    bool AutoIndent,
    int CharPr,
    int WidthAdjust,
    bool InstanceWidth = false);
