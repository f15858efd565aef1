/*
 * Backs the sign-in screen, which is visible only while no user is stored in settings. Its sign-in
 * and sign-up commands publish telemetry events. Sign-in then either starts the authentication
 * service or opens the device-approval web page, and sign-up opens the signup page. A
 * setting-change subscription raises the login properties when the user changes, which also
 * re-enables or disables both commands.
 */
using System;
using System.Windows.Input;
using ReactiveUI;
using Scribe.Common;
using Scribe.Common.Events;
using Scribe.Common.Models;
using Scribe.Common.Services;

namespace Scribe.Avalonia.Desktop.ViewModels;

public class LoginViewModel : ParentViewModel, IDisposable
{
    /// <summary>
    /// Computed on each read, so changes reach bindings only through the RaisePropertyChanged calls
    /// in OnSettingChangedEvent.
    /// </summary>
    public bool IsLoggedIn => Settings.Instance.User != null;
    public bool IsVisible => !IsLoggedIn;
    public string Version => SystemService.Instance.ApplicationVersion.ToString();
    public WarningsViewModel Warnings { get; }

    public ICommand SignInCommand { get; }
    public ICommand SignUpCommand { get; }

    public LoginViewModel(ShellViewModel parent, WarningsViewModel warnings) : base(parent)
    {
        Warnings = warnings;
        // Each command can run only while IsLoggedIn is false, and its state is updated through
        // the property change raised when the user setting changes.
        SignInCommand = ReactiveCommand.Create(SignIn, this.WhenAnyValue(i => i.IsLoggedIn, i => !i));
        SignUpCommand = ReactiveCommand.Create(SignUp, this.WhenAnyValue(i => i.IsLoggedIn, i => !i));

        EventAggregator.Instance.Subscribe<SettingChangedEvent>(OnSettingChangedEvent);
    }

    public void Dispose()
    {
        EventAggregator.Instance.Unsubscribe<SettingChangedEvent>(OnSettingChangedEvent);
    }

    private void SignIn()
    {
        EventAggregator.Instance.Publish(new TelemetryLogEvent("sign_in_clicked"));

        // The window request is made before authentication starts.
        Parent?.ApplicationStateService?.RequestWindowAfterSignIn();

        var authService = ApplicationManager.ScribeAuthenticationService;

        // Silent authentication signs in through the service. Without it, or without a service,
        // sign-in falls back to the device-approval page in the browser.
        if (authService is { IsSilentAuthenticationConfigured: true })
        {
            authService.SignIn();
        }
        else
        {
            SystemService.Instance.LaunchUrl(ApplicationManager.ScribeWebAPIService.FrontendUrl + "approve-device");
        }
    }

    private void SignUp()
    {
        EventAggregator.Instance.Publish(new TelemetryLogEvent("sign_up_clicked"));

        SystemService.Instance.LaunchUrl(ApplicationManager.ScribeWebAPIService.FrontendUrl + "signup");
    }

    private void OnSettingChangedEvent(SettingChangedEvent args)
    {
        // The global:: prefix is needed because Avalonia here would otherwise resolve to the
        // enclosing Scribe.Avalonia namespace.
        global::Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
        {
            if (args.Name == nameof(Settings.User))
            {
                this.RaisePropertyChanged(nameof(IsLoggedIn));
                this.RaisePropertyChanged(nameof(IsVisible));
            }
        });
    }
}
