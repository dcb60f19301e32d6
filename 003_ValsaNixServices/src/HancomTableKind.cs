namespace ValsaNix.Services;

/// <summary>
/// The tables of the saved copy SetTableLayout binds against: the copy is read the first time
/// and that reading is kept for later calls.
/// </summary>
internal static class HancomTableKind
{
    public static HwpxLayoutModel Narrow(HwpxLayoutModel? known, string path) => known ?? HwpxLayoutModel.Read(path);
}
