using System;
using System.Runtime.InteropServices;
using Melnotor.Automation.JalveRa;
using ValsaNix.Models;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
}
