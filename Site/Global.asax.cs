/*
 * Starts and runs the background work of a web video management application. Application_Start
 * loads language text and the player style, creates the archival and server-config COM objects,
 * and registers the local media server using a port and hash read from its config file. It then
 * resolves the SQL connection string and seeds the shared Application collections that later code
 * reads and writes under locks. Next it queues cameras that should be recording now and starts a
 * worker thread that, about every five seconds, syncs live broadcasts, applies the recording
 * schedule and checks HLS state. Application_End signals the StopEvent that ends that loop.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Security;
using System.Web.SessionState;
using System.Xml;
using System.Data.SqlClient;
using System.IO;
using Microsoft.Win32;
using AutoServerConfigLib;

using UArchivalAdminLib;

namespace ASP
{
    /// <summary>
    /// Application class whose handlers run at startup, shutdown and session end; the worker thread
    /// it starts reads and writes the same Application state.
    /// </summary>
    [System.Runtime.CompilerServices.CompilerGlobalScope()]
    public class global_asax : System.Web.HttpApplication
    {
        /// <summary>
        /// Static flag set by the constructor the first time an instance is built.
        /// </summary>
        private static bool __initialized;

        /// <summary>
        /// Startup order matters: ConnectionString and AddRecList must be stored before
        /// ExecuteScheduleOnStartup reads them, and StopEvent and ArchivalMonitor before the worker
        /// thread starts. Everything runs in one try block, so any exception, such as a missing
        /// language file, skips every later step and leaves the later Application keys unset and
        /// the worker thread unstarted, with only an event log entry.
        /// </summary>
        private void Application_Start(Object sender, EventArgs e)
        {
            try
            {
                MultiLang LangInfo = new MultiLang();
                char[] charsToTrim = { '\\' };
                string sLangFileAddress = Server.MapPath("~").TrimEnd(charsToTrim) + "\\bin\\uVMSText.lang";
                LangInfo.Load(sLangFileAddress);
                
                Application["LanguageManager"] = LangInfo;

                string cs = System.Configuration.ConfigurationManager.AppSettings["Player_glow_or_quick"];
                // Any other value, including a missing setting (null), falls back to quick.
                if (cs != "quick" && cs != "glow") cs = "quick";
                Application["PlayerStyle"] = cs;

                AutoServerConfigLib.Manager AutoServerConfig = new AutoServerConfigLib.ManagerClass();
                UArchivalAdminLib.UArchivalAdmin ArchivalAdminCOMObject = new UArchivalAdminLib.UArchivalAdminClass();

                Application["AutoServerConfigCOMObject"] = AutoServerConfig;
                Application["ArchivalAdminCOMObject"] = ArchivalAdminCOMObject;

                // add local archival media server

                string sPort;
                string sHash;
                // If the config file cannot be read, the port stays 5119 and the hash stays empty.
                GetMediaServerPortAndHash(out sPort, out sHash);
                Application["MSPort"] = sPort;

                // Configure Local Media Server
                try
                {
                    // A non-numeric port makes Convert.ToInt32 throw here, and the empty catch
                    // swallows that and any registration failure, so startup continues either way.
                    ArchivalAdminCOMObject.AddMediaServerWithHash(("127.0.0.1"), (uint)Convert.ToInt32(sPort), sHash, ("Local Media Server for uVMS"));
                    ArchivalAdminCOMObject.ConfigureCleanup(1, false);
                    ArchivalAdminCOMObject.Commit();
                }
                catch { }

                // Default used when the registry key or its ConnString value is absent; a value
                // found in the registry replaces it.
                string strConn = @"database=uVMS;server=localhost\SQLEXPRESS;Integrated Security=SSPI;Connect Timeout=10";

                // OpenSubKey returns null when the key does not exist, hence the null check.
                RegistryKey regConfigData = Registry.LocalMachine.OpenSubKey(@"Software\Unreal\uVMS");
                if (regConfigData != null)
                {
                    Object regRes;
                    regRes = regConfigData.GetValue("ConnString");
                    if (regRes != null)
                    {
                        strConn = regRes.ToString();
                    }
                }

                  
                Application["ConnectionString"] = strConn;

                // These collections are shared through Application state; the worker methods below
                // lock AddRecList, HLSMap or Application before touching them.
                Dictionary<string, HttpSessionState> UserSessionsMap = new Dictionary<string, HttpSessionState>();
                Application["UserSessionsMap"] = UserSessionsMap;

                Dictionary<string, string> Broadcasts = new Dictionary<string, string>();
                Application["DynamicBroadcasts"] = Broadcasts;

                Dictionary<string, Definitions.UpdateValue> UpdateMap = new Dictionary<string, Definitions.UpdateValue>();  
                List<Definitions.RecordingScheduleItem> AddRecList = new List<Definitions.RecordingScheduleItem>();
                Dictionary<string, Definitions.HLSContext> HLSMap = new Dictionary<string, Definitions.HLSContext>();

                UpdateMap["admin\n"] = new Definitions.UpdateValue(DateTime.Now.ToString(), "none");
                UpdateMap["PublicUsers\n"] = new Definitions.UpdateValue(DateTime.Now.ToString(), "none");
                UpdateMap["GlobalRegisteredUsers\n"] = new Definitions.UpdateValue(DateTime.Now.ToString(), "none");
                Application["UpdateMap"] = UpdateMap;
                Application["AddRecList"] = AddRecList;
                Application["HLSMap"] = HLSMap;
                Application["LastExternalUserUpdate"] = DateTime.Now.ToString();
                // DateTime.Minute is always 0 to 59, so -1 guarantees that the first schedule
                // check loads items.
                Application["LastRecordingMinute"] = -1;

                ExecuteScheduleOnStartup();

                // Starts unsignaled; Application_End sets it to end the PeriodicActions loop.
                ManualResetEvent oEvent = new ManualResetEvent(false);
                Application["StopEvent"] = oEvent;

                ArchivalMonitor Monitor = new ArchivalMonitor();
                Monitor.Init(Application);
                Application["ArchivalMonitor"] = Monitor;

                // The thread runs PeriodicActions on this instance and reaches shared data through
                // its Application state.
                Thread t = new Thread(PeriodicActions);
                t.Start();

                System.Diagnostics.EventLog.WriteEntry("uVMS", "Application Started Successfully");
            }
            catch (Exception ex)
            {
                System.Diagnostics.EventLog.WriteEntry("uVMS", "Application_Start Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs one round at once, then waits up to 5000 ms on StopEvent. WaitOne returns true when
        /// signaled, which ends the loop, and false on timeout, which starts another round. Each of
        /// the three called methods catches its own exceptions, so a failing round does not end the
        /// thread.
        /// </summary>
        private void PeriodicActions()
        {
            ManualResetEvent oEvent = (ManualResetEvent)Application["StopEvent"];

            do
            {
                DynamicBroadcastsPoll();
                ProcessRecordingSchedule();
                MonitorHLS();
            }
            while (!oEvent.WaitOne(5000, false));
        }

        /// <summary>
        /// Builds a fresh alias-to-IP map of active broadcasts from the live stats XML and swaps it
        /// into Application state. It then calls OnDynamicCameraChange for each alias that appeared
        /// or disappeared since the last poll. Example: an old map of {A,B} and a new one of {B,C}
        /// trigger calls for C, then A; B is unchanged and skipped.
        /// </summary>
        private void DynamicBroadcastsPoll()
        {
            // Created outside the try so the catch can close it; SqlConnection.Close on a
            // connection that never opened does not throw.
            SqlConnection conn = new SqlConnection();
            try
            {
                string bcxml = "";
                try
                {

                    AutoServerConfigLib.LiveStatsClass oLiveStats = new LiveStatsClass();
                    bcxml = oLiveStats.GetActiveLiveServerConnections();
                }

                catch (Exception exxer)
                {

                    System.Diagnostics.EventLog.WriteEntry("uVMS", "GetActiveLiveServerConnections Exception: " + exxer.Message);
                    // Rethrown after logging, so the outer catch logs it again and the poll ends
                    // with the previous broadcast map left in place.
                    throw;
                }

                Dictionary<string, string> Broadcasts = new Dictionary<string, string>();            
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(bcxml);

                XmlNodeList _connections = doc.GetElementsByTagName("Connection");

                foreach (XmlNode connection in _connections)
                {
                    // A connection counts if its InitiatedBy is the first value tested, whatever
                    // its Activity, or the second value with Activity other than Idle. A missing
                    // attribute throws a NullReferenceException, which the outer catch handles.
                    if (connection.Attributes["InitiatedBy"].InnerText == "Live Server" ||
                        (connection.Attributes["InitiatedBy"].InnerText == "Flash Encoder" && connection.Attributes["Activity"].InnerText != "Idle"))
                    {
                        // Dictionary.Add throws on a repeated BroadcastAlias, which ends this poll
                        // before the swap.
                        Broadcasts.Add(connection.Attributes["BroadcastAlias"].InnerText, connection.Attributes["IPAddress"].InnerText); 
                    }
                }

                Dictionary<string, string> OldBroadcasts = null;
                // Reading the old map and storing the new one under one lock on Application makes
                // the returned map exactly the one being replaced.
                lock (Application)
                {
                    OldBroadcasts = (Dictionary<string, string>)Application["DynamicBroadcasts"];
                    Application["DynamicBroadcasts"] = Broadcasts;
                }


                //go over connections and call callback for the very changes

                conn.ConnectionString = Application["ConnectionString"].ToString();
                conn.Open();

                // Loaded once per poll and passed to every callback, so group lookups for
                // inherited visibility need no query per alias.
                Dictionary<DBAccess.GroupID, DBAccess.GroupAttributes> GroupAttributes = DBAccess.GetGroupsAttributes(conn);


                foreach (string sAlias in Broadcasts.Keys)
                {
                    if (!OldBroadcasts.ContainsKey(sAlias))
                    {
                        OnDynamicCameraChange(sAlias, conn, GroupAttributes);
                    }
                }

                foreach (string sAlias in OldBroadcasts.Keys)
                {
                    if (!Broadcasts.ContainsKey(sAlias))
                    {
                        OnDynamicCameraChange(sAlias, conn, GroupAttributes);
                    }
                }
                conn.Close();
            }

            catch (Exception ex)
            {
                conn.Close();
                System.Diagnostics.EventLog.WriteEntry("uVMS", "Exception in DynamicBroadcastsPoll: " + ex.Message);
            }

        }

        /// <summary>
        /// Reads the Cameras rows for the alias. For each row whose URI properties mark it DYNAMIC
        /// or RTMP, it resolves visibility, from the owning group when the row says to inherit, and
        /// refreshes the feeds of the camera's creator. Columns are read by ordinal (1 creator, 3
        /// URI properties, 4 group, 5 visibility as Int16), so the Cameras column order must stay
        /// fixed. It uses the caller's open connection and leaves it open.
        /// </summary>
        private void OnDynamicCameraChange(string sAlias, SqlConnection conn, Dictionary<DBAccess.GroupID, DBAccess.GroupAttributes> GroupAttributes)
        {
            SqlDataReader dr = null;
            try
            {
                string query = "SELECT * from Cameras WHERE CameraAlias = @CameraAlias";
                SqlCommand cmd = new SqlCommand(query, conn);
                cmd.Parameters.AddWithValue("@CameraAlias", sAlias);

                dr = cmd.ExecuteReader();

                while (dr.Read())
                {
                    string sCreator = dr.GetString(1);
                    string sUriProps = dr.GetString(3);
                    string sGroupName = dr.GetString(4);
                    Definitions.VisibilityLevels vis = (Definitions.VisibilityLevels)dr.GetInt16(5);

                    // An empty or separator-only property string yields an empty array, so
                    // settings[0] throws; the catch then closes the reader and logs.
                    string[] settings = sUriProps.Split(Definitions.m_MessageCamSettingsSeparator, StringSplitOptions.RemoveEmptyEntries);

                    if (settings[0] == "DYNAMIC" || settings[0] == "RTMP")
                    {
                        if (vis == Definitions.VisibilityLevels.InheritFromGroup)
                        {
                            DBAccess.GroupID gid = new DBAccess.GroupID();
                            gid.sName = sGroupName;
                            gid.sOwner = sCreator;

                            // A camera whose group is missing from the attributes map is skipped
                            // rather than given a default visibility.
                            if (!GroupAttributes.ContainsKey(gid))
                                continue;

                            vis = GroupAttributes[gid].vis;
                        }

                        SessionUtils.UpdateFeedsMapOnCameraChange(Application, sCreator, vis);
                    }
                }

                dr.Close();
            }

            catch (Exception ex)
            {
                if (dr != null)
                    dr.Close();
                System.Diagnostics.EventLog.WriteEntry("uVMS", ex.Message);
            }

        }

        /// <summary>
        /// Once per new clock minute it loads the schedule items due now; on every round it also
        /// drains AddRecList, which ExecuteScheduleOnStartup fills. Action 1 starts a recording;
        /// any other action stops one. If neither source has items, it returns before opening the
        /// database.
        /// </summary>
        private void ProcessRecordingSchedule()
        {
            try
            {
                List< Definitions.RecordingScheduleItem> oItems = new List<Definitions.RecordingScheduleItem>();
                bool bAdditionalItems = false;
                List<Definitions.RecordingScheduleItem> AddRecList = (List<Definitions.RecordingScheduleItem>)Application["AddRecList"];

                lock (AddRecList)
                {
                    // Only the count is checked here; the list is copied and cleared later under a
                    // second lock, so items added in between are still picked up.
                    bAdditionalItems = AddRecList.Count > 0;
                }
                
                DateTime now = DateTime.Now;
                //load scheduled cameras to record

                if (now.Minute != Convert.ToInt32(Application["LastRecordingMinute"].ToString()))
                {                  
                    // Stored before loading, so a failed load is not retried within the same
                    // minute.
                    Application["LastRecordingMinute"] = now.Minute;                 
                    // A fixed date with the current hour, the current minute and zero seconds
                    // means only the time of day matters; at 14:07:33 the lookup is for 14:07.
                    DateTime dt = new DateTime(2000, 1, 1, now.Hour, now.Minute, 0);                
                    oItems = DBAccess.GetScheduleItems(Application, dt);

                    if (oItems.Count == 0 && !bAdditionalItems)
                        return;
                }

                else if (!bAdditionalItems)
                    return;

                lock (AddRecList)
                {
                    foreach (Definitions.RecordingScheduleItem item in AddRecList)
                    {
                        oItems.Add(item);
                    }

                    AddRecList.Clear();
                }

                int ConcurrentRecordingsLimit = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["ConcurrentRecordingsLimit"]);

                ArchivalMonitor Monitor = (ArchivalMonitor)Application["ArchivalMonitor"];
                UArchivalAdminLib.UArchivalAdmin ArchivalAdminCOMObject = (UArchivalAdminLib.UArchivalAdmin)Application["ArchivalAdminCOMObject"];

                UARCHIVALSERVERLib.UArchivalControl ArchivalControl = new UARCHIVALSERVERLib.UArchivalControlClass();

                //read 12 min\hours format setting
                bool b12 = System.Configuration.ConfigurationManager.AppSettings["12HoursFormat"] == "1";

                int maxRecordings = -1;
                // A missing setting becomes -1, meaning no limit; values below -1 are clamped to
                // -1, and non-numeric text throws, which leaves -1.
                try { maxRecordings = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["ConcurrentRecordingsLimit"] ?? "-1"); if (maxRecordings < -1) maxRecordings = -1; }
                catch{}

                int chunkInSec = 60;
                // A missing setting converts to 0 and, like any value outside 1 to 1440, falls
                // back to 60; non-numeric text throws, which also leaves 60. Example: 30 stays 30
                // and 2000 becomes 60.
                try { chunkInSec = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["SplitRecordedFilesMinutes"]); if (chunkInSec < 1 || chunkInSec > 1440) chunkInSec = 60; }
                catch { }


                // One connection serves every item and is closed after the inner loop, even when
                // that loop throws.
                SqlConnection conn = new SqlConnection();
                conn.ConnectionString = Application["ConnectionString"].ToString();
                conn.Open();

                Dictionary<DBAccess.GroupID, DBAccess.GroupAttributes> GroupAttributes = DBAccess.GetGroupsAttributes(conn);

                try
                {
                    foreach (Definitions.RecordingScheduleItem item in oItems)
                    {
                        // Start items are skipped once the monitor's task count reaches the limit;
                        // stop items always proceed.
                        if (item.nAction == 1 && maxRecordings != -1 && Monitor.GetCurrentNumberOfTasks() >= maxRecordings)
                            continue;

                        if (item.nAction == 1)
                        {
                            try
                            {
                                UARCHIVALSERVERLib.SOURCE_STATUS origStatus = new UARCHIVALSERVERLib.SOURCE_STATUS();
                                ArchivalControl.GetSourceStatus("127.0.0.1", item.sAlias, ref origStatus);

                                // A status above REGISTERED means the source is already active, so
                                // the start is skipped; if the status query throws, the start goes
                                // ahead.
                                if (origStatus.Status > (int)UARCHIVALSERVERLib.UA_JOB_STATUS_EX.UA_JS_REGISTERED)
                                    continue;
                            }
                            catch
                            {
                            }
                        }

                        Definitions.VisibilityLevels vis = Definitions.VisibilityLevels.Public;
                        Definitions.PlayerType playertype = Definitions.PlayerType.InheritFromGroup;
                        string sCreator = "";
                        string sBindingInfo = "";
                        string sGroupName = "";
                        SqlDataReader dr = null;

                        try
                        {
                            string query = "SELECT * from Cameras WHERE CameraAlias = @CameraAlias";
                            SqlCommand cmd = new SqlCommand(query, conn);
                            cmd.Parameters.AddWithValue("@CameraAlias", item.sAlias);

                            dr = cmd.ExecuteReader();

                            if (dr.Read())
                            {
                                sCreator = dr.GetString(1);
                                sBindingInfo = dr.GetString(2);
                                sGroupName = dr.GetString(4);
                                vis = (Definitions.VisibilityLevels)dr.GetInt16(5);
                                // Column 7 is the player type. When visibility is set to inherit
                                // and the group is known, both visibility and player type come
                                // from the group; otherwise the row values stay.
                                playertype = (Definitions.PlayerType)dr.GetInt16(7);

                                if (vis == Definitions.VisibilityLevels.InheritFromGroup)
                                {
                                    DBAccess.GroupID gid = new DBAccess.GroupID();
                                    gid.sName = sGroupName;
                                    gid.sOwner = sCreator;

                                    if (GroupAttributes.ContainsKey(gid))
                                    {
                                        vis = GroupAttributes[gid].vis;
                                        playertype = GroupAttributes[gid].playertype;
                                    }
                                }

                                dr.Close();
                            }
                            else
                            {
                                dr.Close();
                                continue;
                            }
                        }

                        catch (Exception exDB)
                        {
                            if (dr != null)
                                dr.Close();
                            System.Diagnostics.EventLog.WriteEntry("uVMS", exDB.Message);
                            // A failed lookup skips only this item; the remaining items still run.
                            continue;
                        }

                        if (item.nAction == 1)
                        {
                            try
                            {
                                string sFolder = "";
                                string sPath = "";
                                // Public cameras record under a "\p" subfolder and all others
                                // under "\s".
                                string sShareFolder = vis == Definitions.VisibilityLevels.Public ? "\\p" : "\\s";

                                DBAccess.GetFolders(Application, sCreator, sGroupName, out sFolder, out sPath);

                                // Locking the shared admin object keeps this remove, add and
                                // commit sequence from interleaving with other code that locks it.
                                // The source is removed first, ignoring any failure, so it can be
                                // added again with the current binding info, folder and chunk
                                // length.
                                lock (ArchivalAdminCOMObject)
                                {
                                    try
                                    {
                                        ArchivalAdminCOMObject.RemoveLiveSource("127.0.0.1", item.sAlias);
                                        ArchivalAdminCOMObject.Commit();
                                    }
                                    catch
                                    {
                                    }

                                    ArchivalAdminCOMObject.AddLiveSource("127.0.0.1", item.sAlias, sBindingInfo,
                                                                        sFolder + sShareFolder, (uint)chunkInSec, "uVMS", sBindingInfo);
                                    ArchivalAdminCOMObject.Commit();
                                }

                                ArchivalControl.ManualStart("127.0.0.1", item.sAlias, 1, 0);
                                // The status is read 250 ms after the start call.
                                System.Threading.Thread.Sleep(250);

                                // When 12HoursFormat is 1, the log time uses the culture's general
                                // G format; otherwise it uses the sortable s form,
                                // yyyy-MM-ddTHH:mm:ss.
                                string sLogFormat = b12 ? now.ToString("G") : now.ToString("s");

                                UARCHIVALSERVERLib.SOURCE_STATUS stat = new UARCHIVALSERVERLib.SOURCE_STATUS();
                                ArchivalControl.GetSourceStatus("127.0.0.1", item.sAlias, ref stat);

                                // The connecting, recording and listed error states count as an
                                // attached job and are handed to the monitor; any other status
                                // stops the source again, so it is not left started without
                                // tracking.
                                if (stat.Status == (int)UARCHIVALSERVERLib.UA_JOB_STATUS_EX.UA_JS_CONNECTING || 
                                        stat.Status == (int)UARCHIVALSERVERLib.UA_JOB_STATUS_EX.UA_JS_RECORDING ||
                                        stat.Status == (int)UARCHIVALSERVERLib.UA_JOB_STATUS_EX.UA_JS_BUFFERING_DATA ||
                                        stat.Status == (int)UARCHIVALSERVERLib.UA_JOB_STATUS_EX.UA_JS_RECONNECTING ||
                                        
                                        stat.Status == (int)UARCHIVALSERVERLib.UA_JOB_STATUS_EX.UA_JS_NOT_RESPONDING ||
                                        stat.Status == (int)UARCHIVALSERVERLib.UA_JOB_STATUS_EX.UA_JS_STALLED ||
                                        stat.Status == (int)UARCHIVALSERVERLib.UA_JOB_STATUS_EX.UA_JS_BROKEN_CONNECTION ||
                                        stat.Status == (int)UARCHIVALSERVERLib.UA_JOB_STATUS_EX.UA_JS_LOGON_BROKEN_CONNECTION ||

                                        stat.Status == (int)UARCHIVALSERVERLib.UA_JOB_STATUS_EX.UA_JS_NO_INPUT_AVAILABLE)
                                {
                                    Monitor.AddRecordingTask(stat, item.sAlias, sCreator, sLogFormat, "---", sGroupName,
                                                             sBindingInfo, sFolder + sShareFolder, sPath, vis, now, " ",
                                                             " ", " ", " ", " ", playertype, false);
                                }
                                else
                                {
                                    ArchivalControl.ManualStop("127.0.0.1", item.sAlias);
                                }
                            }

                            catch (Exception exRec)
                            {
                                System.Diagnostics.EventLog.WriteEntry("uVMS", "Archival StartRecording Error: " + exRec.Message);
                            }
                        }

                        else
                        {
                            // A stop item ends a recording that the monitor marks as manual only
                            // when the item is itself manual, so the schedule does not stop a
                            // manually started recording.
                            bool bManual = Monitor.IsRecordingManual(item.sAlias);
                            //if this is not a manual recording, or the item itself is manual
                            if (!bManual || item.bManual == true)
                            {
                                try //just stop recording
                                {
                                    //if it is not idle, stop it, otherwise don't call archival engine (that will cause to set in error state)
                                    UARCHIVALSERVERLib.SOURCE_STATUS origStatus = new UARCHIVALSERVERLib.SOURCE_STATUS();
                                    ArchivalControl.GetSourceStatus("127.0.0.1", item.sAlias, ref origStatus);

                                    if (origStatus.Status > (int)UARCHIVALSERVERLib.UA_JOB_STATUS_EX.UA_JS_REGISTERED)
                                        ArchivalControl.ManualStop("127.0.0.1", item.sAlias);
                                }

                                catch (Exception exStop)
                                {
                                    System.Diagnostics.EventLog.WriteEntry("uVMS", "Archival StopRecording Error: " + exStop.Message);
                                }
                            }
                        }

                        
                        // Runs for every item that got past the camera lookup, start or stop, even
                        // when the archival call failed.
                        SessionUtils.UpdateOperatorTree(Application, sCreator);
                 
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.EventLog.WriteEntry("uVMS", "Exception in ProcessRecordingSchedule: " + ex.Message);
                }              
                 
                conn.Close();
            }
            catch (Exception ex)
            {
                System.Diagnostics.EventLog.WriteEntry("uVMS", "Exception in ProcessRecordingSchedule: " + ex.Message);
            }
        }

        /// <summary>
        /// For each entry not marked temporary, it probes the media server. When the in-progress
        /// flag changes, it refreshes the operator's tree and feeds, then stores the new flag. The
        /// whole pass holds the HLSMap lock.
        /// </summary>
        private void MonitorHLS()
        {
            try
            {
                Dictionary<string, Definitions.HLSContext> HLSMap = (Dictionary<string, Definitions.HLSContext>)Application["HLSMap"];             

                lock (HLSMap)
                {
                    foreach (string sCamera in HLSMap.Keys)
                    {
                        if (!HLSMap[sCamera].bTemporary)
                        {
                            bool bInProgress = false;

                            try
                            {
                                UMEDIASERVERLib.HLSBroadcastTrigger oHLSTrigger = new UMEDIASERVERLib.HLSBroadcastTriggerClass();
                                // The return value is not used: a call that completes counts as in
                                // progress, and any exception, including failure to create the COM
                                // object, leaves the flag false.
                                oHLSTrigger.IsHLSInProgress(sCamera);
                                bInProgress = true;
                            }

                            catch { };

                            if (HLSMap[sCamera].bInProgress != bInProgress)
                            {
                                SessionUtils.UpdateOperatorTree(Application, HLSMap[sCamera].sOperator);
                                SessionUtils.UpdateFeedsMapOnCameraChange(Application, HLSMap[sCamera].sOperator, Definitions.VisibilityLevels.Public);
                            }

                            HLSMap[sCamera].bInProgress = bInProgress;
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                System.Diagnostics.EventLog.WriteEntry("uVMS", "Exception in MonitorHLS: " + ex.Message);
            }
            
        }

        /// <summary>
        /// Queues a start item (action 1, not manual) in AddRecList for each camera that
        /// GetCameraSchedule flags, so the first PeriodicActions round starts those recordings
        /// without waiting for a schedule minute. The alias is read from column 0.
        /// </summary>
        private void ExecuteScheduleOnStartup()
        {
            try
            {
                SqlConnection conn = new SqlConnection();
                conn.ConnectionString = Application["ConnectionString"].ToString();
                conn.Open();
                 
                string query = "SELECT * from Cameras";

                SqlCommand cmd = new SqlCommand(query, conn);
                // CloseConnection makes dr.Close also close the connection.
                SqlDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);

                while (dr.Read())
                {
                    bool bIsSchedObject = false;
                    string alias = dr.GetString(0);
                    DBAccess.GetCameraSchedule(Application, alias, ref bIsSchedObject);
 
                    //record mode! (like sched item, only time is now)
                    if (bIsSchedObject)
                    {
                        List<Definitions.RecordingScheduleItem> AddRecList = (List<Definitions.RecordingScheduleItem>)Application["AddRecList"];

                        lock (AddRecList)
                        {
                            Definitions.RecordingScheduleItem item = new Definitions.RecordingScheduleItem(); 
                            item.sAlias = alias;
                            item.nAction = 1;
                            item.bManual = false;
                            AddRecList.Add(item);
                        }
                    }
                }

                dr.Close();
            }
            catch (Exception ex)
            {
                System.Diagnostics.EventLog.WriteEntry("uVMS", "Exception in ExecuteScheduleOnStartup: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the folder that holds the media server's data. On OS version 5.0 it strips a
        /// backslash and the service file name from the executable path, so C:\Svc\UMediaServer.exe
        /// becomes C:\Svc. Otherwise a file major version above 5, or a version that cannot be
        /// read, selects a fixed subfolder of the common application data folder. A readable
        /// version of 5 or below gives the executable's folder.
        /// </summary>
        private string GetUnrealFolder(string sServicePath, string sServiceName)
        {
            //only for windows 2000
            if (Environment.OSVersion.Version.Major == 5 && Environment.OSVersion.Version.Minor == 0)
                return sServicePath.Substring(0, sServicePath.Length - sServiceName.Length - 1);

            //this is either vista or windows 7
            //check document settings is rev 6

            bool bvista = true;

            //here might be a risk that some users did not change correct file from service to service                  
            try
            {
                System.Diagnostics.FileVersionInfo info = System.Diagnostics.FileVersionInfo.GetVersionInfo(sServicePath);
                
                //loose check, if Major version is above 5, put to rev 6 settings
                bvista = info.FileMajorPart > 5;
            }

            catch
            {
            }

            if (bvista)
            {
                string shareDocuments = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                char[] charsToTrim = { '"', '\\' };
                shareDocuments = shareDocuments.Trim(charsToTrim);
                return shareDocuments + "\\Unreal Streaming Technologies";
            }

            //must be windows XP
            return sServicePath.Substring(0, sServicePath.Length - sServiceName.Length - 1);
        }

        /// <summary>
        /// Reads the media server port and archival hash from a binary config file. The file holds
        /// 32-bit length prefixes, each followed by UTF-16 text, where the length counts
        /// characters, so N characters take 2N bytes. If anything fails, including a missing
        /// service key (the null key throws and is caught), the defaults of 5119 and an empty hash
        /// remain.
        /// </summary>
        private void GetMediaServerPortAndHash(out string sPort, out string sArchivalHash)
        {
            sPort = "5119";
            sArchivalHash = "";

            try{
                RegistryKey regConfigData = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\UMediaServer", false);
                object o = regConfigData.GetValue("ImagePath");
                if (o == null)
                    return;

                //remove "\UMediaServer.exe"
                char[] charsToTrim = { '"', '\\' };
                string sPath = o.ToString();
                // Strips quotes and backslashes from both ends of ImagePath before the service
                // file name is removed.
                sPath = sPath.Trim(charsToTrim);

                sPath = GetUnrealFolder(sPath, "UMediaServer.exe") + "\\config.ums";

                FileStream fs = new FileStream(sPath, FileMode.Open);
                byte[] dword = new byte[4];
                byte[] _data = new byte[256];

                fs.Read(dword, 0, 4);
                int len = BitConverter.ToInt32(dword, 0);

                // A first value of 55 or 60 selects the longer layout; any other value is itself
                // the character count of the port string.
                switch(len)
                {
                    case 55:
                    case 60:
                        fs.Read(dword, 0, 4);
                        len = BitConverter.ToInt32(dword, 0);
                        // The character count is doubled for UTF-16: a length of 4 reads 8 bytes
                        // and decodes four characters. A length over 128 would overrun the
                        // 256-byte buffer, so Read throws and the catch logs it.
                        fs.Read(_data, 0, len * 2);

                        UnicodeEncoding uni = new UnicodeEncoding();
                        sPort = uni.GetString(_data, 0, len * 2);

                        // These reads only move the stream past fields that are not kept, up to
                        // the length-prefixed hash string at the end.
                        fs.Read(dword, 0, 4);
                        len = BitConverter.ToInt32(dword, 0);
                        fs.Read(_data, 0, len * 2);

                        fs.Read(_data, 0, 14);

                        fs.Read(dword, 0, 4);
                        len = BitConverter.ToInt32(dword, 0);
                        fs.Read(_data, 0, len * 2);

                        fs.Read(dword, 0, 4);

                        fs.Read(dword, 0, 4);
                        len = BitConverter.ToInt32(dword, 0);

                        fs.Read(_data, 0, len * 2);
                        sArchivalHash = uni.GetString(_data, 0, len * 2);

                        fs.Close();

                        break;
                    default:        
                        fs.Read(_data, 0, len * 2);
                        fs.Close();

                        UnicodeEncoding unin = new UnicodeEncoding();
                        sPort = unin.GetString(_data, 0, len * 2);
                        return;
                }  
            }

            catch (Exception ex)
            {
                System.Diagnostics.EventLog.WriteEntry("uVMS", "Unable to read Media Server config file: " + ex.Message);
            }
        }

        /// <summary>
        /// Signals the worker loop to stop; it exits after finishing its current round.
        /// </summary>
        private void Application_End(Object sender, EventArgs e)
        {
            ManualResetEvent oEvent = (ManualResetEvent)Application["StopEvent"];
            oEvent.Set();
        }

        private void Application_Error(Object sender, EventArgs e)
        {
 
        }

        private void Session_Start(Object sender, EventArgs e)
        {

        }

        private void Session_End(Object sender, EventArgs e)
        {
            // Passes the ending session and Application state to SessionUtils.Cleanup.
            SessionUtils.Cleanup(Application, Session);            
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        public global_asax()
        {
            if ((global_asax.__initialized == false))
            {
                global_asax.__initialized = true;
            }
        }

        /// <summary>
        /// Casts the current request's profile to DefaultProfile.
        /// </summary>
        protected System.Web.Profile.DefaultProfile Profile
        {
            get
            {
                return ((System.Web.Profile.DefaultProfile)(this.Context.Profile));
            }
        }
    }
}

namespace __ASP
{
    /// <summary>
    /// Creates application instances through a static method; with only a private constructor, the
    /// class itself cannot be instantiated from outside.
    /// </summary>
    internal class FastObjectFactory_app_global_asax
    {
        private FastObjectFactory_app_global_asax()
        {
        }

        private static object Create_ASP_global_asax()
        {
            return new ASP.global_asax();
        }
    }
}
