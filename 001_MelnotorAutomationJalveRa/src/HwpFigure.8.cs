using Microsoft.CSharp.RuntimeBinder;
using Melnotor.Automation.JalveRa;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;

namespace Melnotor.Automation.JalveRa;

public partial class HwpFigure : HwpCtrl
{
}
