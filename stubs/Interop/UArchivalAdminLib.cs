// Stand-in for the archival server's administration interop assembly (UArchivalAdminLib).
// Live sources are added and removed in a pending list that Commit applies to the sources the
// archival control stand-in reports; state lasts for the life of the process.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UARCHIVALSERVERLib;

namespace UArchivalAdminLib
{
    [ComImport, Guid("6C1A3F10-2B1D-4E7A-9C11-0A0000000002"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IUArchivalAdmin2
    {
        void AddMediaServerWithHash(string sServer, uint nPort, string sHash, string sDescription);
        void ConfigureCleanup(int nDays, bool bEnabled);
        void AddLiveSource(string sServer, string sAlias, string sName, string sFolder, uint nChunk, string sUser, string sDescription);
        void RemoveLiveSource(string sServer, string sAlias);
        void Commit();
    }

    [ComImport, Guid("6C1A3F10-2B1D-4E7A-9C11-0A0000000002"), CoClass(typeof(UArchivalAdminClass))]
    public interface UArchivalAdmin : IUArchivalAdmin2
    {
    }

    public class UArchivalAdminClass : UArchivalAdmin
    {
        /// <summary>Media servers added, by address: port.</summary>
        public static readonly Dictionary<string, uint> MediaServers = new Dictionary<string, uint>();
        /// <summary>Archive folder of each live source, by server and alias.</summary>
        public static readonly Dictionary<string, string> Folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private readonly List<KeyValuePair<string, string>> m_Pending = new List<KeyValuePair<string, string>>();

        public void AddMediaServerWithHash(string sServer, uint nPort, string sHash, string sDescription)
        {
            lock (MediaServers)
                MediaServers[sServer] = nPort;
        }

        public void ConfigureCleanup(int nDays, bool bEnabled)
        {
        }

        public void AddLiveSource(string sServer, string sAlias, string sName, string sFolder, uint nChunk, string sUser, string sDescription)
        {
            lock (m_Pending)
                m_Pending.Add(new KeyValuePair<string, string>(ArchivalSources.Key(sServer, sAlias), sFolder));
        }

        public void RemoveLiveSource(string sServer, string sAlias)
        {
            string key = ArchivalSources.Key(sServer, sAlias);
            lock (ArchivalSources.Status)
            {
                if (!ArchivalSources.Status.ContainsKey(key))
                    throw new COMException("Source not found: " + sAlias);
            }
            lock (m_Pending)
                m_Pending.Add(new KeyValuePair<string, string>(key, null));
        }

        public void Commit()
        {
            lock (m_Pending)
            {
                lock (ArchivalSources.Status)
                {
                    foreach (KeyValuePair<string, string> change in m_Pending)
                    {
                        if (change.Value == null)
                        {
                            ArchivalSources.Status.Remove(change.Key);
                            Folders.Remove(change.Key);
                        }
                        else
                        {
                            ArchivalSources.Status[change.Key] = (int)UA_JOB_STATUS_EX.UA_JS_REGISTERED;
                            Folders[change.Key] = change.Value;
                        }
                    }
                }
                m_Pending.Clear();
            }
            StandInState.Write();
        }
    }
}
