using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ValsaNix.Models
{
    public partial class HwpNode : ObservableObject
    {
        /// <summary>
        /// Nodes start expanded, so the whole tree shows open until the user collapses a branch.
        /// </summary>
        [ObservableProperty] private bool _isExpanded = true;
        [ObservableProperty] private bool _isSelected;
        /// <summary>
        /// Starts visible; hiding a node leaves it in Children, so indices and FlatIndex stay
        /// stable.
        /// </summary>
        [ObservableProperty] private bool _isVisible = true;

        public HwpNodeKind Kind { get; init; }
        public int Index { get; init; }
        /// <summary>본문(O) 여부.</summary>
        public bool Body { get; init; }
        /// <summary>
        /// Only paragraphs get the "§" form, shown 1-based, so Index 0 displays as §1; lines show
        /// their raw 0-based Index.
        /// </summary>
        public string DisplayIndex => Kind == HwpNodeKind.Paragraph
            ? $"§{Index + 1}"      // 배열 0-based -> KoHiggs 는 §N (1-based)
            : Index.ToString();

        /// <summary>
        /// Text fields default to empty rather than null, so length checks and concatenation need
        /// no null guard.
        /// </summary>
        public string Style { get; init; } = string.Empty;
        public string Preview { get; init; } = string.Empty;
        public string FullText { get; init; } = string.Empty;

        /// <summary>본문 직접 글자 — 인라인 컨트롤·머리글꼬리표 제외.</summary>
        public string OwnText { get; init; } = string.Empty;
        /// <summary>본문에 박힌 인라인 컨트롤 요약.</summary>
        public string Objects { get; init; } = string.Empty;
        /// <summary>본문 직접 글자 + 인라인 컨트롤 요약 — 문서 흐름 그대로.</summary>
        public string TextWithObjects => Objects.Length == 0
            ? OwnText
            : OwnText.Length == 0 ? Objects : $"{OwnText} {Objects}";

        /// <summary>대표 글꼴 — KoHiggs font 가 어떤 글자에서 내보낸 것과 비교하기 한다.</summary>
        public string Font { get; init; } = string.Empty;
        /// <summary>대표 정렬 — 가운데 = 페이지 중간에 그린다.</summary>
        public string Align { get; init; } = string.Empty;
        /// <summary>대표 pt — KoHiggs point 가 어떤 글자에서 내보낸 것과 비교하기 한다.</summary>
        public double Pt { get; init; }
        /// <summary>문단 index — 같은 줄이 여러 문단에 속하니까 KoHiggs 줄 index 로는 안 잡힌다.</summary>
        public int HwpPara { get; init; } = -1;
        /// <summary>본문 줄 몇 번째 — 트리에 보이는 번호 아님. KoHiggs 는 §box[b].§R[r] 로 부른다.</summary>
        public int HwpList { get; init; }
        /// <summary>트리에서 몇 번째 줄로 보이나 — 한글 한 줄 = 그대로 KoHiggs 한 줄(§line[N]).</summary>
        public int FlatIndex { get; set; } = -1;

        /// <summary>
        /// Get-only and created once, so bindings keep the same collection; add and remove items
        /// rather than replacing it.
        /// </summary>
        public ObservableCollection<HwpNode> Children { get; } = new();
    }
}
