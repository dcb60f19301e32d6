/*
 * Binds a new review view model to the window, blocks closing while it is busy, and calls its
 * Close after the window closes.
 */
using System.ComponentModel;
using ValsaNix.ViewModels;
using System.Windows;

namespace ValsaNix.Views;

public partial class OriginalFormWindow : Window
{
    public OriginalFormWindow()
    {
        InitializeComponent();
        DataContext = new OriginalFormReviewViewModel();
        Closing += OnClosing;
        Closed += (_, _) => ((OriginalFormReviewViewModel)DataContext).Close();
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        var vm = (OriginalFormReviewViewModel)DataContext;
        if (vm.IsBusy)
        {
            // Cancelling here also stops Closed from firing, so Close never runs mid-task.
            e.Cancel = true;
            vm.Status = "진행 중인 작업을 마친 뒤 창을 닫을 수 있습니다. 한글에 확인창이 떠 있는지도 확인하세요.";
        }
    }
}
