/*
 * Lists the action names as enum members with implicit values counted from 0 in declaration order,
 * 74 members in all, so BreakPara is 0 and ViewOptionPicture is 73.
 */
namespace Melnotor.Automation.JalveRa
{
    /// <summary>
    /// HwpCtrl의 Run() 시 사용하는 액션명
    /// </summary>
    public enum Act
    {
        /// <summary>
        /// Numbering starts here at 0; adding, removing or reordering a member shifts the value of
        /// every member after it, so any stored or compared numeric value would then name a
        /// different action.
        /// </summary>
        BreakPara,
        BreakPage,
        Cancel,
        CloseEx,
        Delete,
        DeleteBack,
        FileNew,
        MoveDown,
        MoveLeft,
        MoveRight,
        MoveScrollDown,
        MoveScrollNext,
        MoveScrollPrev,
        MoveScrollUp,
        MoveUp,
        Select,
        SelectAll,
        SelectCtrlFront,
        SelectCtrlReverse,
        ShapeObjDialog,
        ShapeObjTableSelCell,
        TableCellBlock,
        TableCellBlockExtend,
        TableColBegin,
        TableColEnd,
        TableColPageDown,
        TableColPageUp,
        TableLeftCell,
        TableLowerCell,
        TableMergeCell,
        TableResizeCellDown,
        TableResizeCellLeft,
        TableResizeCellRight,
        TableResizeCellUp,
        TableResizeDown,
        TableResizeLeft,
        TableResizeLineDown,
        TableResizeLineLeft,
        TableResizeLineRight,
        TableResizeLineUp,
        TableResizeRight,
        TableResizeUp,
        TableRightCell,
        TableUpperCell,
        TablePropertyDialog,
        /// <summary>
        /// Members from here on continue the same count, so InsertText is 45 rather than a fresh
        /// start.
        /// </summary>
        InsertText,
        CharShape,
        ParagraphShape,
        StyleEx,
        StyleTemplate,
        TableCreate,
        ParaNumberBullet,
        BulletDlg,
        CellBorder,
        PageSetup,
        DocumentInfo,
        ShapeCopyPaste,
        FileOpen,
        Goto,
        Copy,
        Paste,
        TableAppendRow,
        TableDeleteRowColumn,
        FileClose,
        DocSummaryInfo,
        Style,
        TableSplitCell,
        ParagraphShapeIndentAtCaret,
        ViewZoom,
        ViewOptionCtrlMark,
        ViewOptionPaper,
        ViewOptionParaMark,
        ViewOptionGuideLine,
        ViewOptionPicture
    }
}
