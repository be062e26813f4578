using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
    /// <summary>Setup's window, opened as Program.Main opens it, over Mono's registry in a folder
    /// of the test's own (MONO_REGISTRY_PATH, set before the registry is first read).</summary>
    [Collection("Setup")]
    public class SetupTests
    {
        static readonly string RegistryFolder = Path.Combine(Path.GetTempPath(), "uvms-setup-registry-" + Guid.NewGuid().ToString("N"));

        static SetupTests()
        {
            Directory.CreateDirectory(RegistryFolder);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", RegistryFolder);
        }

        static Control Find(Form form, string name)
        {
            return form.Controls.Find(name, true)[0];
        }

        [Fact]
        public void EmptyRegistryStopsAtSqlServerNotFound()
        {
            using (Form form = new Setup.FormMain())
            {
                form.Show();
                Application.DoEvents();
                Assert.Equal("SQL Server not found! uVMS requires local SQL Server.", Find(form, "labelStatus").Text);
                Assert.False(Find(form, "buttonInstall").Enabled);
            }
        }
    }
}
