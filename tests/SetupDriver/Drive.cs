using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

/// <summary>Drive.exe [install]: runs Setup.exe (beside it) through its Program.Main, prints the
/// window's labels once it has loaded, clicks Install when asked (closing the message boxes it
/// shows) and prints them again, then closes the window.</summary>
static class Drive
{
    static bool s_Install;
    static bool s_Done;

    [STAThread]
    static void Main(string[] args)
    {
        s_Install = args.Length > 0 && args[0] == "install";
        Assembly setup = Assembly.LoadFrom(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Setup.exe"));
        Application.Idle += OnIdle;
        Timer closer = new Timer { Interval = 200 };
        closer.Tick += (s, e) => { foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Name != "FormMain").ToList()) f.Close(); };
        closer.Start();
        setup.GetType("Setup.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
    }

    static void Report(Form form)
    {
        foreach (string name in new[] { "labelStatus", "labelPre", "labelServers" })
            Console.WriteLine(name + "=" + form.Controls.Find(name, true)[0].Text);
        Console.WriteLine("buttonInstall=" + form.Controls.Find("buttonInstall", true)[0].Enabled);
    }

    static void OnIdle(object sender, EventArgs e)
    {
        Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Name == "FormMain");
        if (s_Done || form == null || !form.Visible)
            return;
        s_Done = true;
        Report(form);
        if (s_Install)
        {
            ((Button)form.Controls.Find("buttonInstall", true)[0]).PerformClick();
            Console.WriteLine("--- after install");
            Report(form);
        }
        form.Close();
    }
}
