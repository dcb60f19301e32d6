using System;
using System.IO;
using System.Linq;

namespace ZalreRel.Mcp;

/// <summary>
/// 설치본 사이의 선택. 설치 스크립트가 만드는 Runtime 폴더(%LocalAppData%\ZalreRel\MelnotorHWP\Runtime)에
/// 같은 실행 파일이 있으면 그 복사본을 쓴다 — 다른 곳(패키지·플러그인·빌드 출력)의 복사본은 그리로 넘긴다.
/// </summary>
public static class MelnotorHwpInstall
{
    private static string Profile => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    public static string RuntimeDirectory => Path.Combine(Profile, "ZalreRel", "MelnotorHWP", "Runtime");

    /// <summary>Runtime 폴더에 같은 이름의 실행 파일이 있으면 그 경로, 없으면 받은 경로.</summary>
    public static string Preferred(string hostExe)
    {
        var runtime = Path.Combine(RuntimeDirectory, Path.GetFileName(hostExe));
        return File.Exists(runtime) ? runtime : hostExe;
    }

    /// <summary>이 프로세스 대신 실행할 Runtime 복사본의 경로. 이미 그 복사본이거나 없으면 null.</summary>
    public static string? HandOff(string exeName, string[] args)
    {
        var self = Path.Combine(AppContext.BaseDirectory, exeName);
        var preferred = Preferred(self);
        return string.Equals(Path.GetFullPath(preferred), Path.GetFullPath(self), StringComparison.OrdinalIgnoreCase)
            ? null : preferred;
    }

    /// <summary>Runtime 복사본을 같은 인자로 띄운다. 실패하면 예외.</summary>
    public static void Start(string runtimeExe, string[] args) =>
        DetachedLaunch.Start(runtimeExe, string.Join(" ", args.Select(a =>
            a.Length > 0 && !a.Any(c => c is ' ' or '"') ? a : "\"" + a.Replace("\"", "\\\"") + "\"")), null);

    /// <summary>실행 폴더가 어느 설치인지: 셀박스 플러그인, 소스에서 설치(Runtime), 패키지.</summary>
    public static string Kind(string directory)
    {
        if (directory.StartsWith(Path.Combine(Profile, "CellBox", "Plugins"), StringComparison.OrdinalIgnoreCase))
            return "셀박스 플러그인";
        if (directory.StartsWith(RuntimeDirectory, StringComparison.OrdinalIgnoreCase))
            return "소스에서 설치";
        return "패키지";
    }
}
