/*
 * decides whether a remote request for a diagnostics report should be honored, gathers the user's
 * email and the session log, and sends them; it also sends reports the user starts.
 * InitializeAsync subscribes handlers for changes to the requested timestamp, the user setting,
 * and the start of a session log; each handler, and InitializeAsync itself, runs
 * HonorRemoteRequestAsync on the thread pool. That method needs a request within a day of now and
 * newer than the last honored timestamp, and publishes a deferral event whenever it cannot send
 * yet. The last honored timestamp is cached in lastHonored, backed by a file and guarded by
 * syncObject, and it is saved before sending, so a saved request is not sent again. Sending tries
 * an upload first and falls back to email when uploading cannot work or is refused with certain
 * status codes
 */
using Scribe.Common.Events;
using Scribe.Common.Extensions;
using Scribe.Common.Models;
using Scribe.Common.Models.WebAPI;
using Scribe.Common.Models.WebAPI.Requests;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Scribe.Common.Services
{
    /// <summary>
    /// a single instance is exposed through Instance and the constructor is private, so lastHonored
    /// and the subscriptions belong to that one object
    /// </summary>
    public class SessionLogReportService
    {
        /// <summary>
        /// held while lastHonored is loaded, compared and saved, but released while the email and
        /// session log are gathered and during the send
        /// </summary>
        readonly object syncObject=new object();

        /// <summary>
        /// reasons appear after a semicolon in the debug line and as the reason field of the
        /// deferral telemetry
        /// </summary>
        internal const string EmptySessionLogReason="the session log is empty";
        internal const string NobodyLoggedInReason="nobody is logged in";
        /// <summary>
        /// trigger values are sent as the trigger metadata of each report
        /// </summary>
        internal const string RemoteTrigger="remote";
        internal const string UnbankableRequestReason="the request could not be banked";
        internal const string UnreadableLastHonoredReason="the last honored request could not be read";
        internal const string UnreadableSessionLogReason="the session log could not be read";
        internal const string UserTrigger="user";

        /// <summary>
        /// file under local application data holding the last honored request timestamp as
        /// invariant-culture integer text
        /// </summary>
        const string Filename="Diagnostics Report Request";
        /// <summary>
        /// a request counts as live only within this window on either side of now
        /// </summary>
        static readonly TimeSpan MaxRequestAge=TimeSpan.FromHours(24);

        /// <summary>
        /// seconds since the Unix epoch; null means not loaded yet or unreadable, and 0 means no
        /// file exists, so nothing has been honored
        /// </summary>
        long? lastHonored;

        /// <summary>
        /// loads lazily under the lock, so reading this can touch the file; it stays null if the
        /// file could not be read
        /// </summary>
        internal long? LastHonored
        {
            get
            {
                lock(syncObject)
                {
                    LoadLastHonored();

                    return lastHonored;
                }
            }
        }

        internal string RequestPath => Path.Combine(SystemService.Instance.LocalApplicationDataPath,Filename);

        SessionLogReportService()
        {
        }

        /// <summary>
        /// each handler is removed before it is added, so a second call does not stack another
        /// subscription on top of the first
        /// </summary>
        public Task InitializeAsync()
        {
            EventAggregator.Instance.Unsubscribe<ClientControlResolverChangedEvent>(OnClientControlResolverChanged);
            EventAggregator.Instance.Unsubscribe<SessionLogStartedEvent>(OnSessionLogStarted);
            EventAggregator.Instance.Unsubscribe<SettingChangedEvent>(OnSettingChanged);

            EventAggregator.Instance.Subscribe<ClientControlResolverChangedEvent>(OnClientControlResolverChanged);
            EventAggregator.Instance.Subscribe<SessionLogStartedEvent>(OnSessionLogStarted);
            EventAggregator.Instance.Subscribe<SettingChangedEvent>(OnSettingChanged);

            // checks right away so a request already pending at startup is handled without waiting
            // for an event
            return Task.Run(HonorRemoteRequestAsync);
        }

        public async Task<Result<bool>> SendAsync(string logs,string email,string description)
        {
            return await SendAsync(logs,email,description,UserTrigger);
        }

        /// <summary>
        /// a null machine id counts as Guid.Empty, so both a token and a non-empty id are needed
        /// </summary>
        internal static bool CanUpload(string accessToken,Guid? installationID)
        {
            return !string.IsNullOrEmpty(accessToken) && installationID.GetValueOrDefault() != Guid.Empty;
        }

        /// <summary>
        /// joins the two with a blank line, so ("a","b") gives "a", two newlines, then "b"; when
        /// either is null or empty the other comes back unchanged, so (null,null) returns null
        /// </summary>
        internal static string ComposeLogs(string logs,string diagnostics)
        {
            if(string.IsNullOrEmpty(diagnostics))
                return logs;

            if(string.IsNullOrEmpty(logs))
                return diagnostics;

            return logs + Environment.NewLine + Environment.NewLine + diagnostics;
        }

        /// <summary>
        /// clearing the cache makes the next load go back to the file
        /// </summary>
        internal void ForgetLastHonored()
        {
            lock(syncObject)
            {
                lastHonored=null;
            }
        }

        internal async Task HonorRemoteRequestAsync()
        {
            try
            {
                // seconds since the Unix epoch; 0 or a negative value means no request and is
                // rejected by IsLiveRequest
                long requestedAt=ApplicationState.ClientControl.DiagnosticsReportRequestedAt;

                if(!IsLiveRequest(requestedAt,DateTime.UtcNow,MaxRequestAge))
                    return;

                bool lastHonoredUnreadable;
                string email;
                ISessionLoggingService sessionLoggingService;
                string sessionLog;
                bool wasSaved;
                Result<bool> result;
                Dictionary<string,object> metadata;

                // this first pass only decides whether there is work; the lock is dropped before
                // the slower gathering below
                lock(syncObject)
                {
                    LoadLastHonored();

                    // null after loading means the file existed but could not be read or parsed
                    lastHonoredUnreadable=!lastHonored.HasValue;

                    if(!lastHonoredUnreadable && !ShouldHonor(requestedAt,lastHonored.Value,DateTime.UtcNow,MaxRequestAge))
                        return;
                }

                // without the record there is no way to tell whether this request was already
                // sent, so it defers instead of sending
                if(lastHonoredUnreadable)
                {
                    AnnounceDeferral(requestedAt,UnreadableLastHonoredReason);
                    return;
                }

                email=Settings.Instance.User?.Email;

                if(string.IsNullOrWhiteSpace(email))
                {
                    AnnounceDeferral(requestedAt,NobodyLoggedInReason);
                    return;
                }

                sessionLoggingService=LoggingService.Instance.SessionLoggingService;

                // a missing logging service and a failed read both defer with the same reason
                if(sessionLoggingService == null || !sessionLoggingService.TryGetSessionLog(out sessionLog))
                {
                    AnnounceDeferral(requestedAt,UnreadableSessionLogReason);
                    return;
                }

                // SessionLoggingService returns an empty string for a missing log file, so a day
                // with no log lands here, not at the unreadable check
                if(string.IsNullOrWhiteSpace(sessionLog))
                {
                    AnnounceDeferral(requestedAt,EmptySessionLogReason);
                    return;
                }

                lock(syncObject)
                {
                    // ForgetLastHonored may have cleared the cache meanwhile; this does not reload
                    // and gives up until the next trigger
                    if(!lastHonored.HasValue)
                        return;

                    //re-checked under the lock, because another request may have been honored while this one was being gathered
                    if(!ShouldHonor(requestedAt,lastHonored.Value,DateTime.UtcNow,MaxRequestAge))
                        return;

                    // the timestamp is saved before the send, so it stays recorded even if the
                    // send then fails and that request is not sent again
                    wasSaved=SaveLastHonored(requestedAt);
                }

                //an unsaveable request would otherwise be sent again on every poll
                if(!wasSaved)
                {
                    AnnounceDeferral(requestedAt,UnbankableRequestReason);
                    return;
                }

                LoggingService.Instance.Debug($"Sending the diagnostics report requested at {requestedAt.ToTimestampDescription()}.");

                result=await SendAsync(sessionLog,email,$"Diagnostics report requested at {requestedAt.ToTimestampDescription()}.",RemoteTrigger);

                // the error details may be null even on failure
                metadata=new Dictionary<string,object> { { "report_requested_at",requestedAt } };

                if(!result.IsSuccessful)
                    metadata["error"]=result.Error?.Details;

                EventAggregator.Instance.Publish(new TelemetryLogEvent(
                    result.IsSuccessful ? "diagnostics_report_sent" : "diagnostics_report_failed",
                    metadata));
            }
            catch(Exception ex)
            {
                // exceptions are logged and not rethrown, so the tasks started by the handlers do
                // not end faulted
                LoggingService.Instance.Warning("Failed to honor a remote diagnostics report request.",exception: ex);
            }
        }

        /// <summary>
        /// inclusive at both edges; with now at 1,000,000 and 24 hours (86,400 s), 950,000 is live
        /// (50,000 old) and 1,090,000 is not (90,000 ahead)
        /// </summary>
        internal static bool IsLiveRequest(long requestedAt,DateTime nowUtc,TimeSpan maxAge)
        {
            if(requestedAt <= 0)
                return false;

            // fractions of a second are truncated
            long now=(long)(nowUtc - DateTime.UnixEpoch).TotalSeconds;
            long maxAgeInSeconds=(long)maxAge.TotalSeconds;

            //clock skew is tolerated, so a request from a clock ahead of this one is still honored
            if(requestedAt <= now)
                return now - requestedAt <= maxAgeInSeconds;

            return requestedAt - now <= maxAgeInSeconds;
        }

        internal static bool ShouldFallBackToEmail(Error error)
        {
            // a null error or one without a status code gives false, so that failed upload result
            // is returned unchanged
            HttpStatusCode? statusCode=error?.StatusCode;

            //only refusals that uploading again cannot fix
            return statusCode.HasValue &&
                   (statusCode.Value == HttpStatusCode.Unauthorized ||
                    statusCode.Value == HttpStatusCode.Forbidden ||
                    statusCode.Value == HttpStatusCode.NotFound ||
                    statusCode.Value == HttpStatusCode.MethodNotAllowed);
        }

        /// <summary>
        /// strictly greater, so one timestamp is honored once; a lastHonored of 0 from a missing
        /// file lets any live request through
        /// </summary>
        internal static bool ShouldHonor(long requestedAt,long lastHonored,DateTime nowUtc,TimeSpan maxAge)
        {
            return IsLiveRequest(requestedAt,nowUtc,maxAge) && requestedAt > lastHonored;
        }

        /// <summary>
        /// lastHonored is left untouched, so the same request is tried again on the next trigger
        /// </summary>
        static void AnnounceDeferral(long requestedAt,string reason)
        {
            LoggingService.Instance.Debug($"Deferred the diagnostics report requested at {requestedAt.ToTimestampDescription()}; {reason}.");

            EventAggregator.Instance.Publish(new TelemetryLogEvent(
                "diagnostics_report_deferred",
                new Dictionary<string,object>
                {
                    { "report_requested_at",requestedAt },
                    { "reason",reason }
                }));
        }

        /// <summary>
        /// callers hold syncObject; a null cache is reloaded on every call, and after an
        /// unparseable file is deleted the next load finds no file and yields 0, so that request
        /// can then be honored
        /// </summary>
        void LoadLastHonored()
        {
            if(lastHonored.HasValue)
                return;

            try
            {
                //no file means nothing has ever been honored, which is an honest zero
                if(!File.Exists(RequestPath))
                {
                    lastHonored=0;
                    return;
                }

                string text=SystemService.Instance.ReadFile(RequestPath);

                //an unparseable file leaves the value unset, so that unreadable stays
                //distinguishable from never having honored anything
                if(long.TryParse(text?.Trim(),NumberStyles.Integer,CultureInfo.InvariantCulture,out long parsedValue))
                {
                    lastHonored=parsedValue;
                }
                else
                {
                    LoggingService.Instance.Warning($"Discarding an unreadable last honored diagnostics report request: '{text?.Trim()}'.");

                    //deleting it makes the file missing again, which is the honest zero, and keeps the
                    //warning from recurring on every launch
                    SystemService.Instance.DeleteFile(RequestPath);
                }
            }
            catch(Exception ex)
            {
                // an exception here, including one from the delete, leaves the cache null
                LoggingService.Instance.Warning("Failed to read the last honored diagnostics report request.",exception: ex);
            }
        }

        /// <summary>
        /// only a change to the requested timestamp is acted on
        /// </summary>
        void OnClientControlResolverChanged(ClientControlResolverChangedEvent e)
        {
            if(e.PropertyName != nameof(ApplicationState.ClientControl.DiagnosticsReportRequestedAt))
                return;

            Task.Run(HonorRemoteRequestAsync);
        }

        void OnSessionLogStarted(SessionLogStartedEvent args)
        {
            // a newly created log may let through a request deferred for an empty or missing log
            Task.Run(HonorRemoteRequestAsync);
        }

        void OnSettingChanged(SettingChangedEvent e)
        {
            // a change of user may let through a request deferred because nobody was logged in
            if(e.Name != nameof(Settings.User))
                return;

            Task.Run(HonorRemoteRequestAsync);
        }

        /// <summary>
        /// callers hold syncObject; the cache is updated only after the write succeeds, so a failed
        /// write leaves the old value in place
        /// </summary>
        bool SaveLastHonored(long requestedAt)
        {
            string text=requestedAt.ToString(CultureInfo.InvariantCulture);

            try
            {
                SystemService.Instance.SaveFile(RequestPath,text,true);
            }
            catch(Exception ex)
            {
                LoggingService.Instance.Warning("Failed to save the last honored diagnostics report request.",exception: ex);
                return false;
            }

            lastHonored=requestedAt;

            return true;
        }

        async Task<Result<bool>> SendAsync(string logs,string email,string description,string trigger)
        {
            IScribeWebAPIService service=ApplicationManager.ScribeWebAPIService;

            if(service == null)
                return Result<bool>.Failure(Error.FromString("The web API service is unavailable."));

            // the digest is built on the thread pool
            string diagnostics=await Task.Run(() => DiagnosticsLoggingService.Instance.BuildDigest());

            // a null email is sent as an empty string, an empty description as null, and a null
            // machine id interpolates to an empty string
            SessionLogRequest request=new SessionLogRequest
            {
                Logs=ComposeLogs(logs,diagnostics),
                Metadata=new Dictionary<string,object>
                {
                    { "email",email??"" },
                    { "app_version",$"v.{SystemService.Instance.ApplicationVersion}" },
                    { "system_information",SystemService.Instance.System },
                    { "os",SystemService.Instance.OS },
                    { "os_version",SystemService.Instance.OSVersion },
                    { "application_path",SystemService.Instance.ApplicationExecutablePath },
                    { "local_data_path",SystemService.Instance.LocalApplicationDataPath },
                    { "diagnostics_enabled",ApplicationState.ClientControl.IsDiagnosticsLoggingEnabled },
                    { "description",string.IsNullOrEmpty(description) ? null : description },
                    { "machine_id",$"{ApplicationManager.PlatformSystemService?.MachineId}" },
                    { "trigger",trigger }
                }
            };

            // with no token or machine id the upload is never tried and the report goes straight
            // to email
            if(!CanUpload(ApplicationManager.ScribeAuthenticationService?.AccessToken,ApplicationManager.PlatformSystemService?.MachineId))
                return await service.EmailSessionLogs(request);

            Result<bool> uploadResult=await service.UploadSessionLogs(request);

            // success, or a failure outside the fallback status codes, is returned as is
            if(uploadResult.IsSuccessful || !ShouldFallBackToEmail(uploadResult.Error))
                return uploadResult;

            // Error is non-null here because ShouldFallBackToEmail returned true
            LoggingService.Instance.Warning($"Emailing the session logs instead; the upload was refused with {uploadResult.Error.StatusCode}.");

            return await service.EmailSessionLogs(request);
        }

        /// <summary>
        /// created eagerly, but InitializeAsync must still run for the subscriptions and the
        /// startup check
        /// </summary>
        public static SessionLogReportService Instance { get; } = new SessionLogReportService();
    }
}
