/*
 * Wraps one control object from a document and classifies, locates and manipulates it through the
 * owning JalveRa instance. The raw control is held in HwpCtrlCode, and its CtrlCh and CtrlID pick
 * an element type. That type decides how numbering is read and written, where the cursor lands and
 * how selection is made. Anchor position, the treat-as-character flag, numbering kind, type and
 * display name are each read on first use and then cached in fields, so later edits to the
 * document are not seen. SelectAsMouse reads the lpp field directly, so it calls SetPos first,
 * which fills that field through Lpp.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melnotor.Automation.JalveRa {
    public class HwpCtrl : HwpElem {
        
        public HwpCtrlCode code;
        internal JalveRa hwp;
        /// <summary>
        /// Starts at -1 and is not changed anywhere in this class.
        /// </summary>
        internal int ctrlNumber = -1;
        /// <summary>
        /// Filled only when GetText runs.
        /// </summary>
        internal string text;
        /// <summary>
        /// Stays null until Lpp or GetLpp runs; afterwards Lpp returns this cached anchor without
        /// asking the document again.
        /// </summary>
        HwpPosition lpp = null;
        /// <summary>
        /// Null means the flag has not been read yet; the TreatAsChar getter fills it on first
        /// access.
        /// </summary>
        bool? treatAsChar = null;
        string typeName = null;
        /// <summary>
        /// unDefined marks "not read yet". A read that finds no match stores none, which is cached
        /// like any other result.
        /// </summary>
        HwpNumberingType numberingType = HwpNumberingType.unDefined;

        /// <summary>
        /// The dynamic control is wrapped at once, so every later query goes through code rather
        /// than the raw object.
        /// </summary>
        public HwpCtrl (dynamic code, JalveRa hwp) {
            this.code = new HwpCtrlCode (code);
            this.hwp = hwp;
        }
        public string CtrlID {
            get { return code.CtrlID; }
        }
        public int CtrlCh {
            get { return code.CtrlCh; }
        }
        #region 조회
        internal string GetText () {
            // Builds a bracketed enum name, for example "[table]" for a table control, and keeps
            // it in text as well as returning it.
            text = "[" + Type.ToString () + "]";
            return text;
        }
        /// <summary>
        /// 컨트롤이 표인지 확인
        /// </summary>
        /// <returns></returns>
        internal bool IsTable () {
            // Checks only the ID string, not CtrlCh, so it can disagree with Type when an unusual
            // CtrlCh carries "tbl".
            return CtrlID == "tbl";
        }
        /// <summary>
        /// 컨트롤이 그림인지 확인
        /// </summary>
        /// <returns></returns>
        public bool IsFigure () {
            return CtrlID == "gso";
        }

        /// <summary>
        /// 컨트롤 개체에서 hwp문서 값을 가져오는 값이다.
        /// 이 값이 표나 특정 개체를 선하여 수정을 하거나 저장을 하는 경우에는 이 값이 정확한 값일 때 수행해야 한다.
        /// 이 값이 정확하지 않다면 선택할 수 없기 때문이다. 
        /// 이 값이 없다면 만들어야한다. 만드는 것은 어렵지 않다. 아래의 GetLpp 함수를 실행하면
        /// cody가 설정된 HwpCtrl의 Lpp 값이 수정된다.
        /// </summary>
        public override HwpPosition Lpp {
            // Assignment inside the expression caches the first result. Later calls return that
            // position even if text has moved the control since.
            get { return lpp != null ? lpp : lpp = GetLpp (); }
        }
        /// <summary>
        /// 이 함수를 실행하면 HwpCtrl의 Lpp 값이 수정된다.
        /// 이 값으로 컨트롤 개체에서 hwp문서 값을 가져오는 값이다.
        /// 이 값이 표나 특정 개체를 선하여 수정을 하거나 저장을 하는 경우에는 이 값이 정확한 값일 때 수행해야 한다.
        /// </summary>
        /// <returns></returns>
        internal HwpPosition GetLpp () {
            // Unlike Lpp, this always asks the document again and overwrites the cache.
            lpp = GetAnchorPos ();
            return lpp;
        }
        /// <summary>
        /// 컨트롤 개체의 앵커 위치를 가져온다.
        /// </summary>
        /// <returns></returns>
        internal HwpPosition GetAnchorPos () {
            HwpPosition result = new HwpPosition ();
            // Each item of the returned set is converted separately, giving a fresh HwpPosition on
            // every call.
            dynamic ctpos = code.GetAnchorPos (0);
            result.list = Convert.ToInt32 (ctpos.Item ("List"));
            result.para = Convert.ToInt32 (ctpos.Item ("Para"));
            result.pos = Convert.ToInt32 (ctpos.Item ("Pos"));
            return result;
        }
        #endregion
        #region 조작
        /// <summary>
        /// Hwp의 위치를 현재 컨트롤로 설정
        /// </summary>
        public void SetPos () {
            hwp.SetPos (Lpp);
        }
        /// <summary>
        /// 컨트롤 바로 앞으로 SetPos로 이동한다.
        /// </summary>
        public void SetPosBefore () {
            // Lands on the control's anchor position. The type switch below changes nothing
            // further, so the final cursor is always the SetPos position.
            SetPos ();
            switch (Type) {
            case HwpElemType.equation:
            case HwpElemType.table:
            case HwpElemType.figure:
                if (hwp.ViewProperties.ViewCtrlMark == false && TreatAsChar == false) {
                }
                break;
            default:
                break;
            }
        }
        /// <summary>
        /// 컨트롤 바로 뒤로 SetPos로 이동하고, 
        /// 컨트롤 마크를 보여주거나 컨트롤을 글자처럼 취급하는 경우에 한 칸 앞으로 이동시킨다.
        /// </summary>
        internal void SetPosAfter () {
            SetPos ();
            if (hwp.ViewProperties.ViewCtrlMark || TreatAsChar) {
                // Moves one step further whenever the control occupies a visible character cell,
                // so the cursor ends up past it.
                hwp.MovePos (16, 1);
            }
        }
        internal bool TreatAsChar {
            set {
                // The setter writes to the document through a dialog action at once, then caches
                // the value so the getter does not query again.
                hwp.Run (Act.ShapeObjDialog, code.code, PsetShapeObjDialog.TreatAsChar, value);
                treatAsChar = value;
            }
            get {
                if (treatAsChar != null) return (bool)treatAsChar;
                GetTreatAsChar ();
                return (bool)treatAsChar;
            }
        }
        void GetTreatAsChar () {
            /// 콘트롤 개체 TreatAsChar 가져오기
            hwp.CreateParameterSet (code);
            dynamic ret = hwp.GetItem ((object)PsetShapeObjDialog.TreatAsChar);
            treatAsChar = Convert.ToBoolean (ret);
        }
        public HwpNumberingType NumberingType {
            get {
                // A cached none or kind is returned directly. Controls of other types leave
                // unDefined, so every read runs GetNumberingType again.
                if (numberingType != HwpNumberingType.unDefined) return numberingType;
                GetNumberingType ();
                return numberingType;
            }
            set {
                numberingType = value;
                // Edits a copy of the property set, then assigns it back to code.Properties, which
                // is what stores the change.
                dynamic p = code.Properties;
                if (Type == HwpElemType.autoNum || Type == HwpElemType.newNum) {
                    // Automatic and new numbers keep their kind in NumType, read back by GetNumberingType.
                    switch (numberingType) {
                    case HwpNumberingType.page:
                        p.SetItem ("NumType", 0);
                        break;
                    case HwpNumberingType.footNote:
                        p.SetItem ("NumType", 1);
                        break;
                    case HwpNumberingType.endNote:
                        p.SetItem ("NumType", 2);
                        break;
                    case HwpNumberingType.figure:
                        p.SetItem ("NumType", 3);
                        break;
                    case HwpNumberingType.table:
                        p.SetItem ("NumType", 4);
                        break;
                    case HwpNumberingType.equation:
                        p.SetItem ("NumType", 5);
                        break;
                    default:
                        // Kinds with no NumType code, such as none, reset the cache to unDefined.
                        // The property set is still assigned back, but without a new NumType.
                        numberingType = HwpNumberingType.unDefined;
                        break;
                    }
                    code.Properties = p;
                    return;
                }
                // For other controls the written codes are: figure 1, table 2, equation 3. Every
                // other value, including page and note kinds, is written as 0.
                switch (numberingType) {
                case HwpNumberingType.figure:
                    p.SetItem ("NumberingType", 1);
                    break;
                case HwpNumberingType.table:
                    p.SetItem ("NumberingType", 2);
                    break;
                case HwpNumberingType.equation:
                    p.SetItem ("NumberingType", 3);
                    break;
                default:
                    p.SetItem ("NumberingType", 0);
                    break;
                }
                code.Properties = p;
            }
        }
        void GetNumberingType () {
            // Tables, figures and equations store NumberingType, where 1 is figure, 2 table and 3
            // equation. A setter write of table as 2 therefore reads back as table.
            if (Type == HwpElemType.table || Type == HwpElemType.figure || Type == HwpElemType.equation) {
                dynamic iNumberingType = code.Properties.Item ("NumberingType");
                int numType = Convert.ToInt32 (iNumberingType);
                switch (numType) {
                case 1:
                    numberingType = HwpNumberingType.figure;
                    break;
                case 2:
                    numberingType = HwpNumberingType.table;
                    break;
                case 3:
                    numberingType = HwpNumberingType.equation;
                    break;
                default:
                    numberingType = HwpNumberingType.none;
                    break;
                }
            } else if (Type == HwpElemType.autoNum || Type == HwpElemType.newNum) {
                dynamic prop = code.Properties;
                var numType = prop.Item ("NumType");
                switch (Convert.ToInt32 (numType)) {
                case 0:
                    numberingType = HwpNumberingType.page;
                    break;
                case 1:
                    numberingType = HwpNumberingType.footNote;
                    break;
                case 2:
                    numberingType = HwpNumberingType.endNote;
                    break;
                case 3:
                    numberingType = HwpNumberingType.figure;
                    break;
                case 4:
                    numberingType = HwpNumberingType.table;
                    break;
                case 5:
                    numberingType = HwpNumberingType.equation;
                    break;
                default:
                    numberingType = HwpNumberingType.none;
                    break;
                }
            }
        }
        /// <summary>
        /// HwpCtrl 개체로부터 Type로 변환 문자가 들어있는 필드값을 가져오는 속성
        /// </summary>
        public HwpElemType Type {
            get {
                // Classifies once; assigning through the setter replaces the cached value without
                // consulting the control.
                if (type != HwpElemType.undefined) return type;
                type = GetElemType ();
                return type;
            }
            set {
                type = value;
            }
        }
        internal HwpElemType GetElemType () {
            type = GetHwpCtrlTypeFromDHwpCtrlCode ();
            return type;
        }
        internal HwpElemType GetHwpCtrlTypeFromDHwpCtrlCode () {
            // Any CtrlCh/CtrlID pair not matched below stays etc. For example, CtrlCh 11 with an
            // ID other than "tbl", "gso" or "eqed" yields etc.
            HwpElemType type = HwpElemType.etc;
            int CtrlCh = code.CtrlCh;
            string CtrlID = code.CtrlID;
            switch (CtrlCh) {
            case 2:
                switch (CtrlID) {
                    case "cold": type = HwpElemType.cold; break;
                    case "secd": type = HwpElemType.secd; break;
                }
                break;
            case 3:
                // For CtrlCh 3, only "%hlk" is treated as a hyperlink start; every other ID is a
                // field start.
                if (CtrlID == "%hlk") type = HwpElemType.hyperlinkStart;
                else type = HwpElemType.fieldStart;
                break;
            case 4:
                type = HwpElemType.fieldEnd;
                break;                
            case 9:
                type = HwpElemType.tab;
                break;
            case 10:
                type = HwpElemType.forcedLineDevide;
                break;
            case 11:
                switch (CtrlID) {
                    case "tbl": type = HwpElemType.table; break;
                    case "gso": type = HwpElemType.figure; break;
                    case "eqed": type = HwpElemType.equation; break;
                }
                break;
            case 13:
                type = HwpElemType.paragraphDevide;
                break;
            case 15:
                type = HwpElemType.comment;
                break;
            case 16:
                switch (CtrlID) {
                    case "head": type = HwpElemType.header; break;
                    case "foot": type = HwpElemType.footer; break;
                }
                break;
            case 17:
                switch (CtrlID) {
                    case "fn": type = HwpElemType.footNote; break;
                    case "en": type = HwpElemType.endNote; break;
                }
                break;
            case 18:
                // CtrlCh 18 is autoNum regardless of ID. Under CtrlCh 21, autoNum needs the "atno"
                // ID.
                type = HwpElemType.autoNum;
                break;
            case 21:
                switch (CtrlID) {
                    case "pgnp": type = HwpElemType.newPageNum; break;
                    case "atno": type = HwpElemType.autoNum; break;
                    case "nwno": type = HwpElemType.newNum; break;
                    case "pghd": type = HwpElemType.hide; break;
                }
                break;
            }
            return type;
        }
        public void Delete () {
            // After SetPosAfter, one backspace removes the unit just before the cursor.
            SetPosAfter ();
            hwp.BackSpace (1);
        }
        public void Select () {
            // Cancels any current state before a new selection is started.
            hwp.Cancel (1);
            // Reading TreatAsChar may query the document on first use. When the control counts as
            // a character cell, it is selected by anchoring at the control and extending one step
            // right.
            if (TreatAsChar || hwp.ViewProperties.ViewCtrlMark) {
                SetPos ();
                hwp.Select ();
                hwp.MoveRight (1);
            } else {
                switch (Type) {
                case HwpElemType.table:
                case HwpElemType.figure:
                    // Free-floating tables and figures cannot be covered by a one-step cursor
                    // extension, so they use the control-selection path.
                    SelectAsMouse ();
                    break;
                default:
                    SetPos ();
                    hwp.Select ();
                    hwp.MoveRight (1);
                    return;
                }
            }
        }
        public void SelectAsMouse () {
            // Controls other than tables and figures leave after this cancel without selecting
            // anything.
            hwp.Cancel (1);
            switch (Type) {
            case HwpElemType.table:
            case HwpElemType.figure:
                break;
            default:
                return;
            }
            SetPos ();
            // Integer division of the cursor-to-anchor distance by 8. For example, cursor 16 and
            // anchor 0 give 2 reverse selections, while a difference below 8 gives 0 and takes the
            // front-selection path.
            var count = (hwp.GetPos ().pos - lpp.pos) / 8;
            if (count == 0) {
                hwp.SelectCtrlFront ();
                return;
            }
            for (int i = 0; i < count; i++) {
                hwp.SelectCtrlReverse ();
            }
        }
        public HwpFigure GetFigureCtrl () {
            // Creates a new figure wrapper on every call, sharing the raw control and the same
            // JalveRa instance.
            return new HwpFigure (this.code.code, this.hwp);
        }
        public string TypeName {
            get {
                // The label is computed once and cached, so a later change to Type does not change
                // the label.
                if (typeName != null) return typeName;
                var t = this.Type;
                switch (t) {
                    case HwpElemType.table: typeName = "표"; break;
                    case HwpElemType.figure: typeName = "그림"; break;
                    case HwpElemType.autoNum: typeName = "자동번호"; break;
                    case HwpElemType.newNum: typeName = "새번호"; break;
                    case HwpElemType.equation: typeName = "수식"; break;
                    case HwpElemType.header: typeName = "머릿말"; break;
                    case HwpElemType.footer: typeName = "꼬릿말"; break;
                    case HwpElemType.cold: typeName = "단"; break;
                    case HwpElemType.secd: typeName = "구역"; break;
                    case HwpElemType.fieldStart: typeName = "필드시작"; break;
                    case HwpElemType.fieldEnd: typeName = "필드끝"; break;
                    case HwpElemType.tab: typeName = "탭"; break;
                    case HwpElemType.forcedLineDevide: typeName = "줄나눔"; break;
                    case HwpElemType.paragraphDevide: typeName = "문단나눔"; break;
                    case HwpElemType.comment: typeName = "주석"; break;
                    case HwpElemType.pgnp: typeName = "쪽번호위치"; break;
                    case HwpElemType.hide: typeName = "감추기"; break;
                    case HwpElemType.newPageNum: typeName = "새쪽번호"; break;
                    case HwpElemType.hyperlinkStart: typeName = "링크시작"; break;
                    case HwpElemType.footNote: typeName = "각주"; break;
                    case HwpElemType.characterSuperposition: typeName = "글자겹치기"; break;
                    case HwpElemType.endNote: typeName = "미주"; break;
                    // Types without a Korean label fall back to the enum name, for example "etc".
                    default: typeName = t.ToString (); break;
                }
                return typeName;
            }
        }
        #endregion
    }
}
