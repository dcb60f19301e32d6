/*
 * Holds the arguments and results that insert_after formatting and one balance-layout read share
 * with their lambdas, as mutable fields on small objects, so a lambda can capture one object
 * instead of many locals. InsertAfterFormat reaches the insert_after values through its
 * insertAfter field.
 */
using System.Text.Json.Nodes;
using ValsaNix.Models;
using ValsaNix.Services.Balance;

namespace ValsaNix.Services;

// insert_after와 균형조판 읽기의 람다가 함께 쓰는 값.
public sealed partial class McpPipeServer
{
    /// <summary>insert_after의 인자와 결과(InsertAfterFormat이 읽고 쓴다).</summary>
    private sealed class InsertAfterScope
    {
        public HwpComService native;
        public HwpDocumentInfo doc;
        public JsonNode arguments;
        public JsonArray lineArgs;
        public string content;
        public string marker;
        public InsertScope scope;
        public Func<int, int, UndoBlockBefore> captureBefore;
        public UndoBlockState undo;
    }

    private sealed partial class InsertAfterFormat
    {
        /// <summary>
        /// Link back to the insert_after values, so formatting steps read and write the same scope
        /// object.
        /// </summary>
        public InsertAfterScope insertAfter;
        public bool styled;
        public List<ParagraphShapeRequest> lineShapes;
        public bool hanging;
        public int? color;
        public bool colorHead;
        public ParagraphShapeRequest paraShape;
        public bool answerStyle;
    }

    /// <summary>균형조판 한 번 읽기(ReadBalance)의 인자와 결과.</summary>
    private sealed partial class BalanceRead
    {
        /// <summary>
        /// Owning server instance, so code in this nested class can reach instance state.
        /// </summary>
        public McpPipeServer server;
        public HwpComService native;
        public HwpDocumentInfo doc;
        public string id;
        public int? from;
        public int? to;
        public Dictionary<string, IReadOnlyList<int>> lineChars;
        public BalanceProfile profile;
        public LayoutAuditReport lastReport;
        public IReadOnlySet<string> codes;
    }
}
