/*
 * Gathers the document's text pieces and their positions into a collection, which Texts caches.
 * GetTexts opens a scan, and for each piece HwpText reads the text, MoveScanPos moves the caret
 * there, and the position is recorded. The scan ends on result 0 or 101, or on result 1 at the
 * same position as the previous piece; the piece that ends it is not added, and ReleaseScan
 * follows.
 */
using System;

using System.Windows.Forms;

namespace Melnotor.Automation.JalveRa
{
    partial class JalveRa
    {
        //text 영역 Get

        internal HwpTextCollection Texts
        {
            get
            {
                // Filled on the first read; later reads return the same collection even after
                // edits.
                if (texts != null) return texts;

                GetTexts();
                return texts;
            }
        }
        internal HwpTextCollection GetTexts()
        {
            texts = GetTexts(7);
            return texts;
        }
        internal HwpTextCollection GetTexts(int option, int range= 119, int spara = 0, int spos = 0, int epara = 0, int epos = 0)
        {
            HwpText eleText;
            int index = 0;
            bool eof = false;
            HwpPosition posPrev = new HwpPosition();
            InitScan(option, range, spara, spos, epara, epos);
            HwpTextCollection texts = new HwpTextCollection();          
            while (!eof)
            {
                eleText = new HwpText(this);
                eleText.SerialNumber = index;
                eleText.GetText();

                MoveScanPos();  //마지막 ctrl의 keyword 와 text.Lpp 모두 선택한 개체를 가리킴				

                eleText.GetPos();

                if ((eleText.Lpp.Equals(posPrev) &&  eleText.rlt == 1) || eleText.rlt == 101 || eleText.rlt == 0)
                {
                    eof = true;//마지막위치를 반복해서 읽거나 마지막 ctrl에서 더 이상 읽지 못함
                }
                else
                {
                    texts.Add(eleText);
                }
                posPrev = eleText.Lpp;
                index++;
            }
            ReleaseScan();
            return texts;
        }
    }
}
