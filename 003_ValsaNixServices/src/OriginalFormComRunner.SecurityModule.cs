/*
 * Helpers for a COM-driven document automation object: setting the text colour through a
 * character-shape action, registering a file-path-check module whose names come from a per-user
 * registry key, and logging the registration outcome. Small position and text records and a
 * cell-address pattern are declared here. A private disposable puts back a saved message-box mode
 * when it is disposed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace ValsaNix.Services;

public sealed partial class OriginalFormComRunner
{
    public static bool BindDropsCoveredCells { get; set; } = true;
    public static HashSet<int> CoveredCellLists { get; } = new();

    internal static void SetColor(dynamic hwp, int color)
    {
        var cs = hwp.CreateAction("CharShape");
        dynamic item = cs.CreateSet();
        // The parameter set is filled with defaults before only TextColor is overridden, so the
        // other character attributes keep their default values. A false Execute becomes an
        // exception.
        cs.GetDefault(item);
        item.SetItem("TextColor", color);
        if (!(bool)cs.Execute(item)) throw new InvalidOperationException("CharShape failed");
    }

    /// <summary>
    /// True only when some module name was registered, meaning the failure text is null.
    /// </summary>
    internal static bool RegisterExistingSecurityModule(dynamic hwp) => RegisterSecurityModule(hwp) == null;

    /// <summary>이미 OS 에 등록된 보안 모듈 이름으로 모듈을 등록한다. null 이면 등록 답이 참.</summary>
    internal static string? RegisterSecurityModule(dynamic hwp)
    {
        using var key = Registry.CurrentUser.OpenSubKey(@"Software\HNC\HwpAutomation\Modules");
        var names = key?.GetValueNames() ?? System.Array.Empty<string>();
        // A missing key gives an empty name list, so this message is returned instead of null.
        if (names.Length == 0) return "레지스트리에 모듈 없음";
        var failed = new List<string>();
        foreach (var name in names)
        {
            var path = key?.GetValue(name) as string;
            if (path is null || !File.Exists(path)) { failed.Add(name + ": DLL 없음"); continue; }
            // Only the name is passed; the path is used just to check that the DLL exists. The
            // first name that answers true ends the loop, and later names are not tried.
            try { if ((bool)hwp.RegisterModule("FilePathCheckDLL", name)) return null; failed.Add(name + ": false"); }
            catch (Exception ex) { failed.Add(name + ": " + ex.GetType().Name + " " + ex.Message); }
        }
        return string.Join("; ", failed);
    }

    internal static void RegisterSecurityModuleLogged(dynamic hwp, string where)
    {
        string? failure = RegisterSecurityModule(hwp);
        if (failure == null) return;
        // 답이 전부 false 면 이미 등록된 같은 모듈 이름을 다시 등록한 것으로 본다.
        var alreadyRegistered = failure.Split("; ").All(p => p.EndsWith(": false", StringComparison.Ordinal));
        var msg = $"한컴 파일 접근 보안 모듈: 등록 답이 성공이 아님({where}) — {failure}";
        if (alreadyRegistered) ComLog.Info(msg + " (이미 등록된 인스턴스로 봄)");
        else ComLog.Warn(msg);
    }

    internal sealed record Position(int List, int Para, int Offset);
    internal sealed record TextPart(Position Position, string Text);

    private static readonly Regex CellAddress = new(@"^\(([A-Z]+)(\d+)\)");

    private sealed class RestoreMode : IDisposable
    {
        private readonly dynamic hwp;
        private readonly int? previous;

        public RestoreMode(dynamic hwp, int? previous)
        {
            this.hwp = hwp;
            this.previous = previous;
        }

        public void Dispose()
        {
            // A null previous mode means nothing is restored. COM and binder errors are swallowed
            // so that Dispose does not throw.
            if (previous is not int saved) return;
            try { hwp.SetMessageBoxMode(saved); }
            catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { }
        }
    }
}
