/*
 * Shows the text of one paragraph from the structure tree together with its counts: characters,
 * words, characters by kind, and its main formatting. Describe builds the summary lines as a
 * string, and the window puts them above a read-only copy of the text.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ValsaNix.Models;

namespace ValsaNix.Views;

/// <summary>
/// 글분석 보기: 구조 트리에서 고른 문단 하나의 글과 그 셈(글자·낱말·문자 갈래)과 대표 모양.
/// </summary>
public sealed class TextAnalysisWindow : Window
{
    public TextAnalysisWindow(HwpNode node)
    {
        Title = $"글분석 — {node.DisplayIndex}";
        Width = 620;
        Height = 460;
        MinWidth = 420;
        MinHeight = 300;
        FontFamily = new FontFamily("Malgun Gothic, Segoe UI");

        // Falls back to TextWithObjects when FullText is empty.
        var text = node.FullText.Length > 0 ? node.FullText : node.TextWithObjects;
        var facts = new TextBlock { Text = Describe(node, text), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        var body = new TextBox
        {
            Text = text,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        var root = new DockPanel { Margin = new Thickness(10) };
        DockPanel.SetDock(facts, Dock.Top);
        root.Children.Add(facts);
        root.Children.Add(body);
        Content = root;
    }

    /// <summary>셈과 모양을 줄마다 적는다.</summary>
    internal static string Describe(HwpNode node, string text)
    {
        int hangul = 0, latin = 0, digit = 0, space = 0, other = 0;
        foreach (var c in text)
        {
            // Hangul syllables and compatibility jamo count as Korean; only ASCII letters count as
            // Latin, so accented letters fall under "other". Each UTF-16 unit is counted
            // separately, so a surrogate pair adds two to "other".
            if (c is >= '\uAC00' and <= '\uD7A3' or >= '\u3131' and <= '\u318E') hangul++;
            else if (c is >= 'A' and <= 'Z' or >= 'a' and <= 'z') latin++;
            else if (char.IsDigit(c)) digit++;
            else if (char.IsWhiteSpace(c)) space++;
            else other++;
        }
        // A word is any run of non-whitespace.
        var words = Regex.Matches(text, @"\S+").Count;
        // Counts user-perceived characters, so an emoji counts once here even though the loop
        // above counted two units.
        var elements = new StringInfo(text).LengthInTextElements;
        var lines = new List<string>
        {
            $"글자 {elements:N0} (빈칸 빼고 {elements - space:N0}) · 낱말 {words:N0}",
            $"한글 {hangul:N0} · 영문 {latin:N0} · 숫자 {digit:N0} · 빈칸 {space:N0} · 그 밖 {other:N0}",
        };
        // Empty parts are dropped; the size appears only when positive, for example 10.5 gives
        // "10.5pt" and 11 gives "11pt".
        var look = string.Join(" · ", new[]
        {
            node.Style,
            node.Font,
            node.Pt > 0 ? $"{node.Pt:0.#}pt" : "",
            node.Align,
        }.Where(s => s.Length > 0));
        if (look.Length > 0) lines.Add("모양: " + look);
        if (node.Objects.Length > 0) lines.Add("개체: " + node.Objects);
        return string.Join("\n", lines);
    }
}
