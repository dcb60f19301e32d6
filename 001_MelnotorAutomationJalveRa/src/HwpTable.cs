using System;

namespace Melnotor.Automation.JalveRa
{
    using static JalveRa;

    /// <summary>
    /// 표 객체
    /// </summary>
    public class HwpTable : HwpCtrl
    {
        /// <summary>
        /// 표 외곽여백(좌)의 기본 값
        /// </summary>
        internal const double defaultTableMarginLeft = 0.5;

        /// <summary>
        /// 표 외곽여백(우)의 기본 값
        /// </summary>
        internal const double defaultTableMarginRight = 0.5;

        /// <summary>
        /// 셀 안여백(좌)의 기본 값
        /// </summary>
        internal const double defaultCellMarginLeft = 1.8;

        /// <summary>
        /// 셀 안여백(우)의 기본 값
        /// </summary>
        internal const double defaultCellMarginRight = 1.8;

        /// <summary>
        /// 셀 안여백(상)의 기본 값
        /// </summary>
        internal const double defaultCellMarginTop = 0.5;

        /// <summary>
        /// 셀 안여백(하)의 기본 값
        /// </summary>
        internal const double defaultCellMarginBottom = 0.5;

        /// <summary>
        /// 생성자
        /// </summary>
        /// <param name="code">객체 (표)</param>
        /// <param name="hwp">등록할 한글 프로그램</param>
        public HwpTable(object code, JalveRa hwp)
            : base(code, hwp)
        {
        }

        /// <summary>
        /// 글자처럼 취급여부
        /// </summary>
        internal bool TreasAsChar => code.Properties.ItemExist("TreatAsChar");

        // 표 객체수준의 작업

        /// <summary>
        /// 표 선택
        /// </summary>
        internal void Select()
        {
            // The cursor is placed just after the table control, so the reverse control selection
            // picks this table and not a neighbouring object.
            SetPosAfter();
            // The selection goes backward from the position after the table, so it lands on the
            // table itself.
            hwp.SelectCtrlReverse();
        }

        /// <summary>
        /// 표의 첫번째 셀을 선택
        /// </summary>
        /// <remarks>
        /// 표가 선택된 상태에서
        /// F5 작업을 한다
        /// </remarks>
        internal void SelectFirstCell()
        {
            // 표가 선택상태가 아니면 F5 작동 안함
            Select();
            // ShapeObjTableSelCell only takes effect while the table object is selected. That is
            // why Select must run first.
            ShapeObjTableSelCell();
        }

        /// <summary>
        /// 표의 모든 셀을 선택
        /// </summary>
        internal void SelectCells()
        {
            SelectFirstCell();
            // TableSelectAll needs the cursor to already be inside a cell, which SelectFirstCell
            // provides.
            TableSelectAll();
        }

        /// <summary>
        /// 표 캡션 선택
        /// </summary>
        internal void SelectCaption()
        {
            MoveIntoCaption();
            // This runs after the cursor is inside the caption, so SelectAll covers only the
            // caption text.
            hwp.SelectAll();
        }

        /// <summary>
        /// 표 캡션으로 커서 이동
        /// </summary>
        void MoveIntoCaption()
        {
            SetPosAfter();
            // The cursor moves from the position after the table into the caption. SelectCaption
            // then selects the caption text from there.
            hwp.MovePos(15, 1);
        }

        /// <summary>
        /// 캡션의 존재여부
        /// </summary>
        /// <returns>존재여부</returns>
        internal bool HasCaption()
        {
            // The table must be selected before the property dialog's parameter set is read, or
            // the set would not describe this table.
            Select();
            hwp.CreateActionAndParameterSet(Act.TablePropertyDialog,true);
            // A caption counts as present only if the ShapeCaption item exists in the dialog's
            // set.
            return hwp.SetItemExist(PsetTablePropertyDialog.ShapeCaption);
        }

        /// <summary>
        /// ParameterArray로 행높이 지정
        /// </summary>
        /// <param name="set">한글 프로그램 parametr set</param>
        /// <param name="rowsCnt">행의 갯수</param>
        /// <param name="rowHeight">행의 높이(밀리미터)</param>
        /// <remarks>
        /// 결과값에 따르면 -1을 해야 정확한 값이 나옴
        /// </remarks>
        void SetParameterArray_RowHeight(dynamic set, int rowsCnt, double rowHeight)
        {
            // The property is set 1 mm below the requested height so the table that results
            // matches the request, as the method's own remarks record; a request of 10 mm is sent
            // as 9 mm. A request under 1 mm becomes zero or negative before conversion.
            rowHeight = rowHeight - 1;

            dynamic ItemArray = set.CreateItemArray("RowHeight", rowsCnt);
            for (var i = 0; i < rowsCnt; i++)
            {
                ItemArray.SetItem(i, JalveRa.MiliToHwpUnit(rowHeight));
            }
        }

        /// <summary>
        /// ParameterSet로 칸넓이 지정
        /// </summary>
        /// <param name="set">한글프로그램 parameter set</param>
        /// <param name="colsCnt">열의 갯수</param>
        /// <param name="colWidth">열의 평균폭(mili미터)</param>
        void SetParameterArray_ColWidth(dynamic set, int colsCnt, double colWidth)
        {
            dynamic ItemArray = set.CreateItemArray("ColWidth", colsCnt);
            for (var i = 0; i < colsCnt; i++)
            {
                ItemArray.SetItem(i, JalveRa.MiliToHwpUnit(colWidth));
            }
        }

        // F5 누름
        internal void ShapeObjTableSelCell()
        {
            hwp.Run(Act.ShapeObjTableSelCell);
        }

        #region 커서 이동

        /// <summary>
        /// 좌측 셀로 커서 이동
        /// </summary>
        /// <param name="n">이동할 칸수</param>
        /// <param name="unSelect">선택된 칸 해제 여부</param>
        /// <remarks>
        /// 현재 선택상태에 따라 동작이 다름
        /// 현재 표 선택 상태면 n은 무시됨
        /// </remarks>
        public void TableMoveLeft(int n = 1, bool unSelect = true) =>
         TableCellBlockRun(Act.TableLeftCell, n, unSelect);

        /// <summary>
        /// 우측 셀로 커서 이동
        /// </summary>
        /// <param name="n">이동할 칸수</param>
        /// <param name="unSelect">선택된 칸 해제 여부</param>
        /// <remarks>
        /// 현재 선택상태에 따라 동작이 다름
        /// 현재 표 선택 상태면 n은 무시됨
        /// </remarks>
        public void TableMoveRight(int n = 1, bool unSelect = true) =>
         TableCellBlockRun(Act.TableRightCell, n, unSelect);

        /// <summary>
        /// 상위 셀로 커서 이동
        /// </summary>
        /// <param name="n">이동할 칸수</param>
        /// <param name="unSelect">선택된 칸 해제 여부</param>
        /// <remarks>
        /// 현재 선택상태에 따라 동작이 다름
        /// 현재 표 선택 상태면 n은 무시됨
        /// </remarks>
        public void TableMoveUp(int n = 1, bool unSelect = true) =>
         TableCellBlockRun(Act.TableUpperCell, n, unSelect);

        /// <summary>
        /// 하위 셀로 커서 이동
        /// </summary>
        /// <param name="n">이동할 칸수</param>
        /// <param name="unSelect">선택된 칸 해제 여부</param>
        /// <remarks>
        /// 현재 선택상태에 따라 동작이 다름
        /// 현재 표 선택 상태면 n은 무시됨
        /// </remarks>
        public void TableMoveDown(int n = 1, bool unSelect = true) =>
         TableCellBlockRun(Act.TableLowerCell, n, unSelect);

        #region 커서 이동 연속작업

        /// <summary>
        /// 줄 맨 앞으로 커서 이동
        /// </summary>
        public void TableMoveLeftEnd() =>
         TableCellBlockRun(Act.TableColBegin);

        /// <summary>
        /// 줄 맨 뒤로 커서 이동
        /// </summary>
        public void TableMoveRightEnd() =>
         TableCellBlockRun(Act.TableColEnd);

        /// <summary>
        /// 칸 맨 위로 커서 이동
        /// </summary>
        public void TableMoveUpEnd() =>
         TableCellBlockRun(Act.TableColPageUp);

        /// <summary>
        /// 칸 맨 아레로 커서 이동
        /// </summary>
        public void TableMoveDownEnd() =>
         TableCellBlockRun(Act.TableColPageDown);

        /// <summary>
        /// 다음 줄 처음 칸으로 커서 이동
        /// </summary>
        public void TableMoveDownLeftEnd()
        {
            TableMoveDown();
            // The cursor moves down one row first and then to the start of that row, so it ends in
            // the first cell of the next row.
            TableMoveLeftEnd();
        }

        /// <summary>
        /// 다음 줄 처음 칸으로 커서 이동(v0.1.728)
        /// </summary>
        public void TableMoveNextLine() => TableMoveDownLeftEnd();


        // 이동-표

        /// <summary>
        /// 첫번째 셀로 커서 이동
        /// </summary>
        public void TableMoveFirstCell()
        {
            // The first Cancel clears any existing selection so the block starts from the current
            // cell alone.
            hwp.Run(Act.Cancel);
            hwp.Run(Act.TableCellBlock);
            // The cursor goes to the row start and then the column top, which together reach the
            // first cell.
            hwp.Run(Act.TableColBegin);
            hwp.Run(Act.TableColPageUp);
            // Cancelling leaves a plain cursor in the target cell instead of an open block.
            hwp.Run(Act.Cancel);
        }

        /// <summary>
        /// 마지막 셀으로 커서 이동
        /// </summary>
        public void TableMoveLastCell()
        {
            hwp.Run(Act.Cancel);
            hwp.Run(Act.TableCellBlock);
            // The cursor goes to the row end and then the column bottom, which reach the last
            // cell.
            hwp.Run(Act.TableColEnd);
            hwp.Run(Act.TableColPageDown);
            // The block is cancelled so only the cursor stays in the last cell.
            hwp.Run(Act.Cancel);
        }

        /// <summary>
        /// 표 밖으로 커서 이동
        /// </summary>
        public void ExitTable() =>
        hwp.Run(Act.CloseEx);

        /// <summary>
        /// 표 밖으로 커서 이동(ExitTable)
        /// </summary>
        public void TableExit() =>
        ExitTable();

        /// <summary>
        /// 표 편집 취소 후 커서 이동(ExitTable)
        /// </summary>
        /// <remarks>
        /// 이 방식은 저장속도에 많은 영향을 미침
        /// 커서이동 자체는 시간이 들지 않지만
        /// 문서 저장시 영향을 미치는 것으로 판단됨
        /// </remarks>        
        internal void ExitTable_Cancel() =>
         hwp.Cancel();

        #endregion

        #endregion

        #region 표 칸 크기조절

        /// <summary>
        /// 한줄을 지정한 간격만큼 좌측줄과 확장 또는 축소
        /// </summary>
        /// <param name="n">셀 줄수. 음수는 확장, 양수는 축소</param>
        public void TableResizeLeft(int n = 1) =>
         TableCellBlockRun(Act.TableResizeLeft, n);

        /// <summary>
        /// 한줄을 지정한 간격만큼 우측줄과 확장 또는 축소
        /// </summary>
        /// <param name="n">셀 줄수. 음수는 확장, 양수는 축소</param>
        public void TableResizeRight(int n = 1) =>
         TableCellBlockRun(Act.TableResizeRight, n);

        /// <summary>
        /// 한줄을 지정한 간격만큼 상측줄과 확장 또는 축소
        /// </summary>
        /// <param name="n">셀 줄수. 음수는 확장, 양수는 축소</param>
        public void TableResizeUp(int n = 1) =>
         TableCellBlockRun(Act.TableResizeUp, n);

        /// <summary>
        /// 한줄을 지정한 간격만큼 하측줄과 확장 또는 축소
        /// </summary>
        /// <param name="n">셀 줄수. 음수는 확장, 양수는 축소</param>
        public void TableResizeDown(int n = 1) =>
         TableCellBlockRun(Act.TableResizeDown, n);

        /// <summary>
        /// 한줄을 지정한 간격만큼 좌측줄과 확장 또는 축소
        /// </summary>
        /// <param name="n">셀 줄수. 음수는 축소, 양수는 확장</param>
        public void TableResizeLineLeft(int n = 1) =>
         TableCellBlockRun(Act.TableResizeLineLeft, n);

        /// <summary>
        /// 한줄을 지정한 간격만큼 우측줄과 확장 또는 축소
        /// </summary>
        /// <param name="n">셀 줄수. 음수는 축소, 양수는 확장</param>
        public void TableResizeLineRight(int n = 1) =>
         TableCellBlockRun(Act.TableResizeLineRight, n);

        /// <summary>
        /// 한줄을 지정한 간격만큼 상측줄과 확장 또는 축소
        /// </summary>
        /// <param name="n">셀 줄수. 음수는 축소, 양수는 확장</param>
        public void TableResizeLineUp(int n = 1) =>
         TableCellBlockRun(Act.TableResizeLineUp, n);

        /// <summary>
        /// 한줄을 지정한 간격만큼 하측줄과 확장 또는 축소
        /// </summary>
        /// <param name="n">셀 줄수. 음수는 축소, 양수는 확장</param>
        public void TableResizeLineDown(int n = 1) =>
         TableCellBlockRun(Act.TableResizeLineDown, n);

        /// <summary>
        /// 한줄의 확장 또는 축소
        /// </summary>
        /// <remarks>
        /// 한줄의 진행방향은 지정할 수 없으며, 
        /// 지정한 값의 부호와 방향에 따라 
        /// 한줄 전체를 확장 또는 축소
        /// 우측 한줄이 추가 될 경우 폭이 조절되지 않음
        /// </remarks>
        /// <param name="n1">
        /// 정방향 증가는 확장
        /// 음수 증가는 축소
        /// </param>
        /// <param name="n2">다음 줄 증감</param>
        /// <param name="n3">다음 줄 증감</param>
        /// <param name="n4">다음 줄 증감</param>
        /// <param name="n5">다음 줄 증감</param>
        /// <param name="n6">다음 줄 증감</param>
        public void TableResize(int n1, double n2 = 0.1, double n3 = 0.1, double n4 = 0.1, double n5 = 0.1, double n6 = 0.1)
        {
            TableSelectCell();
            // A positive n1 moves the right line by n1 and any other n1 moves the left line by
            // -n1. This means zero still runs TableResizeLineLeft with a count of 0.
            if (n1 > 0) TableResizeLineRight(n1);
            else TableResizeLineLeft(-n1);
            // The cell block is cancelled before moving right, so TableMoveRight starts from a
            // plain cursor and does not extend the selection.
            hwp.Cancel();
            // The cursor moves one cell to the right, so the recursive calls below act on the next
            // line and not on the same one again.
            TableMoveRight(); // 다음 줄 이동

            // The value 0.1 means "not given". Any other value is rounded to an int and passed
            // back into TableResize, so each given n2..n6 resizes the next line to the right in
            // turn. A value of 0 is still sent, because only 0.1 is skipped.
            if (n2 != 0.1) TableResize(Convert.ToInt32(n2));
            if (n3 != 0.1) TableResize(Convert.ToInt32(n3));
            if (n4 != 0.1) TableResize(Convert.ToInt32(n4));
            if (n5 != 0.1) TableResize(Convert.ToInt32(n5));
            if (n6 != 0.1) TableResize(Convert.ToInt32(n6));
        }
        /// <summary>
        /// 현재 칸의 지정한 줄을 좌측선을 기준으로 조정
        /// </summary>
        /// <param name="n">셀 줄수. 음수는 확장, 양수는 축소</param>
        public void TableResizeCellLeft(int n = 1) =>
         TableCellBlockRun(Act.TableResizeCellLeft, n);


        /// <summary>
        /// 현재 칸의 지정한 줄을 우측선을 기준으로 조정
        /// </summary>
        /// <param name="n">셀 줄수. 음수는 확장, 양수는 축소</param>
        public void TableResizeCellRight(int n = 1) =>
         TableCellBlockRun(Act.TableResizeCellRight, n);


        /// <summary>
        /// 현재 칸의 지정한 줄을 상측선을 기준으로 조정
        /// </summary>
        /// <param name="n">셀 줄수. 음수는 확장, 양수는 축소</param>
        public void TableResizeCellUp(int n = 1) =>
         TableCellBlockRun(Act.TableResizeCellUp, n);


        /// <summary>
        /// 현재칸의 지정한 줄을 하측선을 기준으로 조정
        /// </summary>
        /// <param name="n">셀 줄수. 음수는 확장, 양수는 축소</param>
        public void TableResizeCellDown(int n = 1) =>
      TableCellBlockRun(Act.TableResizeCellDown, n);

        #endregion

        #region 표 셀 선택

        /// <summary>
        /// 선택된 셀 범위 압력 & 커서 이동
        /// </summary>
        /// <param name="action">셀 선택 방향</param>
        /// <param name="n">법위 크기</param>
        /// <param name="unSelect">선택된 칸 해제 여부</param>
        internal void TableCellBlockRun(Act action, int n = 1, bool unSelect = true)
        {
            // TableCellBlock is entered first so the action runs in cell-block mode, where the
            // cell-moving and resizing actions apply to whole cells.
            hwp.Run(Act.TableCellBlock);
            // The repeat count n is passed to the program; n of 0 runs the action zero times or as
            // the program treats it.
            hwp.Run(action, n);
            // Cancel is skipped when unSelect is false, so the block stays open. The TableSelect*
            // methods rely on this to leave n cells selected for the merge that follows.
            if (unSelect) hwp.Run(Act.Cancel); // 표 셀 선택 해제(셀이동후 반칸 커서 전환)
        }

        /// <summary>
        /// 칸 선택 진입
        /// </summary>
        /// <remarks>
        /// 초기 칸 선택 진입
        /// </remarks>
        public void TableSelectCell() =>
         hwp.Run(Act.TableCellBlock);

        /// <summary>
        /// 칸 선택
        /// </summary>
        public void TableSelectCells()
        {
            hwp.Run(Act.TableCellBlock);
            // One extend switches the block into extend mode, so later moves grow the selection
            // instead of moving it.
            hwp.Run(Act.TableCellBlockExtend);
        }

        /// <summary>
        /// 표 전체 선택
        /// </summary>
        public void TableSelectAll()
        {
            hwp.Run(Act.TableCellBlock);
            hwp.Run(Act.TableCellBlockExtend);
            // The second extend widens the block from the current cell to the whole table. Running
            // it only once, as TableSelectCells does, leaves the block unextended.
            hwp.Run(Act.TableCellBlockExtend);
        }

        /// <summary>
        /// 키보드 왼쪽 키로 커서 위치 지정(n선택된 상태)
        /// </summary>
        /// <remarks>
        /// 마지막 표셀에 있잇으면 방항키에 대한 처리가 없음
        /// </remarks>
        public void TableSelectLeft(int n)
        {
            TableSelectCells();
            // TableSelectCells already covers the current cell, so only n - 1 further steps are
            // needed to cover n cells; n = 3 moves two cells. If n is 1, the count passed is 0.
            TableMoveLeft(n - 1, false);
        }

        /// <summary>
        /// 키보드 오른쪽키로 커서위치 지정(n칸 선택)
        /// </summary>
        /// <remarks>
        /// 마지막 표셀에 있잇으면 방항키에 대한 처리가 없음
        /// </remarks>
        public void TableSelectRight(int n)
        {
            TableSelectCells();
            // This follows the same n - 1 rule as TableSelectLeft: n = 2 extends the block by one
            // cell to the right.
            TableMoveRight(n - 1, false);
        }

        /// <summary>
        /// 키보드 위 방향키로 커서위치 지정(n칸 선택)
        /// </summary>
        /// <remarks>
        /// 마지막 표셀에 있잇으면 방항키에 대한 처리가 없음
        /// </remarks>
        public void TableSelectUp(int n)
        {
            TableSelectCells();
            // This follows the same n - 1 rule: the current cell plus n - 1 cells upward.
            TableMoveUp(n - 1, false);
        }

        /// <summary>
        /// 키보드 아래쪽 방향키로 커서위치 지정(n칸 선택)
        /// </summary>
        /// <remarks>
        /// 마지막 표셀에 있잇으면 방항키에 대한 처리가 없음
        /// </remarks>
        public void TableSelectDown(int n)
        {
            TableSelectCells();
            // This follows the same n - 1 rule: the current cell plus n - 1 cells downward.
            TableMoveDown(n - 1, false);
        }
        #region 연속 선택
        /// <summary>
        /// 좌측 전체로 커서 이동
        /// </summary>
        public void TableSelectLeftAll()
        {
            TableSelectCells();
            hwp.Run(Act.TableColBegin);
        }

        /// <summary>
        /// 우측 전체로 커서 이동
        /// </summary>
        public void TableSelectRightAll()
        {
            TableSelectCells();
            hwp.Run(Act.TableColEnd);
        }

        /// <summary>
        /// 위쪽 전체로 커서 이동
        /// </summary>
        public void TableSelectUpAll()
        {
            TableSelectCells();
            hwp.Run(Act.TableColPageUp);
        }

        /// <summary>
        /// 아래쪽 전체로 커서 이동
        /// </summary>
        public void TableSelectDownAll()
        {
            TableSelectCells();
            hwp.Run(Act.TableColPageDown);
        }
        #endregion
        #endregion

        #region 셀 병합
        /// <summary>
        /// 선택된 셀을 병합
        /// </summary>
        public void TableMerge() => hwp.Run(Act.TableMergeCell);

        /// <summary>
        /// 선택된 셀 병합후 커서이동
        /// </summary>
        public void TableMergeLeft(int numMergedCells = 2)
        {
            TableSelectLeft(numMergedCells);
            hwp.Run(Act.TableMergeCell);
            // Cancel runs after the merge so the merged cell is not left selected as a block.
            hwp.Cancel();
        }

        /// <summary>
        /// 선택된 셀 병합후 커서이동
        /// </summary>
        public void TableMergeRight(int numMergedCells = 2)
        {
            TableSelectRight(numMergedCells);
            hwp.Run(Act.TableMergeCell);
            hwp.Cancel();
        }

        /// <summary>
        /// 선택된 셀 병합후 커서이동
        /// </summary>
        public void TableMergeUp(int numMergedCells = 2)
        {
            TableSelectUp(numMergedCells);
            hwp.Run(Act.TableMergeCell);
            hwp.Cancel();
        }

        /// <summary>
        /// 선택된 셀 병합후 커서이동
        /// </summary>
        public void TableMergeDown(int numMergedCells = 2)
        {
            TableSelectDown(numMergedCells);
            hwp.Run(Act.TableMergeCell);
            hwp.Cancel();
        }

        /// <summary>
        /// 행 병합
        /// </summary>
        public void TableMergeLeftAll()
        {
            TableSelectLeftAll();
            hwp.Run(Act.TableMergeCell);
        }

        /// <summary>
        /// 행 병합
        /// </summary>
        public void TableMergeRightAll()
        {
            // After selecting to the right, the current cell becomes the first cell of the merged
            // range.
            TableSelectRightAll(); // 우측 병합은 첫짼칸이 현재 커서가 있는 칸
            hwp.Run(Act.TableMergeCell);
        }

        /// <summary>
        /// 행 (우측) 병합 후 표 탈출
        /// </summary>
        /// <remarks>
        /// 우측 선택은 테이블 캡션 확인시 확인 필요
        /// 좌측 방향으로 셀 확장될 경우 캡션 때문에
        /// 자칫 잘못 선택될 수 있다
        /// </remarks>
        public void TableMergeRightAllMoveNextLine() // 표밖으로 나가기도 포함
        {
            TableMergeRightAll();
            // After merging to the end of the row, the cursor moves to the first cell of the next
            // row.
            TableMoveNextLine();
        }

        /// <summary>
        /// 열병합
        /// </summary>
        public void TableMergeUpAll()
        {
            TableSelectUpAll();
            hwp.Run(Act.TableMergeCell);
        }

        /// <summary>
        /// 열병합
        /// </summary>
        public void TableMergeDownAll()
        {
            TableSelectDownAll();
            hwp.Run(Act.TableMergeCell);
        }
        #endregion

        #region 셀 나누기
        /// <summary>
        /// 표 나누기
        /// </summary>
        /// <param name="rows">행 갯수</param>
        /// <param name="cols">열 갯수</param>
        internal void TableDivide(int rows = 0, int cols = 0)
        {
            // Rows and Cols default to 0. The split action receives whatever counts are given,
            // without checks.
            hwp.CreateActionAndParameterSet(Act.TableSplitCell);
            hwp.SetItem("Rows", rows);
            hwp.SetItem("Cols", cols);
            hwp.Act_Execute_set();
        }
        #endregion

        #region 행 추가/삭제
        /// <summary>
        /// 표 하단으로 추가
        /// </summary>
        public void TableAppendRow(int n = 1) =>
        hwp.Run(Act.TableAppendRow, n);

        /// <summary>
        /// 표 하단으로 추가
        /// </summary>
        public void TableAddRow(int n = 1)
        {
            // Any selection is cancelled before rows are appended, so the append runs from a plain
            // cursor.
            hwp.Cancel();
            TableAppendRow(n);
        }
        #endregion

        #region 표 가장자리
        /// <summary>
        /// 표 외곽여백
        /// </summary>
        /// <param name="margin">여백(밀리미터단위로 설정)</param>
        /// <remarks>
        /// 밀리미터를 Hwp Unit로 변환해서 지정
        /// </remarks>
        public void TableMarginOut(int margin)
        {
            hwp.CreateActionAndParameterSet(Act.TablePropertyDialog, true);
            // The margin is given in whole millimetres and converted once to HWP units. All four
            // sides then get the same value.
            var v = MiliToHwpUnit(margin);
            hwp.SetItem(PsetTablePropertyDialog.OutsideMarginLeft, v);
            hwp.SetItem(PsetTablePropertyDialog.OutsideMarginRight, v);
            hwp.SetItem(PsetTablePropertyDialog.OutsideMarginTop, v);
            hwp.SetItem(PsetTablePropertyDialog.OutsideMarginBottom, v);
            hwp.Act_Execute_set();
        }
        #endregion

        #region 셀 배경 설정
        /// <summary>
        /// 배경색 칠하기
        /// </summary>
        /// <param name="color">배경 설정 색상</param>
        internal void TableCellBackgroundColor(HwpColor color)
        {
            // The fill is written into the DrawFillAttr subset under the cell border's FillAttr.
            hwp.CreateActionAndParameterSetAndSubset(Act.CellBorder, PsetCellBorder.FillAttr, Pset.DrawFillAttr, true, false);
            hwp.SetSubsetItem(PsetDrawFillAttr.Type, HwpBrushType.colorOrShape);
            hwp.SetSubsetItem(PsetDrawFillAttr.WinBrushFaceColor, color);
            hwp.SetSubsetItem(PsetDrawFillAttr.WinBrushHatchColor, color);
            // The face style is 0 and WindowsBrush is 1, so a plain solid brush is used. The face
            // and hatch colours are set to the same colour so any pattern cannot show a second
            // colour.
            hwp.SetSubsetItem(PsetDrawFillAttr.WinBrushFaceStyle, 0);
            hwp.SetSubsetItem(PsetDrawFillAttr.WindowsBrush, 1);
            hwp.Act_Execute_set();
        }

        /// <summary>
        /// 배경색 칠하기
        /// </summary>
        /// <param name="color">배경 설정 RGB 색상</param>
        internal void TableCellBackgroundColor(int color)
        {
            hwp.CreateActionAndParameterSetAndSubset(Act.CellBorder, PsetCellBorder.FillAttr, Pset.DrawFillAttr, true, false);
            hwp.SetSubsetItem(PsetDrawFillAttr.Type, HwpBrushType.colorOrShape);
            hwp.SetSubsetItem(PsetDrawFillAttr.WinBrushFaceColor, color);
            hwp.SetSubsetItem(PsetDrawFillAttr.WinBrushHatchColor, color);
            hwp.SetSubsetItem(PsetDrawFillAttr.WinBrushFaceStyle, 0);
            hwp.SetSubsetItem(PsetDrawFillAttr.WindowsBrush, 1);
            hwp.Act_Execute_set();
        }

        /// <summary>
        /// 배경 회색 설정(추가)
        /// </summary>
        public void TableBackgroundGray()
        {
            TableCellBackgroundColor(HwpColor.lightGray);
        }

        /// <summary>
        /// 배경색 점진적변화
        /// </summary>
        /// <param name="rgbColor1">채울 RGB 바탕색1</param>
        /// <param name="rgbColor2">채울 RGB 바탕색2</param>
        /// <param name="direction">각도. 0~360도</param>
        public void TableBackGroundGradation(int rgbColor1, int rgbColor2, int direction = 90)
        {
            hwp.CreateActionAndParameterSetAndSubset(Act.CellBorder, PsetCellBorder.FillAttr, Pset.DrawFillAttr, true, false);
            // Linear gradation centred at 0,0, turned by direction degrees, with 255 steps.
            hwp.SetSubsetItem(PsetDrawFillAttr.Type, HwpBrushType.gradation);
            hwp.SetSubsetItem(PsetDrawFillAttr.GradationType, HwpGradation.Linear);
            hwp.SetSubsetItem(PsetDrawFillAttr.GradationCenterX, 0);
            hwp.SetSubsetItem(PsetDrawFillAttr.GradationCenterY, 0);
            hwp.SetSubsetItem(PsetDrawFillAttr.GradationAngle, direction);
            hwp.SetSubsetItem(PsetDrawFillAttr.GradationStep, 255);

            // Only index 1 of the 10-slot position array is set, to 255. The other slots are left
            // as created.
            dynamic GradationPostion = hwp.SubsetCreateItemArray(PsetDrawFillAttr.GradationIndexPos, 10);
            GradationPostion.SetItem(1, 255);

            hwp.SetSubsetItem(PsetDrawFillAttr.GradationStepCenter, 50);
            // Two colours are used, which matches the two entries filled in the colour array
            // below.
            hwp.SetSubsetItem(PsetDrawFillAttr.GradationColorNum, 2);

            dynamic GradationColor = hwp.SubsetCreateItemArray(PsetDrawFillAttr.GradationColor, 10);
            GradationColor.SetItem(0, rgbColor1);
            GradationColor.SetItem(1, rgbColor2);

            hwp.SetSubsetItem(PsetDrawFillAttr.GradationBrush, 1);
            hwp.Act_Execute_set();
        }
        #endregion

        #region 행/열 삭제
        /// <summary>
        /// 현재 행 삭제
        /// </summary>
        public void TableDeleteRow()
        {
            hwp.CreateActionAndParameterSet(Act.TableDeleteRowColumn, true);
            // Type 1 deletes the current row and Type 0 deletes the current column, as
            // TableDeleteColumn shows.
            hwp.SetItem(PsetTableDeleteLine.Type, 1);
            hwp.Act_Execute_set();
        }

        /// <summary>
        /// 현재 열 삭제
        /// </summary>
        public void TableDeleteColumn()
        {
            hwp.CreateActionAndParameterSet(Act.TableDeleteRowColumn, true);
            hwp.SetItem(PsetTableDeleteLine.Type, 0);
            hwp.Act_Execute_set();
        }

        #endregion

        #region 셀 선 설정

        /// <summary>
        /// 선 종류 설정
        /// </summary>
        /// <param name="hwpLineType">선 종류</param>
        /// <remarks>
        /// BoderType는 0.12mm 단위
        /// </remarks>
        public void TableCellLineType(HwpLineType hwpLineType)
        {
            hwp.CreateActionAndParameterSet(Act.CellBorder, true);
            hwp.SetItem(PsetCellBorder.BorderTypeTop, hwpLineType);
            hwp.SetItem(PsetCellBorder.BorderTypeBottom, hwpLineType);
            hwp.SetItem(PsetCellBorder.BorderTypeLeft, hwpLineType);
            hwp.SetItem(PsetCellBorder.BorderTypeRight, hwpLineType);
            // TypeVert and TypeHorz set the inner lines of the selection as well as the four outer
            // borders; TableCellLineTypeOut leaves them out.
            hwp.SetItem(PsetCellBorder.TypeVert, hwpLineType);
            hwp.SetItem(PsetCellBorder.TypeHorz, hwpLineType);
            hwp.Act_Execute_set();
        }

        /// <summary>
        /// 바깥선 설정
        /// </summary>
        /// <param name="line">선 종류</param>
        internal void TableCellLineTypeOut(HwpLineType line) // 바깥선, 테이블 정보에 테두리선 설정
        {
            hwp.CreateActionAndParameterSet(Act.CellBorder, true);
            hwp.SetItem(PsetCellBorder.BorderTypeTop, line);
            hwp.SetItem(PsetCellBorder.BorderTypeBottom, line);
            hwp.SetItem(PsetCellBorder.BorderTypeLeft, line);
            hwp.SetItem(PsetCellBorder.BorderTypeRight, line);
            hwp.Act_Execute_set();
        }

        /// <summary>
        /// 왼쪽 바깥선 설정
        /// </summary>
        /// <param name="line">선 종류</param>
        internal void TableCellLineTypeLeft(HwpLineType line)
        {
            hwp.CreateActionAndParameterSet(Act.CellBorder, true);
            hwp.SetItem(PsetCellBorder.BorderTypeLeft, line);
            hwp.Act_Execute_set();
        }

        /// <summary>
        /// 오른쪽 바깥선 설정
        /// </summary>
        /// <param name="line">선 종류</param>
        internal void TableCellLineTypeRight(HwpLineType line)
        {
            hwp.CreateActionAndParameterSet(Act.CellBorder, true);
            hwp.SetItem(PsetCellBorder.BorderTypeRight, line);
            hwp.Act_Execute_set();
        }

        /// <summary>
        /// 위쪽 바깥선 설정
        /// </summary>
        /// <param name="line">선 종류</param>
        internal void TableCellLineTypeUp(HwpLineType line)
        {
            hwp.CreateActionAndParameterSet(Act.CellBorder, true);
            hwp.SetItem(PsetCellBorder.BorderTypeTop, line);
            hwp.Act_Execute_set();
        }

        /// <summary>
        /// 아레쪽 바깥선 설정
        /// </summary>
        /// <param name="line">선 종류</param>
        internal void TableCellLineTypeDown(HwpLineType line)
        {
            hwp.CreateActionAndParameterSet(Act.CellBorder, true);
            hwp.SetItem(PsetCellBorder.BorderTypeBottom, line);
            hwp.Act_Execute_set();
        }

        /// <summary>
        /// 아레쪽 이중 선 설정
        /// </summary>
        /// <remarks>
        /// HwpLineType.doubleSlim 고정 방식
        /// </remarks>
        internal void TableCellLineTypeDoubleDown()
        {
            hwp.CreateActionAndParameterSet(Act.CellBorder, true); // parameterSet
            // The bottom width is set to 0.5 mm together with the double-slim line type.
            hwp.SetItem(PsetCellBorder.BorderWidthBottom, HwpLineWidth.t050mm);
            hwp.SetItem(PsetCellBorder.BorderTypeBottom, HwpLineType.doubleSlim);
            hwp.Act_Execute_set();
        }
        #endregion

        #region 셀 선 두께
        /// <summary>
        /// 두께 설정
        /// </summary>
        /// <param name="hwpWidth">0.1mm 단위의 두께 설정</param>
        /// <remarks>
        /// BordeWidth는 0.1mm
        /// 0.12mm는 BorderWidth의 1이지만
        /// 하한선이 0.12mm이고 하한선이 2.0mm로
        /// 이 사이의 값을 부여할 수 없다.
        /// 하한선보다 작은 수를 적용하면
        /// 자동으로 하면선으로 적용됨
        /// </remarks>
        internal void TableCellLineWidthOut(HwpLineWidth hwpWidth = HwpLineWidth.t012mm)
        {
            hwp.CreateActionAndParameterSet(Act.CellBorder, true);
            hwp.SetItem(PsetCellBorder.BorderWidthLeft, hwpWidth);
            hwp.SetItem(PsetCellBorder.BorderWidthRight, hwpWidth);
            hwp.SetItem(PsetCellBorder.BorderWidthTop, hwpWidth);
            hwp.SetItem(PsetCellBorder.BorderWidthBottom, hwpWidth);
            hwp.Act_Execute_set();
        }

        /// <summary>
        /// 왼쪽 바깥선 설정
        /// </summary>
        /// <param name="hwpWidth">스틀 두께</param>
        internal void TableCellLineWidthLeft(HwpLineWidth hwpWidth = HwpLineWidth.t012mm)
        {
            hwp.CreateActionAndParameterSet(Act.CellBorder, true);
            hwp.SetItem(PsetCellBorder.BorderWidthLeft, hwpWidth);
            hwp.Act_Execute_set();
        }

        /// <summary>
        /// 오른쪽 바깥선 설정
        /// </summary>
        /// <param name="hwpWidth">스틀 두께</param>
        internal void TableCellLineWidthRight(HwpLineWidth hwpWidth = HwpLineWidth.t012mm)
        {
            hwp.CreateActionAndParameterSet(Act.CellBorder, true);
            hwp.SetItem(PsetCellBorder.BorderWidthRight, hwpWidth);
            hwp.Act_Execute_set();
        }

        /// <summary>
        /// 위쪽 바깥선 설정
        /// </summary>
        /// <param name="hwpWidth">스틀 두께</param>
        internal void TableCellLineWidthUp(HwpLineWidth hwpWidth = HwpLineWidth.t012mm)
        {
            hwp.CreateActionAndParameterSet(Act.CellBorder, true);
            hwp.SetItem(PsetCellBorder.BorderWidthTop, hwpWidth);
            hwp.Act_Execute_set();
        }

        /// <summary>
        /// 아레쪽 바깥선 설정
        /// </summary>
        /// <param name="hwpWidth">스틀 두께</param>
        internal void TableCellLineWidthDown(HwpLineWidth hwpWidth = HwpLineWidth.t012mm)
        {
            hwp.CreateActionAndParameterSet(Act.CellBorder, true);
            hwp.SetItem(PsetCellBorder.BorderWidthBottom, hwpWidth);
            hwp.Act_Execute_set();
        }

        /// <summary>
        /// 바깥선을 굵은 선으로
        /// </summary>
        public void TableCellLineBoldOut() =>
        TableCellLineWidthOut(HwpLineWidth.t040mm);

        /// <summary>
        /// 왼쪽 바깥선 굵은 선으로
        /// </summary>
        public void TableCellLineBoldLeft() =>
        TableCellLineWidthLeft(HwpLineWidth.t040mm);

        /// <summary>
        /// 오른쪽 바깥선 굵은 선으로
        /// </summary>
        public void TableCellLineBoldRight() =>
        TableCellLineWidthRight(HwpLineWidth.t040mm);

        /// <summary>
        /// 위쪽 바깥선 굵은 선으로
        /// </summary>
        public void TableCellLineBoldUp() =>
        TableCellLineWidthUp(HwpLineWidth.t040mm);

        /// <summary>
        /// 아레쪽 바깥선 굵은 선으로
        /// </summary>
        public void TableCellLineBoldDown() =>
        TableCellLineWidthDown(HwpLineWidth.t040mm);

        #endregion

        #region 셀 내용

        /// <summary>
        /// 셀 글쓰기 & 오른쪽 방향 이동
        /// </summary>
        /// <param name="text">셀 내용 입력 쓰기</param>
        public void WriteTextMoveRight(string text)
        {
            hwp.WriteText(text);
            hwp.MoveRight();
        }

        #region writeText right
        /// <summary>
        /// 커서 이동(우)테이블에 입력
        /// </summary>
        /// <param name="texts">텍스트 배열</param>
        /// <param name="overWrite">선택 방식</param>
        /// <param name="selectCells">선택 여부(v0.1.747~)</param>
        internal void WriteTableTextsRight(string[] texts, bool overWrite = false, bool selectCells = false)
        {
            for (var i = 0; i < texts.Length; i++)
            {
                // When overwriting, the cell's existing text is selected first so the new text
                // replaces it.
                if (overWrite) hwp.SelectAll();
                hwp.WriteText(texts[i]);
                // No move is made after the last item, so the cursor stays in the last written
                // cell. An empty array writes nothing.
                if (i != texts.Length - 1) hwp.Run(Act.TableRightCell);
            }
            if (selectCells)
            {
                TableSelectCells();
                // The block goes back over the cells just written, n - 1 steps to the left, so it
                // covers all of them. An empty array gives a count of -1.
                TableMoveLeft(texts.Length - 1, false);
            }
        }

        /// <summary>
        /// 커서 이동(우)테이블에 입력
        /// </summary>
        /// <param name="t1">텍스트 배열</param>
        /// <param name="t2">텍스트 배열</param>
        /// <param name="t3">텍스트 배열</param>
        /// <param name="t4">텍스트 배열</param>
        /// <param name="t5">텍스트 배열</param>
        internal void WriteTableTextsRight(string t1, string t2 = "", string t3 = "", string t4 = "", string t5 = "")
        {
            hwp.WriteText(t1);
            // An empty string ends the input. Later arguments are ignored even if they are not
            // empty.
            if (t2 == "") return;

            TableMoveRight();
            hwp.WriteText(t2);
            if (t3 == "") return;

            TableMoveRight();
            hwp.WriteText(t3);
            if (t4 == "") return;

            TableMoveRight();
            hwp.WriteText(t4);
            if (t5 == "") return;

            TableMoveRight();
            hwp.WriteText(t5);
        }
        #endregion

        #region writeText down
        /// <summary>
        /// 커서 이동(아래 방항)테이블에 입력
        /// </summary>
        /// <param name="texts">텍스트 배열</param>
        /// <param name="overWrite">선택 덮어쓰기 여부</param>
        /// <param name="selectCells">선택 여부(v0.1.747~)</param>
        internal void WriteTableTextsDown(string[] texts, bool overWrite = false, bool selectCells = false)
        {
            for (var i = 0; i < texts.Length; i++)
            {
                if (overWrite) hwp.SelectAll();
                hwp.WriteText(texts[i]);
                // TableMoveDown cancels the block after each step, so the next write goes into a
                // plain cursor.
                if (i != texts.Length - 1) TableMoveDown();
            }
            if (selectCells)
            {
                TableSelectCells();
                // Same as the rightward version: it selects upward over the cells just written.
                TableMoveUp(texts.Length - 1, false);
            }
        }
        #endregion

        #region writeTableNumberDown
        /// <summary>
        /// 숫자를 아래 방향으로 입력
        /// </summary>
        /// <param name="strNumber">시작 숫자</param>
        /// <param name="endNumber">끝 숫자</param>
        /// <param name="step">숫자 증가 크기</param>
        public void WriteTableNumberDown(int strNumber, int endNumber, int step = 1)
        {
            hwp.WriteText(Convert.ToString(strNumber));
            // The loop includes endNumber itself. For example, 1 to 5 with step 2 writes 1, 3 and
            // 5. If the start is past the end, only the start number is written. A step of 0 or
            // less never ends when the start is not past the end.
            for (var i = strNumber + step; i < endNumber + 1; i += step)
            {
                // MoveDown goes through the program's move helper, not TableMoveDown, so no cell
                // block is opened.
                hwp.MoveDown();
                hwp.WriteText(Convert.ToString(i));
            }
        }
        #endregion
        #endregion
    }

}
