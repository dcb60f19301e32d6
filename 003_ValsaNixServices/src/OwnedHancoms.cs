/*
 * Keeps two sets of process ids on disk, one text file per pid in a separate folder per set under
 * the user's local application data, so the sets outlast this process. Each file holds the process
 * start time as UTC file time, and a pid counts as recorded only while a running process with that
 * id reports the same start time. Records that fail this check are deleted when checked. I/O and
 * access errors are swallowed, so a failure reads as not recorded.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System;
using System.IO;

namespace ValsaNix.Services;

// 이 프로세스가 직접 띄운 한글을 앱 전용 폴더에 pid별 파일로 기록합니다.
internal static class OwnedHancoms
{
  private static readonly HancomPids Pids = new HancomPids("owned-hancom");

  public static void Add(int pid) => Pids.Add(pid);

  public static void Remove(int pid) => Pids.Remove(pid);

  public static bool Contains(int pid) => Pids.Contains(pid);

  /// <summary>
  /// Only this set can list its members; the started set offers add, remove and lookup only.
  /// </summary>
  public static HashSet<int> List() => Pids.List();
}

internal static class StartedHancoms
{
  private static readonly HancomPids Pids = new HancomPids("started-hancom");

  public static void Add(int pid) => Pids.Add(pid);

  public static void Remove(int pid) => Pids.Remove(pid);

  public static bool Contains(int pid) => Pids.Contains(pid);
}

// pid는 OS가 재사용하므로 시작시각을 함께 적어 두고, 둘이 모두 맞는 것만 기록된 것으로 셉니다.
internal sealed class HancomPids
{
  private readonly string _folderName;

  public HancomPids(string folderName)
  {
    _folderName = folderName;
  }

  private string Folder => Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
    "ZalreRel", "JalveRa", _folderName);

  public void Add(int pid)
  {
    try
    {
      Directory.CreateDirectory(Folder);
      string path = Path.Combine(Folder, pid.ToString() + ".txt");
      // If the start time cannot be read, an empty file is written; Contains then fails to parse
      // it and deletes it, so that pid never counts.
      string text = StartTime(pid)?.ToString() ?? "";
      File.WriteAllText(path, text);
    }
    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
    {
      ComLog.Warn($"MelnotorHWP용 한글({pid})을 기록하지 못했습니다: {ex.Message}");
    }
  }

  public void Remove(int pid)
  {
    try
    {
      File.Delete(Path.Combine(Folder, pid.ToString() + ".txt"));
    }
    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
    {
    }
  }

  public bool Contains(int pid)
  {
    string path = Path.Combine(Folder, pid.ToString() + ".txt");
    try
    {
      if (!File.Exists(path))
        return false;
      // StartTime is a nullable long, so a process that has exited gives null, which never equals
      // the parsed value.
      if (long.TryParse(File.ReadAllText(path), out long recorded) && StartTime(pid) == recorded)
        return true;
      // 시작시각이 맞지 않는 기록은 지웁니다.
      File.Delete(path);
    }
    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
    {
    }
    return false;
  }

  public HashSet<int> List()
  {
    var pids = new HashSet<int>();
    try
    {
      if (!Directory.Exists(Folder))
        return pids;
      foreach (string file in Directory.GetFiles(Folder, "*.txt"))
      {
        // Files whose names are not integers are skipped and left in place; each valid name goes
        // through Contains, which may delete a stale file while listing.
        if (int.TryParse(Path.GetFileNameWithoutExtension(file), out int pid) && Contains(pid))
          pids.Add(pid);
      }
    }
    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
    {
    }
    return pids;
  }

  // 프로세스가 없거나 조회할 수 없으면 null을 돌려줍니다.
  private static long? StartTime(int pid)
  {
    try
    {
      using Process process = Process.GetProcessById(pid);
      // A reused pid belongs to a process started later, so its start time differs and the old
      // record no longer matches.
      return process.StartTime.ToFileTimeUtc();
    }
    catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException || ex is Win32Exception)
    {
      return null;
    }
  }
}
