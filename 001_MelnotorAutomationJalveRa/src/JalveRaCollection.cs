using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace Melnotor.Automation.JalveRa
{
    public class JalveRaCollection : List<JalveRa>
    {
        [DllImport("ole32.dll")]
        private static extern int CreateBindCtx(int reserved, out System.Runtime.InteropServices.ComTypes.IBindCtx bindCtx);   //Diese Funktion ist in C# nicht eingebaut
        public JalveRaCollection()
        {
            var hwpComObjects = GetHwpComObjects();
            AddHwpComObjectsToThis(hwpComObjects);
        }
        public void Update()
        {
            this.Clear();
            // Waits half a second after clearing the list before the running-object table is read
            // again.
            Thread.Sleep(500);
            var hwpComObjects = GetHwpComObjects();
            AddHwpComObjectsToThis(hwpComObjects);
        }
        private void AddHwpComObjectsToThis(List<object> hwpComObjects)
        {
            foreach (dynamic hwpComObject in hwpComObjects)
            {
                var o = new JalveRa(hwpComObject);
                Add(o);
            }
        }
        private List<object> GetHwpComObjects()
        {
            var hwpComObjects = new List<object>();
            dynamic o;
            string dateiname;
            string strstr = "!HwpObject.";

            System.Runtime.InteropServices.ComTypes.IMoniker[] monikers = new System.Runtime.InteropServices.ComTypes.IMoniker[1];
            IntPtr numFetched = new IntPtr(0);  // Dieser Parameter ist in VB.NET ByVal numFetched As Integer

            // Get a pointer to the running object table (ROT)
            System.Runtime.InteropServices.ComTypes.IBindCtx ctx;
            CreateBindCtx(0, out ctx);
            System.Runtime.InteropServices.ComTypes.IRunningObjectTable rot;  //runningObjectTable
            ctx.GetRunningObjectTable(out rot);

            //Get an enumerator for the ROT entries              
            System.Runtime.InteropServices.ComTypes.IEnumMoniker monikerEnumerator;  //monikerEnumerator
            rot.EnumRunning(out monikerEnumerator);

            //Now go through all the ROT entries looking for display names that contain the HWP object marker
            while (monikerEnumerator.Next(1, monikers, numFetched) == 0)
            { // S_OK = 0; wenn Schleife nicht durchlaufen wird, gab es keine Treffer
                        // Get the info we need about this object..
                object runningObject;
                // The object is fetched before the name test, so every entry in the table is
                // fetched, whether it matches or not.
                rot.GetObject(monikers[0], out runningObject);
                monikers[0].GetDisplayName(ctx, null, out dateiname);

                // Only monikers whose display name contains "!HwpObject." are kept; every other
                // running object in the table is skipped.
                if (dateiname.IndexOf(strstr) != -1)
                {
                    o = runningObject;
                    hwpComObjects.Add(o);
                }
            }
            return hwpComObjects;
        }

        public void CloseNonfiledDocumentsForced()
        {
            this.Update();
            // Instances are walked from the last index down, so an instance that quits while the
            // loop runs does not shift the ones not yet visited.
            for (int h = this.Count - 1; h >= 0; h--)
            {
                var hwp = this[h];
                // Documents are also walked backwards, because closing one shrinks the collection
                // and would move the rest under an ascending index.
                for (int i = hwp.Documents.Count - 1; i >= 0; i--)
                {
                    HwpDocument d = hwp.Documents[i];
                    // An empty full name marks a document that was never saved to a file.
                    if (d.FullName.Equals(String.Empty))
                    {
                        // When this is the last open document, the instance is quit right after
                        // closing it; Count is read before the close, so 1 means nothing remains
                        // afterwards.
                        if (hwp.Documents.Count == 1)
                        {
                            d.Close(false);
                            hwp.Quit();
                        }
                        else { d.Close(false); }
                    }
                }
            }
        }
    }
}
