/*
 * Does session and application housekeeping through objects shared in HttpApplicationState: the
 * language manager, the user session map, the UpdateMap of change stamps, and COM objects for
 * server configuration and archiving. Cleanup tears down a logged-in session and calls
 * RemoveExternalCamera for any camera that session added. RemoveExternalCamera then uses
 * UpdateOperatorTree and UpdateFeedsMapOnCameraChange to mark cached views stale. Shared
 * dictionaries and the archival admin object are locked while they are changed.
 */
using System;
using System.Web;
using System.Web.SessionState;
using UMEDIASERVERLib;
using System.Web.UI.WebControls;
using System.Collections.Generic;
using System.Threading;
using System.Configuration;
using Microsoft.Win32;
using AutoServerConfigLib;
using UARCHIVALSERVERLib;
using UArchivalAdminLib;

public class SessionUtils
{
    /// <summary>
    /// Picks sDefaultLang when it is listed, and otherwise the last language, because actLang
    /// follows the loop until a match sets bDone. With A, B, C and default B it picks B; with
    /// default X it picks C; with no languages it adds and picks "English".
    /// </summary>
    public static void CreateLanguageBox(HttpApplicationState Application, HttpSessionState Session, DropDownList DropDownListlanguage, string sDefaultLang)
    {
        MultiLang theManager = (MultiLang)Application["LanguageManager"];

        String[] languages = theManager.GetAvailableLanguages();

        String actLang = "English";

        if (languages.Length == 0)
        {
            DropDownListlanguage.Items.Add("English");
        }

        bool bDone = false;
        foreach (string lang in languages )
        {
            if(!bDone)
            {
                actLang = lang;
            }
            DropDownListlanguage.Items.Add(lang);
            if (sDefaultLang == lang)
            {
                bDone = true;
                actLang = lang;
            }
        }
        // A language already chosen for the session is kept, so the default applies only to the
        // session's first call.
        if(Session["Language"] == null)
        {
            Session["Language"] = actLang;
        }

        DropDownListlanguage.SelectedValue = Session["Language"].ToString();
    }

    /// <summary>
    /// Each teardown step has its own try so a failure does not skip later steps, and the session
    /// keys are cleared even when no user is logged in.
    /// </summary>
    public static void Cleanup(HttpApplicationState Application, HttpSessionState Session)
    {
        if(Session["Username"] != null)
        {
            try
            {
                Dictionary<String, HttpSessionState> dict = (Dictionary<String, HttpSessionState>)Application["UserSessionsMap"];
                // The map is shared by all sessions, so access is serialized on the dictionary
                // itself.
                lock (dict)
                {
                    if(dict.ContainsKey(Session["Username"].ToString()) )
                    {
                        dict.Remove(Session["Username"].ToString());
                    }
                }
            }
            catch
            { 
            }

            try
            {
                Definitions.UserType usertype = (Definitions.UserType)Session["Usertype"];
                if(usertype != Definitions.UserType.RegisteredCamera)
                {
                    UMEDIASERVERLib.ExternalSession mediaserverSession = new ExternalSessionClass();
                    ((UMEDIASERVERLib.IExternalSessionEx)mediaserverSession).RemoveSession(Session.SessionID);
                }
            }
            catch
            {
            }

            try
            {
                if(Session["ExternalCamAlias"] != null)
                {
                    RemoveExternalCamera(Application, Session["ExternalCamAlias"].ToString(), Session["Userowner"].ToString());
                }
            }
            catch
            {
            }

            // Unlike the steps above, this call is not wrapped, so if it throws the session keys
            // below stay set.
            DBAccess.AddToSysLog(Application, Session["Username"].ToString(), "LogOut");
        }
        Session["Username"] = null;
        Session["Usertype"] = null;
        Session["Userowner"] = null;
        Session["ExternalCamAlias"] = null;
        Session["SelfCameraFeed"] = null;
    }

    /// <summary>
    /// Keys are "PublicUsers\n", "GlobalRegisteredUsers\n", "RegisteredUser\n" plus a name, or
    /// "Operator\n" plus a name. Viewer entries are invalidated fully, while operator entries only
    /// get a new sTime and keep their sData. Only the fields of values change, so enumerating the
    /// keys stays valid.
    /// </summary>
    public static void UpdateFeedsMapOnCameraChange(HttpApplicationState Application, string sOwner, Definitions.VisibilityLevels vis)
    {
        Dictionary<string, Definitions.UpdateValue> updateMap = (Dictionary<string, Definitions.UpdateValue>)Application["UpdateMap"];
        lock(updateMap)
        {
            foreach( string sKey in updateMap.Keys )
            {
                if(sKey == "PublicUsers\n")
                {
                    if( vis == Definitions.VisibilityLevels.Public)
                    {
                        (updateMap[sKey]).Invalidate();
                    }
                }
                else if(sKey == "GlobalRegisteredUsers\n")   //needed only to re-create MP3 list
                {
                    if( vis != Definitions.VisibilityLevels.Public && 
                        vis != Definitions.VisibilityLevels.RegisteredViewers &&
                        vis != Definitions.VisibilityLevels.OperatorsAndRegisteredViewers )
                    {
                        continue;
                    }

                    (updateMap[sKey]).Invalidate();
                }
                else if(sKey.StartsWith("RegisteredUser\n") )
                {
                    // 15 is the length of "RegisteredUser\n", so the rest of the key is the user
                    // name.
                    string sName = sKey.Substring(15);
                    if( vis == Definitions.VisibilityLevels.Public )
                    {
                        (updateMap[sKey]).Invalidate();
                    }

                    if(sOwner == sName && 
                        (   vis == Definitions.VisibilityLevels.RegisteredViewers || 
                            vis == Definitions.VisibilityLevels.OperatorsAndRegisteredViewers 
                        ))
                    {
                        (updateMap[sKey]).Invalidate();
                    }
                }
                else if(sKey.StartsWith("Operator\n") )
                {
                    // 9 is the length of "Operator\n". An operator is stamped for public or
                    // operator-visible cameras, for their own cameras, and for every camera owned
                    // by admin.
                    string sName = sKey.Substring(9);
                    if( vis == Definitions.VisibilityLevels.Public )
                    {
                        (updateMap[sKey]).sTime = System.DateTime.Now.ToString();
                    }

                    if(sOwner == sName || sOwner == "admin")
                    {
                        (updateMap[sKey]).sTime = System.DateTime.Now.ToString();
                    }

                    if( vis == Definitions.VisibilityLevels.Operators ||
                        vis == Definitions.VisibilityLevels.OperatorsAndRegisteredViewers )
                    {
                        (updateMap[sKey]).sTime = System.DateTime.Now.ToString();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Sets sData to "none" without touching sTime, for the admin entry and the named operator, or
    /// for all operators when sOperator is "admin". The map must hold an "admin\n" key, or the
    /// indexer throws KeyNotFoundException.
    /// </summary>
    public static void UpdateOperatorTree(HttpApplicationState Application, string sOperator)
    {
        Dictionary<string, Definitions.UpdateValue> updateMap = (Dictionary<string, Definitions.UpdateValue>)Application["UpdateMap"];
        lock(updateMap)
        {
            //refresh admin
            (updateMap["admin\n"]).sData = "none";

            foreach( string sKey in updateMap.Keys )
            {
                if(sKey.StartsWith("Operator\n") )
                {
                    string sName = sKey.Substring(9);
                    if(sOperator == sName || sOperator == "admin")
                    {
                        (updateMap[sKey]).sData = "none";
                    }
                }
            }
        }
    }

    /// <summary>
    /// Both strings are ref: an empty sArchPath is filled in, and sVirtFolder receives the folder
    /// name found or created for the final path.
    /// </summary>
    public static void EnsureVirtualFolder(HttpApplicationState Application, string sName, ref string sArchPath, ref string sVirtFolder)
    {
        if(sArchPath == "")
        {
            //we need to generate a new archiving folder
            sArchPath = ConfigurationManager.AppSettings["DefaultArchivalRoot"].ToString();
            if(sArchPath.ToLower() == "default")
            {
                RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\UArchivalServer");
                object o = rk.GetValue("ImagePath");
                rk.Close();
                sArchPath = o.ToString();
                // Drops the last 20 characters of the service's ImagePath value before appending
                // the archive folder name.
                sArchPath = sArchPath.Substring(0, sArchPath.Length-20);
                sArchPath = sArchPath + @"\ArchivalRoot";
            }
        }

        sVirtFolder = DBAccess.GetVirtualFolder(Application, sArchPath);
        if(sVirtFolder == "")
        {
            //there is no virtual folder associated with this path, we need to create one
            sVirtFolder = "uVMS_" + System.Guid.NewGuid().ToString().Remove(8, 16);

            AutoServerConfigLib.Manager autoServerConfigMgr = (AutoServerConfigLib.Manager)Application["AutoServerConfigCOMObject"];

            // Two folders are registered per archive path, with "_s" and "_p" suffixes, over its s
            // and p subdirectories.
            autoServerConfigMgr.AddVirtualFolder(sVirtFolder+"_s", sArchPath + @"\s", true, false, false, 0, 4, 0, sName, true);
            autoServerConfigMgr.AddVirtualFolder(sVirtFolder+"_p", sArchPath + @"\p", true, false, false, 0, 2, 0, sName, true);
        }
    }

    /// <summary>
    /// Removes, in order, the database row, the running archive job, one count from the owner's
    /// cameras, the dynamic settings, the live broadcast and the archival live source, then marks
    /// cached data stale. Most steps swallow their errors; RemoveDynamicCamSettings is not wrapped,
    /// so its exceptions propagate.
    /// </summary>
    public static void RemoveExternalCamera(HttpApplicationState Application, string sAlias, string sOwner)
    {
        //remove from DB
        try
        {
            DBAccess.DeleteCamera(Application, sAlias);
        }
        catch
        { 
        }

        //stop archiving if still running
        SOURCE_STATUS stat = default(SOURCE_STATUS);
        UArchivalControl archCtrl;
        try
        {
            archCtrl = new UArchivalControlClass();
            ((IUArchivalControl)archCtrl).GetSourceStatus("127.0.0.1", sAlias, ref stat);
            // A status above registered is treated as still archiving; the short pause gives the stop time
            // to take effect before the source is removed.
            if(stat.Status > (int)UA_JOB_STATUS_EX.UA_JS_REGISTERED)
            {
                try
                {
                    ((IUArchivalControl)archCtrl).ManualStop("127.0.0.1", sAlias);
                }
                catch
                {
                }
                Thread.Sleep(250);
            }
        }
        catch
        {
        }

        //owner
        try
        {
            DBAccess.UsersProfileDB.DecreaseOwnedCameras(Application, sOwner);
        }
        catch
        {
        }

        //remove dynamic settings
        DBAccess.SuperCamDataDB.RemoveDynamicCamSettings(Application, sAlias);

        //remove live broadcast configuration for external cam
        AutoServerConfigLib.Manager autoServerConfigMgr;

        try
        {
            autoServerConfigMgr = (AutoServerConfigLib.Manager)Application["AutoServerConfigCOMObject"];
            autoServerConfigMgr.RemoveLiveBroadcast(sAlias);
        }
        catch
        {
        }

        // The admin object is shared application-wide, so removal and Commit run under one lock
        // and another request's changes cannot interleave.
        UArchivalAdminLib.UArchivalAdmin arch = (UArchivalAdminLib.UArchivalAdmin)Application["ArchivalAdminCOMObject"];
        lock(arch)
        {
            try
            {
                ((IUArchivalAdmin2)arch).RemoveLiveSource("127.0.0.1", sAlias);
                ((IUArchivalAdmin2)arch).Commit();
            }
            catch
            {
            }
        }


        // Passing Public visibility refreshes every public, registered-user and operator entry,
        // whatever the camera's real visibility was.
        UpdateOperatorTree(Application, sOwner);
        UpdateFeedsMapOnCameraChange(Application, sOwner, Definitions.VisibilityLevels.Public);
    }
}
