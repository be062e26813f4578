// Part of the stand-ins for the media server and the archival server: writes what they hold to
// the file that the environment variable UMS_STATE names, after each change, so that a user or a
// test can see it (the real servers show it in their own consoles).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using AutoServerConfigLib;
using UARCHIVALSERVERLib;
using UArchivalAdminLib;
using UMEDIASERVERLib;

static class StandInState
{
    static readonly object s_Lock = new object();

    public static void Write()
    {
        string sPath = Environment.GetEnvironmentVariable("UMS_STATE");
        if (string.IsNullOrEmpty(sPath))
            return;
        StringBuilder sb = new StringBuilder();
        lock (ManagerClass.Broadcasts)
            foreach (KeyValuePair<string, Broadcast> b in ManagerClass.Broadcasts)
                sb.AppendFormat("broadcast {0} {1} auth={2} disconnects={3} {4}\n", b.Key, b.Value.Kind, b.Value.Authentication, b.Value.DisconnectedPlayers, b.Value.Source);
        lock (ManagerClass.VirtualFolders)
            foreach (KeyValuePair<string, VirtualFolder> f in ManagerClass.VirtualFolders)
                sb.AppendFormat("folder {0} auth={1} {2}\n", f.Key, f.Value.Authentication, f.Value.Path);
        lock (ExternalSessionClass.Sessions)
            foreach (KeyValuePair<string, string> s in ExternalSessionClass.Sessions)
                sb.AppendFormat("session {0} {1}\n", s.Key, s.Value);
        lock (HLSBroadcastTriggerClass.InProgress)
            foreach (KeyValuePair<string, string> h in HLSBroadcastTriggerClass.InProgress)
                sb.AppendFormat("hls {0} {1}\n", h.Key, h.Value);
        lock (ArchivalSources.Status)
            foreach (KeyValuePair<string, int> s in ArchivalSources.Status)
                sb.AppendFormat("source {0} status={1} {2}\n", s.Key, s.Value, UArchivalAdminClass.Folders.ContainsKey(s.Key) ? UArchivalAdminClass.Folders[s.Key] : "");
        lock (s_Lock)
            File.WriteAllText(sPath, sb.ToString());
    }
}
