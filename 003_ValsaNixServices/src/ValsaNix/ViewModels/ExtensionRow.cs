namespace ValsaNix.ViewModels;

/// <summary>확장 프로그램 패널 한 줄.</summary>
public sealed record ExtensionRow(string Name, string State, string Detail, bool On);
