using System;
using System.IO;
using System.Text.Json;

namespace ValsaNix.ViewModels;

/// <summary>
/// 플로팅 도우미의 가벼운 상태 한 조각.
/// LocalApplicationData 아래의 파일 하나에 저장한다. 환경 변수로 다른 경로를 지정할 수 있다.
/// </summary>
public sealed class AssistantState
{
    /// <summary>이 흐름이 묻는 마지막 동의 버전.</summary>
    public const int CurrentConsent = 1;

    public bool AgentCardShown { get; set; }

    /// <summary>
    /// Stays 0 when the file is missing or unreadable, which is below CurrentConsent.
    /// </summary>
    public int Consent { get; set; }

    private static string FilePath
    {
        get
        {
            // An empty variable counts as unset, so only a non-empty value replaces the default
            // path under LocalApplicationData.
            var custom = Environment.GetEnvironmentVariable("JALVERA_ASSISTANT_STATE");
            return string.IsNullOrEmpty(custom)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalreRel", "JalveRa", "assistant-state.json")
                : custom;
        }
    }

    public static AssistantState Load()
    {
        try
        {
            // A file containing only JSON null deserializes to null and also falls back to
            // defaults.
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<AssistantState>(File.ReadAllText(FilePath)) ?? new()
                : new();
        }
        // 손상된 파일은 기본값으로 처리한다.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }

    public void Save()
    {
        try
        {
            // The folder may not exist on first save. Creating an existing folder is harmless.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Write failures are swallowed, so the state may silently not persist.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
