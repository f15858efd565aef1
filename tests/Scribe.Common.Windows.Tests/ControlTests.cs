using Scribe.Common.Models;
using Scribe.Common.Windows.Extensions;
using Scribe.Common.Windows.Services;
using Scribe.Common.Windows.Utilities;

namespace Scribe.Common.Windows.Tests;

public class ControlTests : TestBase
{
    [Fact]
    public void BrowsersAreKnownByTheirBundleIds()
    {
        Directory.CreateDirectory(DataPath);
        var chrome = Path.Combine(DataPath, "CHROME.EXE");
        // An upper-case name with no version resource, whose bundle must still match the known
        // browser id.
        File.WriteAllText(chrome, "not a Windows executable");
        var service = new WindowsControlCaptureService();

        // Without version data the publisher names the vendor and the file name the app.
        var bundle = ApplicationBundleExtensions.BuildApplicationBundle(chrome, "Google LLC");

        Assert.Equal(WindowsBrowserBundles.Chrome, bundle);
        Assert.True(service.IsBrowser(bundle));
        // Only exact bundle ids count; a raw file name with its extension does not.
        Assert.True(service.IsBrowser("Microsoft Corporation__msedge"));
        Assert.False(service.IsBrowser("Google LLC__chrome.exe"));
        Assert.False(service.IsBrowser(null));
        // An empty path falls back to the third argument, which is trimmed, lower-cased and
        // stripped of .exe. Publisher and name are joined with "__".
        Assert.Equal("Contoso__notes", ApplicationBundleExtensions.BuildApplicationBundle(string.Empty, "Contoso", " Notes.EXE "));
        // With no publisher, the bundle is the name alone.
        Assert.Equal("notes", ApplicationBundleExtensions.BuildApplicationBundle(null, null, "Notes.exe"));
    }

    [Fact]
    public void AddressBarIsTheFirstEditOutsideThePageWithinTheDepth()
    {
        // An edit inside the document belongs to the page and must be skipped.
        var page = new Node(UIAutomation.DocumentControlTypeId, new Node(UIAutomation.EditControlTypeId));
        var addressBar = new Node(UIAutomation.EditControlTypeId);
        // The address bar sits three levels below the window, so a depth of 2 misses it.
        var window = new Node(50032, new Node(50033, page), new Node(50033, new Node(50021, addressBar)));

        Assert.Same(addressBar, UIAutomation.FindAddressBar(window, i => i.Children, i => i.Type, 3));
        Assert.Null(UIAutomation.FindAddressBar(window, i => i.Children, i => i.Type, 2));
        Assert.Equal("Document", UIAutomation.GetControlTypeName(UIAutomation.DocumentControlTypeId));
        Assert.Null(UIAutomation.GetControlTypeName(1));
        // Bounds are truncated to whole pixels, so 10.4 becomes 10. All-zero bounds give no
        // rectangle.
        Assert.Equal(new Rectangle(10, 20, 30, 40), UIAutomation.ToRectangle(new[] { 10.4, 20.0, 30.0, 40.0 }));
        Assert.Null(UIAutomation.ToRectangle(new[] { 0.0, 0.0, 0.0, 0.0 }));
    }

    [Fact]
    public void FocusCountsOnlyInsideTheSourceInACapturedApplication()
    {
        var screen = new ScreenCaptureSource(new Screen { Bounds = new Rectangle(0, 0, 1920, 1080) });
        var field = new ControlContext { ApplicationBundle = "Contoso__notes", ControlBounds = new Rectangle(100, 100, 200, 20) };

        // The predicate decides whether the application is captured.
        Assert.True(WindowsControlCaptureService.IsFocusCaptured(field, screen, bundle => bundle == "Contoso__notes"));
        Assert.False(WindowsControlCaptureService.IsFocusCaptured(field, screen, bundle => bundle != "Contoso__notes"));
        // x 2000 lies past the 1920-wide screen, so focus is not captured even without a bundle
        // filter.
        Assert.False(WindowsControlCaptureService.IsFocusCaptured(new ControlContext { ControlBounds = new Rectangle(2000, 100, 200, 20) }, screen, null));
    }

    private sealed class Node(int type, params Node[] children)
    {
        public Node[] Children { get; } = children;

        public int Type { get; } = type;
    }
}
