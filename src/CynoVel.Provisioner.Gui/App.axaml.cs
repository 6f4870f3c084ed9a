/*
 * Loads the application's XAML, then, only under a classic desktop lifetime, creates the main
 * window bound to a new main view model before base initialization finishes.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using CynoVel.Provisioner.Gui.ViewModels;
using CynoVel.Provisioner.Gui.Views;

namespace CynoVel.Provisioner.Gui;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Other lifetimes get no main window from here.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow { DataContext = new MainWindowViewModel() };

        base.OnFrameworkInitializationCompleted();
    }
}
