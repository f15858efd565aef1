/*
 * Holds the string constants for deep links: the custom URI scheme, one nested class per command
 * path, and the query parameter names used with those paths.
 */
namespace Scribe.Common;

public static class DeepLinks
{
    public const string Scheme = "selvorio://";

    public static class ContinueRecording
    {
        /// <summary>
        /// The Path constants here are reused as ExternalCommandNames values, so changing one also
        /// renames the matching external command.
        /// </summary>
        public const string Path = "continue-recording";
        public const string ScribeIdParameter = "scribeId";
        public const string RecordBeforeActionIdParameter = "recordBeforeActionId";
    }

    public static class Parameters
    {
        public const string AgenticCaptureUrl = "agenticcaptureurl";
        public const string AuthUrl = "authurl";
        public const string BackendUrl = "backendurl";
        public const string FrontendUrl = "frontendurl";
        public const string RefreshToken = "t";
        public const string TaskId = "taskId";
    }

    public static class RefreshEntitlements
    {
        public const string Path = "refresh-entitlements";
    }

    public static class Start
    {
        public const string Path = "start";
    }

    public static class UpdateApplication
    {
        public const string Path = "update-application";
        public const string SilentParameter = "silent";
    }
}
