using System.Xml;
using System.Xml.Linq;

namespace ValsaNix.Services;

/// <summary>
/// One entry from Hancom's own recent-opened list.
/// </summary>
/// <param name="Path">Full path as Hancom stored it, verbatim.</param>
/// <param name="Pinned">True when the file is pinned to the top of the list.</param>
public sealed record HancomRecentFile(string Path, bool Pinned)
{
    /// <summary>File name without its directory.</summary>
    public string Name => System.IO.Path.GetFileName(Path);
}

/// <summary>
/// Reads the list Hancom keeps of its own recent files, stored as <c>recentInfo.xml</c> in the
/// subdirectories of <c>%APPDATA%\HNC\User\Common</c>.
/// </summary>
public static class HancomRecent
{
    /// <summary>
    /// Returns up to <paramref name="max"/> recent Hwp files, pinned entries first and then in
    /// the order Hancom lists them.
    /// </summary>
    /// <remarks>
    /// A missing directory or file, an I/O or access failure, or malformed XML yields an empty
    /// list.
    /// </remarks>
    public static List<HancomRecentFile> Read(int max = 15)
    {
        try
        {
            var dir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "HNC", "User", "Common");
            if (!Directory.Exists(dir))
            {
                return [];
            }

            // Read the recentInfo.xml that was written most recently.
            var file = Directory.GetDirectories(dir)
                .Select(d => System.IO.Path.Combine(d, "recentInfo.xml"))
                .Where(File.Exists)
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault();
            if (file is null)
            {
                return [];
            }

            // Parsing runs inside the try so a truncated or half-written file returns an empty
            // list instead of throwing.
            var doc = XDocument.Load(file);

            // A missing AppName is treated as Hwp rather than dropped.
            return doc.Descendants("RecentFileListInfo")
                      .Where(e => (string?)e.Attribute("AppName") is "Hwp" or null)
                      .Select(e => new HancomRecentFile(
                          (string?)e.Attribute("PathName") ?? "",
                          string.Equals((string?)e.Attribute("IsFixed"), "True", StringComparison.OrdinalIgnoreCase)))
                      .Where(r => r.Path.Length > 0 && File.Exists(r.Path))
                      .DistinctBy(r => r.Path.ToUpperInvariant())
                      .OrderByDescending(r => r.Pinned)
                      .Take(max)
                      .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or XmlException)
        {
            return [];
        }
    }
}
