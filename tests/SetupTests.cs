/*
 * These tests run Setup.exe in a separate mono process through Drive.exe, each from a fresh
 * temporary kit folder that holds copies of both programs, a bin folder for packages and a Mono
 * registry of its own. A test first writes registry keys with SetValue and package files with
 * Package. Run then starts the driver with the registry, ProgramFiles and PATH pointed into the
 * kit. It turns the driver's printed name=value lines into one dictionary per window state: index
 * 0 after loading, index 1 after Install.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using Xunit;

namespace Tests
{
    /// <summary>Setup's window, opened by its Program.Main from a kit folder (through the driver,
    /// Drive.exe), over a Mono registry of the test's own, with the Windows Installer stand-in on PATH.</summary>
    public class SetupTests
    {
        /// <summary>
        /// The GUID in "N" format gives each instance its own folder, and xUnit builds a new
        /// instance for every test, so each test starts with an empty registry and bin folder.
        /// </summary>
        readonly string m_Kit = Path.Combine(Path.GetTempPath(), "uvms-kit-" + Guid.NewGuid().ToString("N"));

        public SetupTests()
        {
            // Install tests put their .msi packages in bin.
            Directory.CreateDirectory(Path.Combine(m_Kit, "bin"));
            // Drive.exe looks for Setup.exe in its own base directory, so both must sit side by
            // side in the kit.
            foreach (string file in new[] { "Setup.exe", "Drive.exe" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(m_Kit, file));
        }

        /// <summary>
        /// Run passes the kit's registry folder as MONO_REGISTRY_PATH, so keys written under this
        /// LocalMachine folder are the machine keys Setup reads.
        /// </summary>
        string Registry { get { return Path.Combine(m_Kit, "registry", "LocalMachine"); } }

        /// <summary>Writes a value as Mono's registry stores it (a folder per key, values.xml).</summary>
        void SetValue(string key, string name, string type, string value)
        {
            // Example: SOFTWARE\Microsoft\InetStp becomes software/microsoft/inetstp under
            // Registry; the assertion in InstallWithTheWholeKitSucceeds reads a key through the
            // same lowercase path.
            string dir = Path.Combine(Registry, key.ToLower().Replace('\\', '/'));
            Directory.CreateDirectory(dir);
            // The whole values.xml is rewritten, so a second call on the same key replaces the
            // earlier value. The value goes in as written, which lets string-array values pass
            // their <string> elements.
            File.WriteAllText(Path.Combine(dir, "values.xml"), "<values>\n<value name=\"" + name + "\"\ntype=\"" + type + "\">" + value + "</value>\n</values>\n");
        }

        /// <summary>The keys of a machine with SQL Server, IIS, ASP.NET 2.0 and IIS 6 compatibility.</summary>
        void Prerequisites()
        {
            SetValue(@"SOFTWARE\Microsoft\Microsoft SQL Server", "InstalledInstances", "string-array", "<string>SQLEXPRESS</string>");
            SetValue(@"SOFTWARE\Microsoft\InetStp", "MajorVersion", "int", "7");
            SetValue(@"SOFTWARE\Microsoft\ASP.NET\2.0.50727.0", "Path", "string", "aspnet");
            SetValue(@"SOFTWARE\Microsoft\InetStp\Components", "Metabase", "int", "1");
        }

        /// <summary>A package: a small program file carrying the file version.</summary>
        static void Package(string path, string version)
        {
            // For bin/PelmeRen.msi the assembly is named PelmeRen.
            AssemblyName name = new AssemblyName(Path.GetFileNameWithoutExtension(path));
            AssemblyBuilder ab = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Save, Path.GetDirectoryName(path));
            // DefineVersionInfoResource builds the unmanaged version resource from the assembly's
            // custom attributes, so the file version attribute must be set before it.
            ab.SetCustomAttribute(new CustomAttributeBuilder(typeof(AssemblyFileVersionAttribute).GetConstructor(new[] { typeof(string) }), new object[] { version }));
            ab.DefineVersionInfoResource();
            // The module file name is the package's own file name, so Save writes a single file at
            // the given path, whatever its extension.
            ab.DefineDynamicModule(name.Name, Path.GetFileName(path));
            ab.Save(Path.GetFileName(path));
        }

        /// <summary>Runs Setup; returns the window's state after loading and, when installing, after Install.</summary>
        Dictionary<string, string>[] Run(bool install)
        {
            // The Drive.exe path is quoted because the temp folder may contain spaces. "install"
            // is added only when asked, matching the driver's first-argument check.
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(m_Kit, "Drive.exe") + "\"" + (install ? " install" : ""))
                { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = m_Kit };
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(m_Kit, "registry");
            psi.EnvironmentVariables["ProgramFiles"] = Path.Combine(m_Kit, "Program Files");
            // The ':' separator is the Unix PATH form. The folder goes first, so programs that
            // Setup starts by name are found there before the system's own.
            psi.EnvironmentVariables["PATH"] = Path.Combine(Portal.Root, "stubs", "WindowsInstaller") + ":" + Environment.GetEnvironmentVariable("PATH");
            Process p = Process.Start(psi);
            // Output is read to the end before WaitForExit, so a full pipe cannot leave the child
            // blocked while the test waits.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            // The first dictionary collects the report printed after loading; the driver's "---
            // after install" line starts the second.
            List<Dictionary<string, string>> states = new List<Dictionary<string, string>> { new Dictionary<string, string>() };
            foreach (string line in output.Split('\n'))
            {
                // Lines are split at their first '=', so label text containing '=' stays whole.
                // Lines without '=', such as the empty one after the final newline, are skipped.
                if (line.StartsWith("---"))
                    states.Add(new Dictionary<string, string>());
                else if (line.Contains("="))
                    states[states.Count - 1][line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);
            }
            // Without install there is one state, so index 1 exists only for Run(true).
            return states.ToArray();
        }

        [Fact]
        public void EmptyRegistryStopsAtSqlServerNotFound()
        {
            Dictionary<string, string> window = Run(false)[0];
            // With no keys written at all, the SQL Server check is the one that fails.
            Assert.Equal("SQL Server not found! uVMS requires local SQL Server.", window["labelStatus"]);
            Assert.Equal("False", window["buttonInstall"]);
        }

        /// <summary>
        /// The prerequisites are added one at a time, in Prerequisites' order, with a run after
        /// each. Every run reports the next one still missing, which pins the order of the checks.
        /// </summary>
        [Fact]
        public void EachMissingPrerequisiteStopsTheCheckWithItsMessage()
        {
            SetValue(@"SOFTWARE\Microsoft\Microsoft SQL Server", "InstalledInstances", "string-array", "<string>SQLEXPRESS</string>");
            Assert.Equal("IIS not found! uVMS requires IIS Server.", Run(false)[0]["labelStatus"]);
            SetValue(@"SOFTWARE\Microsoft\InetStp", "MajorVersion", "int", "7");
            Assert.Equal("ASP.NET 2.0 is not registered with IIS! uVMS requires ASP.NET 2.0.", Run(false)[0]["labelStatus"]);
            SetValue(@"SOFTWARE\Microsoft\ASP.NET\2.0.50727.0", "Path", "string", "aspnet");
            Assert.Equal("IIS 6.0 Management Compatibilty not found! Please install it.", Run(false)[0]["labelStatus"]);
        }

        [Fact]
        public void PrerequisitesPresentListTheServersToInstallAndEnableInstall()
        {
            Prerequisites();
            Dictionary<string, string> window = Run(false)[0];
            Assert.Equal("The following prerequisites will be installed prior to uVMS:", window["labelPre"]);
            Assert.Equal("Unreal Media Server and Unreal Archival Server", window["labelServers"]);
            Assert.Equal("True", window["buttonInstall"]);
        }

        [Fact]
        public void MediaServerOlderThanSevenFiveIsRefused()
        {
            Prerequisites();
            // The old server file lives outside bin, so only the service key's ImagePath leads
            // Setup to it.
            string old = Path.Combine(m_Kit, "old", "PelmeRen.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(old));
            Package(old, "7.4.0.0");
            // ImagePath is written with quotes around the path, as service image paths are stored.
            SetValue(@"SYSTEM\CurrentControlSet\services\PelmeRen", "ImagePath", "string", "\"" + old + "\"");
            Dictionary<string, string> window = Run(false)[0];
            Assert.Equal("Old version of Unreal Media Server detected! uVMS requires v7.5 or higher.", window["labelStatus"]);
            Assert.Equal("False", window["buttonInstall"]);
        }

        [Fact]
        public void InstallWithTheWholeKitSucceeds()
        {
            Prerequisites();
            Package(Path.Combine(m_Kit, "bin", "PelmeRen.msi"), "7.5.0.0");
            Package(Path.Combine(m_Kit, "bin", "UArchivalServer.msi"), "3.0.0.0");
            Package(Path.Combine(m_Kit, "bin", "uVMSSetup.msi"), "2.0.0.0");
            Assert.Equal("uVMS installed successfully!", Run(true)[1]["labelStatus"]);
            // The server's program file is expected under the ProgramFiles folder set in Run, and
            // the archival service's key in the kit registry.
            Assert.True(File.Exists(Path.Combine(m_Kit, "Program Files", "PelmeRen", "PelmeRen.exe")));
            Assert.Contains("UArchivalServer.exe", File.ReadAllText(Path.Combine(Registry, "system/currentcontrolset/services/uarchivalserver/values.xml")));
        }

        [Fact]
        public void InstallStopsAtAnOldMediaServerPackage()
        {
            Prerequisites();
            // Only the media server package is present, since the install stops at its 7.4
            // version.
            Package(Path.Combine(m_Kit, "bin", "PelmeRen.msi"), "7.4.0.0");
            Assert.Equal("Installation of Media Server failed. Can not continue.", Run(true)[1]["labelStatus"]);
        }

        [Fact]
        public void InstallWithoutThePortalPackageDoesNotComplete()
        {
            Prerequisites();
            // Both server packages are present but uVMSSetup.msi is not.
            Package(Path.Combine(m_Kit, "bin", "PelmeRen.msi"), "8.0.0.0");
            Package(Path.Combine(m_Kit, "bin", "UArchivalServer.msi"), "3.0.0.0");
            Assert.Equal("Installation did not complete.", Run(true)[1]["labelStatus"]);
        }
    }
}
