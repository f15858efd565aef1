/*
 * Builds a display name and a vendor-plus-filename identifier for a running process from its main
 * module's version info. If that info is missing or can't be read, it logs a warning and falls
 * back to null values or the process name.
 */
using System.Diagnostics;
using Scribe.Common.Services;

namespace Scribe.Common.Windows.Extensions;

public static class ProcessExtensions {
    public static (string? applicationName, string applicationBundle) GetApplicationNameAndBundle(this Process process) {
        try {
            var fileVersionInfo = process?.MainModule?.FileVersionInfo;
            if(fileVersionInfo != null) {
                return (fileVersionInfo.FileDescription, ProcessExtensions.GetApplicationBundle(process));
            }
        }
        catch(Exception exception) {
            LoggingService.Instance.Warning($"Could not determine application name or bundle.", exception: exception);
        }
        // Reached when version info is missing or reading it threw; both tuple elements come back
        // null, and the null-forgiving operator silences the non-nullable bundle type.
        return (null, null)!;
    }
    
    public static string GetApplicationBundle(this Process process) {
        // The process name seeds both parts, so each one stays as this fallback when its version
        // field is empty or the module can't be read.
        var vendor = process.ProcessName;
        var originalFilename = process.ProcessName;
        try {
            var fileVersionInfo = process?.MainModule?.FileVersionInfo;
            if(fileVersionInfo != null) {
                if(!string.IsNullOrEmpty(fileVersionInfo.CompanyName)) {
                    vendor = fileVersionInfo.CompanyName;
                }
                if(!string.IsNullOrEmpty(fileVersionInfo.OriginalFilename)) {
                    originalFilename = fileVersionInfo.OriginalFilename;
                }
            }
        }
        catch(Exception exception) {
            LoggingService.Instance.Warning($"Could not determine application bundle.", exception: exception);
        }
        // Example: CompanyName "Vendor" and OriginalFilename "editor.exe" give
        // "Vendor__editor.exe"; with neither set, process "notepad" gives "notepad__notepad".
        return $"{vendor}__{originalFilename}";
    }
}
