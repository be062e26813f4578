/*
 * Setup form that checks the machine's prerequisites on load, then on Install runs up to three MSI
 * packages from the bin folder next to the executable. FormMain_Load calls the Check* helpers and
 * GetMSVersion in a fixed order, stops at the first missing prerequisite, and records in two
 * fields whether the media and archival servers still need installing. buttonInstall_Click reads
 * those fields, installs the missing servers silently, checks each one with the same helpers, and
 * then runs the main installer interactively. m_bInstalling is set for the whole click handler so
 * FormMain_FormClosing can refuse to close the form mid-install.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Diagnostics;
using Microsoft.Win32;
using System.ServiceProcess;

namespace Setup
{
    public partial class FormMain : Form
    {
        /// <summary>
        /// Set only by FormMain_Load. When false, buttonInstall_Click installs the media server
        /// before the main package.
        /// </summary>
        private bool m_bMediaServerExists = false;
        private bool m_bArchivalServerExists = false;
        /// <summary>
        /// Guards the form against closing while buttonInstall_Click runs; every return path in
        /// that handler resets it.
        /// </summary>
        bool m_bInstalling = false;

        public FormMain()
        {
            InitializeComponent();
        }

        private void buttonInstall_Click(object sender, EventArgs e)
        {
            // Set before the try so that a close request during any step, including a thrown
            // exception, is refused.
            m_bInstalling = true;
            try
            {
                buttonInstall.Enabled = false;

                if (!m_bMediaServerExists)
                {
                    labelStatus.Text = "Installing Unreal Media Server...";
                    // The handler blocks the UI thread, so DoEvents is needed to repaint the
                    // status text before the long wait below.
                    Application.DoEvents();

                    // Dropping the last 10 characters removes a ten-character tail such as
                    // \Setup.exe, leaving the install folder; quotes keep paths with spaces as one
                    // msiexec argument.
                    string msimedia = "\"" + Application.ExecutablePath.Substring(0, Application.ExecutablePath.Length - 10) + "\\bin\\PelmeRen.msi\"";
                    // start /wait makes cmd wait for msiexec, so WaitForExit below returns only
                    // after the quiet install ends.
                    ProcessStartInfo startInfoMedia = new ProcessStartInfo("cmd.exe", string.Format("/c start /MIN /wait msiexec.exe /i {0} /quiet", msimedia));
                    startInfoMedia.WindowStyle = ProcessWindowStyle.Hidden;
                    Process processMedia = Process.Start(startInfoMedia);
                    processMedia.WaitForExit();

                    // The exit code is not used; success is judged by re-reading the installed
                    // service's file version, where 0 means not found.
                    int nVersion = GetMSVersion();

                    if (nVersion < 75)
                    {
                        labelStatus.Text = "Installation of Media Server failed. Can not continue.";
                        m_bInstalling = false;
                        // Early return leaves the Install button disabled, so the user cannot
                        // retry without restarting setup.
                        return;
                    }

                    System.Threading.Thread.Sleep(1000);
                    
                    labelStatus.Text = "Unreal Media Server installed";
                    Application.DoEvents();

                    System.Threading.Thread.Sleep(1000);
                }

                if (!m_bArchivalServerExists)
                {
                    labelStatus.Text = "Installing Unreal Archival Server...";
                    Application.DoEvents();

                    string msiarch = "\"" + Application.ExecutablePath.Substring(0, Application.ExecutablePath.Length - 10) + "\\bin\\UArchivalServer.msi\"";
                    ProcessStartInfo startInfoArch = new ProcessStartInfo("cmd.exe", string.Format("/c start /MIN /wait msiexec.exe /i {0} /quiet", msiarch));
                    startInfoArch.WindowStyle = ProcessWindowStyle.Hidden;
                    Process processArch = Process.Start(startInfoArch);
                    processArch.WaitForExit();

                    // As with the media server, success is judged by the service's registry entry,
                    // not by the msiexec result.
                    if (!CheckArchivalServer())
                    {
                        labelStatus.Text = "Installation of Archival Server failed. Can not continue.";
                        m_bInstalling = false;
                        return;
                    }

                    System.Threading.Thread.Sleep(1000);

                    labelStatus.Text = "Unreal Archival Server installed";
                    Application.DoEvents();

                    System.Threading.Thread.Sleep(1000);
                }

                labelStatus.Text = "Installing uVMS...";
                Application.DoEvents();

                string msi = "\"" + Application.ExecutablePath.Substring(0, Application.ExecutablePath.Length - 10) + "\\bin\\uVMSSetup.msi\"";
                // Unlike the prerequisites, this package runs with its own UI and without cmd, so
                // its exit code comes straight from msiexec.
                ProcessStartInfo startInfo = new ProcessStartInfo("msiexec.exe", string.Format("/i {0}", msi));
                Process process = Process.Start(startInfo);
                process.WaitForExit();

                if (process.ExitCode == 0)
                {
                    try
                    {
                        // After a successful install the media server service is stopped if
                        // running; any error here, such as a missing service, is ignored.
                        ServiceController ms = new ServiceController();
                        ms.ServiceName = "PelmeRen";

                        if (ms.Status == ServiceControllerStatus.Running)
                        {
                            ms.Stop();
                        }
                    }
                    catch
                    {
                    }

                    labelStatus.Text = "uVMS installed successfully!";
                    MessageBox.Show("Navigate to http://127.0.0.1/uVMS in your browser and Login as admin, admin", "uVMS installed successfully!");
                }
                else
                {
                    labelStatus.Text = "Installation did not complete.";
                    MessageBox.Show("Refer to setup troubleshooting guide at http://www.vendor.example/uvms", "Installation did not complete.");
                }
            }
            catch
            {
                // Covers failures such as a missing MSI file or a process that cannot start;
                // m_bInstalling is still reset below.
                labelStatus.Text = "Installation failed.";
            }

            m_bInstalling = false;
        }

        private void FormMain_Load(object sender, EventArgs e)
        {
            // Each check stops the load at the first failure, leaving the Install button disabled
            // with the reason shown in red.
            if (!CheckDB())
            {
                labelStatus.Text = "SQL Server not found! uVMS requires local SQL Server.";
                return;
            }

            if (!CheckIIS())
            {
                labelStatus.Text = "IIS not found! uVMS requires IIS Server.";
                return;
            }

            if (!CheckASPNET())
            {
                labelStatus.Text = "ASP.NET 2.0 is not registered with IIS! uVMS requires ASP.NET 2.0.";
                return;
            }

            if (!CheckIIS6Compatibility())
            {
                labelStatus.Text = "IIS 6.0 Management Compatibilty not found! Please install it.";
                return;
            }

            // 0 means the media server is absent and will be installed; 1 to 74 is too old and
            // blocks setup. For example, file version 7.4 gives 74 and stops here, while 7.5 gives
            // 75 and passes.
            int nVersion = GetMSVersion();

            if (nVersion > 0 && nVersion < 75)
            {
                labelStatus.Text = "Old version of Unreal Media Server detected! uVMS requires v7.5 or higher.";
                return;
            }

            if (nVersion != 0)
            {
                m_bMediaServerExists = true;
            }

            m_bArchivalServerExists = CheckArchivalServer();

            if (!m_bMediaServerExists || !m_bArchivalServerExists)
            {
                labelPre.Text = "The following prerequisites will be installed prior to uVMS:";
            }

            // Builds the list text, for example "Unreal Media Server and Unreal Archival Server"
            // when both are missing, or just one name otherwise.
            if (!m_bMediaServerExists)
            {
                labelServers.Text += "Unreal Media Server";

                if (!m_bArchivalServerExists)
                {
                    labelServers.Text += " and ";
                }
            }

            if (!m_bArchivalServerExists)
            {
                labelServers.Text += "Unreal Archival Server";
            }

            buttonInstall.Enabled = true;   
        }

        private void FormMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (m_bInstalling)
            {
                // Cancelling here also blocks the close box while an install step is running.
                e.Cancel = true;
            }
        }

        /// <summary>
        /// True when the registry lists at least one installed SQL Server instance. A missing key
        /// makes OpenSubKey return null, and the resulting exception is swallowed, leaving
        /// instances null.
        /// </summary>
        private bool CheckDB()
        {
            string[] instances = null;
            try
            {
                RegistryKey rkdb = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server", false);
                instances = (string[])rkdb.GetValue("InstalledInstances");
            }
            catch
            {
            }

            // A 64-bit process (pointer size 8) sees the native registry view, so a 32-bit SQL
            // Server install is looked for under Wow6432Node as a fallback.
            if (IntPtr.Size == 8)
            {
                if(instances == null || instances.Length == 0)
                {
                    try
                    {
                        RegistryKey rkdb = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Microsoft\Microsoft SQL Server", false);
                        instances = (string[])rkdb.GetValue("InstalledInstances");
                    }
                    catch
                    {
                    }
                }
            }

            return (instances != null && instances.Length > 0);
        }

        /// <summary>
        /// Only the presence of the InetStp key counts; its values are not read.
        /// </summary>
        private bool CheckIIS()
        {
            try
            {
                RegistryKey rkIIS = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\InetStp");
                if (rkIIS == null)
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        private bool CheckASPNET()
        {
            try
            {
                // Presence of this versioned key is taken as ASP.NET 2.0 being registered.
                RegistryKey rkASPNET = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\ASP.NET\2.0.50727.0");

                if (rkASPNET == null)
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        private bool CheckIIS6Compatibility()
        {
            try
            {
                OperatingSystem os = Environment.OSVersion;

                Version ver = os.Version;
                // Major version below 6 is Windows XP or Server 2003, where no compatibility
                // component check is made.
                if(ver.Major < 6)
                {
                    return true;
                }

                RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\InetStp\Components");
                if (rk == null)
                {
                    return false;
                }

                // A missing Metabase value converts to 0, so the check fails unless the value is
                // exactly 1.
                int meta = Convert.ToInt32(rk.GetValue("Metabase"));
                return (meta == 1);

            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True only if the archival server's service key exists and has an ImagePath value; a
        /// missing key throws on the null reference and returns false.
        /// </summary>
        private bool CheckArchivalServer()
        {
            try
            {
                RegistryKey rkarch = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\services\UArchivalServer");

                object oEntry = rkarch.GetValue("ImagePath");

                if (oEntry == null)
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns major*10 + minor of the file named by the media server service's ImagePath, or 0
        /// if the key, value or file cannot be read.
        /// </summary>
        private int GetMSVersion()
        {
            try
            {
                RegistryKey rkms = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\services\PelmeRen");

                object oEntry = rkms.GetValue("ImagePath");

                if (oEntry == null)
                {
                    return 0;
                }

                string sCommand = oEntry.ToString();
                char[] achTrim = { '"', '\\' };
                // Trim strips quotes and backslashes from both ends, so a quoted path such as
                // "C:\dir\svc.exe" in quotes becomes C:\dir\svc.exe.
                sCommand = sCommand.Trim(achTrim);

                FileVersionInfo oVers = FileVersionInfo.GetVersionInfo(sCommand);

                return (oVers.FileMajorPart * 10 + oVers.FileMinorPart);

            }
            catch
            {
                return 0;
            }
        }
    }
}
