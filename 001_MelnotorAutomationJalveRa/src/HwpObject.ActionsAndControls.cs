/*
 * Exposes document-automation operations, each passing its arguments unchanged to the same-named
 * member of the shared hwp field and returning that member's result, or nothing for the void ones.
 * No method checks arguments or keeps state of its own. Behaviour on null or invalid input, and
 * any required order of calls, therefore rests entirely on hwp.
 */
namespace Melnotor.Automation.JalveRa
{
    public partial class HwpObject
    {
        public bool IsCommandLock(string actionID)
        {
            // The result is assigned to bool, so whatever hwp.IsCommandLock returns must be
            // convertible to bool or this line fails.
            bool result = hwp.IsCommandLock(actionID);
            return result;
        }
        public object InsertPicture (string Path, object Embedded, object sizeoption, object Reverse, object watermark, object Effect, object Width, object Height)
        {
            // The result is held as dynamic and returned as object, so callers get hwp's value
            // with no typing applied.
            dynamic result = hwp.InsertPicture(Path, Embedded, sizeoption, Reverse, watermark, Effect,Width,Height);
            return result;
        }
        public bool InsertBackgroundPicture (string BorderType, string Path, object Embedded, object filloption, object watermark, object Effect, object Brightness, object Contrast)
        {
            bool result = hwp.InsertBackgroundPicture(BorderType, Path, Embedded, filloption, watermark, Effect, Brightness, Contrast);

            return result;
        }
        public object CreateAction (string actidstr)
        {
            dynamic result = hwp.CreateAction(actidstr);
            return result;
        }
        public object InsertCtrl (string CtrlID, object initparam)
        {
            dynamic result = hwp.InsertCtrl(CtrlID, initparam);
            return result;
        }
        public bool DeleteCtrl (object ctrl)
        {
            bool result = hwp.DeleteCtrl(ctrl);
            return result;
        }
        public object GetMousePos (int XRelTo, int YRelTo)
        {
            dynamic result = hwp.GetMousePos(XRelTo, YRelTo);
            return result;
        }
        public void Clear (object option)
        {
            hwp.Clear(option);
        }
        public bool RegisterModule (string ModuleType, string ModuleData)
        {
            bool result = hwp.RegisterModule(ModuleType, ModuleData);
            return result;
        }
        public bool ReplaceAction (string OldActionID, string NewActionID)
        {
            bool result = hwp.ReplaceAction(OldActionID, NewActionID);
            return result;
        }
        public void InitHParameterSet ()
        {
            hwp.InitHParameterSet();
        }
        public object GetPosBySet()
        {
            // SetPosBySet takes an object and forwards it unchanged, so the value returned here
            // can be passed straight back to it.
            dynamic result = hwp.GetPosBySet();
            return result;
        }
        public bool SetPosBySet(object dispVal)
        {
            bool result = hwp.SetPosBySet(dispVal);
            return result;
        }
        public void Quit ()
        {
            // The hwp field is not cleared here, so this wrapper still holds it and later calls
            // still reach it.
            hwp.Quit();
        }
        public bool ExportStyle (object param)
        {
            bool result = hwp.ExportStyle(param);
            return result;
        }
        public bool ImportStyle (object param)
        {
            bool result = hwp.ImportStyle(param);
            return result;
        }

        public string FindCtrl()
        {
            // As with the bool methods, hwp's result must be convertible to string for this
            // assignment to succeed.
            string result = hwp.FindCtrl();

            return result;
        }
    }
}
