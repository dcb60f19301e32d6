/*
 * Answers a client's request for the tool catalogue by building a JSON-RPC result that describes
 * every callable tool. HandleToolsList first checks the connection's authentication flag and
 * returns an error if it isn't set. It then builds a fixed array of core tool entries, each made
 * by ToolSchema from a name, a Korean description and an anonymous object shaped as a JSON Schema
 * for the tool's arguments. Finally it appends the entries produced by several helper methods of
 * the same partial class and wraps the combined array under a "tools" key with RpcResult, echoing
 * the caller's request id.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Linq;
using System.Text.Json;
using ValsaNix.Models;

namespace ValsaNix.Services;

public sealed partial class McpPipeServer : IDisposable
{
    /// <summary>
    /// Builds the reply to a tool-list request for the given JSON-RPC id. It returns a serialised
    /// string from either RpcError or RpcResult and never throws for an unauthenticated caller. The
    /// id passes through unchanged so the client can match the reply to its request. The array is
    /// rebuilt on every call, so helper methods that compute their entries are re-evaluated each
    /// time.
    /// </summary>
    private string HandleToolsList(int id)
    {
        // Reads the _authenticated flag, which this method never sets, so the catalogue stays
        // hidden until another handler has marked the connection as initialised. -32600 is the
        // JSON-RPC "Invalid Request" code. Clients see it as a protocol-level refusal rather than
        // a tool failure, and nothing below runs in that case.
        if (!_authenticated) return RpcError(id, -32600, "not authenticated — call initialize first");

        // Core entries are listed inline in the order clients will see them. Each ToolSchema call
        // takes (name, description, input schema). Property names such as @enum, @new and @default
        // are C# keyword escapes, so the compiled anonymous-type members are named "enum", "new"
        // and "default". For example, get_status's testBy yields an "enum" of ["test", ""].
        // Array-valued `type` entries such as new[] { "string", "integer" } express JSON Schema
        // union types. Some enum lists come from shared members (LayoutCaseStore.ReportKinds,
        // ParagraphShapeRequest.AlignNames, CharShapeRequest.StrikeoutShapeNames,
        // HwpComService.OutlineNumberTypes), as do SelectionTargetSchema, RunsArgDescription and
        // BalanceCheckSchema(), so editing those members changes what clients are told here.
        var coreTools = new object[]
        {
            ToolSchema(
                "create_document",
                "새 빈 한글 문서를 생성합니다. 문서가 없는 상태에서 호출하세요.",
                new { type = "object", properties = new { } }),
            ToolSchema(
                "get_status",
                "현재 문서 상태를 반환합니다 (파일명, 경로, 사용 가능한 명령 목록).",
                new { type = "object", properties = new { testBy = new { type = "string", @enum = new[] { "test", "" }, description = "MelnotorHWP를 개발하며 시험할 때만: \"test\"면 이 세션의 호출을 시험으로 표시해 사용 통계에서 뺍니다. 빈 글이면 풉니다(JalveRa 소스 폴더에서 시작한 세션은 저절로 시험으로 표시되니, 실제 작업이면 \"\"로 푸세요). 평소에는 주지 마세요. 지금 표시는 결과의 testBy." } } }),
            ToolSchema(
                "edit_operation",
                "find_replace 작업의 실행 상태를 조회합니다. 타임아웃 뒤에는 재시도 전에 이 상태를 확인하세요.",
                new { type = "object", required = new[] { "operationId" }, properties = new { operationId = new { type = "string" } } }),
            ToolSchema(
                "get_text",
                "문서의 글을 문단 단위로 추출합니다. 기본(인자 없음)은 전체 글 한 덩어리(text)와 표 칸 글(tables: 표 번호·행·열·글, 빈 칸 제외). 큰 문서는 from·to(본문 문단 번호 범위)나 grep(정규식, 대소문자 무시)으로 좁히세요 — 그때는 paragraphs[{para, text}]로 문단마다 번호(list 0의 paragraph: set_paragraph_text·insert_after·find_replace의 list·paragraph에 그대로 씀)가 붙고, 표 칸은 grep에 맞는 것만. saveTo(파일 경로)를 주면 「para<탭>글」 줄로 파일에 쓰고 경로·크기만 돌려줍니다. 문단 번호는 문서 첫 구역부터 이어 센 본문 번호이며, 표 칸 안 문단은 세지 않습니다. 문단에 든 개체는 글 뒤에 [그림: 캡션]·[표 N: 캡션](N은 get_tables 번호)·[글상자: 글]로 보입니다 — 글이 \"\"인 문단만 빈 문단입니다.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        tables = new { type = "boolean", description = "표 칸 글 포함 (기본 true, from·to를 주면 false; false면 본문 문단만)" },
                        from = new { type = "integer", description = "이 본문 문단부터(0부터)" },
                        to = new { type = "integer", description = "이 본문 문단까지(포함)" },
                        grep = new { type = "string", description = "이 정규식(대소문자 무시)에 맞는 문단·칸만. 예: \"3차년도|진행률\"" },
                        paragraphs = new { type = "boolean", description = "범위·grep 없이도 paragraphs[{para, text}]로 (기본 false)" },
                        saveTo = new { type = "string", description = "결과를 이 파일(절대 경로, .txt)에 「para<탭>글」 줄로 쓰고 응답에는 경로·줄 수만" },
                        path = new { type = "string", description = "열지 않고 이 파일(절대 경로, hwp·hwpx)에서 읽기. 참조만 할 문서는 open_document 대신 이것을 쓰세요 — 창이 뜨지 않아 닫을 일도, 파일 잠금도 없습니다. hwp는 숨은 한글로 hwpx 사본을 만들어 읽습니다. 저장된 내용만 읽습니다." },
                    },
                }),
            ToolSchema(
                "get_structure",
                "문서의 섹션/문단 구조를 반환합니다 (스타일, 글꼴, 정렬 포함).",
                new { type = "object", properties = new { } }),
            ToolSchema(
                "inspect_rendered_layout",
                "열린 HWP/HWPX 문서를 한컴한글의 실제 화면 줄 기준으로 검사합니다. 줄 텍스트·문단/표 셀의 list/para 좌표·쪽 번호·짧은 끝줄을 반환합니다. 저장하거나 다시 열지 않습니다. maxLines 단위로 나누어 호출할 수 있습니다.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        maxLines = new { type = "integer", description = "한 번에 읽을 화면 줄 수 (1..1000, 기본 200)" },
                        includeText = new { type = "boolean", description = "각 줄의 실제 텍스트 포함 (기본 true; false가 훨씬 빠름)" },
                        startListId = new { type = "integer", description = "이어 읽을 list 좌표" },
                        startParaId = new { type = "integer", description = "이어 읽을 para 좌표" },
                        startLineIndex = new { type = "integer", description = "이어 읽을 줄 시작 offset (nextCursor의 세 번째 값)" },
                    },
                }),
            ToolSchema(
                "get_document_layout",
                "열린 문서의 모든 문단(본문·표 칸)이 한글에서 몇 줄로 보이는지 읽습니다. 줄 수는 한글 COM으로 센 정확한 값이고, lastLineFill(마지막 줄이 찬 정도 0~1)과 estimatedLines(줄 수−1+lastLineFill)는 추정입니다. 용지 크기·여백·본문 폭도 돌려줍니다. 항목의 list·para(표 칸 문단 포함)를 set_paragraph_text·get_paragraph_lines에 그대로 넣으면 그 문단 하나만 다룹니다. '이 문단을 N줄로' 요청이면 estimatedLines가 N−0.5~N이 되게 쓰세요(N줄 초과 금지). 문서를 저장하지 않으며, 읽는 몇 초 동안 한글 입력이 잠깁니다.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        runs = new { type = "boolean", description = "줄마다 글·쪽 포함 (기본 false)" },
                        emptyParagraphs = new { type = "boolean", description = "빈 문단 포함 (기본 false)" },
                        verify = new { type = "boolean", description = "한글에서 모든 줄을 다시 읽어 확인 (느림, 기본 false)" },
                        @new = new { type = "boolean", description = "이번 결과를 새 기준으로 (기본 false)" },
                    },
                }),
            ToolSchema(
                "get_page_layout",
                "쪽윤곽: 열린 문서의 쪽마다 본문 영역(mm)·쓴 높이·남은 높이, 쪽에 놓인 문단(줄 수·추정 줄)과 표(칸마다 줄 수·더 들어가는 줄 수 spareLines)를 돌려줍니다. 양식 칸에 쓰기 전에 spareLines와 tableLayoutWarnings를 확인하세요(행이 늘어나면 뒤쪽이 밀립니다). 결과 맨 앞 warnings는 쪽을 나눌 수 없는 표(글자처럼 취급·쪽 경계에서 나누지 않음)가 본문 끝을 넘은 곳입니다: level warning은 용지 밖으로 잘려 인쇄되지 않는 것(잘린 줄은 hiddenLines, refId는 문단 ID), info는 아래 여백 안. 해결 선택지(options)는 모두 사용자 확인 뒤에만 적용하세요. 위치는 저장된 줄 위치 기반 추정이며 오차를 보장하지 않습니다. 본문/종이를 초과하는 표는 inspect_table_layout으로 진단하고, 축소·글자 취급·쪽 나눔 변경은 구체적인 수정안을 보여준 뒤 사용자 확인을 받으세요. 표가 이어지는 쪽에 다시 그려진 제목줄 칸은 repeatedHeader.sourcePage(원본 쪽)가 붙고 cellIndex는 원본과 같습니다 — 그 칸을 고치면 원본과 모든 쪽의 반복본이 함께 바뀝니다. 칸 안 표의 칸은 바깥 칸의 nestedCells(tableIndex·cellIndex)에, 표의 제목줄 수는 tablePlacement.headerRows·repeatHeader에 있습니다. 각주: 쪽마다 footnoteArea(본문 아래 각주가 차지하는 위치·높이 mm, 구분선 간격 separatorMm, 개수)와 footnotes(번호 mark, 달린 블록, 기준 문단 refId·list·para, 줄 수, 높이), 블록마다 notesHeightMm(그 블록에 달린 각주 높이 합 — 블록을 다른 쪽으로 옮기면 각주도 따라가 그 쪽 본문 자리가 이만큼 줄어듭니다). 빈칸 폭은 글꼴마다 달라 추정치입니다: 줄 상자(boxLeftMm)는 정확하고 글자 시작(inkStartMm)은 추정입니다. spaceAligned에 있는 줄(앞 빈칸·빈칸 3개 이상으로 맞춘 줄)은 편집할 때 빈칸 개수를 바꾸지 말고, 새로 맞출 때는 빈칸 대신 들여쓰기·탭·표를 쓰세요. page를 주면 그 쪽만. 문서를 처음 읽은 결과가 기준이 되고, 다음 호출부터 changesFromBaseline에 쪽 수·줄 수·칸 높이 변화가 나오고, warnings마다 origin(existing: 기준에도 있던 넘침, new: 그 뒤 생긴 넘침; 정도가 바뀌었으면 baselineIntoMarginMm·baselineBeyondPaperMm)이 붙습니다(쓰기 전에 한 번 부르세요). orphanHeadings: 쪽 끝에 제목(개요 문단, 「2.3.5」「1)」「가.」로 시작하는 짧은 문단, 한 줄 제목 표)만 남고 본문은 다음 쪽으로 넘어간 곳 — fix의 keepWithNext나 쪽 나눔은 사용자 확인 뒤. unneededPageBreaks(BL019): 쪽 나눔으로 시작한 쪽의 첫 묶음(제목+다음 내용 두 줄, 표·그림은 통째, neededMm)이 앞 쪽 남은 자리(previousRemainingMm)에 들어가는 곳 — 내용을 줄인 뒤 남은 쪽 나눔이면 fix로 빼기(사용자 확인 뒤). 같은 수준 제목이 대개 새 쪽에서 시작하는 문서는 빠집니다. pageTopBlanks: 쪽 맨 위가 빈 문단인 쪽(쪽 나눔으로 시작한 것 제외) — 앞 쪽 끝의 그림·제목 아래 빈 문단이 밀려 온 것이면 fix(delete_paragraph)로 지우세요. 문서를 저장하지 않으며, 읽는 몇 초 동안 한글 입력이 잠깁니다.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        page = new { type = "integer", description = "쪽 번호(문서 첫 쪽부터 1). 생략하면 모든 쪽" },
                        fromPage = new { type = "integer", description = "이 쪽부터(1부터, toPage와 함께 범위)" },
                        toPage = new { type = "integer", description = "이 쪽까지" },
                        printedPage = new { type = "integer", description = "page 대신: 쪽에 찍힌 쪽 번호(사용자가 말하는 「25쪽」, 쪽 번호를 새로 시작한 문서에서 다름)" },
                        fromPrintedPage = new { type = "integer", description = "fromPage 대신 쪽에 찍힌 번호" },
                        toPrintedPage = new { type = "integer", description = "toPage 대신 쪽에 찍힌 번호" },
                        printedLabel = new { type = "string", description = "page 대신: 쪽에 찍힌 글 그대로(\"4\", \"ii\", \"- 4 -\") — 로마자·아라비아 번호를 따로 매긴 보고서에서 사용자가 말하는 쪽. get_page_numbers로 대응표" },
                        fromPrintedLabel = new { type = "string", description = "fromPage 대신 쪽에 찍힌 글(\"iii\", \"4\")" },
                        toPrintedLabel = new { type = "string", description = "toPage 대신 쪽에 찍힌 글" },
                        brief = new { type = "boolean", description = "블록마다 kind·location·list·para·pageBreak·lines·topMm·heightMm·text만(칸·줄 상자 생략, 큰 문서 훑어보기용)" },
                        overview = new { type = "boolean", description = "쪽마다 남은 높이·블록 수·첫·끝 블록만, 경고(warnings·pageTopBlanks·orphanHeadings)는 그대로. 긴 문서를 처음 훑을 때(brief보다 훨씬 짧음)" },
                        verify = new { type = "boolean", description = "한글에서 모든 줄을 다시 읽어 확인 (기본 false — 기본은 저장된 줄 배치로 약 1초). page·fromPage와 상관없이 문서 전체를 읽어 20여 쪽에 30초~1분, 그동안 한글 창이 묶이니 쪽윤곽이 화면과 다를 때만" },
                        lineExtents = new { type = "boolean", description = "한글이 만든 PDF로 줄마다 실제 위치(lines의 baselineMm·leftMm·widthMm, exact)를 돌려줌. 쪽 수에 비례해 몇 초 걸리고 그동안 입력이 잠기니 위치가 꼭 필요할 때만 (기본 false)" },
                        @new = new { type = "boolean", description = "이번 결과를 새 기준으로 (기본 false)" },
                    },
                }),
            ToolSchema(
                "set_header",
                "본문 문단 paragraph가 있는 쪽부터 새 머리말(footer:true면 꼬리말)을 겁니다: 그 문단에서 효력 있는 머리말(홀수·짝수·양쪽 쪽 종류마다)을 표·글 모양 그대로 복제해 replace로 글만 바꾼 뒤 그 문단 맨 앞에 넣습니다. 앞쪽 쪽들은 옛 머리말 그대로입니다(한글 「머리말 새로 만들기」와 같음). copy_range로 장을 복제한 뒤 새 장 첫 문단에 「제1장 총설」→「제2장 …」처럼 씁니다. find는 머리말 글의 한 덩어리 안에 있어야 하고, 없으면 머리말 글을 보여 주며 실패합니다. 그 문단에 이미 머리말이 있으면 거절합니다(그 글은 find_replace로). 문서를 저장하지 않으며 Ctrl+Z로 되돌릴 수 있습니다.",
                new
                {
                    type = "object",
                    required = new[] { "paragraph", "replace" },
                    properties = new
                    {
                        list = new { type = "integer", description = "0(본문)만" },
                        paragraph = new { type = "integer", description = "본문 문단 번호(0부터) — 이 문단이 있는 쪽부터 새 머리말. 보통 새 장의 첫 문단" },
                        footer = new { type = "boolean", description = "꼬리말 (기본 false = 머리말)" },
                        kind = new { type = "string", @enum = new[] { "both", "odd", "even" }, description = "이 쪽 종류의 머리말만 (생략하면 효력 있는 것 모두 — 홀·짝이 따로면 둘 다)" },
                        replace = new { type = "array", description = "바꿀 글: [{ find: \"제1장 총설\", text: \"제2장 과업 수행 실적\" }]", items = new { type = "object", required = new[] { "find", "text" }, properties = new { find = new { type = "string" }, text = new { type = "string" } } } },
                    },
                }),
            ToolSchema(
                "check_report_layout",
                "옛 이름 — balance_check와 같습니다(같은 판정·응답, 인자도 같음). 새로 쓸 때는 balance_check를 부르세요. 옛 규칙 이름(heading-at-page-bottom=BL001, short-last-line=BL002, page-top-blank=BL005, caption-split=BL007, blank-page=BL011, heading-no-blank-above=BL018)을 rules·fix에 그대로 쓸 수 있습니다.",
                BalanceCheckSchema()),
            ToolSchema(
                "report_layout_issue",
                "한글 화면과 MelnotorHWP의 레이아웃 결과(쪽·줄 수·줄 바꿈·위치·행 높이)가 다를 때 개선 자료로 남깁니다. 사용자가 '이 줄이 넘어갔는데', '쪽이 다른데'처럼 말하거나 쓰기 결과가 예측(spareLines 등)과 달랐을 때 부르세요. 그 순간 문서를 다시 읽어 한글의 정확한 쪽·줄과 함께 사례로 저장하고, 가리킨 곳의 지금 쪽·줄을 돌려줍니다. 위치는 아는 만큼만: list·para(가장 정확) 또는 tableIndex·cellIndex, 또는 page. 문서를 저장하지 않으며, 읽는 몇 초 동안 한글 입력이 잠깁니다.",
                new
                {
                    type = "object",
                    required = new[] { "kind", "note" },
                    properties = new
                    {
                        kind = new { type = "string", @enum = LayoutCaseStore.ReportKinds, description = "page 쪽이 다름 · line-break 줄 바뀜 위치 · line-count 줄 수 · position 위치(mm) · row-height 행 높이 · other" },
                        note = new { type = "string", description = "무엇이 어떻게 다른지 한두 문장 (예: 'get_page_layout은 5쪽이라 했으나 화면에서는 6쪽 첫 줄')" },
                        actualObserved = new { type = "string", description = "한글 화면에서 실제로 보이는 것 (예: '6쪽', '3줄')" },
                        page = new { type = "integer", description = "쪽 번호(1부터)" },
                        tableIndex = new { type = "integer", description = "표 번호(get_tables)" },
                        cellIndex = new { type = "integer", description = "칸 번호(get_tables의 cells 순서)" },
                        list = new { type = "integer", description = "문단의 list(get_document_layout)" },
                        para = new { type = "integer", description = "문단의 para(get_document_layout)" },
                        line = new { type = "integer", description = "문단 안 줄 번호(1부터)" },
                        refId = new { type = "string", description = "사용자가 준 문단 ID(h3k_p07_9mbr:45(본문) 꼴·옛 hp:…, resolve_ref). 주면 그 쪽·표·칸을 위치로 씁니다(따로 준 위치가 먼저)" },
                    },
                }),
            ToolSchema(
                "get_styles",
                "문서에 정의된 모든 스타일 목록을 반환합니다 (글자/문단 모양 포함).",
                new { type = "object", properties = new { } }),
            ToolSchema(
                "get_tables",
                "문서의 모든 표 구조와 셀 텍스트를 반환합니다. 표 번호는 문서 순서(안쪽 표 포함)입니다. 칸마다 row·col·rowSpan·colSpan·text를 주고, cells 배열 순서가 set_cell_text·get_cell_lines의 cellIndex입니다. 항목명 옆 칸은 같은 표에서 col이 항목명 col+colSpan인 칸(오른쪽) 또는 row가 row+rowSpan인 칸(아래)입니다. 안쪽 표의 칸은 바깥 표에 중복하지 않습니다: 바깥 칸의 nestedTables가 안쪽 표 번호를, 안쪽 표의 parentTable/parentCell이 바깥 위치를 가리킵니다. tableIndex(표 하나)나 fromTable·toTable(범위)을 주면 그 표만 돌려줍니다(표 번호는 그대로).",
                new
                {
                    type = "object",
                    properties = new
                    {
                        summary = new { type = "boolean", description = "true면 칸 글 없이 표마다 index·rows·cols·paragraph(표가 놓인 본문 문단)·title(바로 앞 글: 표 제목·캡션)·heading(그 위 절 제목)·page·displayPage·nested(칸 안 표) — 표를 이름으로 고를 때" },
                        grep = new { type = "string", description = "summary와 같고 title·heading이 이 정규식(대소문자 무시)에 맞는 표만. 예: \"진행률\"" },
                        tableIndex = new { type = "integer", description = "이 표만" },
                        fromTable = new { type = "integer", description = "이 표부터" },
                        toTable = new { type = "integer", description = "이 표까지" },
                    },
                }),
            ToolSchema(
                "write_markdown",
                "마크다운 텍스트를 한글 문서에 스타일을 적용하여 작성합니다. # → 제목(개요1), ## → 소제목(개요2), ### → 항목(개요3), - → 목록, **굵게**. 빈 줄 하나는 블록을 나눌 뿐이고 빈 줄이 둘 이상 이어지면 빈 문단 하나가 됩니다. 일반 글은 이 문서가 본문에 「본문」을 바탕글보다 많이 쓰면 「본문」, 아니면 바탕글로, 표 칸은 「표내용」 스타일이 있으면 그것으로 씁니다(응답 styles에 고른 이름). 새 문서 작성 시 이 도구를 사용하세요. 전체 내용을 한 번에 전달합니다.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        content = new { type = "string", description = "마크다운 형식의 문서 내용" },
                        where = new { type = "string", @enum = new[] { "cursor", "end" }, description = "cursor: 한글 커서 자리(기본) · end: 문서 끝(표 밖)" },
                        afterList = new { type = "integer", description = "이 문단 바로 뒤에 새 문단으로 쓸 때 그 문단의 list (본문 0, get_document_layout의 list)" },
                        afterParagraph = new { type = "integer", description = "그 문단 번호 (afterList와 함께)" },
                    },
                    required = new[] { "content" },
                }),
            ToolSchema(
                "insert_markdown",
                "문서에서 marker 텍스트가 있는 문단을 찾아 그 문단 뒤에 마크다운 내용(표 포함)을 새 문단으로 넣습니다(write_markdown의 afterList·afterParagraph와 같음). marker가 여러 문단에 있으면 넣지 않고 실패합니다. 응답에 넣은 자리(afterList·afterParagraph)가 나옵니다.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        marker = new { type = "string", description = "찾을 위치 텍스트 (이 텍스트 바로 뒤에 삽입)" },
                        content = new { type = "string", description = "삽입할 마크다운 내용" },
                    },
                    required = new[] { "marker", "content" },
                }),
            ToolSchema(
                "write_text",
                "현재 커서 위치에 텍스트 한 줄을 삽입합니다. 단순한 텍스트 추가에만 사용하세요. 편집 도구(set_cell_text·set_paragraph_text·insert_after 등) 뒤에는 커서가 그 도구가 쓴 곳 끝에 있습니다. 문서 작성에는 write_markdown을 사용하세요.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        text = new { type = "string", description = "삽입할 텍스트" },
                        enter = new { type = "integer", description = "삽입 후 Enter 횟수 (기본: 1)" },
                        indent = new { type = "string", @enum = new[] { "auto", "none" }, description = "기본 auto: 쓴 문단이 「   - 」·「- 」·「ㅇ 」·「ㅁ 」·「○ 」·「□ 」·「· 」·「• 」·「1. 」·「가. 」·「(1) 」·「① 」 같은 머리 글로 시작하면 머리 글 뒤에 내어쓰기를 걸어 둘째 줄부터 본문 첫 글자 아래에 맞춥니다. none이면 걸지 않음" },
                    },
                    required = new[] { "text" },
                }),
            ToolSchema(
                "insert_after",
                "marker 텍스트를 찾아 그 뒤에 content를 새 문단으로 넣습니다. 기존 문서의 특정 위치에 내용을 끼워넣을 때 사용하세요. content의 줄마다 새 문단이 됩니다(첫 줄부터 새 문단이므로 앞에 줄바꿈을 넣지 않아도 됨, 앞뒤 줄바꿈 하나는 무시). 새 문단은 앞 문단의 문단 모양을 이어받고(style·paragraphs[].style을 주면 그 문단 스타일로), 앞 글의 취소선은 이어받지 않습니다. 앞 글이 작성 안내 모양(파랑·회색·이탤릭)이면 새 글은 검은 정자와 둘레 글의 크기로 씁니다(answerStyle, 응답 styleApplied). tableIndex·cellIndex(get_tables) 또는 list(get_cell_lines·get_document_layout의 list)로 marker를 찾을 범위를 좁히고, paragraph로 그 칸·목록의 문단 하나로 좁힙니다. marker를 생략하면 그 칸(또는 list)의 paragraph번째 문단(생략하면 마지막 문단) 뒤에 넣습니다. 검토 표시(고칠 글에 줄 긋고 아래에 고친 글): find_replace({find, tableIndex, cellIndex, charShape:{strikeout:true}}) 다음 insert_after({tableIndex, cellIndex, content, color:\"#FF0000\"}). marker는 한 곳에만 맞아야 합니다: 여러 곳이면 넣지 않고 AMBIGUOUS_TARGET으로 거절하고 structuredContent.error.detail.candidates에 후보(list·paragraph·offset·앞뒤 글)를 줍니다 — list·paragraph(칸이면 tableIndex·cellIndex·paragraph)나 더 긴 marker로 고르세요. 응답 paragraphs에 넣은 문단의 list·paragraph와 줄 수(lineCount·lastLineFill)가 나오고, 마지막 줄이 한두 글자뿐이면 shortLastLine(그 글자)이 붙습니다 — 줄여 쓰면 한 줄 덜 씁니다. 응답 editId로 undo_last_edit가 이 넣기를 되돌립니다(나뉜 문단도 다시 붙음). 문단을 지우려면 delete_paragraph.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        marker = new { type = "string", description = "찾을 위치 텍스트 (이 텍스트 바로 뒤에 삽입). 문단 가운데서 끝나면 그 자리에서 문단이 나뉘어 marker 뒤 글은 넣은 문단 다음으로 감(응답 splitParagraph) — 문단 뒤에 넣으려면 그 문단의 끝 글을 marker로 하거나 marker 없이 list·paragraph. tableIndex·cellIndex나 list를 주면 생략 가능" },
                        content = new { type = "string", description = "삽입할 내용 (줄바꿈마다 새 문단). paragraphs를 주면 생략" },
                        style = new { type = new[] { "string", "integer" }, description = "새 문단 모두에 줄 문단 스타일: 이름(get_styles의 name, 예 \"본문 내용\") 또는 id. 주면 앞 문단 스타일·모양을 이어받지 않고 그 스타일로 씀(내어쓰기 auto·answerStyle 건너뜀)" },
                        paragraphs = new { type = "array", description = "content 대신 문단마다: [{ text, style?, align?, indent?, leftMargin? }] — 예: 제목과 본문 [{text:\"3.2.3 시험\", style:\"1.1.1\"}, {text:\"본문…\", style:\"본문 내용\"}]. style 없는 줄은 위 style(없으면 앞 문단 것), text \"\"는 빈 문단", items = new { type = "object", properties = new { text = new { type = "string" }, style = new { type = new[] { "string", "integer" } }, align = new { type = "string", @enum = ParagraphShapeRequest.AlignNames }, indent = new { type = "number", description = "pt" }, leftMargin = new { type = "number", description = "pt" } }, required = new[] { "text" } } },
                        tableIndex = new { type = "integer", description = "이 표 안에서만 (get_tables 표 번호)" },
                        cellIndex = new { type = "integer", description = "그 표의 이 칸 안에서만 (get_tables cells 순서, tableIndex와 함께)" },
                        list = new { type = "integer", description = "이 문단 목록 안에서만 (본문 0, 표 칸은 get_cell_lines의 list)" },
                        paragraph = new { type = "integer", description = "그 칸·목록의 이 문단(0부터) 안에서만, marker가 없으면 이 문단 뒤에. marker가 여러 곳이면 이것으로 한 곳을 고름 / marker가 없으면 생략 시 마지막 문단" },
                        color = new { type = "string", description = "넣은 글자 색 #RRGGBB (예: 검토용 #FF0000). 생략하면 앞 글자 모양 그대로" },
                        align = new { type = "string", @enum = ParagraphShapeRequest.AlignNames, description = "새 문단에만 줄 정렬(left·center·right·justify·distribute). 생략하면 앞 문단 정렬을 이어받음" },
                        colorScope = new { type = "string", @enum = new[] { "body", "all" }, description = "기본 body: 「   - 」·「• 」 같은 머리 글은 원래 색으로 두고 그 뒤 본문만 color로 칠함. all이면 머리 글까지" },
                        indent = new { type = "string", @enum = new[] { "auto", "none" }, description = "기본 auto: 넣은 문단이 「   - 」·「- 」·「ㅇ 」·「ㅁ 」·「○ 」·「□ 」·「· 」·「• 」·「1. 」·「가. 」·「(1) 」·「① 」 같은 머리 글로 시작하면 머리 글 뒤에 내어쓰기를 걸어 둘째 줄부터 본문 첫 글자 아래에 맞춥니다(결과 hangingIndents). none이면 걸지 않음" },
                        answerStyle = new { type = "string", @enum = new[] { "auto", "keep" }, description = "기본 auto: 새 글이 앞 글의 작성 안내·자리글 모양(파랑·회색·이탤릭)을 이어받으면 검은 정자와 답변 크기(둘레 3문단의 안내 아닌 글, 칸이면 같은 열·표 칸)로 씀(응답 styleApplied). color를 주거나 keep이면 하지 않음" },
                    },
                }),
            ToolSchema(
                "find_replace",
                "문서 전체에서 텍스트를 찾아 바꿉니다(대소문자 무시, 문단을 넘지 않음). 응답의 replacements가 바꾼 곳 수, executed는 문서가 바뀌었는지입니다. executed:null·outcomeUnknown:true면 get_cell_lines·get_text로 확인한 뒤 다시 부르세요. 서식 빈칸을 채울 때는 dryRun으로 맞는 곳을 먼저 보고 expectedCount를 주세요. operationId를 재사용하면 같은 요청을 다시 실행하지 않습니다. charShape를 주면 바꾼 글에만 색·굵기·취소선·크기·글꼴 등을 줍니다(주지 않으면 바꾼 글은 찾은 글의 모양을 이어받되, 안내 모양(파랑·회색·이탤릭)이면 검은 정자로 — answerStyle). replace 없이 charShape만 주면 찾은 글의 모양만 바꿉니다. tableIndex·cellIndex(표·칸) 또는 list·paragraph(문단 하나: get_cell_lines·get_document_layout·이전 응답 changes의 list·para)로 범위를 좁힐 수 있습니다. 그때와 charShape·줄바꿈을 줄 때는 응답 changes에 바꾼 곳(표·칸·list·para·글자 위치)과 paragraphs에 그 문단의 줄 수(lineCount·lastLineFill)가 나옵니다. replace의 줄바꿈(\\n)은 그 자리에서 새 문단을 엽니다(Enter와 같음). find는 한 문단 안의 글이어야 합니다. 메모(get_memos) 안의 글은 찾지도 바꾸지도 않습니다(응답 skippedInMemos). 글자색으로 찾기: find 없이 matchCharShape:{color}를 주면 그 색 글 전체 — dryRun(기본)은 count와 places(본문 list·paragraph, 칸 tableIndex·cellIndex), charShape를 주면 한글 찾아 바꾸기(서식)로 모양만 한 번에 바꾸고 remaining을 돌려줍니다(예: 빨간 글씨 모두 검정 { matchCharShape:{color:\"#FF0000\"}, charShape:{color:\"#000000\"} }). 문서 전체에만 됩니다.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        find = new { type = "string", description = "찾을 텍스트 (matchCharShape를 쓸 때는 생략)" },
                        matchCharShape = new { type = "object", description = "글 대신 글자 모양으로 찾기: { color:\"#RRGGBB\" } — 그 색 글 전체(find·replace 없이). charShape를 주면 그 모양으로 바꿈, 없으면 dryRun", properties = new { color = new { type = "string", description = "찾을 글자 색 #RRGGBB (예: #FF0000)" } } },
                        replace = new { type = "string", description = "바꿀 텍스트 (빈 문자열이면 삭제). 글자 U+2007은 한글 고정폭 빈칸(Alt+Space, 양쪽 정렬에서 늘어나지 않음), U+00A0은 묶음 빈칸으로 들어갑니다(결과 specialSpaces)" },
                        limit = new { type = "integer", description = "dryRun: places 최대 개수(기본 20, 최대 500). limit·where·fromParagraph·toParagraph 중 하나를 주면 dryRun 응답이 places 하나로 — 곳마다 where·list·paragraph·start·end(또는 tableIndex·cellIndex)와 앞뒤 글(context)" },
                        where = new { type = "string", @enum = new[] { "body", "cell" }, description = "dryRun: 본문 문단만(body) 또는 표 칸만(cell)" },
                        fromParagraph = new { type = "integer", description = "dryRun: 본문 문단 이 번호부터(get_text·get_paragraphs 번호)" },
                        toParagraph = new { type = "integer", description = "dryRun: 본문 문단 이 번호까지" },
                        dryRun = new { type = "boolean", description = "true면 바꾸지 않고 맞는 곳의 수와 위치(표·칸 또는 문단, 앞뒤 글)만 돌려줍니다. locations[]는 한글 번호(list·paragraph·start·end, 칸이면 tableIndex·cellIndex) — get_paragraphs·set_paragraph_text·list/paragraph 범위에 그대로 씀(matches[].paragraph는 구역 안 번호라 다름)" },
                        expectedCount = new { type = "integer", description = "맞는 곳이 이 수와 다르면 바꾸지 않고 실패합니다 (tableIndex·list를 주면 그 범위 안의 수)" },
                        charShape = new
                        {
                            type = "object",
                            description = "바꾼 글(replace를 생략하면 찾은 글)에만 줄 글자 모양. 주지 않은 항목은 그대로",
                            properties = new
                            {
                                color = new { type = "string", description = "#RRGGBB (예: 검토용 #FF0000)" },
                                bold = new { type = "boolean" },
                                italic = new { type = "boolean" },
                                underline = new { type = "boolean" },
                                strikeout = new { type = "boolean", description = "취소선(한글 「글자 모양 → 취소선」). 검토 표시: find만 주고 { strikeout: true }면 찾은 글에 줄을 긋고, 고친 글은 insert_after(tableIndex·cellIndex, color)로 아래 문단에" },
                                strikeoutShape = new { type = "string", @enum = CharShapeRequest.StrikeoutShapeNames, description = "취소선 모양 (기본 solid)" },
                                strikeoutColor = new { type = "string", description = "취소선 색 #RRGGBB (기본 검정)" },
                                size = new { type = "number", description = "글자 크기(pt). get_cell_lines의 paragraphStyles runs sizePt로 같은 표의 다른 칸 크기를 볼 수 있음" },
                                fontName = new { type = "string", description = "글꼴 이름(한글·영문 등 모든 언어에 같게, 예: 함초롬바탕)" },
                                superscript = new { type = "boolean", description = "윗첨자. false면 보통 글자로(숨은 윗첨자 빼기)" },
                                subscript = new { type = "boolean", description = "아래첨자. false면 보통 글자로" },
                            },
                        },
                        answerStyle = new { type = "string", @enum = new[] { "auto", "keep" }, description = "기본 auto: 바꾼 글이 작성 안내·자리글 모양(파랑·회색·이탤릭)을 이어받게 되면 검은 정자로 씀(응답 styleApplied). charShape의 color·italic을 주면 그것을 따름. keep이면 이어받은 모양 그대로. 50곳이 넘는 일괄 바꾸기에는 적용하지 않음" },
                        tableIndex = new { type = "integer", description = "이 표 안에서만 (get_tables 표 번호)" },
                        cellIndex = new { type = "integer", description = "그 표의 이 칸 안에서만 (get_tables cells 순서, tableIndex와 함께)" },
                        list = new { type = "integer", description = "이 문단 목록 안에서만 (본문 0, 표 칸은 get_cell_lines의 list)" },
                        paragraph = new { type = "integer", description = "그 목록의 이 문단 안에서만 (list와 함께)" },
                        bodyIndent = new { type = "string", @enum = new[] { "auto", "none" }, description = "auto(이 도구는 기본 none): 바꾼 곳이 있는 문단이 「   - 」·「• 」·「1. 」 같은 머리 글로 시작하면 그 뒤(본문 첫 글자)에 내어쓰기를 걸어 둘째 줄부터 본문 아래에 맞춥니다(한글의 Shift+Tab과 같음)" },
                        reapply = new { type = "boolean", description = "찾은 글을 같은 글·같은 모양으로 다시 써서 한글이 그 문단의 줄 배치를 다시 계산하게 합니다(replace 생략). 밖에서 고친 hwpx의 줄이 깨져 보일 때" },
                        operationId = new { type = "string", description = "재시도와 상태 조회에 사용할 GUID (생략 시 자동 생성)" },
                    },
                }),
            ToolSchema(
                "get_selection",
                "사용자가 한글에서 커서를 둔 곳·고른 것(글 영역, 표 칸 묶음, 그림, 표)을 읽습니다. 「여기에 그림 넣어줘」「이 표 열 너비 맞춰줘」처럼 대상을 말하지 않은 요청은 이것부터 부르세요. kind: caret(선택 없음)·text·cells·picture·table·object. caret·start·end는 list(본문 0, 칸·글상자는 그 목록)·paragraph·pos, page는 문서 첫 쪽부터 센 쪽, displayPage는 그 쪽에 찍힌 쪽 번호. 커서가 표 칸에 있으면 caretCell{tableIndex,cellIndex,address}, cells면 고른 칸들(get_cell_lines·set_cell_text의 tableIndex·cellIndex), table·cells면 tableIndex(fit_table_columns), picture면 {list,paragraph,picture,widthMm,heightMm}(set_picture_size), text면 고른 글(2000자까지). insert_image는 caret의 list·paragraph를 주면 그 문단 뒤 새 문단에 넣습니다. 한글 앞에 이 세션 문서가 아닌 다른 문서가 있으면 오류로 알려 줍니다. 아무것도 바꾸지 않습니다. 표 번호를 처음 찾을 때 몇 초 걸리며 그때 커서를 옮겼다가 선택을 되돌립니다(못 되돌리면 selectionRestored:false).",
                new { type = "object", properties = new { } }),
            ToolSchema(
                "get_pictures",
                "문서의 그림을 문서 순서로 모두 돌려줍니다(표 칸 안 포함, 300개까지). 그림마다 list·paragraph·picture(set_picture_size·delete_paragraph pictures:true에 그대로 씀), 한글에서 다시 읽은 widthMm·heightMm, page(문서 첫 쪽부터 센 쪽)·displayPage(쪽에 찍힌 번호), 칸이면 cell 주소(이미 칸 위치를 찾아 두었으면 tableIndex·cellIndex), 그림이 든 문단 글(paragraphText)과 앞뒤 문단 글(before·after, 캡션·설명 확인용), source(한글이 그림을 넣을 때 개체 설명문에 남기는 원본 그림 이름, 있으면). 문서를 바꾸지 않으며 커서는 제자리로 돌아갑니다.",
                new { type = "object", properties = new { } }),
            ToolSchema(
                "get_review_items",
                "제출 전 점검 목록: 양식 보고서에서 아직 채우지 않았거나 고칠 곳을 한 번에 돌려줍니다(문서를 바꾸지 않음). kind: emptyFigure(「[그림] …」 같은 캡션 문단인데 그 문단·앞뒤 문단에 그림이 없음 — insert_image를 그 list·paragraph로), placeholder(ㅇㅇ·○○·OOO 같은 자리글, match), guideText(양식의 작성 안내 색 글 — 파랑·회색 계열, 연속 문단은 paragraph~toParagraph로 묶음), memo(남은 메모), overflow(쪽을 나눌 수 없는 표가 본문 끝을 넘음, origin new/existing), strikeout(취소선 글이 남음 — 검토본을 정리본으로 만들 때, match에 취소선 글·note에 문단 머리만인지), dateWeekday(「2026. 12. 4. (목)」처럼 요일을 붙인 날짜의 요일이 틀림 — match에 그 날짜, note에 맞는 요일. 연도 없는 날짜는 오늘에 가까운 해로 봄). 본문은 list 0·paragraph(get_paragraphs·set_paragraph_text 번호), 표 칸은 tableIndex·cellIndex, page는 문서 첫 쪽부터 센 쪽·displayPage는 쪽에 찍힌 번호(칸은 칸 위치를 찾아 둔 뒤에만). 자리글 패턴·캡션 패턴·안내 색은 인자로 바꿀 수 있습니다. 300개까지.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        emptyPattern = new { type = "string", description = "자리글 정규식(기본 ㅇ{2,}|○{2,}|◯{2,}|O{3,}|Ｏ{2,}|X{3,}|ㅁ{2,}|△{2,}|\\(\\s{2,}\\)|（\\s{2,}）|\\[\\s{2,}\\])" },
                        captionPattern = new { type = "string", description = "그림 캡션 문단 정규식(기본 ^\\s*(\\[\\s*그림\\s*\\]|<\\s*그림|【\\s*그림|그림\\s*\\d))" },
                        guideColors = new { type = "array", items = new { type = "string" }, description = "작성 안내 글 색(#RRGGBB)을 이것만으로 좁힘. 생략하면 양식 안내 모양(파랑·회색 계열 — #0000FF·#0070C0·#808080 등, 기울임만은 안내 아님). 빈 배열이면 안 봄" },
                        layout = new { type = "boolean", description = "넘침 경고도 넣음(쪽윤곽을 한 번 읽어 몇 초 더 걸림, 기본 true)" },
                    },
                }),
            ToolSchema(
                "get_outline",
                "제목 목록: 본문의 개요 문단(손으로 친 번호 「1.」「1)」「(1)」「가.」「①」「1.2」「제2장」「Ⅱ.」 …, 또는 한글 개요 머리)을 문서 순서로. 판정은 balance-spec 개요 규칙(rulesVersion): 수준은 고정표가 아니라 문서 안에서 번호 꼴이 쌓인 순서로 정합니다(꼴마다 가장 많이 나온 깊이). 제목마다 label(번호 글자), level, text, style, list 0·paragraph(get_paragraphs·insert_image·set_paragraph_text 번호), page·displayPage, rule(OL010 개요 머리·OL020 쌓기·OL021 1.2꼴·OL022 장·로마), confidence(0.70 미만이면 확인 필요), flags(numbering-gap·numbering-restart·orphan-level·style-mismatch·size-inversion·long-text), markerKind. 응답 levels[]는 수준마다 대표 번호 꼴·번호 방식(auto 개요 머리·manual 손 번호)·대표 모양. 표 바로 위 단독 「(1)」, 서술형 목록, 차례 줄, 100자 넘는 문단은 제목이 아닙니다. 사용자가 「1.2.3 아래」「(1) 자리에」처럼 말하면 이것으로 문단을 찾으세요. confidence가 낮거나 flags가 있는 제목의 수준은 사용자에게 확인하세요.",
                new { type = "object", properties = new { maxLevel = new { type = "integer", description = "이 수준까지만(예: 3이면 1.2.3까지)" } } }),
            ToolSchema(
                "get_outline_numbering",
                "개요 번호 모양(한글 [서식 → 개요 번호 모양]): 수준 1~10마다 format(번호 형식, 「^1.」「^2.」「^1.^2」 — ^n은 n수준 번호), numberType(digit 1,2,3·hangulSyllable 가,나,다·circledDigit ①… ), start(시작 번호), sample(시작 번호로 본 보기). 개요 1·개요 2 스타일 제목의 자동 번호(글에 없는 번호)가 이것으로 정해집니다. levels는 본문(문단이 가장 많은) 구역의 모양이고, 구역이 여럿이면 sections에 구역마다 첫 문단·문단 수와 같은 모양인지(same) 또는 그 구역 모양이 나옵니다. 바꾸려면 set_outline_numbering.",
                new { type = "object", properties = new { } }),
            ToolSchema(
                "set_outline_numbering",
                "개요 번호 모양을 수준별로 바꿉니다(한글 [서식 → 개요 번호 모양]과 같음). 자동 개요 번호(개요 1·개요 2 스타일 제목)가 모두 새 모양으로 다시 매겨지고 글은 그대로입니다. 예: 「가. 나.」를 「6.1 6.2」로 → levels [{ level: 2, format: \"^1.^2\", numberType: \"digit\" }]. format의 ^n은 n수준 번호(그 수준보다 깊은 ^n은 못 씀). 주지 않은 칸·수준은 그대로입니다. 구역마다 그 구역의 모양에서 준 수준만 바꿉니다. 개요 문단이 없는 구역(표지 등)은 건너뜁니다(status no-outline-paragraph) — 한글은 번호 모양을 바꿀 때 커서 문단을 개요 문단으로 만들기 때문에, 그 구역의 개요 문단(anchor)에서 바꿉니다. 응답: sections(구역마다 status·before·after), headings(바꾼 수준의 제목과 한글이 붙인 새 번호 label). 손으로 친 번호(글)는 바뀌지 않으니 본문의 「가」 같은 참조는 find_replace로 고치세요. 문서를 저장하지 않으며 Ctrl+Z로 되돌릴 수 있습니다.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        levels = new { type = "array", description = "바꿀 수준들", items = new { type = "object", properties = new { level = new { type = "integer", description = "수준 1~10 (개요 1 = 1)" }, format = new { type = "string", description = "번호 형식: \"^1.\", \"^1.^2\", \"(^3)\", \"^2)\" 등" }, numberType = new { type = "string", @enum = HwpComService.OutlineNumberTypes, description = "이 수준 번호(^n)의 종류" }, start = new { type = "integer", description = "시작 번호" } }, required = new[] { "level" } } },
                    },
                    required = new[] { "levels" },
                }),
            ToolSchema(
                "reveal",
                "사용자 한글 창의 커서를 그 문단으로 옮겨(start·end를 주면 그 범위를 골라) 화면에 보이게 합니다. 사용자가 「어디 고쳤는지 보여줘」처럼 보여 달라고 할 때만 쓰세요 — 다른 도구와 달리 사용자의 커서·선택을 바꿉니다. list·paragraph는 편집 응답·get_paragraphs·get_outline·get_review_items의 번호. list·paragraph 대신 page(문서 첫 쪽부터)·displayPage·printedPage(쪽에 찍힌 글 \"4\"·\"ii\")를 주면 그 쪽 첫 본문 문단으로 옮깁니다(「4쪽 보여줘」). 응답에 page·displayPage. 문서는 바꾸지 않습니다.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        list = new { type = "integer", description = "문단 목록 (본문 0)" },
                        paragraph = new { type = "integer", description = "문단 번호" },
                        start = new { type = "integer", description = "고를 범위의 시작 글자 위치" },
                        end = new { type = "integer", description = "고를 범위의 끝 글자 위치" },
                        page = new { type = "integer", description = "list·paragraph 대신: 문서 첫 쪽부터 센 쪽의 첫 본문 문단으로" },
                        displayPage = new { type = "integer", description = "list·paragraph 대신: 쪽에 찍힌 번호" },
                        printedLabel = new { type = "string", description = "list·paragraph 대신: 쪽에 찍힌 글(\"4\", \"ii\", \"- 4 -\")" },
                    },
                }),
            ToolSchema(
                "get_page_numbers",
                "쪽마다 찍힌 쪽 번호 대응표: page(문서 첫 쪽부터 센 쪽, render_page·get_page_layout의 page)와 printed(쪽에 찍힌 글 그대로 \"- ii -\", 안 찍히면 없음), label(\"ii\"·\"4\"), number, format(arabic·roman-lower·roman-upper·latin-…), section(구역, 1부터), notShown(no-page-number: 쪽 번호 매기기 전·없음, hidden: 감추기). 표지·목차·요약을 로마자로, 본문을 1부터 따로 매긴 보고서에서 사용자가 말하는 「4쪽」을 찾을 때 씁니다 — 다른 도구(render_page·get_page_layout·get_paragraphs·reveal)에는 printedPage로 바로 줄 수 있습니다. 문서는 바꾸지 않습니다.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        fromPage = new { type = "integer", description = "이 쪽부터(문서 첫 쪽부터 센 쪽)" },
                        toPage = new { type = "integer", description = "이 쪽까지" },
                        printed = new { type = "string", description = "이 글이 찍힌 쪽만(\"4\", \"ii\") — 같은 번호가 여러 구역에 있으면 모두" },
                    },
                }),
            ToolSchema(
                "get_table_borders",
                "표 칸마다 테두리(top·bottom·left·right: type·widthMm·color)와 배경(fill: #RRGGBB, 없으면 생략)을 돌려줍니다. 문서는 바꾸지 않습니다. 바꾸려면 set_table_borders.",
                new { type = "object", properties = new { tableIndex = new { type = "integer", description = "표 번호(get_tables)" }, cellIndex = new { type = "integer", description = "이 칸만" } }, required = new[] { "tableIndex" } }),
            ToolSchema(
                "set_table_borders",
                "표 선 모양과 칸 배경을 바꿉니다(한글 「셀 테두리/배경 — 각 셀마다」). 범위는 표 전체, 또는 cells(칸 번호들)·fromRow~toRow·fromCol~toCol. outer(범위 바깥 네 변)·inner(안쪽 가로·세로)·horizontal(안쪽 가로)·vertical(안쪽 세로)·top·bottom·left·right(바깥 한 변)·headerBottom(머리행 아래, headerRows 기본 1)로 선을 주고, fill로 배경(\"#RRGGBB\", \"none\"이면 지움). 준 것만 바뀝니다. 선 굵기는 한글 목록(0.1·0.12·0.15·0.2·0.25·0.3·0.4·0.5·0.6·0.7·1.0 mm…) 중 가까운 것. 예: 보고서 표 {outer:{type:\"solid\",widthMm:0.4}, horizontal:{type:\"dot\",widthMm:0.12}, vertical:\"none\", headerBottom:{type:\"solid\",widthMm:0.12}}. 응답에 바뀐 칸의 뒤 상태. 문서를 저장하지 않으며 Ctrl+Z로 되돌릴 수 있습니다.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        tableIndex = new { type = "integer", description = "표 번호(get_tables)" },
                        cells = new { type = "array", items = new { type = "integer" }, description = "이 칸들만(get_tables cells 순서). 바깥·안쪽은 이 칸들을 감싼 네모 기준" },
                        fromRow = new { type = "integer" },
                        toRow = new { type = "integer" },
                        fromCol = new { type = "integer" },
                        toCol = new { type = "integer" },
                        outer = new { type = new[] { "object", "string" }, description = "선: { type: solid·dash·dot·double·none…, widthMm: 0.12, color: \"#000000\" } 또는 \"none\"(선 없음)" },
                        inner = new { type = new[] { "object", "string" }, description = "선: { type: solid·dash·dot·double·none…, widthMm: 0.12, color: \"#000000\" } 또는 \"none\"(선 없음)" },
                        horizontal = new { type = new[] { "object", "string" }, description = "선: { type: solid·dash·dot·double·none…, widthMm: 0.12, color: \"#000000\" } 또는 \"none\"(선 없음)" },
                        vertical = new { type = new[] { "object", "string" }, description = "선: { type: solid·dash·dot·double·none…, widthMm: 0.12, color: \"#000000\" } 또는 \"none\"(선 없음)" },
                        top = new { type = new[] { "object", "string" }, description = "선: { type: solid·dash·dot·double·none…, widthMm: 0.12, color: \"#000000\" } 또는 \"none\"(선 없음)" },
                        bottom = new { type = new[] { "object", "string" }, description = "선: { type: solid·dash·dot·double·none…, widthMm: 0.12, color: \"#000000\" } 또는 \"none\"(선 없음)" },
                        left = new { type = new[] { "object", "string" }, description = "선: { type: solid·dash·dot·double·none…, widthMm: 0.12, color: \"#000000\" } 또는 \"none\"(선 없음)" },
                        right = new { type = new[] { "object", "string" }, description = "선: { type: solid·dash·dot·double·none…, widthMm: 0.12, color: \"#000000\" } 또는 \"none\"(선 없음)" },
                        headerBottom = new { type = new[] { "object", "string" }, description = "선: { type: solid·dash·dot·double·none…, widthMm: 0.12, color: \"#000000\" } 또는 \"none\"(선 없음)" },
                        headerRows = new { type = "integer", description = "headerBottom의 머리행 수(기본 1)" },
                        fill = new { type = "string", description = "칸 배경 #RRGGBB, \"none\"이면 배경 지움" },
                    },
                    required = new[] { "tableIndex" },
                }),
            ToolSchema(
                "lock_input",
                "여러 단계 편집 동안 선택한 문서의 한글 창에 사용자 키보드·마우스 입력을 막습니다(창은 보이고 고쳐지는 모습이 따라감). 편집 도구는 저마다 실행하는 동안 이미 입력을 막지만, 도구와 도구 사이에 사용자가 친 글이 섞일 수 있습니다 — 사용자 창에서 insert_after·find_replace·set_cell_text 등을 잇달아 부를 때 먼저 lock_input {on:true, minutes}, 끝나면 lock_input {on:false}. minutes(기본 5, 최대 15)가 지나거나 세션이 끊기면 저절로 풀립니다. 문서는 바꾸지 않습니다. open_document로 연 JalveRa 전용 창에서 {on:false}는 그 창을 사용자에게 넘깁니다(닫지 않고 편집 가능, 응답 handedToUser) — 다시 고칠 때는 {on:true}로 되찾습니다. 한컴 작업이 시간 초과로 끝나지 않을 때(get_status hancom.pending)도 lock_input {on:false}는 바로 받아, 이 한글의 입력 잠금을 모두 풀고 진행 중인 읽기(get_page_layout verify 등)에 멈춤을 요청합니다(편집은 중간에 끊지 않음). 한글 창을 닫는 것보다 먼저 쓰세요.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        on = new { type = "boolean", description = "true 막기(기본), false 풀기" },
                        minutes = new { type = "number", description = "막아 둘 최대 시간(분, 기본 5, 0.5~15). 다시 부르면 그때부터 새로 셈" },
                        userEdits = new { type = "string", @enum = new[] { "continue", "replan" }, description = "사용자가 [|| 멈춤] 뒤 직접 고치고 [▶ 이어서]를 누른 다음(USER_EDITED, userEdits)에만: continue = 남은 작업을 이어 감, replan = 문서를 다시 읽고 새로 계획. 고르기 전에는 편집이 거절됩니다" },
                    },
                }),
            ToolSchema(
                "set_picture_row",
                "한 문단의 그림을 가로로 나란히(같은 높이, 줄 하나) 놓습니다: paths의 그림을 그 문단 끝에 공백 gapSpaces칸(기본 1) 뒤로 넣고, 문단의 그림 모두를 같은 높이로 맞춰 한 줄 폭(기본: 그 자리 본문 폭)에 꽉 차게 합니다. 「그림 한 장을 [그림] [그림] 두 장으로」: 그림 문단(get_pictures의 list·paragraph)과 paths:[두 번째 그림]. 새로 두 장을 넣으려면 insert_image로 첫 장을 넣고 그 문단에 이 도구로 둘째 장을. 기존 그림을 바꾸려면 replace_picture 다음 이 도구(paths 없이)로 크기만 다시 맞춥니다. 한글이 두 줄로 나누면 조금씩 줄여 한 줄에 맞춥니다(응답 lineCount). 그림은 「글자처럼 취급」이어야 합니다. 문서를 저장하지 않으며 Ctrl+Z로 되돌릴 수 있습니다.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        list = new { type = "integer", description = "그림 문단의 목록(본문 0, get_pictures)" },
                        paragraph = new { type = "integer", description = "그림 문단 번호(get_pictures)" },
                        paths = new { type = "array", items = new { type = "string" }, description = "문단 끝에 더할 그림 파일(절대 경로). 없으면 있는 그림만 맞춤" },
                        gapSpaces = new { type = "integer", description = "그림 사이 공백 칸 수(기본 1)" },
                        rowWidthMm = new { type = "number", description = "그림들 폭 합(기본: 본문 폭 − 공백)" },
                        heightMm = new { type = "number", description = "모든 그림 높이(주면 폭은 비율대로, 한 줄 맞춤 줄이기 안 함)" },
                    },
                    required = new[] { "list", "paragraph" },
                }),
            ToolSchema(
                "call_tool",
                "이 MelnotorHWP의 도구를 이름으로 부릅니다: {name: \"get_page_numbers\", arguments: {...}}. 세션을 연 뒤 MelnotorHWP가 새 판으로 바뀌어 새 도구가 생겼는데 도구 목록에 안 보일 때 씁니다(get_status.runtime의 판, notice·hint가 알려 준 도구). 결과는 그 도구를 직접 부른 것과 같습니다. 목록에 있는 도구는 직접 부르세요.",
                new { type = "object", properties = new { name = new { type = "string", description = "도구 이름(예: copy_range, get_page_numbers, set_picture_row)" }, arguments = new { type = "object", description = "그 도구의 인자" } }, required = new[] { "name" } }),
            ToolSchema(
                "set_review_color",
                "문서별 검토 색: 한 번 정하면 이 문서에 쓰는 set_cell_text·set_paragraph_text·insert_after(color를 안 줄 때)와 바꿀 글이 있는 find_replace(charShape.color를 안 줄 때)가 그 색으로 씁니다. 「새 글·고친 글은 파란색」 같은 보고서 규칙에. color:\"off\"로 끔. 호스트가 다시 시작하면 꺼지니 get_status.reviewColor로 확인하세요. 문서는 바꾸지 않습니다.",
                new { type = "object", properties = new { color = new { type = "string", description = "#RRGGBB (예: \"#0000FF\") 또는 \"off\"" } }, required = new[] { "color" } }),
            ToolSchema(
                "compare_documents",
                "두 판의 차이를 돌려줍니다(문서를 바꾸지 않음): 본문 문단과 표 칸을 글로 맞대어 added·removed·changed(전/후 글, 그림 수 변화)와 판마다 문단·표·그림·메모 수. path만 주면 그 파일(예전 판, .hwpx)과 지금 열린 문서(저장 안 한 고침 포함)를, otherPath도 주면 두 파일(path → otherPath)을 비교합니다. 문단 번호는 판마다(paragraph 예전·newParagraph 새 판, 본문 list 0), 칸은 get_tables 번호. 사용자에게 「무엇을 고쳤는지」 보고할 때 쓰세요. 200곳까지.",
                new { type = "object", properties = new { path = new { type = "string", description = "예전 판 .hwpx 경로" }, otherPath = new { type = "string", description = "새 판 .hwpx 경로(생략하면 지금 열린 문서)" } }, required = new[] { "path" } }),
            ToolSchema(
                "get_cell_lines",
                "표 칸 하나의 글과, 한컴한글이 나눈 줄(쪽 포함: lines[].page는 문서 첫 쪽부터 센 쪽, displayPage는 그 쪽에 찍힌 쪽 번호 — 「새 쪽 번호」가 있으면 다름)을 읽습니다. tableIndex·cellIndex는 get_tables의 표 번호와 cells 배열 순서입니다. 응답의 list와 lines의 paragraph로 set_paragraph_text를 부르면 칸 안 문단 하나만 바꿉니다. paragraphStyles에 문단마다 글 조각(runs: 글·color·italic·bold·sizePt·font)과 role(guide 작성 안내: 파랑·회색·이탤릭·※ / choice 선택지: □·■, 고른 것이 있으면 basis checked / mixed 안내 모양 조각이 일부 — 조각마다 runs[].role / placeholder 자리글: ○○·빈 괄호 / text / empty)과 근거(basis, 「항목명: 」으로 시작하면 label:)가 나옵니다. lineBreakParagraphs는 문단 안 줄바꿈(Shift+Enter)이 든 문단입니다: text에는 보이지 않고 find는 그것을 넘어 찾지 못합니다(set_paragraph_text로 다시 쓰면 없어짐). 문서를 저장하지 않습니다. 처음 부를 때 칸 위치를 찾느라 몇 초 걸릴 수 있습니다.",
                new { type = "object", properties = new { tableIndex = new { type = "integer", description = "get_tables의 표 번호(안쪽 표 포함, 문서 순서)" }, cellIndex = new { type = "integer", description = "그 표 cells 배열의 순서(0부터)" } }, required = new[] { "tableIndex", "cellIndex" } }),
            ToolSchema(
                "set_cell_text",
                "표 칸 하나의 글 전체를 바꾸고, 한컴한글이 나눈 줄을 바로 돌려줍니다. 칸 글이 expectedText와 같을 때만 바꿉니다(공백 무시). 바뀐 글은 칸 첫 문단의 문단 모양을 따르고(align을 주면 그 정렬로) 글자 모양은 answerStyle(기본 auto)을 따르며, 줄바꿈(\\n)은 새 문단이 됩니다(빈 문단까지 칸의 모든 문단을 바꾸므로 칸 위 빈 줄을 남기려면 text 앞에 \\n). 표·그림을 담은 칸에는 쓰지 않습니다. 쪽을 나눌 수 없는 표가 이 편집으로 본문 끝·용지 끝을 새로 넘으면 layoutWarnings에 알립니다(최근 get_page_layout 결과 기준 추정, 해결 선택지는 사용자 확인 뒤에만). 문서를 저장하지 않으며 한글에서 Ctrl+Z로 되돌릴 수 있습니다. operationId를 재사용하면 같은 요청을 다시 실행하지 않습니다.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        tableIndex = new { type = "integer", description = "get_tables의 표 번호(안쪽 표 포함, 문서 순서)" },
                        cellIndex = new { type = "integer", description = "그 표 cells 배열의 순서(0부터)" },
                        expectedText = new { type = "string", description = "지금 칸 글(get_tables·get_cell_lines의 text). 빈 칸이면 빈 문자열" },
                        text = new { type = "string", description = "새 칸 글 (빈 문자열이면 지움)" },
                        color = new { type = "string", description = "바뀐 글자 색 #RRGGBB (예: 검토용 #FF0000). 생략하면 칸 글자 색 그대로" },
                        align = new { type = "string", @enum = ParagraphShapeRequest.AlignNames, description = "칸의 모든 문단 정렬(left·center·right·justify·distribute). 쪽 번호 같은 짧은 값은 center. 생략하면 칸 첫 문단 정렬 그대로" },
                        indent = new { type = "string", @enum = new[] { "auto", "none" }, description = "기본 auto: 칸의 각 문단이 「   - 」·「• 」·「1. 」 같은 머리 글로 시작하면 그 뒤(본문 첫 글자)에 내어쓰기를 걸어 둘째 줄부터 본문 아래에 맞춥니다(한글의 Shift+Tab과 같음)" },
                        maxLines = new { type = "integer", description = "이 줄 수를 넘으면 쓰지 않고 되돌림(applied=false, lineCount로 몇 줄이었는지 알려 줌)" },
                        answerStyle = new { type = "string", @enum = new[] { "auto", "keep" }, description = "기본 auto: 그대로 남긴 안내 문단과 정상 본문의 공통 부분은 보존하고, 교체 문단의 안내 서식 공통 부분도 답변으로 바꾸며, 새로 쓴 글이 작성 안내·자리글 모양(파랑·회색·이탤릭)을 이어받으면 검은 정자와 답변 크기(그 칸의 안내 아닌 글, 없으면 같은 열·같은 표 칸의 크기)로 씁니다(응답 cell.styleApplied: 적용 시도와 verification·actualRuns로 재읽기 결과 구분). 안내 문단을 남기려면 text에 그 글을 그대로 넣으세요. color를 주거나 keep이면 하지 않음" },
                        operationId = new { type = "string", description = "재시도와 상태 조회에 사용할 GUID (생략 시 자동 생성)" },
                    },
                    required = new[] { "tableIndex", "cellIndex", "expectedText", "text" },
                }),
            ToolSchema(
                "get_paragraph_lines",
                "문단 하나가 한글에서 몇 줄로 보이는지 읽습니다(정확). lastLineFill(마지막 줄이 찬 정도 0~1)·estimatedLines(줄 수−1+lastLineFill)은 추정, 표 칸 안이면 spareLines(행이 늘어나기 전까지 더 들어가는 줄 수, 추정)도 줍니다. list·paragraph를 생략하면 커서가 있는 문단. list·paragraph는 get_document_layout의 list/para입니다(본문 list=0).",
                new { type = "object", properties = new { list = new { type = "integer", description = "문단 목록 번호 (본문 0, 표 칸은 칸마다 다름)" }, paragraph = new { type = "integer", description = "그 목록 안의 문단 번호(0부터)" }, includeRuns = new { type = "boolean", description = RunsArgDescription } } }),
            ToolSchema(
                "set_paragraph_text",
                "문단 하나의 글을 통째로 바꾸고, 한글이 보여 주는 줄 수를 바로 돌려줍니다. 지금 글이 expectedText와 같을 때만 바꿉니다(공백 무시). 바뀐 글은 그 문단 첫 글자의 모양을 따르고(그 모양이 작성 안내면 검은 정자로 — answerStyle) 다른 문단은 그대로입니다. 표 칸 안 문단도 됩니다: list는 get_document_layout 항목의 list 또는 get_cell_lines의 list, paragraph는 그 칸 안 문단 번호(lines의 paragraph). 표·그림이 든 문단은 거절합니다. '이 문단을 N줄로' 요청이면 maxLines=N을 주고, 결과 estimatedLines가 N−0.5~N이 될 때까지 길이를 고쳐 다시 부르세요. N줄을 넘으면 쓰지 않고 되돌린 뒤 applied=false와 그 글의 줄 수를 돌려줍니다. 문서를 저장하지 않으며 Ctrl+Z로 되돌릴 수 있습니다.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        list = new { type = "integer", description = "문단 목록 번호 (본문 0, 표 칸은 get_cell_lines·get_document_layout의 list)" },
                        paragraph = new { type = "integer", description = "그 목록 안의 문단 번호(0부터)" },
                        expectedText = new { type = "string", description = "지금 문단 글(get_document_layout·get_paragraph_lines의 text)" },
                        text = new { type = "string", description = "새 문단 글(줄바꿈 없이 한 문단)" },
                        color = new { type = "string", description = "새 글자 색 #RRGGBB (예: 검토용 #FF0000). 생략하면 문단 글자 색 그대로" },
                        align = new { type = "string", @enum = ParagraphShapeRequest.AlignNames, description = "문단 정렬: left·center·right·justify(양쪽)·distribute(배분). 생략하면 그대로" },
                        colorScope = new { type = "string", @enum = new[] { "body", "all" }, description = "기본 body: 「   - 」·「• 」 같은 머리 글은 원래 색으로 두고 그 뒤 본문만 color로 칠함. all이면 머리 글까지" },
                        indent = new { type = "string", @enum = new[] { "auto", "none" }, description = "기본 auto: 쓴 문단이 「   - 」·「• 」·「1. 」 같은 머리 글로 시작하면 그 뒤(본문 첫 글자)에 내어쓰기를 걸어 둘째 줄부터 본문 아래에 맞춥니다(한글의 Shift+Tab과 같음)" },
                        maxLines = new { type = "integer", description = "이 줄 수를 넘으면 쓰지 않고 되돌림" },
                        answerStyle = new { type = "string", @enum = new[] { "auto", "keep" }, description = "기본 auto: 그대로 남긴 문단과 정상 본문의 같은 앞·뒤 부분은 보존하고, 교체 문단의 안내 서식 공통 부분도 답변으로 바꾸며, 새로 쓴 글이 작성 안내·자리글 모양(파랑·회색·이탤릭)이면 검은 정자와 답변 크기(이 문단·둘레 3문단의 안내 아닌 글, 칸이면 같은 열·표 칸)로 씀(응답 styleApplied). color를 주거나 keep이면 하지 않음" },
                        keepCommon = new { type = "boolean", description = "true면 원래 글과 새 글이 같은 앞부분·뒷부분(예: 머리 「 ㅇ (요청사항) 」)은 지우지 않아 글자 모양(굵게·글꼴 등)이 그대로 남고, 다른 가운데만 바꿉니다. 바꾼 부분은 원래 그 자리 첫 글자의 모양을 따릅니다(응답 keptCommon{head, tail} 글자 수). 머리 글을 정확히 그대로 두고 본문만 고칠 때 쓰세요" },
                    },
                    required = new[] { "list", "paragraph", "expectedText", "text" },
                }),
            ToolSchema(
                "get_sections",
                "현재 미저장 내용을 포함한 구역별 식별자·fingerprint·본문 요약·secPr 원문을 조회. COM 위치·실제 쪽·상속 연결은 미확인으로 표시합니다.",
                new { type = "object", properties = new { } }),
            ToolSchema(
                "delete_section",
                "구역 삭제 사전검토(기본 dryRun). dryRun:false는 복구본과 별도 후보만 만들고 저장·재열기 비교합니다. 화면 검증과 원본 반영은 지원하지 않아 success:false입니다. 첫·중간·마지막 지원, 유일한 구역 거부. 일반 Delete를 사용하지 않습니다.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        operationId = new { type = "string", description = "dryRun에서 받은 ID. 실행 시 필수; 같은 ID의 작업은 재실행하지 않음" },
                        sectionIndex = new { type = "integer", minimum = 0 },
                        expectedFingerprint = new { type = "string" },
                        dryRun = new { type = "boolean", @default = true },
                        disposeWarning = new { type = "boolean", @default = true },
                    },
                    required = new[] { "sectionIndex", "expectedFingerprint" },
                }),
            ToolSchema(
                "merge_section",
                "구역 합치기: sectionIndex 구역을 앞 구역에 합칩니다(그 구역의 「구역 정의」를 지움) — 합친 부분은 앞 구역의 용지·여백·머리말/꼬리말 거리를 따르고, 글·문단·표는 그대로입니다. insert_file keepSection 등으로 생긴 구역이 여백이 달라 표 행이 넘칠 때 씁니다. 기본 dryRun:true — 구역 목록(sections: 첫 문단·문단 수·첫 글·쪽 설정)과 남을 설정(keeps)·없어질 설정(drops)만 보여 주고 바꾸지 않습니다. dryRun:false면 합친 뒤 구역 수·문단 수·글을 확인하고(틀리면 되돌림) 쪽 수 전후(pages)와 합친 부분의 지금 쪽 설정(mergedPartNow)을 돌려줍니다. 구역 번호는 0부터(get_sections와 같음). 문서를 저장하지 않으며 Ctrl+Z로 되돌릴 수 있습니다.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        sectionIndex = new { type = "integer", minimum = 1, description = "앞 구역에 합칠 구역(1부터; 0은 첫 구역이라 합칠 앞 구역이 없음)" },
                        expectedText = new { type = "string", description = "그 구역 첫 문단 글에 이 글이 들어 있어야 함(번호가 밀렸을 때 잘못 합치지 않게)" },
                        dryRun = new { type = "boolean", @default = true, description = "true(기본)면 바꾸지 않고 보여 주기만" },
                    },
                    required = new[] { "sectionIndex" },
                }),
            ToolSchema(
                "get_section_operation",
                "이 서버 세션의 구역 후보 생성 상태 조회. 실패한 삭제를 자동 반복하지 마세요.",
                new { type = "object", properties = new { operationId = new { type = "string" } }, required = new[] { "operationId" } }),
            ToolSchema(
                "delete_paragraph",
                "문단 하나를 지웁니다(빈 문단 정리, 잘못 넣은 문단 빼기). 지금 글이 expectedText와 같을 때만 지웁니다(공백 무시, 빈 문단은 \"\"). list·paragraph는 get_cell_lines(list와 lines의 paragraph)·get_document_layout·find_replace changes의 값입니다. 앞 문단과 뒤 문단은 그대로이고, 뒤 문단 번호가 하나씩 당겨집니다(응답 previous·next에 지금 번호와 글). 칸·목록의 하나뿐인 문단, 표·그림이 든 문단은 거절합니다 — 그림만 든 문단(insert_image로 넣은 것)은 pictures:true, 글상자·도형·선 같은 그리기 개체(gso)가 든 문단은 objects:true면 개체째 지웁니다(expectedText는 개체 뺀 글, 보통 \"\"; 글상자 안 글도 함께 없어짐). 표 칸의 하나뿐인 문단에 pictures:true·objects:true를 주면 문단은 남기고 그림(개체)만 지워 칸을 비웁니다(objectsOnly:true, 되돌리기는 한글 Ctrl+Z). 한글이 붙는 빈 문단에 지운 문단의 모양을 주면 원래 모양으로 되돌립니다(note). 문서를 저장하지 않으며 Ctrl+Z로 되돌릴 수 있습니다.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        list = new { type = "integer", description = "문단 목록 번호 (본문 0, 표 칸은 get_cell_lines의 list)" },
                        paragraph = new { type = "integer", description = "그 목록 안의 문단 번호(0부터)" },
                        expectedText = new { type = "string", description = "지울 문단의 지금 글 (빈 문단은 \"\")" },
                        pictures = new { type = "boolean", description = "true면 그림만 든 문단도 그림째 지움(표·구역 정의 등 다른 개체가 있으면 거절)" },
                        objects = new { type = "boolean", description = "true면 그리기 개체(그림·글상자·도형·선, gso)만 든 문단도 개체째 지움(표·구역 정의가 있으면 거절)" },
                    },
                    required = new[] { "list", "paragraph", "expectedText" },
                }),
            ToolSchema(
                "undo_last_edit",
                "도구가 한 편집 하나를 되돌립니다(사용자가 한글에서 직접 한 편집은 건드리지 않음). 지금 되돌릴 수 있는 것: set_cell_text·set_paragraph_text(전 글과 모양), set_paragraph_shape(한 list의 문단), set_char_shape, set_caption, replace_picture(전 그림), insert_image(넣은 그림과 그 그림을 위해 만든 문단), set_picture_size(전 크기), insert_after(넣은 문단을 빼고 나뉜 문단을 다시 붙임), delete_paragraph(지운 문단을 글·모양·그림·글상자째 다시 넣음). 응답에 editId가 있는 편집만 됩니다. write_markdown 등 다른 도구로 넣은 문단은 delete_paragraph로 지우세요. editId는 그 편집 응답의 editId(생략하면 이 문서에서 아직 되돌리지 않은 마지막 도구 편집 — 여러 번 부르면 한 편집씩 거슬러 올라감). 그 자리가 편집 뒤에 다시 바뀌었으면(사용자 수정, 앞에 문단이 생겨 번호가 밀림 등) 덮어쓰지 않고 reason:changed_since로 거절합니다. 되돌리기도 새 편집으로 기록되어 응답의 newEditId를 다시 되돌리면 다시 하기입니다. 기록은 문서마다 최근 20개, MelnotorHWP가 다시 시작하면 사라집니다. 문서를 저장하지 않습니다.",
                new { type = "object", properties = new { editId = new { type = "string", description = "되돌릴 편집(편집 응답의 editId). 생략하면 마지막 편집" } } }),
            ToolSchema(
                "set_char_shape",
                "문단(또는 문단 안 범위)의 글자 모양을 바꿉니다: 색·굵게·기울임·밑줄·취소선·크기·글꼴. 양식의 파란 안내 글을 내용으로 바꾼 뒤 검정으로 돌릴 때 등. list·paragraph(·toParagraph)는 get_paragraphs·get_outline·get_review_items·get_selection·find_replace locations의 번호(표 칸은 get_cell_lines의 list). start·end(글자 위치)를 주면 그 범위만, 없으면 문단 전체. 사용자가 「이 글」「고른 글」「이 칸들」이라고 하면 번호 대신 target:\"selection\"(끌어 고른 글 블록, 또는 F5 칸 블록이면 고른 칸마다 그 칸 글 전체 — 응답 cells에 칸마다 editId). expectedText를 주면 첫 문단이 그 글일 때만. 문서를 저장하지 않으며 Ctrl+Z로 되돌릴 수 있습니다.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        list = new { type = "integer", description = "문단 목록 (본문 0)" },
                        paragraph = new { type = "integer", description = "첫 문단 번호" },
                        toParagraph = new { type = "integer", description = "마지막 문단 번호(생략하면 paragraph 하나, 80문단까지)" },
                        start = new { type = "integer", description = "첫 문단에서 시작 글자 위치(find_replace locations의 start)" },
                        end = new { type = "integer", description = "마지막 문단에서 끝 글자 위치(locations의 end)" },
                        expectedText = new { type = "string", description = "첫 문단의 지금 글(공백 무시) — 다르면 바꾸지 않음" },
                        charShape = new { type = "object", description = "{ color:\"#000000\", bold, italic, underline, strikeout, strikeoutShape, strikeoutColor, size(pt, sizePt도 됨), fontName(font도 됨), superscript, subscript } — superscript:false·subscript:false는 윗·아래첨자를 빼 보통 글자로. 빈 문단 하나(start·end 없이)면 그 문단 끝 표시의 모양(빈 줄 높이)을 바꿈" },
                        target = SelectionTargetSchema,
                    },
                    required = new[] { "charShape" },
                }),
            ToolSchema(
                "replace_picture",
                "그림을 다른 이미지 파일로 바꿉니다: 같은 문단·자리, 같은 배치(글자처럼 취급·본문과의 배치·위치)를 지킵니다. list·paragraph·picture는 get_pictures·get_selection·insert_image 응답의 것. size width(기본): 지금 너비 그대로, 높이는 새 그림 비율 / both: 너비·높이 그대로 / none: 새 파일 원래 크기. 캡션(한글 「캡션 넣기」)이 달린 그림은 아직 못 바꿉니다. 응답 picture에 한글에서 다시 읽은 크기·문단·쪽. 문서를 저장하지 않으며 Ctrl+Z로 되돌릴 수 있습니다.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        list = new { type = "integer", description = "그림이 든 문단의 목록 번호 (본문 0)" },
                        paragraph = new { type = "integer", description = "그림이 든 문단 번호(0부터)" },
                        picture = new { type = "integer", description = "그 문단의 몇 번째 그림(0부터). 하나뿐이면 생략" },
                        path = new { type = "string", description = "새 이미지 파일 경로" },
                        size = new { type = "string", @enum = new[] { "width", "both", "none" }, description = "크기 지키기(기본 width)" },
                    },
                    required = new[] { "list", "paragraph", "path" },
                }),
            ToolSchema(
                "set_picture_size",
                "그림 크기를 바꿉니다. list·paragraph는 그림이 든 문단(insert_image 응답 picture.list·paragraph, get_document_layout; 사용자가 「이 그림」이라고만 하면 번호 대신 target:\"selection\"). 한 문단에 그림이 여럿이면 picture(0부터). width_mm·height_mm 둘 다 주면 그 크기, 하나만 주면 지금 비율로 나머지. fit:\"column\"이면 그 자리 폭(쪽 본문 폭 − 문단 여백, 표 칸이면 칸 폭)보다 넓을 때만 비율 유지로 줄입니다(좁은 그림을 키우지 않음). 응답에 한글에서 다시 읽은 width_mm·height_mm와 쓸 수 있는 폭, 넘치면 warning. 문서를 저장하지 않으며 Ctrl+Z로 되돌릴 수 있습니다.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        list = new { type = "integer", description = "그림이 든 문단의 목록 번호 (본문 0)" },
                        paragraph = new { type = "integer", description = "그림이 든 문단 번호(0부터)" },
                        picture = new { type = "integer", description = "그 문단의 몇 번째 그림(0부터). 하나뿐이면 생략" },
                        width_mm = new { type = "number", description = "새 너비 (mm)" },
                        height_mm = new { type = "number", description = "새 높이 (mm)" },
                        fit = new { type = "string", @enum = new[] { "column", "page", "none" }, description = "column: 그 자리 폭보다 넓으면 줄임. page: 그에 더해 쪽 본문 높이(캡션이 있으면 15 mm 남김)보다 높으면 줄임" },
                        target = SelectionTargetSchema,
                    },
                }),
            ToolSchema(
                "delete_table_row",
                "표의 행을 지웁니다(빈 행·필요 없는 행 정리). row부터 count개 행(기본 1)에서 시작하는 칸들의 글이 expectedText와 같을 때만 지웁니다(get_tables의 그 칸들 text를 cells 순서대로 \" | \"로 이은 것, 공백과 |는 무시, 빈 행이면 \"\"). 위 행에서 아래로 합쳐진 칸은 한 행 짧아지며 글과 함께 남습니다. 지운 뒤 사본으로 확인해, 다른 칸이 달라졌으면 되돌립니다. 아래 행 번호와 cellIndex가 바뀌니 다음 작업 전에 get_tables로 다시 읽으세요. 표의 마지막 한 행은 지우지 않습니다. 문서를 저장하지 않으며 Ctrl+Z로 되돌릴 수 있습니다.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        tableIndex = new { type = "integer", description = "get_tables의 표 번호" },
                        row = new { type = "integer", description = "지울 첫 행(0부터, get_tables 칸의 row)" },
                        count = new { type = "integer", description = "지울 행 수(기본 1)" },
                        expectedText = new { type = "string", description = "지울 행들에서 시작하는 칸의 지금 글을 cells 순서대로 \" | \"로 이은 것(빈 행은 \"\")" },
                    },
                    required = new[] { "tableIndex", "row", "expectedText" },
                }),
            ToolSchema(
                "insert_table_row",
                "표에 빈 행을 넣습니다. row 행의 아래(position: below, 기본) 또는 위(above)에 count개(기본 1). 새 행의 칸은 그 행의 칸 모양(너비·합침)을 따르고 비어 있습니다. 넣은 뒤 사본으로 확인해 행 수와 다른 칸 글이 맞지 않으면 되돌립니다. 머리 행 아래 행들이 모두 같은 높이(명단)였으면 새 행까지 그 높이로 맞춥니다(keepEqualHeights, keepPage). 아래 행 번호와 cellIndex가 바뀌니 get_tables로 다시 읽은 뒤 set_cell_text로 채우세요. 문서를 저장하지 않으며 Ctrl+Z로 되돌릴 수 있습니다.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        tableIndex = new { type = "integer", description = "get_tables의 표 번호" },
                        row = new { type = "integer", description = "기준 행(0부터, get_tables 칸의 row)" },
                        position = new { type = "string", @enum = new[] { "below", "above" }, description = "기준 행의 아래(below, 기본) 또는 위(above)" },
                        count = new { type = "integer", description = "넣을 행 수(기본 1, 최대 100)" },
                        keepEqualHeights = new { type = "boolean", description = "기본 true: 넣기 전 머리 행 아래 행들이 모두 같은 높이(±0.5 mm, 명단)였으면 새 행을 포함해 그 높이로 다시 맞춤(응답 equalHeights). false면 한글이 만든 대로" },
                        keepPage = new { type = "boolean", description = "true면 같은 높이 행 묶음이 있을 때 문서 쪽 수가 늘면 그 묶음의 같은 높이를 줄여 표를 원래 쪽 안에 넣음(set_row_heights fitPage)" },
                    },
                    required = new[] { "tableIndex", "row" },
                }),
            ToolSchema(
                "insert_table_column",
                "표에 빈 열을 넣습니다. col 열의 오른쪽(position: right, 기본) 또는 왼쪽(left)에 count개(기본 1). 한글은 열을 넣으면 표가 넓어질 수 있으니, 글을 채운 뒤 fit_table_columns { widthMm }로 원래 너비에 맞추세요(응답의 widthBeforeMm). 넣은 뒤 사본으로 확인해 맞지 않으면 되돌립니다. 오른쪽 열 번호와 cellIndex가 바뀌니 get_tables로 다시 읽으세요. 문서를 저장하지 않으며 Ctrl+Z로 되돌릴 수 있습니다.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        tableIndex = new { type = "integer", description = "get_tables의 표 번호" },
                        col = new { type = "integer", description = "기준 열(0부터, get_tables 칸의 col)" },
                        position = new { type = "string", @enum = new[] { "right", "left" }, description = "기준 열의 오른쪽(right, 기본) 또는 왼쪽(left)" },
                        count = new { type = "integer", description = "넣을 열 수(기본 1, 최대 30)" },
                    },
                    required = new[] { "tableIndex", "col" },
                }),
            ToolSchema(
                "delete_table_column",
                "표의 열을 지웁니다. col부터 count개 열(기본 1)에서 시작하는 칸들의 글이 expectedText와 같을 때만 지웁니다(get_tables의 그 칸들 text를 cells 순서대로 \" | \"로 이은 것, 공백과 |는 무시, 빈 열이면 \"\"). 왼쪽 열에서 합쳐진 칸은 한 열 좁아지며 글과 함께 남습니다. 지운 뒤 사본으로 확인해, 다른 칸이 달라졌으면 되돌립니다. 표의 마지막 한 열은 지우지 않습니다(표 전체는 delete_table). 오른쪽 열 번호와 cellIndex가 바뀌니 get_tables로 다시 읽으세요. 문서를 저장하지 않으며 Ctrl+Z로 되돌릴 수 있습니다.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        tableIndex = new { type = "integer", description = "get_tables의 표 번호" },
                        col = new { type = "integer", description = "지울 첫 열(0부터, get_tables 칸의 col)" },
                        count = new { type = "integer", description = "지울 열 수(기본 1)" },
                        expectedText = new { type = "string", description = "지울 열들에서 시작하는 칸의 지금 글을 cells 순서대로 \" | \"로 이은 것(빈 열은 \"\")" },
                    },
                    required = new[] { "tableIndex", "col", "expectedText" },
                }),
            ToolSchema(
                "delete_table",
                "표 하나를 통째로 지웁니다(안에 든 표도 함께). 첫 행 칸들의 글이 expectedText와 같을 때만 지웁니다(get_tables의 row 0 칸 text를 cells 순서대로 \" | \"로 이은 것). 지운 뒤 사본으로 확인해 다른 표가 달라졌으면 되돌립니다. 뒤 표 번호가 바뀌니 get_tables로 다시 읽으세요. 문서를 저장하지 않으며 Ctrl+Z로 되돌릴 수 있습니다.",
                new { type = "object", properties = new { tableIndex = new { type = "integer", description = "get_tables의 표 번호" }, expectedText = new { type = "string", description = "첫 행(row 0) 칸들의 지금 글을 cells 순서대로 \" | \"로 이은 것" } }, required = new[] { "tableIndex", "expectedText" } }),
            ToolSchema(
                "fit_table_columns",
                "표의 열 너비를 내용에 맞춰 보기 좋게 다시 나눕니다(사용자가 「이 표」라고만 하면 tableIndex 대신 target:\"selection\": 고른 표·칸 블록·커서가 든 칸의 표): 표 전체 너비는 그대로(widthMm을 주면 그 너비로) 두고, 짧은 항목명 열은 한 줄에 들어갈 만큼만, 긴 글 열에 나머지를 주어 표 높이(줄 수)가 가장 작아지게 합니다. 남는 너비는 글 길이에 비례해 나눕니다. 글을 다 채운 뒤에 부르세요: 모든 칸이 빈 열(채울 자리)과 keepColumns의 열은 너비를 그대로 둡니다. 한글의 Ctrl+→/← 칸 크기 조정(1 mm 단위)으로 바꾸고, 응답에 열마다 전후 너비(mm)와 표 높이·줄 수 전후(한글이 다시 나눈 값)를 줍니다. dryRun:true면 바꾸지 않고 계획(추정)만 돌려줍니다(적용과 같은 규칙). 끊을 수 없는 단어보다 좁게 만들지 않고, 외톨이 줄(「]」만 넘어감 등)을 피하며, 짧은 값 열(점수·금액·O/X)은 값 둘레 여유를 지킵니다. 응답: 열마다 전후 폭과 바닥(floorMm·floorReason), rowDetails(행마다 전후 높이·줄 수), headerLines, loneTails(남은 외톨이 줄), mispredicted(예측과 한글 줄이 다른 칸 문단 수), rowWarnings, equalGroups, rounds, editId(undo_last_edit로 표 전체를 되돌림). 문서를 저장하지 않습니다.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        tableIndex = new { type = "integer", description = "get_tables의 표 번호" },
                        widthMm = new { type = "number", description = "표 전체 너비(mm). 생략하면 지금 너비 그대로" },
                        keepColumns = new { type = "array", items = new { type = "integer" }, description = "너비를 바꾸지 않을 열 번호(0부터, get_tables 칸의 col)" },
                        dryRun = new { type = "boolean", description = "true면 계획만 돌려줌(기본 false)" },
                        shrinkHeader = new { type = "boolean", description = "옛 인자: false는 rowHeights:\"keep\"" },
                        strategy = new { type = "string", @enum = new[] { "optimize", "estimate" }, description = "optimize(기본): 적용 뒤 한글 줄에 외톨이 줄(마지막 줄이 기호 한두 개나 단어 끝)이 있으면 그 열을 1 mm씩 넓혀 다시 봄. estimate: 계획대로만 적용" },
                        rowHeights = new { type = "string", @enum = new[] { "report", "uniform", "shrink-only", "keep" }, description = "열을 바꾼 뒤 행: report(기본, 보고서 표 마무리 관례 — 모든 행을 내용 높이로 줄인 뒤 한 줄 행은 3 mm, 두 줄 이상 행은 1 mm, 한 줄 행 표의 3줄 이상 행(여러 줄 제목줄)은 여유 0; 빈 칸 있는 양식은 빈 칸 행·일부러 높인 행 그대로), uniform(모든 행을 내용 높이 + 표 행들이 갖던 여유로 고르게 — 빈 칸 있는 양식은 빈 칸 행·일부러 높인 행 그대로), shrink-only(행마다 제 여유만 두고 낮추기만), keep(그대로)" },
                        equalColumnGroups = new { description = "같은 폭으로 맞출 열 묶음: [[4,5],[6,7]] 또는 \"auto\"(기본, 같은 꼴 값 열이 나란한 비교 열 — 예: MAE·RMSE) 또는 [](안 함). 높이가 한 줄 넘게 늘거나 본문 줄바꿈이 생기면 맞추지 않음" },
                        keepHeaderWidth = new { type = "boolean", description = "true면 머리글 칸(header 또는 반복되는 첫 행)도 줄바꿈해도 됨. 기본 false: 높이가 같으면 머리글이 한 줄인 폭을 고름" },
                        budgetSec = new { type = "number", description = "optimize에 쓸 시간 상한(초, 기본 20)" },
                        rounds = new { type = "integer", description = "optimize 반복 상한(기본 3)" },
                        target = SelectionTargetSchema,
                    },
                }),
            ToolSchema(
                "set_row_heights",
                "표 행들을 같은 높이로(한글 칸 블록 「셀 높이를 같게」 H와 같음) 또는 정한 높이로 맞춥니다. 명단처럼 같은 높이로 반복되는 행에 씁니다. mode equal: rows를 모두 같은 높이로 — 기본은 지금 행 높이 평균, targetHeightMm이면 표 전체가 그 높이가 되는 같은 높이, fitPage:true면 표가 지금 쪽 안에 들어가는 가장 큰 같은 높이. mode fixed: 행마다 heightMm. 어느 쪽도 글을 자르지 않습니다: 내용 최소 높이가 목표보다 큰 행은 blockedBy로 알리고, equal은 그 가장 큰 최소 높이로 모두 맞춥니다(행 사이는 여전히 같음). 한글 Ctrl+↓/↑(약 2 mm 단계)로 높이를 옮긴 뒤 이어진 행마다 한글 「셀 높이를 같게」로 정확히 같게 합니다(method: hancom-equal). 사본으로 칸 글이 그대로인지 확인하고 아니면 되돌립니다. 응답: rows[{row, beforeMm, afterMm, minimumMm, minimumNote(세로 합친 칸이 최소 높이를 붙잡는 근거)}], goalMm, spreadMm(가장 큰 행 − 가장 작은 행), blockedBy[{row, minimumMm}], heightBefore/AfterMm, pageCountBefore/After, limitMm·limitReached. 문서를 저장하지 않으며 Ctrl+Z로 되돌릴 수 있습니다. 내용에 맞게 줄이기만 하려면 fit_row_heights.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        tableIndex = new { type = "integer", description = "get_tables의 표 번호" },
                        rows = new { description = "맞출 행 번호 배열(0부터, get_tables 칸의 row) 또는 \"data\"(기본: 머리 행 — header 표시 행, 없으면 첫 행과 거기서 아래로 합친 행 — 을 뺀 나머지)" },
                        mode = new { type = "string", @enum = new[] { "equal", "fixed" }, description = "equal(기본): 모두 같은 높이. fixed: 행마다 heightMm" },
                        heightMm = new { type = "number", description = "fixed: 행 높이(mm)" },
                        fitPage = new { type = "boolean", description = "equal: 표가 지금 쪽 안에 들어가는 가장 큰 같은 높이(표 뒤 글까지 그 쪽에 남김)" },
                        targetHeightMm = new { type = "number", description = "equal: 표 전체 높이 목표(mm). 머리 행 등 다른 행 높이는 그대로 두고 나머지를 rows에 똑같이 나눔" },
                    },
                    required = new[] { "tableIndex" },
                }),
            ToolSchema(
                "set_column_widths",
                "표 열들을 같은 너비로(한글 칸 블록 「셀 너비를 같게」 W와 같음) 또는 정한 너비로 맞춥니다. mode equal: cols의 지금 너비 합을 똑같이 나눔(표 너비 그대로). mode fixed: 열마다 widthMm(그 차이만큼 표가 넓어지거나 좁아짐). 한글 Ctrl+→/←(1 mm 단계)로 옮긴 뒤, 나란한 열이면 한글 「셀 너비를 같게」로 정확히 같게 합니다. 모든 행이 오른쪽 선을 넘어 합쳐진 열은 그대로 둡니다. 사본으로 칸 글이 그대로인지 확인하고 아니면 되돌립니다. 응답: columns[{col, beforeMm, afterMm, kept}], widthBefore/AfterMm, heightBefore/AfterMm, method. 내용에 맞게 나누려면 fit_table_columns. 문서를 저장하지 않으며 Ctrl+Z로 되돌릴 수 있습니다.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        tableIndex = new { type = "integer", description = "get_tables의 표 번호" },
                        cols = new { type = "array", items = new { type = "integer" }, description = "맞출 열 번호(0부터, get_tables 칸의 col). 생략하면 모든 열" },
                        mode = new { type = "string", @enum = new[] { "equal", "fixed" }, description = "equal(기본): 같은 너비. fixed: 열마다 widthMm" },
                        widthMm = new { type = "number", description = "fixed: 열 너비(mm)" },
                    },
                    required = new[] { "tableIndex" },
                }),
            ToolSchema(
                "get_memos",
                "문서의 메모(한글 「메모 넣기」로 단 검토 의견)를 문서 순서대로 돌려줍니다: number(1부터, delete_memo에 씀)·text(메모 내용)·anchorText(메모가 붙은 글)·author·createdAt·위치(where가 cell이면 tableIndex·cellIndex·row·col과 칸 안 paragraph — get_tables와 같은 번호, body면 section·paragraph). 메모 내용은 get_text·get_tables 글에 들어가지 않습니다. author(작성자에 이 글이 든 것)·grep(정규식, 메모 내용·붙은 글에서, 대소문자 무시)으로 거를 수 있습니다(number는 거르기 전 번호 그대로).",
                new { type = "object", properties = new { author = new { type = "string", description = "작성자에 이 글이 든 메모만" }, grep = new { type = "string", description = "메모 내용이나 붙은 글이 이 정규식에 맞는 것만" } } }),
            ToolSchema(
                "add_memo",
                "글에 메모(한글 「메모 넣기」, 오른쪽 여백의 검토 의견)를 붙입니다. 본문 글은 바꾸지 않습니다: 검토·수정 의견을 남길 때 비고 칸이나 본문에 쓰는 대신 이 도구를 쓰세요. 표 칸이면 tableIndex·cellIndex(get_tables의 cells 순서), 문단이면 list(본문 0)와 paragraph(생략하면 그 목록 전체)를 주고, find에 메모를 붙일 글(한 문단 안, 대소문자 무시)을 줍니다. 같은 글이 여러 번이면 occurrence(1부터). 작성자는 한글의 사용자 정보입니다. 넣은 뒤 사본에서 확인해 응답에 memo(number·text·anchorText)를 돌려줍니다. 여러 곳에 달 때(문서 전체 검토)는 memos 배열로 한 번에 보내세요(최대 50개, 하나라도 확인되지 않으면 모두 되돌림, 응답 memos는 보낸 순서). 문서를 저장하지 않으며, 한글에서 Ctrl+Z 두 번으로 되돌릴 수 있습니다(메모 내용, 메모). 고치려면 update_memo, 지우려면 delete_memo.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        tableIndex = new { type = "integer", description = "표 번호(get_tables의 index)" },
                        cellIndex = new { type = "integer", description = "칸 번호(get_tables cells 배열 순서)" },
                        list = new { type = "integer", description = "표 칸이 아닌 문단: 문단 목록 번호(본문 0, get_document_layout의 list)" },
                        paragraph = new { type = "integer", description = "list 안의 문단 번호(0부터). 생략하면 그 목록의 모든 문단에서 찾음" },
                        find = new { type = "string", description = "메모를 붙일 글(줄바꿈 없이). 칸 전체에 붙이려면 칸의 첫 문단 글" },
                        occurrence = new { type = "integer", description = "find가 여러 번일 때 몇 번째인지(1부터, 기본 1)" },
                        text = new { type = "string", description = "메모 내용. 줄바꿈은 메모 안의 새 문단" },
                        memos = new { type = "array", description = "여러 메모를 한 번에: 각 항목은 위와 같은 tableIndex·cellIndex 또는 list·paragraph, find, occurrence, text. 주면 바깥의 같은 항목은 쓰지 않음", items = new { type = "object", properties = new { tableIndex = new { type = "integer" }, cellIndex = new { type = "integer" }, list = new { type = "integer" }, paragraph = new { type = "integer" }, find = new { type = "string" }, occurrence = new { type = "integer" }, text = new { type = "string" } }, required = new[] { "find", "text" } } },
                    },
                }),
            ToolSchema(
                "update_memo",
                "메모 하나의 내용을 고칩니다. 메모가 붙은 글은 그대로지만, 메모를 지우고 같은 자리에 다시 다는 방식이라 작성자는 지금 한글 사용자, 작성 시각은 지금으로 바뀝니다(응답 originalAuthor·originalCreatedAt에 원래 값). number는 get_memos의 번호, expectedText는 그 메모의 지금 내용(공백 무시)이며 다르면 고치지 않습니다. 문서를 저장하지 않으며 Ctrl+Z 두 번으로 되돌릴 수 있습니다.",
                new { type = "object", properties = new { number = new { type = "integer", description = "get_memos의 number(1부터)" }, expectedText = new { type = "string", description = "그 메모의 지금 내용(get_memos의 text)" }, text = new { type = "string", description = "새 메모 내용. 줄바꿈은 메모 안의 새 문단" } }, required = new[] { "number", "expectedText", "text" } }),
            ToolSchema(
                "delete_memo",
                "메모를 지웁니다. 메모가 붙은 본문 글은 그대로 남습니다. number는 get_memos의 번호, expectedText는 그 메모의 지금 내용(공백 무시)이며 다르면 지우지 않습니다. 여러 개는 memos:[{number, expectedText}](같은 get_memos 결과의 번호 그대로 — 큰 번호부터 지우니 번호가 당겨져도 맞음, 하나라도 다르면 거기서 멈추고 지운 것을 알려 줌). 지운 뒤 뒤 메모의 번호가 당겨집니다. 문서를 저장하지 않으며 Ctrl+Z로 되돌릴 수 있습니다.",
                new { type = "object", properties = new { number = new { type = "integer", description = "get_memos의 number(1부터)" }, expectedText = new { type = "string", description = "그 메모의 지금 내용(get_memos의 text)" }, memos = new { type = "array", description = "여러 개: [{number, expectedText}] — 한 get_memos 결과의 번호", items = new { type = "object", properties = new { number = new { type = "integer" }, expectedText = new { type = "string" } }, required = new[] { "number", "expectedText" } } } } }),
            ToolSchema(
                "set_paragraph_shape",
                "문단 모양(정렬·들여쓰기·왼쪽 여백·줄 간격·문단 위/아래 간격)을 바꿉니다. 글과 글자 모양은 그대로입니다. 범위: tableIndex·cellIndex(칸의 모든 문단), cells([{tableIndex, cellIndex}] 여러 칸), tableIndex·col(그 열에서 시작하는 칸 모두, fromRow·toRow로 행 범위 — 머리행을 빼려면 fromRow:1), list·paragraph(문단 하나) 또는 paragraphs([{list, paragraph}]), style(그 문단 스타일을 쓰는 본문 문단 모두 — 표 칸 안 문단은 빠짐, 스타일 정의는 그대로). 여러 범위를 함께 줄 수 있습니다. 예: 비고 열 가운데 정렬 set_paragraph_shape({ tableIndex: 1, col: 4, fromRow: 1, align: \"center\" }). 응답은 바꾼 수와 칸 주소만(실패한 문단은 늘 자세히), detail:true면 문단마다 전후 값·줄 수. 지금 상태만 보려면 get_paragraph_shape, 눈으로 보려면 render_page. 글을 쓰면서 정렬하려면 set_cell_text·insert_after·set_paragraph_text의 align. 문서를 저장하지 않으며 한글에서 Ctrl+Z로 되돌릴 수 있습니다.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        tableIndex = new { type = "integer", description = "표 번호(get_tables). cellIndex나 col과 함께" },
                        cellIndex = new { type = "integer", description = "그 표의 칸(get_tables cells 순서): 칸의 모든 문단" },
                        col = new { type = "integer", description = "그 표의 열(get_tables의 col, 0부터): 이 열에서 시작하는 칸 모두" },
                        fromRow = new { type = "integer", description = "col과 함께: 이 행부터(0부터, 기본 0 — 머리행을 빼려면 1)" },
                        toRow = new { type = "integer", description = "col과 함께: 이 행까지(생략하면 끝까지)" },
                        cells = new { type = "array", description = "여러 칸: [{ tableIndex, cellIndex }]", items = new { type = "object", properties = new { tableIndex = new { type = "integer" }, cellIndex = new { type = "integer" } }, required = new[] { "tableIndex", "cellIndex" } } },
                        list = new { type = "integer", description = "문단 하나: 문단 목록 번호(본문 0, get_cell_lines·get_document_layout의 list)" },
                        paragraph = new { type = "integer", description = "list와 함께: 그 목록의 문단 번호(0부터)" },
                        paragraphs = new { type = "array", description = "여러 문단: [{ list, paragraph }]", items = new { type = "object", properties = new { list = new { type = "integer" }, paragraph = new { type = "integer" } }, required = new[] { "list", "paragraph" } } },
                        align = new { type = "string", @enum = ParagraphShapeRequest.AlignNames, description = "정렬: left·center·right·justify(양쪽)·distribute(배분)" },
                        indent = new { type = "number", description = "첫 줄 들여쓰기 pt (음수면 내어쓰기)" },
                        leftMargin = new { type = "number", description = "왼쪽 여백 pt" },
                        lineSpacing = new { type = "integer", description = "줄 간격 % (예: 160)" },
                        pageBreakBefore = new { type = "boolean", description = "문단 모양 「문단 앞에서 항상 쪽 나눔」 켜기(true)·끄기(false). 한 곳만 새 쪽에서 시작하려면 insert_page_break가 보통" },
                        keepWithNext = new { type = "boolean", description = "문단 모양 「다음 문단과 함께」 켜기(true)·끄기(false): 제목이 쪽 끝에 홀로 남지 않고 다음 문단과 같은 쪽에 놓임(get_page_layout orphanHeadings)" },
                        spaceBefore = new { type = "number", description = "문단 위 간격 pt (문단 모양 「간격 - 문단 위」, 0~500)" },
                        spaceAfter = new { type = "number", description = "문단 아래 간격 pt (문단 모양 「간격 - 문단 아래」, 0~500)" },
                        style = new { description = "범위: 이 문단 스타일(이름 또는 get_styles의 id)을 쓰는 본문 문단 모두. 스타일 정의는 바꾸지 않고 그 문단들의 모양을 바꿉니다", anyOf = new object[] { new { type = "string" }, new { type = "integer" } } },
                        detail = new { type = "boolean", description = "문단마다 전후 값·줄 수·글 앞부분 (기본 false)" },
                    },
                }),
            ToolSchema(
                "set_paragraph_style",
                "문단 스타일(get_styles의 「1.1.1」「(1)」「본문 내용」 같은 문서 스타일)을 바꿉니다. 한글의 스타일 적용(F6)과 같아 문단 모양·글자 모양이 그 스타일 것으로 바뀌고 글은 그대로입니다. 범위는 set_paragraph_shape와 같습니다: list·paragraph(문단 하나), paragraphs([{list, paragraph}]), tableIndex·cellIndex, cells, tableIndex·col·fromRow·toRow. style은 이름(문자열) 또는 id(숫자, get_styles의 id). 같은 이름의 스타일이 여럿이면 id를 달라고 실패합니다. 응답 paragraphs에 문단마다 전후 스타일(before·after: {id, name})과 status(applied·already·failed·missing·container)가 나옵니다. 새 문단을 스타일과 함께 넣으려면 insert_after의 style·paragraphs. 문서를 저장하지 않으며 Ctrl+Z로 되돌릴 수 있습니다.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        style = new { type = new[] { "string", "integer" }, description = "스타일 이름(예: \"1.1.1\") 또는 id(get_styles의 id)" },
                        list = new { type = "integer", description = "문단 하나: 문단 목록 번호(본문 0, get_page_layout·get_document_layout·get_cell_lines의 list)" },
                        paragraph = new { type = "integer", description = "list와 함께: 그 목록의 문단 번호(0부터)" },
                        paragraphs = new { type = "array", description = "여러 문단: [{ list, paragraph }]", items = new { type = "object", properties = new { list = new { type = "integer" }, paragraph = new { type = "integer" } }, required = new[] { "list", "paragraph" } } },
                        tableIndex = new { type = "integer", description = "표 번호(get_tables). cellIndex나 col과 함께" },
                        cellIndex = new { type = "integer", description = "그 표의 칸: 칸의 모든 문단" },
                        col = new { type = "integer", description = "그 표의 열(0부터): 이 열에서 시작하는 칸 모두" },
                        fromRow = new { type = "integer" },
                        toRow = new { type = "integer" },
                        cells = new { type = "array", items = new { type = "object", properties = new { tableIndex = new { type = "integer" }, cellIndex = new { type = "integer" } }, required = new[] { "tableIndex", "cellIndex" } } },
                    },
                    required = new[] { "style" },
                }),
            ToolSchema(
                "copy_range",
                "본문 문단 from~to(본문 list 0의 문단 번호, get_structure·get_page_layout의 para)를 표·그림·머리말·꼬리말·쪽 번호·글상자까지 한컴 복사·붙이기처럼 그대로 복제해 after 문단 뒤(생략·\"end\"면 문서 끝)에 넣습니다. 양식의 한 장(간지 표·절 제목 표·글머리 문단·캡션·출처)을 복제해 다음 장을 만들 때, 또는 from=to로 글머리 문단 하나를 늘릴 때 씁니다. 스타일·문단 모양·글자 모양이 그대로 옵니다. 클립보드는 쓰지 않습니다. 응답: 새 문단 범위(newFrom~newTo, list 0), 표 번호 대응 tables[{from, to}](복제된 표의 옛 tableIndex → 새 tableIndex; 머리말 안 표 포함), 쪽 수 전후. 복제한 머리말은 그 쪽부터 새 머리말이 됩니다 — 새 장의 머리말 글은 find_replace({find, list}) 대신 새 표 번호로 set_cell_text 하세요. newPage(기본: from이 0이면 true)는 복제본 첫 문단을 새 쪽에서 시작합니다. 문서를 저장하지 않으며 Ctrl+Z로 되돌릴 수 있습니다.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        from = new { type = "integer", description = "복제할 첫 본문 문단(0부터)" },
                        to = new { type = "integer", description = "복제할 끝 본문 문단(포함)" },
                        after = new { type = new[] { "integer", "string" }, description = "이 본문 문단 뒤에 넣음. \"end\"나 생략이면 문서 끝" },
                        expectedText = new { type = "string", description = "from 문단 글에 이 글이 들어 있어야 함(번호가 밀렸을 때 잘못 복제하지 않게)" },
                        newPage = new { type = "boolean", description = "복제본 첫 문단을 새 쪽에서 시작(기본: from이 0이면 true, 아니면 false)" },
                        picturesRemoved = new { type = "boolean", description = "true면 그림(캡션 포함)을 빼고 표·글만 빈 양식으로 복제 (기본 false). 응답 picturesRemoved에 뺀 그림 수" },
                    },
                    required = new[] { "from", "to" },
                }),
            ToolSchema(
                "insert_file",
                "다른 hwp·hwpx 파일의 본문을 한글 「파일 끼워 넣기」처럼 표·그림·글상자·모양째 이 문서에 넣습니다(after 문단 뒤, 생략·\"end\"면 끝). keepSection:true면 원본의 구역(용지·여백·머리말/꼬리말 거리·쪽 테두리)을 새 구역으로 가져와 넣은 부분만 원본 쪽 모양이 되고, 이 문서의 앞 구역 설정은 그대로입니다(새 쪽에서 시작). from·to를 주면 원본 본문 문단 from~to만 넣습니다(hwpx, 구역 하나인 원본; 원본 첫 문단의 구역 정의는 함께 옮김, 원본 쪽 나눔은 그대로). 응답: 새 문단 범위 newFrom~newTo(list 0), 새 구역 번호·넣은 곳의 쪽 설정(pageSetup, 한글에서 다시 읽은 mm), 표 번호 대응 tables[{source(원본 파일의 표 순서), to(이 문서 tableIndex)}], 쪽 수·문단 수 전후. 원본 파일은 바꾸지 않고, 문서를 저장하지 않으며 Ctrl+Z로 되돌릴 수 있습니다.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        path = new { type = "string", description = "넣을 파일의 절대 경로(.hwp·.hwpx)" },
                        after = new { type = new[] { "integer", "string" }, description = "이 본문 문단 뒤에 넣음. \"end\"나 생략이면 문서 끝" },
                        from = new { type = "integer", description = "원본 본문 문단 이 번호부터만(0부터, hwpx)" },
                        to = new { type = "integer", description = "원본 본문 문단 이 번호까지(포함). from만 주면 끝까지" },
                        keepSection = new { type = "boolean", description = "원본 구역(용지·여백·쪽 테두리)을 새 구역으로 유지 (기본 false — 이 문서의 쪽 설정을 따름)" },
                        keepShape = new { type = "boolean", description = "원본의 글자·문단 모양과 스타일 유지 (기본 true)" },
                        picturesRemoved = new { type = "boolean", description = "true면 원본(hwpx)의 그림을 빼고 표·글만 빈 양식으로 넣음 (기본 false). 응답 pictures에 들어온 그림과 원본 파일 이름(sourceFile)이 나옵니다" },
                        newPage = new { type = "boolean", description = "keepSection이 아닐 때 넣은 첫 문단을 새 쪽에서 시작 (기본 true)" },
                    },
                    required = new[] { "path" },
                }),
            ToolSchema(
                "insert_page_break",
                "본문 문단 앞(또는 뒤)에 쪽 나눔(Ctrl+Enter)을 넣거나(remove:true면 지웁니다) 그 문단이 새 쪽에서 시작하게 합니다. list는 본문 0만 됩니다(get_page_layout 블록·get_document_layout의 list·para). position before(기본)는 그 문단 앞, after는 그 문단 뒤(다음 문단 앞, 마지막 문단이면 새 쪽에 빈 문단). 이미 새 쪽에서 시작하는 문단은 status:already로 두고(force:true면 그래도 넣음), 응답에 그 문단의 전후 쪽 번호와 문단 수가 나옵니다. get_page_layout 블록에 pageBreak:\"page\"로 보입니다. 문서를 저장하지 않으며 Ctrl+Z로 되돌릴 수 있습니다.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        list = new { type = "integer", description = "0(본문)만" },
                        paragraph = new { type = "integer", description = "본문 문단 번호(0부터, get_page_layout 블록의 para)" },
                        position = new { type = "string", @enum = new[] { "before", "after" }, description = "before(기본): 그 문단 앞 · after: 그 문단 뒤" },
                        expectedText = new { type = "string", description = "paragraph 문단에 들어 있어야 할 글(일부). 다르면 아무것도 하지 않고 실패" },
                        remove = new { type = "boolean", description = "true면 그 자리의 쪽 나눔(Ctrl+Enter)을 지움. 문단은 합치지 않고 번호·글머리·스타일·글자 모양은 그대로(한글 Ctrl+Z로는 4번). 쪽 나눔이 없으면 status none과 까닭" },
                        force = new { type = "boolean", description = "이미 새 쪽에서 시작해도 넣음 (기본 false)" },
                    },
                    required = new[] { "paragraph" },
                }),
            ToolSchema(
                "get_paragraphs",
                "문단 범위를 한 번에 읽습니다(바꾸지 않음): 문단마다 전체 글, 스타일(id·name), 문단 모양(정렬·들여쓰기·왼쪽 여백·줄 간격·pageBreakBefore), 첫 글자 모양(font·sizePt·bold·italic·color), 쪽(page, 쪽에 찍힌 번호가 다르면 displayPage)과 새 쪽에서 시작하는지(startsPage). 메모가 붙은 글은 text에서 빼지 않고, 메모 자리를 controls[{type:\"memo\", at(text 안 위치), number, text(200자까지)}]로 따로 줍니다. 양식 제목처럼 번호와 제목이 글상자·표 칸에 나뉘어 text가 「2.31차 …」로 붙어 읽히면 heading{number, title}을 따로 줍니다(text는 그대로). list·from·to는 get_page_layout 블록의 list·para 그대로. 한 번에 80문단까지.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        list = new { type = "integer", description = "문단 목록(본문 0, 표 칸은 get_cell_lines의 list)" },
                        from = new { type = "integer", description = "첫 문단 번호(0부터)" },
                        to = new { type = "integer", description = "마지막 문단 번호(생략하면 from과 같음)" },
                        page = new { type = "integer", description = "list·from·to 대신: 이 쪽(문서 첫 쪽부터 1)에서 시작하는 본문 문단(80개까지)" },
                        printedPage = new { type = "integer", description = "list·from·to 대신: 쪽에 찍힌 쪽 번호가 이것인 쪽의 본문 문단" },
                        printedLabel = new { type = "string", description = "list·from·to 대신: 쪽에 찍힌 글(\"4\", \"ii\", \"- 4 -\")인 쪽의 본문 문단" },
                        runs = new { type = "boolean", description = RunsArgDescription },
                    },
                }),
            ToolSchema(
                "set_table_data",
                "표 칸 글을 2차원 배열로 한 번에 채웁니다(요청서 3-4). 칸마다 set_cell_text와 같이 그 칸의 글을 바꾸고 글자·문단 모양은 칸의 첫 글자 것을 이어받습니다(keepFormat). rows[i][j]는 startRow+i행, startCol+j열에서 시작하는 칸(get_tables의 row·col)입니다. null은 그 칸을 건너뜀, 병합으로 가려진 자리는 skipped로 알립니다. 칸 수가 모자라면 먼저 insert_table_row로 행을 늘리세요. 문서를 저장하지 않으며 Ctrl+Z로 되돌릴 수 있습니다.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        tableIndex = new { type = "integer", description = "표 번호(get_tables)" },
                        startRow = new { type = "integer", description = "첫 행(0부터, 기본 1 — 제목 행 다음)" },
                        startCol = new { type = "integer", description = "첫 열(0부터, 기본 0)" },
                        rows = new { type = "array", description = "[[\"글\", …], …] — 행마다 칸 글 배열(null은 건너뜀, 줄바꿈은 칸 안 새 문단)", items = new { type = "array", items = new { type = new[] { "string", "null" } } } },
                        color = new { type = "string", description = "쓴 글의 색 #RRGGBB(생략하면 칸 모양 그대로)" },
                    },
                    required = new[] { "tableIndex", "rows" },
                }),
            ToolSchema(
                "set_cells",
                "여러 표의 흩어진 칸 글을 한 번에 바꿉니다(칸마다 set_cell_text처럼 칸 첫 글자의 글자·문단 모양을 이어받음). 먼저 모든 칸을 읽어 하나라도 expectedText와 다르면 아무 칸도 바꾸지 않습니다(applied:false, cells의 status mismatch). 한 칸만이면 set_cell_text, 한 표의 직사각형 영역이면 set_table_data가 낫습니다. 문서를 저장하지 않으며 Ctrl+Z로 되돌릴 수 있습니다.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        cells = new { type = "array", description = "바꿀 칸 목록(1~200개)", items = new { type = "object", properties = new { tableIndex = new { type = "integer", description = "get_tables의 표 번호" }, cellIndex = new { type = "integer", description = "그 표 cells 배열의 순서(0부터)" }, expectedText = new { type = "string", description = "지금 칸 글(빈 칸이면 빈 문자열, 공백 무시하고 비교)" }, text = new { type = "string", description = "새 칸 글(줄바꿈은 칸 안 새 문단, 빈 문자열이면 지움)" } }, required = new[] { "tableIndex", "cellIndex", "expectedText", "text" } } },
                        color = new { type = "string", description = "쓴 글의 색 #RRGGBB(생략하면 칸 모양 그대로)" },
                        answerStyle = new { type = "string", @enum = new[] { "auto", "keep" }, description = "set_cell_text와 같음(기본 auto: 안내 글 모양을 이어받으면 답변 모양으로)" },
                    },
                    required = new[] { "cells" },
                }),
            ToolSchema(
                "clear_cells",
                "한 표의 칸들을 비웁니다. 칸 번호 목록(cellIndexes) 또는 행·열 범위(range, 칸의 왼쪽 위가 범위 안이면 포함)로 고릅니다. 기본 dryRun:true는 비울 칸과 지금 글만 보여 주고 바꾸지 않습니다. dryRun:false면 다시 읽어 그 글 그대로일 때만 비웁니다(하나라도 달라졌으면 아무 칸도 안 비움). 문서를 저장하지 않으며 Ctrl+Z로 되돌릴 수 있습니다.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        tableIndex = new { type = "integer", description = "get_tables의 표 번호" },
                        cellIndexes = new { type = "array", items = new { type = "integer" }, description = "비울 칸 번호(get_tables cells 순서). range와 함께 쓰지 않음" },
                        range = new { type = "object", description = "비울 행·열 범위(get_tables의 row·col, 0부터, 끝 포함)", properties = new { startRow = new { type = "integer" }, endRow = new { type = "integer", description = "생략하면 startRow" }, startCol = new { type = "integer", description = "생략하면 0" }, endCol = new { type = "integer", description = "생략하면 마지막 열" } }, required = new[] { "startRow" } },
                        expectedText = new { type = "object", description = "칸 번호(문자열) → 지금 글. 주면 그 글일 때만 비움(생략하면 이 호출이 읽은 글)" },
                        dryRun = new { type = "boolean", description = "기본 true(보기만). false면 비움" },
                    },
                    required = new[] { "tableIndex" },
                }),
            ToolSchema(
                "get_captions",
                "표·그림 캡션을 읽습니다(바꾸지 않음): kind(table·picture), index(표는 get_tables 번호, 그림은 문서 순서 0부터), text(한글 캡션 번호 자리는 #), label(「표」), autoNumber(한글 자동 번호인지), title(번호 뒤 제목 — set_caption이 바꾸는 부분), side(위치).",
                new { type = "object", properties = new { } }),
            ToolSchema(
                "set_caption",
                "표·그림 캡션의 제목(번호 뒤 글)을 바꿉니다. 번호(한글 자동 번호든 직접 쓴 「표 3.6」이든)는 그대로 둡니다. keepNumber:false면 캡션 첫 문단 전체를 text로. tableIndex(get_tables) 또는 pictureIndex(get_captions의 picture index) 중 하나. expectedText로 지금 캡션 글을 확인하면 사용자가 고친 경우 바꾸지 않습니다. find_replace로도 캡션 글을 바꿀 수 있지만 이 도구는 캡션 한 개만 정확히 바꿉니다. 문서를 저장하지 않으며 Ctrl+Z로 되돌릴 수 있습니다.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        tableIndex = new { type = "integer", description = "표 번호(get_tables)" },
                        pictureIndex = new { type = "integer", description = "그림 번호(get_captions의 picture index)" },
                        text = new { type = "string", description = "새 제목(번호 뒤 글). 예: \"WBS 3-2 성과요약\"" },
                        keepNumber = new { type = "boolean", description = "기본 true: 번호를 두고 제목만. false면 캡션 첫 문단 전체를 text로" },
                        expectedText = new { type = "string", description = "지금 캡션에 들어 있어야 할 글(일부)" },
                    },
                    required = new[] { "text" },
                }),
            ToolSchema(
                "get_paragraph_shape",
                "문단 모양을 한글에서 지금 읽습니다(바꾸지 않음). 범위는 set_paragraph_shape와 같습니다(tableIndex·cellIndex, cells, tableIndex·col·fromRow·toRow, list·paragraph, paragraphs, style). 기본은 정렬만, 값마다 칸 주소를 묶어 돌려줍니다(예: align: { center: [\"표1 E2\", …], left: [\"표1 E4\"] }). fields로 indent·leftMargin·lineSpacing·spaceBefore·spaceAfter(pt)를 더하고, detail:true면 문단마다.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        tableIndex = new { type = "integer" },
                        cellIndex = new { type = "integer" },
                        col = new { type = "integer" },
                        fromRow = new { type = "integer" },
                        toRow = new { type = "integer" },
                        cells = new { type = "array", items = new { type = "object", properties = new { tableIndex = new { type = "integer" }, cellIndex = new { type = "integer" } }, required = new[] { "tableIndex", "cellIndex" } } },
                        list = new { type = "integer" },
                        paragraph = new { type = "integer" },
                        paragraphs = new { type = "array", items = new { type = "object", properties = new { list = new { type = "integer" }, paragraph = new { type = "integer" } }, required = new[] { "list", "paragraph" } } },
                        style = new { description = "범위: 이 문단 스타일(이름 또는 get_styles의 id)을 쓰는 본문 문단 모두", anyOf = new object[] { new { type = "string" }, new { type = "integer" } } },
                        fields = new { type = "array", items = new { type = "string", @enum = new[] { "align", "indent", "leftMargin", "lineSpacing", "pageBreakBefore", "keepWithNext", "spaceBefore", "spaceAfter" } }, description = "기본 [\"align\"]" },
                        detail = new { type = "boolean", description = "문단마다 값·글 앞부분 (기본 false)" },
                    },
                }),
            ToolSchema(
                "render_page",
                "쪽 하나의 레이아웃을 돌려줍니다(문서는 바꾸지 않음). 편집 중 레이아웃 확인은 check_report_layout·get_page_layout 같은 검사 도구를 먼저 쓰고, 확인이 필요한 쪽·영역만 png로 보세요. 최종 PDF를 납품·첨부할 때는 내보낸 PDF(save .pdf)도 따로 확인하세요. format png는 한글이 그 쪽을 인쇄한 그림(저장하지 않은 편집 포함)을 MCP 그림으로 바로 돌려줍니다 — PDF를 저장해 그림으로 바꿀 필요 없음. overlay:\"ids\"면 문단마다 번호 상자를 겹치고 legend에 번호별 refId(문단 ID h3k_p07_9mbr:45(본문) 꼴, 편집 도구의 ref에 넣음)·list·paragraph·표 칸·앞 글을 줍니다. cropMm [x,y,너비,높이](mm, 쪽 왼쪽 위부터) 또는 crop table·cell·paragraph로 그 부분만. 쪽을 그림으로 굳혀 다른 문서 칸에 넣을 때(png): trim body(머리말·꼬리말·쪽 번호 빼고 본문만)·ink(본문 중 인쇄되는 곳까지, 여백 자름), textToBlack(파랑 안내 글을 검정으로 인쇄 — 사본만, 문서는 그대로), saveTo(그림 파일 경로). 칸에 넣기: saveTo → get_cell_lines {tableIndex, cellIndex}의 list → insert_image {path, list, paragraph:0, fit:\"column\"} → 원래 쪽은 delete_paragraph로 지움. format svg(기본)는 글 없이 모양만 그린 SVG(mm): 문단은 글이 차지한 자리를 채운 사각형·다각형(data-p=\"list:paragraph\", data-lines, data-align), 표 칸은 빈 사각형(data-cell 주소, data-ci 칸 번호). 한글 인쇄 없이 JalveRa 쪽 레이아웃으로 빠르게 만들고, crop:table·cell로 표나 칸만 자를 수 있습니다. pdf는 한글이 그 쪽만 인쇄한 PDF 파일(경로를 돌려줌, embed:true면 응답에도 넣음). 쪽은 page, 또는 tableIndex(·cellIndex)·list·paragraph가 있는 쪽(생략하면 1쪽).",
                new
                {
                    type = "object",
                    properties = new
                    {
                        format = new { type = "string", @enum = new[] { "svg", "png", "pdf" }, description = "svg(기본, 모양만)·png(한글 인쇄 그림, MCP 그림으로)·pdf(한글 인쇄 파일)" },
                        overlay = new { type = "string", @enum = new[] { "none", "ids" }, description = "png: none(기본, 원래 그림)·ids(문단 번호 상자 + legend의 refId). ids는 쪽윤곽을 읽어 몇 초 더 걸림" },
                        cropMm = new { type = "array", items = new { type = "number" }, description = "png: [x, y, 너비, 높이] mm(쪽 왼쪽 위부터, get_page_layout·legend boxMm와 같은 좌표) — 이 부분만" },
                        dpi = new { type = "integer", description = "png 해상도(기본 110, 48~200). 글자를 읽어야 하면 높이고, 배치만 보면 낮추세요" },
                        page = new { type = "integer", description = "쪽 번호(문서 첫 쪽부터 1)" },
                        displayPage = new { type = "integer", description = "page 대신 쪽에 찍힌 쪽 번호(사용자가 말하는 번호)" },
                        printedLabel = new { type = "string", description = "page 대신: 쪽에 찍힌 글 그대로(\"4\", \"ii\", \"- 4 -\") — 로마자·아라비아 번호를 따로 매긴 보고서에서 사용자가 말하는 쪽. get_page_numbers로 대응표" },
                        tableIndex = new { type = "integer", description = "이 표가 있는 쪽(get_tables 번호)" },
                        cellIndex = new { type = "integer", description = "그 표의 이 칸이 있는 쪽" },
                        list = new { type = "integer", description = "이 문단이 있는 쪽 (paragraph와 함께)" },
                        paragraph = new { type = "integer" },
                        crop = new { type = "string", @enum = new[] { "page", "table", "cell", "paragraph" }, description = "svg·png: page(기본)·table·cell, png는 paragraph(list·paragraph 또는 ref의 문단 둘레)도" },
                        embed = new { type = "boolean", description = "pdf: 응답에 PDF 내용도 넣음 (기본 false, 경로만)" },
                        trim = new { type = "string", @enum = new[] { "none", "body", "ink" }, description = "png: none(기본)·body(본문 영역만, 머리말·꼬리말·쪽 번호 제외)·ink(본문 중 인쇄되는 곳 둘레 1 mm까지). crop·cropMm와 함께 못 씀. 응답 sizeMm" },
                        textToBlack = new { type = new[] { "boolean", "array" }, items = new { type = "string" }, description = "png: true면 파랑 안내 글을 검정으로, [\"#RRGGBB\", …]면 그 색 글을 검정으로 인쇄(인쇄 사본만 바꿈). 응답 textToBlack에 바꾼 글자 모양 수" },
                        saveTo = new { type = "string", description = "png: 그림을 이 경로(.png로 끝나는 절대 경로)에도 저장. 응답 savedTo" },
                        overwrite = new { type = "boolean", description = "saveTo 파일이 있으면 덮어씀 (기본 false)" },
                    },
                }),
            ToolSchema(
                "apply_hanging_indent",
                "공백과 기호로 쓴 글머리(「   - 」·「    • 」·「1. 」)의 문단에 내어쓰기를 겁니다: 머리 글 뒤(본문 첫 글자)에 커서를 두고 한글의 Shift+Tab(표 안은 Ctrl+Shift+Tab, 명령 ParaShapeIndentAtCaret)을 실행해, 둘째 줄부터 본문 첫 글자 아래에서 시작합니다. paragraphs로 문단을 고르거나(list·paragraph는 get_document_layout·get_cell_lines의 값, offset을 주지 않으면 머리 글을 찾음), tableIndex·cellIndex로 칸의 머리 글 문단 모두에 겁니다. 결과에 문단마다 적용 전후 내어쓰기(pt, 음수가 내어쓰기)와 줄 수가 나옵니다. 이미 같은 위치면 status:already. 문서를 저장하지 않으며 Ctrl+Z로 되돌릴 수 있습니다.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        paragraphs = new { type = "array", description = "[{ list, paragraph, offset? }] — offset은 문단 글 첫 글자부터 센 본문 시작 위치(글자 수)", items = new { type = "object", properties = new { list = new { type = "integer" }, paragraph = new { type = "integer" }, offset = new { type = "integer" } }, required = new[] { "list", "paragraph" } } },
                        tableIndex = new { type = "integer", description = "이 표 칸의 모든 머리 글 문단 (cellIndex와 함께)" },
                        cellIndex = new { type = "integer", description = "get_tables cells 순서" },
                        headSpaces = new { type = "string", @enum = new[] { "nonBreaking", "fixed", "keep" }, description = "머리 글(「 ㅇ 」·「   - 」)의 기호 뒤 빈칸: nonBreaking이면 묶음 빈칸(보통 빈칸 너비 그대로, 양쪽 정렬에서 늘어나지 않음 — 여러 줄 문단의 「ㅇ」 뒤 간격이 한 줄 문단과 같아짐), fixed면 고정폭 빈칸(Alt+Space, 보통 빈칸보다 좁음), keep(기본)은 그대로. 결과 headSpaces(바꾼 수)" },
                    },
                }),
            ToolSchema(
                "append_paragraph",
                "문서 끝에 단락 하나를 즉시 추가합니다. 긴 문서를 작성할 때 write_markdown 대신 이 도구를 반복 호출하면 사용자가 단락이 하나씩 생성되는 것을 실시간으로 볼 수 있습니다. # → 개요1, ## → 개요2, ### → 개요3, - → 목록, 일반 텍스트 → 본문. 빈 줄 구분으로 여러 단락을 한 번에 추가할 수 있습니다.",
                new { type = "object", properties = new { content = new { type = "string", description = "추가할 내용 (마크다운 형식 지원). 빈 줄로 여러 단락 구분 가능." } }, required = new[] { "content" } }),
            ToolSchema(
                "insert_image",
                "현재 커서 위치에 이미지를 삽입합니다(사용자가 「여기」라고 하면 target:\"selection\": 커서만 있을 때 넣고, 글·칸·개체를 고른 상태면 그 자리를 대신하지 않게 거절하며, 응답 selectionTarget에 넣은 자리). JPG, PNG, GIF, BMP, WMF 등 한글이 지원하는 형식을 사용하세요. width_mm·height_mm 둘 다 주면 그 크기, 하나만 주면 나머지는 그림 비율로, 둘 다 없으면 원본 크기(96 dpi 기준 — 큰 그림은 쪽보다 넓어짐). 보고서 본문에 넣을 때는 fit:\"column\"을 권장: 쪽 본문 폭(표 칸 안이면 칸 폭)보다 넓으면 비율 유지로 줄이고, 크기를 안 주면 그 폭에 꽉 맞춥니다. 응답 picture에 한글에서 다시 읽은 실제 width_mm·height_mm, 쓸 수 있는 폭(available), page·displayPage, 폭이 넘치거나 캡션이 그림과 다른 쪽에 놓이면 warning, 그림이 든 문단 list·paragraph(set_picture_size·delete_paragraph에 씀). list·paragraph를 주면 커서 대신 그 문단 뒤에 새 문단을 만들어 넣습니다(본문 0, 표 칸은 get_cell_lines의 list; get_document_layout·get_paragraphs의 번호).",
                new
                {
                    type = "object",
                    properties = new
                    {
                        path = new { type = "string", description = "이미지 파일의 절대 경로 또는 상대 경로" },
                        width_mm = new { type = "number", description = "삽입 너비 (mm). 생략 또는 0이면 height_mm와 그림 비율로, 둘 다 없으면 원본 크기" },
                        height_mm = new { type = "number", description = "삽입 높이 (mm). 생략 또는 0이면 width_mm와 그림 비율로, 둘 다 없으면 원본 크기" },
                        fit = new { type = "string", @enum = new[] { "column", "page", "none" }, description = "column: 커서 자리 폭(쪽 본문 폭 − 문단 여백, 표 칸이면 칸 폭)에 맞춤 — 넓으면 비율 유지로 줄이고, 크기를 안 주면 그 폭으로. page: column에 더해 쪽 본문 높이(caption이 있으면 15 mm 남김)보다 높으면 비율 유지로 줄임 — 한 쪽에 다 들어가게. 기본 none(맞추지 않고 넘치면 warning)" },
                        embed = new { type = "boolean", description = "true이면 문서에 포함 (기본값), false이면 링크" },
                        caption = new { type = "string", description = "주면 그림에 캡션(한글 「캡션 넣기」: 그림 번호 자동)을 달고 번호 뒤에 이 글을 씀. 응답 caption에 캡션 list·글" },
                        list = new { type = "integer", description = "이 문단 목록의 (본문 0) paragraph 뒤에 새 문단으로 넣음. 생략하면 커서 자리" },
                        paragraph = new { type = "integer", description = "그 목록의 이 문단(0부터) 뒤에 새 문단을 만들어 넣음 (list와 함께)" },
                        expectedText = new { type = "string", description = "list·paragraph 문단의 지금 글(공백 무시) — 다르면 넣지 않음" },
                        align = new { type = "string", @enum = ParagraphShapeRequest.AlignNames, description = "list·paragraph로 만든 새 문단의 정렬. 생략하면 center(keepShape면 앞 문단 그대로)" },
                        keepShape = new { type = "boolean", description = "true면 list·paragraph로 만든 그림 문단이 앞 문단 모양(정렬·왼쪽 여백·들여쓰기)을 그대로 받음. 기본 false: 가운데·여백 0·들여쓰기 0" },
                        target = SelectionTargetSchema,
                    },
                    required = new[] { "path" },
                }),
            ToolSchema(
                "save",
                "현재 문서를 저장합니다. path를 지정하면 확장자의 형식(.hwp, .hwpx, .pdf)으로 다른 이름으로 저장합니다. .hwp/.hwpx로 저장하면 작업 문서가 새 경로로 바뀌고(documentPathChanged), 이후 편집·저장은 새 파일에 적용됩니다. .pdf는 내보내기만 하며 작업 문서는 그대로입니다.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        path = new { type = "string", description = "저장 경로: .hwp, .hwpx, .pdf (생략하면 현재 파일에 덮어씀). 마지막 폴더가 없으면 만들어 저장(응답 createdDirectory), 그 위 폴더도 없으면 저장하지 않고 directory-not-found" },
                        next_version = new { type = "boolean", description = "true면 원본을 덮어쓰지 않고 파일 이름의 마지막 숫자(날짜 261126·20261126 꼴은 빼고)를 하나 올린 이름(보고서_008.hwpx → 보고서_009.hwpx, 숫자 없으면 _002)으로 같은 폴더에 저장. 그 파일이 이미 있으면 거절" },
                    },
                }),
            ToolSchema(
                "close",
                "현재 문서를 닫습니다. 저장 안 한 수정이 있으면 save나 discard를 주어야 하고, 둘 다 없으면 닫지 않고 오류를 돌려줍니다. 한글의 저장 안내 창은 뜨지 않습니다.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        save = new { type = "boolean", description = "true이면 닫기 전 저장 (기본: false)" },
                        discard = new { type = "boolean", description = "true이면 저장 안 한 수정을 묻지 않고 버림. 사용자가 고친 것일 수 있으니 버려도 되는지 확인한 뒤에만 (기본: false)" },
                        quitHancom = new { type = "boolean", description = "true이면 MelnotorHWP가 띄운 한글에 빈 문서만 남아도 한글을 끄지 않음 (기본: false — 끔. 사용자가 띄운 한글은 언제나 둠). 응답 appQuit·app에 결과와 까닭" },
                    },
                }),
        };

        // Concat<object> joins the core array with each helper group in this exact order, and
        // ToArray materialises one array for serialisation under the "tools" key. Concat keeps
        // every entry as given and performs no de-duplication by name. The position of an entry in
        // the final list therefore depends on this call order, core tools first and HostTools()
        // last. Adding a new group means adding another Concat here, or its tools will not be
        // advertised. The call_tool entry above exists for tools a client cannot find in the list
        // it received.
        return RpcResult(id, new
        {
            tools = coreTools
                .Concat<object>(FileTools())
                .Concat<object>(OriginalFormTools())
                .Concat<object>(LayoutTools())
                .Concat<object>(BalanceTools())
                .Concat<object>(OutlineTools())
                .Concat<object>(OutlineApplyTools())
                .Concat<object>(LiveDocumentTools())
                .Concat<object>(HostTools())
                .ToArray(),
        });
    }
}
