/*
 * Splits one line of text into styled spans, with bold and italic kept as two flags that asterisk
 * and underscore markers toggle. Plain characters gather in a buffer that Flush emits, typed by
 * the current flags, before each marker and at the end. Backtick pairs become Code spans directly.
 * Markers are not paired, so a flag left on by an unclosed marker styles the rest of the text.
 */
using System.Collections.Generic;
using System.Text;

namespace ValsaNix.Services;

/// <summary>인라인 마크다운 파서: **굵게**, *기울임*, `코드` 처리.</summary>
public static class InlineParser
{
    public static List<InlineSpan> Parse(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            // Null or empty input still yields one empty Normal span, so callers always get at
            // least one span.
            return new List<InlineSpan> { new InlineSpan("", InlineType.Normal) };
        }

        var result = new List<InlineSpan>();
        var buf = new StringBuilder();

        bool bold = false;
        bool italic = false;

        void Flush()
        {
            if (buf.Length > 0)
            {
                // 현재 bold/italic 상태로 스팬 생성
                var type = (bold, italic) switch
                {
                    (true, true) => InlineType.BoldItalic,
                    (true, false) => InlineType.Bold,
                    (false, true) => InlineType.Italic,
                    _ => InlineType.Normal
                };
                result.Add(new InlineSpan(buf.ToString(), type));
                buf.Clear();
            }
        }

        int i = 0;
        while (i < text.Length)
        {
            // 백틱 코드: `코드`
            if (text[i] == '`')
            {
                Flush();
                int close = text.IndexOf('`', i + 1);
                // IndexOf returns -1 when there is no closing backtick, so the lone backtick is
                // kept as literal text; two adjacent backticks give an empty Code span.
                if (close > i)
                {
                    result.Add(new InlineSpan(text.Substring(i + 1, close - i - 1), InlineType.Code));
                    i = close + 1;
                    continue;
                }
                else
                {
                    buf.Append(text[i++]);
                    continue;
                }
            }

            // 굵은 기울임: ***text***
            // bold 전용: **text** → italic 유지
            if (i + 2 < text.Length && text[i] == '*' && text[i + 1] == '*' && text[i + 2] == '*')
            {
                // Both flags flip at once, so with bold already on, *** turns bold off and italic
                // on.
                Flush();
                bold = !bold;
                italic = !italic;
                i += 3;
                continue;
            }
            if (i + 1 < text.Length && text[i] == '*' && text[i + 1] == '*')
            {
                Flush();
                bold = !bold;
                i += 2;
                continue;
            }
            // 기울임: *text*
            if (text[i] == '*')
            {
                Flush();
                italic = !italic;
                i++;
                continue;
            }

            // 밑줄 기울임: _italic_ (단독 _만)
            if (text[i] == '_')
            {
                // An underscore toggles italic unless it sits between two letters or digits, so
                // snake_case stays literal while _word_ turns italic.
                if (i == 0 || !char.IsLetterOrDigit(text[i - 1]) ||
                    i + 1 >= text.Length || !char.IsLetterOrDigit(text[i + 1]))
                {
                    Flush();
                    italic = !italic;
                    i++;
                    continue;
                }
            }

            buf.Append(text[i++]);
        }

        Flush();
        // The result is empty only when the text held nothing but markers, such as "**", and then
        // the raw text comes back as one Normal span.
        return result.Count > 0 ? result : new List<InlineSpan> { new InlineSpan(text, InlineType.Normal) };
    }
}
