/*
 * Coordinates the desktop app's window, tray and sign-in behavior with the user state held in the
 * shared Settings singleton. At construction it registers external-command handlers, subscribes to
 * application-state, setting and authentication events, starts listening for messages forwarded
 * from other processes, and refreshes the agentic capture upload service. Command-line arguments,
 * from launch or forwarded, go through ProcessArguments, which logs telemetry, may restore the
 * window and publishes any recognized external command as an event. FetchBasicData loads the user,
 * growth state, super-organization admins and policies into Settings, and reapplies the visibility
 * mode on the first sign-in it observes. UI work is marshaled through Dispatcher.UIThread, so
 * callers can run on any thread.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Scribe.Avalonia.Desktop.ViewModels;
using Scribe.Avalonia.Desktop.ViewModels.Modals;
using Scribe.Common;
using Scribe.Common.Events;
using Scribe.Common.Models;
using Scribe.Common.Models.ExternalCommands;
using Scribe.Common.Models.WebAPI;
using Scribe.Common.Models.WebAPI.Scribe;
using Scribe.Common.Models.WebAPI.UserData;
using Scribe.Common.Services;
using Scribe.Common.Utilities;

namespace Scribe.Avalonia.Desktop.Services
{
    public class ApplicationStateService : IDisposable
    {
        /// <summary>
        /// Telemetry trigger label that ApplyVisibilityMode passes to PromptSignIn when Minimal
        /// mode finds that a sign-in is needed.
        /// </summary>
        private const string ModeAppliedTrigger = "mode_applied";

        /// <summary>
        /// May be null. Shutdown and the constructor check for null, but RegisterShellAsMainWindow
        /// requires a non-null lifetime.
        /// </summary>
        private readonly IClassicDesktopStyleApplicationLifetime desktopLifetime;
        private readonly Shell shell;

        /// <summary>
        /// Set in the finally block of HandleLaunchActivities, so launch checks run at most once
        /// per instance, even when they throw.
        /// </summary>
        private bool areLaunchActivitiesCompleted;
        /// <summary>
        /// Holds the continue-recording dialog while it is open. ContinueRecording rejects a second
        /// request while this is non-null and clears it when the dialog closes. It is only read and
        /// written inside the UI-thread lambda.
        /// </summary>
        private ContinueCaptureViewModel continueCaptureViewModel;
        /// <summary>
        /// Records that a launch asked for the window before any user was signed in.
        /// ShowWindowIfRequestedAfterSignIn consumes it once a user exists.
        /// </summary>
        private bool isWindowRequestedAfterSignIn;

        public Shell Shell => shell;
        /// <summary>
        /// Null when the shell is null or its DataContext is not a ShellViewModel. Callers
        /// therefore use null-conditional access throughout.
        /// </summary>
        public ShellViewModel ShellViewModel => Shell?.DataContext as ShellViewModel;

        /// <summary>
        /// Reads the Settings singleton on every access, so it reflects sign-ins and sign-outs
        /// immediately.
        /// </summary>
        internal virtual bool HasUser => Common.Models.Settings.Instance.User != null;

        public ApplicationStateService(IClassicDesktopStyleApplicationLifetime desktopLifetime,
            Shell shell)
        {
            this.desktopLifetime = desktopLifetime;
            this.shell = shell;

            // Handlers are registered before InitializeSubscriptions starts the
            // process-communication listener, which can begin delivering forwarded arguments at
            // once.
            RegisterCommands();
            InitializeSubscriptions();

            // A null lifetime skips only the upload refresh. The command registrations and
            // subscriptions above still happen.
            if (desktopLifetime != null)
            {
                InitializeBackgroundTasks();
            }
        }

        /// <summary>
        /// Sets the activation policy, shows or hides the shell, and toggles the tray icon for one
        /// of three modes. Callers dispatch it onto the UI thread, both from the state-change
        /// handler and after sign-in.
        /// </summary>
        public void ApplyVisibilityMode(VisibilityMode mode)
        {
            var shellViewModel = ShellViewModel;

            switch (mode)
            {
                case VisibilityMode.Normal:
                    {
                        SystemService.Instance.SetActivationPolicy(VisibilityMode.Normal);

                        // In Normal mode the window comes back only when the app is set to show in
                        // the taskbar. Otherwise it stays hidden, and the tray below remains the
                        // way back in.
                        if (ApplicationState.IsShownInTaskbar)
                        {
                            shellViewModel?.Restore(false);
                        }
                        else
                        {
                            shellViewModel?.Hide();
                        }

                        SetTrayVisible(true);

                        break;
                    }
                case VisibilityMode.Minimal:
                    {
                        SystemService.Instance.SetActivationPolicy(VisibilityMode.Minimal);

                        // In Minimal mode with no user and no silent authentication, the shell is
                        // brought forward as a sign-in prompt instead of being hidden. For
                        // example, Minimal mode with no stored user shows the window rather than
                        // leaving only a tray icon.
                        if (ShouldPromptSignIn(mode))
                        {
                            PromptSignIn(ModeAppliedTrigger);
                        }
                        else
                        {
                            shellViewModel?.HideWindow();
                        }

                        SetTrayVisible(true);

                        break;
                    }
                // Headless hides both the window and the tray. Here the activation policy is set
                // last, whereas the other two modes set it first.
                case VisibilityMode.Headless:
                    {
                        shellViewModel?.HideWindow();
                        SetTrayVisible(false);

                        SystemService.Instance.SetActivationPolicy(VisibilityMode.Headless);

                        break;
                    }
            }
        }

        /// <summary>
        /// Removes the three event subscriptions added in InitializeSubscriptions.
        /// </summary>
        public void Dispose()
        {
            EventAggregator.Instance.Unsubscribe<ApplicationStateChangedEvent>(OnApplicationStateChangedEvent);
            EventAggregator.Instance.Unsubscribe<SettingChangedEvent>(OnSettingChangedEvent);
            EventAggregator.Instance.Unsubscribe<AuthenticatedEvent>(OnAuthenticatedEvent);
        }

        /// <summary>
        /// When the user fetch fails, this clears admin info and policies, leaves User untouched
        /// and returns. When isCancelable is true and no user is stored by the time the requests
        /// finish, the fetched user is discarded. That way a sign-out in the meantime, or a call
        /// made while signed out, is not overridden.
        /// </summary>
        public async Task FetchBasicData(bool isCancelable = false)
        {
            // Captured before any await so the final check can detect a signed-out-to-signed-in
            // transition caused by this call.
            var wasLoggedOut = Common.Models.Settings.Instance.User == null;
            var userResponse = await ApplicationManager.ScribeWebAPIService?.FetchUser();

            if (!userResponse.IsSuccessful)
            {
                Common.Models.Settings.Instance.SuperOrganizationAdminInformation = null;
                Common.Models.Settings.Instance.OrganizationPolicies = null;

                return;
            }

            // The != true test also covers a null GrowthState. Growth state is therefore fetched
            // on each call until a state marking the desktop recorder as installed has been
            // stored.
            if (Common.Models.Settings.Instance.GrowthState?.IsDesktopRecorderInstalled != true)
            {
                var growthStateResult = await ApplicationManager.ScribeWebAPIService?.FetchGrowthState();
                if (growthStateResult.IsSuccessful)
                {
                    var growthState = growthStateResult.Value;
                    if (!growthState.IsDesktopRecorderInstalled)
                    {
                        LoggingService.Instance.Debug("Updating Growth State for Desktop.");

                        // If the update fails, the fetched not-installed state is still stored
                        // below, so the next call checks again.
                        growthStateResult = await ApplicationManager.ScribeWebAPIService?.UpdateGrowthState();
                        if (growthStateResult.IsSuccessful)
                        {
                            growthState = growthStateResult.Value;
                        }
                    }

                    Common.Models.Settings.Instance.GrowthState = growthState;
                }
            }

            // The admins are looked up only when the active organization belongs to a
            // super-organization. Otherwise the response stays null, and the stored admin info is
            // left as it was.
            var superOrganizationId = userResponse.Value.ActiveOrganization?.SuperOrganization?.ID;

            var superOrganizationAdminsResponse =
                superOrganizationId is not null
                    ? await ApplicationManager
                        .ScribeWebAPIService?
                        .FetchSuperOrganizationAdministrators(superOrganizationId)
                    : null;

            // Returns before anything is written, so neither the user, admin info nor policies
            // change in this case.
            if (isCancelable && Common.Models.Settings.Instance.User == null)
            {
                return;
            }

            // Writing the user here is what makes the isLoggedIn check further down true.
            Common.Models.Settings.Instance.User = userResponse.Value;

            if (superOrganizationAdminsResponse?.IsSuccessful == true)
            {
                Common.Models.Settings.Instance.SuperOrganizationAdminInformation =
                    superOrganizationAdminsResponse.Value;
            }

            var organizationPoliciesResult = await ApplicationManager.ScribeWebAPIService?.FetchOrganizationPolicies();

            if (organizationPoliciesResult.IsSuccessful)
            {
                Common.Models.Settings.Instance.OrganizationPolicies = organizationPoliciesResult.Value;
            }

            // Flags are refreshed only after the user, admin info and policies are stored, so they
            // see the newest values.
            ApplicationManager.FlagManagerService?.Refresh();

            // While a recording is running the method stops here, so visibility and the window are
            // not changed during capture.
            var isRecording = ApplicationManager.ManualScribeCaptureService?.State ==
                              ScribeCaptureState.Recording;

            if (isRecording)
            {
                return;
            }

            var isLoggedIn = Common.Models.Settings.Instance.User != null;

            // Only a transition continues. For example, wasLoggedOut true with a user now stored
            // goes on, while wasLoggedOut false returns here.
            if (!(wasLoggedOut && isLoggedIn))
            {
                return;
            }

            ApplicationManager.AgenticCaptureUploadService?.Refresh();

            // Not awaited. The visibility mode is reapplied and any window requested before
            // sign-in is shown, both on the UI thread.
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                ApplyVisibilityMode(ApplicationState.VisibilityMode);
                ShowWindowIfRequestedAfterSignIn();
            });
        }

        /// <summary>
        /// Fire-and-forget wrapper used where the caller does not await, such as ContinueRecording.
        /// The boolean result of the refresh is discarded.
        /// </summary>
        public async void FetchTokenAndBasicData(bool isCancelable = false) =>
            await RefreshTokenAndBasicData(isCancelable);

        /// <summary>
        /// Offers to resume an incomplete scribe from temporary storage, but only when a user is
        /// signed in and the mode is Normal. Any exception is swallowed, and the completed flag is
        /// still set.
        /// </summary>
        public void HandleLaunchActivities()
        {
            if (areLaunchActivitiesCompleted)
            {
                return;
            }

            try
            {
                if (HasUser && !ShouldSuppressLaunchCaptureUi(ApplicationState.VisibilityMode))
                {
                    var scribe = ApplicationManager.ManualScribeCaptureService?.GetIncompleteScribeFromTemporaryStorage();

                    if (scribe != null)
                    {
                        Dispatcher.UIThread.InvokeAsync(async () =>
                        {
                            // Re-checked on the UI thread because the shell may have become busy
                            // after this call was queued.
                            if (ShellViewModel?.IsIdle != true)
                            {
                                return;
                            }

                            // The dialog view model is disposed when the lambda ends, after its
                            // result is known.
                            using var viewModel = new ContinueSavedScribeViewModel(ShellViewModel);

                            if (await viewModel.Show(false, true))
                            {
                                // Passes the stored scribe, with default values for the two ID
                                // arguments.
                                ShellViewModel?.RecordingControls?.StartCapturing(default, default, scribe);
                            }
                        });
                    }
                }

                return;
            }
            catch (Exception)
            {
                return;
            }
            finally
            {
                areLaunchActivitiesCompleted = true;
            }
        }

        /// <summary>
        /// Handles arguments from the initial launch or, when isFromEvent is true, forwarded by
        /// another process. Null or empty arrays are ignored. Telemetry is sent first, then the
        /// single word activate is treated as a user launch. The window is restored for everything
        /// except terminate and update-application, and a recognized command is published last.
        /// </summary>
        public void ProcessArguments(string[] arguments, bool isFromEvent = false)
        {
            if (arguments == null || arguments.Length == 0)
            {
                return;
            }

            EventAggregator.Instance.Publish(new TelemetryLogEvent(
                !isFromEvent ? "app_started_with_command_line_args" : "app_changed_with_command_line_args",
                new Dictionary<string, object>
                {
                    { "args_length", arguments.Length },
                    { "isRecording", ApplicationManager.ManualScribeCaptureService?.IsRunning ?? false },
                    { "args", ApplicationManager.TelemetryService.FormatCommandLineArguments(arguments) }
                }));

            var isAnyExternalCommand = ExternalCommandUtilities.TryGetCommand(arguments, out var externalCommand);

            // externalCommand is null when nothing was parsed, and the null-conditional then keeps
            // both flags false.
            var isTerminateCommand = externalCommand?.Name == "terminate";
            var isUpdateCommand = externalCommand?.Name == "update-application";

            // Requires exactly one argument, compared case-insensitively. For example,
            // ["Activate"] matches, but ["activate", "x"] does not.
            if (arguments.Length == 1 && string.Equals(arguments[0], "activate", StringComparison.OrdinalIgnoreCase))
            {
                HandleUserLaunch();
            }

            if (!isTerminateCommand && !isUpdateCommand)
            {
                // RestoreMainWindow still does nothing outside Normal mode.
                RestoreMainWindow(isFromEvent);
            }

            if (isAnyExternalCommand)
            {
                EventAggregator.Instance.Publish(new ExternalCommandReceivedEvent(externalCommand));
            }
        }

        public void RegisterShellAsMainWindow() => desktopLifetime.MainWindow = Shell;

        public void RequestWindowAfterSignIn() => isWindowRequestedAfterSignIn = true;

        public void Shutdown() => desktopLifetime?.Shutdown();

        /// <summary>
        /// With no user yet, the window is deferred until sign-in. Otherwise it is shown only in
        /// the case ShouldShowWindowOnUserLaunch allows.
        /// </summary>
        internal void HandleUserLaunch()
        {
            if (!HasUser)
            {
                RequestWindowAfterSignIn();
                return;
            }

            var shouldShowWindow = ShouldShowWindowOnUserLaunch(
                ApplicationState.VisibilityMode,
                Common.Models.Settings.Instance.User?.CanRecord == true,
                SystemService.Instance.IsWindows);

            if (!shouldShowWindow)
            {
                return;
            }

            ShowWindowForUserLaunch();
        }

        /// <summary>
        /// Only reopen and URI-open activations reapply the current mode's activation policy. Every
        /// other kind leaves the policy unchanged.
        /// </summary>
        internal static void ReassertActivationPolicy(ActivationKind kind)
        {
            if (kind != ActivationKind.Reopen && kind != ActivationKind.OpenUri)
            {
                return;
            }

            SystemService.Instance.SetActivationPolicy(ApplicationState.VisibilityMode);
        }

        /// <summary>
        /// True only for arguments forwarded from another process while in Normal mode.
        /// RestoreMainWindow passes this value to Restore.
        /// </summary>
        internal static bool ShouldActivateForForwardedArguments(bool isForwardedFromAnotherProcess,
            VisibilityMode visibilityMode)
        {
            if (!isForwardedFromAnotherProcess)
            {
                return false;
            }

            return ShouldShowMainWindow(visibilityMode);
        }

        /// <summary>
        /// For example, Minimal with no user and no silent auth gives true. Any user, or silent
        /// auth being configured, gives false, and Normal or Headless always give false.
        /// </summary>
        internal static bool ShouldPromptSignIn(VisibilityMode mode, bool hasUser,
            bool isSilentAuthenticationConfigured)
        {
            return mode == VisibilityMode.Minimal && !hasUser && !isSilentAuthenticationConfigured;
        }

        internal static bool ShouldShowMainWindow(VisibilityMode mode)
        {
            return mode == VisibilityMode.Normal;
        }

        /// <summary>
        /// For example, Windows in Minimal mode with canRecord true gives true. A false value for
        /// any of those three conditions gives false, including Normal mode on Windows.
        /// </summary>
        internal static bool ShouldShowWindowOnUserLaunch(VisibilityMode mode, bool canRecord, bool isWindows)
        {
            var isTrayOnlyOnWindows = isWindows && mode == VisibilityMode.Minimal;

            return isTrayOnlyOnWindows && canRecord;
        }

        /// <summary>
        /// Launch and capture UI is allowed only in Normal mode. Minimal and Headless suppress it.
        /// </summary>
        internal static bool ShouldSuppressLaunchCaptureUi(VisibilityMode mode)
        {
            return !ShouldShowMainWindow(mode);
        }

        /// <summary>
        /// The sign-in prompt is the shell brought to the front on the UI thread. The method is
        /// virtual, so it can be overridden.
        /// </summary>
        internal virtual void ShowSignInPrompt() => Dispatcher.UIThread.InvokeAsync(() => ShellViewModel?.BringToFront());

        /// <summary>
        /// Does nothing unless the shell reports idle when the dispatched call actually runs.
        /// </summary>
        internal virtual void ShowWindowForUserLaunch() => Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (ShellViewModel?.IsIdle == true)
            {
                ShellViewModel.BringToFront();
            }
        });

        /// <summary>
        /// The flag is cleared before HandleUserLaunch, so the request is consumed once. While no
        /// user exists, the flag stays set for a later call.
        /// </summary>
        internal void ShowWindowIfRequestedAfterSignIn()
        {
            if (!isWindowRequestedAfterSignIn || !HasUser)
            {
                return;
            }

            isWindowRequestedAfterSignIn = false;
            HandleUserLaunch();
        }

        /// <summary>
        /// Runs before every external command. Setting parameters are applied except for terminate
        /// and update-application, the same two commands ProcessArguments skips restoring for.
        /// </summary>
        private void ApplySettingParameters(ExternalCommand command)
        {
            if (command.SettingParameters == null ||
                command.Name == "terminate" ||
                command.Name == "update-application")
            {
                return;
            }

            UpdateSettings(command.SettingParameters);
        }

        /// <summary>
        /// Parses scribeId and recordBeforeActionId from the JSON payload and checks mode, ID and
        /// recording state. It then shows a confirm dialog on the UI thread and starts capturing
        /// into the given scribe if the user accepts. The handler succeeds even when the dialog is
        /// declined.
        /// </summary>
        private async Task<ExternalCommandResult> ContinueRecording(ExternalCommand command)
        {
            // Not awaited, so the checks below use the current settings while the refresh
            // continues in the background.
            FetchTokenAndBasicData();

            var parameters = JsonSerializer.Deserialize<Dictionary<string, string>>(command.Payload);
            // A missing or unparsable ID becomes Guid.Empty. For example, a scribeId of "abc"
            // yields Empty, and the command fails below with "no valid scribeId".
            var scribeID = parameters.TryGetValue("scribeId", out var scribeIdValue) &&
                           Guid.TryParse(scribeIdValue, out var parsedScribeId)
                ? parsedScribeId
                : Guid.Empty;
            // Optional. An Empty value passes through to StartCapturing as default.
            var recordBeforeActionID =
                parameters.TryGetValue("recordBeforeActionId", out var recordBeforeActionIdValue) &&
                Guid.TryParse(recordBeforeActionIdValue, out var parsedRecordBeforeActionId)
                    ? parsedRecordBeforeActionId
                    : Guid.Empty;

            if (ShouldSuppressLaunchCaptureUi(ApplicationState.VisibilityMode))
            {
                return ExternalCommandResult.Failed("launch UI is hidden in this visibility mode");
            }

            if (scribeID == Guid.Empty)
            {
                return ExternalCommandResult.Failed("no valid scribeId");
            }

            if (ApplicationManager.ManualScribeCaptureService?.IsRunning ?? false)
            {
                return ExternalCommandResult.Failed("a recording is currently running");
            }

            // The idle check, the dialog and the capture start all run on the UI thread, and their
            // result is returned from there.
            var result = await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                if (ShellViewModel?.IsIdle != true)
                {
                    return ExternalCommandResult.Failed("the app is not idle");
                }

                if (continueCaptureViewModel != null)
                {
                    return ExternalCommandResult.Failed("a continue-recording dialog is already open");
                }

                continueCaptureViewModel = new ContinueCaptureViewModel(ShellViewModel);

                if (await continueCaptureViewModel.Show(false, false))
                {
                    ShellViewModel?.RecordingControls?.StartCapturing(
                        scribeID,
                        recordBeforeActionID != Guid.Empty ? recordBeforeActionID : default,
                        null
                    );
                }

                // Cleared after the dialog returns, whether or not the user confirmed, so later
                // requests are accepted again.
                continueCaptureViewModel = null;

                return ExternalCommandResult.Succeeded();
            });

            return result;
        }

        /// <summary>
        /// Given to some handlers at registration. It returns true only when the pending list is
        /// empty and does not look at the command itself.
        /// </summary>
        private static bool HasNothingPending(ExternalCommand command,
            IReadOnlyList<ExternalCommand> pendingCommands) => pendingCommands.Count == 0;

        private void InitializeBackgroundTasks() => ApplicationManager.AgenticCaptureUploadService?.Refresh();

        /// <summary>
        /// The fetch at the end covers silent authentication that already finished before the
        /// AuthenticatedEvent subscription existed.
        /// </summary>
        private void InitializeSubscriptions()
        {
            EventAggregator.Instance.Subscribe<ApplicationStateChangedEvent>(OnApplicationStateChangedEvent);
            EventAggregator.Instance.Subscribe<SettingChangedEvent>(OnSettingChangedEvent);
            EventAggregator.Instance.Subscribe<AuthenticatedEvent>(OnAuthenticatedEvent);

            // Each forwarded message is split on spaces and handled as arguments by
            // OnProcessCommunicationMessage.
            ApplicationManager.ProcessCommunicationService?.Start(OnProcessCommunicationMessage);

            if (ApplicationManager.ScribeAuthenticationService is { IsSilentAuthenticationConfigured: true,
                    HasAuthenticated: true })
            {
                // Not awaited.
                FetchBasicData();
            }
        }

        private void PromptSignIn(string trigger)
        {
            EventAggregator.Instance.Publish(new TelemetryLogEvent("sign_in_prompt_shown",
                new Dictionary<string, object>
                {
                    { "trigger", trigger }
                }));

            ShowSignInPrompt();
        }

        /// <summary>
        /// Returns false without contacting the service when there is no auth service, no stored
        /// refresh token, or a running recording. Otherwise it refreshes the access token and, only
        /// on success, fetches basic data and returns true.
        /// </summary>
        private async Task<bool> RefreshTokenAndBasicData(bool isCancelable = false)
        {
            var service = ApplicationManager.ScribeAuthenticationService;

            if (service == null)
            {
                return false;
            }

            if (string.IsNullOrEmpty(Common.Models.Settings.Instance.Refresh) ||
                (ApplicationManager.ManualScribeCaptureService?.IsRunning ?? false))
            {
                return false;
            }

            var result = await service.RefreshAccessToken();

            if (result?.IsSuccessful != true)
            {
                return false;
            }

            await FetchBasicData(isCancelable);

            return true;
        }

        /// <summary>
        /// Maps command names to handlers, with ApplySettingParameters running before each one.
        /// refresh-entitlements is registered with a factory that builds a handler from a refresh
        /// callback and a user check.
        /// </summary>
        private void RegisterCommands()
        {
            var service = ApplicationManager.ExternalCommandService;

            // Without an external-command service, no handlers are registered at all.
            if (service == null)
            {
                return;
            }

            service.SetBeforeRun(ApplySettingParameters);
            service.Register("continue-recording", ContinueRecording, HasNothingPending);
            service.Register("refresh-entitlements", () => new RefreshEntitlementsCommandHandler(
                () => RefreshTokenAndBasicData(),
                () => HasUser));
            service.Register("start", Start, HasNothingPending);
            service.Register("terminate", Terminate);
            service.Register("update-application", UpdateApplication, HasNothingPending);
        }

        /// <summary>
        /// Skips entirely outside Normal mode. Otherwise it restores the shell on the UI thread,
        /// only if idle, and activates it when the arguments came from another process.
        /// </summary>
        private void RestoreMainWindow(bool isFromEvent)
        {
            if (ShouldSuppressLaunchCaptureUi(ApplicationState.VisibilityMode))
            {
                LoggingService.Instance.Debug("Suppressing launch capture UI for the current visibility mode.");
                return;
            }

            Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (ShellViewModel?.IsIdle == true)
                {
                    var forwardedFromAnotherProcess =
                        ShouldActivateForForwardedArguments(isFromEvent, ApplicationState.VisibilityMode);

                    if (forwardedFromAnotherProcess)
                    {
                        LoggingService.Instance.Debug("Activating after another process forwarded arguments.");
                    }

                    ShellViewModel?.Restore(forwardedFromAnotherProcess);
                }
            });
        }

        /// <summary>
        /// Has no effect unless the application's DataContext is an ApplicationViewModel.
        /// </summary>
        private static void SetTrayVisible(bool isVisible)
        {
            if (Application.Current?.DataContext is ApplicationViewModel application)
            {
                application.SystemTray.IsTrayVisible = isVisible;
            }
        }

        /// <summary>
        /// Gathers the current inputs for the static overload and logs the decision together with
        /// those inputs.
        /// </summary>
        private bool ShouldPromptSignIn(VisibilityMode mode)
        {
            var silentAuthConfigured = ApplicationManager.ScribeAuthenticationService?.IsSilentAuthenticationConfigured
                                       ?? false;

            var shouldPrompt = ShouldPromptSignIn(mode, HasUser, silentAuthConfigured);

            LoggingService.Instance.Debug(
                $"Sign-in prompt: {shouldPrompt} (mode {mode}, signed in {HasUser}, silent auth {silentAuthConfigured}).");

            return shouldPrompt;
        }

        /// <summary>
        /// Reports success even when the refresh returned false.
        /// </summary>
        private async Task<ExternalCommandResult> Start(ExternalCommand command)
        {
            await RefreshTokenAndBasicData();

            return ExternalCommandResult.Succeeded();
        }

        /// <summary>
        /// Shuts down the UI dispatcher and reports success immediately, without awaiting anything.
        /// </summary>
        private Task<ExternalCommandResult> Terminate(ExternalCommand command)
        {
            Dispatcher.UIThread.InvokeShutdown();

            return Task.FromResult(ExternalCommandResult.Succeeded());
        }

        /// <summary>
        /// The mere presence of a silent key enables a silent update, whatever its value. For
        /// example, {"silent":"false"} still counts as silent.
        /// </summary>
        private async Task<ExternalCommandResult> UpdateApplication(ExternalCommand command)
        {
            var parameters = JsonSerializer.Deserialize<Dictionary<string, string>>(command.Payload);
            var isSilent = parameters.ContainsKey("silent");

            await Dispatcher.UIThread.InvokeAsync(() => ShellViewModel?.RequestUpdate(isSilent));

            return ExternalCommandResult.Succeeded();
        }

        /// <summary>
        /// Tenant URLs are applied first. The refresh token comes from t and the task ID from
        /// taskId, and each is stored only when its key is present, so absent keys leave stored
        /// values unchanged.
        /// </summary>
        private void UpdateSettings(IReadOnlyDictionary<string, string> queryParameters)
        {
            UpdateSingleTenantUrls(queryParameters);

            if (queryParameters.TryGetValue("t", out var refresh))
            {
                Common.Models.Settings.Instance.Refresh = refresh;
            }

            if (queryParameters.TryGetValue("taskId", out var taskId))
            {
                Common.Models.Settings.Instance.TaskID = taskId;
            }
        }

        /// <summary>
        /// Custom URLs are stored only when both frontend and backend URLs are given and each
        /// differs from its built-in default. Otherwise stored single-tenant URLs are cleared.
        /// Because this runs for every command with setting parameters, a command carrying none of
        /// these keys clears them too. For example, frontendurl alone gives null.
        /// </summary>
        private void UpdateSingleTenantUrls(IReadOnlyDictionary<string, string> queryParameters)
        {
            var frontendUrlKey = "frontendurl";
            var backendUrlKey = "backendurl";
            var agenticCaptureUrlKey = "agenticcaptureurl";
            var authUrlKey = "authurl";

            var frontendUrl = queryParameters.GetValueOrDefault(frontendUrlKey);
            var backendUrl = queryParameters.GetValueOrDefault(backendUrlKey);
            var agenticCaptureUrl = queryParameters.GetValueOrDefault(agenticCaptureUrlKey);
            var authUrl = queryParameters.GetValueOrDefault(authUrlKey);

            const string defaultFrontend = "https://app.example/";
            const string defaultBackend = "https://api.app.example/api/";

            var hasCustomConfig = frontendUrl != null &&
                                  frontendUrl != defaultFrontend &&
                                  backendUrl != null &&
                                  backendUrl != defaultBackend;

            // The optional agentic capture and auth URLs may be null in the stored object.
            if (hasCustomConfig)
            {
                Common.Models.Settings.Instance.SingleTenantUrls = new SingleTenantUrls(
                    backendUrl,
                    frontendUrl,
                    null)
                {
                    AgenticCaptureUrl = agenticCaptureUrl,
                    AuthUrl = authUrl
                };

                // Logs the parsed URLs, including any null optional ones.
                EventAggregator.Instance.Publish(new TelemetryLogEvent("single_tenant_urls_parsed",
                    new Dictionary<string, object>
                    {
                        { "backendUrl", backendUrl },
                        { "frontendUrl", frontendUrl },
                        { "agenticCaptureUrl", agenticCaptureUrl },
                        { "authUrl", authUrl }
                    }));
            }
            else
            {
                Common.Models.Settings.Instance.SingleTenantUrls = null;
            }
        }

        #region Event handlers

        /// <summary>
        /// Only VisibilityMode changes are handled. The mode is read again on the UI thread, so the
        /// latest value is applied.
        /// </summary>
        private void OnApplicationStateChangedEvent(ApplicationStateChangedEvent args)
        {
            if (args.Property != "VisibilityMode")
            {
                return;
            }

            Dispatcher.UIThread.InvokeAsync(() => ApplyVisibilityMode(ApplicationState.VisibilityMode));
        }

        /// <summary>
        /// Only silent-authentication setups fetch data here, and the fetch is not awaited.
        /// </summary>
        private void OnAuthenticatedEvent(AuthenticatedEvent args)
        {
            if (ApplicationManager.ScribeAuthenticationService?.IsSilentAuthenticationConfigured == true)
            {
                FetchBasicData();
            }
        }

        /// <summary>
        /// Splits on single spaces, so an argument containing spaces becomes several entries, and
        /// repeated spaces produce empty ones.
        /// </summary>
        private void OnProcessCommunicationMessage(string message) =>
            ProcessArguments(message.Split(" "), true);

        /// <summary>
        /// Changes to the user, admin info, policies or token all refresh flags. When silent auth
        /// is configured and the user is cleared, a token refresh is also started, not awaited.
        /// </summary>
        private void OnSettingChangedEvent(SettingChangedEvent args)
        {
            var isSilentAuthenticationConfigured =
                ApplicationManager.ScribeAuthenticationService?.IsSilentAuthenticationConfigured == true;

            if (args.Name == nameof(Common.Models.Settings.User) ||
                args.Name == nameof(Common.Models.Settings.SuperOrganizationAdminInformation) ||
                args.Name == nameof(Common.Models.Settings.OrganizationPolicies))
            {
                ApplicationManager.FlagManagerService?.Refresh();

                if (isSilentAuthenticationConfigured && args.Name == nameof(Common.Models.Settings.User) &&
                    Common.Models.Settings.Instance.User == null)
                {
                    ApplicationManager.ScribeAuthenticationService?.RefreshAccessToken();
                }

                return;
            }

            if (args.Name == nameof(Common.Models.Settings.Token))
            {
                ApplicationManager.FlagManagerService?.Refresh();
            }
        }

        #endregion
    }
}
