using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>Recording, schedules, HLS and the archive, from operators' sessions and the site's
    /// background threads, over the archival and media server stand-ins.</summary>
    [Collection("Portal")]
    public class RecordingTests
    {
        /// <summary>
        /// The one portal fixture of the "Portal" collection, so every test here talks to the same
        /// running site and database.
        /// </summary>
        readonly Portal m_Portal;
        public RecordingTests(Portal portal) { m_Portal = portal; }


        string Source(string alias)
        {
            return Regex.Match(m_Portal.MediaServer(), "source 127.0.0.1/" + alias + " status=(\\d+)").Groups[1].Value;
        }

        /// <summary>
        /// Returns the raw reply: "" when the start is accepted, otherwise an OperationMessage or
        /// ERROR text. The five metadata values and the trailing "2" reappear as Metadata1..5 and
        /// PlayerType = 2 in the stored recording that the first test checks.
        /// </summary>
        static string Start(Client op, string alias, string owner, string group, string camera, string recording, int vis)
        {
            return op.State("StartRecording", alias, owner, group, camera, recording, vis.ToString(), "m1", "m2", "m3", "m4", "m5", "2");
        }

        /// <summary>
        /// Reads the single digit that follows the alias and "\nsubfield\n" in the operator tree.
        /// The first test expects 0 right after a start and 1 once a recorded file exists.
        /// </summary>
        static string IsRecording(Client op, string alias)
        {
            return Regex.Match(op.State("GetOperatorTree", "\nline\n"), alias + "\nsubfield\n(\\d)").Groups[1].Value;
        }

        [Fact]
        public void ManualRecordingIsTrackedAndItsFilesRegisteredOnStop()
        {
            // A random operator name per test keeps tests from sharing accounts, groups or
            // schedule rows.
            string user = Accounts.Operator(true);
            Client op = Accounts.LoggedIn(user);
            Cameras.NewGroup(op, user, "Rec", 2, 2);
            try
            {
                string alias = Cameras.New(op, user, "Rec", "Cam", Cameras.Static, 0, 2, 2);
                Assert.Equal("", Start(op, alias, user, "Rec", "Cam", "Manual" + user, 2));
                Assert.Matches("source 127.0.0.1/" + alias + " status=4 .*ArchivalRoot\\\\p\n", m_Portal.MediaServer());
                // ManualRecordingTimeLimit (60) puts a one-time stop into the schedule.
                Assert.Equal(1, (int)m_Portal.Sql("SELECT Count(*) from Schedule WHERE Alias = @p0 AND Action = 2 AND OneTime = 1 AND Time = @p1", alias, new DateTime(2000, 1, 1, DateTime.Now.Hour, DateTime.Now.Minute, 0).AddMinutes(60).AddDays(0)));
                // No file has been written yet, so the tree flag is still 0.
                Assert.Equal("0", IsRecording(op, alias));

                // A file in today's \p folder for the alias is what turns the flag to 1. The site
                // only notices it on a later pass, hence the poll.
                m_Portal.RecordedFile("p", alias, "part1.mp4", "video");
                Assert.Equal("1", Poll.Until(() => IsRecording(op, alias), s => s == "1"));

                // A recording that cannot be stored stays with the monitor, which stores it later.
                m_Portal.Sql("ALTER TABLE Recordings RENAME TO RecordingsAway");
                // The stop still answers "" although the table is gone; the failure only appears
                // in the event log files. The poll joins all of those files together, because it
                // is not known which file gets the line.
                try
                {
                    Assert.Equal("", op.State("StopRecording", alias, user));
                    string log = Path.Combine(m_Portal.Run, "eventlog", "Application");
                    Assert.Contains("no such table: Recordings", Poll.Until(() => string.Concat(Directory.GetFiles(log).Select(File.ReadAllText)), s => s.Contains("no such table: Recordings")));
                }
                finally
                {
                    // The table must be renamed back even if the checks fail, both for the
                    // monitor's later retry and for every other test in the collection.
                    m_Portal.Sql("ALTER TABLE RecordingsAway RENAME TO Recordings");
                }
                // After the stop the source is back at 1, and the schedule no longer holds the
                // one-time stop or any other row for the alias.
                Assert.Equal("1", Source(alias));
                Assert.Equal(0, (int)m_Portal.Sql("SELECT Count(*) from Schedule WHERE Alias = @p0", alias));
                // Waits for the monitor's retry to insert the row now that the table exists again;
                // the exact contents are checked next.
                Poll.Until(() => m_Portal.Sql("SELECT Count(*) from Recordings WHERE RecordingName = @p0", "Manual" + user).ToString(), s => s == "1");
                Assert.Equal(1, (int)m_Portal.Sql("SELECT Count(*) from Recordings WHERE RecordingName = @p0 AND CameraOwner = @p1 AND Operator = @p1 AND CameraName = N'Cam' AND GroupName = N'Rec' AND VisibilityLevel = 2 AND PlayerType = 2 AND Metadata1 = N'm1' AND Metadata5 = N'm5' AND FileName LIKE N'%part1.mp4'", "Manual" + user, user));
            }
            finally
            {
                // DeleteGroup also removes the cameras, so the five camera slots are free again
                // for the next test.
                Cameras.DeleteGroup(op, user, "Rec", 2);
            }
        }

        [Fact]
        public void RecordingRefusalsAnswerTheirMessages()
        {
            // An operator without recording rights gets ERROR:Redirect, even with placeholder
            // camera values.
            Assert.Equal("ERROR:Redirect", Start(Accounts.LoggedIn(Accounts.Operator(false)), "uVMS_x", "x", "x", "x", "x", 2));
            string user = Accounts.Operator(true);
            Client op = Accounts.LoggedIn(user);
            Cameras.NewGroup(op, user, "Lim", 2, 2);
            // Collects each started alias so that finally can stop every one of them, even when an
            // assertion fails partway.
            List<string> started = new List<string>();
            try
            {
                string dynamic = Cameras.New(op, user, "Lim", "Dyn", "DYNAMIC\ncam\nPWD=abc\ncam\nREALTIME=1", 0, 2, 2);
                // A DYNAMIC camera that has not pushed a connection is refused, and its source
                // stays at status 1.
                Assert.Equal("OperationMessageCan not start recording. Camera is not connected to Server\nmessage\n", Start(op, dynamic, user, "Lim", "Dyn", "r", 2));
                Assert.Equal("1", Source(dynamic));
                // ConcurrentRecordingsLimit is 4.
                for (int i = 1; i <= 4; i++)
                {
                    // Four static cameras take all four concurrent recordings. Together with Dyn
                    // the group holds five cameras, the free version's limit.
                    string alias = Cameras.New(op, user, "Lim", "S" + i, Cameras.Static, 0, 2, 2);
                    Assert.Equal("", Start(op, alias, user, "Lim", "S" + i, "r", 2));
                    started.Add(alias);
                }
                // Dyn is still not connected, yet the reply is now the limit message, so the limit
                // is checked before the connection.
                Assert.Equal("OperationMessageLimit of allowed concurrent recordings reached\nmessage\n", Start(op, dynamic, user, "Lim", "Dyn", "r", 2));
            }
            finally
            {
                // The 6 s sleep below is one 5 s monitor pass plus a margin, after every stop has
                // been sent.
                foreach (string alias in started)
                    op.State("StopRecording", alias, user);
                Cameras.DeleteGroup(op, user, "Lim", 2);
                Thread.Sleep(6000); // the monitor lets go of stopped tasks on its next pass
            }
        }

        [Fact]
        public void ScheduledRecordingStartsAndStopsAtItsMinutes()
        {
            string user = Accounts.Operator(true);
            Client op = Accounts.LoggedIn(user);
            Cameras.NewGroup(op, user, "Sch", 2, 2);
            try
            {
                string alias = Cameras.New(op, user, "Sch", "Cam", Cameras.Static, 0, 2, 2);
                DateTime now = DateTime.Now;
                // An interval around now: stored, and a start is queued at once.
                string around = now.AddMinutes(-1).ToString("HH:mm") + "---" + now.AddMinutes(30).ToString("HH:mm");
                // The schedule travels as the last field of UpdateCamera's settings_schedule
                // message as "HH:mm---HH:mm".
                Assert.Equal("", op.State("UpdateCamera", "settings_schedule", user, "Sch", alias, "Cam", Cameras.Static, "0", "2", "2", "none", "2", around));
                // One interval is stored as two recurring rows.
                Assert.Equal(2, (int)m_Portal.Sql("SELECT Count(*) from Schedule WHERE Alias = @p0 AND OneTime = 0", alias));
                Assert.Contains("\nsubfield\n" + around + "\nsched\n\nsubfield\n", op.State("GetOperatorTree", "\nline\n"));
                // Because now lies inside the interval, the start is queued at once, and the
                // source reaches 4 without waiting for a minute boundary.
                Assert.Equal("4", Poll.Until(() => Source(alias), s => s == "4"));

                // An interval about to come: the queued stop, then the start and stop at its minutes.
                // Late in a minute the next one may begin before the schedule is stored, and a
                // minute's items are read once, as it begins: then the one after is taken.
                DateTime next = DateTime.Now.AddMinutes(DateTime.Now.Second > 45 ? 2 : 1);
                // A one-minute interval. For example, at 10:20:50 the seconds exceed 45, so next
                // is 10:22 and coming is "10:22---10:23".
                string coming = next.ToString("HH:mm") + "---" + next.AddMinutes(1).ToString("HH:mm");
                Assert.Equal("", op.State("UpdateCamera", "settings_schedule", user, "Sch", alias, "Cam", Cameras.Static, "0", "2", "2", "none", "2", coming));
                // Replacing the schedule first stops the running recording.
                Assert.Equal("1", Poll.Until(() => Source(alias), s => s == "1"));
                // Up to 140 s covers waiting for coming's first minute, which can be two
                // boundaries away, plus a monitor pass.
                Assert.Equal("4", Poll.Until(() => Source(alias), s => s == "4", 140));
                Assert.Equal("1", Poll.Until(() => Source(alias), s => s == "1", 80));
            }
            finally
            {
                Cameras.DeleteGroup(op, user, "Sch", 2);
            }
        }

        /// <summary>
        /// Recording rights are not needed for HLS, so this operator has none.
        /// </summary>
        [Fact]
        public void HlsStartsInAFolderUnderHlsShowsInTreeAndFeedsAndStops()
        {
            string user = Accounts.Operator(false);
            Client op = Accounts.LoggedIn(user);
            Cameras.NewGroup(op, user, "Hls", 2, 2);
            try
            {
                string alias = Cameras.New(op, user, "Hls", "Cam", Cameras.Static, 0, 2, 2);
                Assert.Equal("", op.State("StartHLS", alias, user));
                // An anonymous client's public feed list must link a player at /HLS/<eight letters
                // A–Y>/<alias>.m3u8. The folder name is the kind GetHLSFolder makes, as
                // RecordingRuleTests checks.
                string url = Regex.Match(new Client().State("GetPublicFeeds", "\nline\n"), "<a href=\"([^\"]*/HLS/[A-Y]{8}/" + alias + ".m3u8)\">HLS Player</a>").Groups[1].Value;
                Assert.StartsWith("http://127.0.0.1:" + Portal.HttpPort + "/HLS/", url);
                Assert.StartsWith("#EXTM3U", new HttpClient().GetStringAsync(url).Result);
                Assert.Contains("\nsubfield\n1\nsubfield\nHLS in progress\nline\n", op.State("GetOperatorTree", "\nline\n"));

                Assert.Equal("", op.State("StopHLS", alias, user));
                Assert.DoesNotContain("hls " + alias, m_Portal.MediaServer());
                Assert.DoesNotContain("HLS Player", new Client().State("GetPublicFeeds", "\nline\n"));

                // A pushed camera: HLS only while connected; the monitor notices when it ends.
                string dynamic = Cameras.New(op, user, "Hls", "Dyn", "DYNAMIC\ncam\nPWD=abc\ncam\nREALTIME=1", 0, 2, 2);
                Assert.Equal("OperationMessageCan not start HLS. Camera is not connected.\nmessage\n", op.State("StartHLS", dynamic, user));
                m_Portal.SetLiveConnections(dynamic);
                Assert.Equal("", op.State("StartHLS", dynamic, user));
                // An empty list disconnects it. The poll waits for the camera's tree entry to
                // reach the expected field sequence, then checks it carries the waiting message.
                m_Portal.SetLiveConnections();
                string tree = Poll.Until(() => op.State("GetOperatorTree", "\nline\n"), t => t.Contains(dynamic + "\nsubfield\n0\nsubfield\n0\nsubfield\n\nsubfield\n0\nsubfield\nnone\nsubfield\n3\nsubfield\n"));
                Assert.Contains("HLS will automatically continue when the camera is connected", tree);
                op.State("StopHLS", dynamic, user);
            }
            finally
            {
                // Clears the connections in finally so no later test sees a pushed camera as
                // connected.
                m_Portal.SetLiveConnections();
                Cameras.DeleteGroup(op, user, "Hls", 2);
            }
        }

        [Fact]
        public void SiteStartQueuesTheCamerasInsideAScheduledInterval()
        {
            string user = Accounts.Operator(true);
            Client op = Accounts.LoggedIn(user);
            Cameras.NewGroup(op, user, "Boot", 2, 2);
            try
            {
                string inside = Cameras.New(op, user, "Boot", "In", Cameras.Static, 0, 2, 2);
                string outside = Cameras.New(op, user, "Boot", "Out", Cameras.Static, 0, 2, 2);
                DateTime now = DateTime.Now;
                // Two intervals, now inside the first.
                string intervals = now.AddMinutes(-1).ToString("HH:mm") + "---" + now.AddMinutes(30).ToString("HH:mm") + "\nsched\n" +
                    now.AddMinutes(40).ToString("HH:mm") + "---" + now.AddMinutes(50).ToString("HH:mm");
                // Inside gets two intervals joined by "\nsched\n", with now in the first. Outside
                // only gets the later one, 40 to 50 minutes ahead.
                op.State("UpdateCamera", "settings_schedule", user, "Boot", inside, "In", Cameras.Static, "0", "2", "2", "none", "2", intervals);
                op.State("UpdateCamera", "settings_schedule", user, "Boot", outside, "Out", Cameras.Static, "0", "2", "2", "none", "2",
                    now.AddMinutes(40).ToString("HH:mm") + "---" + now.AddMinutes(50).ToString("HH:mm"));

                // The archival server stand-in starts empty with the site; what the start queues
                // is registered with it again.
                m_Portal.Restart();
                // After the restart, the site start must queue inside again, while outside gets no
                // source because its interval has not begun.
                Poll.Until(() => Source(inside), s => s != "");
                Assert.NotEqual("", Source(inside));
                Assert.Equal("", Source(outside));
            }
            finally
            {
                // Cleanup goes straight to SQL instead of through op, whose login predates the
                // restart. Schedule rows are found through the Cameras table, so they must go
                // before the camera rows.
                m_Portal.Sql("DELETE FROM Schedule WHERE Alias IN (SELECT CameraAlias FROM Cameras WHERE Owner = @p0)", user);
                m_Portal.Sql("DELETE FROM Cameras WHERE Owner = @p0", user);
                m_Portal.Sql("DELETE FROM Groups WHERE Owner = @p0", user);
            }
        }
    }
}
