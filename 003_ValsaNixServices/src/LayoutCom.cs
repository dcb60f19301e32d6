/*
 * Times every call made through a dynamic COM handle. Each wrapper gets a start value from
 * ComTally.Start, makes one call, and reports to ComTally.Stop in a finally block under a kind
 * string, so calls that throw are still tallied. Keys match the call name, with two exceptions:
 * Run adds the action name and BlockText uses a key of its own. Step times a whole lambda as one
 * entry.
 */
using System;
using System.Collections.Concurrent;

namespace ValsaNix.Services;

/// <summary>
/// COM 경계에서 한컴 API를 호출하는 정적 래퍼. dynamic 기반.
///   한 번의 COM 호출에 소요된 시각을 ComTally에 누적한다.
/// </summary>
public static class LayoutCom
{
    public static bool SetPos(dynamic h, int list, int para, int pos)
    {
        long t0 = ComTally.Start();
        // If the COM result cannot be cast to bool, the exception still passes through the
        // finally, so the time is recorded.
        try { return (bool)h.SetPos(list, para, pos); }
        finally { ComTally.Stop("SetPos", t0); }
    }

    public static void GetPos(dynamic h, out int list, out int para, out int pos)
    {
        long t0 = ComTally.Start();
        try { h.GetPos(out list, out para, out pos); }
        finally { ComTally.Stop("GetPos", t0); }
    }

    public static bool Run(dynamic h, string action)
    {
        long t0 = ComTally.Start();
        // The key includes the action, so "Run:" plus each distinct action string gets its own
        // count and time.
        try { return (bool)h.HAction.Run(action); }
        finally { ComTally.Stop("Run:" + action, t0); }
    }

    public static void KeyIndicator(dynamic h, out int seccnt, out int secno, out int prnpageno, out int colno, out int line, out int pos, out short over, out string ctrlname)
    {
        long t0 = ComTally.Start();
        try { h.KeyIndicator(out seccnt, out secno, out prnpageno, out colno, out line, out pos, out over, out ctrlname); }
        finally { ComTally.Stop("KeyIndicator", t0); }
    }

    public static bool MovePos(dynamic h, int moveId, int para, int pos)
    {
        long t0 = ComTally.Start();
        try { return (bool)h.MovePos(moveId, para, pos); }
        finally { ComTally.Stop("MovePos", t0); }
    }

    public static int PageCount(dynamic h)
    {
        long t0 = ComTally.Start();
        try { return (int)h.PageCount; }
        finally { ComTally.Stop("PageCount", t0); }
    }

    public static string GetPageText(dynamic h, int page, int option)
    {
        long t0 = ComTally.Start();
        // A null page text becomes "", so callers never receive null from this method.
        try { return (string)h.GetPageText(page, option) ?? ""; }
        finally { ComTally.Stop("GetPageText", t0); }
    }

    public static bool SelectText(dynamic h, int spara, int spos, int epara, int epos)
    {
        long t0 = ComTally.Start();
        try { return (bool)h.SelectText(spara, spos, epara, epos); }
        finally { ComTally.Stop("SelectText", t0); }
    }

    /// <summary>BlockText는 한컴 GetTextFile로 실제 파일 I/O를 동반합니다 — 별도 키로 측정합니다.</summary>
    public static string BlockText(dynamic h)
    {
        long t0 = ComTally.Start();
        // The time is stored under "GetTextFile" rather than "BlockText", which keeps this
        // file-backed call apart from the others.
        try { return OriginalFormComRunner.BlockText(h); }
        finally { ComTally.Stop("GetTextFile", t0); }
    }

    public static int CurrentPage(dynamic info)
    {
        long t0 = ComTally.Start();
        // One is added to the value read, so a reported 0 is returned as 1.
        try { return (int)info.CurrentPage + 1; }
        finally { ComTally.Stop("CurrentPage", t0); }
    }

    /// <summary>람다 본문 전체를 한 번의 측정으로 감쌉니다. ToList 등 LINQ 필터 곳곳이 COM인 경로 대응.</summary>
    public static T Step<T>(string kind, Func<T> step)
    {
        long t0 = ComTally.Start();
        // Only work done inside the lambda is timed, so a lazy LINQ query returned without being
        // forced runs later, outside this measurement.
        try { return step(); }
        finally { ComTally.Stop(kind, t0); }
    }
}
