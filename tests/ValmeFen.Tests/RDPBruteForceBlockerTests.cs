/*
 * Drives a real RDPBruteForceBlocker end to end. Each test gets a fresh temporary root and points
 * the record reader, the local event log and the netsh rules file at it through environment
 * variables before starting the service. Failed logons go in as XML record files in the Security
 * folder. Each test waits until the service's Application log shows that the last record passed
 * the limit, then checks log entries, firewall rules and captured mail. Timer callbacks and
 * private state are reached by reflection, so tests need not wait out real timers. One static SMTP
 * listener serves every test, and its captured list is cleared for each one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

namespace ValmeFen.Tests
{
    /// <summary>
    /// Feeds a started RDPBruteForceBlocker with record files through the Security log stand-in, and
    /// reads what it leaves: its own event log, the netsh stand-in's rules file and the mail that
    /// reaches the mail server named in App.config.
    /// </summary>
    public class RDPBruteForceBlockerTests : IDisposable
    {
        /// <summary>
        /// Built once by the static initializer and shared by every test instance; the constructor
        /// clears it so each test sees only its own mail.
        /// </summary>
        private static List<string> _mails = StartMailServer();
        /// <summary>
        /// A new folder per test instance keeps record files, log entries and rules from earlier
        /// tests out of the counts.
        /// </summary>
        private string _root = Path.Combine(Path.GetTempPath(), "ValmeFen.Tests", Guid.NewGuid().ToString("N"));
        private TestService _service;
        /// <summary>
        /// Counts from 1 within a test and gives each record both its file name and its user name.
        /// </summary>
        private int _recordNumber;

        private class TestService : RDPBruteForceBlocker
        {
            internal void Start() { OnStart(null); }
            internal void Stop() { OnStop(); }
            internal void Pause() { OnPause(); }
            internal void Continue() { OnContinue(); }

            /// <summary>
            /// Runs what a timer runs (DelistExpiredEntries or RecycleListener) now.
            /// </summary>
            internal void RunTimer(string callback)
            {
                // The callbacks have the timer's one-object signature, so a single null is passed
                // as the state.
                typeof(RDPBruteForceBlocker).GetMethod(callback, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(this, new object[] { null });
            }

            internal object Watcher()
            {
                // Reads two private fields in turn, the subscriber and then the watcher it holds;
                // the result is an object because the test only reads Enabled through reflection.
                var subscriber = typeof(RDPBruteForceBlocker).GetField("_eventLogSubscriber", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this);
                return subscriber.GetType().GetField("_eventLogWatcher", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(subscriber);
            }

            internal void AgeWatchlist(TimeSpan age)
            {
                // Read through the non-generic IDictionary so the entry type need not be known
                // here.
                var watchlist = (IDictionary)typeof(RDPBruteForceBlocker).GetField("_watchlist", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this);
                foreach (var remoteHostInfo in watchlist.Values)
                {
                    var lastEncounter = remoteHostInfo.GetType().GetProperty("LastEncounter", BindingFlags.NonPublic | BindingFlags.Instance);
                    // Moves each entry's last encounter back by age; for example, 61 minutes makes
                    // a host seen just now look as if it was seen over an hour ago.
                    lastEncounter.SetValue(remoteHostInfo, ((DateTime)lastEncounter.GetValue(remoteHostInfo)) - age);
                }
            }
        }

        public RDPBruteForceBlockerTests()
        {
            lock (_mails)
            {
                _mails.Clear();
            }
            // These must be set before the service is built, because the query resolves its folder
            // from EVENTLOG_ROOT when it is constructed.
            Environment.SetEnvironmentVariable("EVENTLOG_ROOT", _root);
            // Keeps Mono's local event log under this test's root, so Entries reads only this
            // test's Application log.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(_root, "eventlog"));
            Environment.SetEnvironmentVariable("NETSH_RULES_FILE", Path.Combine(_root, "rules.txt"));
            // netsh.exe is the stand-in, copied beside the tests.
            Environment.SetEnvironmentVariable("PATH", AppDomain.CurrentDomain.BaseDirectory + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            _service = new TestService();
            // Starting enables the watcher, which creates its log folder and takes files already
            // in it as seen.
            _service.Start();
        }

        public void Dispose()
        {
            _service.Stop();
        }

        /// <summary>
        /// Writes failed logons from one address, each under its own user name so that the log entry
        /// it leaves can be told apart.
        /// </summary>
        private void WriteRecords(string ipAddress, int count, string system = "<EventID>4625</EventID><Level>0</Level><Task>12544</Task>")
        {
            for (int i = 0; i < count; i++)
            {
                // D5 gives names such as 00012 that sort ordinally in write order, and the watcher
                // uses that order when two files share a write time.
                var name = Path.Combine(_root, "Security", (++_recordNumber).ToString("D5"));
                File.WriteAllText(name + ".tmp", "<Event xmlns=\"http://schemas.microsoft.com/win/2004/08/events/event\"><System>" + system + "</System><EventData><Data Name=\"TargetUserName\">" + UserOf(_recordNumber) + "</Data><Data Name=\"IpAddress\">" + ipAddress + "</Data></EventData></Event>");
                // The record is written under .tmp and then renamed, so the *.xml scan never picks
                // up a half-written record.
                File.Move(name + ".tmp", name + ".xml");
            }
        }

        private static string UserOf(int recordNumber)
        {
            return "user" + recordNumber.ToString("D5");
        }

        private string[] Entries(string text)
        {
            return new EventLog("Application").Entries.Cast<EventLogEntry>().Select(e => e.Message).Where(m => m.Contains(text)).ToArray();
        }

        private string[] Rules()
        {
            var rulesFile = Path.Combine(_root, "rules.txt");
            // A missing file means no block has been added yet.
            return File.Exists(rulesFile) ? File.ReadAllLines(rulesFile) : new string[0];
        }

        private string[] Mails()
        {
            lock (_mails)
            {
                return _mails.ToArray();
            }
        }

        /// <summary>
        /// A mail server on localhost that answers every command and keeps the text of each message.
        /// </summary>
        private static List<string> StartMailServer()
        {
            var mails = new List<string>();
            // The port is fixed, so the mail server configured for the service must point here.
            var listener = new TcpListener(IPAddress.Loopback, 2525);
            listener.Start();
            // The accept loop never ends, so the thread is a background thread and does not keep
            // the test process alive.
            new Thread(() =>
            {
                while (true)
                {
                    using (var client = listener.AcceptTcpClient())
                    {
                        var reader = new StreamReader(client.GetStream());
                        var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
                        writer.WriteLine("220 localhost");
                        string line;
                        StringBuilder mail = null;
                        // QUIT or a closed stream ends the session, and every other command gets
                        // an answer.
                        while ((line = reader.ReadLine()) != null && line != "QUIT")
                        {
                            // Inside DATA, each line up to the lone dot belongs to the message.
                            if (mail != null && line != ".")
                            {
                                mail.AppendLine(line);
                                continue;
                            }
                            if (mail != null)
                            {
                                lock (mails)
                                {
                                    mails.Add(mail.ToString());
                                }
                            }
                            // A dot has just stored the open message; DATA opens a new one, and
                            // any other line leaves none open.
                            mail = line == "DATA" ? new StringBuilder() : null;
                            writer.WriteLine(line == "DATA" ? "354 go on" : "250 OK");
                        }
                        writer.WriteLine("221 bye");
                    }
                }
            }) { IsBackground = true }.Start();
            return mails;
        }

        /// <summary>
        /// Reading the event log while the service writes to it may throw; that read counts as not yet.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            // Waits up to 20 seconds, checking every 100 ms.
            var deadline = DateTime.Now.AddSeconds(20);
            while (true)
            {
                try
                {
                    if (condition())
                    {
                        return;
                    }
                }
                catch (Exception)
                {
                }
                Assert.True(DateTime.Now < deadline, "timed out");
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Waits until the last record written has brought its "exceeded" entry, then gives the
        /// block (a netsh process) and the mail that follow it time to land.
        /// </summary>
        private void WaitForLastRecordPastLimit()
        {
            // Each record carries its own user, so an entry naming the last one (user00010 after
            // ten records) shows that every earlier record was handled, because records are
            // delivered in write order.
            WaitFor(() => Entries("exceeded max allowed logon failures").Any(m => m.Contains(UserOf(_recordNumber))));
            // Nothing marks when the rule and mail after the entry arrive, so a fixed pause stands
            // in for a wait.
            Thread.Sleep(1000);
        }

        [Fact]
        public void HearsFailedLogonsAndLogsAnAddressPastTheLimit()
        {
            WriteRecords("203.0.113.5", 10);
            WaitForLastRecordPastLimit();
            // The tenth failure is the first past the limit, so there is exactly one entry.
            Assert.Single(Entries("IP 203.0.113.5 exceeded max allowed logon failures"));
        }

        [Fact]
        public void RecordsTheQueryRejectsOrWithoutAnAddressCountForNothing()
        {
            // Nine failures are counted first, then come four records the service must ignore: a
            // successful logon, another level, another task and no address. If any of those
            // counted, the limit would be reached sooner and more than one entry would appear.
            WriteRecords("203.0.113.5", 9);
            WriteRecords("203.0.113.5", 1, "<EventID>4624</EventID><Level>0</Level><Task>12544</Task>");
            WriteRecords("203.0.113.5", 1, "<EventID>4625</EventID><Level>4</Level><Task>12544</Task>");
            WriteRecords("203.0.113.5", 1, "<EventID>4625</EventID><Level>0</Level><Task>12545</Task>");
            WriteRecords("-", 1);
            WriteRecords("203.0.113.5", 1);
            WaitForLastRecordPastLimit();
            Assert.Single(Entries("exceeded max allowed logon failures"));
        }

        [Fact]
        public void NothingCountsWhilePausedAndCountingResumesOnContinue()
        {
            // If all 20 failures counted there would be eleven entries, so a single entry shows
            // that the ten written while paused were dropped.
            _service.Pause();
            WriteRecords("203.0.113.5", 10);
            _service.Continue();
            WriteRecords("203.0.113.5", 10);
            WaitForLastRecordPastLimit();
            Assert.Single(Entries("exceeded max allowed logon failures"));
        }

        [Fact]
        public void BlocksAndMailsAnAddressOnceHoweverManyMoreFailuresCome()
        {
            WriteRecords("203.0.113.5", 15);
            WaitForLastRecordPastLimit();
            // Every failure from the tenth on logs an entry, so failures 10 to 15 give six
            // entries, while the rule and the mail stay at one each.
            Assert.Equal(6, Entries("IP 203.0.113.5 exceeded max allowed logon failures").Length);
            Assert.Equal(new[] { "advfirewall firewall add rule name=RDP bruteforce attempt - block ip 203.0.113.5 action=block dir=in remoteip=203.0.113.5" }, Rules());
            Assert.Contains("Subject: RDP brute-force attempt on " + Environment.MachineName + " from 203.0.113.5", Assert.Single(Mails()));
        }

        [Fact]
        public void AnAddressThatDoesNotParseAddsNoRule()
        {
            // The wait still needs this address's entry to appear, so it passes the limit, yet no
            // rule is added.
            WriteRecords("999.0.113.5", 10);
            WaitForLastRecordPastLimit();
            Assert.Empty(Rules());
        }

        [Fact]
        public void WhitelistedAddressesAreNeitherCountedBlockedNorMailed()
        {
            WriteRecords("127.0.0.1", 12);
            WriteRecords("203.0.113.5", 10);
            WaitForLastRecordPastLimit();
            Assert.Single(Entries("exceeded max allowed logon failures"));
            Assert.DoesNotContain(Rules(), r => r.Contains("127.0.0.1"));
            Assert.DoesNotContain(Mails(), m => m.Contains("127.0.0.1"));
        }

        [Theory]
        [InlineData(25, 51, false)]
        [InlineData(26, 50, false)]
        [InlineData(26, 51, true)]
        public void WarnsOfADistributedAttackPastBothThresholds(int addresses, int failures, bool warned)
        {
            for (int i = 0; i < failures; i++)
            {
                // i % addresses spreads the failures round robin. With 26 addresses and 51
                // failures, 25 addresses get two and one gets one, so no address nears the limit.
                // The cases show that a warning needs more than 25 addresses and more than 50
                // failures.
                WriteRecords("203.0.113." + (100 + i % addresses), 1);
            }
            // A warning that never comes cannot be waited for, so a fixed pause is used.
            Thread.Sleep(3000);
            var warnings = Mails().Where(m => m.Contains("Potential distributed brute-force RDP logon attack")).ToArray();
            Assert.Equal(warned ? 1 : 0, warnings.Length);
            if (warned)
            {
                Assert.All(Enumerable.Range(100, addresses), n => Assert.Contains("203.0.113." + n, warnings[0]));
            }
        }

        [Fact]
        public void AnAddressLastSeenOverAnHourAgoStartsAfresh()
        {
            WriteRecords("203.0.113.5", 10);
            WaitForLastRecordPastLimit();
            // With the entry over an hour old, the delisting pass drops it, so the next ten
            // failures count from zero and bring a second entry, rule and mail.
            _service.AgeWatchlist(TimeSpan.FromMinutes(61));
            _service.RunTimer("DelistExpiredEntries");
            WriteRecords("203.0.113.5", 10);
            WaitForLastRecordPastLimit();
            Assert.Equal(2, Entries("exceeded max allowed logon failures").Length);
            Assert.Equal(2, Rules().Length);
            Assert.Equal(2, Mails().Length);
        }

        [Fact]
        public void ARecycledWatcherCountsEachNewRecordOnceAndTheReplacedOneStops()
        {
            var replacedWatcher = _service.Watcher();
            // Replaces the watcher now. If the old one still delivered, each record would count
            // twice, and twenty counts would give eleven entries.
            _service.RunTimer("RecycleListener");
            WriteRecords("203.0.113.5", 10);
            WaitForLastRecordPastLimit();
            Assert.Single(Entries("exceeded max allowed logon failures"));
            Assert.False((bool)replacedWatcher.GetType().GetProperty("Enabled").GetValue(replacedWatcher));
        }

        [Fact]
        public void AnErrorFromTheWatcherEndsNothingAndLaterRecordsCount()
        {
            // The log out of reach for a while: the watcher reports errors with no record.
            Directory.Delete(Path.Combine(_root, "Security"));
            // The folder is empty, so the non-recursive Delete succeeds. For about a second, each
            // 200 ms poll finds the folder gone and raises an event with no record, and the
            // service must take these and keep running.
            Thread.Sleep(1000);
            // The folder is recreated before writing, so the next poll reads it again and the ten
            // records pass the limit once.
            Directory.CreateDirectory(Path.Combine(_root, "Security"));
            WriteRecords("203.0.113.5", 10);
            WaitForLastRecordPastLimit();
            Assert.Single(Entries("IP 203.0.113.5 exceeded max allowed logon failures"));
        }
    }
}
