using System.Collections.Generic;
using System.Windows;

namespace ValsaNix.Services;

/// <summary>Compare retained state for a live PDF peek.</summary>
public sealed record PeekState(bool Active, int ActiveDocumentId, int List, int Paragraph, int Position, int Page, int PageCount, long TextPrint)
{
	/// <summary>
	/// Length goes in the high 32 bits and the string hash in the low 32, so texts of different
	/// length always differ. The cast to uint keeps a negative hash from sign-extending over the
	/// length. string.GetHashCode is randomized per process in .NET, so prints only compare within
	/// one run.
	/// </summary>
	public static long Fingerprint(string text) => ((long)text.Length << 32) ^ (uint)text.GetHashCode();
}

/// <summary>A paragraph that can be named or selected.</summary>
public sealed record PeekParagraph(string Key, int Page, int? List, int? Paragraph, string Text, int LinesHere, int Lines, string Kind, Rect Bounds, int? RepeatedFrom);

/// <summary>
/// Builds paragraph IDs by passing through to LayoutParagraphReference.Save.
/// </summary>
public static class ParagraphIds
{
	/// <summary>Persistent ID for a paragraph, copied picture, or generated caption head on a page.</summary>
	public static string For(string document, int page, string paragraphKey, LayoutAuditReport report, int? repeatedFrom = null, OutlinePicture picture = null, string directory = null) =>
		LayoutParagraphReference.Save(document, page, paragraphKey, report, directory, picture, repeatedFrom);

	/// <summary>Return the generic ID plus a bounded text preview.</summary>
	public static string WithHead(string id, int page, string text) => id + " \"" + PagePeekModel.Head(text, 20) + "\"";
}
