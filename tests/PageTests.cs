/*
 * Drives the portal's pages through Client as a browser would: Get loads a page and Post sends its
 * form. The tests then check where the client ended up (Url), the page HTML, and the text of
 * single elements. They cover login and logout per user type, the registration and profile checks,
 * the password reminder, the language list, and which user types each page admits. They also cover
 * the links that the single and group player pages build. Groups made here are deleted in finally.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    /// <summary>The pages' jobs, driven as a browser does.</summary>
    [Collection("Portal")]
    public class PageTests
    {
        readonly Portal m_Portal;
        public PageTests(Portal portal) { m_Portal = portal; }

        [Fact]
        public void LoginSendsEachUserTypeToItsPageAndLogsOut()
        {
            // After login each user type lands on its own page: admin on Admin.aspx, an operator
            // on Operator.aspx, and a registered user on Default.aspx.
            Client admin = Accounts.LoggedIn("admin", "admin");
            Assert.Equal("/Admin.aspx", admin.Url);

            Client op = Accounts.LoggedIn(Accounts.Operator(false));
            Assert.Equal("/Operator.aspx", op.Url);

            Client viewerAndCamera = Accounts.LoggedIn(Accounts.User(op, true, true));
            Assert.Equal("/Default.aspx", viewerAndCamera.Url);
            // A user made with both rights gets an element shown inline; a user with only the
            // first right gets it hidden.
            Assert.Contains("style=\"display:inline\"", viewerAndCamera.Html);
            Client viewer = Accounts.LoggedIn(Accounts.User(op, true, false));
            Assert.Contains("style=\"display:none\"", viewer.Html);

            viewer.Post("Default.aspx", new Dictionary<string, string> { { "ButtonLog", "Logout" } });
            viewer.Get("Default.aspx");
            // After logout, Default.aspx shows the login form again.
            Assert.Contains("TextBoxUsername", viewer.Html);
        }

        [Fact]
        public void LoginRefusesWrongPasswordAndEmptyFields()
        {
            Client c = new Client();
            c.Login("admin", "wrong");
            Assert.Equal("Incorrect Credentials", c.Text("LabelError"));
            // An empty password is reported as a missing field, not as wrong credentials.
            c.Login("admin", "");
            Assert.Equal("Some fields are missing", c.Text("LabelError"));
        }

        [Fact]
        public void RegisterChecksEachFieldRuleAndTheRights()
        {
            Client op = Accounts.LoggedIn(Accounts.Operator(true));
            string existing = Accounts.User(op, true, false);
            // Each case starts from the valid form for "newuser1" and changes one field, so only
            // one rule fails. A null value removes the field, as a browser leaves out an unchecked
            // box, and the second pair holds the expected error. A last name of 51 characters
            // breaks the 50 limit, "abc" is under 5 characters, and "other12" differs from the
            // password.
            var cases = new List<KeyValuePair<string, string>[]> {
                new[] { P("TextBoxFirstName", ""), P("", "Some fields are missing") },
                new[] { P("TextBoxLastName", new string('x', 51)), P("", "All fields must be less than 50 characters") },
                new[] { P("TextBoxUsername", "abc"), P("", "Username and Password must be at least 5 characters long") },
                new[] { P("TextBoxConfPWD", "other12"), P("", "The confirmed password does not match!") },
                new[] { P("TextBoxEmail", "nowhere"), P("", "Please enter correct EMail address") },
                new[] { P("TextBoxUsername", existing), P("", "Username already exists. Choose a different username") },
                new[] { P("CheckBoxView", null), P("", "At least one of the checkboxes must be checked") },
            };
            foreach (var c in cases)
            {
                // Each post follows a fresh Get of the page, as a browser's would.
                op.Get("Register.aspx");
                Dictionary<string, string> form = Accounts.Form("newuser1");
                if (c[0].Value == null) form.Remove(c[0].Key); else form[c[0].Key] = c[0].Value;
                op.Post("Register.aspx", form);
                Assert.Equal(c[1].Value, op.Text("LabelError"));
            }

            // An operator may not register an operator.
            op.Get("Register.aspx?Operator=1");
            Dictionary<string, string> asOperator = Accounts.Form("newoper1");
            // The same valid form, with operator rights chosen, is posted to the operator form by
            // an operator.
            asOperator["OpRights"] = "RadioButtonOpRec";
            op.Post("Register.aspx?Operator=1", asOperator);
            // The post answers "ERROR", and logging in as newoper1 fails, so no account was made.
            Assert.Equal("ERROR", op.Text("success"));
            Assert.Equal("Incorrect Credentials", Accounts.LoggedIn("newoper1").Text("LabelError"));
        }

        [Fact]
        public void UpdateProfileSavesAndChangesPasswordOnlyWithTheCurrentOne()
        {
            string user = Accounts.Operator(false);
            Client op = Accounts.LoggedIn(user);
            op.Get("UpdateProfile.aspx");
            // Only the first name is sent; the reload that follows shows it saved in the form.
            op.Post("UpdateProfile.aspx", new Dictionary<string, string> { { "TextBoxFirstName", "Renamed" }, { "What", "RadioButtonProfile" }, { "ButtonUpdate", "Save Changes" } });
            Assert.Equal("Changes Saved", op.Text("success"));
            op.Get("UpdateProfile.aspx");
            Assert.Contains("value=\"Renamed\"", op.Html);

            var change = new Dictionary<string, string> { { "What", "RadioButtonPWD" }, { "TextBoxOldPWD", "wrong11" }, { "TextBoxPWD", "newpass1" }, { "TextBoxConfPWD", "newpass1" }, { "ButtonUpdate", "Save Changes" } };
            // With a wrong current password the change is refused. The page is loaded again before
            // the retry with the real password, and the new password then logs in to
            // Operator.aspx.
            op.Post("UpdateProfile.aspx", change);
            Assert.Equal("Incorrect Credentials", op.Text("LabelError"));
            op.Get("UpdateProfile.aspx");
            change["TextBoxOldPWD"] = Accounts.Password;
            op.Post("UpdateProfile.aspx", change);
            Assert.Equal("Changes Saved", op.Text("success"));
            Assert.Equal("/Operator.aspx", Accounts.LoggedIn(user, "newpass1").Url);
        }

        [Fact]
        public void ForgotPasswordShowsThePasswordForTheRightAnswerOnly()
        {
            string user = Accounts.Operator(false);
            Client c = new Client();
            c.Get("ForgotPassword.aspx");
            var form = new Dictionary<string, string> { { "TextBoxUsername", user }, { "DropDownListSeqQuestions", "What was your first pet's name?" }, { "TextBoxSeqAnswer", "cat" }, { "ButtonGo", "OK" } };
            // The second post succeeds only if the account was made with "rex" as its answer to
            // this question. After "cat", the password appears nowhere in the page.
            c.Post("ForgotPassword.aspx", form);
            Assert.Equal("Incorrect Password Reminder", c.Text("LabelError"));
            Assert.DoesNotContain(Accounts.Password, c.Html);
            form["TextBoxSeqAnswer"] = "rex";
            c.Post("ForgotPassword.aspx", form);
            // The reminder gives the password as a field value.
            Assert.Contains("value=\"" + Accounts.Password + "\"", c.Html);
        }

        [Fact]
        public void LanguageBoxListsTheFileLanguagesAndChangesTheTexts()
        {
            Client c = new Client();
            c.Get("Default.aspx");
            // English is selected at first; choosing Español changes the heading and labels in the
            // answer.
            Assert.Contains("<option selected=\"selected\" value=\"English\">", c.Html);
            c.Post("Default.aspx", new Dictionary<string, string> { { "DropDownListlanguage", "Español" } });
            Assert.Contains("<h1>Bienvenido al portal uVMS</h1>", c.Html);
            Assert.Equal("Usuario", c.Text("LabelUsername"));
            // The texts are sent as UTF-8 and the answer says so.
            Assert.Equal("text/html; charset=utf-8", c.ContentType);
        }

        [Fact]
        public void PagesOpenForTheUserTypesTheirCodeAllows()
        {
            Client op = Accounts.LoggedIn(Accounts.Operator(false));
            Client user = Accounts.LoggedIn(Accounts.User(op, true, true));
            // A user has one session: admin logs in last, after Accounts.Operator's admin session.
            Client admin = Accounts.LoggedIn("admin", "admin");
            Client anonymous = new Client();
            var expected = new Dictionary<string, string[]> {
                // page: admin, operator, registered user, anonymous; Default.aspx sends admin and
                // operators on to their own pages.
                { "Admin.aspx", new[] { "/Admin.aspx", "/Operator.aspx", "/Default.aspx", "/Default.aspx" } },
                { "Operator.aspx", new[] { "/Admin.aspx", "/Operator.aspx", "/Default.aspx", "/Default.aspx" } },
                { "UsersList.aspx", new[] { "/UsersList.aspx", "/UsersList.aspx", "/Default.aspx", "/Default.aspx" } },
                // PublicSearchAllowed is 1: anyone may search.
                { "Archive.aspx", new[] { "/Archive.aspx", "/Archive.aspx", "/Archive.aspx", "/Archive.aspx" } },
            };
            // The order must match the columns of each expected row.
            Client[] clients = { admin, op, user, anonymous };
            foreach (var page in expected)
            {
                for (int i = 0; i < clients.Length; i++)
                {
                    clients[i].Get(page.Key);
                    // The message names the page and the client index, so a failure shows which of
                    // the sixteen visits (4 pages × 4 clients) went wrong.
                    Assert.True(page.Value[i] == clients[i].Url, page.Key + " as client " + i + ": " + clients[i].Url);
                }
            }
        }

        [Fact]
        public void SingleViewsBuildThePlayerLinkFromAliasOrFile()
        {
            Client c = new Client();
            c.Get("ViewFlash.aspx?IP=10.0.0.1:5119&Alias=cam1&Name=Door&RT=1");
            Assert.Equal("Door", c.Text("LabelCam"));
            Assert.Equal("rtmp://10.0.0.1:5119/live/cam1", c.Text("player"));
            // The name shows as text.
            c.Get("ViewFlash.aspx?IP=10.0.0.1:5119&Alias=cam1&Name=R%26D%20%3C2%3E");
            Assert.Contains("<span id=\"LabelCam\">R&amp;D &lt;2&gt;</span>", c.Html);
            // The session goes only to a player on the portal's own host.
            c.Get("ViewFlash.aspx?IP=10.0.0.1:5119&Alias=cam1&Name=Door&SID=1");
            Assert.Equal("rtmp://10.0.0.1:5119/live/cam1", c.Text("player"));
            c.Get("ViewFlash.aspx?IP=127.0.0.1:5119&Alias=cam1&Name=Door&SID=1");
            Assert.Matches("^rtmp://127.0.0.1:5119/live/cam1\\\\{6}SID:\\w+$", c.Text("player"));
            // A File instead of an alias gives a vod link, with the file's single backslash
            // doubled.
            c.Get("ViewFlash.aspx?IP=10.0.0.1:5119&File=v1_s\\rec.mp4&Name=Rec");
            Assert.Equal("rtmp://10.0.0.1:5119/vod/v1_s\\\\rec.mp4", c.Text("player"));
            c.Get("ViewUMS.aspx?IP=10.0.0.1:5119&Protocol=TCP&Alias=cam1&Name=Door");
            Assert.Equal("ums://TCP:10.0.0.1:5119/cam1", c.Text("player"));
            c.Get("ViewUMS.aspx?IP=10.0.0.1:5119&Protocol=HTTP&File=rec.mp4&Name=Rec");
            Assert.Equal("ums://HTTP:10.0.0.1:5119/rec.mp4", c.Text("player"));
        }

        [Fact]
        public void GroupViewsLayTheCamerasOutByTheirCount()
        {
            string user = Accounts.Operator(false);
            Client op = Accounts.LoggedIn(user);
            Cameras.NewGroup(op, user, "Lobby", 2, 2);
            try
            {
                string first = Cameras.New(op, user, "Lobby", "Door", Cameras.Static, 0, 2, 2);
                op.Get("ViewGroupFlash.aspx?Operator=" + user + "&Group=Lobby&IP=10.0.0.1");
                // Each match holds a camera cell's width, height and name, plus the next cell's
                // link. With one camera the width is 640.
                MatchCollection cells = Regex.Matches(op.Html, "<td class=\"cam\" style=\"width:(\\d+)px;height:(\\d+)px\">([^<]*)</td><td>([^<]*)</td>");
                Assert.Equal("640", cells[0].Groups[1].Value);
                Assert.Equal("Door", cells[0].Groups[3].Value);
                Assert.StartsWith("rtmp://10.0.0.1:5119/live/" + first, cells[0].Groups[4].Value);
                // The session goes only into links to the portal's own host.
                Assert.EndsWith("SID:", cells[0].Groups[4].Value);
                // On the portal's own host the link also has the session id after "SID:", whereas
                // the foreign host's link ends at "SID:".
                op.Get("ViewGroupFlash.aspx?Operator=" + user + "&Group=Lobby&IP=127.0.0.1");
                Assert.Matches("^rtmp://127.0.0.1:5119/live/" + first + "\\\\{6}SID:\\w+</td>", Regex.Match(op.Html, "rtmp://[^<]*</td>").Value);

                // Four more cameras make five in the group.
                for (int i = 2; i <= 5; i++)
                    Cameras.New(op, user, "Lobby", "Cam" + i, Cameras.Static, 0, 2, 2);
                op.Get("ViewGroupUMS.aspx?Operator=" + user + "&Group=Lobby&IP=10.0.0.1");
                cells = Regex.Matches(op.Html, "<td class=\"cam\" style=\"width:(\\d+)px;height:(\\d+)px\">([^<]*)</td><td>([^<]*)</td>");
                // Five or six cameras: 352x288, the fourth place left empty.
                Assert.Equal("352", cells[0].Groups[1].Value);
                // Index 3 is the empty fourth place, and index 4 holds a camera again.
                Assert.Equal("", cells[3].Groups[3].Value);
                Assert.NotEqual("", cells[4].Groups[3].Value);
                // UMS links use TCP and an alias starting "uVMS_".
                Assert.StartsWith("ums://TCP:10.0.0.1:5119/uVMS_", cells[0].Groups[4].Value);

                Client other = Accounts.LoggedIn(Accounts.Operator(false));
                other.Get("ViewGroupFlash.aspx?Operator=" + user + "&Group=Lobby&IP=10.0.0.1");
                // Another operator's group: sent to Default.aspx, which sends operators home.
                Assert.Equal("/Operator.aspx", other.Url);
            }
            finally
            {
                Cameras.DeleteGroup(op, user, "Lobby", 2);
            }
        }

        /// <summary>
        /// Shorthand for a name and value pair in the cases list.
        /// </summary>
        static KeyValuePair<string, string> P(string k, string v) { return new KeyValuePair<string, string>(k, v); }
    }
}
