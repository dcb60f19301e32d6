/*
 * Loads a form-filling job from JSON and checks it before any output is written. The job names an
 * .hwpx original, a new output path, the original's SHA-256, and snapshots of tables and cells
 * that each requested change is tested against. Load only deserializes the JSON, using web
 * defaults (camelCase names, case-insensitive matching). Validate must be called afterwards and
 * throws on the first rule that fails.
 */
using System.IO;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System;
using System.Collections.Generic;
using System.Linq;
namespace ValsaNix.Services;

public sealed record OriginalFormJob
{
    public int SchemaVersion { get; init; }
    public string OriginalPath { get; init; } = "";
    public string OutputPath { get; init; } = "";
    public string OriginalSha256 { get; init; } = "";
    public string SourceBoxId { get; init; } = "";
    public int SourceRevision { get; init; }
    /// <summary>
    /// Validate accepts only this red or black.
    /// </summary>
    public string ReviewColor { get; init; } = "#FF0000";
    public List<OriginalFormTable> Tables { get; init; } = new();
    public List<OriginalFormChange> Changes { get; init; } = new();

    public static OriginalFormJob Load(string path) =>
        JsonSerializer.Deserialize<OriginalFormJob>(
            File.ReadAllText(path),
            new JsonSerializerOptions(JsonSerializerDefaults.Web))
        ?? throw new InvalidDataException("Invalid job");

    public void Validate()
    {
        if (SchemaVersion != 1 || ReviewColor is not "#FF0000" and not "#000000")
            throw new InvalidDataException("Unsupported job schema/color");
        // Because && binds tighter than ||, the identity is valid in two cases: an empty
        // SourceBoxId with revision 0, or a parseable GUID with a non-negative revision.
        if (SourceBoxId != "" && !Guid.TryParse(SourceBoxId, out _) || SourceRevision < 0 || SourceBoxId == "" && SourceRevision != 0) throw new InvalidDataException("Missing source document identity");
        if (!string.Equals(Path.GetExtension(OriginalPath), ".hwpx", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(Path.GetExtension(OutputPath), ".hwpx", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("HWPX required");
        // GetFullPath resolves relative forms, so "a/../x.hwpx" and "x.hwpx" count as the same
        // file.
        if (string.Equals(Path.GetFullPath(OriginalPath), Path.GetFullPath(OutputPath), StringComparison.OrdinalIgnoreCase) || File.Exists(OutputPath))
            throw new IOException("Output must be a new copy; original/existing files cannot be overwritten");
        using var original = File.OpenRead(OriginalPath);
        // ToHexString yields uppercase hex, and the comparison ignores case, so a lowercase
        // fingerprint also matches.
        if (!Convert.ToHexString(SHA256.HashData(original)).Equals(OriginalSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Original fingerprint mismatch");
        // Needs at least one table, unique table indices and at most 1000 changes.
        if (Tables.Count == 0 || Tables.Select(t=>t.Index).Distinct().Count()!=Tables.Count || Changes.Count>1000) throw new InvalidDataException("Invalid tables/changes");
        foreach(var t in Tables) if(t.Index<0 || t.Cells.Count==0 || t.Cells.Select(c=>c.Index).Distinct().Count()!=t.Cells.Count) throw new InvalidDataException("Invalid table cell identity");
        // Change ids must be unique, and each cell may receive at most one change.
        if(Changes.Select(c=>c.Id).Distinct().Count()!=Changes.Count || Changes.Select(c=>(c.TableIndex,c.CellIndex)).Distinct().Count()!=Changes.Count) throw new InvalidDataException("Duplicate change identity");
        foreach (var change in Changes)
        {
            var table = Tables.SingleOrDefault(t => t.Index == change.TableIndex);
            var cell = table?.Cells.SingleOrDefault(c => c.Index == change.CellIndex);
            if (cell is null) throw new InvalidDataException("Unknown target cell");
            // The cell's recorded row, column and exact text act as a precondition.
            if (cell.Row != change.Row || cell.Col != change.Col || cell.Text != change.ExpectedText) throw new InvalidDataException("Target precondition mismatch");
            // Rejecting surrogates means each char is a whole code point; the limit is 100,000
            // UTF-16 chars.
            if(change.Text.Length>100_000 || change.Text.Any(char.IsSurrogate)) throw new InvalidDataException("Text exceeds supported COM range");
            if (change.Mode == "insert-empty")
            {
                if (Normalize(cell.Text) != "" || Normalize(change.Text) == "")
                    throw new InvalidDataException("Cell is not an empty answer");
            }
            else if (change.Mode == "checkmark")
            {
                // The new text must be the cell text with exactly one □ turned into ■. For
                // example, cell "□Yes □No" and text "□Yes ■No" pass, with SelectedChoice "No".
                if (string.IsNullOrWhiteSpace(change.SelectedChoice) || change.SelectedChoice.Any(c => char.IsWhiteSpace(c) || c is '□' or '■') ||
                    cell.Text.Contains('■') || change.Text.Replace("■", "□") != cell.Text || Regex.Matches(change.Text, "■").Count != 1)
                    throw new InvalidDataException("Invalid checkbox change");
                // An out-of-range paragraph index gives null and throws here.
                var paragraph = cell.Paragraphs?.ElementAtOrDefault(change.Paragraph) ?? throw new InvalidDataException("Missing original paragraph");
                // The selected range, normalized, must read "□" plus the choice; for example "□
                // No" at the given offset becomes "□No".
                if (change.Offset < 0 || change.SelectionLength < 1 || change.Offset + change.SelectionLength > paragraph.Length ||
                    Normalize(paragraph.Substring(change.Offset, change.SelectionLength)) != "□" + change.SelectedChoice)
                    throw new InvalidDataException("Checkbox source range mismatch");
            }
            else if (change.Mode == "edit")
            {
                // An edit needs a non-blank cell that has paragraphs, and text that actually
                // differs.
                if (Normalize(cell.Text) == "" || cell.Paragraphs is null || change.Text == cell.Text)
                    throw new InvalidDataException("Invalid text edit");
                var diff = OriginalFormEdit.Diff(cell.Paragraphs, change.Text);
                // The supplied spans must equal, element by element, those that
                // OriginalFormEdit.Diff computes.
                if (change.Spans is null || !diff.SequenceEqual(change.Spans))
                    throw new InvalidDataException("Edit spans do not match the source and new text");
            }
            else throw new InvalidDataException($"Unsupported mode '{change.Mode}'; use insert-empty, checkmark or edit");
        }
    }
    /// <summary>
    /// Drops whitespace and NUL chars, so " □ No\0" becomes "□No" and a blank cell becomes "".
    /// </summary>
    public static string Normalize(string text) => new(text.Where(ch => !char.IsWhiteSpace(ch) && ch != '\0').ToArray());
}
public sealed record OriginalFormTable(int Index, int Rows, int Cols, List<OriginalFormCell> Cells);
/// <summary>
/// Only checkmark and edit changes read Paragraphs; it may be null otherwise.
/// </summary>
public sealed record OriginalFormCell(int Index, int Row, int Col, int RowSpan, int ColSpan, string Text, List<string>? Paragraphs = null);
