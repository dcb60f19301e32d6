/*
 * Models an open word-processor document as lists, paragraphs, text runs and controls, each tied
 * to a (list, para, pos) position, and reads their content through the shared JalveRa object.
 * HwpParagraph is the hub: it lazily gets its texts from JalveRa after moving the cursor to
 * itself, picks its controls out of JalveRa's full control list by list and para, and merges both
 * into one pos-sorted element list. HwpText and HwpCtrl share the HwpElem base, so a paragraph's
 * content can be walked as one sequence. Reads that call SetPos move the document cursor as a side
 * effect. Field and column collections add numbering of same-named fields and table column
 * definitions.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Melnotor.Automation.JalveRa
{
    #region class HwpFieldCollection : List<HwpField>
    /// <summary>
    /// List of document fields that can be renumbered so each field knows its rank among same-named
    /// fields and how many share its name.
    /// </summary>
    class HwpFieldCollection : List<HwpField>
    {
        /// <summary>
        /// Two passes, O(n²) in the count: first numberCorrected becomes how many earlier entries
        /// share the name, then count becomes the last same-named entry's numberCorrected plus one.
        /// For names A, B, A, A this gives numberCorrected 0, 0, 1, 2 and count 3, 1, 3, 3.
        /// </summary>
        internal void CorrectFieldNumberAndCount()
        {

            int count = this.Count;

            //find numberCorrected
            for (int fieldIndex = 0; fieldIndex < count; fieldIndex++)
            {
                // Reset before counting, so calling the method again after the list changes gives
                // fresh values.
                this[fieldIndex].numberCorrected = 0;
                for (int j = fieldIndex - 1; j >= 0; j--)
                {
                    if (this[fieldIndex].name.Equals(this[j].name))
                    { this[fieldIndex].numberCorrected += 1; }
                }
            }

            //fill count
            for (int fieldIndex = 0; fieldIndex < Count; fieldIndex++)
            {
                // Scanning from the end, the first match is the last same-named field, whose
                // numberCorrected plus one is the total for that name.
                for (int j = count - 1; j >= 0; j--)
                {
                    if (this[fieldIndex].name.Equals(this[j].name))
                    { this[fieldIndex].count = this[j].numberCorrected + 1; break; }
                }
            }
        }//End CorrectFieldNumberAndCount

        /// <param name="fieldNumberBackward">동일한 이름 중, 뒤에서부터 처음이면 0, 2번째면 1.</param>
        internal HwpField FindBackward(string fieldName, int? fieldNumberBackward = 0)
        {
            // Starts at -1 so the first match from the end brings it to 0, lining up with a
            // fieldNumberBackward of 0.
            int findedFieldNumberBackward = -1;
            // For names A, B, A with fieldName A and 1, index 2 makes the counter 0, index 1
            // leaves it 0, index 0 makes it 1 and is returned.
            for (int fieldIndex = this.Count - 1; fieldIndex >= 0; fieldIndex--)
            {
                if (this[fieldIndex].name.Equals(fieldName))
                {
                    findedFieldNumberBackward = findedFieldNumberBackward + 1;
                }

                // A null fieldNumberBackward never equals an int, so that case ends in the null
                // return.
                if (findedFieldNumberBackward == fieldNumberBackward)
                {
                    return this[fieldIndex];
                }
            }

            // Reached when there are fewer same-named fields than asked for.
            return null;
        }
    }//End HwpFieldCollection : List<HwpField>
    #endregion

    #region class HwpField
    /// <summary>
    /// One document field: its name, its text, and the two values filled in by
    /// CorrectFieldNumberAndCount.
    /// </summary>
    class HwpField
    {
        internal string name;
        internal string text;
        internal int number;
        internal int numberCorrected;
        internal int count;
    }//End class HwpField
    #endregion

    #region HwpPosition
    /// <summary>MelnotorHwp에서의 위치. (list, para, pos)으로 montage. int MontageLPPval(int list, int para, int pos). </summary>
    public class HwpPosition
    {
        /// <summary>
        /// -1 in any part marks a position that has not been read yet.
        /// </summary>
        public int list = -1;
        public int para = -1;
        public int pos = -1;

        public HwpPosition() { }

        public HwpPosition(int list, int para, int pos)
        {
            this.list = list;
            this.para = para;
            this.pos = pos;
        }

        /// <summary>
        /// Compares all three parts; a null argument gives false rather than an exception.
        /// </summary>
        public bool Equals(HwpPosition cmp)
        {
            if (cmp == null)
            {
                return false;
            }

            if (cmp.list == this.list && cmp.para == this.para && cmp.pos == pos)
            {
                return true;
            }
            else
            { return false; }
        }//End Equals

        public bool Equals(int list, int para, int pos)
        {
            if (list == this.list && para == this.para && pos == this.pos)
            {
                return true;
            }
            else
            { return false; }
        }//End Equals

        /// <summary>
        /// Ignores pos, so two positions in the same paragraph count as equal here.
        /// </summary>
        internal bool IsEqualParagraph(HwpPosition lpp)
        {
            return lpp.list == list && lpp.para == para;
        }//End IsEqualParagraph

        public string ToString()
        {
            return $"lpp = {this.list}, {this.para}, {this.pos}";
        }
    }
    #endregion

    #region HwpList
    /// <summary>
    /// One document list holding its own text, control and element collections; the controls share
    /// the same JalveRa instance.
    /// </summary>
    class HwpList
    {
        JalveRa hwp;
        private int listIndex;
        internal HwpCtrlCollection ctrls;
        internal HwpTextCollection texts = new HwpTextCollection();
        internal HwpElemCollection elems = new HwpElemCollection();

        public HwpList(int listIndex, JalveRa hwp)
        {
            this.listIndex = listIndex;                 //NOTICE: 0번 리스트는 일반적으로 list 정보가 얻어지지 않음. chunk 전체를 해보면 알 수 있다.
            this.hwp = hwp;
            this.ctrls = new HwpCtrlCollection(hwp);
        }

        public int ListIndex
        { get { return this.listIndex; } }
    }//End HwpList
    #endregion

    #region HwpListCollection
    internal class HwpListCollection : List<HwpList>
    {
        JalveRa hwp;

        /// <summary>
        /// Creates numList empty lists numbered 0 to numList - 1.
        /// </summary>
        public HwpListCollection(int numList, JalveRa hwp)
        {
            this.hwp = hwp;
            MakeListsNumberof(numList);
        }

        /// <summary>
        /// Keeps the first list for each ListIndex; i follows the shrinking count and h-- rechecks
        /// the item that moved into the removed slot.
        /// </summary>
        private void RemoveDuplicates()
        {
            for (int i = this.Count, j = 0; j < i - 1; j++)
            {
                for (int h = j + 1; h < i; h++)
                {
                    if (this[j].ListIndex == this[h].ListIndex) { RemoveAt(h); i--; h--; }
                }
            }
        }

        private void MakeListsNumberof(int numList)
        {
            for (int j = 0; j < numList; j++)
            {
                base.Add(new HwpList(j, hwp));
            }
        }
    }
    #endregion

    #region HwpParagraph
    /// <summary>Paragraph : 문단. 각종 정보를 제공</summary>
    class HwpParagraph
    {

        /// <summary>
        /// Cursor-dependent reads go through this shared JalveRa object.
        /// </summary>
        internal JalveRa hwp;
        private string text;
        private string textWithCtrl;
        private HwpElemCollection elems;          //text & ctrl
        private HwpTextCollection texts;        //text
        private HwpCtrlCollection ctrls;        //ctrl
        /// <summary>
        /// list and para stay -1 until given by the constructor or taken from the first text by
        /// GetListParaFromElems.
        /// </summary>
        private int list = -1;                   //-1은 none
        private int para = -1;
        private int level = -1;                 //미기록

        readonly Regex regexIsCtrlTitle = new Regex(@"^[^a-zA-Z0-9가-힣]*(그림|Fig|표|Table) [0-9]{1,3}");
        readonly Regex regexContinuousFigureTableTitle = new Regex("(계속)[^a-zA-Z0-9ㄱ-힣]*$");

        public HwpParagraph() { }

        public HwpParagraph(JalveRa hwp, HwpPosition lpp)
        {
            this.hwp = hwp;
            list = lpp.list;
            para = lpp.para;
        }


        #region property
        /// <summary>
        /// With list still -1 this fills list and para from the first text; with no texts it stays
        /// -1.
        /// </summary>
        public int List
        {
            get { if (list != -1) return list; else { GetListParaFromElems(); return list; } }
        }

        public int Para
        {
            get { if (para != -1) return para; else { GetListParaFromElems(); return para; } }
        }

        /// <summary>
        /// pos is fixed at 0, so the position points at the start of the paragraph.
        /// </summary>
        internal HwpPosition Lpp
        { get { return new HwpPosition() { list = this.List, para = this.para, pos = 0 }; } }
        #endregion

        /// <summary>
        /// Copies list and para from the first text only; later texts are assumed to be in the same
        /// paragraph.
        /// </summary>
        private void GetListParaFromElems()
        {
            if (texts.Count == 0) { return; }

            this.para = texts[0].Lpp.para;
            this.list = texts[0].Lpp.list;
        }

        internal void SetLevel(int level) { this.level = level; }

        internal bool IsNull()
        {
            return false;
        }

        /// <summary>
        /// True only when the body text, with line breaks and spaces removed, is empty and at least
        /// one control reports IsFigure.
        /// </summary>
        internal bool IsFigureParagraph()
        {
            if (this.GetTextOnlyBody().Replace("\r\n", "").Replace(" ", "") != "")
            {
                return false;
            }

            int figureCount = 0;
            foreach (HwpCtrl ctrl in this.Ctrls)
            {
                if (ctrl.IsFigure()) { figureCount++; }
            }

            if (figureCount > 0) { return true; } else { return false; }
        }//End IsFigureParagraph

        internal bool IsInTable()
        { return true; }

        /// <summary>
        /// SetPos must come first because GetTexts reads from the current cursor; the cursor is
        /// left on this paragraph.
        /// </summary>
        private string GetTextOnlyBody()
        {
            this.hwp.SetPos(this);
            return hwp.GetTexts(0, (int)(0x10 | 0x02 | 0x01 | 0x20) /*inOption*/, 0, 0, 0, 0).GetString();
        }

        /// <summary>
        /// One figure is set to normal width; two are scaled to a common height so their widths
        /// together fill the page width minus 3. Zero or more than two figures throw.
        /// </summary>
        internal void SetFiguresWidthNormal()
        {
            HwpFigureCollection figs = this.GetFigures();

            if (figs.Count == 1)
            {
                figs[0].SetWidthNormal();
            }
            else if (figs.Count == 2)
            {
                HwpFigure fig0, fig1;
                fig0 = figs[0];
                fig1 = figs[1];

                double width0, height0, width1, height1;
                width0 = fig0.ViewWidth;
                height0 = fig0.ViewHeight;
                width1 = fig1.ViewWidth;
                height1 = fig1.ViewHeight;

                // For aspect ratios r0 = 4/3 and r1 = 1 and totalWidth 147, height = 147 / 2.333 =
                // 63, giving widths 84 and 63, which add to 147.
                double totalWidth = hwp.GetPageWidth() - 3;

                double r0, r1, height;
                r0 = width0 / height0;
                r1 = width1 / height1;
                height = totalWidth / (r0 + r1);

                fig0.Height = height;
                // After the height change ZoomX is set to ZoomY, so the horizontal scale follows
                // the vertical one.
                fig0.ZoomX = fig0.ZoomY;
                fig1.Height = height;
                fig1.ZoomX = fig1.ZoomY;

            }
            else
            {
                throw new System.Exception("아직 그림 3개 이상은 편집이 안됩니다.");
            }
        }//End SetFiguresWidthNormal

        /// <summary>
        /// Passes every control of the paragraph to the figure collection's Add.
        /// </summary>
        internal HwpFigureCollection GetFigures()
        {
            HwpFigureCollection figs = new HwpFigureCollection(hwp);

            foreach (HwpCtrl ctrl in this.Ctrls)
            {
                figs.Add(ctrl);
            }

            return figs;
        }//End GetFigures

        /// <summary>
        /// Built once from Texts and cached; later changes to Texts do not refresh it.
        /// </summary>
        internal string Text
        {
            get
            {
                if (this.text == null) { GetText(); }
                return this.text;
            }
        }

        private string GetText()
        {
            this.text = string.Empty;
            foreach (HwpText t in this.Texts)
            {
                this.text += t.Text;
            }

            return this.text;
        }

        /// <summary>
        /// This is rebuilt on every call, unlike Text. It follows Elems order, which is by
        /// ascending pos.
        /// </summary>
        internal string GetTextWithCtrl()
        {
            this.textWithCtrl = string.Empty;

            foreach (var e in this.Elems)
            {
                this.textWithCtrl += e.Text;
            }

            return this.textWithCtrl;
        }

        /// <summary>
        /// Built once from the current Texts and Ctrls, texts first, then sorted by pos and cached.
        /// </summary>
        internal HwpElemCollection Elems
        {
            get
            {
                if (this.elems != null) { return this.elems; }
                this.elems = new HwpElemCollection(Texts, Ctrls);    //Paragraph가 가지고 있는 Text와 Ctrl 모두 가져온다.  
                this.elems.SortByPos();      //pos를 이용하여 정렬
                return this.elems;
            }
        }

        /// <summary>Paragraph가 가지고 있는 Text. Paragraph아닌 다른 텍스트는 Paragraph 단위로 처리 불가</summary>
        internal HwpTextCollection Texts
        {
            get
            {
                // Reading the texts for the first time moves the document cursor to this
                // paragraph.
                if (texts == null) { GetTexts(); }
                return texts;
            }
            set
            {
                texts = value;
            }
        }

        /// <summary>paraNum에 해당하는 Text를 모두 texts에 추가한다.</summary>
        internal HwpTextCollection GetTexts()
        {
            // Positions the cursor on this paragraph first, because GetTexts reads from the
            // cursor.
            hwp.SetPos(this);
            texts = hwp.GetTexts(
                7 //opt: all = 0x4 & 0x2 & 0x1; No control = 7        
                , (int)(0x10 | 0x2 | 0x1 | 0x20) /*inOption*/, 0, 0, 0, 0);
            return texts;
        }

        /// <summary>Paragraph가 가지고 있는 컨트롤.</summary>
        internal HwpCtrlCollection Ctrls
        {
            get
            {
                // Cached after the first read; assigning through the setter replaces the cache.
                if (ctrls != null) { return ctrls; }
                ctrls = GetCtrls();
                return ctrls;
            }

            set
            {
                ctrls = value;
            }
        }

        /// <summary>
        /// Scans every control in the document and keeps those whose list and para match this
        /// paragraph; List and Para may first pull their values from the texts.
        /// </summary>
        private HwpCtrlCollection GetCtrls()
        {
            ctrls = new HwpCtrlCollection(hwp);

            foreach (HwpCtrl c in hwp.Ctrls)
            {
                if (c.Lpp.list == this.List && c.Lpp.para == this.Para) { ctrls.Add(c); }
            }

            return ctrls;
        }//End GetCtrls
    }//End class HwpParagraph 
    #endregion

    #region HwpParagraphCollection
    /// <summary>
    /// List of paragraphs that also carries the column layout used when paragraph data is shown as
    /// a table.
    /// </summary>
    class HwpParagraphCollection : List<HwpParagraph>
    {
        internal TableColumnCollection tableColumns = new TableColumnCollection();

        public HwpParagraphCollection() { }

        /// <summary>
        /// Creates numPara blank paragraphs with no JalveRa object and list and para left at -1.
        /// </summary>
        public HwpParagraphCollection(int numPara)
        {
            MakeParasNumberof(numPara);
        }

        private void MakeParasNumberof(int numPara)
        {
            for (int i = 0; i < numPara; i++)
            {
                HwpParagraph para = new HwpParagraph();
                base.Add(para);
            }
        }

        /// <summary>
        /// HwpParagraph does not override Equals, so only later entries that are the same object as
        /// an earlier one are removed; the first occurrence keeps its place.
        /// </summary>
        internal void RemoveDuplicates()
        {
            for (int i = this.Count, j = 0; j < i - 1; j++)
            {
                for (int h = j + 1; h < i; h++)
                {
                    if (this[j].Equals(this[h])) { RemoveAt(h); i--; h--; }
                }
            }
        }//End RemoveDuplicates

        /// <summary>
        /// Appends the other collection's paragraphs in their order, without removing duplicates.
        /// </summary>
        internal void Add(HwpParagraphCollection captionListParas)
        {
            foreach (HwpParagraph para in captionListParas)
            {
                base.Add(para);
            }
        }

        #region TableColumn

        /// <summary>
        /// One table column: header title, value type and which paragraph value it shows.
        /// </summary>
        internal class TableColumn
        {
            internal string title;
            internal Type type;
            internal VarIndex index;

            internal TableColumn(string title, Type type, VarIndex index)
            {
                this.title = title;
                this.type = type;
                this.index = index;
            }
        }

        internal enum VarIndex
        { serialnumber, list, para, style, headingType, level, headingText, textAfter, prtNumTable, prtNumFigure, prtPage, text, textWithCtrl }

        internal class TableColumnCollection : List<TableColumn>
        {
            void Add(string title, Type type, VarIndex index)
            {
                TableColumn newObj = new TableColumn(title, type, index);
                base.Add(newObj);
            }

            /// <summary>분류(Class) 등의 사용자 항목을 추가할 때.</summary>
            /// <param name="index"></param>
            internal void Add(VarIndex index, string title)
            {
                Add(index);
                this.Last().title = title;
            }

            /// <summary>
            /// Maps each VarIndex to its header and value type; text and textWithCtrl get the same
            /// header. Values outside the enum throw ArgumentOutOfRangeException.
            /// </summary>
            internal void Add(VarIndex varIndex)
            {
                switch (varIndex)
                {
                    case VarIndex.serialnumber: Add("SN", typeof(Int32), varIndex); break;
                    case VarIndex.list: Add("List", typeof(Int32), varIndex); break;
                    case VarIndex.para: Add("Para", typeof(Int32), varIndex); break;
                    case VarIndex.style: Add("Sty.", typeof(Int32), varIndex); break;
                    case VarIndex.headingType: Add("HT", typeof(Int32), varIndex); break;
                    case VarIndex.level: Add("Lv.", typeof(Int32), varIndex); break;
                    case VarIndex.headingText: Add("개요", typeof(string), varIndex); break;
                    case VarIndex.textAfter: Add("문단내용(After)", typeof(string), varIndex); break;  // 개체 부분을 제거한 다음 텍스트.
                    case VarIndex.prtNumTable: Add("TN", typeof(Int32), varIndex); break;             // 표 번호
                    case VarIndex.prtNumFigure: Add("FN", typeof(Int32), varIndex); break;            // 그림 번호
                    case VarIndex.prtPage: Add("쪽", typeof(Int32), varIndex); break;
                    case VarIndex.text: Add("문단내용", typeof(string), varIndex); break;
                    case VarIndex.textWithCtrl: Add("문단내용", typeof(string), varIndex); break;
                    default: throw new ArgumentOutOfRangeException(nameof(varIndex));
                }
            }
        }
        #endregion
    }//End HwpParagraphCollection
    #endregion

    #region HwpElem
    /// <summary>
    /// Common base of text runs and controls so both can share one list sorted by position.
    /// </summary>
    public abstract class HwpElem
    {
        public abstract HwpPosition Lpp
        {
            get;
        }

        internal HwpText textElem;
        internal HwpCtrl ctrlElem;

        internal bool isText;
        bool isCtrl;
        protected HwpElemType type;
        protected string om;
        /// <summary>
        /// Static, so every element in the process shares one JalveRa object.
        /// </summary>
        internal static JalveRa hwp;

        internal bool IsCtrl
        {
            get { return isCtrl; }
            set { isCtrl = value; }
        }

        /// <summary>
        /// When the type is undefined it is read from ctrlElem, so a text element needs its type
        /// set first.
        /// </summary>
        internal HwpElemType Type
        {
            get { if (type != HwpElemType.undefined) return type; else { ctrlElem.GetElemType(); type = ctrlElem.type; return type; } }
            set { type = value; }
        }

        /// <summary>
        /// Cached in om; for a control the first read asks the control for its text. For a text run
        /// nothing fills om here, so it stays null until set or read by HwpText.GetText.
        /// </summary>
        internal string Text
        {
            get { if (om != null) { return om; } else { GetText(); return om; } }
            set { om = value; }
        }

        private void GetText()
        {
            if (isCtrl) { ctrlElem.GetText(); om = ctrlElem.text; }
        }
    }//End class HwpElem
    #endregion

    #region HwpElemCollection
    class HwpElemCollection : List<HwpElem>
    {
        internal HwpTextCollection texts;
        internal HwpCtrlCollection ctrls;

        public HwpElemCollection() { }

        /// <summary>
        /// Adds every text, then every control; SortByPos is what puts them in document order.
        /// </summary>
        public HwpElemCollection(HwpTextCollection texts, HwpCtrlCollection ctrls)
        {
            this.texts = texts;
            this.ctrls = ctrls;

            foreach (var text in texts) { base.Add(text); }
            foreach (var ctrl in ctrls) { base.Add(ctrl); }
        }

        /// <summary>
        /// Starts at 0, so an empty collection, or one whose paras are all -1, gives 0.
        /// </summary>
        internal int MaxParaNum
        {
            get
            {
                int maxPara = 0;
                foreach (HwpElem elem in this)
                { if (elem.Lpp.para > maxPara) { maxPara = elem.Lpp.para; } }

                return maxPara;
            }
        }

        internal void SortByPos()
        {
            this.Sort(delegate (HwpElem x1, HwpElem x2)
            {
                // The sort is ascending by pos. Sorting is not stable, and elements with equal pos
                // may come out in any order.
                return x1.Lpp.pos.CompareTo(x2.Lpp.pos);
            });
        }
    }//End HwpElemCollection : List<HwpElem>
    #endregion

    #region HwpText
    class HwpText : HwpElem
    {
        public override HwpPosition Lpp
        {
            get { return lpp; }
        }

        internal void SetLpp(HwpPosition hwpPosition) { lpp = hwpPosition; }

        internal int SerialNumber
        {
            get { return serialNumber; }
            set { serialNumber = value; }
        }

        /// <summary>
        /// All parts stay -1 until SetLpp or GetPos is called.
        /// </summary>
        HwpPosition lpp = new HwpPosition();
        int serialNumber = -1;
        internal JalveRa hwp;
        internal int rlt;
        public HwpText(JalveRa hwp) { this.hwp = hwp; }

        public HwpText Prev
        { get; internal set; }

        public HwpText Next
        { get; internal set; }

        /// <summary>
        /// Removes a heading's leading marker in a fixed order: leading symbols, one o or ㅇ bullet,
        /// dotted numbers from longest to shortest, "제 N 장/절", numbers closed by ), } or ], then
        /// leading symbols again. The longest patterns come first so a whole number goes in one
        /// step. For "1.2.3 개요", the three-part number pattern removes "1.2.3", later patterns find
        /// nothing, and the last step drops the space, giving "개요".
        /// </summary>
        internal static string GetHeadDeletedText(string inpText)
        {
            return Regex.Replace(Regex.Replace(Regex.Replace(Regex.Replace(
                Regex.Replace(
                    Regex.Replace(
                        Regex.Replace(
                            Regex.Replace(
                                Regex.Replace(inpText, "^[^0-9a-zA-Z가-힣[(]*", ""), "^[oㅇ] *", ""),
                            "^[0-9]{1,2}\\.+[0-9]{1,2}\\.[0-9]{1,2}", ""),
                        "^[0-9]{1,2}\\.+[0-9]{1,2}\\.", ""),
                    "^[0-9]{1,2}\\.+[0-9]{1,2}", ""),
                "^[0-9]{1,2}\\.+", ""),
                "^제\\s{0,5}[0-9]{1,2}\\s{0,5}[장절]+", ""),
                "^[0-9]{1,2}[)}\\]]+", ""), "^[^0-9a-zA-Z가-힣[(]*", "");
        }//End GetHeadDeletedText

        /// <summary>
        /// Same chain, but o and ㅇ are stripped in two separate steps, so a prefix of both letters
        /// is removed.
        /// </summary>
        internal static string GetHeadDeletedText_old(string inpText)
        {
            return Regex.Replace(Regex.Replace(Regex.Replace(Regex.Replace(Regex.Replace(
                Regex.Replace(
                    Regex.Replace(
                        Regex.Replace(
                            Regex.Replace(
                                Regex.Replace(inpText, "^[^0-9a-zA-Z가-힣[(]*", ""), "^o *", ""),
                            "^ㅇ *", ""),
                        "^[0-9]{1,2}\\.+[0-9]{1,2}\\.[0-9]{1,2}", ""),
                    "^[0-9]{1,2}\\.+[0-9]{1,2}\\.", ""),
                "^[0-9]{1,2}\\.+[0-9]{1,2}", ""),
                "^[0-9]{1,2}\\.+", ""),
                "^제\\s{0,5}[0-9]{1,2}\\s{0,5}[장절]+", ""),
                "^[0-9]{1,2}[)}\\]]+", ""), "^[^0-9a-zA-Z가-힣[(]*", "");
        }//End GetHeadDeletedText_old

        /// <summary>
        /// Matches caption labels such as "그림 3" or "표 2-1." after leading symbols, allowing a
        /// bracketed number placeholder and up to two further .N or -N parts, followed by one
        /// symbol and spaces.
        /// </summary>
        readonly Regex regexIsFigureTableNumberLabel = new Regex(@"^[^0-9a-zA-Z가-힣 ]*(그림|표|Fig.|Table) [0-9]{1,3}(\[그림 번호\]|\[표 번호\])?((\.|-)[0-9]{1,3}(\[그림 번호\]|\[표 번호\])?){0,2}[^0-9a-zA-Z가-힣 ]?[ ]*");

        /// <summary>
        /// Removes the trailing run of characters other than ASCII letters and digits, Hangul
        /// syllables and ')'; "결론 ..." becomes "결론" and "(a) " stays "(a)".
        /// </summary>
        internal static string GetSpecialBlankEndRemovedText(string text)
        {
            Regex regex = new Regex(@"[^0-9a-zA-Z가-힣)]*$");
            text = regex.Replace(text, string.Empty);
            return text;
        }

        /// <summary>
        /// Reads the text at the current cursor into om and keeps the call's return code in rlt, so
        /// the cursor must be placed beforehand.
        /// </summary>
        internal void GetText()
        {
            this.rlt = hwp.GetText(out this.om);
        }//End GetText

        internal void GetPos()
        {
            // Passed by ref, so the call may replace the lpp object.
            hwp.GetPos(ref this.lpp);
        }//End GetPos
    }//End class HwpText
    #endregion

    #region HwpTextCollection
    class HwpTextCollection : List<HwpText>
    {
        /// <summary>
        /// Sorts in place and returns the same instance for chaining.
        /// </summary>
        internal HwpTextCollection SortBySerialNumber()
        {
            this.Sort(delegate (HwpText x, HwpText y)
            {
                return x.SerialNumber.CompareTo(y.SerialNumber);
            });

            return this;
        }

        private void SortByPosParaList()
        {
            this.Sort(delegate (HwpText x, HwpText y)
            {
                return x.Lpp.pos.CompareTo(y.Lpp.pos);
            });
            this.Sort(delegate (HwpText x, HwpText y)
            {
                return x.Lpp.para.CompareTo(y.Lpp.para);
            });
            this.Sort(delegate (HwpText x, HwpText y)
            {
                return x.Lpp.pos.CompareTo(y.Lpp.pos);
            });
        }

        /// <summary>
        /// Starts at 0, so an empty collection gives 0.
        /// </summary>
        internal int MaxListNum()
        {
            int maxList = 0;
            foreach (HwpText text in this)
            { if (text.Lpp.list > maxList) { maxList = text.Lpp.list; } }

            return maxList;
        }

        internal int MaxParaNum()
        {
            int maxPara = 0;
            foreach (HwpText text in this)
            { if (text.Lpp.para > maxPara) { maxPara = text.Lpp.para; } }

            return maxPara;
        }

        /// <summary>
        /// Joins the texts in their current order; a text whose om is still null adds nothing,
        /// since concatenating null adds an empty string.
        /// </summary>
        internal string GetString()
        {
            string text = string.Empty;
            foreach (HwpText t in this)
            {
                text += t.Text;
            }
            return text;
        }
    }//End class HwpTextCollection
    #endregion
}
