using System.IO;
using ValsaNix.Models;

namespace ValsaNix.ViewModels;

/// <summary>시작 화면의 표 한 줄. 최근 문서건 열린 문서건 같은 표에 두고 Badge 로 구분한다.</summary>
/// <param name="Open">지금 열려 있는 파일.</param>
/// <param name="Pinned">최근 기록에서 고정해 둔 항목.</param>
public sealed record StartItem(string Name, string Path, bool Open, bool Pinned, HwpDocumentInfo? Doc, bool Current = false)
{
    /// <summary>이 창이 지금 보여 주는 문서.</summary>
    public bool Current { get; init; } = Current;

    /// <summary>첫 칸의 짧은 글씨 — 항목의 상태를 구분한다.</summary>
    public string Badge => Current ? "작업 중" : Open ? "열림" : Pinned ? "고정" : "최근";

    /// <summary>위치 칸 — 문서가 저장된 폴더. 저장 전에는 폴더가 없어 그렇게 적는다.</summary>
    public string Folder
    {
        get
        {
            // A bare name with no folder gives an empty parent, and a null or root path gives
            // null. For example, "C:\docs\a.hwp" gives "C:\docs".
            var parent = System.IO.Path.GetDirectoryName(Path);
            // Both cases are shown as an unsaved document.
            return string.IsNullOrEmpty(parent) ? "저장하지 않은 문서" : parent;
        }
    }
}
