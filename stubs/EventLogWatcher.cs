// Stand-in for the Windows event log reader of System.Core (System.Diagnostics.Eventing.Reader),
// which Mono does not have. It is compiled into the program only when the build is not on Windows.
// A log is the folder $EVENTLOG_ROOT/<log name>, and each record in it is one *.xml file in the form
// that Windows gives an event. While enabled, the watcher delivers each record written since, once,
// in the order written, when it matches the query's XPath. When the log cannot be read, it delivers
// no record, as Windows does on an error.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType
    {
        LogName = 1
    }

    public class EventLogQuery
    {
        internal string Folder { get; private set; }
        internal string Query { get; private set; }

        public EventLogQuery(string path, PathType pathType, string query)
        {
            Folder = Path.Combine(Environment.GetEnvironmentVariable("EVENTLOG_ROOT") ?? ".", path);
            Query = query;
        }
    }

    public class EventProperty
    {
        public object Value { get; internal set; }
    }

    public class EventLogRecord : IDisposable
    {
        public IList<EventProperty> Properties { get; internal set; }

        /// <summary>
        /// The record is read whole from its file and holds no handle, so nothing is left to release.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class EventRecordWrittenEventArgs : EventArgs
    {
        public EventLogRecord EventRecord { get; internal set; }
    }

    public class EventLogWatcher : IDisposable
    {
        private const int PollInterval = 200;
        private EventLogQuery _query;
        private object _lockObject = new object();
        private HashSet<string> _seen;
        private Timer _pollTimer;

        public event EventHandler<EventRecordWrittenEventArgs> EventRecordWritten;

        public EventLogWatcher(EventLogQuery eventQuery)
        {
            _query = eventQuery;
        }

        public bool Enabled
        {
            get
            {
                lock (_lockObject)
                {
                    return _pollTimer != null;
                }
            }
            set
            {
                lock (_lockObject)
                {
                    if (value && _pollTimer == null)
                    {
                        // Records already in the log are not delivered, only those written from now on.
                        Directory.CreateDirectory(_query.Folder);
                        _seen = new HashSet<string>(Directory.GetFiles(_query.Folder, "*.xml").Select(Path.GetFileName));
                        _pollTimer = new Timer(DeliverNewRecords, null, PollInterval, Timeout.Infinite);
                    }
                    else if (!value && _pollTimer != null)
                    {
                        _pollTimer.Dispose();
                        _pollTimer = null;
                    }
                }
            }
        }

        public void Dispose()
        {
            Enabled = false;
        }

        private void DeliverNewRecords(object state)
        {
            lock (_lockObject)
            {
                if (_pollTimer == null)
                {
                    return;
                }
                try
                {
                    var files = new DirectoryInfo(_query.Folder).GetFiles("*.xml").Where(f => !_seen.Contains(f.Name)).OrderBy(f => f.LastWriteTimeUtc).ThenBy(f => f.Name, StringComparer.Ordinal);
                    foreach (var file in files)
                    {
                        XDocument record;
                        try
                        {
                            record = XDocument.Load(file.FullName);
                        }
                        catch (XmlException)
                        {
                            // Still being written: it is read whole on a later poll.
                            continue;
                        }
                        _seen.Add(file.Name);
                        // The query names elements without the event namespace.
                        foreach (var element in record.Descendants())
                        {
                            element.Attributes().Where(a => a.IsNamespaceDeclaration).Remove();
                            element.Name = element.Name.LocalName;
                        }
                        var handler = EventRecordWritten;
                        if (handler != null && record.XPathSelectElements(_query.Query).Any())
                        {
                            var properties = record.Root.Elements("EventData").Elements("Data").Select(d => new EventProperty() { Value = d.Value }).ToList();
                            handler(this, new EventRecordWrittenEventArgs() { EventRecord = new EventLogRecord() { Properties = properties } });
                        }
                    }
                }
                catch (IOException)
                {
                    // The log is gone or out of reach: the error comes with no record.
                    var handler = EventRecordWritten;
                    if (handler != null)
                    {
                        handler(this, new EventRecordWrittenEventArgs());
                    }
                }
                _pollTimer.Change(PollInterval, Timeout.Infinite);
            }
        }
    }
}
