/*
 * Wraps the Windows DPAPI calls through P/Invoke. Protect passes a description to
 * CryptProtectData, while Unprotect calls CryptUnprotectData. Both share Crypt, which pins the
 * input, reads the output buffer allocated by the system into a managed array, and then frees that
 * buffer.
 */
using System;
using System.Runtime.InteropServices;

namespace ValsaNix.Services;

/// <summary>Windows DPAPI로 봉인하고 연다 — 봉인은 같은 사용자만 연다.</summary>
internal static class Dpapi
{
    public sealed class Failure(string message) : Exception(message);

    /// <summary>
    /// Mirrors the Win32 DATA_BLOB layout: a length and a pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Blob { public int Size; public nint Data; }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref Blob input, string description, nint entropy, nint reserved, nint prompt, int flags, out Blob output);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref Blob input, nint description, nint entropy, nint reserved, nint prompt, int flags, out Blob output);

    [DllImport("kernel32.dll")] private static extern nint LocalFree(nint mem);

    public static byte[] Protect(byte[] data, string description) => Crypt(data, description);

    public static byte[] Unprotect(byte[] data) => Crypt(data, null);

    private static byte[] Crypt(byte[] data, string? protectAs)
    {
        // Pinning keeps the array from moving while the native call reads it through the pointer.
        var pin = GCHandle.Alloc(data, GCHandleType.Pinned);
        try
        {
            var input = new Blob { Size = data.Length, Data = pin.AddrOfPinnedObject() };
            // Flag 1 is CRYPTPROTECT_UI_FORBIDDEN, so no prompt is ever shown. No entropy is
            // passed.
            var ok = protectAs is null
                ? CryptUnprotectData(ref input, 0, 0, 0, 0, 1, out var output)
                : CryptProtectData(ref input, protectAs, 0, 0, 0, 1, out output);
            // Carries the Win32 error code; pin.Free still runs through the outer finally.
            if (!ok) throw new Failure($"DPAPI {Marshal.GetLastWin32Error()}");
            try
            {
                // The output is copied before LocalFree, because DPAPI allocates that buffer and
                // the caller must release it.
                var result = new byte[output.Size];
                Marshal.Copy(output.Data, result, 0, output.Size);
                return result;
            }
            finally { LocalFree(output.Data); }
        }
        finally { pin.Free(); }
    }
}
