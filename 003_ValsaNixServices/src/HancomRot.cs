using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace ValsaNix.Services;

/// <summary>
/// Finds running Hancom objects through the Windows Running Object Table rather than through
/// the Hancom window.
/// </summary>
internal static class HancomRot
{
    /// <summary>
    /// Display-name fragment that marks a Hancom registration in the Running Object Table.
    /// </summary>
    private const string Marker = "!HwpObject.";

    [DllImport("ole32.dll")]
    private static extern int CreateBindCtx(int reserved, out IBindCtx context);

    /// <summary>
    /// Lists every Hancom registration; identically named entries are told apart by their
    /// occurrence index.
    /// </summary>
    public static List<Entry> List()
    {
        var entries = new List<Entry>();
        Walk((name, occurrence, _, _) =>
        {
            entries.Add(new Entry(name, occurrence));
            return false;
        });
        return entries;
    }

    /// <summary>Resolves a previously listed moniker to its current instance, or null.</summary>
    public static object? Get(Entry entry)
    {
        object? found = null;
        Walk((name, occurrence, table, moniker) =>
        {
            // Occurrence indexes come from table order, so if the table changes between List and
            // Get the same index can resolve to a different instance.
            if (name != entry.Name || occurrence != entry.Occurrence)
            {
                return false;
            }
            // GetObject can leave found null when the object is gone, and Get then returns null.
            table.GetObject(moniker, out found);
            return true;
        });
        return found;
    }

    /// <summary>Every live Hancom instance in the table.</summary>
    public static List<object> Objects()
    {
        var objects = new List<object>();
        Walk((_, _, table, moniker) =>
        {
            table.GetObject(moniker, out var obj);
            if (obj is not null)
            {
                objects.Add(obj);
            }
            return false;
        });
        return objects;
    }

    private static void Walk(Func<string, int, IRunningObjectTable, IMoniker, bool> visit)
    {
        if (CreateBindCtx(0, out var context) != 0 || context is null)
        {
            return;
        }
        context.GetRunningObjectTable(out var table);
        if (table is null)
        {
            return;
        }
        table.EnumRunning(out var monikers);
        if (monikers is null)
        {
            return;
        }

        // Counts per exact display name, so the first entry with a name gets occurrence 0, the
        // second 1, and so on.
        var seen = new Dictionary<string, int>(StringComparer.Ordinal);
        var slot = new IMoniker[1];
        // Fetches one moniker at a time; any result other than zero, including the end of the
        // table, stops the walk.
        while (monikers.Next(1, slot, nint.Zero) == 0)
        {
            string name;
            try
            {
                // A moniker that cannot report its name is skipped without affecting the
                // occurrence counts.
                slot[0].GetDisplayName(context, null, out name);
            }
            catch (COMException)
            {
                continue;
            }

            // Only registrations whose display name contains the marker are counted or passed to
            // the visitor.
            if (name.IndexOf(Marker, StringComparison.Ordinal) < 0)
            {
                continue;
            }
            var occurrence = seen.TryGetValue(name, out var count) ? count : 0;
            seen[name] = occurrence + 1;
            // A visitor returning true ends the walk early; List and Objects always return false
            // to see every entry.
            if (visit(name, occurrence, table, slot[0]))
            {
                return;
            }
        }
    }

    /// <summary>A moniker's display name and its position among identically-named entries.</summary>
    public readonly record struct Entry(string Name, int Occurrence)
    {
        /// <summary>
        /// Only repeated names get a suffix, e.g. the third entry with a name shows as name#2.
        /// </summary>
        public override string ToString() => Occurrence is 0 ? Name : $"{Name}#{Occurrence}";
    }
}
