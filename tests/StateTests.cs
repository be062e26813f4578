/*
 * These tests post State.aspx jobs through Client.State on sessions opened by Accounts. They check
 * the answers, table rows through Portal.Sql and the folders and broadcasts listed by
 * Portal.MediaServer. Answers separate rows with "\nline\n" and fields with "\nfield\n". The
 * listing jobs begin with their name and a stamp; posting that stamp back yields an empty answer
 * until the listed data changes. The Portal fixture is shared across the "Portal" collection, so
 * each test makes its own operator and deletes the groups it creates in finally blocks.
 */
using System;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>State.aspx's management jobs, posted from logged-in sessions.</summary>
    [Collection("Portal")]
    public class StateTests
    {
        /// <summary>
        /// xUnit injects the Portal fixture of the "Portal" collection.
        /// </summary>
        readonly Portal m_Portal;
        public StateTests(Portal portal) { m_Portal = portal; }

        static string Stamp(string answer, string name)
        {
            // The stamp runs from the end of the name to the first "\nline\n". Example:
            // "OperatorTree1234\nline\nYard…" with name "OperatorTree" gives start 12 and length
            // 16 - 12 = 4, so "1234". An answer without "\nline\n" makes the length negative and
            // Substring throws.
            return answer.Substring(name.Length, answer.IndexOf("\nline\n") - name.Length);
        }

        [Fact]
        public void OperatorTreeAndFeedsAnswerAgainOnlyAfterAChange()
        {
            string user = Accounts.Operator(false);
            Client op = Accounts.LoggedIn(user);
            Client admin = Accounts.LoggedIn("admin", "admin");
            // Built from the operator's name, so the admin group does not clash with those of
            // other tests on the shared portal.
            string shared = "Shared" + user;
            admin.State("NewAdminGroup" + shared);
            Cameras.NewGroup(op, user, "Yard", 2, 2);
            try
            {
                Cameras.New(op, user, "Yard", "Gate", Cameras.Static, 0, 2, 2);
                // A bare "\nline\n" carries no stamp, so the full tree comes back.
                string tree = op.State("GetOperatorTree", "\nline\n");
                Assert.Contains("\nline\nYard\nfield\n1\nfield\n2\nsubfield\n", tree);
                Assert.Contains("\nline\nGate\nfield\n2\nfield\n0\nsubfield\nuVMS_", tree);
                // The admin's shared group shows up in this operator's tree too.
                Assert.Contains("\nline\n" + shared + "\nfield\n1\nfield\n3\nsubfield\n", tree);
                string feeds = op.State("GetOperatorFeeds", "\nline\n");
                Assert.Contains("\nline\nYard\nfield\n" + user + "\nfield\nGate\nfield\n", feeds);

                // The stamp just received means nothing has changed since, so both listings answer
                // empty.
                Assert.Equal("", op.State("GetOperatorTree", "\nline\n" + Stamp(tree, "OperatorTree")));
                Assert.Equal("", op.State("GetOperatorFeeds", "\nline\n" + Stamp(feeds, "OperatorFeeds")));

                Thread.Sleep(1100); // the feeds' time stamp counts whole seconds
                // A new camera changes the data, so the same old stamps now bring back answers
                // that include it.
                Cameras.New(op, user, "Yard", "Gate2", Cameras.Static, 0, 2, 2);
                Assert.Contains("\nline\nGate2\nfield\n2", op.State("GetOperatorTree", "\nline\n" + Stamp(tree, "OperatorTree")));
                Assert.Contains("\nfield\nGate2\nfield\n", op.State("GetOperatorFeeds", "\nline\n" + Stamp(feeds, "OperatorFeeds")));
            }
            finally
            {
                // Runs even if an assertion fails, so the shared portal is not left holding these
                // groups.
                Cameras.DeleteGroup(op, user, "Yard", 2);
                admin.State("AdminDeleteGroup" + shared);
            }
        }

        [Fact]
        public void GroupsCarryTheirCamerasThroughRenameVisibilityAndDelete()
        {
            string user = Accounts.Operator(false);
            Client op = Accounts.LoggedIn(user);
            Cameras.NewGroup(op, user, "Hall", 2, 2);
            // A new group gets two media server folders, one ending _s and one ending _p, under
            // its archival root's s and p subfolders. The doubled escapes match one literal
            // backslash.
            Assert.Matches("folder uVMS_\\w+_s auth=4 .*ArchivalRoot\\\\s\n", m_Portal.MediaServer());
            Assert.Matches("folder uVMS_\\w+_p auth=2 .*ArchivalRoot\\\\p\n", m_Portal.MediaServer());
            string alias = Cameras.New(op, user, "Hall", "Desk", Cameras.Static, 0, 2, 2);
            Assert.Contains("broadcast " + alias + " STATIC auth=2 disconnects=0", m_Portal.MediaServer());

            // UpdateGroup: owner, new name, old name, URL, (unused), visibility, old visibility, player
            Assert.Equal("", op.State("UpdateGroup", user, "Hall2", "Hall", "none", "x", "4", "2", "2"));
            // After the rename, the tree shows the group as Hall2 with its new visibility.
            Assert.Contains("\nline\nHall2\nfield\n1\nfield\n4\nsubfield\n", op.State("GetOperatorTree", "\nline\n"));
            // The camera's row follows the group to its new name.
            Assert.Equal(1, (int)m_Portal.Sql("SELECT Count(*) from Cameras WHERE CameraAlias = @p0 AND GroupName = N'Hall2'", alias));
            // The visibility change raised the broadcast's auth from 2 to 4 and disconnected its
            // players once.
            Assert.Contains("broadcast " + alias + " STATIC auth=4 disconnects=1", m_Portal.MediaServer());

            // Deleting the group removes its camera's row and broadcast as well.
            Cameras.DeleteGroup(op, user, "Hall2", 4);
            Assert.DoesNotContain("\nline\nHall2\nfield\n", op.State("GetOperatorTree", "\nline\n"));
            Assert.Equal(0, (int)m_Portal.Sql("SELECT Count(*) from Cameras WHERE CameraAlias = @p0", alias));
            Assert.DoesNotContain("broadcast " + alias, m_Portal.MediaServer());
        }

        [Fact]
        public void CamerasOfEachSourceTypeBecomeBroadcastsWithinTheFreeLimit()
        {
            string user = Accounts.Operator(true);
            Client op = Accounts.LoggedIn(user);
            Cameras.NewGroup(op, user, "Types", 4, 2);
            string[] settings = {
                Cameras.Static, "DYNAMIC\ncam\nPWD=abc\ncam\nREALTIME=1",
                "RTSP\ncam\nURL=rtsp://10.0.0.6/s\ncam\nTRANSPORT=0\ncam\nSYNCH=1\ncam\nREALTIME=0", "RTMP\ncam\nPWD=x\ncam\nREALTIME=1",
                "MPEG2TS\ncam\nURL=239.0.0.1:1234\ncam\nCHANNEL=2\ncam\nREALTIME=1", "MMS\ncam\nURL=mms://10.0.0.7/a\ncam\nREALTIME=1" };
            // The source each broadcast line is expected to end with, in the same order as
            // settings.
            string[] sources = { "10.0.0.5#1", "abc", "10.0.0.6/s", "x", "239.0.0.1:1234", "10.0.0.7/a" };
            try
            {
                for (int i = 0; i < settings.Length; i++)
                {
                    // The source type is the first line of the settings, e.g. "RTSP".
                    string kind = settings[i].Substring(0, settings[i].IndexOf('\n'));
                    // Public cameras are open (2), others need a session (4).
                    string alias = Cameras.New(op, user, "Types", kind, settings[i], i % 2 == 0 ? 2 : 3, 4, 2);
                    Assert.Contains("broadcast " + alias + " " + kind + " auth=" + (i % 2 == 0 ? 2 : 4) + " disconnects=0 " + sources[i], m_Portal.MediaServer());
                    // Each camera but the last (MMS) is deleted before the next is made.
                    if (i < settings.Length - 1)
                        Assert.Equal("", op.State("DeleteCamera", user, "Types", kind, alias, "2", "4"));
                }
                string mms = Cameras.AliasOf(op, "MMS");

                // "full": the broadcast is made again from the new settings.
                Assert.Equal("", op.State("UpdateCamera", "full", user, "Types", mms, "MMS2", "MMS\ncam\nURL=mms://10.0.0.8/b", "2", "4", "2", "none", "2", "none"));
                Assert.Contains("broadcast " + mms + " MMS auth=2 disconnects=0 10.0.0.8/b", m_Portal.MediaServer());
                // Settings only: a visibility change sets the authentication and disconnects players.
                Assert.Equal("", op.State("UpdateCamera", "settings", user, "Types", mms, "MMS2", "MMS\ncam\nURL=mms://10.0.0.8/b", "5", "4", "2", "none", "2", "none"));
                Assert.Contains("broadcast " + mms + " MMS auth=4 disconnects=1 10.0.0.8/b", m_Portal.MediaServer());

                // With the MMS camera and Static2 to Static5, the group holds five cameras, so the
                // sixth NewCamera gets the free-version message instead of an empty answer.
                for (int i = 2; i <= 5; i++)
                    Cameras.New(op, user, "Types", "Static" + i, Cameras.Static, 0, 4, 2);
                Assert.Equal("OperationMessageFree version allows up to 5 cameras in the system\nmessage\n",
                    op.State("NewCamera", user, "Types", "Static6", Cameras.Static, "0", "4", "none", "2"));
            }
            finally
            {
                Cameras.DeleteGroup(op, user, "Types", 4);
            }
        }

        [Fact]
        public void AdminManagesSharedGroupsOperatorsAndTheActivityLog()
        {
            string user = Accounts.Operator(false);
            Client op = Accounts.LoggedIn(user);
            Cameras.NewGroup(op, user, "Own", 3, 2);
            // Inserted before the admin logs in, so the login's trim has this 40-day-old row to
            // remove.
            m_Portal.Sql("INSERT INTO SysLog (Time, Username, Action) VALUES (@p0, N'old', N'Old entry')", DateTime.Now.AddDays(-40));
            Client admin = Accounts.LoggedIn("admin", "admin");
            // SysLogDays (30) trims the log when admin logs in.
            Assert.Equal(0, (int)m_Portal.Sql("SELECT Count(*) from SysLog WHERE Username = N'old'"));

            string tree = admin.State("GetAdminTree", "\nline\n");
            Assert.Contains("\nline\n" + user + "\nfield\n0\nfield\n0First Last<br>", tree);
            Assert.Contains("\nline\nOwn\nfield\n1\nfield\n", tree);
            // The stamp rule holds for the admin tree too.
            Assert.Equal("", admin.State("GetAdminTree", "\nline\n" + Stamp(tree, "AdminTree")));

            string shared = "Sh" + user;
            // The group name is appended to the job name, as one argument.
            admin.State("NewAdminGroup" + shared);
            Assert.Equal(1, (int)m_Portal.Sql("SELECT Count(*) from Groups WHERE Owner = N'admin' AND GroupName = @p0", shared));
            // AdminUpdateGroup: owner, new name, old name, archive root (a new root gets its folders).
            string root = System.IO.Path.Combine(m_Portal.Run, "shared");
            admin.State("AdminUpdateGroup", "admin", shared + "x", shared, root);
            Assert.Equal(1, (int)m_Portal.Sql("SELECT Count(*) from Groups WHERE Owner = N'admin' AND GroupName = @p0 AND ArchivalRoot = @p1", shared + "x", root));
            // The group's public folder now lies under the new root.
            Assert.Contains(" auth=2 " + root + "\\p\n", m_Portal.MediaServer());
            admin.State("AdminDeleteGroup" + shared + "x");
            Assert.Equal(0, (int)m_Portal.Sql("SELECT Count(*) from Groups WHERE Owner = N'admin' AND GroupName = @p0", shared + "x"));

            // Rights: the operator may now record; its session is ended.
            admin.State("AdminUpdateOperator", user, "1");
            Assert.Equal(2, Convert.ToInt32(m_Portal.Sql("SELECT Usertype from Users WHERE Username = @p0", user)));
            // The operator's old session is refused with a redirect.
            Assert.Equal("ERROR:Redirect", op.State("GetOperatorTree", "\nline\n"));

            // The admin's rights change is written to the activity log.
            Assert.Contains("\nfield\nadmin\nfield\nAdmin Update Operator Rights: " + user + "\nline\n", admin.State("AdminViewSysLog1"));

            admin.State("AdminDeleteOperator", user, "1");
            // Deleting an operator also removes the users it owns and, as the next assertion
            // shows, its groups.
            Assert.Equal(0, (int)m_Portal.Sql("SELECT Count(*) from Users WHERE Username = @p0 OR Owner = @p0", user));
            Assert.Equal(0, (int)m_Portal.Sql("SELECT Count(*) from Groups WHERE Owner = @p0", user));

            admin.State("AdminDeleteSysLog");
            // Clearing the log leaves exactly one SysLog row.
            Assert.Equal(1, (int)m_Portal.Sql("SELECT Count(*) from SysLog"));
        }

        [Fact]
        public void OperatorManagesItsRegisteredUsers()
        {
            string owner = Accounts.Operator(false);
            Client op = Accounts.LoggedIn(owner);
            string user = Accounts.User(op, true, true);
            Client registered = Accounts.LoggedIn(user);

            string list = op.State("GetRegUsers", "\nline\n");
            // A row holds the owner, the user, the first name and the last name.
            Assert.Contains("\nline\n" + owner + "\nfield\n" + user + "\nfield\nFirst\nfield\nLast\nfield\n", list);
            // The stamp follows the "UsersList" name.
            Assert.Equal("", op.State("GetRegUsers", "\nline\n" + Stamp(list, "UsersList")));

            // Another operator's user, or rights outside a registered user's, are refused.
            Client other = Accounts.LoggedIn(Accounts.Operator(false));
            Assert.Equal("ERROR", other.State("UpdateRegUser", user, "1"));
            Assert.Equal("ERROR", other.State("DeleteRegUser" + user));
            Assert.Equal("ERROR", op.State("UpdateRegUser", user, "0"));
            // None of the refused requests changed the user's type.
            Assert.Equal(5, Convert.ToInt32(m_Portal.Sql("SELECT Usertype from Users WHERE Username = @p0", user)));

            // Rights 1 + 2: a registered viewer; the user's session is ended.
            op.State("UpdateRegUser", user, "1");
            Assert.Equal(3, Convert.ToInt32(m_Portal.Sql("SELECT Usertype from Users WHERE Username = @p0", user)));
            // The registered user's old session no longer answers HeartBeat.
            Assert.Equal("ERROR", registered.State("HeartBeat", "x"));

            op.State("DeleteRegUser" + user);
            Assert.Equal(0, (int)m_Portal.Sql("SELECT Count(*) from Users WHERE Username = @p0", user));
            // After deletion the user no longer appears anywhere in the owner's list.
            Assert.DoesNotContain(user, op.State("GetRegUsers", "\nline\n"));
        }
    }
}
