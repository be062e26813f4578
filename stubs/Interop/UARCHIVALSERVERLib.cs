// Stand-in for the archival server's interop assembly (UARCHIVALSERVERLib). It keeps each live
// source's status for the life of the process; no video is recorded, a test puts the files
// where the archival server would write them.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace UARCHIVALSERVERLib
{
    public struct SOURCE_STATUS
    {
        public int Status;
    }

    public enum UA_JOB_STATUS_EX
    {
        UA_JS_REGISTERED = 1,
        UA_JS_CONNECTING = 2,
        UA_JS_BUFFERING_DATA = 3,
        UA_JS_RECORDING = 4,
        UA_JS_RECONNECTING = 5,
        UA_JS_NOT_RESPONDING = 6,
        UA_JS_BROKEN_CONNECTION = 7,
        UA_JS_LOGON_BROKEN_CONNECTION = 8,
        UA_JS_NO_INPUT_AVAILABLE = 10,
        UA_JS_STALLED = 11
    }

    public enum UArchivalSourceState
    {
        UARCHIVAL_SOURCE_STATUS_ESTABLISH_REGISTER = 2,
        UARCHIVAL_SOURCE_STATUS_ESTABLISH = 3,
        UARCHIVAL_SOURCE_STATUS_RECORDING = 4,
        UARCHIVAL_SOURCE_STATUS_REACTIVATING = 5,
        UARCHIVAL_SOURCE_STATUS_BROKEN = 6,
        UARCHIVAL_SOURCE_STATUS_OUTOFSPACE = 7,
        UARCHIVAL_SOURCE_STATUS_OUTOFSPACE_INTERMITTENT = 8,
        UARCHIVAL_SOURCE_STATUS_ERROR = 9,
        UARCHIVAL_SOURCE_STATUS_SERVICETOIDLE = 10,
        UARCHIVAL_SOURCE_STATUS_RESTART = 11
    }

    [ComImport, Guid("6C1A3F10-2B1D-4E7A-9C11-0A0000000001"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IUArchivalControl
    {
        void GetSourceStatus(string sServer, string sAlias, ref SOURCE_STATUS status);
        void ManualStart(string sServer, string sAlias, int nMode, int nDuration);
        void ManualStop(string sServer, string sAlias);
    }

    [ComImport, Guid("6C1A3F10-2B1D-4E7A-9C11-0A0000000001"), CoClass(typeof(UArchivalControlClass))]
    public interface UArchivalControl : IUArchivalControl
    {
    }

    /// <summary>The live sources known to the archival server, by server and alias.</summary>
    public static class ArchivalSources
    {
        public static readonly Dictionary<string, int> Status = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public static string Key(string sServer, string sAlias) { return sServer + "/" + sAlias; }
    }

    public class UArchivalControlClass : UArchivalControl
    {
        public void GetSourceStatus(string sServer, string sAlias, ref SOURCE_STATUS status)
        {
            lock (ArchivalSources.Status)
                status.Status = ArchivalSources.Status[ArchivalSources.Key(sServer, sAlias)];
        }

        public void ManualStart(string sServer, string sAlias, int nMode, int nDuration)
        {
            lock (ArchivalSources.Status)
            {
                string key = ArchivalSources.Key(sServer, sAlias);
                if (!ArchivalSources.Status.ContainsKey(key))
                    throw new COMException("Source not found: " + sAlias);
                // The source records only while the media server can serve its broadcast.
                if (AutoServerConfigLib.ManagerClass.IsAvailable(sAlias))
                    ArchivalSources.Status[key] = (int)UA_JOB_STATUS_EX.UA_JS_RECORDING;
            }
            StandInState.Write();
        }

        public void ManualStop(string sServer, string sAlias)
        {
            lock (ArchivalSources.Status)
            {
                string key = ArchivalSources.Key(sServer, sAlias);
                if (!ArchivalSources.Status.ContainsKey(key))
                    throw new COMException("Source not found: " + sAlias);
                ArchivalSources.Status[key] = (int)UA_JOB_STATUS_EX.UA_JS_REGISTERED;
            }
            StandInState.Write();
        }
    }
}
