/*
 * Checks the live-feed list that GetPublicFeeds returns and the camera a registered user can
 * connect for themselves. Feeds asks for the full list, and Names pulls each entry's camera name
 * so the tests can compare what different kinds of viewer get. Pushed cameras are listed only
 * while m_Portal marks their alias as connected. Each test that sets connections therefore clears
 * them in finally, before the next test in the collection runs.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>The live feeds that GetPublicFeeds gives each kind of viewer, and the user's own camera.</summary>
    [Collection("Portal")]
    public class FeedsTests
    {
        readonly Portal m_Portal;
        public FeedsTests(Portal portal) { m_Portal = portal; }

        /// <summary>The camera names in a GetPublicFeeds answer, in order.</summary>
        static List<string> Names(string answer)
        {
            List<string> names = new List<string>();
            // Each entry is "\nline\n" followed by owner, group and camera name, separated by
            // "\nfield\n". The third value is captured, so an entry of op, Vis, V2 gives "V2".
            foreach (Match m in Regex.Matches(answer, "\nline\n[^\n]*\nfield\n[^\n]*\nfield\n([^\n]*)\nfield\n"))
                names.Add(m.Groups[1].Value);
            return names;
        }

        /// <summary>
        /// The bare separator asks for the whole list. A stamp after it asks only for changes; the
        /// polling test expects an empty answer until the list changes.
        /// </summary>
        static string Feeds(Client c) { return c.State("GetPublicFeeds", "\nline\n"); }


        [Fact]
        public void EachViewerSeesTheCamerasItsVisibilityAllows()
        {
            string user = Accounts.Operator(false);
            Client op = Accounts.LoggedIn(user);
            Client otherOp = Accounts.LoggedIn(Accounts.Operator(false));
            Client viewer = Accounts.LoggedIn(Accounts.User(op, true, false));
            Client cameraOnly = Accounts.LoggedIn(Accounts.User(op, false, true));
            Client otherViewer = Accounts.LoggedIn(Accounts.User(otherOp, true, false));
            Client admin = Accounts.LoggedIn("admin", "admin");
            Client adminsViewer = Accounts.LoggedIn(Accounts.User(admin, true, false));
            op.Get("UpdateProfile.aspx");
            op.Post("UpdateProfile.aspx", new Dictionary<string, string> { { "TextBoxURL", "example.org/?q=\"a\"&b=1" }, { "What", "RadioButtonProfile" }, { "ButtonUpdate", "Save Changes" } });
            Cameras.NewGroup(op, user, "Vis", 1, 2);
            try
            {
                // One camera per visibility: 1 owner only, 2 public, 3 operators, 4 registered viewers, 5 both.
                for (int vis = 1; vis <= 5; vis++)
                    Cameras.New(op, user, "Vis", "V" + vis, Cameras.Static, vis, 1, vis == 4 ? 1 : 2);
                // Levels 1 and 3 reach none of these clients. Visitors, a camera-only user and
                // another operator's viewer see only the public V2. The operator's own viewer and
                // a viewer registered by admin also get V4 and V5.
                string anonymous = Feeds(new Client());
                Assert.Equal(new[] { "V2" }, Names(anonymous));
                // The operator's website links its name, as text in the page.
                Assert.Contains("\nfield\n<a href=\"http://example.org/?q=&quot;a&quot;&amp;b=1\" target=\"oper\">" + user + "</a>\nfield\n", anonymous);
                Assert.Equal(new[] { "V2" }, Names(Feeds(cameraOnly)));
                Assert.Equal(new[] { "V2" }, Names(Feeds(otherViewer)));
                string seen = Feeds(viewer);
                Assert.Equal(new[] { "V2", "V4", "V5" }, Names(seen));
                Assert.Equal(new[] { "V2", "V4", "V5" }, Names(Feeds(adminsViewer)));

                // The player type picks the links: UMP over TCP in the page, Flash with the session.
                string alias4 = Cameras.AliasOf(op, "V4");
                // V2's link goes to ViewUMS over TCP with no session, and V4's to ViewFlash with
                // RT=1 and SID=1. The host part stays the literal __ServerIP__ text in the answer.
                Assert.Contains("ViewUMS.aspx?IP=__ServerIP__\n:5119&Protocol=TCP&Alias=" + Cameras.AliasOf(op, "V2") + "&Name=V2\"", seen);
                Assert.Contains("ViewFlash.aspx?IP=__ServerIP__\n:5119&Alias=" + alias4 + "&RT=1&Name=V4&SID=1\"", seen);
            }
            finally
            {
                Cameras.DeleteGroup(op, user, "Vis", 1);
            }
        }

        [Fact]
        public void PushedCamerasAreListedOnlyWhileTheirEncoderIsConnected()
        {
            string user = Accounts.Operator(false);
            Client op = Accounts.LoggedIn(user);
            Cameras.NewGroup(op, user, "Live", 2, 2);
            try
            {
                // Dyn and Rtmp are pushed cameras; with no encoder connected, only Fixed is
                // listed.
                string dynamic = Cameras.New(op, user, "Live", "Dyn", "DYNAMIC\ncam\nPWD=abc\ncam\nREALTIME=1", 0, 2, 2);
                string rtmp = Cameras.New(op, user, "Live", "Rtmp", "RTMP\ncam\nPWD=x\ncam\nREALTIME=1", 0, 2, 2);
                Cameras.New(op, user, "Live", "Fixed", Cameras.Static, 0, 2, 2);
                Client visitor = new Client();
                string first = Feeds(visitor);
                Assert.Equal(new[] { "Fixed" }, Names(first));
                // The stamp is the text between "PublicFeedsList" and the first entry.
                string stamp = first.Substring("PublicFeedsList".Length, first.IndexOf("\nline\n") - "PublicFeedsList".Length);

                // After both aliases are marked connected, the stamped request is repeated until
                // its answer is non-empty.
                m_Portal.SetLiveConnections(dynamic, rtmp);
                string answer = Poll.Until(() => visitor.State("GetPublicFeeds", "\nline\n" + stamp), a => a != "");
                Assert.Equal(new[] { "Dyn", "Fixed", "Rtmp" }, Names(answer).ToArray().OrderBy());

                m_Portal.SetLiveConnections(rtmp);
                answer = Poll.Until(() => Feeds(visitor), a => !Names(a).Contains("Dyn"));
                Assert.Equal(new[] { "Fixed", "Rtmp" }, Names(answer).ToArray().OrderBy());
            }
            finally
            {
                m_Portal.SetLiveConnections();
                Cameras.DeleteGroup(op, user, "Live", 2);
            }
        }

        [Fact]
        public void HeartBeatAnswersErrorOnceLoggedOut()
        {
            Client op = Accounts.LoggedIn(Accounts.Operator(false));
            // The answer is empty while the session lives and "ERROR" after the logout post on
            // Operator.aspx.
            Assert.Equal("", op.State("HeartBeat", "x"));
            op.Post("Operator.aspx", new Dictionary<string, string> { { "ButtonLog", "Logout" } });
            Assert.Equal("ERROR", op.State("HeartBeat", "x"));
        }

        [Fact]
        public void ConnectMyCameraMakesTheUsersOwnFeedUntilLogout()
        {
            string owner = Accounts.Operator(false);
            Client op = Accounts.LoggedIn(owner);
            string user = Accounts.User(op, true, true);
            Client camera = Accounts.LoggedIn(user);
            string answer = camera.State("ConnectUserCam");
            // The answer starts with OnConnectUserCam, then a new alias of "uVMS_" and 20 hex
            // digits, then the button text. Without a match the alias is "" and the checks that
            // follow fail.
            string alias = Regex.Match(answer, "^OnConnectUserCam(uVMS_[0-9a-f]{20})Connect Unreal Live Server").Groups[1].Value;
            Assert.Contains("<br>Alias:&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;" + alias + "<br>", answer);
            // The camera is stored under the operator who registered the user, in group "***",
            // with DYNAMIC settings, and the media server gets a broadcast entry for it.
            Assert.Equal(1, (int)m_Portal.Sql("SELECT Count(*) from Cameras WHERE CameraAlias = @p0 AND Owner = @p1 AND GroupName = N'***' AND CameraSettings LIKE N'DYNAMIC%'", alias, owner));
            Assert.Contains("broadcast " + alias + " DYNAMIC auth=4 disconnects=0 " + user, m_Portal.MediaServer());
            try
            {
                m_Portal.SetLiveConnections(alias);
                // Once the alias is connected, the entry reads owner, "***", and the user's name
                // as the camera name, and it comes first in the list.
                string feeds = Poll.Until(() => Feeds(camera), a => a.Contains("\nline\n" + owner + "\nfield\n***\nfield\n" + user + "\nfield\n"));
                Assert.StartsWith("PublicFeedsList", feeds);
                Assert.Equal(user, Names(feeds)[0]);
            }
            finally
            {
                m_Portal.SetLiveConnections();
            }

            // Logging out from Default.aspx removes the camera, the "***" group and the broadcast
            // entry.
            camera.Post("Default.aspx", new Dictionary<string, string> { { "ButtonLog", "Logout" } });
            Assert.Equal(0, (int)m_Portal.Sql("SELECT Count(*) from Cameras WHERE CameraAlias = @p0", alias));
            Assert.Equal(0, (int)m_Portal.Sql("SELECT Count(*) from Groups WHERE Owner = @p0 AND GroupName = N'***'", owner));
            Assert.DoesNotContain("broadcast " + alias, m_Portal.MediaServer());
        }
    }

    static class Sorting
    {
        /// <summary>
        /// Sorts the given array in place by ordinal order and returns that same array. With
        /// System.Linq not imported in these files, the OrderBy() calls bind to this method.
        /// </summary>
        public static string[] OrderBy(this string[] names) { Array.Sort(names, StringComparer.Ordinal); return names; }
    }
}
