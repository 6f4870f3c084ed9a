/*
 * Keeps the window's progress scroller at its newest status line by scrolling it to the end
 * whenever the view model's status lines collection changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using CynoVel.Provisioner.Gui.ViewModels;

namespace CynoVel.Provisioner.Gui.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // The hook is attached here rather than in the constructor body because the view model
        // arrives through the data context after construction.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is MainWindowViewModel vm)
            {
                vm.StatusLines.CollectionChanged += ScrollProgressToEnd;
            }
        };
    }

    /// <summary>
    /// Mantém a vista sempre na última linha da progressão da ativação.
    /// </summary>
    private void ScrollProgressToEnd(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Posting defers the scroll until the UI thread has handled the change, and the scroll is
        // skipped if no control named "ProgressScroll" is found.
        Dispatcher.UIThread.Post(() => this.FindControl<ScrollViewer>("ProgressScroll")?.ScrollToEnd());
    }
}
