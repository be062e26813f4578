using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;
using Xunit;

namespace Tests
{
    /// <summary>The rules that the feeds and the pages rest on, called directly.</summary>
    public class RuleTests
    {
        [Fact]
        public void GetCamValueSkipsTheTypeAndFallsBackByOptionality()
        {
            // The first entry is the camera type and is skipped, so "IP=type" is never returned
            // for IP.
            string[] settings = { "IP=type", "IP=10.0.0.5", "ID=3", "REALTIME=1" };
            Assert.Equal("10.0.0.5", MiscUtils.GetCamValue(settings, "IP", false));
            Assert.Equal("3", MiscUtils.GetCamValue(settings, "ID", true));
            // A missing key falls back to "1" when the last argument is false and to "" when it is
            // true. An array holding only the type entry behaves as missing.
            Assert.Equal("1", MiscUtils.GetCamValue(settings, "PWD", false));
            Assert.Equal("", MiscUtils.GetCamValue(settings, "PWD", true));
            Assert.Equal("1", MiscUtils.GetCamValue(new[] { "IP=only" }, "IP", false));
        }

        [Fact]
        public void MultiLangReadsSectionsAndFallsBack()
        {
            string file = Path.GetTempFileName();
            // Written as UTF-16. The key before any section, the line without a space and the
            // repeated <English> section are all ignored.
            File.WriteAllText(file, "IDS_X before\r\n<English>\r\nIDS_A Hello there\r\nnospace\r\n<Deutsch>\r\nIDS_A Hallo\r\n<English>\r\nIDS_B ignored\r\n", Encoding.Unicode);
            MultiLang lang = new MultiLang();
            // Lines that are ignored do not make Load fail.
            Assert.True(lang.Load(file));
            Assert.Equal("Hello there", lang.GetString("IDS_A", "English", "x"));
            Assert.Equal("Hallo", lang.GetString("IDS_A", "Deutsch", "x"));
            Assert.Equal("x", lang.GetString("IDS_B", "English", "x"));
            Assert.Equal("x", lang.GetString("IDS_X", "English", "x"));
            Assert.Equal("x", lang.GetString("IDS_A", "Français", "x"));
            // English is counted once even though its section appears twice.
            Assert.Equal(2, lang.GetAvailableLanguages().Length);

            File.WriteAllText(file, "<English>\r\nIDS_A One\r\nIDS_A Two\r\n", Encoding.Unicode);
            MultiLang duplicate = new MultiLang();
            // A key repeated within a section makes Load return false, and the first value is
            // kept.
            Assert.False(duplicate.Load(file));
            Assert.Equal("One", duplicate.GetString("IDS_A", "English", "x"));
            // A missing file also gives false rather than throwing.
            Assert.False(new MultiLang().Load(file + ".missing"));
            File.Delete(file);
        }

        [Fact]
        public void CameraChangeMarksTheListsItsVisibilityReaches()
        {
            // HttpApplicationState has no public constructor, so Activator with nonPublic true
            // builds one outside ASP.NET.
            HttpApplicationState app = (HttpApplicationState)Activator.CreateInstance(typeof(HttpApplicationState), true);
            // Keys are a list kind and a user joined by "\n", with an empty user for the public
            // and global lists. The expected arrays below follow this order.
            string[] keys = { "PublicUsers\n", "GlobalRegisteredUsers\n", "RegisteredUser\nop1", "RegisteredUser\nop2", "Operator\nop1", "Operator\nop2" };
            // For each visibility: which lists are rebuilt ("none") and which only get a new time.
            var expected = new Dictionary<Definitions.VisibilityLevels, string[]> {
                { Definitions.VisibilityLevels.OperatorOwnerOnly, new[] { "", "", "", "", "time", "" } },
                { Definitions.VisibilityLevels.Public, new[] { "none", "none", "none", "none", "time", "time" } },
                { Definitions.VisibilityLevels.Operators, new[] { "", "", "", "", "time", "time" } },
                { Definitions.VisibilityLevels.RegisteredViewers, new[] { "", "none", "none", "", "time", "" } },
                { Definitions.VisibilityLevels.OperatorsAndRegisteredViewers, new[] { "", "none", "none", "", "time", "time" } },
            };
            // Each visibility starts from a fresh map, so marks from one case cannot leak into the
            // next.
            foreach (var e in expected)
            {
                Dictionary<string, Definitions.UpdateValue> map = new Dictionary<string, Definitions.UpdateValue>();
                foreach (string key in keys)
                    map[key] = new Definitions.UpdateValue("old", "data");
                app["UpdateMap"] = map;
                // op1 owns the changed camera. Its operator list gets a new time in every case,
                // while op2's list follows the visibility.
                SessionUtils.UpdateFeedsMapOnCameraChange(app, "op1", e.Key);
                for (int i = 0; i < keys.Length; i++)
                {
                    // "none" in sData means the list is rebuilt, a changed sTime means it only
                    // gets a new time, and anything else means untouched. For example, Public
                    // rebuilds all four viewer lists and re-times both operator lists.
                    string state = map[keys[i]].sData == "none" ? "none" : map[keys[i]].sTime != "old" ? "time" : "";
                    Assert.True(e.Value[i] == state, e.Key + " " + keys[i].Replace("\n", "/") + ": " + state);
                }
            }
        }
    }
}

namespace Tests
{
    /// <summary>The recording rules, called directly over the portal's SQL Server stand-in and the
    /// archival server stand-in of this process.</summary>
    [Collection("Portal")]
    public class RecordingRuleTests
    {
        readonly Portal m_Portal;
        public RecordingRuleTests(Portal portal) { m_Portal = portal; }

        /// <summary>
        /// The connection string matches Portal.Sql's except for pooling. The update map holds only
        /// "admin\n". The stop event starts unset, and the monitor test sets it in finally.
        /// </summary>
        static HttpApplicationState App()
        {
            HttpApplicationState app = (HttpApplicationState)Activator.CreateInstance(typeof(HttpApplicationState), true);
            app["ConnectionString"] = "server=127.0.0.1,14331;database=uVMS;User ID=uvms;Password=uvms";
            app["UpdateMap"] = new Dictionary<string, Definitions.UpdateValue> { { "admin\n", new Definitions.UpdateValue("", "") } };
            app["StopEvent"] = new System.Threading.ManualResetEvent(false);
            return app;
        }

        /// <summary>
        /// Counts rows whose FileName ends with the given name, using LIKE with a leading %.
        /// </summary>
        int Registered(string file)
        {
            return (int)m_Portal.Sql("SELECT Count(*) from Recordings WHERE FileName LIKE @p0", "%" + file);
        }

        /// <summary>
        /// Waits at most 60 × 500 ms = 30 s and returns silently. The assertion that follows
        /// reports any timeout.
        /// </summary>
        static void WaitUntil(Func<bool> check)
        {
            for (int i = 0; i < 60 && !check(); i++)
                System.Threading.Thread.Sleep(500);
        }

        [Fact]
        public void MonitorSplitsRegistersOnStateChangesAndEndsAtRegistered()
        {
            HttpApplicationState app = App();
            string alias = "uVMS_rule" + Guid.NewGuid().ToString("N").Substring(0, 11);
            // The alias is registered as a live broadcast and an archival source, the archival
            // source is committed and started, and its status is read into the struct that
            // AddRecordingTask takes.
            new AutoServerConfigLib.ManagerClass().AddStaticLiveBroadcast(alias, "10.0.0.1", 1, true, true, true, -1, 2, 0, "rule", true, "", "", "");
            UArchivalAdminLib.UArchivalAdminClass admin = new UArchivalAdminLib.UArchivalAdminClass();
            admin.AddLiveSource("127.0.0.1", alias, "rule", "f", 60, "uVMS", "rule");
            admin.Commit();
            UARCHIVALSERVERLib.UArchivalControlClass control = new UARCHIVALSERVERLib.UArchivalControlClass();
            control.ManualStart("127.0.0.1", alias, 1, 0);
            UARCHIVALSERVERLib.SOURCE_STATUS status = new UARCHIVALSERVERLib.SOURCE_STATUS();
            control.GetSourceStatus("127.0.0.1", alias, ref status);

            // The monitor reads ARCHIVE\127.0.0.1\ALIAS\YYYY\MM\DD as the archival server writes it.
            string archive = Path.Combine(m_Portal.Run, "rule");
            DateTime now = DateTime.Now;
            string day = archive + "\\127.0.0.1\\" + alias + "\\" + now.Year + "\\" + now.Month.ToString("d2") + "/" + now.Day.ToString("d2");
            Directory.CreateDirectory(day);
            // The first file exists before the monitor starts.
            File.WriteAllText(Path.Combine(day, alias + "a.mp4"), "a");

            ArchivalMonitor monitor = new ArchivalMonitor();
            monitor.Init(app);
            try
            {
                // Started two hours ago: past the 60 minute split, the files so far are registered.
                monitor.AddRecordingTask(status, alias, "ruleowner", "Rule", "ruleop", "G", "Cam", archive, "uVMS_v", Definitions.VisibilityLevels.Public,
                    now.AddHours(-2), "", "", "", "", "", Definitions.PlayerType.UMPUnicastTCP, true);
                // The final true makes this a manual task, as IsRecordingManual confirms.
                Assert.True(monitor.IsRecordingManual(alias));
                WaitUntil(() => Registered(alias + "a.mp4") == 1);
                Assert.Equal(1, Registered(alias + "a.mp4"));

                // Recording to waiting for its time range: the new files are registered.
                File.WriteAllText(Path.Combine(day, alias + "b.mp4"), "b");
                lock (UARCHIVALSERVERLib.ArchivalSources.Status)
                    UARCHIVALSERVERLib.ArchivalSources.Status[UARCHIVALSERVERLib.ArchivalSources.Key("127.0.0.1", alias)] = (int)Definitions.RecordingStatus.waiting_for_recording_suitable_time_range;
                WaitUntil(() => Registered(alias + "b.mp4") == 1);
                Assert.Equal(1, Registered(alias + "b.mp4"));
                // The earlier file is not registered twice.
                Assert.Equal(1, Registered(alias + "a.mp4"));

                // Back to registered: the last files are registered and the task ends.
                control.ManualStart("127.0.0.1", alias, 1, 0);
                File.WriteAllText(Path.Combine(day, alias + "c.mp4"), "c");
                control.ManualStop("127.0.0.1", alias);
                WaitUntil(() => monitor.GetCurrentNumberOfTasks() == 0);
                Assert.Equal(0, monitor.GetCurrentNumberOfTasks());
                Assert.Equal(1, Registered(alias + "c.mp4"));
                Assert.False(monitor.IsRecordingManual(alias));
            }
            finally
            {
                ((System.Threading.ManualResetEvent)app["StopEvent"]).Set();
                // Recording rows are removed by the name given to AddRecordingTask.
                m_Portal.Sql("DELETE FROM Recordings WHERE RecordingName = N'Rule'");
            }
        }

        [Fact]
        public void ScheduleItemsFireAtTheirMinuteAndOneTimeItemsOnce()
        {
            HttpApplicationState app = App();
            string alias = "uVMS_sched" + Guid.NewGuid().ToString("N").Substring(0, 10);
            // Schedule times sit on a fixed date, as in RecordingTests, so only the hour and
            // minute matter.
            DateTime at = new DateTime(2000, 1, 1, 10, 15, 0);
            DBAccess.AddScheduleItem(app, alias, at, true, false, "t1");
            DBAccess.AddScheduleItem(app, alias, at.AddMinutes(30), false, false, "t1");
            DBAccess.AddScheduleItem(app, alias, at, false, true, "t2");

            // The 10:45 row is not due at 10:15, so two items come back: a recurring start and a
            // manual stop.
            List<Definitions.RecordingScheduleItem> items = DBAccess.GetScheduleItems(app, at).FindAll(i => i.sAlias == alias);
            Assert.Equal(2, items.Count);
            Assert.Contains(items, i => i.nAction == 1 && !i.bManual);
            Assert.Contains(items, i => i.nAction == 2 && i.bManual);
            // A second read in the same minute returns a single item, so the one-time row fires
            // only once.
            Assert.Single(DBAccess.GetScheduleItems(app, at).FindAll(i => i.sAlias == alias));

            DBAccess.AddScheduleItem(app, alias, at, false, true, "t3");
            DBAccess.RemoveScheduleItem(app, alias, true, false);
            Assert.Equal(2, (int)m_Portal.Sql("SELECT Count(*) from Schedule WHERE Alias = @p0", alias));
            DBAccess.AddScheduleItem(app, alias, at, false, true, "t4");
            DBAccess.RemoveScheduleItem(app, alias, false, false);
            // After these removals exactly one row remains for the alias, and it is a one-time
            // row.
            Assert.Equal(1, (int)m_Portal.Sql("SELECT Count(*) from Schedule WHERE Alias = @p0 AND OneTime = 1", alias));
            Assert.Equal(1, (int)m_Portal.Sql("SELECT Count(*) from Schedule WHERE Alias = @p0", alias));
            // This call clears the remaining one-time row, leaving no rows for the alias.
            DBAccess.RemoveScheduleItem(app, alias, false, true);
            Assert.Equal(0, (int)m_Portal.Sql("SELECT Count(*) from Schedule WHERE Alias = @p0", alias));
        }

        [Fact]
        public void HlsFolderIsNewUntilFiftyThenReused()
        {
            // The trailing "/" is needed because the test joins root and folder names by plain
            // concatenation.
            string root = Path.Combine(m_Portal.Run, "hlsrule") + "/";
            Directory.CreateDirectory(root);
            string name = MiscUtils.GetHLSFolder(root);
            Assert.Matches("^[A-Y]{8}$", name);
            Assert.True(Directory.Exists(root + name));
            // Adds 49 folders, making 50 together with the first.
            for (int i = 1; i < 50; i++)
                Directory.CreateDirectory(root + "F" + i.ToString("d2"));
            string reused = MiscUtils.GetHLSFolder(root);
            Assert.True(Directory.Exists(root + reused));
            // At 50 folders an existing one is reused, so the count stays 50.
            Assert.Equal(50, Directory.GetDirectories(root).Length);
        }
    }
}
