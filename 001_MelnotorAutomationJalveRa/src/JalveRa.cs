/*
 * Wraps one Hangul word processor automation object and turns its actions into C# calls for moving
 * the caret, writing and formatting text, searching, and working with styles, bullets and fields.
 * Most calls follow one pattern: CreateAction or CreateActionAndParameterSet fills the act and set
 * fields, CreateSubset fills subset, SetItem and SetSubsetItem write into them, and
 * Act_Execute_set runs the action, so each Create call replaces what the previous one built. The
 * find methods open a text scan with InitScan, read it with GetText and call ReleaseScan before
 * each return. Field methods work on names of the form name{{n}}.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using System.Windows.Forms;

using System.Drawing;

namespace Melnotor.Automation.JalveRa
{
    public partial class JalveRa
    {
        /// <summary>
        /// Cache behind the Ctrls property; it keeps the first walk's result until the property
        /// setter replaces it.
        /// </summary>
        internal HwpCtrlCollection ctrls;

        /// <summary>
        /// Every call goes through this object; Quit sets it to null, after which IsConnected
        /// returns false.
        /// </summary>
        public HwpObject hwp;
        private int hwpMajorVersion;
        private int hwpMinorVersion;
        private int hwpOcxMajorVersion;
        private int hwpOcxMinorVersion;
        /// <summary>
        /// act, set and subset hold the action, parameter set and nested set last built by the
        /// Create methods; every SetItem, GetItem and Act_Execute_set call works on whatever they
        /// hold at that moment.
        /// </summary>
        private HwpAction act;
        private dynamic? set;
        private dynamic? subset;
        /// <summary>
        /// Cache behind the Texts property, filled by GetTexts().
        /// </summary>
        private HwpTextCollection texts;

        // Basic

        public bool Open(string fileName)
        {
            // Registers the named module with the automation object before opening, then returns
            // the result hwp.Open gives for the file.
            hwp.RegisterModule("FilePathCheckDLL", "FilePathCheckerModuleExample");
            return hwp.Open(fileName);
        }

        public void CloseFile()
        {
            Run(Act.FileClose, 1);
        }

        public void Quit()
        {
            hwp.Quit();
            // With the reference cleared, IsConnected reports false and Run's catch block throws
            // its connection error instead of ignoring the failure.
            hwp = null;
        }

        public void QuitWithoutSave()
        {
            // Closes the active document, passing false, and then quits the program.
            ActiveDocument.Close(false);
            Quit();
        }

        /// <summary>
        /// Every argument is in millimetres and goes through MiliToHwpUnit, so 20 mm becomes 20 *
        /// 7200 / 25.4 = 5669.29, rounded to 5669 units.
        /// </summary>
        public void SetPaperMargin(double top, double bottom, double left, double right, double head, double tail)
        {
            // Loads defaults into the PageSetup set and creates its PageDef subset without subset
            // defaults; it throws ArgumentException when the loaded set has no PageDef item.
            CreateActionAndParameterSetAndSubset(Act.PageSetup, PsetPageSetup.PageDef, Pset.PageDef);
            SetSubsetItem(PsetPageDef.TopMargin, MiliToHwpUnit(top));
            SetSubsetItem(PsetPageDef.BottomMargin, MiliToHwpUnit(bottom));
            SetSubsetItem(PsetPageDef.LeftMargin, MiliToHwpUnit(left));
            SetSubsetItem(PsetPageDef.RightMargin, MiliToHwpUnit(right));
            SetSubsetItem(PsetPageDef.HeaderLen, MiliToHwpUnit(head));
            SetSubsetItem(PsetPageDef.FooterLen, MiliToHwpUnit(tail));
            Act_Execute_set();
        }

        /// <summary>
        /// Returns the width left for text in millimetres: paper width minus left margin, right
        /// margin and gutter, read from the loaded defaults. For 210 mm paper (59528 units), 30 mm
        /// margins (8504 units each) and no gutter, 59528 - 17008 = 42520 units, which is 150 mm.
        /// </summary>
        internal double GetPageWidth()
        {
            CreateActionAndParameterSet(Act.PageSetup);
            // This overload takes the PageDef item already in the loaded set rather than making a
            // new item set, so the reads below see the loaded values.
            CreateSubset(PsetPageSetup.PageDef);
            int paperWidth = GetSubsetItemInt(PsetPageDef.PaperWidth);
            int leftMargin = GetSubsetItemInt(PsetPageDef.LeftMargin);
            int rightMargin = GetSubsetItemInt(PsetPageDef.RightMargin);
            int gutter = GetSubsetItemInt(PsetPageDef.GutterLen);

            return HwpUnitToMili(paperWidth - leftMargin - rightMargin - gutter);
        }

        //복사하기
        public void Copy()
        {
            Run(Act.Copy, 1);
        }

        //커서 위치의 해당 페이지와 해당 페이지+numPage만큼 선택해서 복사하고 문서 맨 아래에 복사하고 줄 나누기(페이지 나누기) 하고 붙여넣기하기
        public void CopyPagesToDocEnd(int strPage, int numPage = 1)
        {
            //스트페이지와 엔드페이지 선택하기 (엔드페이지 남기기)
            SelectPages(strPage, numPage);

            //복사하기
            Copy();

            //문서의 맨아래로 이동
            MoveDocEnd();

            //페이지 나누기
            CtrlEnter(1);

            //붙여넣기
            Paste();
        }

        //붙여넣기
        public void Paste()
        {
            Run(Act.Paste, 1);
        }

        /// <summary>
        /// Passes type as the Type item of ShapeCopyPaste; ShapeCopyPasteStyle calls this with 4.
        /// </summary>
        public void ShapeCopyPaste(int type = 2)
        {
            CreateActionAndParameterSet(Act.ShapeCopyPaste);
            SetItem(PsetShapeCopyPaste.Type, type);
            Act_Execute_set();
        }

        public void ShapeCopyPasteStyle()
        {
            ShapeCopyPaste(4);
        }

        /// <summary>
        /// Repeats the move n times and stops with false at the first move the program refuses;
        /// with n of 0 or less nothing moves and the result is true.
        /// </summary>
        public bool MovePos(int moveID, int n = 1)
        {
            for (int i = 0; i < n; i++)
            {
                if (!hwp.MovePos(moveID))
                {
                    return false;
                }
            }
            return true;
        }

        public bool MoveDocStart()
        {
            return MovePos(2);
        }

        public bool MoveDocEnd()
        {
            return MovePos(3);
        }

        /// <summary>
        /// Unlike MovePos, these run named actions n times and report no success or failure.
        /// </summary>
        public void MoveLeft(int n = 1)
        {
            Run(Act.MoveLeft, n);
        }


        public void MoveRight(int n = 1)
        {
            Run(Act.MoveRight, n);
        }

        public void MoveUp(int n = 1)
        {
            Run(Act.MoveUp, n);
        }
        public void MoveDown(int n = 1)
        {
            Run(Act.MoveDown, n);
        }

        public void MoveParaStart()
        {
            MovePos(6);
        }

        public void MoveParaEnd()
        {
            MovePos(7);
        }

        public void MovePrePara(int n = 1)
        {
            MovePos(11, n);
        }

        public void MoveNextPara(int n = 1)
        {
            MovePos(10, n);
        }

        /// <summary>
        /// The find methods call this before ReleaseScan so the caret lands where the scan last
        /// read text.
        /// </summary>
        private void MoveScanPos()
        {
            MovePos(201);
        }

        /// <summary>
        /// Runs Goto with value as its DialogResult item and selectionIndex as SetSelectionIndex;
        /// GotoPage passes the page number with 1.
        /// </summary>
        internal void Goto(int value, int selectionIndex)
        {
            CreateActionAndParameterSet(Act.Goto);
            SetItem(PsetGoto.DialogResult, value);
            SetItem(PsetGoto.SetSelectionIndex, selectionIndex);
            Act_Execute_set();
        }

        public void GotoPage(int page)
        {
            Goto(page, 1);
        }

        public void SetPos(int list, int para, int pos)
        {
            hwp.SetPos(list, para, pos);
        }

        internal void SetPos(HwpPosition lpp)
        {
            hwp.SetPos(lpp.list, lpp.para, lpp.pos);
        }

        internal void SetPos(HwpCtrl ctrl)
        {
            SetPos(ctrl.Lpp);
        }
        /// <summary>
        /// Offset 0 places the caret at the start of the paragraph.
        /// </summary>
        internal void SetPos(HwpParagraph para)
        {
            SetPos(para.List, para.Para, 0);
        }

        /// <summary>
        /// Fills the list, paragraph and offset fields of the caller's position in place.
        /// </summary>
        internal void GetPos(ref HwpPosition lpp)
        {
            hwp.GetPos(out lpp.list, out lpp.para, out lpp.pos);
        }
        /// <summary>
        /// Returns a new position read from the caret; CurPara, FindText and FindTextRegex build on
        /// it.
        /// </summary>
        public HwpPosition GetPos()
        {
            HwpPosition lpp = new();
            GetPos(ref lpp);
            return lpp;
        }

        public void ScrollPrev(int n = 1)
        {
            Run(Act.MoveScrollPrev, n);
        }
        public void ScrollNext(int n = 1)
        {
            Run(Act.MoveScrollNext, n);
        }
        public void ScrollUp(int n = 1)
        {
            Run(Act.MoveScrollUp, n);
        }
        public void ScrollDown(int n = 1)
        {
            Run(Act.MoveScrollDown, n);
        }

        /// <summary>
        /// Inserts the text through the InsertText action and then adds numEnter paragraph breaks;
        /// the default 0 adds none because Run loops zero times.
        /// </summary>
        public void WriteText(string text, int numEnter = 0)
        {
            CreateActionAndParameterSet(Act.InsertText);
            SetItem(PsetInsertText.Text, text);
            Act_Execute_set();
            Enter(numEnter);
        }


        /// <summary>
        /// Turns bold on with SetFont before writing and leaves it on for text written afterwards;
        /// the call also switches underline off, and -51 and 0 leave spacing and width ratio
        /// unchanged.
        /// </summary>
        public void WriteTextBold(string text, Font font = Font.None, int fontSize = -1)
        {
            SetFont(fontSize, font, true, false, -51, 0);
            WriteText(text);
        }

        /// <summary>
        /// Underline is on only while the text is written. For numEnter 2 after "abc": a space is
        /// written, a break splits the paragraph, MoveLeft goes back before the break, BackSpace
        /// removes the space, MoveRight returns to the new paragraph, and one more break follows,
        /// two breaks in all.
        /// </summary>
        public void WriteTextUnderline(string text, int numEnter = 0)
        {
            SetFontUnderline(true);
            WriteText(text);
            SetFontUnderline(false);

            if (numEnter > 0)
            {
                WriteText(" ");
                Enter();
                MoveLeft();
                BackSpace();
                MoveRight();
                Enter(numEnter - 1);
            }
        }

        public void WriteTextEnter(string text, int numEnter = 1)
        {
            WriteText(text, numEnter);
        }

        /// <summary>
        /// Starts a block selection at the caret; SelectPages and SelectPara then move the caret to
        /// set its other end.
        /// </summary>
        public void Select()
        {
            Run(Act.Select);
        }

        public void SelectAll()
        {
            Run(Act.SelectAll);
        }

        internal void SelectText(int para0, int pos0, int para1, int pos1)
        {
            hwp.SelectText(para0, pos0, para1, pos1);
        }

        /// <summary>
        /// For strPage 3 and numPage 2 it goes to page 3, starts the selection, goes to page 5 and
        /// steps one left, so the selection ends just before the start of page 5.
        /// </summary>
        public void SelectPages(int strPage, int numPage = 1)
        {
            GotoPage(strPage);

            //블록 선택의 시작점
            Select();

            //페이지 선택하기 numPage만큼
            GotoPage(strPage + numPage);

            //커서 한칸 왼쪽으로 (p-1페이지 선택하기)
            MoveLeft(1);
        }

        /// <summary>
        /// Selects from the start to the end of the caret's paragraph.
        /// </summary>
        public void SelectPara()
        {
            MoveParaStart();
            Select();
            MoveParaEnd();
        }

        public void SelectCtrlFront()
        {
            Run(Act.SelectCtrlFront);
        }

        public void SelectCtrlReverse()
        {
            Run(Act.SelectCtrlReverse);
        }

        /// <summary>
        /// Runs Cancel n times; the find methods and SetFontColorAll use it to drop any selection
        /// before they begin.
        /// </summary>
        public void Cancel(int n = 1)
        {
            Run(Act.Cancel, n);
        }

        public HwpSelectionMode SelectionMode
        {
            get
            {
                return (HwpSelectionMode)hwp.SelectionMode;
            }
        }

        public void Enter(int n = 1)
        {
            Run(Act.BreakPara, n);
        }

        public void CtrlEnter(int n = 1)
        {
            Run(Act.BreakPage, n);
        }

        public void Delete(int n = 1)
        {
            Run(Act.Delete, n);
        }

        public void BackSpace(int n = 1)
        {
            Run(Act.DeleteBack, n);
        }

        /// <summary>
        /// Each argument has a value that means leave unchanged: size -1, Font.None, null for bold
        /// and underline, jaGan outside -50 to 50, and jangPyeong outside 50 to 200. The CharShape
        /// set starts from its defaults, only the chosen items are written, and the action runs
        /// once.
        /// </summary>
        public void SetFont(
            float size = -1,   //-1이면 적용안함, float
            Font font = Font.None, //폰트 문어CB
            bool? bold = false,
            bool? underline = false,
            int jaGan = -51, //-51이면 적용안함
            int jangPyeong = 0 //0이면 적용안함
            )
        {
            CreateActionAndParameterSet(Act.CharShape);
            if (font != Font.None)
            {
                String fontName = GetFontName(font);

                SetItem(PsetCharShape.FaceNameHangul, fontName);
                SetItem(PsetCharShape.FaceNameLatin, fontName);
                SetItem(PsetCharShape.FaceNameHanja, fontName);
                SetItem(PsetCharShape.FaceNameJapanese, fontName);
                SetItem(PsetCharShape.FaceNameSymbol, fontName);
                SetItem(PsetCharShape.FaceNameUser, fontName);
                SetItem(PsetCharShape.FaceNameOther, fontName);
                SetItem(PsetCharShape.FontTypeHangul, 1);
                SetItem(PsetCharShape.FontTypeLatin, 1);
                SetItem(PsetCharShape.FontTypeHanja, 1);
                SetItem(PsetCharShape.FontTypeJapanese, 1);
                SetItem(PsetCharShape.FontTypeSymbol, 1);
                SetItem(PsetCharShape.FontTypeUser, 1);
                SetItem(PsetCharShape.FontTypeOther, 1);
            }
            // Size is in points and stored times 100, so 10.5 becomes 1050; zero and negative
            // sizes are skipped.
            if (size > 0) SetItem(PsetCharShape.Height, PointToHwpUnit(size));
            if (bold != null) SetItem(PsetCharShape.Bold, bold);
            // True writes underline type 1 and false writes type 0, so passing false removes an
            // underline rather than leaving it as it is.
            if (underline != null)
            {
                if ((bool)underline)
                {
                    SetItem(PsetCharShape.UnderlineType, 1);//밑줄있음
                }
                else
                {
                    SetItem(PsetCharShape.UnderlineType, 0);//밑줄없음
                }
            }

            // The default -51 lies just below the range, so spacing is written only when a value
            // from -50 to 50 is given.
            if (jaGan >= -50 && jaGan <= 50)
            {
                SetItem(PsetCharShape.SpacingHangul, jaGan);
                SetItem(PsetCharShape.SpacingLatin, jaGan);
                SetItem(PsetCharShape.SpacingHanja, jaGan);
                SetItem(PsetCharShape.SpacingJapanese, jaGan);
                SetItem(PsetCharShape.SpacingSymbol, jaGan);
                SetItem(PsetCharShape.SpacingUser, jaGan);
                SetItem(PsetCharShape.SpacingOther, jaGan);
            }
            // Only a width ratio from 50 to 200 percent is applied; other values leave the current ratio.
            if (jangPyeong >= 50 && jangPyeong <= 200)
            {
                SetItem(PsetCharShape.RatioHangul, jangPyeong);
                SetItem(PsetCharShape.RatioLatin, jangPyeong);
                SetItem(PsetCharShape.RatioHanja, jangPyeong);
                SetItem(PsetCharShape.RatioJapanese, jangPyeong);
                SetItem(PsetCharShape.RatioSymbol, jangPyeong);
                SetItem(PsetCharShape.RatioUser, jangPyeong);
                SetItem(PsetCharShape.RatioOther, jangPyeong);
            }
            Act_Execute_set();
        }

        /// <summary>
        /// Returns the enum member's name as the face name, except for the members listed here,
        /// whose face names differ from the member name, for example by an added space.
        /// </summary>
        private string GetFontName(Font font)
        {
            if (font.ToString() == "맑은고딕")
            {
                return "맑은 고딕";
            }
            else if (font.ToString() == "띄어쓰기가 들어간 폰트명")
            {
                return "띄어쓴 한글 시스템의 폰트명";
            }
            else
            {
                return font.ToString();
            }
        }

        internal int EditMode
        {
            get
            {
                return hwp.EditMode;
            }
        }


        // ===== 5. 파일내 찾기

        internal int FindEmptyParagraph_selectOnePara()
        {
            // Returns 0 after selecting the first blank paragraph and 1 when none is found, the
            // reverse of FindText, which uses 1 for found. A piece counts as blank when GetText
            // returned 3 and removing every character except ASCII letters, digits and Hangul
            // syllables leaves nothing; reading stops when GetText returns 0 or 1.
            Cancel(); //cancel any selection

            InitScan(4, 55); //한글 초기화 스캔

            // Starting at 2 makes the loop read at least once.
            int retVal = 2;
            while (retVal != 0 && retVal != 1)
            {
                //한줄씩 읽기
                retVal = GetText(out string text);

                //문서의 끝을 만나면 빠져나감.
                if (retVal == 1)
                {
                    break;
                }

                //알파뉴머릭과 한글이 모두 없는 공백의 text인지 확인
                if (Regex.Replace(text, "[^a-zA-Z0-9가-힣]", "") == string.Empty
                    && retVal == 3)
                {
                    //찾았으므로 스캔 위치로 이동한다.
                    MoveScanPos();

                    ReleaseScan();
                    // After the scan is released, the selection runs from the caret to the
                    // paragraph end and one step further right.
                    Select();
                    MoveParaEnd();
                    MoveRight(1);

                    return 0;
                }
            }

            ReleaseScan();
            return 1;


        }

        /// <summary>
        /// Returns false when r is 1; otherwise returns true only if the text ends in CRLF and
        /// every character before it is something other than an ASCII letter, a digit, a Hangul
        /// syllable, ~ or &amp;. "  \r\n" and "-\r\n" give true; "a\r\n" and "~\r\n" give false.
        /// </summary>
        private bool IsEmptyParagraphText(string text, int r)
        {
            if (r != 3 && r == 1)
            {
                return false;
            }

            if (Regex.IsMatch(text, "^[^a-zA-Z0-9가-힣~&]*\r\n$"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns 1 and selects the first occurrence of findingText, or 0 when it is not found or
        /// a piece cannot be searched. Each piece from GetText is searched on its own, so text
        /// split across two pieces does not match.
        /// </summary>
        public int FindText(string findingText)
        {
            Cancel(); //cancel any selection

            InitScan(7, 7); //한글 초기화 스캔

            int retVal = 2;
            int strIndex;
            string text = "";
            while (retVal != 0 && retVal != 1)
            {
                //한줄씩 읽기
                retVal = GetText(out text);
                // If the text cannot be searched, the scan is released and the method returns
                // 0.
                try
                {
                    //string compare
                    strIndex = text.IndexOf(findingText);
                }
                catch (Exception)  //글자가 아닌 문자로 된 공문서도 있음.
                {
                    ReleaseScan();
                    return 0; //찾지 못했음
                }

                // If the scan position is offset 0 and the piece is "abc def", searching "def"
                // gives strIndex 4, so offsets 4 to 7 of that paragraph are selected.
                if (strIndex != -1)
                {
                    //찾았으므로 스캔 위치로 이동한다.
                    MoveScanPos();

                    ReleaseScan();
                    HwpPosition lpp = GetPos();

                    //한글 버그. 실제로 selection 이 이렇게 되면 위치 한칸이 틀어짐.
                    SelectText(lpp.para, lpp.pos + strIndex, lpp.para, lpp.pos + strIndex + findingText.Length);
                    return 1;
                }

            }

            ReleaseScan();
            return 0;
        }

        /// <summary>
        /// Uses the same scan, selection and return codes as FindText but matches a regular
        /// expression; an invalid pattern makes Regex.Match throw, which releases the scan and
        /// returns 0.
        /// </summary>
        public int FindTextRegex(
            string regularExpression,
            int range = 7)
        {
            Cancel(); //cancel any selection

            InitScan(7, 7);   //hangul doc의 모든 text를 읽어온다.

            int retVal = 2;
            string text = "";
            while (retVal != 0 && retVal != 1)
            {
                //한줄씩 읽기
                retVal = GetText(out text);
                Match matchResult;
                try
                {
                    //정규식 검색
                    matchResult = Regex.Match(text, regularExpression);
                }
                catch (Exception)
                {
                    ReleaseScan();
                    return 0; //찾지 못했음
                }

                // The match's Index and Length set the selection: a match at index 2 with length 3
                // selects pos + 2 to pos + 5.
                if (matchResult.Success)
                {
                    //찾았으므로 스캔 위치로 이동
                    MoveScanPos();

                    ReleaseScan();
                    HwpPosition lpp = GetPos();

                    //한글 버그.
                    SelectText(lpp.para, lpp.pos + matchResult.Index,
                        lpp.para, lpp.pos + matchResult.Index + matchResult.Length);
                    return 1;
                }
            }

            ReleaseScan();
            return 0;
        }

        public int FindTextRegexAtList(string regularExpression)
        {
            return FindTextRegex(
                regularExpression,
                5);
        }


        /// <summary>
        /// Runs SelectCtrlFront and returns 0 in every case.
        /// </summary>
        internal int GotoTable()
        {
            SelectCtrlFront();

            return 0;
        }


        // ===== 7. 단락 스타일과 글자 모양 =====

        public void SetUpParagraphFont(
            float size = -1,   //-1이면 적용안함, float
            Font font = Font.None, //폰트 문어CB
            bool bold = false,
            bool underline = false,
            int jaGan = -51, //-51이면 적용안함
            int jangPyeong = 0 //0이면 적용안함
            )
        {
            // Formats the paragraph before the caret and then moves forward again; bold and
            // underline are plain bools here, so both are always written and false clears them.
            MovePrePara(); //이전 단락으로 이동
            SetFont(size, font, bold, underline, jaGan, jangPyeong);
            MoveNextPara();
        }

        /// <summary>
        /// The pattern takes optional whitespace, exactly one of -, ○, o, ․ or ㅇ, then optional
        /// whitespace, anchored at the start of a piece; "  ○ text" matches at index 0 with length
        /// 4.
        /// </summary>
        internal int FindTextHeading()
        {
            return FindTextRegexAtList(@"^\s*[-○o․ㅇ]{1}\s*");
        }

        /// <summary>
        /// The false passed for underline is written as underline type 0, so SetFontBold also
        /// removes any underline.
        /// </summary>
        public void SetFontBold(bool bold = true)
        {
            SetFont(-1, Font.None, bold, false);
        }
        /// <summary>
        /// Passing null for bold leaves bold as it is while underline is set.
        /// </summary>
        public void SetFontUnderline(bool underline = true)
        {
            SetFont(-1, Font.None, null, underline);
        }

        /// <summary>
        /// Reads TextColor from the CharShape defaults without running the action.
        /// </summary>
        public int GetFontColorInt()
        {
            CreateActionAndParameterSet(Act.CharShape);
            return Convert.ToInt32(GetItem(PsetCharShape.TextColor));
        }

        public void SetFontColor(HwpColor color = HwpColor.red)
        {
            SetFontColor((int)color);
        }
        public void SetFontColor(int color)
        {
            // Skips loading defaults and writes only TextColor before running the action.
            CreateActionAndParameterSet(Act.CharShape, false);
            SetItem(PsetCharShape.TextColor, color);
            Act_Execute_set();
        }

        

        public void SetParaBreakUnitHangle(int breakUnit = 0)
        {
            //set settings for the Paragraph shape. 39 options. Keyword related with '줄나눔'		
            CreateActionAndParameterSet(Act.ParagraphShape);
            SetItem(PsetParagraphShape.BreakNonLatinWord, (int)breakUnit);
            Act_Execute_set();
        }

        /// <summary>
        /// Selects the caret's paragraph, applies the style to it and then cancels the selection.
        /// </summary>
        public void SetParaStyle(int styleNumber)
        {
            SelectPara();
            SetStyle(styleNumber);
            Cancel();
        }

        public void SetParaMarginLeft(double margin)
        {
            CreateActionAndParameterSet(Act.ParagraphShape);
            // The margin is doubled before the conversion from points, so 10 becomes 20 points,
            // stored as 2000 units.
            SetItem(PsetParagraphShape.LeftMargin, PointToHwpUnit(margin * 2));
            Act_Execute_set();
        }

        public void SetParaHeadingNone()
        {
            CreateActionAndParameterSet(Act.ParaNumberBullet);
            SetItem(PsetParaNumberBullet.HeadingType, HeadType.None);
            Act_Execute_set();
        }

        public void SetParaHeading(string charShape)
        {
            // CreateSubset here makes a new BulletShape item set under Bullet and loads its
            // defaults.
            CreateActionAndParameterSet(Act.BulletDlg);
            SetItem(PsetBulletDlg.HeadingType, HeadType.Bullet);
            CreateSubset(PsetBulletDlg.Bullet, Pset.BulletShape);
            // Characters other than the four listed fall back to the same code as "■".
            switch (charShape)
            {
                case "■"://■ 흑색 네모 \uc173e↲
                    SetSubsetItem(PsetBulletShape.BulletChar, 61550);
                    break;

                case "□"://□ 백색 네모 \u25a1↲
                    SetSubsetItem(PsetBulletShape.BulletChar, 9633);
                    break;
                case "○"://○ 백색 원 \u25cb↲
                    SetSubsetItem(PsetBulletShape.BulletChar, 9711);
                    break;
                case "-":
                    SetSubsetItem(PsetBulletShape.BulletChar, 45);
                    break;
                default:
                    SetSubsetItem(PsetBulletShape.BulletChar, 61550);
                    break;
            }

            SetSubsetItem(PsetBulletShape.WidthAdjust, PointToHwpUnit(0));  //머릿표 폭 자동조정은 꺼진다
            SetSubsetItem(PsetBulletShape.TextOffset, 50);
            SetSubsetItem(PsetBulletShape.TextOffsetType, 0);
            SetSubsetItem(PsetBulletShape.Alignment, ParaHeadAlign.Left); //왼쪽 정렬
            SetSubsetItem(PsetBulletShape.UseInstWidth, 0);
            SetSubsetItem(PsetBulletShape.AutoIndent, 1);
            SetSubsetItem(PsetBulletShape.HasCharShape, 0);
            SetSubsetItem(PsetBulletShape.HasImage, 0);

            Act_Execute_set();
        }

        public void ShiftTab()
        {
            Run(Act.ParagraphShapeIndentAtCaret);
        }

        internal void SetAlignment(HwpAlign align)
        {
            CreateActionAndParameterSet(Act.ParagraphShape);
            SetItem(PsetParagraphShape.AlignType, align);
            Act_Execute_set();
        }

        public void SetAlignmentNormal()
        {
            SetAlignment(HwpAlign.normal);
        }
        public void SetAlignmentLeft()
        {
            SetAlignment(HwpAlign.left);
        }
        public void SetAlignmentCenter()
        {
            SetAlignment(HwpAlign.center);
        }
        public void SetAlignmentRight()
        {
            SetAlignment(HwpAlign.right);
        }

        //한글은 기본적으로 20개의 스타일을 지원하고 있으며 사용자 정의 스타일을 추가해서 사용하기도 합니다. 
        //스타일 변경 sActName= R"(Style)";  sSetName= R"(StyleEx)";
        //StyleEx ParameterSet Item
        /*
        Item Name	 Type	 Description
        Apply	BSTR	The number to be applied(default -- apply to the paragraph.
        Type	BSTR	Val : Template -> Style 양식에 등록.
        NameLocal	BSTR	Local file name.
        NameLocals	BSTR	Local file name.
        Item	BSTR	Style name to be applied
        Style	BSTR	Style
        StyleItem	BSTR	Not supported. Style name to be applied.
        Filename	BSTR	File name where the Style info is.
        AddUndo	BSTR	The flag for whether to be saved as Undo or not.(Type is not in the normal style)
        Create	BSTR	Whether to be created or not if there is not same name style..(Type is not in the normal style)
        ModifyInUse	BSTR	Whether to be applied in real time to the paragraph where currently the style is applied.(Type is not in the normal style)
        Redefine	BSTR	Whether to be redefined as the currently caret position (to be a caret or selection area when invoking) (Type is not in the normal style)
        */

        public void SetStyle(int styleNumber)
        {
            //setting for the paragraph shape.
            CreateActionAndParameterSet(Act.StyleEx);
            SetItem(PsetStyleEx.Apply, styleNumber);
            Act_Execute_set();
        }

        /// <summary>
        /// Runs StyleEx with Type 0 and then StyleTemplate, each on freshly loaded defaults.
        /// </summary>
        internal void AddStyle()
        {
            //use template style
            CreateActionAndParameterSet(Act.StyleEx);
            SetItem(PsetStyleEx.Type, 0);
            set.ItemExist("Apply");
            set.ItemExist("NameLocal");
            set.ItemExist("Type");
            set.ItemExist("StyleItem");
            Act_Execute_set();

            //set template file
            CreateActionAndParameterSet(Act.StyleTemplate);
            set.ItemExist("Filename");
            set.ItemExist("NameLocals");
            set.ItemExist("StyleItem");
            set.ItemExist("Style");
            set.ItemExist("Item");
            Act_Execute_set();
        }

        /// <summary>
        /// Reads Apply from the StyleEx defaults without running the action; SetStyle writes the
        /// same item.
        /// </summary>
        internal int GetStyleIndex()
        {
            CreateActionAndParameterSet(Act.StyleEx);
            return GetItemInt(PsetStyleEx.Apply);
        }

        //새 번호, 글머리표를 설정합니다.

        // Heading의 Type은 없음, Bullet, Numbered List, Outline의 네 종류가 있으며,
        // Numbered List와 Outline은 스타일 별로 저장되므로 스타일에서 수정하여야 하며, 
        // 직접 설정은 Bullet(글머리표) 형식만 가능하다.
        internal void SetParaBullet(int bulletCharCode)
        {
            // Throws ArgumentException when the ParaNumberBullet defaults have no Bullet item;
            // otherwise writes heading type 3 and the character code into the new BulletShape
            // subset.
            CreateActionAndParameterSetAndSubset(Act.ParaNumberBullet, PsetParaNumberBullet.Bullet, Pset.BulletShape);
            SetItem(PsetParaNumberBullet.HeadingType, 3);
            SetSubsetItem(PsetBulletShape.BulletChar, bulletCharCode);
            Act_Execute_set();
        }

        internal void DeleteParaNumberBullet()
        {
            CreateActionAndParameterSet(Act.ParaNumberBullet);
            SetItem(PsetParaNumberBullet.HeadingType, 0);
            Act_Execute_set();
        }

        internal string GetHeadingString()
        {
            return hwp.GetHeadingString();
        }

        /// <summary>
        /// Builds one HwpField per name from GetFieldNames, split into name and number:
        /// "title{{2}}" gives name "title" and number 2. A name with no {{ or no digits inside its
        /// braces reaches Convert.ToInt32 as non-numeric text and throws FormatException.
        /// </summary>
        internal HwpFieldCollection GetFields()
        {
            string[] fieldNames = GetFieldNames();
            int nf = fieldNames.Length;
            HwpFieldCollection fields = new();

            for (int i = 0; i < nf; i++)
            {
                HwpField field = new HwpField();
                Regex re;
                re = new Regex("{{[0-9]*}}$");
                field.name = re.Replace(fieldNames[i], "");

                string number = fieldNames[i];
                re = new Regex("^.*{{");
                number = re.Replace(number, "");
                re = new Regex("}}$");
                number = re.Replace(number, "");
                field.number = Convert.ToInt32(number);
                fields.Add(field);
            }
            fields.CorrectFieldNumberAndCount();


            // All texts come back from one GetFieldText call: the request joins
            // name{{numberCorrected}} entries, each followed by \x02, and the reply is split on
            // \x02 and assigned to the fields in the same order.
            string sFields = string.Empty;
            for (int i = 0; i < nf; i++)
            {
                sFields += fields[i].name + "{{" + fields[i].numberCorrected.ToString() + "}}\x02";
            }

            string[] textInFields = hwp.GetFieldText(sFields).Split('\x02');
            for (int i = 0; i < nf; i++)
            {
                fields[i].text = textInFields[i];
            }
            return fields;
        }

        /// <summary>
        /// Writes nothing when the field does not exist; number -1 writes to the plain name and any
        /// other number to name{{number}}.
        /// </summary>
        internal void PutFieldText(string fieldName, string text, int number = -1)
        {
            if (FieldExist(fieldName))
            {
                if (number == -1)
                {
                    hwp.PutFieldText(fieldName, text);
                    return;
                }
                string name2 = fieldName + "{{" + number.ToString() + "}}";
                hwp.PutFieldText(name2, text);
            }
        }

        /// <summary>
        /// Walks the fields from last to first and writes text into the last number fields with
        /// that name, using their corrected numbers. With a{{0}}, b{{0}}, a{{1}}, a{{2}} and number
        /// 2, it writes a{{2}} and then a{{1}}.
        /// </summary>
        internal void PutFieldTextLast(string fieldName, string text, int number = 1)
        {
            if (!FieldExist(fieldName)) return;

            int found = 0;
            HwpFieldCollection fields = GetFields();
            for (int i = fields.Count - 1; i >= 0; i--)
            {
                if (fields[i].name.Equals(fieldName))
                {
                    PutFieldText(fieldName, text, fields[i].numberCorrected);
                    found++;
                }

                if (found == number) break;
            }
        }

        private string[] GetFieldNames()
        {
            hwp.GetFieldList(0, 3); //누름틀 스트링 리스트 초기화
            string fieldNames = hwp.GetFieldList(1, 3); // 필드 이름을 리스트로 가져옴. 누름틀이름{{index}}\x02필드이름{{index}}..., 구분자 \x02, index는 이름별로 부여되고 1부터 시작
            hwp.GetFieldList(2, 3); //누름틀 스트링 리스트 초기화
            // Empty entries are dropped, so a list with no names gives an empty array.
            string[] fieldNamesArray = fieldNames.Split(new[] { '\x02' }, StringSplitOptions.RemoveEmptyEntries);
            return fieldNamesArray;
        }

        internal bool FieldExist(string fieldName)
        {
            return hwp.FieldExist(fieldName);
        }

        /// <summary>
        /// fieldNumber -1 keeps the name as given; any other value appends {{n}}, and null, which
        /// also differs from -1, appends {{}}.
        /// </summary>
        internal void MoveToField(
            string fieldName,
            int? fieldNumber = -1,
            bool? inText = true,
            bool? atStart = true,
            bool? select = false)
        {
            if (fieldNumber != -1) //-1 이면 그대로
            {
                fieldName = fieldName + "{{" + fieldNumber.ToString() + "}}";
            }
            hwp.MoveToField(fieldName, inText, atStart, select);
        }

        /// <summary>
        /// Finds the field with FindBackward on a fresh GetFields result and moves to its name with
        /// its corrected number.
        /// </summary>
        internal void MoveToFieldLast(string fieldName,
                int? fieldNumberBackward = 0,
                bool? inText = true,
                bool? atStart = true,
                bool? select = false)
        {
            HwpField field = GetFields().FindBackward(fieldName, fieldNumberBackward);
            MoveToField(field.name, field.numberCorrected, inText, atStart, select);
        }

        // ctrl 관련 메서드

        public HwpCtrlCollection GetCtrls()
        {
            // Walks the control chain from HeadCtrl through Next until null, numbering the
            // controls 0, 1, 2 and so on in chain order; each call builds a new collection.
            HwpCtrlCollection ctrls = new HwpCtrlCollection(this);
            dynamic head = hwp.HeadCtrl;
            int n = 0;
            while (head != null)
            {
                HwpCtrl ctrl = new HwpCtrl(head, this);
                ctrl.ctrlNumber = n;
                ctrls.Add(ctrl);
                head = head.Next;
                n++;
            }
            return ctrls;
        }

        /// <summary>
        /// Built on the first read and kept; assigning null makes the next read walk the chain
        /// again.
        /// </summary>
        internal HwpCtrlCollection Ctrls
        {
            get
            {
                if (ctrls != null) return ctrls;

                ctrls = GetCtrls();
                return ctrls;
            }
            set
            {
                ctrls = value;
            }
        }

        // text 관련 메서드
        internal int GetText(out string text)
        {
            // The find loops treat 0 and 1 as the end of the scan, and
            // FindEmptyParagraph_selectOnePara accepts a blank piece only when this returns 3.
            return hwp.GetText(out text);
        }

        /// <summary>
        /// Defaults are option 7 and range 119, with all start and end values 0; every caller here
        /// pairs this with ReleaseScan.
        /// </summary>
        private bool InitScan(int option = 7, int range = 119, int spara = 0, int spos = 0, int epara = 0, int epos = 0)
        {
            return hwp.InitScan(option, range, spara, spos, epara, epos);
        }

        private void ReleaseScan()
        {
            hwp.ReleaseScan();
        }

        /// <summary>
        /// Builds a new paragraph from the caret position on each read.
        /// </summary>
        internal HwpParagraph CurPara
        {
            get
            {
                HwpPosition lpp = GetPos();
                return new HwpParagraph(this, lpp);
            }
        }
    }
}
