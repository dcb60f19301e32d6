/*
 * Declares the operations on one document held for live editing, from identity checks and capture
 * through selection, row resizing, navigation, page reading and rendering.
 */
using ValsaNix.Models;

namespace ValsaNix.Services;

/// <summary>라이브 편집이 붙잡은 한컴 문서 하나. <see cref="HancomLiveDocumentHandle"/>가 구현한다.</summary>
public interface ILiveDocumentHandle
{
    HwpDocumentInfo Document { get; }
    bool Modified { get; }
    int? PageCount { get; }
    void ValidateIdentity();
    LiveCapture Capture(string path, bool saveCurrent);
    void Bind(OriginalFormSnapshot snapshot);
    void Select(AuthoredRange range, OriginalFormSnapshot snapshot);
    void SetBold(bool value);
    void SelectRow(int table, int cell);
    int ReadRowHeight();
    bool ResizeRow(bool grow);
    void Save();
    void Restore(string backupPath);
    void Navigate(int table, int cell, int paragraph, int offset);
    void NavigateBody(int paragraph, int offset, string expectedText);
    int? CurrentPage();
    string? PageText(int page);
    bool RenderPage(int page, string path);
    /// <summary>
    /// The result is IDisposable, so callers can scope it with using.
    /// </summary>
    IDisposable PreserveCursor();
}
