using System;

using System.Windows.Forms;

namespace Melnotor.Automation.JalveRa
{
    partial class JalveRa
    {

        private void SetNewHwpDocument()
        {
            hwp = GetNewHwpObject();
            GetHwpVersion();

            // The window is only made visible explicitly on major version 12 or later.
            if (hwpMajorVersion >= 12) ActiveWindow.Visible = true;
            SetHwpWindowPosition_RightConerOfPrimaryScreen(0.4);
            ViewProperties.ZoomType = 2;
        }

        private void SetAutoFitWidth()
        {
            CreateActionAndParameterSet(Act.ViewZoom);
            SetItem("ZoomType", 2);
            Act_Execute_set();
        }

        private HwpObject GetNewHwpObject()
        {
            // Starts the editor via its COM ProgID; it has to be installed and registered.
            dynamic o = Activator.CreateInstance(Type.GetTypeFromProgID("HWPFrame.HwpObject.1"));
            if (o == null)
            {
                throw new Exception("한글 프로그램이 응답하지 않습니다.");
            }

            return new HwpObject(o);
        }

        public JalveRa(object hwpObject)
        {
            hwp = new HwpObject(hwpObject);
            ctrls = null;
            act = null;
            set = null;
            subset = null;
        }

        public bool IsConnected()
        {
            if (hwp == null)
            {
                return false;
            }
            return true;
        }

        private void GetHwpVersion()
        {
            // The version string is split on ", " and must have at least four numeric parts, or
            // parsing throws.
            string[] vs = hwp.Version.Split(", ");
            hwpMajorVersion = Int32.Parse(vs[0]);
            hwpMinorVersion = Int32.Parse(vs[1]);
            hwpOcxMajorVersion = Int32.Parse(vs[2]);
            hwpOcxMinorVersion = Int32.Parse(vs[3]);
        }

        // Run ==

        internal void Run(Act action, int n = 1) //Action c++, java, c#, fsharp script에서 사용가능한 이름으로 바꿈 
        {
            for (int i = 0; i < n; i++)
            {
                try
                {
                    hwp.HAction.Run(action.ToString());
                }
                catch (Exception)
                {
                    if (hwp == null)
                    {
                        throw new Exception("HWP 연결이 안되네요?");
                    }
                }
            }
        }

        internal void Run(Act action, dynamic code, dynamic Pset_itemID, dynamic newVal)
        {
            CreateAction(action);
            set = code.Properties;
            SetItem(Pset_itemID, newVal);
            Act_Execute_set();
        }

        internal void CreateAction(Act action)
        {
            dynamic h = hwp.CreateAction(action.ToString());
            act = new HwpAction(h);
        }

        internal void CreateActionAndParameterSet(Act action, bool getDefaultSet = true)
        {
            CreateAction(action);
            // Parameter sets come from the current action, so set and subset always belong to the
            // last action created.
            set = act.CreateSet();
            if (getDefaultSet)
            {
                act.GetDefault(set);
            }
        }

        internal void CreateActionAndParameterSetAndSubset(Act action, dynamic Pset_itemid, Pset setId, bool getDefaultSet = true, bool getDefaultSubSet = false)
        {
            CreateActionAndParameterSet(action, getDefaultSet);
            // When defaults are loaded, checks the item before creating the subset so a wrong
            // item id gives a clear ArgumentException.
            if (!getDefaultSet || SetItemExist(Pset_itemid))
            {
                CreateSubset(Pset_itemid, setId, getDefaultSubSet);
            }
            else
            {
                throw new ArgumentException("The parameter set has no such item.", nameof(Pset_itemid));
            }
        }

        internal void CreateParameterSet(HwpCtrlCode code)
        {
            set = code.Properties;
        }

        private void CreateSubset(object Pset_itemid, Pset setId, bool getDefaultSet = true)
        {
            subset = set.CreateItemSet(Pset_itemid.ToString(), setId.ToString());
            if (getDefaultSet)
            {
                GetDefaultSubset();
            }
        }

        private void CreateSubset(object Pset_itemId)
        {
            // Reads the existing subset as it is, without loading the action's defaults.
            subset = set.Item(Pset_itemId.ToString());
        }

        private void GetDefaultSubset()
        {
            act.GetDefault(subset);
        }

        internal object SetCreateItemArray(object itemArrayId, int count)
        {
            return set.CreateItemArray(itemArrayId.ToString(), count);
        }

        internal object SubsetCreateItemArray(object itemArrayId, int count)
        {
            return subset.CreateItemArray(itemArrayId.ToString(), count);
        }

        internal bool Act_Execute_set()
        {
            return act.Execute(set);
        }

        internal object GetItem(object Pset_itemid)
        {
            return set.Item(Pset_itemid.ToString());
        }

        internal int GetItemInt(object Pset_itemid)
        {
            return Convert.ToInt32(set.Item(Pset_itemid.ToString()));
        }

        internal void SetItem(object Pset_itemid, object newVal)
        {
            set.SetItem(Pset_itemid.ToString(), newVal);
        }

        internal void SetRemoveItem(string v)
        {
            set.RemoveItem(v);
        }

        internal bool SetItemExist(object Pset_itemid)
        {
            return set.ItemExist(Pset_itemid.ToString());
        }

        internal void SetSubsetItem(object Pset_itemid, object newVal)
        {
            subset.SetItem(Pset_itemid.ToString(), newVal);
        }

        internal object GetSubsetItem(object Pset_itemid)
        {
            return subset.Item(Pset_itemid.ToString());
        }

        internal int GetSubsetItemInt(object Pset_itemid)
        {
            return Convert.ToInt32(subset.Item(Pset_itemid.ToString()));
        }

        internal void SetCodeItem(HwpCtrlCode code, string itemid, object value)
        {
            code.SetItem(itemid, value);
        }

        //표 만들기 Act_(act) = R"(TableCreate)";, Set_(set) = R"(InsertCtrl)";
        /*
        대문자,소문자
        Item Name	 Type	 Description
        InsertCtrl	BINSET	The object published by HWP, the priority for being inserted when it's true.	테이블 갯수.
        Rows	BSTR	(only for Table) The number of rows.	행의 갯수.
        Cols	BSTR	(only for Table) The number of columns.	컬럼의 수.
        RepeatHeader	BSTR	(only for Table) The possibility of repeating the header columns in the case of break of page.	페이지 브레이크이 경우 반복 해더 컬럼의 가능성
        RowHeight	BSTR	(only for Table) The height of each row table. The unit is 1/7200”.
        If this element is not specified, the HWP will automatically calculate the heights of rows.	각각의 행 테이블의 높이. 단위는 1/7200”.
        만약 이러한 요소가 지정되어있지 않으면 컬럼의 너비를 상호 계산자동으로 계산합니다.
        ColWidth	BSTR	(only for Table) the width of each column. The unit is 1/7200”.
        If not specified HWP will automatically calculate the widths of columns
        HeightType	BSTR	(only for Table) type of the height. It can have one of the following values:
        0: RowSize, it’s fixed by just a text of the row no matter how many text are in.
        1: AtLeast, it’s fixed depending on the number of the text, but no smaller than the RowSize.
        WidthType	BSTR	(only for Table) The type of the actual relative width of a column.
        An integer between 0 and 6 with following options:
        0: Actual size, can be changed freely after inserting
        1: Same with the cell size
        2: Same with the specified cell size
        3: Same with the external specified size.
        4: Same with the percentage of the whole the paragraph width.
        5: Same with the percentage of the whole the body width.
        6: Depending on the overall relative proportion of each column on the inserting cell
        TableProperties	BINSET	(only for Table) The set of Table Properties and default attributes of ParameterSet Table.	Table Properties의 설정 및 ParameterSet Table(CtrlID = tbl)의 기본 속성.
        #TABLE	INTEGER	TreatAsChar in the set of object properties of a Table (Only for Koreans, multinational version applies it by default).	개체에 대한 속성 집합 테이블 TreatAsChar (한국인만을 위해 다국어 버전은 기본적으로 적용).
        0 : Floating, 1 : TreatAsChar	0:부동, 1: TreatAsChar

        */

        /// <summary>
        /// 표만들기 메소드
        /// 한글프로그램 스크립트 API에 따라서 만들기 때문에 XML이나 CVS 파일로 table을 만든다.
        /// 단 table이 문서를 기준으로 떠있는 것이 아니라 글자로 취급됨.
        /// </summary>
        /// <param name="rowsCnt">행의 갯수</param>
        /// <param name="colsCnt">컬럼의 수</param>
        /// <param name="rowHeight">행의 갯수(단위 :mm, 시스템이 자동 계산, 최소값은 3mm] <- 지정한 행갯수보다 작으면 화면에 다 보이지 않음</param>
        /// <param name="colWidth">열의 갯수(단위 :mm, 시스템이 자동 계산)</param>
        /// <returns></returns>
        public HwpTable AddTable(int rowsCnt, int colsCnt, double rowHeight = 0, double colWidth = 0)
        {
            if (colWidth == 0)
            {
                colWidth = GetDefaultTableColumnWidth(colsCnt);
            }
            else
            {
                // The 3.6 mm subtracted here and in the default width keeps the total table width
                // within the body, matching the cell margins.
                colWidth -= 3.6;
            }

            //set settings for the table
            CreateActionAndParameterSet(Act.TableCreate);
            SetItem(PsetTableCreate.Rows, rowsCnt);
            SetItem(PsetTableCreate.Cols, colsCnt);

            if (rowHeight == 0)
            {
                set.SetItem("HeightType", 0); //시스템이 자동으로 행 높이 계산
            }
            else
            {
                set.SetItem("HeightType", 1); //다음 설정된 값보다 높거나 크게
                // Cell height is reduced by 1 mm so the shown height is the one requested; the
                // minimum height still applies.
                rowHeight = rowHeight - 1;  //한글은 셀의 높이가 1mm씩 더 큼. 그래서 1을 뺌.
                dynamic rowHeights = set.CreateItemArray("RowHeight", rowsCnt);
                for (int i = 0; i < rowsCnt; i++)
                {
                    rowHeights.SetItem(i, MiliToHwpUnit(rowHeight));
                }
            }

            // The default width is always non-zero, so the automatic width branch runs only when
            // the computed width is exactly zero.
            if (colWidth == 0)  // coalWidth는 deprecated이나 미리 계산해서 하루가 다르게 값이 변하는 달력이나 표를 만들때 요긴하게 사용함.
            {
                set.SetItem("WidthType", 1); //시스템이 자동으로 컬럼 너비 계산
            }
            else
            {
                set.SetItem("WidthType", 2); //지정한 컬럼 너비에 따라 
                dynamic colWidths = set.CreateItemArray("ColWidth", colsCnt);
                for (int i = 0; i < colsCnt; i++)
                {
                    colWidths.SetItem(i, MiliToHwpUnit(colWidth));
                }
            }

            dynamic o = set.CreateItemSet("TableProperties", "Table");
            // The table is placed as a character so it stays inside the body text flow.
            o.SetItem("TreatAsChar", 1);//글자처럼 취급, 글자처럼 취급하지 않으면 본문 바깥에 표를 만들기 때문에 관리가 힘듦.

            Act_Execute_set();

            // Returns the table from the caret's parent control, which relies on the caret being
            // inside the new table.
            return Table;  // Table 개체를 돌려준다.	
        }

        private double GetDefaultTableColumnWidth(int colsCnt)
        {
            // For a 160 mm body and 4 columns: (160 - 2) / 4 - 3.6 = 35.9 mm per column.
            return (GetPageWidth() - 2) / Convert.ToDouble(colsCnt) - 3.6;
        }

        private HwpWindow ActiveWindow
        {
            get
            {
                HwpWindows ws = new HwpWindows(this);
                return ws.get_Active_XHwpWindow();
            }
        }

        public HwpDocuments Documents
        {
            get
            {
                return new HwpDocuments(this);
            }
        }
        public HwpDocument ActiveDocument
        {
            get
            {
                return new HwpDocument(this);
            }
        }

        public HwpViewProperties ViewProperties
        {
            get
            {
                return new HwpViewProperties(this);
            }
        }
    }
}
