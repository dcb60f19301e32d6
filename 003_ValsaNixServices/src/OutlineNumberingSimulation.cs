/*
 * Previews outline edits on a throwaway copy of a Hangul document opened on a separate desktop,
 * and reports for each edit whether its numbering took effect. Run starts one STA worker thread
 * that creates the desktop, switches to it, opens an owned COM instance from the XML and applies
 * each edit through HwpComService. The caller blocks on Join, closes the desktop and then rethrows
 * any error the worker captured; results cross threads only through captured locals read after
 * Join.
 */
using System.Runtime.InteropServices;

namespace ValsaNix.Services;

/// <summary>숨은 데스크톱에서 한글 사본에 개요 편집을 미리 적용해 보고, 번호를 적용하지 못한 편집과 그 까닭을 돌려줍니다.</summary>
internal static class OutlineNumberingSimulation
{
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern nint CreateDesktop(string name, nint device, nint mode, uint flags, uint access, nint security);

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool SetThreadDesktop(nint desktop);

    [DllImport("user32.dll")]
    internal static extern bool CloseDesktop(nint desktop);

    /// <summary>
    /// Maps each edit Id to null when numbering was kept or applied, and otherwise to the skip
    /// reason recorded for numbering. A later edit with the same Id overwrites the earlier entry.
    /// </summary>
    internal static Dictionary<string, string> Run(string xml, IReadOnlyList<OutlineEdit> edits, Action<string>? trace = null)
    {
        if (string.IsNullOrWhiteSpace(xml)) throw new InvalidOperationException("번호 모의 계산용 문서를 읽지 못했습니다.");
        Dictionary<string, string>? result = null;
        Exception? error = null;
        nint desktop = 0;
        var thread = new Thread(() =>
        {
            desktop = CreateDesktop("BckHwpHidden", 0, 0, 0, 0x10000000, 0);
            dynamic? hwp = null;
            try
            {
                // A failure here aborts before any COM instance exists, so the finally block has
                // nothing to release.
                if (desktop == 0 || !SetThreadDesktop(desktop))
                    throw new InvalidOperationException("번호 모의 계산용 데스크톱을 열지 못했습니다.");
                hwp = OriginalFormComRunner.CreateOwnedInstance();
                hwp.XHwpWindows.Item(0).Visible = false;
                OriginalFormComRunner.RegisterExistingSecurityModule(hwp);
                if (Convert.ToInt32(hwp.SetTextFile(xml, "HWPML2X", "")) == 0)
                    throw new InvalidOperationException("번호 모의 계산용 사본을 만들지 못했습니다.");
                result = new Dictionary<string, string>();
                foreach (var edit in edits)
                {
                    var done = new List<string>();
                    var skipped = new List<(string Key, string Reason)>();
                    HwpComService.ApplyOne(hwp, edit, done, skipped);
                    trace?.Invoke($"preview {edit.Id}: expected={edit.NumberLabel}, actual={HwpComService.OutlineNumberLabel(hwp, edit.Paragraph)}, applied={string.Join(',', done)}, skipped={string.Join(',', skipped)}");
                    result[edit.Id] = edit.Numbering == "keep" || done.Contains("numbering")
                        ? null
                        : skipped.FirstOrDefault(s => s.Key == "numbering").Reason ?? "numbering-unavailable";
                }
            }
            catch (Exception ex) { error = ex; }
            finally
            {
                if (hwp is not null)
                {
                    // Errors while clearing or quitting are swallowed so the COM reference is
                    // still released.
                    try { hwp.Clear(1); hwp.Quit(); } catch { }
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(hwp);
                }
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (desktop != 0) CloseDesktop(desktop);
        if (error is not null) throw new InvalidOperationException("번호 모의 계산 실패 — 적용하지 않았습니다.", error);
        return result ?? throw new InvalidOperationException("번호 모의 계산 결과가 없습니다.");
    }
}
