/*
 * Hashes the current user's SID and session ID into a key, then names the pipe and mutex the host
 * and proxy share from it, so each session gets its own channel and lock.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace ZalreRel.Mcp;

/// <summary>
/// 호스트와 MCP proxy가 함께 사용하는 세션별 IPC/단일 실행 경계 계산 규칙.
/// </summary>
public static class McpHostIdentity
{
    public const int ProxyRevision = 11;
    /// <summary>
    /// Computed once, on first use of the class, and reused.
    /// </summary>
    public static string Key { get; } = ComputeKey();
    public static string PipeName => $"bckhwp-mcp-host-{Key}";
    public static string MutexName => $@"Local\TalsaLor-{Key}";
    public static string DeployMarker => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ZalreRel", "BckHWP", "deploying");

    private static string ComputeKey()
    {
        var sid = WindowsIdentity.GetCurrent().User!.Value;
        var session = Process.GetCurrentProcess().SessionId;
        var input = $"{sid}:{session}";
        // Hex of a SHA-256 hash is 64 characters; only the first 24 are kept.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input))).Substring(0, 24);
    }
}
