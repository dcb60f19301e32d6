/*
 * Declares four immutable positional records that hold per-paragraph change counts and header
 * copies, with SetHeaderResult grouping HeaderCopy entries in a read-only list.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ValsaNix.Services;

/// <summary>
/// The From/To values are nullable, so either pair may be absent while the step and line counts are
/// always present.
/// </summary>
public sealed record FitSpacingChange(
    int List,
    int Paragraph,
    int SpacingSteps,
    int WidthSteps,
    int? SpacingFrom,
    int? SpacingTo,
    int? WidthFrom,
    int? WidthTo,
    int LinesBefore,
    int Lines);

public sealed record FitBreakChange(
    int List,
    int Paragraph,
    int SpacingSteps,
    int LinesMatched,
    int LinesMissed,
    int Lines);

public sealed record HeaderCopy(
    string PageType,
    int FromList,
    int FromParagraph,
    string TextBefore,
    string Text);

public sealed record SetHeaderResult(
    string Kind, int Paragraph, int? Page,
    IReadOnlyList<HeaderCopy> Headers);
