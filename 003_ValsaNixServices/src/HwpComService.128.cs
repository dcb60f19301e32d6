using JalveRa.Core;
using JalveRa.Core.Hwp;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
}
