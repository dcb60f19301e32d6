/*
 * Immutable records carry outline numbering data: a paragraph's XML with fingerprints taken before
 * and after, each level's format, number type and start value, the levels found in a section, and
 * a section's levels before and after a change.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Threading;

namespace ValsaNix.Services;

public sealed record OutlineCheckpointBlock(
  int Paragraph, string Xml, string FingerprintBefore, string FingerprintAfter);
public sealed record OutlineNumberingLevel(int Level, string Format, string NumberType, int Start)
{
  public string Sample { init; get; }
}
public sealed record OutlineNumberingSection(
  int Section, int Paragraph, int Paragraphs, IReadOnlyList<OutlineNumberingLevel> Levels);
public sealed record OutlineNumberingSectionChange(
  int Section, int Paragraph, IReadOnlyList<OutlineNumberingLevel> Before,
  IReadOnlyList<OutlineNumberingLevel> After)
{
  /// <summary>
  /// Status is "applied" unless an initializer sets another value; Anchor and AnchorChanged stay
  /// null when not set.
  /// </summary>
  public string Status { init; get; } = "applied";
  public int? Anchor { init; get; }
  public bool? AnchorChanged { init; get; }
}
public sealed record OutlineNumberingChange(
  int Level, string Format, string NumberType, int? Start);
