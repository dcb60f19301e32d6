using System;
using System.IO;
using System.Runtime.InteropServices;

namespace ValsaNix.Services;

/// <summary>
/// P/Invoke bindings for the native `hwplayout` library.
/// </summary>
public static class HwpLayoutNative
{
    private const string Dll = "hwplayout";

    [System.Runtime.InteropServices.DllImport(Dll, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private static extern int hwplayout_read(byte[] data, nuint len, out nint output, out nuint outputLength);

    [System.Runtime.InteropServices.DllImport(Dll, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private static extern void hwplayout_free(nint ptr, nuint len);

    [System.Runtime.InteropServices.DllImport(Dll, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private static extern nint hwplayout_version();

    public static string? Version
    {
        get
        {
            try
            {
                var p = hwplayout_version();
                return System.Runtime.InteropServices.Marshal.PtrToStringUTF8(p);
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Passes the HWP bytes to the native reader, copies the returned buffer into
    /// a .NET array and releases the native buffer with `hwplayout_free`.
    ///
    /// - result 1: the buffer holds a UTF-8 error message.
    /// - result 2 or a null pointer: the read failed.
    /// Otherwise the buffer is unpacked into named parts.
    /// Returns null on failure, with <paramref name="fallback"/> giving the reason.
    /// </summary>
    public static HwpxParts.Memory? TryRead(byte[] hwp, out string? fallback)
    {
        IntPtr ptr;
        nuint total;
        int result;
        try
        {
            result = hwplayout_read(hwp, (nuint)hwp.Length, out ptr, out total);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            fallback = "dll 없음 " + ex.GetType().Name;
            return null;
        }
        // Result 2 or a null pointer leaves nothing to copy or free, so the method returns before
        // the try/finally that calls hwplayout_free.
        if (result == 2 || ptr == IntPtr.Zero)
        {
            fallback = $"hwplayout_read {result}";
            return null;
        }
        try
        {
            // checked makes a length above int.MaxValue throw OverflowException instead of
            // wrapping to a negative array size.
            var buf = new byte[checked((int)total)];
            System.Runtime.InteropServices.Marshal.Copy(ptr, buf, 0, buf.Length);
            if (result == 1)
            {
                fallback = System.Text.Encoding.UTF8.GetString(buf);
                return null;
            }
            fallback = null;
            return new HwpxParts.Memory(Unpack(buf));
        }
        finally
        {
            // The native buffer is freed here on every path after a successful call, including the
            // error-message case and when Unpack throws, so it is never leaked or freed twice.
            hwplayout_free(ptr, total);
        }
    }

    /// <summary>
    /// Decodes the `HLR1` packed buffer: an entry count, then for each entry a
    /// length-prefixed UTF-8 name and length-prefixed data.
    /// </summary>
    private static System.Collections.Generic.List<(string Name, byte[] Data)> Unpack(ReadOnlySpan<byte> bytes)
    {
        // Eight bytes are the minimum: four for the magic and four for the entry count.
        if (bytes.Length < 8 || !bytes.Slice(0, 4).SequenceEqual("HLR1"u8))
            throw new InvalidDataException("hwplayout: not HLR1");
        // Counts and lengths are read in machine byte order, so the packed buffer must match the
        // host's endianness.
        int count = (int)BitConverter.ToUInt32(bytes.Slice(4, 4));
        int p = 8;
        var list = new System.Collections.Generic.List<(string, byte[])>(count);
        for (int i = 0; i < count; i++)
        {
            // No bounds check precedes each slice; a truncated buffer throws
            // ArgumentOutOfRangeException, which TryRead does not catch.
            int nl = (int)BitConverter.ToUInt32(bytes.Slice(p, 4)); p += 4;
            string name = System.Text.Encoding.UTF8.GetString(bytes.Slice(p, nl)); p += nl;
            int dl = (int)BitConverter.ToUInt32(bytes.Slice(p, 4)); p += 4;
            var data = bytes.Slice(p, dl).ToArray(); p += dl;
            list.Add((name, data));
        }
        return list;
    }
}
