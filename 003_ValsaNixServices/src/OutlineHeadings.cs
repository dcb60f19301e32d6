/*
 * Finds the headings of a zipped word-processor document and offers plain-text tests for heading
 * numbers. Analyze reads per-paragraph features and places from the archive and judges them
 * against outline records drawn from the document's description. It keeps only paragraphs judged
 * to be headings and builds an OutlineHeading for each from its feature, place and decision.
 * NumberLabel and IsSectionHeading test raw text against one shared table of numbering patterns.
 */
using System.Text.RegularExpressions;
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;
using ValsaNix.Services.Balance;
using ValsaNix.Services.Outline;

namespace ValsaNix.Services;

// ---- 개요 제목 (목차 만들기) -------------------------------------------

public sealed record OutlineHeading(
    int List, int Paragraph, string Label, int Level, string Text, string Style)
{
    /// <summary>
    /// Analyze never sets Page or DisplayPage; it copies From from the paragraph's place.
    /// </summary>
    public int? Page { get; init; }
    public int? DisplayPage { get; init; }
    public string? From { get; init; }

    // 근거 규칙과 신뢰도, 보조 표식.
    public string? Rule { get; init; }
    public double? Confidence { get; init; }
    public IReadOnlyList<string>? Flags { get; init; }
    public string? MarkerKind { get; init; }
}

public static class OutlineHeadings
{
    private const int MaxHeadingLength = 100;

    private static readonly XNamespace Hp = "http://www.hancom.co.kr/hwpml/2011/paragraph";
    private static readonly XNamespace Hh = "http://www.hancom.co.kr/hwpml/2011/head";

    /// <summary>
    /// Each pattern needs whitespace after the marker, so callers append a space. The order
    /// matters: dotted numbers come first and take their level from the segment count, so "1.2.3 "
    /// gives level 3.
    /// </summary>
    private static readonly (Regex Re, Func<Match, int> Level)[] Numbers =
    {
        (new Regex(@"^\s*([0-9]+(?:\.[0-9]+)+)\.?(?=\s)"),
         m => m.Groups[1].Value.Split('.').Length),     // 1.1 ·1.1.1 ·1.1.1.1
        (new Regex(@"^\s*([0-9]+)\.(?=\s)"), _ => 1),   // 1.
        (new Regex(@"^\s*([IVX]+)\.(?=\s)"), _ => 1),   // I.
        (new Regex(@"^\s*(\([0-9]+\))(?=\s)"), _ => 4), // (1)
        (new Regex(@"^\s*([0-9]+\))(?=\s)"), _ => 5),   // 1)
        (new Regex(@"^\s*([가-하]\.)(?=\s)"), _ => 6), // 가.
        (new Regex(@"^\s*(\([가-하]\))(?=\s)"), _ => 7), // (가)
        (new Regex(@"^\s*([가-하]\))(?=\s)"), _ => 8), // 가)
        // 그 밖의 기호(◦ ▪ 잇표 등)는 넣지 않는다.
    };

    /// <summary>문단이 번호만으로 이루어지면(12자 이하) 그 번호를, 아니면 null을 낸다.</summary>
    public static string? NumberLabel(string text)
    {
        string t = text.Trim();
        if (t.Length == 0 || t.Length > 12)
            return null;
        foreach (var (re, _) in Numbers)
        {
            // The appended space lets a bare marker meet the lookahead. Requiring the match to
            // cover the whole text rejects "1. Intro", whose match "1." is 2 characters against 8.
            Match m = re.Match(t + " ");
            if (m.Success && m.Length >= t.Length)
                return t;
        }
        if (System.Text.RegularExpressions.Regex.IsMatch(
                t, @"^[0-9]+(\.[0-9]+)+$"))
            return t;
        return null;
    }

    /// <summary>60자 이하이고 장·절 번호(1.1, 1., I.)로 시작하는 문단인지 본다.</summary>
    public static bool IsSectionHeading(string text)
    {
        string t = text.Trim();
        int length = t.Length;
        // Take(3) limits the test to dotted numbers, "1." and Roman "I.", which are the
        // chapter-style markers.
        return length > 0 && length <= 60
            && Numbers.Take(3).Any(n => n.Re.IsMatch(t + " "));
    }

    public static List<OutlineHeading> Read(ZipArchive zip) => Analyze(zip).Item1;

    public static (List<OutlineHeading>, OutlineResult, List<OutlineFeature>, Dictionary<string, OutlinePlace>) Analyze(ZipArchive zip)
    {
        var (features, places) = OutlineFeatures.Read(zip);
        OutlineResult result = OutlineJudge.Judge(
            features, OutlineRecords.Read(BalanceSourceFacts.Description(zip)));
        // ToDictionary throws if two features share an Id.
        var byId = features.ToDictionary(f => f.Id);

        var headings = new List<OutlineHeading>();
        foreach (var decision in result.Paragraphs.Where(p => p.IsHeading))
        {
            // The indexers throw if a judged Id has no feature or no place.
            OutlineFeature feature = byId[decision.Id];
            OutlinePlace place = places[decision.Id];
            // List is always 0 here. A missing level becomes 1, and an empty flag list is stored
            // as null.
            headings.Add(new OutlineHeading(
                0, place.Paragraph, decision.Marker?.Text.Trim()!, decision.Level ?? 1,
                feature.Text.Trim(), feature.StyleName)
            {
                From = place.From,
                Rule = decision.Rule,
                Confidence = decision.Confidence,
                Flags = decision.Flags.Count > 0 ? decision.Flags : null,
                MarkerKind = decision.Marker?.Kind,
            });
        }
        return (headings, result, features, places);
    }

    private static XDocument Load(ZipArchiveEntry entry)
    {
        using Stream stream = entry.Open();
        // DTDs are refused, external resolution is off, and input is capped at 64 Mi characters.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 64L * 1024 * 1024,
        };
        using XmlReader reader = XmlReader.Create(stream, settings);
        return XDocument.Load(reader);
    }
}

/// <summary>
/// Only Mode is required; every other field defaults to null.
/// </summary>
public sealed record ReviewFix(
    string Mode,
    string? Tool = null,
    object? Args = null,
    string? Ask = null,
    string? Suggest = null);
