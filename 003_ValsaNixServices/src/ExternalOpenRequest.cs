/*
 * Checks an incoming local-open request before anything opens a file. Parse reads the path from
 * the JSON and sends it through CheckedFile: it must be a full path, left unchanged by
 * normalization, inside an allowed folder, existing, and not reached through a reparse point.
 * Parse then checks the extension and the file's leading signature bytes. CheckFitLayoutPath runs
 * the same CheckedFile gate on the helper path, then adds a .json and size check. Parse only
 * passes the fitLayoutPath text through, so callers must run CheckFitLayoutPath themselves. A
 * failed check comes back as a message with a null value.
 */
namespace ValsaNix.Services;

using System.IO;
using System.Text.Json.Nodes;

/// <summary>
/// 외부의 "로컬 열기" 요청(JSON)을 읽고 그 경로와 파일이 열어도 되는 것인지 확인하는 일.
/// 실제로 여는 일과 fitLayoutPath의 사용은 여기보다 밖에서 일어난다.
/// </summary>
public static class ExternalOpenRequest
{
    /// 허용 폴더 목록. 테스트는 실제 폴더를 이 변수로 넘기고, 평상시엔 트레이가 받는 편지함만 쓴다.
    public const string ExtraFoldersVariable = "JALVERA_OPEN_ALLOWED_DIRS";

    public const string Command = "open";

    /// <summary>
    /// The inbox under local application data is always first. Extra folders come from the
    /// variable, split on ';', trimmed, with blanks dropped, so "C:\a; ;D:\b" adds two folders.
    /// </summary>
    public static IReadOnlyList<string> AllowedFolders()
    {
        var folders = new List<string> { System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalreRel", "CellBox2", "plugin-inbox") };
        foreach (var entry in (Environment.GetEnvironmentVariable(ExtraFoldersVariable) ?? "").Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            folders.Add(entry);
        return folders;
    }

    public sealed record Parsed(string Path, string Source, string BoxId, string? FitLayoutPath);

    /// <summary>
    /// Checks run from cheapest to costliest: path rules, then extension, then opening the file for
    /// its header. Source and BoxId are copied without checks.
    /// </summary>
    public static (Parsed? Value, string? Error) Parse(JsonObject request, IReadOnlyList<string>? allowed = null)
    {
        var (path, presenceError) = CheckedFile(Text(request, "path"), "path", allowed);
        if (path is null) return (null, presenceError);
        var extension = System.IO.Path.GetExtension(path).ToLowerInvariant();
        if (extension is not (".hwpx" or ".hwp"))
            return (null, "한글 파일(.hwpx·.hwp)만 열 수 있습니다.");
        if (!HasHangulHeader(path, extension))
            return (null, extension == ".hwpx" ? "HWPX(zip) 파일이 아닙니다." : "HWP 파일이 아닙니다.");
        var fitLayout = Text(request, "fitLayoutPath");
        return (new Parsed(path, Text(request, "source"), Text(request, "boxId"), string.IsNullOrWhiteSpace(fitLayout) ? null : fitLayout), null);
    }

    /// 보조 파일(fitLayout): 허용 폴더 안, .json, 링크 없음, 8 MiB 이내. 파싱·사용은 여는 쪽의 몫이다.
    public static (string? Value, string? Error) CheckFitLayoutPath(string path, IReadOnlyList<string>? allowed = null)
    {
        var (file, error) = CheckedFile(path, "fitLayoutPath", allowed);
        if (file is null) return (null, error);
        if (!file.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            return (null, "fitLayoutPath는 .json 파일이어야 합니다.");
        // The limit is 8,388,608 bytes, and a file of exactly that size is accepted.
        if (new FileInfo(file).Length > 8 * 1024 * 1024)
            return (null, "fitLayoutPath가 8 MiB를 넘습니다.");
        return (file, null);
    }

    /// 경로를 읽는 모든 입력이 지나는 문: 전체 경로가 아님·상대 구간·허용 폴더 밖·없는 파일·링크를 거친 경로를
    /// 이 자리에서 가른다.
    private static (string? Value, string? Error) CheckedFile(string? path, string name, IReadOnlyList<string>? allowed)
    {
        if (string.IsNullOrWhiteSpace(path)) return (null, $"{name}가 없습니다.");
        // Paths beginning with \\ are refused, which covers network shares and device paths.
        if (!System.IO.Path.IsPathFullyQualified(path) || path.StartsWith(@"\\", StringComparison.Ordinal))
            return (null, $"{name}는 이 PC의 전체 경로여야 합니다.");
        string full;
        try { full = System.IO.Path.GetFullPath(path); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        { return (null, $"{name}가 올바른 경로가 아닙니다."); }
        // Any path that GetFullPath changes is rejected. For example, "C:\in\..\x.hwp" normalizes
        // to "C:\x.hwp", so it fails here.
        if (!string.Equals(full, path, StringComparison.OrdinalIgnoreCase))
            return (null, $"{name}에 「..」 같은 상대 구간이 있습니다.");
        // The trailing separator is trimmed and then one is appended. This stops "C:\inbox" from
        // matching "C:\inboxOld\f" and never matches the folder itself.
        var folder = (allowed ?? AllowedFolders()).Select(f => System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(f)))
            .FirstOrDefault(f => full.StartsWith(f + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
        if (folder is null)
            return (null, "허용된 폴더(셀박스 트레이 받은 편지함) 밖의 파일입니다.");
        if (!File.Exists(full))
            return (null, "파일이 없습니다.");
        // The loop checks the file and each parent below the allowed folder. For C:\in\sub\a.hwp
        // it checks a.hwp and sub, then stops at C:\in.
        for (var ancestor = full; ancestor is not null && ancestor.Length > folder.Length; ancestor = System.IO.Path.GetDirectoryName(ancestor))
            if ((File.GetAttributes(ancestor) & FileAttributes.ReparsePoint) != 0)
                return (null, "링크(바로 가기 폴더)를 거친 파일은 열지 않습니다.");
        return (full, null);
    }

    /// 시그니처 검사: HWPX는 zip 머리, HWP는 OLE 복합 문서 머리.
    private static bool HasHangulHeader(string path, string extension)
    {
        Span<byte> header = stackalloc byte[8];
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // A short file returns fewer bytes instead of throwing. HWPX needs 4 bytes read, and HWP
        // needs all 8.
        var read = input.ReadAtLeast(header, header.Length, throwOnEndOfStream: false);
        return extension == ".hwpx"
            ? read >= 4 && header[0] == 0x50 && header[1] == 0x4B && header[2] == 0x03 && header[3] == 0x04
            : read == 8 && header.SequenceEqual(new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 });
    }

    /// <summary>
    /// Returns null when the property is missing or is not a JSON string, such as a number.
    /// </summary>
    private static string? Text(JsonObject request, string name) => request[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
}
