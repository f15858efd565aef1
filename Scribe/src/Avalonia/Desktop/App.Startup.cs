using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Scribe.Avalonia.Desktop.Extensions;
using Scribe.Avalonia.Desktop.Resources;
using Scribe.Avalonia.Desktop.Services;
using Scribe.Avalonia.Desktop.ViewModels;
using Scribe.Common;

namespace Scribe.Avalonia.Desktop;

/// <summary>
/// Start-up: the theme, the main window and its view model, the tray's data context and the
/// service that applies the visibility mode, the arguments and the launch activities.
/// </summary>
public partial class App
{
    public ApplicationStateService? ApplicationStateService { get; private set; }

    public Shell? Shell { get; private set; }

    public override void OnFrameworkInitializationCompleted()
    {
        Styles.Add(new FluentTheme());
        Styles.Add(new Theme());
        Resources.MergedDictionaries.Add(new ThemeResources());
        this.BindBrandRefreshButtonResources();

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The app lives in the tray: it ends when it is quit, not when its window closes.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            var shellViewModel = new ShellViewModel();

            Shell = new Shell { DataContext = shellViewModel };
            shellViewModel.Shell = Shell;
            DataContext = new ApplicationViewModel(shellViewModel);
            ApplicationStateService = new ApplicationStateService(desktop, Shell);
            shellViewModel.ApplicationStateService = ApplicationStateService;
            desktop.Exit += (_, _) =>
            {
                ApplicationStateService.Dispose();
                shellViewModel.Dispose();
            };

            // Once the lifetime runs: a main window set before would be shown whatever the
            // visibility mode says.
            Dispatcher.UIThread.Post(() =>
            {
                ApplicationStateService.RegisterShellAsMainWindow();
                ApplicationStateService.ApplyVisibilityMode(ApplicationState.VisibilityMode);
                ApplicationStateService.ProcessArguments(desktop.Args ?? []);
                ApplicationStateService.HandleLaunchActivities();
            });
        }

        base.OnFrameworkInitializationCompleted();
    }
}
