/*
 * Tests DCMPlatinumEventing against the queue-file client by sending events and then reading the
 * queue file back, one tab-split line per event. Each test gets its own eventing object for the
 * module folder eventmanager_tests. Dispose removes the folders, the history file and the registry
 * subtrees that any test writes, so the next test starts from nothing. The tests also cover the
 * once-a-day event history and its tamper check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.Win32;
using PlatinumCaller;
using Torritix.Pla.P1.MessageClient;
using Xunit;

namespace Tests
{
    public class EventingTests : IDisposable
    {
        /// <summary>
        /// Mode values passed as the last argument of each send.
        /// </summary>
        private const int ASYNC = 0;
        private const int SYNC = 1;
        private const string Module = "eventmanager";

        // The code's Windows paths under CommonApplicationData: each is one name under /usr on Linux.
        private static readonly string Telemetry = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\torritix\\Command Monitor\\Telemetry";
        /// <summary>
        /// Matches the module name given to the constructor below, so this test class's events are
        /// queued here.
        /// </summary>
        private static readonly string Folder = Telemetry + "\\eventmanager_tests";
        private static readonly string QueueFile = Path.Combine(Folder, QueueMessageClient.QueueFileName);
        /// <summary>
        /// Lies under eventmanager, not under the tests' module folder, because the history tests
        /// pass Module.
        /// </summary>
        private static readonly string HistoryFile = Telemetry + "\\eventmanager\\eventhistory.txt";

        /// <summary>
        /// xUnit builds a new instance of the class for each test, so each test has a fresh
        /// eventing object.
        /// </summary>
        private readonly DCMPlatinumEventing eventing = new DCMPlatinumEventing("1.2.3", "api-key", "secret-key", null, "eventmanager_tests");

        /// <summary>
        /// The eventing object is disposed before its folders are deleted; the whole Telemetry
        /// folder goes last, so it is removed recursively with anything left in it.
        /// </summary>
        public void Dispose()
        {
            eventing.Dispose();
            foreach (var path in new[] { Folder, Telemetry + "\\eventmanager", Telemetry })
                if (Directory.Exists(path))
                    Directory.Delete(path, true);
            // FolderPathErrorStopsTheClient puts a plain file at the folder path; File.Delete does
            // nothing when the path is absent.
            File.Delete(Folder);
            File.Delete(HistoryFile);
            // With false, a subtree that the current test did not create is skipped without an
            // exception.
            foreach (var key in new[] { @"SOFTWARE\Wow6432Node", "SYSTEM", "HARDWARE" })
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
        }

        // The queued lines, once there are count of them (async sends finish later), split into their fields.
        // Read with FileShare.ReadWrite, so that the client can go on appending meanwhile.
        private static string[][] Queued(int count)
        {
            var lines = new string[0];
            // Polls up to 100 times at 50 ms, about five seconds in all, and returns whatever
            // lines exist even if there are fewer than count, so the assertions can report the
            // shortfall.
            for (int i = 0; i < 100 && lines.Length < count; i++, Thread.Sleep(50))
                if (File.Exists(QueueFile))
                    using (var reader = new StreamReader(new FileStream(QueueFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                        lines = reader.ReadToEnd().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            return lines.Select(line => line.Split('\t')).ToArray();
        }

        [Fact]
        public void EventsReachTheQueueSyncAndAsync()
        {
            // Seven sends in each of two modes make 14 lines, each expected twice.
            foreach (var mode in new[] { SYNC, ASYNC })
            {
                eventing.HBEvent(mode);
                eventing.SendEvent(mode);
                eventing.SendEvent("TAG_ONLY", mode);
                eventing.SendEvent("TAG_BOOL", true, mode);
                eventing.SendEvent("TAG_STRING", "Grüße", mode);
                eventing.SendEvent("TAG_DOUBLE", 2.5, mode);
                eventing.SendEvent("TAG_LIST", new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("a", "b") }, mode);
            }
            // An empty tag, an empty string value and an empty list must queue nothing: if they
            // did, there would be 17 lines and the count check would fail.
            eventing.SendEvent("", true, SYNC);
            eventing.SendEvent("TAG_EMPTY", "", SYNC);
            eventing.SendEvent("TAG_EMPTY", new List<KeyValuePair<string, string>>(), SYNC);

            // Skip(1) drops the UTC time, which differs on every line. Empty tag, value and type
            // fields leave runs of bars, as in HEARTBEAT||||1.2.3|none.
            var lines = Queued(14).Select(fields => string.Join("|", fields.Skip(1))).ToList();
            Assert.Equal(14, lines.Count);
            foreach (var expected in new[] { "HEARTBEAT||||1.2.3|none", "ONETIMEPING||||1.2.3|none", "EVENT|TAG_ONLY|||1.2.3|none",
                "EVENT|TAG_BOOL|True|Boolean|1.2.3|none", "EVENT|TAG_STRING|Grüße|String|1.2.3|none",
                "EVENT|TAG_DOUBLE|2.5|Double|1.2.3|none", "EVENT|TAG_LIST|a=b|List|1.2.3|none" })
                Assert.Equal(2, lines.Count(line => line == expected));
        }

        [Fact]
        public void NothingIsSentWithoutKeys()
        {
            using (var withoutKey = new DCMPlatinumEventing("1.2.3", "", "secret-key", null, "eventmanager_tests"))
            {
                withoutKey.SendEvent("TAG", SYNC);
            }
            // An empty API key must leave the queue file uncreated.
            Assert.False(File.Exists(QueueFile));
        }

        [Fact]
        public void SystemInformationEventCarriesTheRegistryValues()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Wow6432Node\Microsoft\Windows NT\CurrentVersion"))
                key.SetValue("ProductName", "Windows 11 Pro");
            using (var key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Environment"))
                key.SetValue("PROCESSOR_ARCHITECTURE", "AMD64");
            using (var key = Registry.LocalMachine.CreateSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
                key.SetValue("VendorIdentifier", "GenuineIntel");
            // The key is created with no values; its existence alone is expected to give BIOS
            // Mode=UEFI.
            Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State").Dispose();

            eventing.SendSystemInfoEvent();

            // The event is sent asynchronously, so this polls for the one line. Field 2 is the tag
            // and field 3 holds the joined key=value pairs.
            var line = Assert.Single(Queued(1));
            Assert.Equal("SYSTEM_INFORMATION", line[2]);
            // BIOS Version and SMBIOS come out empty because the test writes no registry values
            // for them.
            Assert.Equal("OS Name=Microsoft Windows 11 Pro;OS Architecture=64-bit;System Bus=AMD64;Processor Type=GenuineIntel;BIOS Version =;SMBIOS=;BIOS Mode=UEFI", line[3]);
        }

        [Fact]
        public void ProxyChangeReachesTheEvents()
        {
            eventing.SendEvent("BEFORE", SYNC);
            eventing.UpdateProxySettings(new WebProxy("proxy.test", 8080));
            eventing.SendEvent("AFTER", SYNC);

            var lines = Queued(2);
            // The last field is the proxy for the end point: none before the change, and the
            // WebProxy URI after it.
            Assert.Equal("none", lines[0].Last());
            Assert.Equal("http://proxy.test:8080/", lines[1].Last());
        }

        [Fact]
        public void FolderPathErrorStopsTheClient()
        {
            // A file at the folder path makes the folder check fail on the first send.
            File.WriteAllText(Folder, "");
            eventing.SendEvent("NO_FOLDER", SYNC);
            File.Delete(Folder);
            eventing.SendEvent("FOLDER_AGAIN", SYNC);

            // The folder exists again after the second send, but no line was queued, because the
            // client stopped on the folder error.
            Assert.True(Directory.Exists(Folder));
            Assert.False(File.Exists(QueueFile));
        }

        [Fact]
        public void EventIsReportedOnceADay()
        {
            Assert.True(eventing.CheckEventIsUniqueToReport("event A", Module));
            Assert.False(eventing.CheckEventIsUniqueToReport("event A", Module));
            Assert.True(eventing.CheckEventIsUniqueToReport("event B", Module));

            // History lines have the form hash-yyyyMMddHHmmss.
            var hashA = File.ReadAllLines(HistoryFile)[0].Split('-')[0];
            // An entry two days old no longer blocks the event; reporting it again replaces that
            // entry, leaving one line.
            File.WriteAllText(HistoryFile, hashA + "-" + DateTime.UtcNow.AddDays(-2).ToString("yyyyMMddHHmmss") + Environment.NewLine);
            Assert.True(eventing.CheckEventIsUniqueToReport("event A", Module));
            Assert.Single(File.ReadAllLines(HistoryFile));

            var now = DateTime.UtcNow.ToString("yyyyMMddHHmmss");
            // With ten entries stamped now, a new event is refused.
            File.WriteAllLines(HistoryFile, Enumerable.Range(0, 10).Select(i => "hash" + i + "-" + now));
            Assert.False(eventing.CheckEventIsUniqueToReport("event C", Module));

            Assert.False(eventing.CheckEventIsUniqueToReport("event C", "othermodule"));
        }

        [Fact]
        public void TamperedEventHistoryIsFound()
        {
            // Null, empty or short hash lists are expected to count as untampered.
            Assert.False(eventing.IsFileTampered(",,", Module));
            Assert.False(eventing.IsFileTampered("", Module));
            Assert.False(eventing.IsFileTampered(null, Module));

            File.WriteAllText(HistoryFile, "0cc175b9c0f1b6a831c399e269772661-20261211000000" + Environment.NewLine);
            string hash;
            using (var sha256 = SHA256.Create())
                hash = string.Concat(sha256.ComputeHash(File.ReadAllBytes(HistoryFile)).Select(b => b.ToString("x2")));
            // The third comma-separated field is the lowercase hex SHA-256 of the history file;
            // appending any text breaks the match.
            Assert.False(eventing.IsFileTampered("omacim-hash,datamanager-hash," + hash, Module));

            File.AppendAllText(HistoryFile, "changed");
            Assert.True(eventing.IsFileTampered("omacim-hash,datamanager-hash," + hash, Module));
        }
    }
}
