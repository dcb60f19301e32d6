/*
 * Forwards window operations and properties to a wrapped object through late binding, so each call
 * is resolved at run time against whatever the constructor received; members share only that
 * object and cache nothing.
 */
using System;

namespace Melnotor.Automation.JalveRa
{
    public class HwpWindow
    {
        /// <summary>
        /// Dynamic, so lookups compile without a known type and a missing member fails only at the
        /// call.
        /// </summary>
        private dynamic window;
        
        public HwpWindow( Object window )
        {
            // Stored as given with no null check; a null argument fails on first use.
            this.window = window;
        }

        public void Close(bool isDirty)
        {
            window.Close( isDirty );
        }

        public void ChangeScreenMode(bool bFullMode)
        {
            window.ChangeScreenMode( bFullMode );
        }

        public Object Application
        {
            get
            {
                // Returned unwrapped, so callers keep working late-bound.
                return window.Application;
            }
        }

        public Object XHwpDocuments
        {
            get
            {
                return window.XHwpDocuments;
            }
        }        

        public Object XHwpTabs
        {
            get
            {
                return window.XHwpTabs;
            }
        }

        public int Left
        {
            get
            {
                // The dynamic result is converted to int at run time; a non-convertible value
                // throws here.
                return window.Left;
            }
            set
            {
                window.Left = value;
            }
        }

        public int Top
        {
            get
            {
                return window.Top;
            }
            set
            {
                window.Top = value;
            }
        }

        public int Width
        {
            get
            {
                return window.Width;
            }
            set
            {
                window.Width = value;
            }
        }

        public int Height
        {
            get
            {
                return window.Height;
            }
            set
            {
                window.Height = value;
            }
        }

        public bool Visible
        {
            get
            {
                return window.Visible;
            }
            set
            {
                // Written straight through; whether the change takes effect is up to the wrapped
                // object.
                window.Visible = value;
            }
        }

        public Object XHwpToolbarLayout
        {
            get
            {
                return window.XHwpToolbarLayout;
            }
        }
    }
}
