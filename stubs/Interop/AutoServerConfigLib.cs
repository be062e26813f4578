// Stand-in for the media server's configuration interop assembly (AutoServerConfigLib). It keeps
// the broadcasts and virtual folders it is given for the life of the process. The live
// connections come from an XML file (Connection elements) named by the environment variable
// UMS_LIVE_CONNECTIONS; no file means no connections.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;

namespace AutoServerConfigLib
{
    public class Broadcast
    {
        public string Kind;
        public string Source;
        public string Description;
        public int Authentication;
        public int DisconnectedPlayers;
    }

    public class VirtualFolder
    {
        public string Path;
        public int Authentication;
        public string Description;
    }

    [ComImport, Guid("6C1A3F10-2B1D-4E7A-9C11-0A0000000003"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IManager
    {
        void AddVirtualFolder(string sName, string sPath, bool b1, bool b2, bool b3, int n1, int nAuth, int n2, string sDescription, bool b4);
        void RemoveVirtualFolder(string sName);
        void AddStaticLiveBroadcast(string sAlias, string sIP, int nID, bool b1, bool b2, bool b3, int n1, int nAuth, int n2, string sDescription, bool b4, string s1, string s2, string s3);
        void AddDynamicLiveBroadcast(string sAlias, string sPassword, bool b1, bool b2, bool b3, int n1, int nAuth, int n2, string sDescription, bool b4, string s1, string s2, string s3);
        void AddRTSPReBroadcast(string sAlias, string sURL, bool bSynch, int nTransport, string sUser, string sPassword, bool bRealTime, bool b1, bool b2, bool b3, bool b4, int n1, int nAuth, int n2, string sDescription, bool b5, string s1, string s2, string s3);
        void AddRTMPReBroadcast(string sAlias, string sPassword, bool bRealTime, bool b1, bool b2, bool b3, bool b4, int n1, int nAuth, int n2, string sDescription, bool b5, string s1, string s2, string s3);
        void AddMPEG2TSReBroadcast(string sAlias, string sURL, int nChannel, int nVideo, int nAudio, bool bRealTime, bool b1, bool b2, bool b3, bool b4, int n1, int nAuth, int n2, string sDescription, bool b5, string s1, string s2, string s3);
        void AddMMSReBroadcast(string sAlias, string sURL, bool bRealTime, bool b1, bool b2, bool b3, bool b4, int n1, int nAuth, int n2, string sDescription, bool b5, string s1, string s2, string s3);
        void RemoveLiveBroadcast(string sAlias);
        void SetResourceAuthentication(string sAlias, int nAuth, int n);
        void DisconnectResourcePlayers(string sAlias, bool b);
    }

    [ComImport, Guid("6C1A3F10-2B1D-4E7A-9C11-0A0000000003"), CoClass(typeof(ManagerClass))]
    public interface Manager : IManager
    {
    }

    public class ManagerClass : Manager
    {
        public static readonly Dictionary<string, Broadcast> Broadcasts = new Dictionary<string, Broadcast>(StringComparer.OrdinalIgnoreCase);
        public static readonly Dictionary<string, VirtualFolder> VirtualFolders = new Dictionary<string, VirtualFolder>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Whether the media server can serve the alias now: a pushed source (DYNAMIC,
        /// RTMP) only while its encoder is connected.</summary>
        public static bool IsAvailable(string sAlias)
        {
            Broadcast b;
            lock (Broadcasts)
            {
                if (!Broadcasts.TryGetValue(sAlias, out b))
                    return false;
            }
            if (b.Kind != "DYNAMIC" && b.Kind != "RTMP")
                return true;
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(new LiveStatsClass().GetActiveLiveServerConnections());
            foreach (XmlNode connection in doc.GetElementsByTagName("Connection"))
            {
                if (string.Equals(connection.Attributes["BroadcastAlias"].InnerText, sAlias, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        public void AddVirtualFolder(string sName, string sPath, bool b1, bool b2, bool b3, int n1, int nAuth, int n2, string sDescription, bool b4)
        {
            lock (VirtualFolders)
            {
                if (VirtualFolders.ContainsKey(sName))
                    throw new COMException("Virtual folder exists: " + sName);
                VirtualFolders[sName] = new VirtualFolder { Path = sPath, Authentication = nAuth, Description = sDescription };
            }
            StandInState.Write();
        }

        public void RemoveVirtualFolder(string sName)
        {
            lock (VirtualFolders)
            {
                if (!VirtualFolders.Remove(sName))
                    throw new COMException("Virtual folder not found: " + sName);
            }
            StandInState.Write();
        }

        private void Add(string sAlias, string sKind, string sSource, int nAuth, string sDescription)
        {
            lock (Broadcasts)
            {
                if (Broadcasts.ContainsKey(sAlias))
                    throw new COMException("Broadcast exists: " + sAlias);
                Broadcasts[sAlias] = new Broadcast { Kind = sKind, Source = sSource, Authentication = nAuth, Description = sDescription };
            }
            StandInState.Write();
        }

        public void AddStaticLiveBroadcast(string sAlias, string sIP, int nID, bool b1, bool b2, bool b3, int n1, int nAuth, int n2, string sDescription, bool b4, string s1, string s2, string s3)
        {
            Add(sAlias, "STATIC", sIP + "#" + nID, nAuth, sDescription);
        }

        public void AddDynamicLiveBroadcast(string sAlias, string sPassword, bool b1, bool b2, bool b3, int n1, int nAuth, int n2, string sDescription, bool b4, string s1, string s2, string s3)
        {
            Add(sAlias, "DYNAMIC", sPassword, nAuth, sDescription);
        }

        public void AddRTSPReBroadcast(string sAlias, string sURL, bool bSynch, int nTransport, string sUser, string sPassword, bool bRealTime, bool b1, bool b2, bool b3, bool b4, int n1, int nAuth, int n2, string sDescription, bool b5, string s1, string s2, string s3)
        {
            Add(sAlias, "RTSP", sURL, nAuth, sDescription);
        }

        public void AddRTMPReBroadcast(string sAlias, string sPassword, bool bRealTime, bool b1, bool b2, bool b3, bool b4, int n1, int nAuth, int n2, string sDescription, bool b5, string s1, string s2, string s3)
        {
            Add(sAlias, "RTMP", sPassword, nAuth, sDescription);
        }

        public void AddMPEG2TSReBroadcast(string sAlias, string sURL, int nChannel, int nVideo, int nAudio, bool bRealTime, bool b1, bool b2, bool b3, bool b4, int n1, int nAuth, int n2, string sDescription, bool b5, string s1, string s2, string s3)
        {
            Add(sAlias, "MPEG2TS", sURL, nAuth, sDescription);
        }

        public void AddMMSReBroadcast(string sAlias, string sURL, bool bRealTime, bool b1, bool b2, bool b3, bool b4, int n1, int nAuth, int n2, string sDescription, bool b5, string s1, string s2, string s3)
        {
            Add(sAlias, "MMS", sURL, nAuth, sDescription);
        }

        public void RemoveLiveBroadcast(string sAlias)
        {
            lock (Broadcasts)
            {
                if (!Broadcasts.Remove(sAlias))
                    throw new COMException("Broadcast not found: " + sAlias);
            }
            StandInState.Write();
        }

        private Broadcast Find(string sAlias)
        {
            lock (Broadcasts)
            {
                Broadcast b;
                if (!Broadcasts.TryGetValue(sAlias, out b))
                    throw new COMException("Broadcast not found: " + sAlias);
                return b;
            }
        }

        public void SetResourceAuthentication(string sAlias, int nAuth, int n)
        {
            Find(sAlias).Authentication = nAuth;
            StandInState.Write();
        }

        public void DisconnectResourcePlayers(string sAlias, bool b)
        {
            Find(sAlias).DisconnectedPlayers++;
            StandInState.Write();
        }
    }

    public class LiveStatsClass
    {
        public string GetActiveLiveServerConnections()
        {
            string sPath = Environment.GetEnvironmentVariable("UMS_LIVE_CONNECTIONS");
            if (string.IsNullOrEmpty(sPath) || !File.Exists(sPath))
                return "<Connections/>";
            return File.ReadAllText(sPath);
        }
    }
}
