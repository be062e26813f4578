/*
 * Exercises the recordings archive against the shared Portal fixture. Some rows are written
 * straight into the Recordings table by AddRecording, and one comes from recording a real camera.
 * The tests check the portal's GetRecordings, UpdateRecordings, DeleteRecordings, PerformCleanup
 * and FileID download answers against the rows and files. Search turns one or two criteria into
 * the eleven GetRecordings arguments and reduces the answer to a sorted list of recording names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>The archive: search, visibility and player changes, downloads, deletes and cleanup.</summary>
    [Collection("Portal")]
    public class ArchiveTests
    {
        /// <summary>
        /// Shared by every class in the "Portal" collection; xUnit does not run the classes of one
        /// collection in parallel.
        /// </summary>
        readonly Portal m_Portal;
        public ArchiveTests(Portal portal) { m_Portal = portal; }

        /// <summary>
        /// Inserts a recording row directly. The owner is used as both CameraOwner and Operator,
        /// the camera is "C"+tag and the group "G"+tag, Metadata1 to 5 are tag+"a" to tag+"e", the
        /// row spans one hour from start, and PlayerType is 2. With tag "k7" the metadata become
        /// "k7a" to "k7e".
        /// </summary>
        void AddRecording(string name, string owner, string tag, int vis, DateTime start, string file)
        {
            m_Portal.Sql("INSERT INTO Recordings (RecordingName, CameraOwner, Operator, CameraName, GroupName, VirtualFolder, FileName, VisibilityLevel, TimeStart, TimeEnd, Metadata1, Metadata2, Metadata3, Metadata4, Metadata5, PlayerType) " +
                "VALUES (@p0, @p1, @p1, @p2, @p3, N'uVMS_test', @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12, 2)",
                name, owner, "C" + tag, "G" + tag, file, vis, start, start.AddHours(1), tag + "a", tag + "b", tag + "c", tag + "d", tag + "e");
        }

        /// <summary>GetRecordings with one criterion set (index 0 to 10), the rest " ".</summary>
        static string[] Search(Client c, int criterion, string value, int criterion2 = -1, string value2 = null)
        {
            // By the tests' use, the eleven slots are: 0 name, 1 owner, 2 group, 3 camera, 4 and 5
            // the date range, and 6 to 10 Metadata1 to 5. A single space leaves a slot unset.
            string[] args = { " ", " ", " ", " ", " ", " ", " ", " ", " ", " ", " " };
            args[criterion] = value;
            // The second criterion serves the date range, which needs slots 4 and 5 together.
            if (criterion2 >= 0) args[criterion2] = value2;
            List<string> names = new List<string>();
            // Each recording in the answer is a link whose text ends in " - Unreal Player"; the
            // text before that is the name.
            foreach (Match m in Regex.Matches(c.State("GetRecordings", args), ">([^<>]*) - Unreal Player</a>"))
                names.Add(m.Groups[1].Value);
            // Ordinal sort, so the result compares with the expected arrays in whatever order the
            // portal lists them.
            names.Sort(StringComparer.Ordinal);
            return names.ToArray();
        }

        [Fact]
        public void SearchFindsByEachCriterionWhatTheSearcherMaySee()
        {
            string owner = Accounts.Operator(true);
            // The tag is the owner's name without its first two characters. It goes into the
            // camera, group and metadata values, so criteria built from it match this owner's
            // rows.
            string tag = owner.Substring(2);
            for (int vis = 1; vis <= 4; vis++)
                AddRecording("R" + vis + tag, owner, tag, vis, new DateTime(2020, 5, 10, 10, 0, 0), "none");
            Client op = Accounts.LoggedIn(owner);
            Client viewer = Accounts.LoggedIn(Accounts.User(op, true, false));
            Client cameraOnly = Accounts.LoggedIn(Accounts.User(op, false, true));
            Client otherOp = Accounts.LoggedIn(Accounts.Operator(false));

            string[] all = { "R1" + tag, "R2" + tag, "R3" + tag, "R4" + tag };
            Assert.Equal(new[] { "R3" + tag }, Search(op, 0, "R3" + tag));
            Assert.Equal(all, Search(op, 1, owner));
            Assert.Equal(all, Search(op, 2, "G" + tag));
            Assert.Equal(all, Search(op, 3, "C" + tag));
            // Dates are written day first: "10/05/2020" as both bounds finds the 10 May rows, and
            // "11/05/2020" a little further on finds none.
            Assert.Equal(all, Search(op, 4, "10/05/2020", 5, "10/05/2020"));
            // meta 0 searches slot 6 for tag+"a", and so on up to meta 4, which searches slot 10
            // for tag+"e".
            for (int meta = 0; meta < 5; meta++)
                Assert.Equal(all, Search(op, 6 + meta, tag + (char)('a' + meta)));
            Assert.Empty(Search(op, 4, "11/05/2020", 5, "11/05/2020"));

            Client visitor = new Client();
            visitor.Get("Archive.aspx"); // the page the search is made from sets the session's language
            // The expected lists give the rule per viewer. Level 2 reaches anyone, level 4 the
            // owner's registered viewers, level 3 other operators, and level 1 only the owner. The
            // camera-only user gets no more than a visitor.
            Assert.Equal(new[] { "R2" + tag }, Search(visitor, 6, tag + "a"));
            Assert.Equal(new[] { "R2" + tag }, Search(cameraOnly, 6, tag + "a"));
            Assert.Equal(new[] { "R2" + tag, "R4" + tag }, Search(viewer, 6, tag + "a"));
            Assert.Equal(new[] { "R2" + tag, "R3" + tag }, Search(otherOp, 6, tag + "a"));
            // A search with no criterion is refused.
            Assert.Equal("RecordingsList\nmessage\n", op.State("GetRecordings", " ", " ", " ", " ", " ", " ", " ", " ", " ", " ", " "));
        }

        [Fact]
        public void RecordedFilesMoveBetweenPublicAndSecuredDownloadAndDelete()
        {
            string owner = Accounts.Operator(true);
            Client op = Accounts.LoggedIn(owner);
            Cameras.NewGroup(op, owner, "Arc", 2, 2);
            try
            {
                string alias = Cameras.New(op, owner, "Arc", "Cam", Cameras.Static, 0, 2, 2);
                op.State("StartRecording", alias, owner, "Arc", "Cam", "Clip", "2", " ", " ", " ", " ", " ", "2");
                // The clip's file is put in the public "p" folder with the text that the owner's
                // download must return later. inSecured is only the path where the file is
                // expected after the move.
                string inPublic = m_Portal.RecordedFile("p", alias, "clip.mp4", "the clip");
                string inSecured = m_Portal.RecordingPath("s", alias, "clip.mp4");
                op.State("StopRecording", alias, owner);
                string id = "";
                // The row appears only after StopRecording is handled, so this polls up to 60
                // times at 500 ms. Convert.ToString turns a missing value into "". The sleep sits
                // in the loop step, so it also runs once after the id is found.
                for (int i = 0; i < 60 && id == ""; i++, Thread.Sleep(500))
                    id = Convert.ToString(m_Portal.Sql("SELECT RecordingID from Recordings WHERE CameraOwner = @p0", owner));

                // Public (2) to registered viewers (4): the file moves to the secured folder.
                op.State("UpdateRecordings4,1 " + id + "_2,2");
                Assert.False(File.Exists(inPublic));
                Assert.True(File.Exists(inSecured));
                // The row follows the file: level 4, PlayerType 1, and a FileName under the
                // secured "s" folder.
                Assert.Equal(1, (int)m_Portal.Sql("SELECT Count(*) from Recordings WHERE RecordingID = @p0 AND VisibilityLevel = 4 AND PlayerType = 1 AND FileName LIKE N'%s\\127.0.0.1\\%'", Convert.ToInt32(id)));

                Client other = Accounts.LoggedIn(Accounts.Operator(true));
                // Another operator's download of this id gets an empty body; the owner's download
                // gets the file text.
                Assert.Equal("", other.Get("State.aspx?FileID=" + id + "&Name=Clip"));
                Assert.Equal("the clip", op.Get("State.aspx?FileID=" + id + "&Name=Clip"));

                // Another operator's delete leaves the file in place; only the owner's delete
                // removes both file and row.
                other.State("DeleteRecordings" + id);
                Assert.True(File.Exists(inSecured));
                op.State("DeleteRecordings" + id);
                Assert.False(File.Exists(inSecured));
                Assert.Equal(0, (int)m_Portal.Sql("SELECT Count(*) from Recordings WHERE RecordingID = @p0", Convert.ToInt32(id)));
            }
            finally
            {
                // Runs even when an assertion fails, so the group does not stay behind for later
                // tests.
                Cameras.DeleteGroup(op, owner, "Arc", 2);
            }
        }

        [Fact]
        public void CleanupDeletesRecordingsOlderThanTheDate()
        {
            // "old" plus six random hex digits keeps these two rows and files apart from other
            // tests.
            string owner = "old" + Guid.NewGuid().ToString("N").Substring(0, 6);
            string[] files = { Path.Combine(m_Portal.Run, owner + "1.mp4"), Path.Combine(m_Portal.Run, owner + "2.mp4") };
            foreach (string file in files)
            {
                File.WriteAllText(file, "old");
                AddRecording("Old", owner, owner, 2, new DateTime(2001, 1, 1), file);
            }
            Client admin = Accounts.LoggedIn("admin", "admin");
            // A cutoff of 1 January 2000 finds nothing older. A cutoff of 1 January 2002 takes
            // both rows, dated 2001. The count of 2 holds while no other rows predate 2002; the
            // other AddRecording calls use 2020.
            Assert.Equal("CleanupMessageNo files found to cleanup\nmessage\n", admin.State("PerformCleanup01/01/2000"));
            Assert.Equal("CleanupMessageCleanup Done, files deleted: 2\nmessage\n", admin.State("PerformCleanup01/01/2002"));
            Assert.False(File.Exists(files[0]) || File.Exists(files[1]));
            Assert.Equal(0, (int)m_Portal.Sql("SELECT Count(*) from Recordings WHERE CameraOwner = @p0", owner));
        }
    }
}
