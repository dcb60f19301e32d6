using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using Melnotor.Automation.JalveRa;
using ValsaNix.Models;
using ValsaNix.ViewModels;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
}
