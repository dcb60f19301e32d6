namespace Melnotor.Automation.JalveRa;

public class HwpDocuments
{
    /// <summary>
    /// Kept only so the indexer can pass it on to each HwpDocument it creates.
    /// </summary>
    JalveRa hwp;
    dynamic docs;

    public HwpDocuments(JalveRa hwp)
    {
        this.hwp = hwp;
        // The collection is read once here, and every method and property below forwards to this
        // cached object.
        this.docs = hwp.hwp.HwpDocuments;
    }

    #region 함수
    public dynamic Add(bool isTab) => docs.Add(isTab);
    public void Close(bool isDirty) => docs.Close(isDirty);
    public dynamic FindItem(int lDocID) => docs.FindItem(lDocID);
    public void _AddDocument(dynamic frame, dynamic docment) => docs._AddDocument(frame, docment);
    public void _RemoveDocument(dynamic docment) => docs._RemoveDocument(docment);
    #endregion

    #region 속성
    public dynamic Application { get => docs.Application; }
    /// <summary>
    /// Each read creates a new HwpDocument wrapper, so two reads of the same index give distinct
    /// wrapper objects.
    /// </summary>
    public HwpDocument this[int index] { get => new HwpDocument(hwp, docs.Item[index]); }
    public int Count { get => docs.Count; }
    public dynamic Active_XHwpDocument { get => docs.Active_XHwpDocument; }
    #endregion
}
