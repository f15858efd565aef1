/*
 * Drives the signed-in home screen: it builds the errors, user-action and settings child view
 * models, shows a user's email-verification toast and offers application updates. A dispatcher
 * timer and the constructor both start the update check, which asks the update service for the
 * latest manifest and adds one update toast to the parent shell when that version is newer. A
 * setting-change subscription tracks the user and adds or removes the shared email toast. Dispose
 * stops the timer, unsubscribes and disposes the owned toasts and settings page.
 */
using System;
using System.Reactive;
using System.Threading.Tasks;
using Avalonia.Threading;
using ReactiveUI;
using Scribe.Avalonia.Desktop.Resources;
using Scribe.Avalonia.Desktop.Services;
using Scribe.Common;
using Scribe.Common.Events;
using Scribe.Common.Models;
using Scribe.Common.Services;

namespace Scribe.Avalonia.Desktop.ViewModels;

public class HomeViewModel : ParentViewModel, IDisposable
{
    /// <summary>
    /// Set before the update request is awaited and cleared in the finally block, so a timer tick
    /// during a pending check returns early, and a failed check still allows later ones.
    /// </summary>
    private bool isCheckingForUpdate = false;
    /// <summary>
    /// True while the email toast has been added to the parent, so it is added at most once per
    /// sign-in and removed only if it was added.
    /// </summary>
    private bool isUserEmailVerifiedToastLogged = false;
    private bool isVisible = false;
    private DispatcherTimer? newVersionTimer;
    /// <summary>
    /// Non-null while an update toast is offered; both toast actions reset it to null so a later
    /// check can offer the update again.
    /// </summary>
    private ToastViewModel? NewVersionToast;

    /// <summary>
    /// The constructor runs the first check right away, and the timer then repeats it every 24
    /// hours.
    /// </summary>
    private static readonly TimeSpan UpdateCheckInterval = TimeSpan.FromHours(24);

    public bool IsVisible
    {
        get => isVisible;
        set => this.RaiseAndSetIfChanged(ref isVisible, value);
    }

    /// <summary>
    /// The workflow-mapping settings page, opened from the home screen.
    /// </summary>
    public AgenticCaptureSettingsViewModel AgenticCaptureSettings { get; }

    public ErrorsViewModel Errors { get; }
    public UserActionsViewModel UserActions { get; }
    public WarningsViewModel Warnings { get; }

    /// <summary>
    /// A single instance is added and removed as the user changes, and disposed in Dispose.
    /// </summary>
    private ToastViewModel EmailVerificationRequiredToast = new ToastViewModel(UserInterfaceType.Info, true)
    {
        IsDismissable = true,
        Title = TranslationService.Instance.GetTranslatedValue(
            "Your email has not been verified." + Environment.NewLine
            + "Please check your inbox to verify your email.")
    };

    public HomeViewModel(ShellViewModel parent, WarningsViewModel warnings) : base(parent)
    {
        Warnings = warnings;
        UserActions = new UserActionsViewModel(Parent, Warnings);
        Errors = new ErrorsViewModel(Parent, Warnings);
        AgenticCaptureSettings = new AgenticCaptureSettingsViewModel(Parent);

        // Matched by the Unsubscribe in Dispose.
        EventAggregator.Instance.Subscribe<SettingChangedEvent>(OnSettingChangedEvent);

        newVersionTimer = new DispatcherTimer
        {
            Interval = UpdateCheckInterval
        };
        newVersionTimer.Tick += OnUpdateCheckTimerTick;
        newVersionTimer.Start();

        // Checks at startup instead of waiting for the first 24-hour tick.
        HandleNewVersionToastAsync();
    }

    public void Dispose()
    {
        EventAggregator.Instance.Unsubscribe<SettingChangedEvent>(OnSettingChangedEvent);

        if (newVersionTimer != null)
        {
            newVersionTimer.Stop();
            newVersionTimer.Tick -= OnUpdateCheckTimerTick;
            newVersionTimer = null;
        }

        AgenticCaptureSettings.Dispose();
        EmailVerificationRequiredToast.Dispose();
        NewVersionToast?.Dispose();
    }

    public void Revalidate()
    {
        Errors?.Revalidate(false);
        UserActions?.Revalidate();
    }

    private ToastViewModel GenerateNewVersionToast(ApplicationUpdateManifest manifest)
    {
        var toast = new ToastViewModel(UserInterfaceType.Info, true)
        {
            IsDismissable = true,
            Title = TranslationService.Instance.GetTranslatedValue("Update available"),
            Message = string.Format(TranslationService.Instance.GetTranslatedValue("Version {0} is now available."), manifest.Version)
        };

        // Clears the field before removing the toast, so the next timer tick may show a new one.
        toast.DismissCommand = ReactiveCommand.Create(() =>
        {
            NewVersionToast = null;
            Parent.RemoveToast(toast);
        });

        // The toast is removed before the update starts, so it is gone while PerformUpdate runs.
        var updateCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            NewVersionToast = null;
            Parent.RemoveToast(toast);

            await Parent.PerformUpdate(manifest);
        });

        toast.Actions =
        [
            new ToastAction
            {
                // "Maybe later" reuses the dismiss command, so it acts exactly like closing the
                // toast.
                Command = toast.DismissCommand,
                Label = TranslationService.Instance.GetTranslatedValue("Maybe later"),
                Style = ButtonStyle.Ghost
            },
            new ToastAction
            {
                Command = updateCommand,
                Label = TranslationService.Instance.GetTranslatedValue("Update now"),
                Style = ButtonStyle.Primary
            }
        ];

        return toast;
    }

    private async Task HandleNewVersionToastAsync()
    {
        // Skips the check when one is already running, a toast is already shown, deployment is
        // centralized, the parent forbids updates or there is no update service.
        if (isCheckingForUpdate || NewVersionToast != null || ApplicationState.IsDeploymentCentralized
            || Parent?.IsApplicationUpdateAllowed() != true || ApplicationManager.ApplicationUpdateService == null)
        {
            return;
        }

        isCheckingForUpdate = true;

        try
        {
            var manifest = await ApplicationManager.ApplicationUpdateService.GetLatestVersion();

            // For example, a manifest version of 2.1 against a running 2.1 returns without a
            // toast.
            if (manifest?.Version <= SystemService.Instance.ApplicationVersion)
            {
                return;
            }

            // Checked again after the await, so a second update toast is not added.
            if (NewVersionToast != null)
            {
                return;
            }

            NewVersionToast = GenerateNewVersionToast(manifest);

            Parent.AddToast(NewVersionToast);
        }
        catch (Exception ex)
        {
            LoggingService.Instance.Warning("Failed to check for application update.", nameof(HomeViewModel), nameof(HandleNewVersionToastAsync), ex);
        }
        finally
        {
            isCheckingForUpdate = false;
        }
    }

    private void OnSettingChangedEvent(SettingChangedEvent args)
    {
        // Invoke runs the handler on the UI thread, where the bound IsVisible and the toast list
        // are changed.
        Dispatcher.UIThread.Invoke(() =>
        {
            if (args.Name == nameof(Settings.User))
            {
                // Visible only while a user is signed in.
                IsVisible = Settings.Instance.User != null;

                // Remove banner when logged out
                if (Settings.Instance.User == null && isUserEmailVerifiedToastLogged)
                {
                    Parent.RemoveToast(EmailVerificationRequiredToast);
                    isUserEmailVerifiedToastLogged = false;
                }
                else if (!isUserEmailVerifiedToastLogged)
                {
                    // Signing in with an unverified email adds the toast. When the user is null
                    // and no toast was added, IsEmailVerified is null here, so nothing happens.
                    if (Settings.Instance.User?.IsEmailVerified == false)
                    {
                        Parent.AddToast(EmailVerificationRequiredToast);
                        isUserEmailVerifiedToastLogged = true;
                    }
                }
            }
        });
    }

    private void OnUpdateCheckTimerTick(object? sender, EventArgs e)
    {
        HandleNewVersionToastAsync();
    }
}
