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
            string[] settings = { "IP=type", "IP=10.0.0.5", "ID=3", "REALTIME=1" };
            Assert.Equal("10.0.0.5", MiscUtils.GetCamValue(settings, "IP", false));
            Assert.Equal("3", MiscUtils.GetCamValue(settings, "ID", true));
            Assert.Equal("1", MiscUtils.GetCamValue(settings, "PWD", false));
            Assert.Equal("", MiscUtils.GetCamValue(settings, "PWD", true));
            Assert.Equal("1", MiscUtils.GetCamValue(new[] { "IP=only" }, "IP", false));
        }

        [Fact]
        public void MultiLangReadsSectionsAndFallsBack()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "IDS_X before\r\n<English>\r\nIDS_A Hello there\r\nnospace\r\n<Deutsch>\r\nIDS_A Hallo\r\n<English>\r\nIDS_B ignored\r\n", Encoding.Unicode);
            MultiLang lang = new MultiLang();
            Assert.True(lang.Load(file));
            Assert.Equal("Hello there", lang.GetString("IDS_A", "English", "x"));
            Assert.Equal("Hallo", lang.GetString("IDS_A", "Deutsch", "x"));
            Assert.Equal("x", lang.GetString("IDS_B", "English", "x"));
            Assert.Equal("x", lang.GetString("IDS_X", "English", "x"));
            Assert.Equal("x", lang.GetString("IDS_A", "Français", "x"));
            Assert.Equal(2, lang.GetAvailableLanguages().Length);

            File.WriteAllText(file, "<English>\r\nIDS_A One\r\nIDS_A Two\r\n", Encoding.Unicode);
            MultiLang duplicate = new MultiLang();
            Assert.False(duplicate.Load(file));
            Assert.Equal("One", duplicate.GetString("IDS_A", "English", "x"));
            Assert.False(new MultiLang().Load(file + ".missing"));
            File.Delete(file);
        }

        [Fact]
        public void CameraChangeMarksTheListsItsVisibilityReaches()
        {
            HttpApplicationState app = (HttpApplicationState)Activator.CreateInstance(typeof(HttpApplicationState), true);
            string[] keys = { "PublicUsers\n", "GlobalRegisteredUsers\n", "RegisteredUser\nop1", "RegisteredUser\nop2", "Operator\nop1", "Operator\nop2" };
            // For each visibility: which lists are rebuilt ("none") and which only get a new time.
            var expected = new Dictionary<Definitions.VisibilityLevels, string[]> {
                { Definitions.VisibilityLevels.OperatorOwnerOnly, new[] { "", "", "", "", "time", "" } },
                { Definitions.VisibilityLevels.Public, new[] { "none", "none", "none", "none", "time", "time" } },
                { Definitions.VisibilityLevels.Operators, new[] { "", "", "", "", "time", "time" } },
                { Definitions.VisibilityLevels.RegisteredViewers, new[] { "", "none", "none", "", "time", "" } },
                { Definitions.VisibilityLevels.OperatorsAndRegisteredViewers, new[] { "", "none", "none", "", "time", "time" } },
            };
            foreach (var e in expected)
            {
                Dictionary<string, Definitions.UpdateValue> map = new Dictionary<string, Definitions.UpdateValue>();
                foreach (string key in keys)
                    map[key] = new Definitions.UpdateValue("old", "data");
                app["UpdateMap"] = map;
                SessionUtils.UpdateFeedsMapOnCameraChange(app, "op1", e.Key);
                for (int i = 0; i < keys.Length; i++)
                {
                    string state = map[keys[i]].sData == "none" ? "none" : map[keys[i]].sTime != "old" ? "time" : "";
                    Assert.True(e.Value[i] == state, e.Key + " " + keys[i].Replace("\n", "/") + ": " + state);
                }
            }
        }
    }
}
