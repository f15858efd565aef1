using Scribe.Common;
using Scribe.Common.Models;
using Scribe.Common.Models.WebAPI;
using Scribe.Common.Services;

namespace Scribe.Tests;

public class WarningsTests : TestBase
{
    [Fact]
    public void StandInDownShowsTheConnectivityBannerWhichCollapsesWhenItIsBack()
    {
        Ui(async () =>
        {
            UseBackend();
            StartShell();
            var warnings = ViewModel.Warnings;
            Assert.False(warnings.IsConnectivityIssue);

            // Nothing answers on the discard port.
            Settings.Instance.SingleTenantUrls = new SingleTenantUrls("http://127.0.0.1:9/api/", "http://127.0.0.1:9/", "Local");
            Configuration.InternetCheckUrl = "http://127.0.0.1:9/ip";
            await ApplicationManager.ScribeWebAPIService!.CheckAvailability();

            await WaitUntil(() => warnings.IsConnectivityIssue);
            Assert.True(warnings.IsVisible);
            Assert.False(warnings.IsScribeAPIAvailable);
            Assert.False(warnings.IsInternetAvailable);
            Assert.True(warnings.IsS3Available);
            // The banner stays collapsed even while there is an issue, until the toggle expands
            // it.
            Assert.False(warnings.IsConnectivityBannerVisible);

            warnings.ToggleConnectivityBannerCommand.Execute(null);
            Assert.True(warnings.IsConnectivityBannerVisible);
            warnings.ViewFirewallGuideCommand.Execute(null);
            await WaitUntil(() => OpenedUrls().Any(i => i.EndsWith("/firewall-settings")));

            Settings.Instance.SingleTenantUrls = new SingleTenantUrls(Backend.Url + "api/", Backend.Url, "Local");
            Configuration.InternetCheckUrl = Backend.Url + "ip";
            await ApplicationManager.ScribeWebAPIService!.CheckAvailability();
            await WaitUntil(() => !warnings.IsConnectivityIssue);
            Assert.False(warnings.IsConnectivityBannerVisible);
        });
    }
}
