using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Melnotor.Automation.JalveRa
{
    public partial class HwpObject
    {
        /// <summary>
        /// Create the PageImage from the HWP
        /// </summary>
        public bool CreatePageImage(string Path, dynamic pgno, dynamic resolution, dynamic depth, dynamic Format)
        {
            // The page number, resolution, depth and format are passed through untyped and
            // unchecked, so any validation is left to the automation object; the result is cast to
            // bool, which throws at run time if the call returns something else.
            return (bool)hwp.CreatePageImage(Path, pgno, resolution, depth, Format);
        }

        /// <summary>
        /// Performs actions based on the command id
        /// </summary>
        public void Run(string ActID)
        {
            hwp.Run(ActID);
        }

        /// <summary>
        /// isLock true locks the command id; the same id is later run through Run.
        /// </summary>
        public void LockCommand(string ActID, bool isLock)
        {
            hwp.LockCommand(ActID, isLock);
        }

        /// <summary>
        /// Setting the display state of the setting
        /// 필드 표시 상태를 설정합니다.
        /// </summary>
        public int SetFieldViewOption(int option)
        {
            return (int)hwp.SetFieldViewOption(option);
        }

        public string GetFieldList(dynamic Number, dynamic option)
        {
            return (string)hwp.GetFieldList(Number, option);
        }

        public bool MovePos(dynamic moveID, dynamic? Para = null, dynamic? pos = null)
        {
            return (bool)hwp.MovePos(moveID, Para ?? Type.Missing, pos ?? Type.Missing);
        }

        /// <summary>
        /// 텍스트를 읽기 위해 초기화 합니다.
        /// </summary>
        /// <param name="option">초기화할 섹션 범위</param>
        /// <param name="Range">초기화할 문서 범위</param>
        /// <param name="spara">초기화할 문단 구역(시작)</param>
        /// <param name="spos">초기화할 문단 구역(문단의 시작위치)</param>
        /// <param name="epara">초기화할 문단 구역(끝)</param>
        /// <param name="epos">초기화할 문단 구역(문단의 끝 위치)</param>
        public bool InitScan(dynamic option, dynamic Range, dynamic spara, dynamic spos, dynamic epara, dynamic epos)
        {
            // Every later GetText call depends on this scan state, so ReleaseScan should follow
            // once reading ends, including when reading stops early.
            return (bool)hwp.InitScan(option, Range, spara, spos, epara, epos);
        }
        /// <summary>
        /// 텍스트 읽기를 완료한 후 현재 저장된 상태를 해제합니다.
        /// </summary>
        public void ReleaseScan()
        {
            hwp.ReleaseScan();
        }
        /// <summary>
        /// 텍스트를 읽어옵니다.
        /// </summary>
        public int GetText(out string Text)
        {
            // Text is filled by the automation object through an out argument; the returned code
            // is cast to int, and this only yields meaningful results between a successful
            // InitScan and the matching ReleaseScan.
            return (int)hwp.GetText(out Text);
        }
        /// <summary>
        /// 텍스트를 읽어올 위치를 구합니다.
        /// </summary>
        /// <param name="List">List 번호</param>
        /// <param name="Para">Para 번호</param>
        /// <param name="pos">Pos 번호</param>
        public void GetPos(out int List, out int Para, out int pos)
        {
            // Unlike SetPos, this returns nothing, so a caller cannot tell whether the three
            // positions were actually set.
            hwp.GetPos(out List, out Para, out pos);
        }
        /// <summary>
        /// 텍스트를 읽어올 위치를 지정합니다.
        /// </summary>
        /// <param name="List">List 번호</param>
        /// <param name="Para">Para 번호</param>
        /// <param name="pos">Pos 번호</param>
        public bool SetPos(int List, int Para, int pos)
        {
            return (bool)hwp.SetPos(List, Para, pos);
        }

        /// <summary>
        /// 커서의 네 가지 정보를 모두 보여줍니다.
        /// </summary>
        /// <param name="seccnt">전체 구역의 갯수</param>
        /// <param name="secno">현재 커서가 위치한 구역</param>
        /// <param name="prnpageno">현재 커서가 해당하는 문서 쪽의 문서상 쪽 번호</param>
        /// <param name="colno">단 번호</param>
        /// <param name="Line">줄 번호</param>
        /// <param name="pos">글자 위치</param>
        /// <param name="over">글자의 겹침 유무</param>
        /// <param name="ctrlname">현재 커서 위치의 컨트롤 이름</param>
        public bool KeyIndicator(out int seccnt, out int secno, out int prnpageno, out int colno, out int Line, out int pos, out short over, out string ctrlname)
        {
            // All eight values come back through out arguments in this fixed order; swapping
            // arguments compiles but mixes up section, page, column and line numbers.
            return (bool)hwp.KeyIndicator(out seccnt, out secno, out prnpageno, out colno, out Line, out pos, out over, out ctrlname);
        }

        /// <summary>
        /// 한/글 문서를 텍스트 파일로 저장하기 전에 불러옵니다. 
        /// </summary>
        /// <param name="Format">문서포맷</param>
        /// <param name="option">저장하기 옵션</param>
        public dynamic GetTextFile(string Format, string option)
        {
            // The result stays dynamic because its type depends on Format; callers must cast it
            // themselves.
            return hwp.GetTextFile(Format, option);
        }
        /// <summary>
        /// 텍스트 문서를 읽어들입니다.
        /// </summary>
        /// <param name="data">텍스트 데이터</param>
        /// <param name="Format">문서 포맷</param>
        /// <param name="option">읽을때 옵션</param>
        public int SetTextFile(dynamic data, string Format, string option)
        {
            return (int)hwp.SetTextFile(data, Format, option);
        }
    }
}
