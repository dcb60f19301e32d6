/*
 * Wraps a control object held as dynamic and forwards each property read and method call to it, so
 * member names are resolved only at run time. The internal helpers read and write entries of the
 * object's Properties collection by item id.
 */
using Microsoft.Win32;
using System.Windows.Forms;

using System.Runtime.CompilerServices;

using System.Windows;

namespace Melnotor.Automation.JalveRa
{
    public class HwpCtrlCode
    {
        /// <summary>
        /// Public, so members not forwarded here can still be reached; a missing member fails only
        /// when called.
        /// </summary>
        public dynamic code;

        public HwpCtrlCode(object code)
        {
            this.code = code;
        }

        public object GetAnchorPos(int type)
        {
            return code.GetAnchorPos(type);
        }

        internal void SetItem(string itemid, object value)
        {
            dynamic i = code.Properties;
            // Assigns the changed collection back rather than relying on the fetched value staying
            // linked to the control.
            i.SetItem(itemid, value);
            code.Properties = i;
        }

        internal int GetItemInt(string itemid)
        {
            var i = code.Properties;
            dynamic n = i.Item(itemid);
            // Fails at run time when the item holds null or a value with no conversion to int.
            return (int)n;
        }


        public int CtrlCh
        {
            get
            {
                return code.CtrlCh;
            }
        }
        public string CtrlID
        {
            get
            {
                return code.CtrlID;
            }
        }
        public bool HasList
        {
            get { return code.HasList; }
        }

        public object Next
        {
            get
            {
                return code.Next;
            }
        }

        public object Prev
        {
            get
            {
                return code.Prev;
            }
        }

        public dynamic Properties
        {
            get
            {
                return code.Properties;
            }
            set
            {
                code.Properties = value;
            }
        }

        public string UserDesc
        {
            get { return code.UserDesc; }
        }
    }


}
