// Stand-in for the media server's interop assembly (UMEDIASERVERLib): viewer sessions and HLS,
// kept for the life of the process. HLS runs only for a broadcast the media server can serve,
// and ends when that broadcast is removed or its encoder disconnects.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using AutoServerConfigLib;

namespace UMEDIASERVERLib
{
    [ComImport, Guid("6C1A3F10-2B1D-4E7A-9C11-0A0000000004"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IExternalSessionEx
    {
        void AddSessionWithIP(string sSessionID, string sUser, string sIP);
        void RemoveSession(string sSessionID);
    }

    [ComImport, Guid("6C1A3F10-2B1D-4E7A-9C11-0A0000000004"), CoClass(typeof(ExternalSessionClass))]
    public interface ExternalSession : IExternalSessionEx
    {
    }

    public class ExternalSessionClass : ExternalSession
    {
        /// <summary>User of each session the media server lets play secured resources.</summary>
        public static readonly Dictionary<string, string> Sessions = new Dictionary<string, string>();

        public void AddSessionWithIP(string sSessionID, string sUser, string sIP)
        {
            lock (Sessions)
                Sessions[sSessionID] = sUser;
            StandInState.Write();
        }

        public void RemoveSession(string sSessionID)
        {
            lock (Sessions)
            {
                if (!Sessions.Remove(sSessionID))
                    throw new COMException("Session not found");
            }
            StandInState.Write();
        }
    }

    [ComImport, Guid("6C1A3F10-2B1D-4E7A-9C11-0A0000000005"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IHLSBroadcastTrigger
    {
        void StartHLS(string sAlias, string sFolder, string sURL, int nSegmentSeconds, int nSegments, bool b1, bool b2);
        void StopHLS(string sAlias);
        void IsHLSInProgress(string sAlias);
    }

    [ComImport, Guid("6C1A3F10-2B1D-4E7A-9C11-0A0000000005"), CoClass(typeof(HLSBroadcastTriggerClass))]
    public interface HLSBroadcastTrigger : IHLSBroadcastTrigger
    {
    }

    public class HLSBroadcastTriggerClass : HLSBroadcastTrigger
    {
        /// <summary>HLS output folder of each alias in progress.</summary>
        public static readonly Dictionary<string, string> InProgress = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public void StartHLS(string sAlias, string sFolder, string sURL, int nSegmentSeconds, int nSegments, bool b1, bool b2)
        {
            if (!ManagerClass.IsAvailable(sAlias))
                throw new COMException("No live source: " + sAlias);
            File.WriteAllText(Path.Combine(sFolder, sAlias + ".m3u8"), "#EXTM3U\n#EXT-X-TARGETDURATION:" + nSegmentSeconds + "\n");
            lock (InProgress)
                InProgress[sAlias] = sFolder;
            StandInState.Write();
        }

        public void StopHLS(string sAlias)
        {
            lock (InProgress)
            {
                if (!InProgress.Remove(sAlias))
                    throw new COMException("HLS not in progress: " + sAlias);
            }
            StandInState.Write();
        }

        public void IsHLSInProgress(string sAlias)
        {
            lock (InProgress)
            {
                if (InProgress.ContainsKey(sAlias) && !ManagerClass.IsAvailable(sAlias))
                    InProgress.Remove(sAlias);
                if (!InProgress.ContainsKey(sAlias))
                    throw new COMException("HLS not in progress: " + sAlias);
            }
        }
    }
}
