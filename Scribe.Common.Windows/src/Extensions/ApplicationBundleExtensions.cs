/*
 * Builds "vendor__app" bundle identifiers from file version info: the vendor is the company name
 * and the app is the normalized original filename. When that info is empty or unreadable, it falls
 * back to publisher and display name, or to the process name.
 */
using Scribe.Common.Services;
using Scribe.Common.Utilities;
using System.Diagnostics;

namespace Scribe.Common.Windows.Extensions;

public static class ApplicationBundleExtensions
{
private const string BundleSeparator = "__";

public static string BuildApplicationBundle(string exePath,
string? publisher = null,
string? displayName = null)
{
if (!string.IsNullOrEmpty(exePath))
{
try
{
var info = FileVersionInfo.GetVersionInfo(exePath);

// Vendor order is company name, then publisher, then display name; if all are empty, the result
// begins with the separator.
var vendor = !string.IsNullOrEmpty(info.CompanyName)
? info.CompanyName
: publisher ?? displayName;

var app = string.IsNullOrEmpty(info.OriginalFilename)
? Path.GetFileName(exePath)
: info.OriginalFilename;

return vendor + BundleSeparator + ApplicationBundleUtilities.NormalizeBundleComponent(app);
}
catch
{
// Fallback below
}
}

// Reached when exePath is empty or reading its version info throws.
var normalizedName = ApplicationBundleUtilities.NormalizeBundleComponent(displayName);

if (string.IsNullOrEmpty(publisher))
{
return normalizedName;
}

return publisher + BundleSeparator + normalizedName;
}

public static string GetApplicationBundle(this Process process)
{
// The process name is the default for both parts and is kept when version info is missing or
// unreadable.
var vendor = process.ProcessName;
var app = process.ProcessName;
try
{
var info = process?.MainModule?.FileVersionInfo;
if(info != null)
{
if(!string.IsNullOrEmpty(info.CompanyName))
vendor = info.CompanyName;
if(!string.IsNullOrEmpty(info.OriginalFilename))
app = info.OriginalFilename;
}
}
catch (Exception ex)
{
LoggingService.Instance.Warning("Could not determine application bundle.", exception: ex);
}

return vendor + BundleSeparator + ApplicationBundleUtilities.NormalizeBundleComponent(app);
}

public static (string? appName, string? appBundle) GetApplicationNameAndBundle(this Process process)
{
try
{
var info = process?.MainModule?.FileVersionInfo;
if(info != null)
{
return (info.FileDescription, GetApplicationBundle(process));
}
}
catch (Exception ex)
{
LoggingService.Instance.Warning("Could not determine application name or bundle.", exception: ex);
}

// Both are null when version info is missing or reading it throws.
return (null, null);
}
}
