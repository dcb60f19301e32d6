using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ValsaNix.Services;

/// <summary>
/// 사례는 <see cref="Root"/> 아래 <c>yyyy-MM-dd/HHmmssfff-해시</c> 폴더 하나씩이다: <c>case.json</c>(알린 문제, 까닭,
/// 읽은 항목과 추정, 쪽 글)과, 있으면 그때의 HWPX 사본 <c>snapshot.hwpx</c>. 문서는 경로의 해시로만 남긴다.
/// </summary>
public static partial class LayoutCaseStore
{
    public static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalreRel", "JalveRa", "layout-cases");

    static string PendingDirectory => Path.Combine(Root, "pending");

    static readonly object Gate = new();

    /// <summary>사본 없이 남은 사례: 다음 검사가 사본을 남기면 같은 문서일 때 이 사례에 붙인다.</summary>
    static (string Document, string Folder)? _waiting;

    static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// 이번 검사의 HWPX 사본을 둘 자리. 사본을 기다리는 사례가 있을 때만 주고, 아니면 null(사본을 남기지 않는다).
    /// </summary>
    public static string? PendingSnapshot()
    {
        lock (Gate)
        {
            if (_waiting is null) return null;
        }
        Directory.CreateDirectory(PendingDirectory);
        return Path.Combine(PendingDirectory, Guid.NewGuid().ToString("N") + ".hwpx");
    }

    /// <summary>
    /// 사용자가 알린 문제가 있거나 까닭(signals) 하나라도 켜졌으면 사례 폴더를 만들어 그 경로를 돌려준다.
    /// 아니면 null이고, 이번 사본은 그것을 기다리던 사례에 붙이거나 지운다. 저장하지 못하면 로그를 남기고 null.
    /// </summary>
    public static string? Record(string document, Signals signals, IReadOnlyList<LayoutAuditParagraph>? estimated,
        IReadOnlyList<LayoutAuditParagraph> items, int pageCount, string timings, string? snapshot,
        IReadOnlyList<string> pageTexts, Report? report)
    {
        bool keep = report is not null || signals.TextOrderMiss || signals.Relaid || signals.NoEstimate;
        try
        {
            if (!keep)
            {
                Attach(document, snapshot);
                return null;
            }
            var now = DateTime.Now;
            string folder = Path.Combine(Root, now.ToString("yyyy-MM-dd"), $"{now:HHmmssfff}-{Hash(document)}");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "case.json"), JsonSerializer.Serialize(new
            {
                time = now.ToString("O"),
                runtime = McpCallLog.Runtime,
                document = Hash(document),
                report,
                signals,
                pageCount,
                timings,
                items,
                estimated,
                pageTexts,
            }, Options));
            string kept = Path.Combine(folder, "snapshot.hwpx");
            if (snapshot is not null && File.Exists(snapshot)) File.Move(snapshot, kept, true);
            lock (Gate) _waiting = File.Exists(kept) ? null : (document, folder);
            return folder;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            ComLog.Warn($"레이아웃 사례를 저장하지 못했습니다: {exception.Message}");
            return null;
        }
        finally
        {
            // 어디에도 붙지 않은 사본은 남기지 않는다.
            if (snapshot is not null) try { File.Delete(snapshot); } catch { }
        }
    }

    /// <summary>
    /// 알린 곳의 항목: list·para가 있으면 그 문단, 아니면 tableIndex(·cellIndex)의 칸 문단, 아니면 그 쪽에 줄이
    /// 있는 문단. 위치를 하나도 주지 않았으면 비어 있다. 항목 순서를 따른다.
    /// </summary>
    public static List<LayoutAuditParagraph> Matching(IReadOnlyList<LayoutAuditParagraph> items, Report report)
    {
        Func<LayoutAuditParagraph, bool> match =
            report.List is int list && report.Para is int para ? p => p.ComList == list && p.ComParagraph == para
            : report.TableIndex is int table ? p => p.TableIndex == table && (report.CellIndex is null || p.CellIndex == report.CellIndex)
            : report.Page is int page ? p => p.Lines.Any(l => l.Page == page)
            : _ => false;
        return items.Where(match).ToList();
    }

    /// <summary>사본을 기다리던 같은 문서의 사례에 붙인다.</summary>
    static void Attach(string document, string? snapshot)
    {
        if (snapshot is null || !File.Exists(snapshot)) return;
        lock (Gate)
        {
            if (_waiting is not { } waiting || waiting.Document != document) return;
            if (Directory.Exists(waiting.Folder)) File.Move(snapshot, Path.Combine(waiting.Folder, "snapshot.hwpx"), true);
            _waiting = null;
        }
    }

    /// <summary>경로의 SHA-256 앞 8자리(소문자).</summary>
    static string Hash(string document) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(document))).Substring(0, 8).ToLowerInvariant();
}
