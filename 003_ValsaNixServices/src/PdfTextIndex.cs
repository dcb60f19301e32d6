/*
 * Answers which pages hold a given text. The constructor maps every three-character substring
 * (trigram) of the line texts to the pages containing it. Find takes the smallest page list among
 * the query's trigrams as candidates, then confirms each candidate by scanning its lines. Each
 * answer, empty ones included, is stored per query string, so the line dictionary must not change
 * after construction.
 */
using System.IO.Compression;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using Docnet.Core;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;

namespace ValsaNix.Services;

/// <summary>Finds the pages whose lines contain a given text. A trigram index narrows
/// the candidate pages before their lines are searched; results are kept per text.
/// </summary>
internal sealed class PdfTextIndex
{
    private readonly Dictionary<int, List<(double Y, string Text, double[] Start, double[] End)>> _lines;
    private readonly Dictionary<string, List<int>> _grams = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<int>> _matches = new(StringComparer.Ordinal);

    internal PdfTextIndex(Dictionary<int, List<(double Y, string Text, double[] Start, double[] End)>> lines)
    {
        _lines = lines;
        foreach ((int page, List<(double Y, string Text, double[] Start, double[] End)> page_lines) in lines)
        {
            // Each page is listed once under every trigram of its lines.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach ((double _, string text, double[] _, double[] _) in page_lines)
                for (int start = 0; start + 3 <= text.Length; start++) seen.Add(text.Substring(start, 3));
            foreach (string gram in seen)
            {
                if (!_grams.TryGetValue(gram, out List<int>? pages)) { _grams[gram] = pages = new List<int>(); }
                pages.Add(page);
            }
        }
    }

    internal List<int> Find(string text)
    {
        if (_matches.TryGetValue(text, out List<int>? cached)) { return cached; }
        IEnumerable<int> candidates = _lines.Keys;
        // Queries under three characters, including the empty string, scan every page. An empty
        // query matches any page that has at least one line.
        if (text.Length >= 3)
        {
            List<int>? shortest = null;
            for (int start = 0; start + 3 <= text.Length; start++)
            {
                // If any query trigram appears on no page, no page can match, so an empty result
                // is stored at once.
                if (!_grams.TryGetValue(text.Substring(start, 3), out List<int>? pages)) { return _matches[text] = new List<int>(); }
                // A matching page must appear under every trigram of the query, so the shortest
                // list is already a complete candidate set.
                if (shortest is null || pages.Count < shortest.Count) { shortest = pages; }
            }
            candidates = shortest ?? new List<int>();
        }
        // The trigrams may be spread over different lines of a page, so the ordinal Contains on
        // each line makes the final decision.
        return _matches[text] = candidates.Where(p => _lines[p].Any(r => r.Text.Contains(text, StringComparison.Ordinal))).ToList();
    }
}
