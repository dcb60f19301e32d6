/*
 * Converts an HWP file to HWPX through a COM-automated instance, and opens HWPX copies in owned
 * instances. ConvertToHwpx hashes the source, copies it into the working directory, checks the
 * copy's hash, opens the copy through OpenAnswering, saves it as HWPX, then tears down the
 * instance. It then checks the output's header and that the source's hash has not changed.
 * OpenOwnedCopy retries on certain COM errors and releases each failed instance through
 * ReleaseFailedOpen.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace ValsaNix.Services;

public sealed partial class OriginalFormComRunner
{
    public const int MessageBoxFirstButton = 0x11011;

    /// <summary>
    /// Sets the message box mode to MessageBoxFirstButton only for the Open call and restores the
    /// previous mode in finally, even if Open throws; if reading the old mode fails, old stays 0
    /// and 0 is restored.
    /// </summary>
    public static bool OpenAnswering(object hwpObject, string path, string format)
    {
        dynamic app = hwpObject;
        int old = 0;
        try { old = (int)app.SetMessageBoxMode(MessageBoxFirstButton); }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException || ex is Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { }

        try { return (bool)app.Open(path, format, ""); }
        finally
        {
            try { app.SetMessageBoxMode(old); }
            catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException || ex is Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { }
        }
    }

    public static (string Path, string SourceHash) ConvertToHwpx(string source, string directory)
    {
        // Fails before any file is touched when the caller is not on an STA thread.
        if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA) throw new InvalidOperationException("COM requires STA");

        source = Path.GetFullPath(source);
        if (!string.Equals(Path.GetExtension(source), ".hwp", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("HWP required");

        Directory.CreateDirectory(directory);

        // This hash is compared against the copy and the final source, and is the hash returned.
        string start = OriginalFormReader.Hash(source);
        string copy = Path.Combine(directory, "source.hwp");
        string output = Path.Combine(directory, Path.GetFileNameWithoutExtension(source) + ".hwpx");

        // The COM instance only ever works on this copy in the working directory, never on the
        // source path.
        using (var input = OriginalFormReader.OpenShared(source))
        using (var stream = new FileStream(copy, FileMode.Create)) input.CopyTo(stream);

        if (OriginalFormReader.Hash(copy) != start) throw new InvalidDataException("Original changed while copying");

        dynamic app = null;
        try
        {
            app = CreateOwnedInstance();
            app.XHwpWindows.Item(0).Visible = false;

            RegisterExistingSecurityModule(app);

            // The open format comes from HancomFiles.Detect run on the copy.
            if (!OpenAnswering(app, copy, HancomFiles.Detect(copy).OpenFormat)) throw new IOException("Could not open the HWP copy");
            if (!(bool)app.SaveAs(output, "HWPX", "")) throw new IOException("Could not save the HWPX copy");
            app.Clear(1);
        }
        finally
        {
            // Teardown errors are swallowed so they cannot replace an exception thrown from the
            // try block.
            if (app != null)
            {
                try
                {
                    app.Clear(1);
                    app.Quit();
                }
                catch { }

                try { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(app); }
                catch { }
            }
        }

        File.Delete(copy);

        var header = new byte[4];
        // ReadExactly throws if the output is shorter than four bytes; the bytes must match the
        // fixed signature below.
        using (var stream = File.OpenRead(output)) stream.ReadExactly(header);
        if (!header.AsSpan().SequenceEqual(new byte[] { 0x50, 0x4B, 0x03, 0x04 })) throw new InvalidDataException("Converted copy is not HWPX");

        string final = OriginalFormReader.Hash(source);
        if (final != start) throw new InvalidDataException("Original changed during conversion");

        return (output, start);
    }

    internal static object OpenOwnedCopy(string copy, bool visible = false)
    {
        // Up to three attempts: on the listed HRESULTs it sleeps 800 ms after x=0 and 1600 ms
        // after x=1; at x=2 the filter fails, so the general catch releases the instance and
        // rethrows.
        for (int x = 0; ; x++)
        {
            object owner = null;
            try
            {
                owner = CreateOwnedInstance();
                dynamic app = owner;
                app.XHwpWindows.Item(0).Visible = visible;
                RegisterExistingSecurityModule(owner);

                if (!OpenAnswering(owner, copy, "HWPX")) throw new IOException("Could not open original copy");
                return owner;
            }
            catch (System.Runtime.InteropServices.COMException ex) when (x < 2 && (ex.HResult == unchecked((int)0x80010108) || ex.HResult == unchecked((int)0x80010105) || ex.HResult == unchecked((int)0x800706BE)))
            {
                ReleaseFailedOpen(owner);
                Thread.Sleep(800 << x);
            }
            catch
            {
                ReleaseFailedOpen(owner);
                throw;
            }
        }
    }

    private static void ReleaseFailedOpen(object owner)
    {
        // Owner is null when CreateOwnedInstance itself threw.
        if (owner == null) return;

        try { dynamic app = owner; app.Clear(1); app.Quit(); }
        catch { }

        try { Marshal.FinalReleaseComObject(owner); }
        catch { }
    }
}
