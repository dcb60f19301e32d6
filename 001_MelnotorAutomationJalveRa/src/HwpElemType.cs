namespace Melnotor.Automation.JalveRa
{
    public enum HwpElemType
    {
        /// <summary>
        /// Values run without gaps from 0 to 24, so an int in that range converts to a named
        /// member.
        /// </summary>
        undefined = 0,
        etc = 1, //기타
        text = 2, //문자열
        table = 3, //표
        figure = 4, //그림
        autoNum = 5, //자동번호
        newNum = 6, //새 번호
        equation = 7, //수식
        header = 8, //머리말
        footer = 9, //꼬리말
        cold = 10, //단
        secd = 11, //섹션
        fieldStart = 12, //누름틀 시작
        fieldEnd = 13, //누름틀 끝
        tab = 14, //Tab
        forcedLineDevide = 15, //강제 줄나눔
        paragraphDevide = 16, //문단 나누기
        comment = 17, //숨은 설명
        pgnp = 18, //문단을 그룹으로 묶기
        hide = 19, //감추기
        newPageNum = 20, //새 쪽 번호
        hyperlinkStart = 21, //하이퍼링크 시작
        /// <summary>
        /// Adding members after endNote keeps the existing numbers unchanged.
        /// </summary>
        footNote = 22, //각주
        characterSuperposition = 23, //글자겹침
        endNote = 24, //미주
    }
}
