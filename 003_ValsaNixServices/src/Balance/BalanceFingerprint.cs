/*
 * Fingerprints text by composing Unicode, collapsing whitespace and BOM runs to one space,
 * trimming, then hashing with SHA-256.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ValsaNix.Services.Balance;

/// <summary>지문 정규화·해시.</summary>
public static class BalanceFingerprint
{
    private static readonly Regex Space = new(@"[\s\uFEFF]+", RegexOptions.Compiled);

    public static string Normalize(string text) => Space.Replace(text.Normalize(NormalizationForm.FormC), " ").Trim();

    public static string? Of(string text)
    {
        var n = Normalize(text);
        // Keeps 16 of 64 hex digits; empty normalized text gives null.
        return n.Length == 0 ? null : "sha256:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(n)))[..16].ToLowerInvariant();
    }

    public static string OfTable(IEnumerable<IEnumerable<string>> cellParagraphs) =>
        Of(string.Join("\t", cellParagraphs.Select(c => string.Join("\n", c))))!;
}
