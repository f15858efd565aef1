/*
 * Fixed executable file names for the keep-alive launcher and main application.
 */
namespace Scribe.Common.Windows.Utilities;

public static class WindowsApplicationFileNames
{
public const string KeepAliveLauncher = "ScribeKeepAliveLauncher.exe";
public const string ScribeApplication = "Scribe for Windows.exe";
}
