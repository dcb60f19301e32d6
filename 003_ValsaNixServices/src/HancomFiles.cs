/*
 * Identifies a Hancom document's real format by reading its bytes rather than trusting the
 * extension, checks ZIP-based files for damage by recomputing each entry's CRC, and converts
 * Hancom documents to HWP, HWPX or PDF through a hidden Hancom instance that each call owns.
 * Detect is the common first step: DescribeDamage and Convert both call it and branch on its
 * Format string. Convert copies the source into a per-call temp folder and saves there, through
 * RunPrivate or HiddenPdfConversion for PDF. It then verifies the output and only afterwards moves
 * it to the destination. RunPrivate keeps the COM object on its own STA thread, and on timeout it
 * kills only the Hwp processes that appeared while it was starting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace ValsaNix.Services;

/// <summary>
/// 한글 문서가 실제로 어떤 형식인지(확장자가 아니라 파일 안을 읽어) 판별하고, 형식에 맞는 확장자를 알려 준다.
/// </summary>
public static class HancomFiles
{
    internal const string Hwp3Detail = "HWP 3.x 옛 형식";

    /// <summary>파일 안을 읽어 형식을 판별한다. (한글 없이 돌아간다.)</summary>
    public static FileFormatInfo Detect(string path)
    {
        // Normalizing first makes the path stored in FileFormatInfo and shown in errors absolute,
        // and DescribeDamage and Convert reopen exactly that path.
        path = Path.GetFullPath(path);
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("파일이 없습니다: " + path, path);
        }

        string extension = Path.GetExtension(path).ToLowerInvariant();
        using FileStream file = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        byte[] head = new byte[8];
        // Short files are allowed. A 3-byte file gives headRead 3 and a 6-character magicHex, so
        // none of the longer prefix checks match. An empty file gives headRead 0 and ends as "빈
        // 파일".
        int headRead = file.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
        string magicHex = System.Convert.ToHexString(head, 0, headRead);
        // Every branch below reads from offset 0: the OLE scan, ZipArchive and the HWPML sample
        // all start at the beginning of the file.
        file.Position = 0;

        if (magicHex.StartsWith("D0CF11E0A1B11AE1", StringComparison.Ordinal))
        {
            // HWP 5.0 바이너리와 doc·xls 등은 같은 OLE 그릇을 쓴다. 그래서 머리만 보지 않고
            // 파일 안에서 서명 "HWP Document File"을 찾는다.
            byte[] signature = Encoding.ASCII.GetBytes("HWP Document File");
            // The scan walks the whole file in 4 MiB reads, so a large OLE file without the
            // signature is read to its end before it is reported as "OLE".
            byte[] window = new byte[4 * 1024 * 1024];
            bool found = false;
            int filled = 0;
            while (true)
            {
                int got = file.Read(window, filled, window.Length - filled);
                if (got <= 0)
                {
                    break;
                }

                int total = filled + got;
                if (window.AsSpan(0, total).IndexOf(signature) >= 0)
                {
                    found = true;
                    break;
                }

                // 오버랩: 경계에 걸린 서명도 놓치지 않게 뒤쪽 꼬리를 앞으로 옮긴다.
                filled = Math.Min(signature.Length - 1, total);
                // The signature is 17 bytes, so after a miss the last 16 bytes move to the front.
                // The first pass reads up to 4,194,304 bytes, and the next asks for at most
                // 4,194,288 after that tail.
                Array.Copy(window, total - filled, window, 0, filled);
            }

            // Only the signature decides. An OLE container without it becomes "OLE", which
            // DescribeDamage reports as a problem and Convert rejects.
            return new FileFormatInfo(path, extension, found ? "HWP" : "OLE",
                found ? "HWP 5 바이너리(OLE)" : "HWP가 아닌 OLE 파일(doc·xls 등)");
        }

        if (magicHex.StartsWith("504B0304", StringComparison.Ordinal))
        {
            // With leaveOpen, the outer using stays the stream's only owner. A ZIP whose directory
            // can't be parsed throws InvalidDataException and is reported as a broken ZIP instead
            // of failing the call.
            try
            {
                using ZipArchive zip = new(file, ZipArchiveMode.Read, leaveOpen: true);
                string? mime = null;
                ZipArchiveEntry? entry = zip.GetEntry("mimetype");
                if (entry != null)
                {
                    using StreamReader reader = new(entry.Open(), Encoding.ASCII);
                    mime = reader.ReadToEnd().Trim();
                }

                // Only this exact trimmed mimetype text marks HWPX. A ZIP with no mimetype entry,
                // or with another value, is plain "ZIP", and the value appears in the detail when
                // there is one.
                if (mime == "application/hwp+zip")
                {
                    return new FileFormatInfo(path, extension, "HWPX", "HWPX(ZIP, application/hwp+zip)");
                }

                return new FileFormatInfo(path, extension, "ZIP",
                    mime == null ? "HWPX가 아닌 ZIP 파일" : "HWPX가 아닌 ZIP 파일(" + mime + ")");
            }
            catch (InvalidDataException)
            {
                return new FileFormatInfo(path, extension, "ZIP", "깨진 ZIP 파일");
            }
        }

        if (magicHex.StartsWith("25504446", StringComparison.Ordinal))
        {
            return new FileFormatInfo(path, extension, "PDF", "PDF");
        }

        // HWP 3.0 옛 바이너리: 머리에 "HWP Document File V3" 서명이 있다.
        if (magicHex.StartsWith("48575020446F6375", StringComparison.Ordinal))
        {
            // The 8-byte prefix only picks candidates. Reading 32 bytes and trimming trailing NUL,
            // space and 0x1A lets the full version text be confirmed and shown. A mismatch falls
            // through to the HWPML and unknown checks.
            byte[] magic = new byte[32];
            int magicRead = file.ReadAtLeast(magic, magic.Length, throwOnEndOfStream: false);
            file.Position = 0;
            string signature = Encoding.ASCII.GetString(magic, 0, magicRead).TrimEnd('\0', ' ', '\x1A');
            if (signature.StartsWith("HWP Document File V3", StringComparison.Ordinal))
            {
                return new FileFormatInfo(path, extension, "HWP", "HWP 3.x 옛 형식(" + signature + ")");
            }
        }

        // The position is back at 0 here, so the sample is the first min(length, 4096) bytes; a
        // 1,000-byte file reads all 1,000.
        byte[] sample = new byte[Math.Min(file.Length, 4096)];
        int read = file.ReadAtLeast(sample, sample.Length, throwOnEndOfStream: false);
        string head16 = Encoding.UTF8.GetString(sample, 0, read);
        if (head16.Contains("<HWPML", StringComparison.OrdinalIgnoreCase))
        {
            return new FileFormatInfo(path, extension, "HWPML", "HWPML(XML)");
        }

        return new FileFormatInfo(path, extension, "UNKNOWN",
            headRead == 0 ? "빈 파일" : "알 수 없는 형식(파일 머리 " + magicHex + ")");
    }

    /// <summary>
    /// 열린다고 멀쩡한 것은 아니다: 머리만 멀쩡하고 안쪽 항목을 읽을 수 없는 파일도 있다. 그래서 열기 전에
    /// 구조를 끝까지 읽어 손상을 찾는다. 건강하면 null.
    /// </summary>
    public static string? DescribeDamage(string path)
    {
        FileFormatInfo info = Detect(path);
        // UNKNOWN and OLE files return their detail as the problem. HWP binaries, HWPML and PDF
        // get no structural check and count as healthy.
        if (info.Format is "UNKNOWN" or "OLE")
        {
            return info.Detail;
        }

        if (info.Format is not ("ZIP" or "HWPX"))
        {
            return null;
        }

        using FileStream file = new(info.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        try
        {
            using ZipArchive zip = new(file, ZipArchiveMode.Read);
            List<string> bad = new();
            // Every entry is read to its end even after earlier failures, so the message counts
            // all bad entries, not just the first.
            foreach (ZipArchiveEntry entry in zip.Entries)
            {
                // 항목을 끝까지 읽고 CRC까지 직접 대조한다: 못 읽거나 값이 다르면 손상으로 본다.
                try
                {
                    using Stream content = entry.Open();
                    if (Crc32(content) != entry.Crc32)
                    {
                        bad.Add(entry.FullName);
                    }
                }
                catch (InvalidDataException)
                {
                    bad.Add(entry.FullName);
                }
            }

            if (bad.Count > 0)
            {
                // At most five names are listed. With 8 bad entries the first five are shown,
                // followed by " …".
                return $"파일이 손상되었습니다. ZIP 항목 {zip.Entries.Count}개 중 {bad.Count}개를 읽을 수 없습니다({string.Join(", ", bad.Take(5))}{(bad.Count > 5 ? " …" : "")}). 정상 사본이나 이전 판을 쓰세요.";
            }

            // An intact ZIP that isn't HWPX still returns its detail, so only an intact HWPX
            // yields null from this branch.
            return info.Format == "ZIP" ? info.Detail : null;
        }
        catch (InvalidDataException)
        {
            // Reached when the archive's entry list itself can't be read, before any entry is
            // checked.
            return "파일이 손상되었습니다. ZIP 목차를 읽을 수 없습니다. 정상 사본이나 이전 판을 쓰세요.";
        }
    }

    /// <summary>
    /// Builds a 256-entry lookup for the reflected CRC-32 that ZipArchiveEntry.Crc32 holds. It is
    /// computed once, and each entry is its index run through eight shift-and-xor steps.
    /// </summary>
    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(i =>
    {
        uint c = (uint)i;
        for (int k = 0; k < 8; k++)
        {
            c = (c & 1) != 0 ? 0xEDB88320 ^ c >> 1 : c >> 1;
        }

        return c;
    }).ToArray();

    private static uint Crc32(Stream stream)
    {
        // Starting from all ones and inverting at the end is the usual CRC-32 conditioning. An
        // empty stream gives 0, which matches an empty entry's stored CRC.
        uint crc = 0xFFFFFFFF;
        byte[] buffer = new byte[81920];
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            for (int i = 0; i < read; i++)
            {
                // Each byte selects a table entry with the low 8 bits of the running value, and
                // that entry is xor-ed into the value shifted right by 8.
                crc = CrcTable[(crc ^ buffer[i]) & 0xFF] ^ crc >> 8;
            }
        }

        return ~crc;
    }

    /// <summary>변환 결과는 원본 옆에 같은 이름, 형식에 맞는 확장자로 만든다.</summary>
    public static string SuggestedPath(FileFormatInfo info)
    {
        // A null ExpectedExtension returns the source path itself; otherwise only the extension
        // changes, and the folder and file name stay the same.
        string? target = info.ExpectedExtension;
        return target == null ? info.Path : Path.ChangeExtension(info.Path, target);
    }

    /// <summary>
    /// 한글 문서(HWP/HWPX/HWPML)를 한글의 저장 기능으로 HWP, HWPX 또는 PDF로 바꾼다. 원본은 건드리지 않고
    /// 그 사본만 연다. 기존 출력 파일은 덮어쓰지 않는다(overwrite는 명시적으로 허락받을 때만 true).
    /// </summary>
    public static FileConversion Convert(string source, string to, string? output, bool overwrite,
        int timeoutSeconds = 120, string pdfMethod = "ms-print")
    {
        FileFormatInfo info = Detect(source);
        // Anything Detect doesn't classify as a Hancom document, including OLE files and plain
        // ZIPs, is refused before any Hancom work starts.
        if (info.Format is not ("HWP" or "HWPX" or "HWPML"))
        {
            throw new InvalidDataException("한글 문서가 아닙니다: " + info.Path + " (" + info.Detail + ")");
        }

        // Case, surrounding spaces and a leading dot are ignored, so " .Pdf " becomes "PDF".
        string format = (to.Trim().TrimStart('.').ToUpperInvariant()) switch
        {
            "HWP" => "HWP",
            "HWPX" => "HWPX",
            "PDF" => "PDF",
            _ => throw new ArgumentException("지원하지 않는 변환 형식입니다: '" + to + "' (hwp, hwpx, pdf)"),
        };
        if (pdfMethod is not ("ms-print" or "saveas"))
        {
            throw new ArgumentException("pdfMethod는 ms-print 또는 saveas입니다.");
        }

        if (timeoutSeconds <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(timeoutSeconds));
        }

        // By default the output keeps the folder and name with a new extension, so
        // D:\docs\plan.hwpx with "pdf" becomes D:\docs\plan.pdf. HWP to HWP with no output
        // therefore targets the source itself, which the existence check below blocks unless
        // overwrite is true.
        string destination = Path.GetFullPath(output ?? Path.ChangeExtension(info.Path, "." + format.ToLowerInvariant()));
        // The destination must classify as the requested format by HwpComService.SaveFormat, so an
        // explicit output can't disagree with the target format.
        if (!string.Equals(HwpComService.SaveFormat(destination), format, StringComparison.Ordinal))
        {
            throw new ArgumentException("출력 파일 확장자가 " + format + " 형식과 다릅니다: " + destination);
        }

        if (File.Exists(destination) && !overwrite)
        {
            throw new IOException(
                "출력 파일이 이미 있습니다: " + destination + ". 덮어쓰려면 overwrite:true를 주세요(사용자가 고친 파일일 수 있으니 먼저 확인하세요).");
        }

        // 결과는 먼저 임시 디렉터리에 만든다.
        string work = Path.Combine(Path.GetTempPath(), "JalveRa", "convert", Guid.NewGuid().ToString("N"))!;
        // The GUID folder is unique per call, so parallel conversions never share the copy or the
        // temp output, and CreateNew can expect no existing file.
        Directory.CreateDirectory(work);
        try
        {
            // 한글이 원본 파일을 잡거나 안에 쓰지 않도록 임시 디렉터리에 복사하고 그 사본만 연다.
            string copy = Path.Combine(work, "source" + info.ExpectedExtension);
            // The share flags let the source be read even while another program holds it open for
            // writing.
            using (FileStream reader = new(info.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (FileStream writer = new(copy, FileMode.CreateNew))
            {
                reader.CopyTo(writer);
            }

            string temp = Path.Combine(work, "output." + format.ToLowerInvariant());
            Stopwatch watch = Stopwatch.StartNew();
            // This stays null until Open succeeds. A 5,000 ms run with openMs 1,200 records 1,200
            // and 3,800. For PDF or a failed open, the whole elapsed time goes into the second
            // figure.
            long? openMs = null;
            try
            {
                if (format == "PDF")
                {
                    HiddenPdfConversion.Run(copy, info.OpenFormat, temp, pdfMethod, timeoutSeconds);
                }
                else
                {
                    // The delegate runs on RunPrivate's worker thread. openMs is written there and
                    // read here only after RunPrivate returns or throws.
                    RunPrivate(delegate(dynamic hwp)
                    {
                        if (!hwp.Open(copy, info.OpenFormat, ""))
                        {
                            throw new IOException("한글이 원본 사본을 열지 못했습니다: " + info.Path);
                        }

                        openMs = watch.ElapsedMilliseconds;
                        if (!hwp.SaveAs(temp, format, ""))
                        {
                            throw new IOException(format + " 저장에 실패했습니다.");
                        }

                        // 문서를 버리고 닫아, 종료할 때 저장 여부를 묻지 않게 한다.
                        hwp.Clear(1);
                    }, timeoutSeconds, Path.GetFileName(info.Path) + " → " + format);
                }
            }
            catch (Exception error)
            {
                // Failures are also timed, with the exception type name, and are then rethrown
                // unchanged.
                HancomTimings.Record("convert", info.Format + "→" + format, new FileInfo(copy).Length,
                    HancomTimings.SizeOf(temp), openMs, watch.ElapsedMilliseconds - openMs.GetValueOrDefault(), null, false, error.GetType().Name);
                throw;
            }

            HancomTimings.Record("convert", info.Format + "→" + format, new FileInfo(copy).Length, HancomTimings.SizeOf(temp),
                openMs, watch.ElapsedMilliseconds - openMs.GetValueOrDefault(), null, true);

            // Verification happens in the temp folder, so a bad save never replaces an existing
            // destination file.
            HwpComService.VerifySavedFormat(temp, format);
            try
            {
                // The move is the only step that touches the destination. If it fails while a
                // destination file exists, the error is rewrapped with a hint to close that file.
                File.Move(temp, destination, overwrite);
            }
            catch (IOException error) when (File.Exists(destination))
            {
                // 한글 등이 출력 파일을 잡고 있을 수 있다.
                throw new IOException("출력 파일을 바꾸지 못했습니다(한글에 열려 있으면 닫은 뒤 다시): " + destination + " — " + error.Message, error);
            }

            // The duration is rounded to one decimal, so 12.36 s becomes 12.4. The PDF method is
            // reported only for PDF output.
            return new FileConversion(info.Path, info.Format, destination, format, new FileInfo(destination).Length,
                Math.Round(watch.Elapsed.TotalSeconds, 1), format == "PDF" ? pdfMethod : null);
        }
        finally
        {
            try
            {
                // Cleanup errors are swallowed so they can't replace the conversion's result or
                // its exception.
                Directory.Delete(work, true);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// 사용자의 한글 창과 무관한 전용 COM 인스턴스를 STA 스레드에서 띄워 작업을 돌린다.
    /// 시간 안에 끝나지 않으면 이 호출이 띄운 한글만 종료한다.
    /// </summary>
    private static void RunPrivate(Action<dynamic> work, int timeoutSeconds, string label)
    {
        // Carries the worker thread's exception back to the calling thread, which rethrows it
        // after Join.
        Exception? failure = null;
        // This starts true, so the timeout message adds the security-module hint only when
        // registration actually returned false.
        bool securityRegistered = true;
        // 이 호출이 띄운 한글만 정리 대상으로 삼는다 — 이미 떠 있던 사용자 인스턴스는 건드리지 않는다.
        HashSet<int> started = new();
        // Any Hwp process ID seen after instance creation but missing from this snapshot is
        // counted as started by this call.
        HashSet<int> before = Process.GetProcessesByName("Hwp").Select(p => p.Id).ToHashSet();
        Thread thread = new(() =>
        {
            dynamic? hwp = null;
            try
            {
                hwp = OriginalFormComRunner.CreateOwnedInstance();
                // Locked because the calling thread reads started on timeout while this thread may
                // still be filling it.
                lock (started)
                {
                    foreach (Process candidate in Process.GetProcessesByName("Hwp"))
                    {
                        if (!before.Contains(candidate.Id))
                        {
                            started.Add(candidate.Id);
                        }
                    }
                }

                // 생성 직후 창을 감춘다.
                hwp.XHwpWindows.Item(0).Visible = false;
                // The registration result only shapes the timeout message; work runs either way.
                securityRegistered = OriginalFormComRunner.RegisterExistingSecurityModule(hwp);
                work(hwp);
            }
            catch (Exception error)
            {
                failure = error;
            }
            finally
            {
                // Clear, Quit and the release are guarded separately, so a failing Quit still lets
                // the COM reference be released on the thread that created it.
                if (hwp != null)
                {
                    try
                    {
                        // 문서를 버리고 한글을 명시적으로 종료한다.
                        hwp.Clear(1);
                        hwp.Quit();
                    }
                    catch
                    {
                    }

                    try
                    {
                        Marshal.FinalReleaseComObject(hwp);
                    }
                    catch
                    {
                    }
                }
            }
        }) { IsBackground = true, Name = "HancomPrivate" };
        // The COM instance lives on this STA thread. Because the thread is a background thread, a
        // stuck thread doesn't hold the process open.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        if (!thread.Join(TimeSpan.FromSeconds(timeoutSeconds)))
        {
            // 떠 있는 한컴 창 제목으로 멈춘 이유를 알려 준다.
            int[] spawned;
            lock (started)
            {
                // A copy taken under the lock gives the window listing and the kill loop the same
                // stable list of IDs.
                spawned = started.ToArray();
            }

            string windows = HancomWindows.Describe(HancomWindows.List(spawned));
            // 이 호출이 띄운 한글만 종료한다 — 사용자가 쓰던 인스턴스는 started에 없다.
            foreach (int pid in spawned)
            {
                try
                {
                    Process.GetProcessById(pid).Kill();
                }
                catch
                {
                    // 이미 끝났으면 무시한다.
                }
            }

            // The message combines the window titles, the security hint when registration failed,
            // and whether any spawned instance existed to kill.
            throw new TimeoutException($"한컴이 {timeoutSeconds}초 안에 응답하지 않았습니다({label}). {windows} " +
                (securityRegistered ? "" : "한글 보안 모듈이 등록되지 않아 「접근 허용」 창에서 멈췄을 수 있습니다(HKCU\\Software\\HNC\\HwpAutomation\\Modules). ") +
                (spawned.Length > 0
                    ? "변환용으로 띄운 한글은 종료했습니다. 사용자 한글 창은 건드리지 않았습니다."
                    : "변환용 한글이 시작되지 않았습니다. 한글이 다른 대화상자에서 멈춰 있지 않은지 확인하세요."));
        }

        // Only this start-up failure is translated; every other captured failure is rethrown as it
        // is below.
        if (failure is COMException comError && comError.HResult == -2146959355)
        {
            // CO_E_SERVER_EXEC_FAILURE — 한글 서버를 띄우지 못했다. 원인을 짚어 준다.
            throw new InvalidOperationException("한컴을 시작하지 못했습니다(CO_E_SERVER_EXEC_FAILURE). 한글이 멈춰 있거나 종료 중일 수 있습니다. " + HancomWindows.Describe(HancomWindows.List()), comError);
        }

        if (failure != null)
        {
            throw failure;
        }
    }
}
