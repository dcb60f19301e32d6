using System.Windows.Controls;

namespace ValsaNix.Views;

public partial class PageLayoutViewer
{
    /// <summary>
    /// 고른 쪽(두 쪽 보기면 다음 쪽도)의 그림을 다시 놓는다. PDF 겹쳐 보기가 켜졌거나 PDF에만 있는
    /// 장이면 그 장의 용지 그림을 뒤에 깔고, 아직 없으면 PDF나 한글 인쇄로 뜨게 한다(뜨면 다시 불린다).
    /// </summary>
    private void UpdateOverlay()
    {
        if (!_ready) return;
        Place(Thumbnails.SelectedItem as LayoutPagePresentation, PageImage, SheetImage);
        Place(NextPage, PageImage2, SheetImage2);

        void Place(LayoutPagePresentation? page, Image outline, Image sheet)
        {
            if (page == null)
            {
                sheet.Source = null;
                if (outline != PageImage) outline.Source = null;
                return;
            }
            outline.Source = Drawn(page);
            var number = page.Page.Page;
            if (!Overlaid && !page.PdfSheet.HasValue)
            {
                sheet.Source = null;
                return;
            }
            if (_sheetImages.TryGetValue(number, out var image))
            {
                sheet.Source = image;
                return;
            }
            sheet.Source = null;
            // 실패한 장은 겹쳐 보기를 다시 켜거나 그림으로 뜨기(overlay)를 다시 부를 때까지 묻지 않는다.
            if (!_sheetFailed.Contains(number)) _ = PrintSheetAsync(page);
        }
    }
}
