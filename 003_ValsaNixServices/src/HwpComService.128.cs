
namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
}
