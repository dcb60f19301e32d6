/*
 * Exposes a set of pass-through methods on the partial HwpObject class, each handing its arguments
 * unchanged to the same-named method on the hwp field and returning that result directly. There is
 * no validation, caching or conversion here, so the meaning of return values and the handling of
 * null or unknown strings depend entirely on hwp.
 */
using Melnotor.Automation.JalveRa;
using System;

namespace Melnotor.Automation.JalveRa
{
    public partial class HwpObject
    {
        /// <summary>
        /// Like the methods up to HwpUnderlineShape, this turns a string argument into the int that
        /// hwp returns for it.
        /// </summary>
        public int Hiding(System.String Hiding) { return hwp.Hiding(Hiding); }
        public int MacroState(System.String MacroState) { return hwp.MacroState(MacroState); }
        public int TableFormat(System.String TableFormat) { return hwp.TableFormat(TableFormat); } 
        public int TableTarget(System.String TableTarget) { return hwp.TableTarget(TableTarget); }
        public int ViewFlag(System.String ViewFlag) { return hwp.ViewFlag(ViewFlag); }
        public int Slash(System.String Slash) { return hwp.Slash(Slash);}
        public int CrookedSlash(System.String CrookedSlash) { return hwp.CrookedSlash(CrookedSlash);}
        public int WatermarkBrush(System.String WatermarkBrush) { return hwp.WatermarkBrush(WatermarkBrush);}
        public int StyleType(System.String StyleType) { return hwp.StyleType(StyleType);}
        public int PresentEffect(System.String prsnteffect) { return hwp.PresentEffect(prsnteffect);}
        public int HwpUnderlineShape(System.String HwpUnderlineShape) { return hwp.HwpUnderlineShape(HwpUnderlineShape);}
        /// <summary>
        /// Returns whatever object hwp produces, typed only as Object, so callers must cast it
        /// themselves.
        /// </summary>
        public Object CheckXObject(System.String bstring) { return hwp.CheckXObject(bstring); }
        public bool IsActionEnable(System.String actionID) { return hwp.IsActionEnable(actionID); }
        public System.String GetScriptSource(System.String filename) { return hwp.GetScriptSource(filename); }
        public Object GetFileInfo(System.String filename) { return hwp.GetFileInfo(filename); }
        /// <summary>
        /// Passes the function name and both type numbers to hwp in the same order, and returns
        /// hwp's bool as is.
        /// </summary>
        public bool RunScriptMacro(System.String FunctionName, int uMacroType, int uScriptType) { return hwp.RunScriptMacro(FunctionName, uMacroType, uScriptType);  }
    }
}
