/*
 * Names of external commands. All but Terminate reuse the DeepLinks path constants, so a deep link
 * path and its command name are the same string.
 */
namespace Scribe.Common.Models.ExternalCommands;

public static class ExternalCommandNames
{
    public const string ContinueRecording = DeepLinks.ContinueRecording.Path;
    public const string RefreshEntitlements = DeepLinks.RefreshEntitlements.Path;
    public const string Start = DeepLinks.Start.Path;
    public const string Terminate = "terminate";
    public const string UpdateApplication = DeepLinks.UpdateApplication.Path;
}
