namespace ValsaNix.Services;

public sealed partial class HwpxLayoutModel
{
}
