/*
 * Shows a document's style list; the window only loads its XAML and binds a view model made from
 * the given document and styles.
 */
using System.Windows;
using ValsaNix.Models;
using ValsaNix.ViewModels;

namespace ValsaNix.Views;

/// <summary>문서의 스타일 목록 창(<see cref="ValsaNix.ViewModels.StyleSheetViewModel"/>).</summary>
public partial class StyleSheetWindow : Window
{
    public StyleSheetWindow(HwpDocumentInfo doc, IReadOnlyList<HwpStyleInfo> styles)
    {
        InitializeComponent();
        DataContext = new StyleSheetViewModel(doc, styles);
    }
}
