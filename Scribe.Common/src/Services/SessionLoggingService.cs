/*
 * keeps one log file per local calendar day in a session-logs folder under application data, and
 * reads its most recent part for reports. Add creates the folder and file as needed, separates
 * entries with a blank line, and publishes SessionLogStartedEvent after creating the day's file;
 * construction deletes every other file in the folder. Add, DeleteSessionLog and the cleanup share
 * a static lock across all instances, while TryGetSessionLog reads without it, opening the file
 * with sharing that allows concurrent writes and deletes
 */
using Scribe.Common.Events;
using System;
using System.IO;
namespace Scribe.Common.Services
{
    public class SessionLoggingService : ISessionLoggingService
    {
        /// <summary>
        /// 20 MiB, 20,971,520 bytes, the most TryGetSessionLog returns before the omission marker
        /// </summary>
        const int MaxLogBytes = 20 * 1024 * 1024;

        static readonly object syncObject = new object();

        internal int? MaxLogBytesOverride { get; set; }

        /// <summary>
        /// uses the local date, so after local midnight entries go to a new file and a new
        /// SessionLogStartedEvent is published
        /// </summary>
        protected string SessionLogFilename => $"{DateTime.Now:yyyy-MM-dd}.log";

        protected string SessionLogPath => Path.Combine(SessionsDirectory, SessionLogFilename);

        protected string SessionsDirectory => Path.Combine(SystemService.Instance.LocalApplicationDataPath, "session-logs");

        public bool IsEnabled { get; set; } = true;

        public SessionLoggingService()
        {
            RemoveOlderLogs();
        }

        public void Add(string message)
        {
            if(!IsEnabled)
                return;

            // the event is published after the lock is released
            bool isNewLogFile=false;

            lock(syncObject)
            {
                try
                {
                    string sessionLogPath=SessionLogPath;

                    if(!Directory.Exists(SessionsDirectory))
                        Directory.CreateDirectory(SessionsDirectory);

                    isNewLogFile=!File.Exists(sessionLogPath);

                    if(!isNewLogFile)
                        message=Environment.NewLine + Environment.NewLine + message;

                    File.AppendAllText(sessionLogPath,message);
                }
                catch(Exception)
                {
                    // a failed write publishes no event, even if the file was new
                    isNewLogFile=false;
                }
            }

            if(isNewLogFile)
            {
                EventAggregator.Instance.Publish(new SessionLogStartedEvent());
            }
        }

        public void DeleteSessionLog()
        {
            lock(syncObject)
            {
                try
                {
                    string sessionLogPath=SessionLogPath;

                    if(File.Exists(sessionLogPath))
                        File.Delete(sessionLogPath);
                }
                catch(Exception)
                {
                }
            }
        }

        public bool TryGetSessionLog(out string log)
        {
            try
            {
                string sessionLogPath=SessionLogPath;

                //a missing file is simply an empty session, and not a read failure
                if(!File.Exists(sessionLogPath))
                {
                    log=string.Empty;
                    return true;
                }

                using(FileStream stream=new FileStream(sessionLogPath,FileMode.Open,FileAccess.Read,FileShare.ReadWrite | FileShare.Delete))
                {
                    int maxLogBytes=MaxLogBytesOverride??MaxLogBytes;

                    //keep only the most recent entries
                    long startingPosition=Math.Max(stream.Length - maxLogBytes,0);

                    if(startingPosition > 0)
                        stream.Seek(-maxLogBytes,SeekOrigin.End);

                    using(StreamReader reader=new StreamReader(stream))
                    {
                        log=reader.ReadToEnd();
                    }

                    // the marker is added only when something was cut
                    if(startingPosition > 0)
                        log=$"=== earlier entries omitted ==={Environment.NewLine}{Environment.NewLine}" + log;
                }

                return true;
            }
            catch(Exception)
            {
                // null on failure keeps it distinct from an empty session
                log=null;
                return false;
            }
        }

        /// <summary>
        /// every file whose name is not today's is deleted, whatever it is
        /// </summary>
        void RemoveOlderLogs()
        {
            lock(syncObject)
            {
                try
                {
                    if(Directory.Exists(SessionsDirectory))
                    {
                        string sessionLogFilename=SessionLogFilename;

                        string[] files=Directory.GetFiles(SessionsDirectory);

                        for(int i=0;i < files?.Length;i++)
                        {
                            if(Path.GetFileName(files[i]) != sessionLogFilename)
                                File.Delete(files[i]);
                        }
                    }
                }
                catch(Exception)
                {
                }
            }
        }
    }
}
