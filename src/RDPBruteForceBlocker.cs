/*
 * A Windows service that counts failed logons per remote address reported by EventLogSubscriber.
 * When one address reaches the limit, it blocks that address in the firewall and sends one email.
 * When both the hourly failure total and the number of distinct addresses pass a threshold, it
 * warns of a distributed attack. The watchlist and the failure-time list are shared by the event
 * handler and a five-minute delisting timer, and both are guarded by _watchListLockObject. An
 * hourly timer recycles the event watcher, and the service start, stop, pause and shutdown calls
 * only enable or disable that watcher.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Threading;

namespace ValmeFen
{
    public class RDPBruteForceBlocker : ServiceBase
    {
        private EventLogSubscriber _eventLogSubscriber;
        private object _watchListLockObject = new object();
        /// <summary>
        /// Keyed by address. An entry is dropped about an hour after its last failure, so an
        /// address that returns later starts again at one failure, with its Blocked and SentAlert
        /// flags cleared.
        /// </summary>
        private Dictionary<string, RemoteHostInfo> _watchlist = new Dictionary<string, RemoteHostInfo>();
        /// <summary>
        /// One timestamp per counted failure across all addresses, used only for the
        /// distributed-attack check.
        /// </summary>
        private List<DateTime> _logonFailureTimes = new List<DateTime>();
        private int _maxLogonFailuresPerIP;
        private int _distributedAttackWarningThreshold;
        private Timer _delistingTimer;
        private Timer _recycleListenerTimer;
        private string[] _whitelist = new string[0];
        private System.ComponentModel.IContainer components;

        public RDPBruteForceBlocker()
        {
            InitializeComponent();
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            var settings = new ValmeFen.Properties.Settings();
            // The setting is raised to a floor of 5: a configured 3 becomes 5, while 10 stays 10.
            _maxLogonFailuresPerIP = Math.Max(settings.MaxFailedLoginsPerIP, 5);
            // Floor of 50: a configured 20 becomes 50.
            _distributedAttackWarningThreshold = Math.Max(settings.DistributedAttackWarningThreshold, 50);
            if (!string.IsNullOrEmpty(settings.WhiteList))
            {
                _whitelist = settings.WhiteList.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
            }
            _eventLogSubscriber = new EventLogSubscriber(settings.EventLogName, settings.EventLogQuery, settings.IPMatchRegEx);
            _eventLogSubscriber.LogonFailureEvent += EventLogSubscriber_LogonFailureEvent;
            // remove expired entries from our watchlist every 5 minutes
            int delistTimerInterval = 5 * 60 * 1000;
            // The first tick comes five minutes after construction, and it runs on a thread-pool
            // thread.
            _delistingTimer = new Timer(DelistExpiredEntries, null, delistTimerInterval, delistTimerInterval);
            // recycle our EventLogWatcher every hour so we don't fall silent
            int recycleListenerTimerInterval = 60 * 60 * 1000;
            // Counts from construction, whether or not the service has been started.
            _recycleListenerTimer = new Timer(RecycleListener, null, recycleListenerTimerInterval, recycleListenerTimerInterval);
        }

        /// <summary>
        /// Any failure while writing the log entry is swallowed so the logging itself cannot throw
        /// here.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                EventLog.WriteEntry("Unhandled exception: " + ((Exception)e.ExceptionObject).ToString(), EventLogEntryType.Error);
            }
            catch { }
        }

        /// <summary>
        /// Because the timer runs only every five minutes, an entry can survive up to about 65
        /// minutes after its last failure.
        /// </summary>
        private void DelistExpiredEntries(object state)
        {
            lock (_watchListLockObject)
            {
                // remove the IP watch entry if the last logon failure with it occurred more than 1 hour ago
                DateTime oneHourAgo = DateTime.Now.AddHours(-1);
                // Iterates over a copy so removing entries does not invalidate the enumeration.
                foreach (var watch in _watchlist.Values.ToList())
                {
                    if (watch.LastEncounter < oneHourAgo)
                    {
                        _watchlist.Remove(watch.IPAddress);
                    }
                }
                // remove the logon failure times if they occurred more than 1 hour ago
                _logonFailureTimes.Where(dt => dt < oneHourAgo).ToList().ForEach(dt => _logonFailureTimes.Remove(dt));
            }
        }

        private void RecycleListener(object state)
        {
            _eventLogSubscriber.RecycleListener();
        }

        void EventLogSubscriber_LogonFailureEvent(object sender, LogonFailureEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.IPAddress) && !_whitelist.Contains(e.IPAddress))
            {
                // The count is updated under the lock, but the threshold checks below read this
                // object after the lock is released.
                RemoteHostInfo remoteHostInfo = null;
                lock (_watchListLockObject)
                {
                    if (_watchlist.ContainsKey(e.IPAddress))
                    {
                        remoteHostInfo = _watchlist[e.IPAddress];
                        remoteHostInfo.LogonFailures++;
                        remoteHostInfo.LastEncounter = DateTime.Now;
                    }
                    else
                    {
                        remoteHostInfo = new RemoteHostInfo() { IPAddress = e.IPAddress, FirstEncounter = DateTime.Now, LastEncounter = DateTime.Now, LogonFailures = 1 };
                        _watchlist.Add(e.IPAddress, remoteHostInfo);
                    }
                    _logonFailureTimes.Add(DateTime.Now);
                }
                // With a limit of 10, the 10th failure enters this block, and so does every later
                // failure. The log entry is written each time, while Blocked and SentAlert limit
                // the block and the email to once per watchlist entry.
                if (remoteHostInfo.LogonFailures >= _maxLogonFailuresPerIP)
                {
                    // alert someone!
                    try
                    {
                        // log some stuff about the failed logons, dump all the EventProperty values
                        EventLog.WriteEntry("IP " + e.IPAddress + " exceeded max allowed logon failures. Properties: " + ((e.EventLogRecord != null && e.EventLogRecord.Properties != null) ? string.Join("\r\n", e.EventLogRecord.Properties.Select(p => p.Value.ToString()).ToArray()) : "[none]"), EventLogEntryType.Information);
                    }
                    catch { }
                    try
                    {
                        if (!remoteHostInfo.Blocked)
                        {
                            FirewallManager.BlockIP(e.IPAddress);
                            EventLog.WriteEntry("Blocked IP " + e.IPAddress + " due to more logon failures than the max threshold.", EventLogEntryType.Information);
                            // Set only after BlockIP and the log write succeed, so a failure in
                            // either leads to another attempt on the next logon failure.
                            remoteHostInfo.Blocked = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        EventLog.WriteEntry("Failed to block IP " + e.IPAddress + "\r\n" + ex.ToString(), EventLogEntryType.Warning);
                    }
                    try
                    {
                        if (!remoteHostInfo.SentAlert)
                        {
                            SMTPClient.SendEmailNotification("RDP brute-force attempt on " + Environment.MachineName + " from " + e.IPAddress, string.Format("The ip address {0} has exceeded the max threshold for failed logons within an hour ({1})", e.IPAddress, _maxLogonFailuresPerIP.ToString()));
                            // Likewise set only after a successful send, so a failed send is
                            // retried on the next failure from this address.
                            remoteHostInfo.SentAlert = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        EventLog.WriteEntry("Failed to send email notification for " + e.IPAddress + ".\r\n" + ex.ToString(), EventLogEntryType.Warning);
                    }
                }
                bool alertDistributedAttack = false;
                int distributedIPCount = 0;
                string[] distributedIPs = null;
                lock (_watchListLockObject)
                {
                    // see if the total number of failed logons in the past hour has exceeded our threshold (i.e. this is a distributed attack)
                    distributedIPs = _watchlist.Select(w => w.Value.IPAddress).Distinct().ToArray();
                    // Counts the addresses currently in the watchlist, that is, those with a
                    // failure within roughly the last hour.
                    distributedIPCount = distributedIPs.Length;
                    DateTime oneHourAgo = DateTime.Now.AddHours(-1);
                    // With a threshold of 50, this needs more than 50 failures in the past hour
                    // and, because of integer division, more than 25 addresses. A threshold of 51
                    // still needs more than 25 addresses.
                    if (_logonFailureTimes.Where(dt => dt > oneHourAgo).Count() > _distributedAttackWarningThreshold && distributedIPCount > (_distributedAttackWarningThreshold / 2))
                    {
                        // Replacing the list means another alert requires a fresh run of failures
                        // above the threshold.
                        alertDistributedAttack = true;
                        // reset the logon failures, don't want to keep throwing alerts
                        _logonFailureTimes = new List<DateTime>();
                    }
                }
                // The email is sent outside the lock so a slow SMTP call does not block other
                // failures or the delisting timer.
                if (alertDistributedAttack)
                {
                    try
                    {
                        SMTPClient.SendEmailNotification("Potential distributed brute-force RDP logon attack on " + Environment.MachineName, string.Format("{0} remote IP addresses has exceeded the max threshold for distributed logon failures within an hour ({1}).\r\nAddresses: {2}", distributedIPCount.ToString(), _distributedAttackWarningThreshold.ToString(), string.Join("\r\n", distributedIPs)));
                    }
                    catch (Exception ex)
                    {
                        EventLog.WriteEntry("Failed to send distributed attack warning email.\r\n" + ex.ToString(), EventLogEntryType.Warning);
                    }
                }
            }
        }

        protected override void OnStart(string[] args)
        {
            _eventLogSubscriber.StartWatching();
        }

        /// <summary>
        /// Only the watcher is disabled. The timers and the watchlist keep running and keep their
        /// contents.
        /// </summary>
        protected override void OnStop()
        {
            _eventLogSubscriber.StopWatching();
        }

        protected override void OnPause()
        {
            _eventLogSubscriber.StopWatching();
            base.OnPause();
        }

        protected override void OnContinue()
        {
            _eventLogSubscriber.StartWatching();
            base.OnContinue();
        }

        protected override void OnShutdown()
        {
            _eventLogSubscriber.StopWatching();
            base.OnShutdown();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// This ServiceName matches the one set in the service installer.
        /// </summary>
        private void InitializeComponent()
        {
            this.CanPauseAndContinue = true;
            this.CanShutdown = true;
            this.ServiceName = "ValmeFen";
        }
    }
}
