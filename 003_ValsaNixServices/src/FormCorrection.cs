/*
 * A positional record bundling a timestamp, text fields, an optional table position, a paragraph
 * number and a list of LookChange entries.
 */
using System;
using System.Collections.Generic;

namespace ValsaNix.Services;

/// <summary>
/// Table, Row and Col are nullable and may be null, while Paragraph always has a value.
/// </summary>
public sealed record FormCorrection(
    DateTime At,
    string Doc,
    string Form,
    string Ext,
    string Tool,
    string Kind,
    string Site,
    int? Table,
    int? Row,
    int? Col,
    int Paragraph,
    string Role,
    int Length,
    string Marker,
    IReadOnlyList<LookChange> Changes,
    int Batch,
    int Minutes);
