/*
 * Checks that an import job describes the same document as a snapshot, then replays the job's
 * changes into a new session built from that snapshot. The checks run in this order: source hash,
 * the job's own Validate (using the snapshot's path and a throwaway temp .hwpx output), table
 * shapes, then cell shapes and text. Any mismatch throws before the session exists.
 */
using System;
using System.IO;
using System.Linq;

namespace ValsaNix.Services;

public static class OriginalFormJobImporter
{
    public static OriginalFormSession Import(OriginalFormSnapshot snapshot, OriginalFormJob job)
    {
        // Only the job hash is upper-cased, so the snapshot hash must already be upper-case for a
        // match.
        if (snapshot.OriginalSha256 != job.OriginalSha256.ToUpperInvariant())
            throw new InvalidDataException("Import source hash mismatch");

        (job with
        {
            OriginalPath = snapshot.OriginalPath,
            OutputPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".hwpx"),
        }).Validate();
        if (snapshot.Tables.Count != job.Tables.Count)
            throw new InvalidDataException("Import table structure mismatch");
        foreach (var table in snapshot.Tables)
        {
            // SingleOrDefault returns null when no job table has this index, which the next check
            // rejects; if two job tables share an index, it throws instead.
            var job_table = job.Tables.SingleOrDefault(t => t.Index == table.Index);
            if (job_table == null || table.Rows != job_table.Rows || table.Cols != job_table.Cols || table.Cells.Count != job_table.Cells.Count)
                throw new InvalidDataException("Import table structure mismatch");
            foreach (var cell in table.Cells)
            {
                var job_cell = job_table.Cells.SingleOrDefault(c => c.Index == cell.Index);
                // Paragraph lists are compared element by element in order, and a null list counts
                // as empty.
                if (job_cell == null || cell.Row != job_cell.Row || cell.Col != job_cell.Col || cell.RowSpan != job_cell.RowSpan || cell.ColSpan != job_cell.ColSpan || cell.Text != job_cell.Text || !(cell.Paragraphs ?? []).SequenceEqual(job_cell.Paragraphs ?? []))
                    throw new InvalidDataException("Import cell structure/content mismatch");
            }
        }
        var session = new OriginalFormSession(snapshot);
        foreach (var change in job.Changes)
        {
            // Single throws InvalidOperationException, not InvalidDataException, when no target or
            // more than one target matches the change's table and cell.
            var target = snapshot.Targets.Single(t => t.TableIndex == change.TableIndex && t.CellIndex == change.CellIndex);
            var staged = session.Stage(snapshot.SnapshotId, target.Id, change.Mode, change.ExpectedText, change.Text, change.SelectedChoice);
            // Staging stops at the first change that is not "valid", so the caller never receives
            // a partly staged session.
            if (staged.Status != "valid")
                throw new InvalidDataException($"Rejected import {change.Id}: {staged.Reason}");
        }
        return session;
    }
}
