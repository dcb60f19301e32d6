using System.Windows.Forms;

namespace Melnotor.Automation.JalveRa
{
    public partial class HwpObject
    {
        /// <summary>
        /// 현재 캐럿 위치의 메타 태그 이름을 구한다.
        /// </summary>
        public string GetCurMetatagName()
        {
            return hwp.GetCurMetatagName();
        }

        /// <summary>
        /// 메타 태그 이름을 갖는 필드를 이름을 바꿀 때 사용한다.
        /// </summary>
        public void RenameMetatag(string oldtag, string newtag)
        {
            hwp.RenameMetatag(oldtag, newtag);
        }

        /// <summary>
        /// 주어진 태그 이름을 갖는 메타 태그가 다큐먼트에 존재하는지 체크한다.
        /// </summary>
        public bool MetatagExist(string tag)
        {
            return hwp.MetatagExist(tag);
        }

        /// <summary>
        /// 커서를 원하는 메타 태그로 옮긴다.
        /// </summary>
        public bool MoveToMetatag(string tag, object Text, object start, object select)
        {
            // The three object parameters pass through unchanged, so the automation object alone
            // decides what each accepts and what an omitted value means.
            return hwp.MoveToMetatag(tag, Text, start, select);
        }

        /// <summary>
        /// 바이너리에 저장된 양식의 tag인 필드를 검색해 해당 tag 이름을 가지는 필드 텍스트를 반환한다.
        /// </summary>
        public string GetMetatagNameText(string tag)
        {
            return hwp.GetMetatagNameText(tag);
        }

        /// <summary>
        /// 바이너리에 저장된 양식의 tag인 필드를 검색해 해당 tag 이름을 가지는 필드 내부 텍스트를 변경
        /// </summary>
        public void PutMetatagNameText(string tag, string Text)
        {
            hwp.PutMetatagNameText(tag, Text);
        }

        /// <summary>
        /// 문서에 포함된 메타 태그의 리스트를 콤마(,)로 구분해서 리턴한다.
        /// </summary>
        public string GetMetatagList(object Number, object option)
        {
            // The result is one comma-separated string, so a tag name that itself contains a comma
            // cannot be told apart from two tags.
            return hwp.GetMetatagList(Number, option);
        }

        /// <summary>
        /// 주어진 메타 태그의 속성을 변경(주로 삭제)하거나 정보를 확인한다.
        /// </summary>
        public int ModifyMetatagProperties(string tag, int remove, int Add)
        {
            // The remove and Add flags go through unchecked, and the returned int is passed back
            // as is.
            return hwp.ModifyMetatagProperties(tag, remove, Add);
        }

        /// <summary>
        /// 한글 사용자정의영역 문자열을 한글문자열로 변경
        /// </summary>
        public int ConvertPUAHangulToUnicode(object Text)
        {
            // Text is typed as object and forwarded unchanged; the caller gets back the automation
            // object's int result.
            return hwp.ConvertPUAHangulToUnicode(Text);
        }

        /// <summary>
        /// 사용자에 의해서 수정된 내역이 있는지 확인.
        /// </summary>
        public bool IsModified { get => hwp.IsModified; }

        /// <summary>
        /// 현재 문서가 완전히 비어있는 상태인지를 확인
        /// </summary>
        public bool IsEmpty { get => hwp.IsEmpty; }

        /// <summary>
        /// 문서 편집방식을 조회/변경한다.
        /// </summary>
        public int EditMode
        {
            get => hwp.EditMode;
            // The value is written straight through with no range check; the automation object
            // decides which modes are valid and what happens on others.
            set => hwp.EditMode = value;
        }

        /// <summary>
        /// Selection 방식을 찾아낸다.
        /// </summary>
        public int SelectionMode { get => hwp.SelectionMode; }

        /// <summary>
        /// 현재 캐럿의 누름틀 필드 안에 있는지의 여부를 조사한다.
        /// </summary>
        public int CurFieldState { get => hwp.CurFieldState; }

        /// <summary>
        /// 문서의 페이지 수를 돌려준다.
        /// </summary>
        public int PageCount
        {
            // Nothing is cached; each read queries the current document again.
            get => hwp.PageCount;
        }
    }
}
