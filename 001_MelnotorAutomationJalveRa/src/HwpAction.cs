/*
 * Wraps an action object held as dynamic, so every method and property forwards to the member of
 * the same name on that object, bound at run time rather than checked when compiling.
 */
using System.Windows.Forms;

namespace Melnotor.Automation.JalveRa
{
    public class HwpAction
    {
        /// <summary>
        /// A missing member, or a result that cannot convert to the declared return type, fails
        /// only when called, with a runtime binder exception.
        /// </summary>
        private dynamic act;

        public HwpAction(object act)
        {
            this.act = act;
        }

        #region methods

        public int GetDefault(object param)
        {
            return act.GetDefault(param);
        }

        public object CreateSet()
        {
            return act.CreateSet();
        }

        public bool Execute(object param)
        {
            return act.Execute(param);
        }

        public int PopupDialog(object param)
        {
            return act.PopupDialog(param);
        }

        public int Run()
        {
            return act.Run();
        }

        #endregion

        #region properties

        public string ActID
        {
            get
            {
                return act.ActID;
            }
        }

        public string SetID
        {
            get
            {
                return act.SetID;
            }
        }

        #endregion
    }
}
