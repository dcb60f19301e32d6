using System;

using System.Windows.Forms;

namespace Melnotor.Automation.JalveRa
{
    partial class JalveRa
    {
        //한글 문서가 가지고 있는 현재 캐럿의 위치, 전체 문단수에 관한 정보 
        internal int GetDocumentInfo(string itemid)
        {
            CreateActionAndParameterSet(Act.DocumentInfo);
            // The set is filled in by executing the action, so the item is read after Execute.
            Act_Execute_set();
            return GetItemInt(itemid);
        }

        public int CurParaLen
        {
            get { return GetDocumentInfo("CurParaLen"); }//캐럿이 위치한 문단의 길이 (단위 : 글자)	
        }
        public int CurCtrl
        {
            get { return GetDocumentInfo("CurCtrl"); }//캐럿이 위치한 곳이 컨트롤 코드의 내부일 경우, 해당 컨트롤이 위치하는 문단번호	
        }
        public int CurParaCount
        {
            get { return GetDocumentInfo("CurParaCount"); }//캐럿이 위치한 문단이 속한 리스트에 있는 문단의 수	
        }
        public int RootPara
        {
            get { return GetDocumentInfo("RootPara"); }//캐럿이 위치한 문단의 최상위 리스트에서의 문단 번호	
        }
        public int RootPos
        {
            get { return GetDocumentInfo("RootPos"); }//캐럿이 위치한 문단의 최상위 리스트상에서의 위치(글자 단위)	
        }
        public int RootParaCount
        {
            get { return GetDocumentInfo("RootParaCount"); }//전체 문단의 수	
        }

        public HwpCtrl CurSelectedCtrl
        {
            get
            {
                return new HwpCtrl(hwp.CurSelectedCtrl ?? throw new Exception("현재 한글 문서에 선택된 개체가 없습니다."), this);
            }
        }


        internal int CurPrtPage()
        {
            CreateActionAndParameterSet(Act.DocumentInfo);
            SetItem(PsetDocumentInfo_.DetailInfo, 1);
            Act_Execute_set();
            //returns Print Condition =CurPrtPage * 100 + PrintTotalPageCount;
            return GetItemInt(PsetDocumentInfo_.DetailCurPrtPage);

        }

    }
}
