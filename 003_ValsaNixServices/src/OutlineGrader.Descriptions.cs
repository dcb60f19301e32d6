using System;
using System.Linq;
using System.Text;

namespace ValsaNix.Services;

/// <summary>
/// <c>outline --grade</c> 결과(<see cref="GradeVerdict"/>)를 사람이 볼 말로 옮긴다.
/// </summary>
public static partial class OutlineGrader
{
    /// <summary>판정 하나를 사람이 읽을 까닭으로 바꾼다. 모르는 판정은 그대로 돌려준다.</summary>
    public static string Describe(GradeVerdict v) => v.Verdict switch
    {
        "x" => $"가로 위치가 {Math.Abs(v.Dx):0.0} mm {(v.Dx > 0 ? "오른쪽" : "왼쪽")}",
        "y" => $"높이가 {Math.Abs(v.Dy):0.0} mm {(v.Dy > 0 ? "아래" : "위")}",
        "page" => "다른 쪽에 있음(" + v.Other + ")",
        "lines" => "줄 나눔이 다름",
        "vertical" => "세로쓰기 기둥이 다름",
        "pic" => "그림 위치가 다름(" + v.Other + ")",
        "clipped" => "칸 밖이라 잘림(채점 안 함)",
        "covered" => "쪽 전체 그림이 덮음(채점 안 함)",
        "paper" => "PDF 용지가 문서 용지와 다름(채점 안 함)",
        _ => v.Verdict,
    };

    /// <summary>한글 음절(가~힣)만 남긴다.</summary>
    public static string Hangul(string text)
        => new(text.Where(c => c is >= '\uAC00' and <= '\uD7A3').ToArray());

    /// <summary>글이 못 넘어온 글자 — 대체문 글자(U+FFFD)나 U+FFFF.</summary>
    private static bool Unreadable(char c) => c is '\uFFFD' or '\uFFFF';

    /// <summary>말(단어)만 떼낸다 — 글자와 숫자만 남기고 나머지는 뺀다.
    /// 구두점만 다른 쌍을 비교에서 빼려고 쓴다.</summary>
    public static string Words(string text)
    {
        // The output is never longer than the input, so this capacity avoids regrowth.
        var sb = new StringBuilder(text.Length);
        foreach (var c in text)
            if (char.IsLetterOrDigit(c)) sb.Append(c);
        return sb.ToString();
    }

    /// <summary>이 글의 글자 수. <see cref="CleanPrivateUse"/> 면 PUA 글자는 세지 않는다.
    /// <paramref name="words"/> 이고 <see cref="ShortByWords"/> 면, 글자·숫자만 센 값이 더 작을 때
    /// 그 값(최소 1)을 쓴다.</summary>
    private static int Letters(string text, bool words = true)
    {
        var count = CleanPrivateUse ? text.Count(c => c is < '\uE000' or > '\uF8FF') : text.Length;
        // Takes the smaller letters-and-digits count, e.g. "a, b!" counts 2 instead of 5. The
        // floor of 1 keeps punctuation-only text such as "..." from counting zero.
        return words && ShortByWords && Words(text).Length < count
            ? Math.Max(1, Words(text).Length)
            : count;
    }

    /// <summary>공백과 BOM(U+FEFF)을 떼낸 본문.</summary>
    public static string Clean(string text)
    {
        var sb = new StringBuilder();
        // A null input is treated as empty and gives "".
        foreach (var c in text ?? "")
        {
            // U+FEFF is a format character, not whitespace, so char.IsWhiteSpace alone would keep
            // it.
            if (!char.IsWhiteSpace(c) && c != '\uFEFF') sb.Append(c);
        }
        return sb.ToString();
    }
}
