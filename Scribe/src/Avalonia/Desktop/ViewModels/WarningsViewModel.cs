/*
 * Drives warning banners about network reachability and about Scribe running without administrator
 * rights. Availability data arrives once from the web API service in the constructor and
 * afterwards through aggregator events, and every update goes through
 * UpdateWebServiceAvailability. That method sets three reachability flags and notifies the
 * computed properties that depend on them. Commands toggle each banner or open a help page, and
 * Dispose undoes the subscriptions made in the constructor.
 */
using System;
using System.Windows.Input;
using Avalonia.Threading;
using ReactiveUI;
using Scribe.Avalonia.Desktop.Services;
using Scribe.Common;
using Scribe.Common.Events;
using Scribe.Common.Models.WebAPI;
using Scribe.Common.Services;

namespace Scribe.Avalonia.Desktop.ViewModels;

public class WarningsViewModel : ParentViewModel, IDisposable
{
    private bool isInternetAvailable;

    private bool isS3Available;

    private bool isScribeAPIAvailable;

    private bool isConnectivityBannerVisible;

    private bool isLimitedInstallationBannerVisible;

    public string ConnectivityMessage => TranslationService.Instance.GetTranslatedValue("Your IT admin may need to update firewall settings to allow Scribe.");

    /// <summary>
    /// True when any one of the three services is unreachable. For example, internet up and API up
    /// but S3 down gives true.
    /// </summary>
    public bool IsConnectivityIssue => !IsInternetAvailable || !IsS3Available || !IsScribeAPIAvailable;

    public bool IsConnectivityBannerVisible
    {
        get
        {
            return isConnectivityBannerVisible;
        }
        set
        {
            this.RaiseAndSetIfChanged(ref isConnectivityBannerVisible, value);
        }
    }

    public bool IsLimitedInstallationBannerVisible
    {
        get
        {
            return isLimitedInstallationBannerVisible;
        }
        set
        {
            this.RaiseAndSetIfChanged(ref isLimitedInstallationBannerVisible, value);
        }
    }

    public bool IsInternetAvailable
    {
        get
        {
            return isInternetAvailable;
        }
        set
        {
            this.RaiseAndSetIfChanged(ref isInternetAvailable, value);
        }
    }

    /// <summary>
    /// Limited only when Scribe is neither installed as administrator nor currently running as
    /// administrator; either one alone clears it.
    /// </summary>
    public bool IsLimitedInstallation => !SystemService.Instance.IsInstalledAsAdministrator && !SystemService.Instance.IsRunningAsAdministrator;

    public bool IsS3Available
    {
        get
        {
            return isS3Available;
        }
        set
        {
            this.RaiseAndSetIfChanged(ref isS3Available, value);
        }
    }

    public bool IsScribeAPIAvailable
    {
        get
        {
            return isScribeAPIAvailable;
        }
        set
        {
            this.RaiseAndSetIfChanged(ref isScribeAPIAvailable, value);
        }
    }

    /// <summary>
    /// Computed with no backing field, so change notifications for it are raised by hand in
    /// UpdateWebServiceAvailability and OnPropertyChanging.
    /// </summary>
    public bool IsVisible => IsConnectivityIssue || IsLimitedInstallation;

    public string LimitedInstallationMessage => TranslationService.Instance.GetTranslatedValue("Need to capture privileged applications? Install Scribe in the Program Files directory or run it in admin mode.");

    public ICommand ViewFirewallGuideCommand { get; }

    public ICommand VisitLimitedInstallationFAQCommand { get; }

    public ICommand ToggleConnectivityBannerCommand { get; }

    public ICommand ToggleLimitedInstallationBannerCommand { get; }

    public WarningsViewModel(ShellViewModel parent)
        : base(parent)
    {
        ViewFirewallGuideCommand = ReactiveCommand.Create(ViewFirewallGuide);
        VisitLimitedInstallationFAQCommand = ReactiveCommand.Create(VisitLimitedInstallationFAQ);
        ToggleConnectivityBannerCommand = ReactiveCommand.Create(ToggleConnectivityBanner);
        ToggleLimitedInstallationBannerCommand = ReactiveCommand.Create(ToggleLimitedInstallationBanner);
        // The aggregator now holds this handler until Dispose unsubscribes it.
        EventAggregator.Instance.Subscribe<WebServiceAvailabilityEvent>(OnWebServiceAvailabilityEvent);
        base.PropertyChanging += OnPropertyChanging;
        // Seeds the flags from the current service state so the view is correct before any event
        // arrives; with no service, the default availability value is used.
        UpdateWebServiceAvailability(ApplicationManager.ScribeWebAPIService?.Availability ?? default(WebServiceAvailability));
    }

    public void Dispose()
    {
        EventAggregator.Instance.Unsubscribe<WebServiceAvailabilityEvent>(OnWebServiceAvailabilityEvent);
        base.PropertyChanging -= OnPropertyChanging;
    }

    internal void UpdateWebServiceAvailability(WebServiceAvailability availability)
    {
        IsInternetAvailable = availability.InternetAvailable;
        IsScribeAPIAvailable = availability.IsAPIAvailable;
        IsS3Available = availability.IsS3Available;
        // The banner is only ever hidden here, never shown; showing it is left to the toggle
        // command.
        if (!IsConnectivityIssue)
        {
            IsConnectivityBannerVisible = false;
        }
        // Both properties are computed from the flags, so bindings learn of the new values only
        // through these explicit notifications.
        this.RaisePropertyChanged("IsVisible");
        this.RaisePropertyChanged("IsConnectivityIssue");
    }

    private void ViewFirewallGuide()
    {
        EventAggregator.Instance.Publish(new TelemetryLogEvent("open_connectivity_faq_clicked"));
        SystemService.Instance.LaunchUrl("https://support.example/hc/en-us/articles/firewall-settings");
    }

    private void VisitLimitedInstallationFAQ()
    {
        EventAggregator.Instance.Publish(new TelemetryLogEvent("open_connectivity_faq_clicked"));
        SystemService.Instance.LaunchUrl("https://docs.example/shared/installing-for-all-users");
    }

    private void ToggleConnectivityBanner()
    {
        IsConnectivityBannerVisible = !IsConnectivityBannerVisible;
    }

    private void ToggleLimitedInstallationBanner()
    {
        IsLimitedInstallationBannerVisible = !IsLimitedInstallationBannerVisible;
    }

    /// <summary>
    /// Each time any other property is about to change, this raises a change notification for
    /// IsVisible. It fires before the new value is stored.
    /// </summary>
    private void OnPropertyChanging(object? sender, System.ComponentModel.PropertyChangingEventArgs e)
    {
        if (e.PropertyName != "IsVisible")
        {
            this.RaisePropertyChanged("IsVisible");
        }
    }

    private void OnWebServiceAvailabilityEvent(WebServiceAvailabilityEvent args)
    {
        // Availability events may be published off the UI thread, so the update is marshalled
        // there because the setters raise binding notifications.
        Dispatcher.UIThread.InvokeAsync(delegate
        {
            UpdateWebServiceAvailability(args.Availability);
        });
    }
}
