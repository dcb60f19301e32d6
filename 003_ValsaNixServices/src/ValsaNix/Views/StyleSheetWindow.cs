using System.Windows;

namespace ValsaNix.Views;

/// <summary>문서의 스타일 목록 창(<see cref="ValsaNix.ViewModels.StyleSheetViewModel"/>).</summary>
public partial class StyleSheetWindow : Window
{
}
