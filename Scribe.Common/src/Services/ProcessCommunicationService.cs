/*
 * Passes text messages between processes through one file in the local application data folder.
 * Send overwrites that file, and a started instance watches it for creation or writes, reads it,
 * deletes it and hands the text to the handler given to Start. Start, Stop and ReadMessage share a
 * static lock, so every instance in the process serialises on it. IsRunning is derived from
 * whether a watcher exists, so once Stop disposes the watcher, any event still pending reads
 * nothing.
 */
using Scribe.Common.Events;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Scribe.Common.Services
{
    public class ProcessCommunicationService : IProcessCommunicationService, IDisposable
    {
        public bool IsRunning => FileSystemWatcher != null;

        private const string IPCFilename = "Scribe-IPC";

        /// <summary>
        /// Static, so all instances share it. ReadMessage holds it through its retries and sleeps,
        /// which can add up to 2500 ms, and Stop waits on it for that long.
        /// </summary>
        private static readonly object SyncObject = new();

        private FileSystemWatcher FileSystemWatcher;

        private Action<string> MessageHandler;

        private string Filename => Path.Combine(SystemService.Instance.LocalApplicationDataPath, IPCFilename);

        public void Dispose()
        {
            Stop();
        }

        public void Send(string message)
        {
            try
            {
                // Overwrites any earlier message that was not yet consumed. Failures are logged
                // and not rethrown, so the caller gets no signal that nothing was sent.
                File.WriteAllText(Filename, message);
                LoggingService.Instance.Debug($"Sent message: {message}");
            }
            catch (Exception exception)
            {
                LoggingService.Instance.Error($"Could not send message: {message}", exception);
            }
        }

        public void Start(Action<string> handleMessage)
        {
            lock (SyncObject)
            {
                if (IsRunning)
                {
                    return;
                }

                // Assigned before the watcher is built, so the handler is replaced even when
                // construction below fails and is only logged.
                MessageHandler = handleMessage;

                try
                {
                    LoggingService.Instance.Debug("Started.");
                    FileSystemWatcher = new FileSystemWatcher
                    {
                        Path = Path.GetDirectoryName(Filename),
                        Filter = Path.GetFileName(Filename),
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite
                    };
                    // Both Created and Changed are handled, so one write can raise two events. The
                    // lock serialises them, and the later one usually finds the file already
                    // deleted, so ReadMessage returns null and the handler is not called twice.
                    FileSystemWatcher.Changed += OnFileChanged;
                    FileSystemWatcher.Created += OnFileChanged;
                    FileSystemWatcher.EnableRaisingEvents = true;
                }
                catch (Exception exception)
                {
                    LoggingService.Instance.Error("Could not start.", exception);
                }
            }
        }

        public void Stop()
        {
            lock (SyncObject)
            {
                if (!IsRunning)
                {
                    return;
                }

                FileSystemWatcher.Dispose();
                FileSystemWatcher = null;
                LoggingService.Instance.Debug("Stopped.");
            }
        }

        private void DeleteFile()
        {
            if (File.Exists(Filename))
            {
                try
                {
                    // Events are switched off around the delete so that removing the file raises
                    // no further read. The finally block turns them back on even when the delete
                    // throws.
                    FileSystemWatcher.EnableRaisingEvents = false;
                    File.Delete(Filename);
                }
                catch (Exception exception)
                {
                    LoggingService.Instance.Warning("Exception occurred.", exception);
                }
                finally
                {
                    FileSystemWatcher.EnableRaisingEvents = true;
                }
            }
        }

        private void OnFileChanged(object sender, FileSystemEventArgs e)
        {
            // Wait a moment to be sure the write is complete since this event can be raised slightly before that
            Thread.Sleep(300);

            var message = ReadMessage();
            if (message != null)
            {
                // Runs outside the lock on the watcher's event thread, so a slow handler does not
                // hold up Stop or the next read.
                MessageHandler(message);
            }
        }

        private string ReadMessage()
        {
            lock (SyncObject)
            {
                if (!IsRunning)
                {
                    return null;
                }

                // Makes up to five attempts, which covers a writer that still holds the file. Each
                // failure is published as telemetry and followed by a 500 ms wait. After the fifth
                // failure null is returned and the file is left in place. DeleteFile catches its
                // own exceptions, so a failed delete never uses up a retry.
                for (var retryIndex = 0; retryIndex < 5; retryIndex++)
                {
                    try
                    {
                        if (!File.Exists(Filename))
                        {
                            return null;
                        }

                        var message = File.ReadAllText(Filename);
                        LoggingService.Instance.Debug($"Received message: {message}");
                        DeleteFile();
                        return message;
                    }
                    catch (Exception exception)
                    {
                        EventAggregator.Instance.Publish(new TelemetryLogEvent("file_read_failed", new Dictionary<string, object>
                        {
                            { "error", exception.Message }
                        }));
                    }

                    Thread.Sleep(500);
                }

                return null;
            }
        }
    }
}
