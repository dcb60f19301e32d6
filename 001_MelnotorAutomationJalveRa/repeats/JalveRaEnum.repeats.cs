// Left out of the build: a second HwpElemType from JalveRaEnum.cs; HwpElemType.cs holds the one in use.
namespace Melnotor.Automation.JalveRa
{
    /// <summary>
    /// unknown is 0 and is the default for an unset field; HwpElem.Type treats it as not yet
    /// resolved.
    /// </summary>
    public enum HwpElemType
    {
        unknown, notInited, erased, table, selectionTable, header, footer, footnote, endnote, curFieldForm, auotNumFigure, autoNumTable, leftHeading, xref,
        /// <summary>
        /// 그림, 수식 등
        /// </summary>
        shapeObject, captionFigure, captionTable, caption,
        ole, picture, excelSheet, textBox,
        pageNum,
        capTable_shapeObject,	// 표 윗줄 (그림, OLE)
        capFigure_shapeObject,	// 그림 아랫줄(그림, OLE)
        headings,	            // 개요 문단
    }
}
