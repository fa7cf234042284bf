/*
 * Turns new entries of a Windows event log that match a query into logon-failure notifications,
 * each carrying the first string property that matches a configured pattern. The constructor
 * builds a watcher with its handler attached but leaves it disabled. StartWatching and
 * StopWatching toggle it, and RecycleListener swaps in a fresh one. All three take the same lock
 * around the shared watcher and handler fields. The handler disposes each record after
 * LogonFailureEvent subscribers return, so subscribers must read what they need before returning.
 */
using System;
using System.Linq;
using System.Diagnostics.Eventing.Reader;
using System.Text.RegularExpressions;

namespace ValmeFen
{
    class EventLogSubscriber
    {
        /// <summary>
        /// Kept together with the query so RecycleListener can rebuild an identical watcher.
        /// </summary>
        private string _logName;
        private string _eventLogQuery;
        private EventLogWatcher _eventLogWatcher;
        private Regex _ipRegex;
        /// <summary>
        /// The exact delegate instance attached to the current watcher, kept so it can be detached
        /// from that watcher when it is replaced.
        /// </summary>
        private EventHandler<EventRecordWrittenEventArgs> _eventRecordWrittenHandler;
        /// <summary>
        /// Serialises enabling, disabling and swapping, so a toggle never lands on a watcher that
        /// is being disposed.
        /// </summary>
        private object _watcherLockObject = new object();
        internal event EventHandler<LogonFailureEventArgs> LogonFailureEvent;

        internal EventLogSubscriber(string logName, string query, string ipRegEx)
        {
            _logName = logName;
            _eventLogQuery = query;
            var result = InitializeEventLogWatcher(logName, query);
            _eventLogWatcher = result.Item1;
            _eventRecordWrittenHandler = result.Item2;
            _ipRegex = new Regex(ipRegEx, RegexOptions.Compiled);
        }

        /// <summary>
        /// Returns the handler along with the watcher because removing a handler needs the same
        /// delegate instance that was added.
        /// </summary>
        private Tuple<EventLogWatcher, EventHandler<EventRecordWrittenEventArgs>> InitializeEventLogWatcher(string logName, string query)
        {
            EventLogQuery eventLogQuery = new EventLogQuery(logName, PathType.LogName, query);
            EventLogWatcher eventLogWatcher = new EventLogWatcher(eventLogQuery);
            EventHandler<EventRecordWrittenEventArgs> eventRecordWrittenHandler = new EventHandler<EventRecordWrittenEventArgs>(EventLogWatcher_EventRecordWritten);
            eventLogWatcher.EventRecordWritten += eventRecordWrittenHandler;
            return new Tuple<EventLogWatcher, EventHandler<EventRecordWrittenEventArgs>>(eventLogWatcher, eventRecordWrittenHandler);
        }

        internal void StartWatching()
        {
            lock (_watcherLockObject)
            {
                _eventLogWatcher.Enabled = true;
            }
        }

        internal void StopWatching()
        {
            lock (_watcherLockObject)
            {
                _eventLogWatcher.Enabled = false;
            }
        }

        /// <summary>
        /// Notify whoevers listening that a logon failure has occurred
        /// </summary>
        private void EventLogWatcher_EventRecordWritten(object sender, EventRecordWrittenEventArgs e)
        {
            // A direct cast of a null record gives null, so the check below still catches watcher
            // errors.
            EventLogRecord record = (EventLogRecord)e.EventRecord;
            // A watcher error comes with no record.
            if (record == null)
            {
                return;
            }
            // Properties are scanned in order and non-string values are skipped. If several
            // properties match, the earliest one is reported.
            var ipProp = record.Properties.FirstOrDefault(ep => ep.Value is string && _ipRegex.IsMatch((string)ep.Value));
            if (ipProp != null)
            {
                var ipAdr = (string)ipProp.Value;
                // With no subscribers nothing is raised, and the record is still disposed below.
                if (LogonFailureEvent != null)
                {
                    LogonFailureEvent(this, new LogonFailureEventArgs() { IPAddress = ipAdr, EventLogRecord = record });
                }
            }
            // Runs only after every subscriber has returned.
            record.Dispose();
        }

        /// <summary>
        /// Replaces the watcher with a fresh one that keeps the old enabled state. The new watcher
        /// is enabled before the old handler is detached and the old watcher disposed, so for a
        /// moment both are subscribed. A start or stop waits until the swap is done.
        /// </summary>
        internal void RecycleListener()
        {
            lock (_watcherLockObject)
            {
                bool wasWatching = _eventLogWatcher.Enabled;
                var result = InitializeEventLogWatcher(_logName, _eventLogQuery);
                // The new watcher is enabled only if the old one was, so a recycle while stopped
                // leaves the service stopped.
                result.Item1.Enabled = wasWatching;
                _eventLogWatcher.EventRecordWritten -= _eventRecordWrittenHandler;
                _eventLogWatcher.Dispose();
                _eventLogWatcher = result.Item1;
                _eventRecordWrittenHandler = result.Item2;
            }
        }
    }

    internal class LogonFailureEventArgs : EventArgs
    {
        public string IPAddress { get; set; }
        public EventLogRecord EventLogRecord { get; set; }
    }
}
