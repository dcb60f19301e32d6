/*
 * Constructors that either attach to the first instance JalveRaCollection holds or start a new one
 * through SetNewHwpDocument; the path overload always starts a new one and then opens the file.
 */
using System.Windows.Forms;

namespace Melnotor.Automation.JalveRa
{
    partial class JalveRa
    {
        public JalveRa(bool new_document=false)
        {
            if (new_document == true)
            {
                SetNewHwpDocument();
            }
            else
            {
                JalveRaCollection bcks = new JalveRaCollection();
                if (bcks.Count == 0)
                {
                    SetNewHwpDocument();
                }
                else
                {
                    this.hwp = bcks[0].hwp;
                    GetHwpVersion();
                }
            }
        }
        public JalveRa(string path)
        {
            SetNewHwpDocument();
            Open(path);
        }
        
    }
}
