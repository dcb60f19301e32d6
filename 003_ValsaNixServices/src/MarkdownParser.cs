/*
 * Turns markdown text into a document tree by walking its lines once with a shared index. Runs of
 * blank lines, blocks of consecutive pipe-prefixed lines and single other lines are handled in
 * turn. ParseTable consumes a whole table block and advances the index through its ref parameter.
 * Every other line becomes one paragraph node, classified by its prefix, whose stripped text
 * MakePara passes to InlineParser.Parse for bold, italic and code spans.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ValsaNix.Services;

/// <summary>Markdown 텍스트 → DocumentAst 파서. 줄 기반으로 헤딩·리스트·테이블·인용 등 감지.</summary>
public static class MarkdownParser
{
    /// <summary>
    /// Matches a trimmed line that starts and ends with a pipe and holds only pipes, dashes, colons
    /// and whitespace, such as |---|:--:|.
    /// </summary>
    private static readonly Regex SeparatorPattern = new(@"^\|[\s\-:|]+\|$");

    public static DocumentAst Parse(string markdown)
    {
        var lines = markdown.Replace("\r\n", "\n").Split('\n');
        var nodes = new List<IDocumentNode>();
        int i = 0;

        while (i < lines.Length)
        {
            var line = lines[i];

            // 빈 줄
            if (string.IsNullOrWhiteSpace(line))
            {
                // The whole blank run is consumed, and a BlankLine node is added only for two or
                // more blanks between content. Single blank lines and leading or trailing runs
                // leave no node: "a", "", "", "b" gives Body, BlankLine, Body.
                int blanks = 0;
                while (i < lines.Length && string.IsNullOrWhiteSpace(lines[i]))
                {
                    blanks++;
                    i++;
                }
                if (blanks >= 2 && nodes.Count > 0 && i < lines.Length)
                    nodes.Add(new ParagraphNode { Type = ParagraphType.BlankLine });
                continue;
            }

            // 테이블 감지 (| 체크)
            if (IsTableLine(line))
            {
                // ParseTable has already moved i past the table's last line, so i is not advanced
                // here.
                nodes.Add(ParseTable(lines, ref i));
                continue;
            }

            // 일반 텍스트나 테이블이 아닌 다른 내용 처리
            nodes.Add(ParseParagraph(line));
            i++;
        }

        return new DocumentAst { Nodes = nodes };
    }

    /// <summary>일반 텍스트 라인을 ParagraphNode로 변환 (헤딩, 리스트, 인용 등).</summary>
    private static ParagraphNode ParseParagraph(string line)
    {
        // 긴 헤딩 표시부터 체크: #### → ### → ## → #
        if (line.StartsWith("#### "))
            return MakePara(ParagraphType.Outline4, line[5..].Trim());
        if (line.StartsWith("### "))
            return MakePara(ParagraphType.Outline3, line[4..].Trim());
        if (line.StartsWith("## "))
            return MakePara(ParagraphType.Outline2, line[3..].Trim());
        if (line.StartsWith("# "))
            return MakePara(ParagraphType.Outline1, line[2..].Trim());

        // H5~H9 헤딩
        if (line.StartsWith('#'))
        {
            int hlvl = 0;
            while (hlvl < line.Length && line[hlvl] == '#') hlvl++;
            // Five to nine hashes followed by a space map onto the enum by offset, so ###### gives
            // Outline1 + 5, which relies on Outline1 through Outline9 having consecutive values.
            // Ten or more hashes, or no space, end up as Body.
            if (hlvl >= 5 && hlvl <= 9 && hlvl < line.Length && line[hlvl] == ' ')
            {
                return MakePara((ParagraphType)((int)ParagraphType.Outline1 + hlvl - 1), line[(hlvl + 1)..].Trim());
            }
        }

        // 번호 리스트: "1. ", "2. " → ①, ②...
        if (Regex.IsMatch(line, @"^\d+\.\s"))
        {
            // The digits are dropped, so "1. x" and "12. x" give the same ListCircledNum node at
            // level 0. The digits must start at column zero.
            var num = Regex.Replace(line, @"^\d+\.\s", "");
            return MakePara(ParagraphType.ListCircledNum, num.Trim());
        }

        // ▪ (SQUARE) 대쉬 리스트: "- text" or "• text"
        if (line.TrimStart().StartsWith("- ") || line.TrimStart().StartsWith("• "))
        {
            // Every two leading whitespace characters add one level, rounding down: four spaces
            // give level 2 and ListDash, three spaces give level 1.
            int indent = (line.Length - line.TrimStart().Length) / 2;
            string content = line.TrimStart()[2..].Trim();
            var levelType = indent switch
            {
                0 => ParagraphType.ListSquare,   // ▪
                1 => ParagraphType.ListCircle,   // ㅇ
                2 => ParagraphType.ListDash,     // -
                _ => ParagraphType.ListDot       // ·
            };
            return MakePara(levelType, content, indent);
        }

        // ㅇ (CIRCLE) 리스트: "ㅇ text"
        if (line.TrimStart().StartsWith("ㅇ "))
        {
            // The type stays ListCircle at any indent; only ListLevel records the depth.
            int indent = (line.Length - line.TrimStart().Length) / 2;
            string content = line.TrimStart()[2..].Trim();
            return MakePara(ParagraphType.ListCircle, content, indent);
        }

        // 인용: "> text"
        if (line.StartsWith("> ") || line == ">")
        {
            // Only the two-character prefix is removed and the rest is not trimmed. A lone >
            // yields an empty quote, and >text with no space becomes Body.
            var quoteContent = line.Length > 2 ? line[2..] : "";
            return MakePara(ParagraphType.Quote, quoteContent);
        }

        // 본문
        return MakePara(ParagraphType.Body, line);
    }

    /// <summary>ParagraphNode 생성 헬퍼 (인라인 파싱 포함).</summary>
    private static ParagraphNode MakePara(ParagraphType type, string text, int listLevel = 0)
    {
        return new ParagraphNode
        {
            Type = type,
            RawText = text,
            ListLevel = listLevel,
            Spans = InlineParser.Parse(text),
        };
    }

    private static bool IsTableLine(string line)
    {
        return line.TrimStart().StartsWith('|');
    }

    private static bool IsSeparatorLine(string line)
    {
        // The dash test stops rows of bare pipes and spaces, such as | |, from counting as
        // separators.
        return SeparatorPattern.IsMatch(line.Trim()) && line.Contains('-');
    }

    private static TableNode ParseTable(string[] lines, ref int i)
    {
        var rowLines = new List<(string line, bool isSep)>();

        while (i < lines.Length && IsTableLine(lines[i]))
        {
            rowLines.Add((lines[i], IsSeparatorLine(lines[i])));
            i++;
        }

        var headerCells = new List<TableRow>();
        var bodyRowsList = new List<TableRow>();
        // Rows before the first separator are header rows and the rest are body rows; any later
        // separators are skipped.
        bool pastHeader = false;

        foreach (var (rawLine, isSep) in rowLines)
        {
            if (isSep)
            {
                pastHeader = true;
                continue;
            }

            var cells = ParseTableCells(rawLine);

            if (!pastHeader)
            {
                headerCells.Add(new TableRow { Cells = cells, IsHeader = true });
            }
            else
            {
                bodyRowsList.Add(new TableRow { Cells = cells, IsHeader = false });
            }
        }

        // 헤더와 바디가 구분되지 않은 경우 (구분선이 하나도 없음)
        if (!pastHeader && headerCells.Count > 1)
        {
            // With no separator and several rows, the first row becomes the header and the rest
            // the body. A single row stays a header with no body.
            var firstRow = headerCells[0];
            bodyRowsList = headerCells.Skip(1).Select(r => new TableRow { Cells = r.Cells, IsHeader = false }).ToList();
            headerCells = new List<TableRow> { firstRow };
        }

        return new TableNode { HeaderRows = headerCells, BodyRows = bodyRowsList };
    }

    private static List<string> ParseTableCells(string line)
    {
        // One outer pipe is stripped from each end before splitting, so "| a || b |" gives a, an
        // empty cell, and b.
        var trimmed = line.Trim();
        if (trimmed.StartsWith('|'))
            trimmed = trimmed[1..];
        if (trimmed.EndsWith('|'))
            trimmed = trimmed[..^1];

        return trimmed.Split('|').Select(c => c.Trim()).ToList();
    }
}
