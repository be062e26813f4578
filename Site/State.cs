/*
 * Handles a text protocol posted to one ASP.NET page. The request body is decoded as UTF-8 and
 * split into messages, and each message goes to a branch chosen by its leading command name; that
 * branch checks the session's user type, does the work and writes a tagged reply into the
 * response. The work runs through DBAccess for stored data, through application-wide COM objects
 * for the media server, the archival recorder and HLS, and through SessionUtils for operator
 * trees, feed maps and session cleanup. Poll commands compare a token held by the client with the
 * matching UpdateMap entry and reply only when the two differ. Shared dictionaries and COM objects
 * are locked around each use because concurrent requests reach the same instances.
 */
using System;
using System.Configuration;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using UARCHIVALSERVERLib;
using UArchivalAdminLib;

/// <summary>
/// This page is the single endpoint for the message protocol. Implementing IRequiresSessionState
/// gives each request read and write access to Session, and the branches read Username, Usertype,
/// Userowner and Language from it.
/// </summary>
public class State : System.Web.UI.Page, System.Web.SessionState.IRequiresSessionState
{
    /// <summary>
    /// Reads the whole request body into a buffer sized from the stream length and decodes it as
    /// UTF-8. When the request carries both FileID and Name, in any source that Request.Params
    /// merges, the body is discarded and a single DownloadFile message is built in its place, so a
    /// plain link can start a download through the same dispatcher.
    /// </summary>
    protected void Page_Load(object sender, EventArgs e)
    {
        Byte[] bInput = new Byte[Request.InputStream.Length];
        Request.InputStream.Read(bInput, 0, (Int32)Request.InputStream.Length);
        System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
        String sMessages = encoding.GetString(bInput);

        // Example: FileID=42 and Name=clip become DownloadFile42, then the field separator, clip,
        // and the message separator. The DownloadFile branch removes the 12-character command name
        // and splits the rest back into ID and name.
        if (Request.Params["FileID"] != null && Request.Params["Name"] != null)
            sMessages = "DownloadFile" + Request.Params["FileID"] + Definitions.m_MessageFieldSeparator[0] +
                        Request.Params["Name"] + Definitions.m_MessagesSeparator[0];

        ProcessInput(sMessages);
    }
    /// <summary>
    /// An empty batch returns before any shared state is touched. Otherwise each message is matched
    /// by prefix with IndexOf(...) == 0, in the order the branches appear, so a command whose name
    /// began with an earlier command's name would be taken by the earlier branch. Inside the loop,
    /// break ends the whole batch, continue moves on to the next message, and a return from a
    /// branch's catch also abandons every later message.
    /// </summary>
    private void ProcessInput(String sMessages) {
        if (sMessages == "")
            return;
        try {
            // Fetched once for the batch and used by every localized reply. GetString receives a
            // resource ID, the session's Language and an English text.
            MultiLang mlLang = (MultiLang)Application["LanguageManager"];
            // Empty entries are dropped, so a trailing message separator or two separators in a
            // row produce no empty commands.
            String[] sCurrMessages = sMessages.Split(Definitions.m_MessagesSeparator, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < sCurrMessages.Length; i++) {
                // Anonymous sessions read the PublicUsers entry at Public level. A logged-in
                // session must be RegisteredViewer, RegisteredViewerAndCamera or RegisteredCamera,
                // or it gets ERROR and the batch stops. The two viewer types switch to
                // RegisteredViewers level and a per-owner key; a RegisteredCamera-only user keeps
                // the public key and level.
                if (sCurrMessages[i].IndexOf("GetPublicFeeds") == 0) {
                    String sSessionOwner = "PublicUsers\n"; String sUserOwner = "";
                    Definitions.VisibilityLevels eVisLevel = Definitions.VisibilityLevels.Public;
                    if (Session["Username"] != null) {
                        if (((Definitions.UserType)Session["Usertype"] != Definitions.UserType.RegisteredViewer) &&
                            ((Definitions.UserType)Session["Usertype"] != Definitions.UserType.RegisteredViewerAndCamera) && ((Definitions.UserType)Session["Usertype"] != Definitions.UserType.RegisteredCamera)) {
                            Response.Write("ERROR");
                            break;
                        }
                        if ((Definitions.UserType)Session["Usertype"] != Definitions.UserType.RegisteredCamera) {
                            eVisLevel = Definitions.VisibilityLevels.RegisteredViewers;
                            sUserOwner = Session["Userowner"].ToString();
                            // Keys join a kind and an owner with a newline: an owner of admin maps
                            // to the shared GlobalRegisteredUsers entry, and an owner op1 maps to
                            // RegisteredUser, a newline, then op1.
                            if (sUserOwner == "admin")
                                sSessionOwner = "GlobalRegisteredUsers\n";
                            else
                                sSessionOwner = "RegisteredUser\n" + sUserOwner;
                        }
                    }

                    // Drops the first 20 characters, which are the 14-character command name and
                    // six more, and keeps the rest as the feed-map time the client last received.
                    // It is compared with the stored time as a plain string.
                    String sCurrFeedsTime = sCurrMessages[i].Substring(20);
                    String sSelfCamFeed = "";
                    Dictionary<String, Definitions.UpdateValue> UpdateMap = (Dictionary<String, Definitions.UpdateValue>)Application["UpdateMap"];
                    bool bFeedsMapUpdated = false; bool bNoFeedsMap = false;
                    // Both checks happen under one lock, so the time and the none marker come from
                    // the same state of the entry. A key missing from UpdateMap throws
                    // KeyNotFoundException, which reaches the outer catch and ends the batch.
                    lock (UpdateMap) {
                        if ((UpdateMap[sSessionOwner].sTime) != sCurrFeedsTime)
                            bFeedsMapUpdated = true;
                        if ((UpdateMap[sSessionOwner].sData) == "none")
                            bNoFeedsMap = true;
                    }
                    // A stored value of none means no map exists for this key yet. LoadPublicFeeds
                    // is called with the level and owner worked out above, and a reply is forced
                    // even if the client's time already matched.
                    if (bNoFeedsMap) {
                        bFeedsMapUpdated = true;
                        DBAccess.LoadPublicFeeds(Application, eVisLevel, sUserOwner);
                    }
                    // Only sessions that ran ConnectUserCam hold ExternalCamAlias.
                    // GetSelfCameraFeed returns true when the self-camera line was just built or
                    // just cleared, and that also forces a reply.
                    if (Session["ExternalCamAlias"] != null) {
                        if (GetSelfCameraFeed(ref sSelfCamFeed))
                            bFeedsMapUpdated = true;
                    }
                    if (bFeedsMapUpdated) {
                        String sFeedsMap = ""; 
                        // Data and time are read together so the reply pairs a map with its own
                        // time, which the client sends back on its next poll. Reply layout:
                        // PublicFeedsList, time, line separator, optional self-camera line, map,
                        // message separator.
                        lock (UpdateMap) {
                            sFeedsMap = UpdateMap[sSessionOwner].sData;
                            sCurrFeedsTime = UpdateMap[sSessionOwner].sTime;
                        }
                        Response.Write("PublicFeedsList" + sCurrFeedsTime + Definitions.m_MessageLineSeparator[0] + sSelfCamFeed + sFeedsMap + Definitions.m_MessagesSeparator[0]);
                    }
                }
                else if (sCurrMessages[i].IndexOf("GetOperatorFeeds") == 0) {
                    // Only SimpleOperator and OperatorRecorder sessions pass; anything else gets
                    // ERROR:Redirect and the batch stops. The key is Operator, a newline, then the
                    // username. Substring(22) skips the 16-character command name plus six
                    // characters to get the client's time.
                    if ((Session["Username"] == null) ||
                        (((Definitions.UserType)Session["Usertype"] != Definitions.UserType.SimpleOperator) &&
                        ((Definitions.UserType)Session["Usertype"] != Definitions.UserType.OperatorRecorder))) {
                        Response.Write("ERROR:Redirect"); break;
                    }
                    String sSessionOwner = "Operator\n" + Session["Username"].ToString();
                    String sCurrFeedsTime = sCurrMessages[i].Substring(22);
                    Dictionary<String, Definitions.UpdateValue> UpdateMap = (Dictionary<String, Definitions.UpdateValue>)Application["UpdateMap"];
                    bool bFeedsMapUpdated = false;
                    lock (UpdateMap) {
                        if ((UpdateMap[sSessionOwner].sTime) != sCurrFeedsTime)
                            bFeedsMapUpdated = true;
                    }
                    // Only the time decides here; no none marker is checked. On a mismatch the
                    // operator's feed list is loaded straight from the database, the stored time
                    // is read after the load, and both are sent as OperatorFeeds.
                    if (bFeedsMapUpdated) {
                        String sFeedsMap = DBAccess.LoadOperatorFeeds(Application, Session["Username"].ToString());
                        lock (UpdateMap) {
                            sCurrFeedsTime = UpdateMap[sSessionOwner].sTime;
                        }
                        Response.Write("OperatorFeeds" + sCurrFeedsTime + Definitions.m_MessageLineSeparator[0] + sFeedsMap + Definitions.m_MessagesSeparator[0]);
                    }
                }
                else if (sCurrMessages[i].IndexOf("GetOperatorTree") == 0) {
                    // Same access rule as GetOperatorFeeds, but the stored sData serves as the
                    // version token instead of sTime. Substring(21) skips the 15-character name
                    // plus six characters, and any mismatch reloads the whole tree through
                    // LoadOperatorTree.
                    if ((Session["Username"] == null) ||
                        (((Definitions.UserType)Session["Usertype"] != Definitions.UserType.SimpleOperator) &&
                        ((Definitions.UserType)Session["Usertype"] != Definitions.UserType.OperatorRecorder))) {
                        Response.Write("ERROR:Redirect"); break;
                    }
                    String sSessionOwner = "Operator\n" + Session["Username"].ToString();
                    String sCurTreeData = sCurrMessages[i].Substring(21);
                    Dictionary<String, Definitions.UpdateValue> UpdateMap = (Dictionary<String, Definitions.UpdateValue>)Application["UpdateMap"];
                    bool bTreeUpdated = false;
                    lock (UpdateMap) {
                        if ((UpdateMap[sSessionOwner].sData) != sCurTreeData)
                            bTreeUpdated = true;
                    }
                    if (bTreeUpdated) {
                        String sTreeMap = DBAccess.LoadOperatorTree(Application, Session); 
                        // The token is read again after loading and echoed as OperatorTree, token,
                        // line separator, tree, so the next poll compares against the value
                        // current at reply time.
                        lock (UpdateMap) {
                            sCurTreeData = UpdateMap[sSessionOwner].sData;
                        }
                        Response.Write("OperatorTree" + sCurTreeData + Definitions.m_MessageLineSeparator[0] + sTreeMap + Definitions.m_MessagesSeparator[0]);
                    }
                }
                else if (sCurrMessages[i].IndexOf("StartRecording") == 0) {
                    // Only OperatorRecorder sessions may start recordings. The fields after the
                    // 14-character name are split on the field separator: sArgs[0] is logged as
                    // the alias and used as the source name, sArgs[1] is the owner for GetFolders
                    // and the tree update, sArgs[2] and sArgs[3] are logged as a pair, sArgs[5] is
                    // the visibility and sArgs[11] the player type.
                    if ((Session["Username"] == null) || ((Definitions.UserType)Session["Usertype"] != Definitions.UserType.OperatorRecorder)) {
                        Response.Write("ERROR:Redirect"); break;
                    }
                    String[] sArgs = sCurrMessages[i].Substring(14).Split(Definitions.m_MessageFieldSeparator, StringSplitOptions.RemoveEmptyEntries);
                    int nConcurRecLimit = -1;
                    try {
                        // A missing ConcurrentRecordingsLimit key becomes -1, meaning no limit,
                        // and so do values below -1 and text that fails to parse. A limit of 0
                        // refuses every start. With a limit of 3 and three running tasks, 3 >= 3
                        // refuses the fourth.
                        nConcurRecLimit = Convert.ToInt32(ConfigurationManager.AppSettings["ConcurrentRecordingsLimit"] ?? "-1");
                        if (nConcurRecLimit < -1)
                            nConcurRecLimit = -1;
                    }
                    catch (Exception ex1) { }
                    if (nConcurRecLimit != -1) {
                        ArchivalMonitor mgrArchMon = (ArchivalMonitor)Application["ArchivalMonitor"];
                        if (mgrArchMon.GetCurrentNumberOfTasks() >= nConcurRecLimit) {
                            // On refusal the reply is a localized OperationMessage,
                            // UpdateOperatorTree still runs for the owner, and continue moves on,
                            // so later messages in the batch are still handled.
                            Response.Write("OperationMessage" + mlLang.GetString("IDS_OVERRECLIMIT",
                                Session["Language"].ToString(), "Limit of allowed concurrent recordings reached") + Definitions.m_MessagesSeparator[0]);
                            SessionUtils.UpdateOperatorTree(Application, sArgs[1]);
                            continue;
                        }
                    }
                    // The syslog entry is written before any check of the recorder, so a start
                    // that later fails is still logged as requested.
                    DBAccess.AddToSysLog(Application, Session["Username"].ToString(), "Start Recording: " + sArgs[2] + "/" + sArgs[3] + " (Alias: " + sArgs[0] + ")");
                    // These conversions sit outside the branch's try: text that is not a number
                    // throws FormatException into the outer catch, which ends the batch without an
                    // ERROR reply.
                    Definitions.VisibilityLevels eVisLevel = (Definitions.VisibilityLevels)Convert.ToInt32(sArgs[5]);
                    String sShareFolder = (eVisLevel == Definitions.VisibilityLevels.Public ? "\\p" : "\\s");
                    Definitions.PlayerType ePlayerType = (Definitions.PlayerType)Convert.ToInt32(sArgs[11]);

                    // SplitRecordedFilesMinutes is read into nSplitSec. A missing key makes
                    // Convert.ToInt32(null) return 0, which falls back to 60 like any value
                    // outside 1 to 1440, and a parse failure leaves 60 in place. The result goes
                    // to AddLiveSource as a uint.
                    int nSplitSec = 60;
                    try {
                        nSplitSec = Convert.ToInt32(ConfigurationManager.AppSettings["SplitRecordedFilesMinutes"]);
                        if (nSplitSec < 1 || nSplitSec > 1440)
                            nSplitSec = 60;
                    }
                    catch (Exception ex2) { }

                    try {
                        String sArchFolder = ""; String sVirtFolder = "";
                        // GetFolders returns the group's archive folder and virtual folder for the
                        // owner and sArgs[2]. The archive folder plus the share suffix becomes the
                        // recording target, and the virtual folder goes to the recording task.
                        DBAccess.GetFolders(Application, sArgs[1], sArgs[2], out sArchFolder, out sVirtFolder);
                        UArchivalAdminLib.UArchivalAdmin UAAdmin =
                            (UArchivalAdminLib.UArchivalAdmin)Application["ArchivalAdminCOMObject"];
                        // The shared admin COM object stays locked for the whole remove, add and
                        // commit sequence, so concurrent requests cannot interleave their edits or
                        // commits. Removal runs first and its failure is ignored when no source
                        // exists, so the add always starts from a fresh definition with the
                        // current folder and split value.
                        lock (UAAdmin) {
                            try {
                                UAAdmin.RemoveLiveSource("127.0.0.1", sArgs[0]);
                                UAAdmin.Commit();
                            }
                            catch (Exception ex3) { }
                            UAAdmin.AddLiveSource("127.0.0.1", sArgs[0], sArgs[3], sArchFolder + sShareFolder, (uint)nSplitSec, "uVMS", sArgs[3]);
                            UAAdmin.Commit();
                        }
                        // The time is captured before ManualStart; the recording task and any time
                        // limit both count from this moment.
                        DateTime tmCurr = System.DateTime.Now;
                        UArchivalControlClass ArchCntrl = new UArchivalControlClass();
                        ArchCntrl.ManualStart("127.0.0.1", sArgs[0], 1, 0);
                        // The status is read 250 ms after ManualStart. Whatever state the source
                        // reports at that moment decides whether the start counts.
                        System.Threading.Thread.Sleep(250);
                        UARCHIVALSERVERLib.SOURCE_STATUS tStatus = new UARCHIVALSERVERLib.SOURCE_STATUS();
                        ArchCntrl.GetSourceStatus("127.0.0.1", sArgs[0], ref tStatus);
                        
                        // Any of the six listed states counts as started. The task is then
                        // registered with the same ArchivalMonitor whose task count enforces the
                        // concurrent limit.
                        if (tStatus.Status == (int)UArchivalSourceState.UARCHIVAL_SOURCE_STATUS_ESTABLISH_REGISTER || tStatus.Status == (int)UArchivalSourceState.UARCHIVAL_SOURCE_STATUS_ESTABLISH ||
                            tStatus.Status == (int)UArchivalSourceState.UARCHIVAL_SOURCE_STATUS_SERVICETOIDLE || tStatus.Status == (int)UArchivalSourceState.UARCHIVAL_SOURCE_STATUS_RECORDING || tStatus.Status == (int)UArchivalSourceState.UARCHIVAL_SOURCE_STATUS_REACTIVATING || tStatus.Status == (int)UArchivalSourceState.UARCHIVAL_SOURCE_STATUS_RESTART) {
                            ArchivalMonitor mgrArchMon = (ArchivalMonitor)Application["ArchivalMonitor"];
                            mgrArchMon.AddRecordingTask(tStatus, sArgs[0], sArgs[1], sArgs[4], Session["Username"].ToString(), sArgs[2],
                                    sArgs[3], sArchFolder + sShareFolder, sVirtFolder, eVisLevel, tmCurr, sArgs[6], sArgs[7], sArgs[8], sArgs[9], sArgs[10], ePlayerType, true);
                            int nRecLimit = -1;
                            try {
                                // The limit is in minutes. A missing key gives
                                // Convert.ToInt32(null) = 0, and 0 or a negative value becomes -1,
                                // so no stop is scheduled; a parse error also leaves -1.
                                nRecLimit = Convert.ToInt32(ConfigurationManager.AppSettings["ManualRecordingTimeLimit"]);
                                if (nRecLimit < 1)
                                    nRecLimit = -1;
                            }
                            catch (Exception ex4) { }
                            if (nRecLimit != -1) {
                                if (nRecLimit == 0)
                                    nRecLimit = 1;
                                // Schedule times keep only hour and minute on the fixed date
                                // 2000-01-01, so the end time is rebuilt after adding minutes in
                                // order to wrap past midnight. A start at 23:50 with a 20-minute
                                // limit gives 2000-01-02 00:10, which is stored as 2000-01-01
                                // 00:10.
                                DateTime tmRecTime = new DateTime(2000, 1, 1, tmCurr.Hour, tmCurr.Minute, 0, 0);
                                tmRecTime = tmRecTime.AddMinutes(nRecLimit);
                                tmRecTime = new DateTime(2000, 1, 1, tmRecTime.Hour, tmRecTime.Minute, 0, 0);
                                Guid SwitchMark = Guid.NewGuid();
                                // One schedule item is added for the stop, with flags false and
                                // true and a new GUID string as its mark.
                                DBAccess.AddScheduleItem(Application, sArgs[0], tmRecTime, false, true, SwitchMark.ToString().Trim('{', '}'));
                            }
                        }
                        else {
                            // A source that did not reach an accepted state is stopped again with
                            // ManualStop. The user gets a localized OperationMessage instead of an
                            // error, and the branch still reaches the tree update.
                            ArchCntrl.ManualStop("127.0.0.1", sArgs[0]);
                            Response.Write("OperationMessage" + mlLang.GetString("IDS_CANTRECORD", Session["Language"].ToString(),
                                "Can not start recording. Camera is not connected to Server") + Definitions.m_MessagesSeparator[0]);
                        }
                    }
                    catch (Exception ex) {
                        // A failure in the folder lookup or any COM call writes ERROR: with a
                        // localized text, logs under the uVMS event source and returns, so the
                        // tree update and all later messages are skipped.
                        Response.Write("ERROR:" + mlLang.GetString("IDS_SERVERERROR", Session["Language"].ToString(), "Server error. Please try again later."));
                        EventLog.WriteEntry("uVMS", "Archival StartRecording Error: " + ex.Message);
                        return;
                    }
                    // Runs after a successful start and after a failed start alike, with the owner
                    // from sArgs[1].
                    SessionUtils.UpdateOperatorTree(Application, sArgs[1]);
                }
                else if (sCurrMessages[i].IndexOf("StopRecording") == 0) {
                    // Admin and OperatorRecorder sessions may stop recordings. sArgs[0] is the
                    // alias and sArgs[1] the owner for the tree update. ManualStop comes before
                    // RemoveScheduleItem(alias, true, false); if ManualStop throws, the schedule
                    // item stays and the error path returns.
                    if ((Session["Username"] == null) || 
                        (((Definitions.UserType)Session["Usertype"] != Definitions.UserType.Admin)   &&
                        ((Definitions.UserType)Session["Usertype"] != Definitions.UserType.OperatorRecorder))) {
                        Response.Write("ERROR:Redirect"); break;
                    }
                    String[] sArgs = sCurrMessages[i].Substring(13).Split(Definitions.m_MessageFieldSeparator, StringSplitOptions.RemoveEmptyEntries);
                    DBAccess.AddToSysLog(Application, Session["Username"].ToString(), "Stop Recording: " + sArgs[0]);
                    try {
                        UArchivalControlClass ArchCntrl = new UArchivalControlClass();
                        ArchCntrl.ManualStop("127.0.0.1", sArgs[0]);
                        DBAccess.RemoveScheduleItem(Application, sArgs[0], true, false);
                    }
                    catch (Exception ex) {
                        Response.Write("ERROR:" + mlLang.GetString("IDS_SERVERERROR", Session["Language"].ToString(), "Server error. Please try again later."));
                        EventLog.WriteEntry("uVMS", "Archival StopRecording Error: " + ex.Message);
                        return;
                    }
                    SessionUtils.UpdateOperatorTree(Application, sArgs[1]);
                }
                else if (sCurrMessages[i].IndexOf("NewCamera") == 0) {
                    // Operators create a camera. sArgs[0] is the owner used for the tree and feed
                    // updates, sArgs[1] and sArgs[2] go into the database row, with sArgs[2] also
                    // serving as the broadcast description, and sArgs[3] is the settings string.
                    // sArgs[4] is the camera's visibility, sArgs[5] the group's, sArgs[6] is
                    // stored, and sArgs[7] is the player type.
                    if ((Session["Username"] == null) || ((Definitions.UserType)Session["Usertype"] != Definitions.UserType.SimpleOperator &&
                        (Definitions.UserType)Session["Usertype"] != Definitions.UserType.OperatorRecorder)) {
                        Response.Write("ERROR:Redirect"); break;
                    }
                    String[] sArgs = sCurrMessages[i].Substring(9).Split(Definitions.m_MessageFieldSeparator, StringSplitOptions.RemoveEmptyEntries);
                    // nAuth starts at 2 and becomes 4 when the effective visibility is not Public.
                    // The effective visibility is sArgs[4], or sArgs[5] when sArgs[4] is
                    // InheritFromGroup; for example 4 with group level 1 gives level 1.
                    int nAuth = 2;
                    Definitions.VisibilityLevels egVisLevel = (Definitions.VisibilityLevels)Convert.ToInt32(sArgs[4]);
                    Definitions.VisibilityLevels eFeedsMapVis = egVisLevel;
                    if (eFeedsMapVis == Definitions.VisibilityLevels.InheritFromGroup)
                        eFeedsMapVis = (Definitions.VisibilityLevels)Convert.ToInt32(sArgs[5]);
                    if (eFeedsMapVis != Definitions.VisibilityLevels.Public)
                        nAuth = 4;
                    Definitions.PlayerType ePlayerType = (Definitions.PlayerType)Convert.ToInt32(sArgs[7]);
                    // When the camera inherits visibility it inherits the player type too, so the
                    // value in sArgs[7] is replaced by InheritFromGroup.
                    if (egVisLevel == Definitions.VisibilityLevels.InheritFromGroup) ePlayerType = Definitions.PlayerType.InheritFromGroup;

                    try {
                        // The check counts every camera in the system, not just this owner's. At 5
                        // or more a localized OperationMessage is sent and nothing is created, yet
                        // the branch still reaches the tree and feed updates.
                        if (DBAccess.GetTotalCameras(Application) >= 5) {
                            Response.Write("OperationMessage" + mlLang.GetString("IDS_LIMITREACHED", Session["Language"].ToString(), "Free version allows up to 5 cameras in the system") + Definitions.m_MessagesSeparator[0]);
                        }
                        else {
                            // A GUID in default format has 36 characters in groups of 8-4-4-4-12.
                            // Remove(8, 16) deletes indexes 8 to 23, leaving the first 8 and the
                            // last 12 hex digits with no dashes, so the alias is uVMS_ plus 20 hex
                            // digits, 25 characters in all.
                            String sCamAlias = "uVMS_" + System.Guid.NewGuid().ToString().Remove(8, 16);
                            AutoServerConfigLib.Manager autoServerConfigMgr =
                                (AutoServerConfigLib.Manager)Application["AutoServerConfigCOMObject"];
                            // The media server broadcast is registered before the database row; if
                            // AddNewCamera then throws, the broadcast already exists when the
                            // error path returns.
                            AddNewBroadcastToMediaServer(sCamAlias, autoServerConfigMgr, sArgs[2], sArgs[3], nAuth);

                            DBAccess.AddNewCamera(Application, sArgs[0], sArgs[1], sCamAlias, sArgs[2],
                                egVisLevel, sArgs[3], sArgs[6], ePlayerType);
                            DBAccess.AddToSysLog(Application, Session["Username"].ToString(), "Create Camera: " + sArgs[1] + "/" + sArgs[2] + " (Alias: " + sCamAlias + ")");
                        }
                    }
                    catch (Exception ex) {
                        Response.Write("ERROR:" + mlLang.GetString("IDS_SERVERERROR", Session["Language"].ToString(), "Server error. Please try again later."));
                        EventLog.WriteEntry("uVMS", "Exception creating new camera: " + ex.Message);
                        return;
                    }
                    // The owner's tree is updated, and so is the feed map for the camera's
                    // effective visibility, which is the audience that can now see the new feed.
                    SessionUtils.UpdateOperatorTree(Application, sArgs[0]);
                    SessionUtils.UpdateFeedsMapOnCameraChange(Application, sArgs[0], eFeedsMapVis);
                }
                else if (sCurrMessages[i].IndexOf("UpdateCamera") == 0) {
                    // sArgs[0] is a mode string: a leading full rebuilds the broadcast, and
                    // _schedule anywhere in it rewrites the recording schedule. sArgs[1] is the
                    // owner, sArgs[3] the alias, sArgs[4] and sArgs[5] the description and
                    // settings, sArgs[6] and sArgs[7] the camera and group visibility, sArgs[8]
                    // the effective visibility before the change, sArgs[10] the player type and
                    // sArgs[11] the schedule or none.
                    if ((Session["Username"] == null) || ((Definitions.UserType)Session["Usertype"] != Definitions.UserType.SimpleOperator &&
                        (Definitions.UserType)Session["Usertype"] != Definitions.UserType.OperatorRecorder)) {
                        Response.Write("ERROR:Redirect"); break;
                    }
                    String[] sArgs = sCurrMessages[i].Substring(12).Split(Definitions.m_MessageFieldSeparator, StringSplitOptions.RemoveEmptyEntries);
                    // Logged before any conversion or media server call, so a failing update still
                    // leaves a syslog entry.
                    DBAccess.AddToSysLog(Application, Session["Username"].ToString(), "Update Camera: " + sArgs[3]);
                    int nAuth = 2;
                    Definitions.VisibilityLevels egVisLevel = (Definitions.VisibilityLevels)Convert.ToInt32(sArgs[6]);
                    Definitions.VisibilityLevels eFeedsMapVisOld = (Definitions.VisibilityLevels)Convert.ToInt32(sArgs[8]);
                    Definitions.VisibilityLevels eFeedsMapVis = egVisLevel;
                    if (eFeedsMapVis == Definitions.VisibilityLevels.InheritFromGroup)
                        eFeedsMapVis = (Definitions.VisibilityLevels)Convert.ToInt32(sArgs[7]);
                    if (eFeedsMapVis != Definitions.VisibilityLevels.Public)
                        nAuth = 4;
                    Definitions.PlayerType ePlayerType = (Definitions.PlayerType)Convert.ToInt32(sArgs[10]);
                    if (egVisLevel == Definitions.VisibilityLevels.InheritFromGroup) ePlayerType = Definitions.PlayerType.InheritFromGroup;
                    try {
                        AutoServerConfigLib.Manager autoServerConfigMgr =
                            (AutoServerConfigLib.Manager)Application["AutoServerConfigCOMObject"];
                        // A full update removes the broadcast and adds it again so new settings
                        // take effect. Otherwise the broadcast is kept and only its authentication
                        // changes, and only when the effective visibility changed. A move to nAuth
                        // 4 also disconnects the players already connected to the resource.
                        if (sArgs[0].IndexOf("full") == 0) {
                            autoServerConfigMgr.RemoveLiveBroadcast(sArgs[3]);
                            AddNewBroadcastToMediaServer(sArgs[3], autoServerConfigMgr, sArgs[4], sArgs[5], nAuth);
                        }
                        else {
                            if (eFeedsMapVis != eFeedsMapVisOld) {
                                autoServerConfigMgr.SetResourceAuthentication(sArgs[3], nAuth, 0);
                                if (nAuth == 4)
                                    autoServerConfigMgr.DisconnectResourcePlayers(sArgs[3], true);
                            }
                        }

                        // The database row is updated in both modes, after the media server
                        // change.
                        DBAccess.UpdateCamera(Application, sArgs[3], sArgs[4], sArgs[5], egVisLevel, sArgs[9], ePlayerType);
                        // All existing schedule items for the alias are removed first. Each
                        // interval, written as start---end, is then added as two items, the start
                        // with flag true and the end with false, and the pair shares one GUID
                        // mark.
                        if (sArgs[0].IndexOf("_schedule") != -1) {
                            DBAccess.RemoveScheduleItem(Application, sArgs[3], false, false);
                            bool bPlay = false;
                            if (sArgs[11] != "none") {
                                String[] sSchedItems = sArgs[11].Split(Definitions.m_MessageScheduleIntervalSeparator, StringSplitOptions.RemoveEmptyEntries);
                                for (int j = 0; j < sSchedItems.Length; j++) {
                                    String[] sStartEnd = sSchedItems[j].Split(new String[] { "---" }, StringSplitOptions.RemoveEmptyEntries);
                                    // Parsing follows the server's culture, and text that cannot
                                    // be parsed throws into the catch. Only hour and minute are
                                    // kept, on the same fixed date 2000-01-01 used for the
                                    // recording time limit, so comparisons ignore the day.
                                    DateTime tmParsedStartTime = System.DateTime.Parse(sStartEnd[0]);
                                    DateTime tmParsedEndTime = System.DateTime.Parse(sStartEnd[1]);
                                    DateTime tmStartTime = new DateTime(2000, 1, 1, tmParsedStartTime.Hour, tmParsedStartTime.Minute, 0, 0);
                                    DateTime tmEndTime = new DateTime(2000, 1, 1, tmParsedEndTime.Hour, tmParsedEndTime.Minute, 0, 0);
                                    
                                    Guid SwitchMark = Guid.NewGuid();
                                    DBAccess.AddScheduleItem(Application, sArgs[3], tmStartTime, true, false, SwitchMark.ToString().Trim('{', '}'));
                                    DBAccess.AddScheduleItem(Application, sArgs[3], tmEndTime, false, false, SwitchMark.ToString().Trim('{', '}'));

                                    // bPlay becomes true once the current minute falls inside any
                                    // interval, with both ends included. With 08:00---17:30 it is
                                    // true at 12:15 and false at 17:31, and once true it stays
                                    // true for the later intervals.
                                    DateTime tmCurrTime = new DateTime(2000, 1, 1, DateTime.Now.Hour, DateTime.Now.Minute, 0, 0);
                                    if (bPlay == false)
                                        bPlay = (tmCurrTime >= tmStartTime && tmCurrTime <= tmEndTime);
                                }
                            }
                            // One item is queued on the shared AddRecList under its lock, with
                            // nAction 1 when the camera should be recording now and 2 otherwise,
                            // and bManual false. A schedule of none still queues an item with
                            // action 2.
                            List<Definitions.RecordingScheduleItem> listSchedStart = (List<Definitions.RecordingScheduleItem>)Application["AddRecList"];
                            lock (listSchedStart) {
                                Definitions.RecordingScheduleItem item = new Definitions.RecordingScheduleItem();
                                item.sAlias = sArgs[3];
                                if (bPlay == true)
                                    item.nAction = 1;
                                else
                                    item.nAction = 2;
                                item.bManual = false;
                                listSchedStart.Add(item);
                            }
                        }
                    }
                    catch (Exception ex) {
                        Response.Write("ERROR:" + mlLang.GetString("IDS_SERVERERROR", Session["Language"].ToString(), "Server error. Please try again later."));
                        EventLog.WriteEntry("uVMS", "Exception updating camera: " + ex.Message);
                        return;
                    }
                    // Feed maps are updated for the new effective visibility and, when it changed,
                    // for the old one too, so the audience that lost the camera also gets a new
                    // map.
                    SessionUtils.UpdateOperatorTree(Application, sArgs[1]);
                    SessionUtils.UpdateFeedsMapOnCameraChange(Application, sArgs[1], eFeedsMapVis);
                    if (eFeedsMapVisOld != eFeedsMapVis)
                        SessionUtils.UpdateFeedsMapOnCameraChange(Application, sArgs[1], eFeedsMapVisOld);
                }
                else if (sCurrMessages[i].IndexOf("DeleteCamera") == 0) {
                    // Operators delete a camera. sArgs[0] is the owner and sArgs[3] the alias.
                    // sArgs[4] is the camera's visibility and sArgs[5] the group's; the group
                    // value applies when the camera inherits, and the result decides which feed
                    // map to update afterward.
                    if ((Session["Username"] == null) || ((Definitions.UserType)Session["Usertype"] != Definitions.UserType.SimpleOperator &&
                        (Definitions.UserType)Session["Usertype"] != Definitions.UserType.OperatorRecorder)) {
                        Response.Write("ERROR:Redirect"); break;
                    }
                    String[] sArgs = sCurrMessages[i].Substring(12).Split(Definitions.m_MessageFieldSeparator, StringSplitOptions.RemoveEmptyEntries);
                    DBAccess.AddToSysLog(Application, Session["Username"].ToString(), "Delete Camera: " + sArgs[3]);
                    Definitions.VisibilityLevels eFeedsMapOldVis = (Definitions.VisibilityLevels)Convert.ToInt32(sArgs[4]);
                    if (eFeedsMapOldVis == Definitions.VisibilityLevels.InheritFromGroup)
                        eFeedsMapOldVis = (Definitions.VisibilityLevels)Convert.ToInt32(sArgs[5]);
                    try {
                        // The database row and its schedule items go first, then the media server
                        // broadcast, then the archival source. Only the archival removal may fail
                        // silently; a failure in the earlier steps writes ERROR and returns.
                        DBAccess.DeleteCamera(Application, sArgs[3]);
                        DBAccess.RemoveScheduleItem(Application, sArgs[3], false, true);
                        AutoServerConfigLib.Manager autoServerConfigMgr =
                            (AutoServerConfigLib.Manager)Application["AutoServerConfigCOMObject"];
                        autoServerConfigMgr.RemoveLiveBroadcast(sArgs[3]);
                        UArchivalAdminLib.UArchivalAdmin UAAdmin =
                            (UArchivalAdminLib.UArchivalAdmin)Application["ArchivalAdminCOMObject"];
                        lock (UAAdmin) {
                            try {
                                UAAdmin.RemoveLiveSource("127.0.0.1", sArgs[3]);
                                UAAdmin.Commit();
                            }
                            catch (Exception ex1) { }
                        }
                    }
                    catch (Exception ex) {
                        Response.Write("ERROR:" + mlLang.GetString("IDS_SERVERERROR", Session["Language"].ToString(), "Server error. Please try again later."));
                        EventLog.WriteEntry("uVMS", "Exception deleting camera: " + ex.Message);
                        return;
                    }
                    SessionUtils.UpdateOperatorTree(Application, sArgs[0]);
                    SessionUtils.UpdateFeedsMapOnCameraChange(Application, sArgs[0], eFeedsMapOldVis);
                }
                else if (sCurrMessages[i].IndexOf("NewGroup") == 0) {
                    // sArgs[0] is the owner, sArgs[1] the group name, sArgs[2] is passed on,
                    // sArgs[3] is the visibility and sArgs[4] the player type. EnsureVirtualFolder
                    // fills the archive path and the virtual folder for the name, and only then is
                    // the row written with them. No feed map is updated here.
                    if ((Session["Username"] == null) || ((Definitions.UserType)Session["Usertype"] != Definitions.UserType.SimpleOperator &&
                        (Definitions.UserType)Session["Usertype"] != Definitions.UserType.OperatorRecorder)) {
                        Response.Write("ERROR:Redirect"); break;
                    }
                    String[] sArgs = sCurrMessages[i].Substring(8).Split(Definitions.m_MessageFieldSeparator, StringSplitOptions.RemoveEmptyEntries);
                    DBAccess.AddToSysLog(Application, Session["Username"].ToString(), "Create Group: " + sArgs[1]);
                    Definitions.VisibilityLevels egVisLevel = (Definitions.VisibilityLevels)Convert.ToInt32(sArgs[3]);
                    Definitions.PlayerType ePlayerType = (Definitions.PlayerType)Convert.ToInt32(sArgs[4]);
                    try {
                        String sArchPath = ""; String sVirtFolder = "";
                        SessionUtils.EnsureVirtualFolder(Application, sArgs[1], ref sArchPath, ref sVirtFolder);
                        DBAccess.AddNewGroup(Application, sArgs[0], sArgs[1], sArgs[2], egVisLevel, sVirtFolder, sArchPath, ePlayerType);
                    }
                    catch (Exception ex) {
                        Response.Write("ERROR:" + mlLang.GetString("IDS_SERVERERROR", Session["Language"].ToString(), "Server error. Please try again later."));
                        EventLog.WriteEntry("uVMS", "Exception creating new group: " + ex.Message);
                        return;
                    }
                    SessionUtils.UpdateOperatorTree(Application, sArgs[0]);
                }
                else if (sCurrMessages[i].IndexOf("UpdateGroup") == 0) {
                    // sArgs[0] is the owner, sArgs[1] the new name and sArgs[2] the old name; the
                    // two differ on a rename. sArgs[5] and sArgs[6] are the new and old
                    // visibility, and nAuth follows sArgs[5] directly, with no inheritance step: 2
                    // for Public, 4 otherwise.
                    if ((Session["Username"] == null) || ((Definitions.UserType)Session["Usertype"] != Definitions.UserType.SimpleOperator &&
                        (Definitions.UserType)Session["Usertype"] != Definitions.UserType.OperatorRecorder)) {
                        Response.Write("ERROR:Redirect"); break;
                    }
                    String[] sArgs = sCurrMessages[i].Substring(11).Split(Definitions.m_MessageFieldSeparator, StringSplitOptions.RemoveEmptyEntries);
                    DBAccess.AddToSysLog(Application, Session["Username"].ToString(), "Update Group: " + sArgs[3]);
                    Definitions.VisibilityLevels egVisLevel = (Definitions.VisibilityLevels)Convert.ToInt32(sArgs[5]);
                    Definitions.VisibilityLevels egVisLevelOld = (Definitions.VisibilityLevels)Convert.ToInt32(sArgs[6]);
                    int nAuth = 2;
                    if (egVisLevel != Definitions.VisibilityLevels.Public)
                        nAuth = 4;
                    Definitions.PlayerType ePlayerType = (Definitions.PlayerType)Convert.ToInt32(sArgs[7]);

                    try {
                        DBAccess.UpdateGroup(Application, sArgs[0], sArgs[1], sArgs[2], sArgs[3], egVisLevel, ePlayerType);
                        // Cameras are looked up under the old name, which still matches their rows
                        // until UpdateCameraNewGroupName moves them. Only cameras whose own level
                        // is InheritFromGroup change authentication when the group's level
                        // changes; a camera with its own level keeps its setting.
                        List<Definitions.CameraBaseData> listCameras = DBAccess.GetGroupCameras(Application, sArgs[0], sArgs[2], Definitions.VisibilityLevels.InheritFromGroup);
                        foreach (Definitions.CameraBaseData tmpItem in listCameras) {
                            if (sArgs[1] != sArgs[2]) //Rename, need to do it fist before updating feedsmaps below because they use oldgroup name
                                DBAccess.UpdateCameraNewGroupName(Application, tmpItem.sAlias, sArgs[1]);
                            if (egVisLevelOld != egVisLevel && tmpItem.Vis == Definitions.VisibilityLevels.InheritFromGroup) {
                                AutoServerConfigLib.Manager autoServerConfigMgr =
                                (AutoServerConfigLib.Manager)Application["AutoServerConfigCOMObject"];
                                autoServerConfigMgr.SetResourceAuthentication(tmpItem.sAlias, nAuth, 0);
                                if (nAuth == 4)
                                    autoServerConfigMgr.DisconnectResourcePlayers(tmpItem.sAlias, true);
                            }
                        }
                    }
                    catch (Exception ex) {
                        Response.Write("ERROR:" + mlLang.GetString("IDS_SERVERERROR", Session["Language"].ToString(), "Server error. Please try again later."));
                        EventLog.WriteEntry("uVMS", "Exception updating group: " + ex.Message);
                        return;
                    }
                    // Feed maps are updated for the new group level and, when it changed, for the
                    // old level, matching the handling in UpdateCamera.
                    SessionUtils.UpdateOperatorTree(Application, sArgs[0]);
                    SessionUtils.UpdateFeedsMapOnCameraChange(Application, sArgs[0], egVisLevel);
                    if (egVisLevelOld != egVisLevel)
                        SessionUtils.UpdateFeedsMapOnCameraChange(Application, sArgs[0], egVisLevelOld);
                }
                else if (sCurrMessages[i].IndexOf("DeleteGroup") == 0) {
                    // sArgs[0] is the owner, sArgs[1] the group, and sArgs[2] a visibility value
                    // passed to GetGroupCameras. Each camera is removed in the same order
                    // DeleteCamera uses: the row, its schedule, the broadcast, then the archival
                    // source.
                    if ((Session["Username"] == null) || ((Definitions.UserType)Session["Usertype"] != Definitions.UserType.SimpleOperator &&
                        (Definitions.UserType)Session["Usertype"] != Definitions.UserType.OperatorRecorder)) {
                        Response.Write("ERROR:Redirect"); break;
                    }
                    String[] sArgs = sCurrMessages[i].Substring(11).Split(Definitions.m_MessageFieldSeparator, StringSplitOptions.RemoveEmptyEntries);
                    DBAccess.AddToSysLog(Application, Session["Username"].ToString(), "Delete Group: " + sArgs[1]);
                    try {
                        // Holds one slot per visibility value 1 to 5, and a slot is set when a
                        // deleted camera had that level. Cameras at levels 1 and 3 give
                        // {1,0,1,0,0}, so only the maps for levels 1 and 3 are updated. A level
                        // outside 1 to 5 throws IndexOutOfRangeException into the catch.
                        int[] nVisibilityArr = new int[5];
                        List<Definitions.CameraBaseData> listCameras = DBAccess.GetGroupCameras(Application, sArgs[0], sArgs[1], (Definitions.VisibilityLevels)Convert.ToInt32(sArgs[2]));
                        foreach (Definitions.CameraBaseData tmpItem in listCameras) {
                            DBAccess.DeleteCamera(Application, tmpItem.sAlias);
                            DBAccess.RemoveScheduleItem(Application, tmpItem.sAlias, false, true);
                            AutoServerConfigLib.Manager autoServerConfigMgr =
                                (AutoServerConfigLib.Manager)Application["AutoServerConfigCOMObject"];
                            autoServerConfigMgr.RemoveLiveBroadcast(tmpItem.sAlias);
                            UArchivalAdminLib.UArchivalAdmin UAAdmin =
                                (UArchivalAdminLib.UArchivalAdmin)Application["ArchivalAdminCOMObject"];
                            lock (UAAdmin) {
                                try {
                                    UAAdmin.RemoveLiveSource("127.0.0.1", tmpItem.sAlias);
                                    UAAdmin.Commit();
                                }
                                catch (Exception ex1) { }
                            }
                            nVisibilityArr[(int)tmpItem.Vis - 1] = 1;
                        }
                        // DeleteGroup returns the group's virtual folder name, or an empty string
                        // when there is none. When present, both the _s and the _p virtual folders
                        // are removed from the media server, and failures there are ignored.
                        String sVirtFolder = DBAccess.DeleteGroup(Application, sArgs[0], sArgs[1]);
                        if (sVirtFolder != "")
                        {
                            try{
                                AutoServerConfigLib.Manager autoServerConfigMgr =
                                    (AutoServerConfigLib.Manager)Application["AutoServerConfigCOMObject"];
                                autoServerConfigMgr.RemoveVirtualFolder(sVirtFolder + "_s");
                                autoServerConfigMgr.RemoveVirtualFolder(sVirtFolder + "_p");
                            }
                            catch (Exception ex){}
                        }
                        for (int i1 = 0; i1 < 5; i1++)
                        {
                            if (nVisibilityArr[i1] != 0)
                                SessionUtils.UpdateFeedsMapOnCameraChange(Application, sArgs[0], (Definitions.VisibilityLevels)(i1 + 1));
                        }
                    }
                    catch (Exception ex) {
                        Response.Write("ERROR:" + mlLang.GetString("IDS_SERVERERROR", Session["Language"].ToString(), "Server error. Please try again later."));
                        EventLog.WriteEntry("uVMS", "Exception deleting group: " + ex.Message);
                        return;
                    }
                    SessionUtils.UpdateOperatorTree(Application, sArgs[0]);
                }
                else if (sCurrMessages[i].IndexOf("GetRecordings") == 0) {
                    // No login is needed: anonymous sessions query as PublicViewer with empty
                    // owner names. The eleven fields are passed on to GetRecordings together with
                    // the session, and the reply is written as RecordingsList. Fewer than eleven
                    // fields throws into the outer catch.
                    String[] sArgs = sCurrMessages[i].Substring(13).Split(Definitions.m_MessageFieldSeparator, StringSplitOptions.RemoveEmptyEntries);
                    String sSessionOwner = ""; String sSessionOwner2 = ""; 
                    Definitions.UserType eSessionUsertype = Definitions.UserType.PublicViewer;
                    if (Session["Username"] != null) {
                        sSessionOwner = Session["Username"].ToString();
                        sSessionOwner2 = Session["Userowner"].ToString();
                        eSessionUsertype = (Definitions.UserType)Session["Usertype"];
                    }
                    String sOpData = DBAccess.GetRecordings(Application, Session, sArgs[0], sArgs[1], sArgs[2], sArgs[3], sArgs[4], sArgs[5],
                        sArgs[6], sArgs[7], sArgs[8], sArgs[9], sArgs[10], eSessionUsertype, sSessionOwner, sSessionOwner2);
                    Response.Write("RecordingsList" + sOpData + Definitions.m_MessagesSeparator[0]);
                }
                else if (sCurrMessages[i].IndexOf("DeleteRecordings") == 0) {
                    // Only OperatorRecorder sessions may delete. The text after the 16-character
                    // name is a list of file IDs separated by spaces.
                    if ((Session["Username"] == null) || ((Definitions.UserType)Session["Usertype"] != Definitions.UserType.OperatorRecorder)){
                        Response.Write("ERROR"); break;
                    }
                    DBAccess.AddToSysLog(Application, Session["Username"].ToString(), "Delete Recordings");
                    char[] charSeparator = new char[] { ' ' };
                    String[] sArgs = sCurrMessages[i].Substring(16).Split(charSeparator, StringSplitOptions.RemoveEmptyEntries);
                    foreach (String sRecFileID in sArgs) {
                        String sFilePath = ""; String sOperator = "";
                        // GetFile fills the file's path and its owning operator through its ref
                        // arguments; both start empty, so an unknown ID leaves an empty path.
                        DBAccess.GetFile(Application, sRecFileID, ref sFilePath, ref sOperator);
                        // A file is removed only when its operator is the session user or admin.
                        // Its row is deleted only after File.Delete returns, and a failed delete
                        // moves on to the next ID and leaves the row in place.
                        if (sOperator == Session["Username"].ToString() || sOperator == "admin") {
                            if (sFilePath != "") {
                                try { File.Delete(sFilePath); }
                                catch (Exception ex1) { continue; }
                                DBAccess.DeleteFile(Application, sRecFileID);
                            }
                        }
                    }
                }
                else if (sCurrMessages[i].IndexOf("UpdateRecordings") == 0) {
                    // Only OperatorRecorder sessions may update. Fields are separated by spaces:
                    // the first is vis,player with the new values, and each later field is
                    // id_vis,player with a file's old values. In 3,1 17_1,1 18_3,1, file 17 moves
                    // to visibility 3, and file 18 already matches and is skipped.
                    if ((Session["Username"] == null) || ((Definitions.UserType)Session["Usertype"] != Definitions.UserType.OperatorRecorder)){
                        Response.Write("ERROR"); break;
                    }
                    DBAccess.AddToSysLog(Application, Session["Username"].ToString(), "Update Recordings");
                    char[] charSeparator = new char[] { ' ' };
                    String[] sArgs = sCurrMessages[i].Substring(16).Split(charSeparator, StringSplitOptions.RemoveEmptyEntries);
                    char[] charSeparator2 = new char[]{','};
                    String[] sNewValues = sArgs[0].Split(charSeparator2, StringSplitOptions.RemoveEmptyEntries);
                    Definitions.VisibilityLevels egVisNew = (Definitions.VisibilityLevels)Convert.ToInt32(sNewValues[0]);
                    Definitions.PlayerType ePlayerTypeNew = (Definitions.PlayerType)Convert.ToInt32(sNewValues[1]);
                    for (int j = 1; j < sArgs.Length; j++) {
                        String[] sCurrItem = sArgs[j].Split(new char[] { '_' }, StringSplitOptions.RemoveEmptyEntries);
                        String[] sOldValues = sCurrItem[1].Split(charSeparator2, StringSplitOptions.RemoveEmptyEntries);
                        Definitions.VisibilityLevels egVisOld = (Definitions.VisibilityLevels)Convert.ToInt32(sOldValues[0]);
                        Definitions.PlayerType ePlayerTypeOld = (Definitions.PlayerType)Convert.ToInt32(sOldValues[1]);
                        if (egVisNew != egVisOld || ePlayerTypeNew != ePlayerTypeOld) {
                            String sFilePath = ""; String sOperator = "";
                            DBAccess.GetFile(Application, sCurrItem[0], ref sFilePath, ref sOperator);
                            if (sFilePath != "") {
                                // A file owned by admin cannot be set to OperatorOwnerOnly;
                                // otherwise the same owner rule as deletion applies.
                                if (sOperator != "admin" || egVisNew != Definitions.VisibilityLevels.OperatorOwnerOnly) {
                                    if (sOperator == Session["Username"].ToString() || sOperator == "admin") {
                                        String sNewFilePath = sFilePath;
                                        if ((egVisNew == Definitions.VisibilityLevels.Public && egVisOld != Definitions.VisibilityLevels.Public) ||
                                            (egVisNew != Definitions.VisibilityLevels.Public && egVisOld == Definitions.VisibilityLevels.Public)) {
                                            try{
                                                // The split point is the last slash of either kind,
                                                // so both \ and / in stored paths separate the
                                                // folder from the file name.
                                                int nSlashPos = sFilePath.LastIndexOfAny(new char[] { '\\', '/' });
                                                String sNewFileName = sFilePath.Substring(nSlashPos + 1);
                                                String sNewFolder = sFilePath.Substring(0, nSlashPos);
                                                if (egVisOld == Definitions.VisibilityLevels.Public)
                                                    sNewFolder = sNewFolder.Replace("p\\127.0.0.1\\uVMS_", "s\\127.0.0.1\\uVMS_");
                                                else
                                                    sNewFolder = sNewFolder.Replace("s\\127.0.0.1\\uVMS_", "p\\127.0.0.1\\uVMS_");
                                                if (!Directory.Exists(sNewFolder))
                                                    Directory.CreateDirectory(sNewFolder);
                                                sNewFilePath = sNewFolder + "\\" + sNewFileName;
                                                File.Move(sFilePath, sNewFilePath);
                                            }
                                            catch (Exception ex2){
                                                EventLog.WriteEntry("uVMS", ex2.Message);
                                                continue;
                                            }
                                        }
                                        // The row receives the new level, the new player type and
                                        // the path, which may have moved.
                                        DBAccess.UpdateFile(Application, sCurrItem[0], egVisNew, ePlayerTypeNew, sNewFilePath);
                                    }
                                }
                            }
                        }
                    }
                }
                else if (sCurrMessages[i].IndexOf("DownloadFile") == 0) {
                    // A session that is not OperatorRecorder gets no reply at all and the batch
                    // stops. The fields are the file ID and the name offered for the download.
                    if ((Session["Username"] == null) || ((Definitions.UserType)Session["Usertype"] != Definitions.UserType.OperatorRecorder)){
                        break;
                    }
                    DBAccess.AddToSysLog(Application, Session["Username"].ToString(), "Download file");
                    String[] sArgs = sCurrMessages[i].Substring(12).Split(Definitions.m_MessageFieldSeparator, StringSplitOptions.RemoveEmptyEntries);
                    try {
                        String sFileID = sArgs[0];
                        String sDownloadName = sArgs[1];
                        String sFilePath = ""; String sOperator = "";
                        DBAccess.GetFile(Application, sFileID, ref sFilePath, ref sOperator);
                        // A file not owned by the session user or by admin is skipped with
                        // continue, and the response stays empty.
                        if (sOperator != Session["Username"].ToString() && sOperator != "admin")
                            continue;
                        if (sFilePath != "") {
                            // The extension is taken as the last four characters of the stored
                            // path, for example .mp4 from ...\f.mp4, and appended to the requested
                            // name. Response.Clear drops anything earlier messages wrote, the
                            // headers mark the reply as an attachment, and WriteFile sends the
                            // file.
                            String sExt = sFilePath.Substring(sFilePath.Length - 4);
                            Response.Clear();
                            Response.ContentType = "application/octet-stream";
                            Response.AppendHeader("content-disposition", "attachment; filename=" + sDownloadName + sExt);
                            Response.Flush();
                            Response.WriteFile(sFilePath);
                        }
                    }
                    catch (Exception ex) {
                        EventLog.WriteEntry("uVMS", "Exception downloading file: " + ex.Message);
                    }
                }
                else if (sCurrMessages[i].IndexOf("HeartBeat") == 0) {
                    // A bare HeartBeat is accepted from anyone. A heartbeat carrying text beyond
                    // its 9-character name from a session with no Username gets ERROR, which stops
                    // the batch.
                    if (Session["Username"] == null && sCurrMessages[i].Length > 9) {
                        Response.Write("ERROR"); break; //logged out while updating - important for LIVE session
                    }
                }
                else if (sCurrMessages[i].IndexOf("GetAdminTree") == 0) {
                    // Admin only. Uses the fixed key admin followed by a newline, compares sData
                    // as the version token after skipping 18 characters (the 12-character name
                    // plus six), and reloads the tree with LoadAdminTree on a mismatch.
                    if ((Session["Username"] == null) || ((Definitions.UserType)Session["Usertype"] != Definitions.UserType.Admin)) {
                        Response.Write("ERROR:Redirect"); break;
                    }
                    String sCurTreeData = sCurrMessages[i].Substring(18);
                    Dictionary<String, Definitions.UpdateValue> UpdateMap = (Dictionary<String, Definitions.UpdateValue>)Application["UpdateMap"];
                    bool bTreeUpdated = false;
                    lock (UpdateMap) {
                        if ((UpdateMap["admin\n"].sData) != sCurTreeData)
                            bTreeUpdated = true;
                    }
                    if (bTreeUpdated) {
                        String sTreeMap = DBAccess.LoadAdminTree(Application);
                        lock (UpdateMap) {
                            sCurTreeData = UpdateMap["admin\n"].sData;
                        }
                        Response.Write("AdminTree" + sCurTreeData + Definitions.m_MessageLineSeparator[0] + sTreeMap + Definitions.m_MessagesSeparator[0]);
                    }

                }
                else if (sCurrMessages[i].IndexOf("NewAdminGroup") == 0) {
                    // Admin only. Everything after the 13-character name is the group name itself,
                    // with no field splitting. Admin groups are created under owner admin with the
                    // fixed values none, Operators visibility and UMPUnicastTCP.
                    if ((Session["Username"] == null) || ((Definitions.UserType)Session["Usertype"] != Definitions.UserType.Admin)) {
                        Response.Write("ERROR:Redirect"); break;
                    }
                    String sGroupName = sCurrMessages[i].Substring(13);
                    DBAccess.AddToSysLog(Application, Session["Username"].ToString(), "Create Admin Group: " + sGroupName);
                    try {
                        String sArchPath = ""; String sVirtFolder = "";
                        SessionUtils.EnsureVirtualFolder(Application, sGroupName, ref sArchPath, ref sVirtFolder);
                        DBAccess.AddNewGroup(Application, "admin", sGroupName, "none", Definitions.VisibilityLevels.Operators, sVirtFolder, sArchPath, Definitions.PlayerType.UMPUnicastTCP);
                    }
                    catch (Exception ex) {
                        Response.Write("ERROR:" + mlLang.GetString("IDS_SERVERERROR", Session["Language"].ToString(), "Server error. Please try again later."));
                        EventLog.WriteEntry("uVMS", "Exception creating new group: " + ex.Message);
                        return;
                    }
                    SessionUtils.UpdateOperatorTree(Application, "admin");
                }
                else if (sCurrMessages[i].IndexOf("AdminUpdateGroup") == 0) {
                    // Admin only. sArgs[0] is the owner, sArgs[1] the new name, sArgs[2] the old
                    // name and sArgs[3] the archive path. The path is seeded from sArgs[3] and
                    // passed by ref, so EnsureVirtualFolder can keep it or replace it for the new
                    // name before UpdateGroup stores both.
                    if ((Session["Username"] == null) || ((Definitions.UserType)Session["Usertype"] != Definitions.UserType.Admin)) {
                        Response.Write("ERROR:Redirect"); break;
                    }
                    String[] sArgs = sCurrMessages[i].Substring(16).Split(Definitions.m_MessageFieldSeparator, StringSplitOptions.RemoveEmptyEntries);
                    DBAccess.AddToSysLog(Application, Session["Username"].ToString(), "Update Admin Group: " + sArgs[2]);
                    try {
                        String sArchPath = sArgs[3]; String sVirtFolder = "";
                        SessionUtils.EnsureVirtualFolder(Application, sArgs[1], ref sArchPath, ref sVirtFolder);
                        DBAccess.UpdateGroup(Application, sArgs[0], sArgs[1], sArgs[2], sArchPath, sVirtFolder);
                        if (sArgs[1] != sArgs[2]) { //Rename, need to do it after updating virtual folders for feedsmap update
                            List<Definitions.CameraBaseData> listCameras = DBAccess.GetGroupCameras(Application, sArgs[0], sArgs[2], Definitions.VisibilityLevels.InheritFromGroup);
                            foreach (Definitions.CameraBaseData tmpItem in listCameras)
                                DBAccess.UpdateCameraNewGroupName(Application, tmpItem.sAlias, sArgs[1]);    
                        }
                    }
                    catch (Exception ex) {
                        Response.Write("ERROR:" + mlLang.GetString("IDS_SERVERERROR", Session["Language"].ToString(), "Server error. Please try again later."));
                        EventLog.WriteEntry("uVMS", "Exception updating group: " + ex.Message);
                        return;
                    }
                    SessionUtils.UpdateOperatorTree(Application, sArgs[0]);
                }
                else if (sCurrMessages[i].IndexOf("AdminDeleteGroup") == 0) {
                    // Admin only. Deletes an admin-owned group named by the rest of the message,
                    // together with every camera GetGroupCameras returns for it.
                    if ((Session["Username"] == null) || ((Definitions.UserType)Session["Usertype"] != Definitions.UserType.Admin)) {
                        Response.Write("ERROR:Redirect"); break;
                    }
                    String sGroupName = sCurrMessages[i].Substring(16);
                    DBAccess.AddToSysLog(Application, Session["Username"].ToString(), "Delete Admin Group: " + sGroupName);
                    try {
                        List<Definitions.CameraBaseData> listCameras = DBAccess.GetGroupCameras(Application, "admin", sGroupName, Definitions.VisibilityLevels.InheritFromGroup);
                        bool bCams = (listCameras.Count > 0);
                        UArchivalControlClass ArchCntrl = new UArchivalControlClass();
                        foreach (Definitions.CameraBaseData tmpItem in listCameras) {
                            DBAccess.DeleteCamera(Application, tmpItem.sAlias);
                            DBAccess.RemoveScheduleItem(Application, tmpItem.sAlias, false, true);
                            // The status is read before stopping. Only when it is above
                            // UA_JS_REGISTERED is ManualStop called, followed by a 250 ms pause
                            // before the broadcast and the archival source are removed. Failures
                            // in this block are ignored so the deletion continues.
                            try{
                                UARCHIVALSERVERLib.SOURCE_STATUS tStatus = new UARCHIVALSERVERLib.SOURCE_STATUS();
                                ArchCntrl.GetSourceStatus("127.0.0.1", tmpItem.sAlias, ref tStatus);
                                if (tStatus.Status > (int)UA_JOB_STATUS_EX.UA_JS_REGISTERED) {
                                    try { ArchCntrl.ManualStop("127.0.0.1", tmpItem.sAlias); }catch (Exception ex1){}
                                    System.Threading.Thread.Sleep(250);
                                }
                            }
                            catch (Exception ex){}
                            AutoServerConfigLib.Manager autoServerConfigMgr =
                                (AutoServerConfigLib.Manager)Application["AutoServerConfigCOMObject"];
                            autoServerConfigMgr.RemoveLiveBroadcast(tmpItem.sAlias);
                            UArchivalAdminLib.UArchivalAdmin UAAdmin =
                                (UArchivalAdminLib.UArchivalAdmin)Application["ArchivalAdminCOMObject"];
                            lock (UAAdmin) {
                                try {
                                    UAAdmin.RemoveLiveSource("127.0.0.1", tmpItem.sAlias);
                                    UAAdmin.Commit();
                                }
                                catch (Exception ex1){}
                            }
                        }
                        String sGroupFolderName = DBAccess.DeleteGroup(Application, "admin", sGroupName);
                        if (sGroupFolderName != "") {
                            try {
                                AutoServerConfigLib.Manager autoServerConfigMgr =
                                    (AutoServerConfigLib.Manager)Application["AutoServerConfigCOMObject"];
                                autoServerConfigMgr.RemoveVirtualFolder(sGroupFolderName + "_s");
                                autoServerConfigMgr.RemoveVirtualFolder(sGroupFolderName + "_p");
                            }
                            catch (Exception ex) {}
                        }
                        // The levels of the removed cameras are not collected here, so all five
                        // levels, 1 to 5, are updated whenever at least one camera was removed.
                        if (bCams) {
                            for (int i1 = 0; i1 < 5; i1++)
                                SessionUtils.UpdateFeedsMapOnCameraChange(Application, "admin", (Definitions.VisibilityLevels)(i1 + 1));
                        }
                    }
                    catch (Exception ex) {
                        Response.Write("ERROR:" + mlLang.GetString("IDS_SERVERERROR", Session["Language"].ToString(), "Server error. Please try again later."));
                        EventLog.WriteEntry("uVMS", "Exception deleting group: " + ex.Message);
                        return;
                    }
                    SessionUtils.UpdateOperatorTree(Application, "admin");
                }
                else if (sCurrMessages[i].IndexOf("AdminUpdateOperator") == 0) {
                    // Admin only. sArgs[0] is the operator and sArgs[1] the rights: 1 gives
                    // OperatorRecorder and any other value gives SimpleOperator. A logged-in
                    // operator's session is looked up in UserSessionsMap under its lock and passed
                    // to SessionUtils.Cleanup.
                    if ((Session["Username"] == null) || ((Definitions.UserType)Session["Usertype"] != Definitions.UserType.Admin)) {
                        Response.Write("ERROR:Redirect"); break;
                    }
                    String[] sArgs = sCurrMessages[i].Substring(19).Split(Definitions.m_MessageFieldSeparator, StringSplitOptions.RemoveEmptyEntries);
                    DBAccess.AddToSysLog(Application, Session["Username"].ToString(), "Admin Update Operator Rights: " + sArgs[0]);
                    try {
                        Definitions.UserType eNewOpType = Definitions.UserType.SimpleOperator;
                        if (sArgs[1] == "1")
                            eNewOpType = Definitions.UserType.OperatorRecorder;
                        DBAccess.UpdateUserType(Application, sArgs[0], eNewOpType);
                        //Cleanup session in case user is logged in
                        Dictionary<String, System.Web.SessionState.HttpSessionState> UserSessionsMap = (Dictionary<String, System.Web.SessionState.HttpSessionState>)Application["UserSessionsMap"];
                        lock (UserSessionsMap) {
                            if (UserSessionsMap.ContainsKey(sArgs[0])) {
                                SessionUtils.Cleanup(Application, UserSessionsMap[sArgs[0]]);
                            }
                        }
                    }
                    catch (Exception ex) {
                        Response.Write("ERROR:" + mlLang.GetString("IDS_SERVERERROR", Session["Language"].ToString(), "Server error. Please try again later."));
                        EventLog.WriteEntry("uVMS", "Exception updating operator: " + ex.Message);
                        return;
                    }
                    SessionUtils.UpdateOperatorTree(Application, "admin");
                }
                else if (sCurrMessages[i].IndexOf("AdminDeleteOperator") == 0) {
                    // Admin only. sArgs[0] is the operator and sArgs[1] the file option. For each
                    // of the operator's groups, the cameras are removed as in AdminDeleteGroup,
                    // then the group row and its virtual folders; after that the user row is
                    // deleted and DeleteOperatorUsers is called for the same name.
                    if ((Session["Username"] == null) || ((Definitions.UserType)Session["Usertype"] != Definitions.UserType.Admin)) {
                        Response.Write("ERROR:Redirect"); break;
                    }
                    String[] sArgs = sCurrMessages[i].Substring(19).Split(Definitions.m_MessageFieldSeparator, StringSplitOptions.RemoveEmptyEntries);
                    DBAccess.AddToSysLog(Application, Session["Username"].ToString(), "Admin Delete Operator: " + sArgs[0]);
                    String sOperator = sArgs[0];
                    String sDeleteFilesOption = sArgs[1];
                    try {
                        List<String> ListGroups = DBAccess.GetOperatorGroups(Application, sOperator);
                        bool bCams = false;
                        UArchivalControlClass ArchCntrl = new UArchivalControlClass();
                        foreach (String sGroup in ListGroups) {
                            List<Definitions.CameraBaseData> listCameras = DBAccess.GetGroupCameras(Application, sOperator, sGroup, Definitions.VisibilityLevels.InheritFromGroup);
                            // bCams accumulates over all groups and ends true when any group had a
                            // camera; it decides whether the feed maps are updated at the end.
                            bCams = bCams || (listCameras.Count > 0);
                            foreach (Definitions.CameraBaseData tmpItem in listCameras) {
                                DBAccess.DeleteCamera(Application, tmpItem.sAlias);
                                DBAccess.RemoveScheduleItem(Application, tmpItem.sAlias, false, true);
                                try {
                                    UARCHIVALSERVERLib.SOURCE_STATUS tStatus = new UARCHIVALSERVERLib.SOURCE_STATUS();
                                    ArchCntrl.GetSourceStatus("127.0.0.1", tmpItem.sAlias, ref tStatus);
                                    if (tStatus.Status > (int)UA_JOB_STATUS_EX.UA_JS_REGISTERED) {
                                        try { ArchCntrl.ManualStop("127.0.0.1", tmpItem.sAlias); } catch (Exception ex1) { }
                                        System.Threading.Thread.Sleep(250);
                                    }
                                }
                                catch (Exception ex) { }
                                AutoServerConfigLib.Manager autoServerConfigMgr =
                                    (AutoServerConfigLib.Manager)Application["AutoServerConfigCOMObject"];
                                autoServerConfigMgr.RemoveLiveBroadcast(tmpItem.sAlias);
                                UArchivalAdminLib.UArchivalAdmin UAAdmin =
                                    (UArchivalAdminLib.UArchivalAdmin)Application["ArchivalAdminCOMObject"];
                                lock (UAAdmin) {
                                    try {
                                        UAAdmin.RemoveLiveSource("127.0.0.1", tmpItem.sAlias);
                                        UAAdmin.Commit();
                                    }
                                    catch (Exception ex1) { }
                                }
                            }
                            String sGroupFolderName = DBAccess.DeleteGroup(Application, sOperator, sGroup);
                            if (sGroupFolderName != "") {
                                try {
                                    AutoServerConfigLib.Manager autoServerConfigMgr =
                                        (AutoServerConfigLib.Manager)Application["AutoServerConfigCOMObject"];
                                    autoServerConfigMgr.RemoveVirtualFolder(sGroupFolderName + "_s");
                                    autoServerConfigMgr.RemoveVirtualFolder(sGroupFolderName + "_p");
                                }
                                catch (Exception ex) { }
                            }
                        }
                        DBAccess.DeleteUser(Application, sOperator);
                        DBAccess.DeleteOperatorUsers(Application, sOperator);
                        // When sArgs[1] is 1 the operator's recorded files are deleted too. Each
                        // row goes only after its file, and failures are collected into one event
                        // log entry instead of stopping the loop.
                        if (sDeleteFilesOption == "1") {
                            List<Definitions.RecFile> Files = DBAccess.GetOperatorFiles(Application, sOperator);
                            bool bError = false;
                            foreach (Definitions.RecFile tmpFile in Files) {
                                try {
                                    File.Delete(tmpFile.sFileName);
                                    DBAccess.DeleteFile(Application, tmpFile.nID.ToString());
                                }
                                catch (Exception ex) { bError = true; }
                            }
                            if (bError)
                                EventLog.WriteEntry("uVMS", "Exception/s deleting operator's files");
                        }
                        //Cleanup session in case user is logged in
                        Dictionary<String, System.Web.SessionState.HttpSessionState> UserSessionsMap = (Dictionary<String, System.Web.SessionState.HttpSessionState>)Application["UserSessionsMap"];
                        lock (UserSessionsMap) {
                            if (UserSessionsMap.ContainsKey(sOperator)) {
                                SessionUtils.Cleanup(Application, UserSessionsMap[sOperator]);
                            }
                        }
                        //Update Feeds
                        if (bCams) {
                            for (int i1 = 0; i1 < 5; i1++)
                                SessionUtils.UpdateFeedsMapOnCameraChange(Application, sOperator, (Definitions.VisibilityLevels)(i1 + 1));
                        }
                    }
                    catch (Exception ex) {
                        Response.Write("ERROR:" + mlLang.GetString("IDS_SERVERERROR", Session["Language"].ToString(), "Server error. Please try again later."));
                        EventLog.WriteEntry("uVMS", "Exception deleting group: " + ex.Message);
                        return;
                    }
                    SessionUtils.UpdateOperatorTree(Application, "admin");
                }
                else if (sCurrMessages[i].IndexOf("PerformCleanup") == 0) {
                    // Admin only. The text after the 14-character name goes unchanged to
                    // GetFilesOlderThan as the date. Each file is deleted on disk and then its
                    // row, and nFilesCnt counts only files where both steps worked: 10 files with
                    // 2 failures report 8.
                    if ((Session["Username"] == null) || ((Definitions.UserType)Session["Usertype"] != Definitions.UserType.Admin)) {
                        Response.Write("ERROR:Redirect"); break;
                    }
                    String sDate = sCurrMessages[i].Substring(14);
                    List<Definitions.RecFile> Files = DBAccess.GetFilesOlderThan(Application, sDate);
                    if (Files.Count == 0) {
                        Response.Write("CleanupMessage" + mlLang.GetString("IDS_CLEANUPNOFILES", Session["Language"].ToString(), "No files found to cleanup") + Definitions.m_MessagesSeparator[0]);
                    }
                    else {
                        bool bError = false;
                        int nFilesCnt = 0;
                        foreach (Definitions.RecFile tmpFile in Files) {
                            try {
                                File.Delete(tmpFile.sFileName);
                                DBAccess.DeleteFile(Application, tmpFile.nID.ToString());
                                nFilesCnt++;
                            }
                            catch (Exception ex) { bError = true; }
                        }
                        if (bError)
                            EventLog.WriteEntry("uVMS", "Exception/s deleting files during cleanup");
                        Response.Write("CleanupMessage" + mlLang.GetString("IDS_CLEANUPOK", Session["Language"].ToString(), "Cleanup Done, files deleted") + ": " + nFilesCnt.ToString() + Definitions.m_MessagesSeparator[0]);
                        // The syslog entry is written only when files were found; an empty result
                        // produces just the no-files message.
                        DBAccess.AddToSysLog(Application, Session["Username"].ToString(), "Admin Cleanup");
                    }
                    SessionUtils.UpdateOperatorTree(Application, "admin");
                }
                else if (sCurrMessages[i].IndexOf("AdminViewSysLog") == 0) {
                    // Admin only. The rest of the message is the last log ID the client holds.
                    // Text that is not a number throws FormatException into the outer catch, which
                    // ends the batch.
                    if ((Session["Username"] == null) || ((Definitions.UserType)Session["Usertype"] != Definitions.UserType.Admin)) {
                        Response.Write("ERROR:Redirect"); break;
                    }
                    String sLastLogID = sCurrMessages[i].Substring(15);
                    String sLogData = DBAccess.GetSysLog(Application, Convert.ToInt32(sLastLogID));
                    Response.Write("SysLog" + sLogData + Definitions.m_MessagesSeparator[0]);
                    SessionUtils.UpdateOperatorTree(Application, "admin");
                }
                else if (sCurrMessages[i].IndexOf("AdminDeleteSysLog") == 0) {
                    if ((Session["Username"] == null) || ((Definitions.UserType)Session["Usertype"] != Definitions.UserType.Admin)) {
                        Response.Write("ERROR:Redirect"); break;
                    }
                    // The log is cleared first, and the entry naming who cleared it is written
                    // afterwards, so that entry survives the deletion.
                    DBAccess.DeleteSysLog(Application, -1);
                    DBAccess.AddToSysLog(Application, Session["Username"].ToString(), "Admin Cleanup SysLog");
                    SessionUtils.UpdateOperatorTree(Application, "admin");
                }
                else if (sCurrMessages[i].IndexOf("GetRegUsers") == 0) {
                    // Operators and admin poll the registered-user list. The client's token
                    // follows the first 17 characters, the 11-character name plus six. It is
                    // compared with the application-wide LastExternalUserUpdate string, and a
                    // missing value makes ToString throw into the outer catch.
                    if ((Session["Username"] == null) || (((Definitions.UserType)Session["Usertype"] != Definitions.UserType.SimpleOperator) &&
                        ((Definitions.UserType)Session["Usertype"] != Definitions.UserType.OperatorRecorder) &&
                        ((Definitions.UserType)Session["Usertype"] != Definitions.UserType.Admin))) {
                        Response.Write("ERROR"); break;
                    }
                    String sCurrTime = sCurrMessages[i].Substring(17);
                    String sTimeData = Application["LastExternalUserUpdate"].ToString();
                    if (sCurrTime != sTimeData) {
                        String sOpData = DBAccess.LoadOperatorUsers(Application, Session, Session["Username"].ToString());
                        Response.Write("UsersList" + sTimeData + Definitions.m_MessageLineSeparator[0] + sOpData + Definitions.m_MessagesSeparator[0]);
                    }
                }
                else if (sCurrMessages[i].IndexOf("DeleteRegUser") == 0) {
                    if ((Session["Username"] == null) || (((Definitions.UserType)Session["Usertype"] != Definitions.UserType.SimpleOperator) &&
                        ((Definitions.UserType)Session["Usertype"] != Definitions.UserType.OperatorRecorder) &&
                        ((Definitions.UserType)Session["Usertype"] != Definitions.UserType.Admin))) {
                        Response.Write("ERROR"); break;
                    }
                    String sUserToDel = sCurrMessages[i].Substring(13);
                    // MayManageUser requires the target to exist, to be a registered user type and
                    // to be owned by the session user unless the session is Admin; otherwise ERROR
                    // stops the batch before anything is deleted.
                    if (!MayManageUser(sUserToDel)) {
                        Response.Write("ERROR"); break;
                    }
                    DBAccess.DeleteUser(Application, sUserToDel);
                    DBAccess.AddToSysLog(Application, Session["Username"].ToString(), "Delete User: " + sUserToDel);
                    //Cleanup session in case user is logged in
                    Dictionary<String, System.Web.SessionState.HttpSessionState> UserSessionsMap = (Dictionary<String, System.Web.SessionState.HttpSessionState>)Application["UserSessionsMap"];
                    lock (UserSessionsMap) {
                        if (UserSessionsMap.ContainsKey(sUserToDel)) {
                            SessionUtils.Cleanup(Application, UserSessionsMap[sUserToDel]);
                        }
                    }
                    // Stamps the change time, so any client whose GetRegUsers token differs
                    // reloads the list. The string uses the server's culture format, and the
                    // client only echoes it back.
                    Application["LastExternalUserUpdate"] = System.DateTime.Now.ToString();
                }
                else if (sCurrMessages[i].IndexOf("UpdateRegUser") == 0) {
                    if ((Session["Username"] == null) || (((Definitions.UserType)Session["Usertype"] != Definitions.UserType.SimpleOperator) &&
                        ((Definitions.UserType)Session["Usertype"] != Definitions.UserType.OperatorRecorder) &&
                        ((Definitions.UserType)Session["Usertype"] != Definitions.UserType.Admin))) {
                        Response.Write("ERROR"); break;
                    }
                    String[] sArgs = sCurrMessages[i].Substring(13).Split(Definitions.m_MessageFieldSeparator, StringSplitOptions.RemoveEmptyEntries);
                    // The client sends the rights as a number offset by 2 from the UserType
                    // values, so a 1 gives enum value 3. The result must lie between
                    // RegisteredViewer and RegisteredViewerAndCamera in enum order, or ERROR stops
                    // the batch.
                    Definitions.UserType eNewOpType = (Definitions.UserType)(Convert.ToInt32(sArgs[1]) + 2);
                    if (!MayManageUser(sArgs[0]) || eNewOpType < Definitions.UserType.RegisteredViewer || eNewOpType > Definitions.UserType.RegisteredViewerAndCamera) {
                        Response.Write("ERROR"); break;
                    }
                    DBAccess.UpdateUserType(Application, sArgs[0], eNewOpType);
                    DBAccess.AddToSysLog(Application, Session["Username"].ToString(), "Update User Rights: " + sArgs[0]);
                    //Cleanup session in case user is logged in
                    Dictionary<String, System.Web.SessionState.HttpSessionState> UserSessionsMap = (Dictionary<String, System.Web.SessionState.HttpSessionState>)Application["UserSessionsMap"];
                    lock (UserSessionsMap) {
                        if (UserSessionsMap.ContainsKey(sArgs[0])) {
                            SessionUtils.Cleanup(Application, UserSessionsMap[sArgs[0]]);
                        }
                    }
                    Application["LastExternalUserUpdate"] = System.DateTime.Now.ToString();
                }
                else if (sCurrMessages[i].IndexOf("StartHLS") == 0) {
                    // sArgs[0] is the camera alias and sArgs[1] the operator whose tree is
                    // updated. The output folder is the site root with its trailing backslashes
                    // removed, then \HLS\, then the folder name returned by
                    // MiscUtils.GetHLSFolder.
                    if ((Session["Username"] == null) || ((Definitions.UserType)Session["Usertype"] != Definitions.UserType.SimpleOperator &&
                        (Definitions.UserType)Session["Usertype"] != Definitions.UserType.OperatorRecorder)) {
                        Response.Write("ERROR:Redirect"); break;
                    }
                    String[] sArgs = sCurrMessages[i].Substring(8).Split(Definitions.m_MessageFieldSeparator, StringSplitOptions.RemoveEmptyEntries);
                    String sAlias = sArgs[0];
                    String sRequestingOperator = sArgs[1];
                    try {
                        char[] charsToTrim = { '\\' };
                        String sHLSfolder = Server.MapPath("~").TrimEnd(charsToTrim) + @"\HLS\";
                        String sHLSdir = MiscUtils.GetHLSFolder(sHLSfolder);
                        sHLSfolder += sHLSdir;
                        String sURL = Request.Url.AbsoluteUri;
                        // An HLSStartURL of auto builds the public URL from this request by
                        // cutting its last 10 characters and appending HLS/ and the folder. Any
                        // other value serves as the base URL. A missing setting makes ToString
                        // throw into the catch below.
                        if (ConfigurationManager.AppSettings["HLSStartURL"].ToString() == "auto")
                            sURL = sURL.Substring(0, sURL.Length - 10) + "HLS/" + sHLSdir;
                        else
                            sURL = ConfigurationManager.AppSettings["HLSStartURL"].ToString() + "/HLS/" + sHLSdir;
                        Dictionary<String, Definitions.HLSContext> HLSMap = (Dictionary<String, Definitions.HLSContext>)Application["HLSMap"];
                        // A placeholder entry goes into the map under its lock before StartHLS
                        // runs, so a second request for the same alias finds it and skips with
                        // continue. bTemporary true marks the entry as not yet confirmed.
                        lock (HLSMap) {
                            if (HLSMap.ContainsKey(sAlias))
                                continue;
                            Definitions.HLSContext tmpHLSCntxt = new Definitions.HLSContext();
                            tmpHLSCntxt.bInProgress = true;
                            tmpHLSCntxt.bTemporary = true;
                            tmpHLSCntxt.sOperator = sRequestingOperator;
                            tmpHLSCntxt.sURL = sURL;
                            HLSMap.Add(sAlias, tmpHLSCntxt);
                        }
                        UMEDIASERVERLib.HLSBroadcastTrigger HLSTriggerObj = new UMEDIASERVERLib.HLSBroadcastTriggerClass();
                        try {
                            // On success the 250 ms pause runs before logging. bTemporary is
                            // cleared only if the entry still exists, since a concurrent StopHLS
                            // may have removed it in the meantime.
                            HLSTriggerObj.StartHLS(sAlias, sHLSfolder, sURL, 5, 2, true, true);
                            System.Threading.Thread.Sleep(250);
                            DBAccess.AddToSysLog(Application, Session["Username"].ToString(), "Start HLS: " + sAlias);
                            lock (HLSMap) {
                                if (HLSMap.ContainsKey(sAlias))
                                    HLSMap[sAlias].bTemporary = false;
                            }
                        }
                        catch (Exception ex1) {
                            // On failure the placeholder is removed and StopHLS is attempted to
                            // undo any partial start. The user gets a localized OperationMessage
                            // rather than ERROR, and the tree and feed updates still run.
                            lock (HLSMap) {
                                if (HLSMap.ContainsKey(sAlias))
                                    HLSMap.Remove(sAlias);
                            }
                            try { HLSTriggerObj.StopHLS(sAlias); }
                            catch (Exception ex) { }
                            Response.Write("OperationMessage" + mlLang.GetString("IDS_CANTHLS", Session["Language"].ToString(), "Can not start HLS. Camera is not connected.") + Definitions.m_MessagesSeparator[0]);
                        }
                    }
                    catch (Exception ex) {
                        Response.Write("ERROR:" + mlLang.GetString("IDS_SERVERERROR", Session["Language"].ToString(), "Server error. Please try again later."));
                        EventLog.WriteEntry("uVMS", "Start HLS Error: " + ex.Message);
                        return;
                    }
                    // The public feed map is updated under the session user's name after HLS
                    // starts.
                    SessionUtils.UpdateOperatorTree(Application, sRequestingOperator);
                    SessionUtils.UpdateFeedsMapOnCameraChange(Application, Session["Username"].ToString(), Definitions.VisibilityLevels.Public);
                }
                else if (sCurrMessages[i].IndexOf("StopHLS") == 0) {
                    // Errors from StopHLS itself are swallowed; only creating the COM object can
                    // reach the outer catch, which writes ERROR but does not return. In every case
                    // the HLSMap entry is removed and the tree and feed updates run.
                    if ((Session["Username"] == null) || ((Definitions.UserType)Session["Usertype"] != Definitions.UserType.SimpleOperator &&
                        (Definitions.UserType)Session["Usertype"] != Definitions.UserType.OperatorRecorder)) {
                        Response.Write("ERROR:Redirect"); break;
                    }
                    String[] sArgs = sCurrMessages[i].Substring(7).Split(Definitions.m_MessageFieldSeparator, StringSplitOptions.RemoveEmptyEntries);
                    String sAlias = sArgs[0];
                    String sRequestingOperator = sArgs[1];
                    try {
                        UMEDIASERVERLib.HLSBroadcastTrigger HLSTriggerObj = new UMEDIASERVERLib.HLSBroadcastTriggerClass();
                        try {
                            HLSTriggerObj.StopHLS(sAlias);
                            System.Threading.Thread.Sleep(250);
                            DBAccess.AddToSysLog(Application, Session["Username"].ToString(), "Stop HLS: " + sAlias);
                        }
                        catch (Exception ex) {}
                    }
                    catch (Exception ex) {
                        Response.Write("ERROR:" + mlLang.GetString("IDS_SERVERERROR", Session["Language"].ToString(), "Server error. Please try again later."));
                        EventLog.WriteEntry("uVMS", "Stop HLS Error: " + ex.Message);
                    }
                    Dictionary<String, Definitions.HLSContext> HLSMap = (Dictionary<String, Definitions.HLSContext>)Application["HLSMap"];
                    lock (HLSMap) {
                        if (HLSMap.ContainsKey(sAlias))
                            HLSMap.Remove(sAlias);
                    }
                    SessionUtils.UpdateOperatorTree(Application, sRequestingOperator);
                    SessionUtils.UpdateFeedsMapOnCameraChange(Application, Session["Username"].ToString(), Definitions.VisibilityLevels.Public);
                }
                else if (sCurrMessages[i].IndexOf("ConnectUserCam") == 0) {
                    // For registered users allowed to send a camera. Under C# precedence the test
                    // reads as: no Username, or neither RegisteredCamera nor
                    // RegisteredViewerAndCamera. The camera gets OperatorOwnerOnly visibility, or
                    // OperatorsAndRegisteredViewers when the user's owner is admin.
                    if ((Session["Username"] == null) || ((Definitions.UserType)Session["Usertype"] != Definitions.UserType.RegisteredCamera) &&
                        ((Definitions.UserType)Session["Usertype"] != Definitions.UserType.RegisteredViewerAndCamera)){
                        Response.Write("ERROR"); break;
                    }
                    Definitions.VisibilityLevels egVisLevel = Definitions.VisibilityLevels.OperatorOwnerOnly;
                    if (Session["Userowner"].ToString() == "admin")
                        egVisLevel = Definitions.VisibilityLevels.OperatorsAndRegisteredViewers;
                    try {
                        // Counts every camera in the system, the same limit of 5 that NewCamera
                        // uses; at the limit the message is sent inside an OnConnectUserCam reply.
                        if (DBAccess.GetTotalCameras(Application) >= 5) {
                            Response.Write("OnConnectUserCam" + mlLang.GetString("IDS_LIMITREACHED", Session["Language"].ToString(), "Free version allows up to 5 cameras in the system") + Definitions.m_MessagesSeparator[0]);
                        }
                        else {
                            // The camera is created once per session: ExternalCamAlias in the
                            // session marks that it exists, and later calls only repeat the
                            // connection details. The owner's group named *** is created the first
                            // time it is needed.
                            if (Session["ExternalCamAlias"] == null) {
                                List<String> ListGroups = DBAccess.GetOperatorGroups(Application, Session["Userowner"].ToString());
                                bool bCreateDynGroup = true;
                                foreach (String sGroup in ListGroups) {
                                    if (sGroup == "***") {
                                        bCreateDynGroup = false;
                                        break;
                                    }
                                }
                                if (bCreateDynGroup) {
                                    String sArchPath = ""; String sVirtFolder = "";
                                    SessionUtils.EnsureVirtualFolder(Application, "***", ref sArchPath, ref sVirtFolder);
                                    DBAccess.AddNewGroup(Application, Session["Userowner"].ToString(), "***", "none", egVisLevel, sVirtFolder, sArchPath, Definitions.PlayerType.UMPUnicastTCP);
                                }

                                String sCamAlias = "uVMS_" + System.Guid.NewGuid().ToString().Remove(8, 16);
                                AutoServerConfigLib.Manager autoServerConfigMgr =
                                    (AutoServerConfigLib.Manager)Application["AutoServerConfigCOMObject"];
                                // The dynamic broadcast uses the username as its password and as
                                // its description, with authentication 4. The camera row stores
                                // matching DYNAMIC settings whose PWD is the username and whose
                                // REALTIME is 1.
                                autoServerConfigMgr.AddDynamicLiveBroadcast(sCamAlias, Session["Username"].ToString(), true, true, true, -1, 4, 0, Session["Username"].ToString(), true, "", "", "");
                                DBAccess.AddNewCamera(Application, Session["Userowner"].ToString(), "***", sCamAlias,
                                    Session["Username"].ToString(), egVisLevel, "DYNAMIC\ncam\nPWD=" + Session["Username"].ToString() + "\ncam\nREALTIME=1", "none", Definitions.PlayerType.UMPUnicastTCP);

                                // SelfCameraFeed is reset to empty, so GetSelfCameraFeed builds
                                // the self-camera line on a later GetPublicFeeds poll once the
                                // broadcast shows up as connected.
                                Session["ExternalCamAlias"] = sCamAlias;
                                Session["SelfCameraFeed"] = "";
                            }
                            // The reply starts with the alias, followed by HTML listing the
                            // connection details. The literal __ServerIP__ token, followed by a
                            // newline, is written as is and is not filled in here. The password
                            // shown is the username, matching PWD.
                            String sOpData = Session["ExternalCamAlias"].ToString() + mlLang.GetString("IDS_LIVECONNECT",
                                Session["Language"].ToString(), "Connect Unreal Live Server with the following parameters") +
                                ":<br>Media Server IP Address:&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;__ServerIP__\n" +
                                "<br>Alias:&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;" + Session["ExternalCamAlias"].ToString() + "<br>" +
                                mlLang.GetString("IDS_PASSWORD", Session["Language"].ToString(), "Password") + ":&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;" + Session["Username"].ToString() + "<br>";
                            Response.Write("OnConnectUserCam" + sOpData + Definitions.m_MessagesSeparator[0]);
                            DBAccess.AddToSysLog(Application, Session["Username"].ToString(), "User Connects Camera");
                        }
                    }
                    catch (Exception ex) {
                        // Errors here are reported inside an OnConnectUserCam reply rather than as
                        // ERROR, and the branch goes on to the tree and feed updates.
                        Response.Write("OnConnectUserCam" + mlLang.GetString("IDS_SERVERERROR", Session["Language"].ToString(), "Server error. Please try again later.") + Definitions.m_MessagesSeparator[0]);
                        EventLog.WriteEntry("uVMS", "Exception creating new camera: " + ex.Message);
                    }
                    SessionUtils.UpdateOperatorTree(Application, Session["Userowner"].ToString());
                    SessionUtils.UpdateFeedsMapOnCameraChange(Application, Session["Userowner"].ToString(), egVisLevel);
                }
            }
        }
        catch (Exception ex) {
            // Catches anything a branch did not handle, such as bad numbers, missing fields or
            // missing keys. It logs the message under the uVMS event source, skips the remaining
            // messages and leaves whatever was already written in the response.
            EventLog.WriteEntry("uVMS", "Exception processing messages: " + ex.Message);
        }
    }
    /// <summary>
    /// A registered user may be changed or deleted by the operator who owns it, or by admin.
    /// </summary>
    private bool MayManageUser(String sUser)
    {
        // A null lookup result denies access. The type test compares enum values, so every type
        // whose value is at least RegisteredViewer qualifies. An Admin session may manage such a
        // user whatever its owner is.
        Definitions.UVMSUser user = DBAccess.GetUserInfo(Application, sUser);
        return user != null && user.usertype >= Definitions.UserType.RegisteredViewer &&
            (user.sOwner == Session["Username"].ToString() || (Definitions.UserType)Session["Usertype"] == Definitions.UserType.Admin);
    }
    /// <summary>
    /// Keeps the session's cached self-camera line in step with whether its dynamic broadcast is
    /// connected. It returns true when the line was just built (connected, nothing cached) or just
    /// cleared (disconnected, something cached). When connected and cached it hands back the cached
    /// line and returns false; when disconnected with nothing cached it returns false with an empty
    /// line.
    /// </summary>
    private bool GetSelfCameraFeed(ref String sSelfCamFeed)
    {
        sSelfCamFeed = "";
        bool bFeedsMapUpdated = false;
        try{
            bool bConnectedCamera = false;
            // DynamicBroadcasts is guarded by locking the Application object itself. Its keys are
            // lower case, so the alias is lowered before the lookup.
            lock (Application)
            {
                Dictionary<String, String> map = (Dictionary<String, String>)Application["DynamicBroadcasts"];
                if (map.ContainsKey(Session["ExternalCamAlias"].ToString().ToLower()))
                    bConnectedCamera = true;
            }
            if (bConnectedCamera && Session["SelfCameraFeed"].ToString() == "")
            {
                String sAlias = Session["ExternalCamAlias"].ToString();
                String sUsername = Session["Username"].ToString(); 
                // The line starts with the owner, ***, and the username, each followed by the
                // field separator; the player links and a line separator come next.
                sSelfCamFeed += Session["Userowner"].ToString() + Definitions.m_MessageFieldSeparator[0] + "***" + Definitions.m_MessageFieldSeparator[0] +
                    sUsername + Definitions.m_MessageFieldSeparator[0];
                String sUmsPort = Application["MSPort"].ToString();
                bool bHTML = (Convert.ToInt32(ConfigurationManager.AppSettings["UnrealPlayerInWebPage"].ToString()) == 1);
                bool bFlash = true;
                String sPlayersHTML = "";
                String sProtocol = "TCP"; //Default to TCP Only for now
                String sParams = "///SID:__SID__\n";
                String sParams2 = "&SID=1";
                // With sProtocol fixed to TCP and bFlash true, both the Unreal Player and the
                // Flash Player links are produced. Apostrophes are stripped from the name before
                // URL encoding because the URL sits inside a single-quoted onclick attribute.
                if (sProtocol != "")
                {
                    String sCurrPlayerHTML = "";
                    if (bHTML)
                        sCurrPlayerHTML = "<a href=\"#\" onclick='window.open(\"ViewUMS.aspx?IP=__ServerIP__\n:" + sUmsPort + "&Protocol=" + sProtocol + "&Alias=" + sAlias + "&Name=" + HttpUtility.UrlEncode(sUsername.Replace("'", "")) + sParams2 + "\", \"_blank\" ,\"height=600, width=800, resizable=1\"); return false;'>";
                    else
                        sCurrPlayerHTML = "<a href=\"ums://" + sProtocol + ":__ServerIP__\n:" + sUmsPort + "/" + sAlias + sParams + "\">";
                    sCurrPlayerHTML += "Unreal Player</a>";
                    sPlayersHTML += sCurrPlayerHTML + "<br>";
                }
                if (bFlash)
                {
                    String sCurrPlayerHTML = "<a href=\"#\" onclick='window.open(\"ViewFlash.aspx?IP=__ServerIP__\n:" + sUmsPort + "&Alias=" + sAlias + "&RT=1&Name=" + HttpUtility.UrlEncode(sUsername.Replace("'", "")) + sParams2 + "\", \"_blank\" ,\"height=600, width=800, resizable=1\"); return false;'>";
                    sCurrPlayerHTML += "Flash Player</a>";
                    sPlayersHTML += sCurrPlayerHTML + "<br>";
                }
                // Each link ends with <br>, and cutting the last four characters drops the final
                // one, so two links keep only the <br> between them.
                if (sPlayersHTML != "")
                    sPlayersHTML = sPlayersHTML.Substring(0, sPlayersHTML.Length - 4);

                sSelfCamFeed += sPlayersHTML + Definitions.m_MessageLineSeparator[0];
                // Cached in the session, so later polls reuse the line without rebuilding it until
                // the camera disconnects.
                Session["SelfCameraFeed"] = sSelfCamFeed;
                bFeedsMapUpdated = true;
            }
            else if (bConnectedCamera == false && Session["SelfCameraFeed"].ToString() != "")
            {
                Session["SelfCameraFeed"] = "";
                bFeedsMapUpdated = true;
            }
            else if (bConnectedCamera && Session["SelfCameraFeed"].ToString() != "")
            {
                sSelfCamFeed = Session["SelfCameraFeed"].ToString();
            }    
        }
        catch{
            // Any exception, such as a missing session value, application value or setting, counts
            // as no change, and the caller then sends no forced reply.
            bFeedsMapUpdated = false;
        }
        return bFeedsMapUpdated;
    }
    /// <summary>
    /// Splits a camera settings string whose first field names the source kind: STATIC, DYNAMIC,
    /// RTSP, RTMP, MPEG2TS or MMS. The other fields are looked up by key with
    /// MiscUtils.GetCamValue, and the matching broadcast is registered under sAlias with the given
    /// authentication value. An unrecognized kind adds nothing and raises no error.
    /// </summary>
    private void AddNewBroadcastToMediaServer(String sAlias, AutoServerConfigLib.Manager mgr, String sCamDescr, String sCamSettings, int nAuth)
    {
        String[] tmpSettings = sCamSettings.Split(Definitions.m_MessageCamSettingsSeparator, StringSplitOptions.RemoveEmptyEntries);
        // REALTIME equal to 1 becomes true, and any other or missing value false; only the
        // rebroadcast kinds pass it on.
        bool bRealTime = (MiscUtils.GetCamValue(tmpSettings, "REALTIME", false) == "1");
        if (tmpSettings[0] == "STATIC") {
            // STATIC needs IP and a numeric ID. An ID that is not a number throws FormatException
            // to the caller's catch, before any broadcast is added.
            String sIP = MiscUtils.GetCamValue(tmpSettings, "IP", false); int nID = Convert.ToInt32(MiscUtils.GetCamValue(tmpSettings, "ID", false));
            mgr.AddStaticLiveBroadcast(sAlias, sIP, nID, true, true, true, -1, nAuth, 0, sCamDescr, true, "", "", "");
        }
        else if (tmpSettings[0] == "DYNAMIC") {
            String sPass = MiscUtils.GetCamValue(tmpSettings, "PWD", false);
            mgr.AddDynamicLiveBroadcast(sAlias, sPass, true, true, true, -1, nAuth, 0, sCamDescr, true, "", "", "");
        }
        else if (tmpSettings[0] == "RTSP") {
            String sURL = MiscUtils.GetCamValue(tmpSettings, "URL", false);
            if (sURL.IndexOf("rtsp://") == 0 || sURL.IndexOf("RTSP://") == 0)
                sURL = sURL.Substring(7);
            // TRANSPORT is passed on as a number. SYNCH equal to 1 becomes true, and any other
            // number false.
            int nTransport = Convert.ToInt32(MiscUtils.GetCamValue(tmpSettings, "TRANSPORT", false));
            int nSynch = Convert.ToInt32(MiscUtils.GetCamValue(tmpSettings, "SYNCH", false));
            String sUserName = MiscUtils.GetCamValue(tmpSettings, "USERNAME", true);
            String sPass = MiscUtils.GetCamValue(tmpSettings, "PWD", true);
            mgr.AddRTSPReBroadcast(sAlias, sURL, nSynch == 1, nTransport, sUserName, sPass, bRealTime, true, true, true, true,
                -1, nAuth, 0, sCamDescr, true, "", "", "");
        }
        else if (tmpSettings[0] == "RTMP") {
            String sPass = MiscUtils.GetCamValue(tmpSettings, "PWD", true);
            mgr.AddRTMPReBroadcast(sAlias, sPass, bRealTime, true, true, true, true,
                -1, nAuth, 0, sCamDescr, true, "", "", "");
        }
        else if (tmpSettings[0] == "MPEG2TS") {
            String sURL = MiscUtils.GetCamValue(tmpSettings, "URL", false);
            String sChannel = MiscUtils.GetCamValue(tmpSettings, "CHANNEL", true);
            // Optional CHANNEL, VIDEONUM and AUDIONUM become -1 when empty; CHANNEL=3 with no
            // VIDEONUM gives 3 and -1.
            int nChannel = sChannel == "" ? -1 : Convert.ToInt32(sChannel);
            String sVideoNum = MiscUtils.GetCamValue(tmpSettings, "VIDEONUM", true);
            int nVideoNum = sVideoNum == "" ? -1 : Convert.ToInt32(sVideoNum);
            String sAudioNum = MiscUtils.GetCamValue(tmpSettings, "AUDIONUM", true);
            int nAudioNum = sAudioNum == "" ? -1 : Convert.ToInt32(sAudioNum);
            mgr.AddMPEG2TSReBroadcast(sAlias, sURL, nChannel, nVideoNum, nAudioNum, bRealTime, true, true, true, true,
                -1, nAuth, 0, sCamDescr, true, "", "", "");
        }
        else if (tmpSettings[0] == "MMS") {
            String sURL = MiscUtils.GetCamValue(tmpSettings, "URL", false);
            if (sURL.IndexOf("mms://") == 0 || sURL.IndexOf("MMS://") == 0)
                sURL = sURL.Substring(6);
            mgr.AddMMSReBroadcast(sAlias, sURL, bRealTime, true, true, true, true,
                -1, nAuth, 0, sCamDescr, true, "", "", "");
        }
    }
    /// <summary>
    /// Typed access to the request's profile, cast to DefaultProfile.
    /// </summary>
    protected System.Web.Profile.DefaultProfile Profile
    {
        get
        {
            return ((System.Web.Profile.DefaultProfile)(this.Context.Profile));
        }
    }

    /// <summary>
    /// Typed access to the running application instance as the site's global_asax class.
    /// </summary>
    protected ASP.global_asax ApplicationInstance
    {
        get
        {
            return ((ASP.global_asax)(this.Context.ApplicationInstance));
        }
    }
}
