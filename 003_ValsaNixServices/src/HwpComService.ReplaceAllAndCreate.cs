/*
 * Adds a replace-all over one open document and the creation of a new document in a freshly
 * launched instance. FindReplaceAll finds the instance and document, sets up the document's find
 * object and runs the replace, briefly clearing the modified flag to detect a change.
 * CreateDocument records the open document keys, starts a new instance and stores its process id
 * in _createdApps. It then polls for a key not seen before, launching once more if none appears.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Melnotor.Automation.JalveRa;
using ValsaNix.Models;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    /// <summary>
    /// CreateDocument also uses this as its poll count per launch: waits of 500 ms, then 300 ms
    /// nine times, give up to 3200 ms.
    /// </summary>
    public const int OutlineNumberingLevels = 10;


    /// <summary>
    /// 문서의 XHwpFind를 직접 구동해 한 번에 찾아 바꿉니다.
    /// FindString/ReplaceString/MatchCase/AllWordForms/UseWildCards/ReplaceMode/
    /// IgnoreMessage/Direction 을 세팅하고 RunAllReplace 를 호출합니다.
    /// 반환은 바꾼 것이 있으면 1, 없으면 0 입니다.
    /// </summary>
    public int FindReplaceAll(HwpDocumentInfo doc, string find, string replace)
        => TraceCom($"FindReplaceAll(find={find.Length}ch, replace={replace.Length}ch)", () =>
        {
            var inst = FindHwpForDocument(doc.Key)
                       ?? throw new InvalidOperationException("HWP 인스턴스를 찾을 수 없습니다.");
            // Only checks that the document exists; the object used below is fetched again through
            // XHwpDocuments.FindItem.
            _ = FindDocument(inst, doc.DocumentId)
                ?? throw new InvalidOperationException($"문서 {doc.DocumentId}을(를) 찾을 수 없습니다.");

            dynamic hwpDoc = ((dynamic)inst.hwp.hwp).XHwpDocuments.FindItem(doc.DocumentId);
            dynamic find2 = hwpDoc.XHwpFind;
            find2.FindString = find;
            find2.ReplaceString = replace;
            find2.MatchCase = false;
            find2.AllWordForms = false;
            find2.UseWildCards = false;
            find2.ReplaceMode = true;
            find2.IgnoreMessage = true;
            find2.Direction = 2;

            int prevModified = (int)hwpDoc.Modified;
            // With the flag zeroed, any nonzero value after the run shows that text changed, even
            // when RunAllReplace returns false.
            hwpDoc.Modified = 0;
            try
            {
                bool ok = (bool)find2.RunAllReplace();
                return ((bool)(ok || hwpDoc.Modified != 0)) ? 1 : 0;
            }
            finally
            {
                // Only a nonzero earlier flag is written back; otherwise the value after the
                // replace stays.
                if (prevModified != 0)
                    hwpDoc.Modified = prevModified;
            }
        });

    public HwpDocumentInfo? CreateDocument()
        => TraceCom("CreateDocument", () =>
        {
        var beforeIds = GetOpenDocuments().Select(d => d.Key).ToHashSet();

        for (int attempt = 0; attempt <= 1; attempt++)
        {
            var inst = new JalveRa(true);
            int newAppPid = AppProcessId(inst);
            // A process id of 0 is not recorded.
            if (newAppPid != 0)
                _createdApps[newAppPid] = 0;

            // 새 문서는 한글 *윈도우 수*가 아니라 *문서가 등장*했는지로 감지한다.
            // 문서가 등장할 때까지 기다려 확실한 경우만 취한다.
            for (int i = 0; i < OutlineNumberingLevels; i++)
            {
                Thread.Sleep(i == 0 ? 500 : 300);
                var created = GetOpenDocuments().FirstOrDefault(d => !beforeIds.Contains(d.Key));
                if (created != null)
                    return created;
            }
            // Only the second launch gives up; the first logs a warning and launches again.
            if (attempt == 1)
                return null;
            ComLog.Warn($"새 한글({newAppPid})에서 새 문서를 찾지 못해 한 번 더 띄웁니다.");
        }

        return null;
        });
}
