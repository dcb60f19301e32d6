namespace ValsaNix.Services;

/// <summary>글상자 한 자리: 글상자 안 문단과 그 글상자가 놓인 본문 자리.</summary>
public sealed record HostedTextBox(int Paragraph, int List, string Text, int HostList, int HostParagraph);
