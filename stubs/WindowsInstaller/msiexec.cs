// Stand-in for Windows Installer (msiexec.exe /i PACKAGE [/quiet]). Installing a package puts its
// payload, the package file itself, in "%ProgramFiles%\NAME\NAME.exe" and registers the service
// key SYSTEM\CurrentControlSet\services\NAME with its ImagePath there, NAME being the package's
// file name without ".msi", as the servers' packages do. Exit codes are Windows Installer's.
using System;
using System.IO;
using Microsoft.Win32;

static class MsiExec
{
    const int Success = 0, InvalidCommandLine = 1639, PackageOpenFailed = 1619;

    static int Main(string[] args)
    {
        if (args.Length < 2 || !args[0].Equals("/i", StringComparison.OrdinalIgnoreCase))
            return InvalidCommandLine;
        // Windows paths: either separator.
        string package = args[1].Replace('\\', Path.DirectorySeparatorChar);
        if (!File.Exists(package))
            return PackageOpenFailed;
        string name = Path.GetFileNameWithoutExtension(package);
        string programFiles = Environment.GetEnvironmentVariable("ProgramFiles");
        if (string.IsNullOrEmpty(programFiles))
            programFiles = Path.Combine(Path.GetTempPath(), "Program Files");
        string folder = Path.Combine(programFiles, name);
        Directory.CreateDirectory(folder);
        string payload = Path.Combine(folder, name + ".exe");
        File.Copy(package, payload, true);
        using (RegistryKey service = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\services\" + name))
            service.SetValue("ImagePath", "\"" + payload + "\"");
        return Success;
    }
}
