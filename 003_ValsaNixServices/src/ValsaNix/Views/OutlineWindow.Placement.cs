/*
 * Moves the caret-location highlight between list items, and docks the window beside the editor
 * window of this document's process.
 */
namespace ValsaNix.Views;

public sealed partial class OutlineWindow
{
    /// <summary>목록에서 글줄을 가리킨다 — 배경만, 한글 커서는 따로 옮기지 않는다[0A-FIX-03].</summary>
    private void MarkHere(string? id)
    {
        if (id == _here) return;
        if (_here is not null && _items.TryGetValue(_here, out var prev)) prev.ClearValue(BackgroundProperty);
        _here = id;
        if (id is not null && _items.TryGetValue(id, out var item))
        {
            item.Background = Here;
            if (_list.SelectedItems.Count == 0) _list.ScrollIntoView(item);
        }
    }

    private void DockBeside()
    {
        // A failed dock unchecks the toggle, whose Unchecked handler then undocks.
        if (!_dock.Dock(_doc.AppProcessId))
        {
            _status.Text = "붙일 한글 창을 찾지 못했습니다.";
            _docked.IsChecked = false;
        }
    }
}
