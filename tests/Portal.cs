using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    /// <summary>The portal started by the README's start command, on ports of the tests' own.</summary>
    public class Portal : IDisposable
    {
        public const int HttpPort = 18080;
        public static readonly string Root = FindRoot();
        public readonly string Run = Path.Combine(Path.GetTempPath(), "uvms-tests-" + Guid.NewGuid().ToString("N"));
        Process m_Start;

        static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "start")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        public Portal()
        {
            Launch();
        }

        void Launch()
        {
            ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(Root, "start")) { WorkingDirectory = Root, UseShellExecute = false };
            psi.EnvironmentVariables["UVMS_HTTP_PORT"] = HttpPort.ToString();
            psi.EnvironmentVariables["UVMS_SQL_PORT"] = "14331";
            psi.EnvironmentVariables["UVMS_FCGI_PORT"] = "19101";
            psi.EnvironmentVariables["UVMS_RUN"] = Run;
            m_Start = Process.Start(psi);
            for (int i = 0; i < 240; i++)
            {
                try
                {
                    if (new Client().Get("Default.aspx").Contains("TextBoxUsername"))
                        return;
                }
                catch (Exception) { }
                Thread.Sleep(1000);
            }
            throw new Exception("The portal did not start");
        }

        /// <summary>What the media and archival server stand-ins hold now.</summary>
        public string MediaServer()
        {
            string sPath = Path.Combine(Run, "media-server-state.txt");
            return File.Exists(sPath) ? File.ReadAllText(sPath) : "";
        }

        /// <summary>Runs SQL on the SQL Server stand-in, as the site does.</summary>
        public object Sql(string sql, params object[] values)
        {
            using (System.Data.SqlClient.SqlConnection con = new System.Data.SqlClient.SqlConnection("server=127.0.0.1,14331;database=uVMS;User ID=uvms;Password=uvms;Pooling=false"))
            {
                con.Open();
                System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand(sql, con);
                for (int i = 0; i < values.Length; i++)
                    cmd.Parameters.AddWithValue("@p" + i, values[i]);
                return cmd.ExecuteScalar();
            }
        }

        public string ArchiveRoot { get { return Path.Combine(Run, "archival", "ArchivalRoot"); } }

        /// <summary>Where the archival server writes a recording of the alias today, under \p or \s.</summary>
        public string RecordingPath(string folder, string alias, string name)
        {
            DateTime now = DateTime.Now;
            return Path.Combine(ArchiveRoot, folder, "127.0.0.1", alias, now.Year.ToString(), now.Month.ToString("d2"), now.Day.ToString("d2"), name);
        }

        /// <summary>Puts a file where the archival server would write it.</summary>
        public string RecordedFile(string folder, string alias, string name, string content)
        {
            string path = RecordingPath(folder, alias, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>Says which encoders the media server stand-in sees connected.</summary>
        public void SetLiveConnections(params string[] aliases)
        {
            StringBuilder sb = new StringBuilder("<Connections>");
            foreach (string alias in aliases)
                sb.Append("<Connection InitiatedBy=\"Live Server\" Activity=\"Streaming\" BroadcastAlias=\"" + alias.ToLower() + "\" IPAddress=\"127.0.0.1\"/>");
            File.WriteAllText(Path.Combine(Run, "live-connections.xml"), sb.Append("</Connections>").ToString());
        }

        /// <summary>Stops the portal and starts it again over the same data, as a server restart does.</summary>
        public void Restart()
        {
            Dispose();
            Launch();
        }

        public void Dispose()
        {
            // The start command stops what it started when it ends.
            Process.Start("kill", "-TERM " + m_Start.Id).WaitForExit();
            m_Start.WaitForExit(20000);
        }
    }

    public static class Poll
    {
        /// <summary>Polls until the answer satisfies the check (the site's background threads run
        /// every 5 s), and returns the last answer.</summary>
        public static string Until(Func<string> poll, Func<string, bool> check, int seconds = 30)
        {
            string answer = poll();
            for (int i = 0; i < seconds * 2 && !check(answer); i++)
            {
                Thread.Sleep(500);
                answer = poll();
            }
            return answer;
        }
    }

    [CollectionDefinition("Portal")]
    public class PortalCollection : ICollectionFixture<Portal> { }

    /// <summary>A browser session: a cookie jar, the last page and its form fields.</summary>
    public class Client
    {
        readonly HttpClient m_Http;
        public string Html = "";
        public string Url = "";
        public string ContentType = "";

        public Client()
        {
            m_Http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() });
            m_Http.BaseAddress = new Uri("http://127.0.0.1:" + Portal.HttpPort + "/");
            m_Http.Timeout = TimeSpan.FromSeconds(120);
        }

        string Read(HttpResponseMessage r)
        {
            Url = r.RequestMessage.RequestUri.AbsolutePath;
            Html = r.Content.ReadAsStringAsync().Result;
            ContentType = r.Content.Headers.ContentType?.ToString() ?? "";
            return Html;
        }

        public string Get(string path)
        {
            return Read(m_Http.GetAsync(path).Result);
        }

        /// <summary>Posts the current page's form back to path with the given fields set.</summary>
        public string Post(string path, Dictionary<string, string> fields)
        {
            Dictionary<string, string> form = new Dictionary<string, string>();
            foreach (Match m in Regex.Matches(Html, "<input type=\"hidden\" name=\"([^\"]+)\" id=\"[^\"]*\" value=\"([^\"]*)\""))
                form[m.Groups[1].Value] = WebUtility.HtmlDecode(m.Groups[2].Value);
            foreach (KeyValuePair<string, string> f in fields)
                form[f.Key] = f.Value;
            return Read(m_Http.PostAsync(path, new FormUrlEncodedContent(form)).Result);
        }

        public string Login(string user, string password)
        {
            Get("Default.aspx");
            return Post("Default.aspx", new Dictionary<string, string> { { "TextBoxUsername", user }, { "TextBoxPwd", password }, { "ButtonLog", "Login" } });
        }

        /// <summary>Posts one message to State.aspx: the name, then fields joined by "\nfield\n".</summary>
        public string State(string name, params string[] fields)
        {
            string body = name + string.Join("\nfield\n", fields) + "\nmessage\n";
            return m_Http.PostAsync("State.aspx", new StringContent(body, Encoding.UTF8)).Result.Content.ReadAsStringAsync().Result;
        }

        public string Text(string id)
        {
            Match m = Regex.Match(Html, "id=\"" + id + "\"[^>]*>([^<]*)<");
            return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value) : null;
        }
    }
}

namespace Tests
{
    /// <summary>Accounts made through Register.aspx, as an operator or admin does.</summary>
    public static class Accounts
    {
        public const string Password = "secret1";

        public static Dictionary<string, string> Form(string user)
        {
            return new Dictionary<string, string> {
                { "TextBoxUsername", user }, { "TextBoxPWD", Password }, { "TextBoxConfPWD", Password },
                { "TextBoxFirstName", "First" }, { "TextBoxLastName", "Last" }, { "TextBoxEmail", user + "@example.org" },
                { "DropDownListSeqQuestions", "What was your first pet's name?" }, { "TextBoxSeqAnswer", "rex" },
                { "ButtonRegister", "Register" } };
        }

        /// <summary>Admin registers an operator, who may record or not.</summary>
        public static string Operator(bool recorder)
        {
            string user = "op" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Client admin = new Client();
            admin.Login("admin", "admin");
            admin.Get("Register.aspx?Operator=1");
            Dictionary<string, string> form = Form(user);
            form["OpRights"] = recorder ? "RadioButtonOpRec" : "RadioButtonOpNoRec";
            admin.Post("Register.aspx?Operator=1", form);
            Assert.Equal("User registered", admin.Text("success"));
            return user;
        }

        /// <summary>An operator (or admin) registers a user who may view feeds, connect a camera, or both.</summary>
        public static string User(Client owner, bool view, bool connect)
        {
            string user = "us" + Guid.NewGuid().ToString("N").Substring(0, 8);
            owner.Get("Register.aspx");
            Dictionary<string, string> form = Form(user);
            if (view) form["CheckBoxView"] = "on";
            if (connect) form["CheckBoxConnect"] = "on";
            owner.Post("Register.aspx", form);
            Assert.Equal("User registered", owner.Text("success"));
            return user;
        }

        public static Client LoggedIn(string user, string password = Password)
        {
            Client c = new Client();
            c.Login(user, password);
            return c;
        }
    }
}

namespace Tests
{
    /// <summary>Groups and cameras made through State.aspx, as the operator page's script does.</summary>
    public static class Cameras
    {
        public const string Static = "STATIC\ncam\nIP=10.0.0.5\ncam\nID=1\ncam\nREALTIME=1";

        public static void NewGroup(Client op, string owner, string group, int vis, int player)
        {
            Assert.Equal("", op.State("NewGroup", owner, group, "none", vis.ToString(), player.ToString()));
        }

        /// <summary>Adds a camera and returns its alias, read from the operator tree.</summary>
        public static string New(Client op, string owner, string group, string name, string settings, int vis, int groupVis, int player)
        {
            Assert.Equal("", op.State("NewCamera", owner, group, name, settings, vis.ToString(), groupVis.ToString(), "none", player.ToString()));
            return AliasOf(op, name);
        }

        public static string AliasOf(Client op, string name)
        {
            string tree = op.State("GetOperatorTree", "\nline\n");
            return Regex.Match(tree, "\nline\n" + name + "\nfield\n2\nfield\n\\d+\nsubfield\n(uVMS_\\w+)").Groups[1].Value;
        }

        /// <summary>Deletes the group and its cameras, so that the free version's five cameras stay
        /// available to the next test.</summary>
        public static void DeleteGroup(Client op, string owner, string group, int vis)
        {
            op.State("DeleteGroup", owner, group, vis.ToString());
        }
    }
}
