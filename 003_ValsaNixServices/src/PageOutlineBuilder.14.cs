using System.Windows;
using Docnet.Core;
using Docnet.Core.Models;
using Melnotor.Automation.JalveRa;

namespace ValsaNix.Services;

/// <summary>Places auditable text lines and rendered images on a PDF page.</summary>
public static partial class PageOutlineBuilder
{
}
