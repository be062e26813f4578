/*
 * Reads and writes the SQL Server tables Cameras, Groups, Users, Recordings, Schedule and SysLog
 * for the web site. Most methods open their own connection from Application["ConnectionString"].
 * String values are concatenated into the SQL with single quotes doubled, while dates and record
 * IDs go in as SqlParameter values. The Load* methods and GetRecordings turn rows into one flat
 * string: fields are joined by Definitions.m_MessageFieldSeparator[0], records by
 * m_MessageLineSeparator[0], and ready-made HTML player links are embedded. GetGroupsAttributes
 * and GetOperatorInfoList build lookup maps on a caller's open connection, used to resolve
 * group-inherited visibility and player type and to link operator and group names. Shared
 * Application state read here includes UpdateMap, DynamicBroadcasts, HLSMap, ArchivalMonitor and
 * the language manager; failures are either logged to the uVMS event log or rethrown, depending on
 * the method.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;
using System.Text;
using System.Web;
using System.Web.SessionState;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;

using UARCHIVALSERVERLib;

/// <summary>
/// Data access layer
/// </summary>
public class DBAccess
{
    /// <summary>
    /// Loads public feeds
    /// </summary>
    /// <param name="Application">ASP.NET Application state variable</param>
    /// <param name="passedvislevel">visibility level to retrieve (only Public or RegisteredUsers make sense)</param>
    /// <param name="sOperatorOwner">current user owner</param>
    public static void LoadPublicFeeds(HttpApplicationState Application, Definitions.VisibilityLevels passedvislevel, string sOperatorOwner)
    {
        // Accumulates the whole result. It is written into UpdateMap after the try block whether
        // or not the block fails, so a failure midway stores a truncated table rather than keeping
        // the previous one.
        string sTable = "";

        // The connection is created before the try so the catch can close it. On success it is
        // closed by the reader through CommandBehavior.CloseConnection.
        SqlConnection Con = new SqlConnection();
        try
        {
            Con.ConnectionString = Application["ConnectionString"].ToString();
            Con.Open();
            // Both lookup maps must be read before the camera reader opens. Each runs its own
            // reader on Con, and a SqlConnection carries only one open reader at a time by
            // default.
            Dictionary<GroupID, GroupAttributes> attrMap = GetGroupsAttributes(Con);
            Dictionary<string, Definitions.UVMSUser> cameraOwnersMap = GetOperatorInfoList(Con);

            // The base query admits the two numeric levels shown. For RegisteredViewers and
            // OperatorsAndRegisteredViewers it widens to two more levels: for every owner when the
            // caller is "admin", otherwise only for cameras whose Owner equals sOperatorOwner.
            string sCmd = "SELECT * from Cameras WHERE VisibilityLevel = 0 OR VisibilityLevel = 2";
            if ((passedvislevel == Definitions.VisibilityLevels.RegisteredViewers) || (passedvislevel == Definitions.VisibilityLevels.OperatorsAndRegisteredViewers))
            {
                if (sOperatorOwner == "admin")
                {
                    sCmd = "SELECT * from Cameras WHERE VisibilityLevel = 0 OR VisibilityLevel = 2 OR VisibilityLevel = 4 OR VisibilityLevel = 5";
                }
                else
                {
                    sCmd = "SELECT * from Cameras WHERE (VisibilityLevel = 0 OR VisibilityLevel = 2) OR ((VisibilityLevel = 4 OR VisibilityLevel = 5) AND (Owner = N'" + sOperatorOwner.Replace("'", "''") + "'))";
                }
            }
            SqlCommand Cmd = new SqlCommand(sCmd, Con);
            SqlDataReader DR = Cmd.ExecuteReader(CommandBehavior.CloseConnection);


            // Each camera row that survives the visibility and broadcast checks below becomes one
            // record: group, operator and camera name fields, followed by a field of player links.
            while (DR.Read())
            {
                // Columns are read by position from SELECT *: 0 alias, 1 owner, 2 display name, 3
                // settings, 4 group, 5 visibility, 7 player type. Column 6 is the PTZ link, which
                // only the operator view reads.
                string sAlias = DR.GetString(0);
                string sOperator = DR.GetString(1);
                string sName = DR.GetString(2);
                string sCamSettings = DR.GetString(3);
                string sGroup = DR.GetString(4);
                Definitions.VisibilityLevels visLevel = (Definitions.VisibilityLevels)DR.GetInt16(5);
                Definitions.PlayerType playerType = (Definitions.PlayerType)DR.GetInt16(7);


                //operator
                string sOper = sOperator;
                string sOperURL = "";
                // An operator missing from the map, such as a user whose type is outside the
                // GetOperatorInfoList filter, keeps the plain name with no link.
                if (cameraOwnersMap.ContainsKey(sOperator))
                {
                    sOperURL = cameraOwnersMap[sOperator].sURL;
                }
                sOperURL = sOperURL.Trim();
                if (sOperURL != "")
                {
                    sOperURL = sOperURL.Replace("'", ""); ;
                    if ((sOperURL.IndexOf("http://") != 0) && (sOperURL.IndexOf("https://") != 0))
                        sOperURL = "http://" + sOperURL;
                    sOper = "<a href=\"" + HttpUtility.HtmlAttributeEncode(sOperURL) + "\" target=\"oper\">" + HttpUtility.HtmlEncode(sOperator) + "</a>";
                }


                //group
                string sGrp = sGroup;
                string sGroupURL = "";
                // Groups are keyed by name plus owner, so two operators can each own a group with
                // the same name without the lookups clashing.
                GroupID gr;
                gr = new GroupID();
                gr.sName = sGroup;
                gr.sOwner = sOperator;
                if (attrMap.ContainsKey(gr))
                {
                    sGroupURL = attrMap[gr].sURL;
                }
                sGroupURL = sGroupURL.Trim();
                if (sGroupURL != "")
                {
                    sGroupURL = sGroupURL.Replace("'", "");
                    if ((sGroupURL.IndexOf("http://") != 0) && (sGroupURL.IndexOf("https://") != 0))
                        sGroupURL = "http://" + sGroupURL;
                    sGrp = "<a href=\"" + HttpUtility.HtmlAttributeEncode(sGroupURL) + "\" target=\"group\">" + HttpUtility.HtmlEncode(sGroup) + "</a>";
                }


                //visibility
                if (visLevel == Definitions.VisibilityLevels.InheritFromGroup)
                {
                    // A camera that inherits its level from a group whose row is missing in
                    // attrMap is dropped, since neither level nor player type can be resolved.
                    // Otherwise both values are replaced by the group's.
                    if (!attrMap.ContainsKey(gr))
                        continue;

                    visLevel = attrMap[gr].vis;
                    playerType = attrMap[gr].playertype;
                }

                // Three filters apply to the resolved level. A Public request keeps only Public
                // cameras. A RegisteredViewers request by the camera's owner or by "admin" keeps
                // Public, RegisteredViewers and OperatorsAndRegisteredViewers. A RegisteredViewers
                // request by anyone else keeps only Public. For OperatorsAndRegisteredViewers none
                // of these apply, so the SQL filter alone decides.
                if ((passedvislevel == Definitions.VisibilityLevels.Public) && (visLevel != Definitions.VisibilityLevels.Public))
                    continue;
                if ((passedvislevel == Definitions.VisibilityLevels.RegisteredViewers) && ((sOperatorOwner == sOperator) || (sOperatorOwner == "admin")) && (visLevel != Definitions.VisibilityLevels.Public) && (visLevel != Definitions.VisibilityLevels.RegisteredViewers) && (visLevel != Definitions.VisibilityLevels.OperatorsAndRegisteredViewers))
                    continue;

                if ((passedvislevel == Definitions.VisibilityLevels.RegisteredViewers) && (sOperatorOwner != sOperator) && (sOperatorOwner != "admin") && (visLevel != Definitions.VisibilityLevels.Public))
                    continue;


                //camera settings --> alias
                string[] sSettingsCollection = sCamSettings.Split(Definitions.m_MessageCamSettingsSeparator, StringSplitOptions.RemoveEmptyEntries);
                // The settings string is split on m_MessageCamSettingsSeparator with empty pieces
                // dropped, and its first element is read below as the camera kind. An empty
                // settings string therefore throws no later than that index read and ends the
                // whole listing through the outer catch.
                string sTime = MiscUtils.GetCamValue(sSettingsCollection, "REALTIME", false);

                //allow dynamic broadcasts only when they are in progress
                if ((sSettingsCollection[0] == "DYNAMIC") || (sSettingsCollection[0] == "RTMP"))
                {
                    // DYNAMIC and RTMP cameras are listed only while their lower-cased alias is a
                    // key in Application["DynamicBroadcasts"]. The lock is taken on the
                    // Application object itself, so other code touching that dictionary has to
                    // lock the same object to be serialized with this read.
                    lock (Application)
                    {
                        Dictionary<string, string> dynMap = (Dictionary<string, string>)Application["DynamicBroadcasts"];
                        string sAliasLC = sAlias.ToLower();
                        if (!dynMap.ContainsKey(sAliasLC))
                        {
                            //not in progress
                            continue;
                        }
                    }
                }



                // The three leading fields are appended before any link is built. No step later in
                // the loop body skips the row, so every record started here is completed.
                sTable += sGrp + Definitions.m_MessageFieldSeparator[0] + sOper + Definitions.m_MessageFieldSeparator[0] + sName + Definitions.m_MessageFieldSeparator[0];


                string sPort = Application["MSPort"].ToString();
                string sHTTPSPort = ConfigurationManager.AppSettings["HTTPSPort"].ToString();
                bool Links2Page = (Convert.ToInt32(ConfigurationManager.AppSettings["UnrealPlayerInWebPage"].ToString()) != 1) ? true : false;

                // PlayerType is treated as a bit set. Multicast and Flash are independent flags,
                // while the unicast flags collapse into a single protocol name below.
                bool bMulticast = ((playerType & Definitions.PlayerType.UMPMulticast) != 0);
                bool bFlash = ((playerType & Definitions.PlayerType.FlashPlayer) != 0);


                //anchor tags
                string sAnchor = "";

                // Only one unicast protocol is linked, chosen in the order TCP, UDP (named "RTP"
                // in the link), HTTP, HTTPS. For example, a value with both the UDP and HTTPS bits
                // yields "RTP" alone, and a value with no unicast bit yields "" and no Unreal
                // link.
                string proto = ((playerType & Definitions.PlayerType.UMPUnicastTCP) != 0) ? "TCP" : ((playerType & Definitions.PlayerType.UMPUnicastUDP) != 0) ? "RTP" : ((playerType & Definitions.PlayerType.UMPUnicastHTTP) != 0) ? "HTTP" : ((playerType & Definitions.PlayerType.UMPUnicastHTTPS) != 0) ? "HTTPS" : "";
                string sSIDMark = "", sSIDParam = "";
                if (visLevel != Definitions.VisibilityLevels.Public)
                {
                    sSIDMark = @"///SID:__SID__" + "\n";
                    sSIDParam = "&SID=1";
                }

                //Unreal Player
                //http://10.115.1.182:60000/somecamera/somefile
                //ums://HTTP(S):10.115.1.182:60000/somecamera/somefile
                //or
                //ums://TCP:10.115.1.182:60000/somecamera/somefile
                //or
                //ums://UDP:10.115.1.182:60000/somecamera/somefile?si=9999999;mtu=1450
                if (proto != "")
                {
                    string port = sPort;
                    if (proto == "HTTPS") port = sHTTPSPort;

                    string sTemp = "";
                    if (Links2Page)
                    {
                        sTemp += "<a href=\"";
                        sTemp += "ums://" + proto + @":__ServerIP__" + "\n" + @":" + port + "/" + sAlias + sSIDMark;
                        sTemp += "\">";
                    }
                    else
                    {
                        // The pop-up form passes host, port, protocol, alias and the URL-encoded
                        // camera name with quotes removed to ViewUMS.aspx, in an 800x600 resizable
                        // window, and returns false so the "#" href does not navigate.
                        sTemp += "<a href=\"#\" onclick='window.open(\"ViewUMS.aspx?IP=__ServerIP__" + "\n"  // "\n" is used because of .Net issue (converts \n to <CRLF> when rendered to browser) + with "\r\n" it would happen 2 times (convert both Carriage return [\r] and Line feed [\n])
                                                                                                          + ":" + port
                                                                                                          + "&Protocol=" + proto
                                                                                                          + "&Alias=" + sAlias + "&Name=" + HttpUtility.UrlEncode(sName.Replace("'", ""))
                                                                                                          + sSIDParam + "\", \"_blank\" ,\"height=600, width=800, resizable=1\"); return false;'>";
                    }

                    sTemp += "Unreal Player</a>";

                    // When a multicast link follows, ten non-breaking spaces separate it from the
                    // Unreal link instead of <br>, which puts both links on one line.
                    if (bMulticast == false)
                        sAnchor += sTemp + "<br>";
                    else
                        sAnchor += sTemp + "&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;";
                }

                //Multicast
                if (bMulticast)
                {
                    //ums://MULTICAST:10.115.1.182:60000/somecamera/somefile
                    string sTemp = "";
                    // The multicast link always uses MSPort, even when the unicast link above
                    // switched to HTTPSPort. It follows the same direct-or-pop-up choice.
                    if (Links2Page)
                    {
                        sTemp = "<a href=\"";
                        sTemp += "ums://MULTICAST:__ServerIP__" + "\n" + @":" + sPort + "/" + sAlias + sSIDMark;
                        sTemp += "\">";
                    }
                    else
                    {
                        sTemp += "<a href=\"#\" onclick='window.open(\"ViewUMS.aspx?IP=__ServerIP__" + "\n"  // "\n" is used because of .Net issue (converts \n to <CRLF> when rendered to browser) + with "\r\n" it would happen 2 times (convert both Carriage return [\r] and Line feed [\n])
                                                                                                                  + ":" + sPort
                                                                                                                  + "&Protocol=" + "MULTICAST"
                                                                                                                  + "&Alias=" + sAlias + "&Name=" + HttpUtility.UrlEncode(sName.Replace("'", ""))
                                                                                                                  + sSIDParam
                                                                                                                  + "\", \"_blank\" ,\"height=600, width=800, resizable=1\"); return false;'>";
                    }
                    sTemp += "Multicast</a>";

                    sAnchor += sTemp + "<br>";
                }

                //Flash
                if (bFlash)
                {
                    // The Flash link ignores Links2Page and is always a ViewFlash.aspx pop-up. It
                    // passes the REALTIME setting as RT, even when that value is empty.
                    string sTemp = "<a href=\"#\" onclick='window.open(\"ViewFlash.aspx?IP=__ServerIP__" + "\n"  // "\n" is used because of .Net issue (converts \n to <CRLF> when rendered to browser) + with "\r\n" it would happen 2 times (convert both Carriage return [\r] and Line feed [\n])
                                                                                                               + ":" + sPort
                                                                                                               + "&Alias=" + sAlias
                                                                                                               + "&RT=" + sTime
                                                                                                               + "&Name=" + HttpUtility.UrlEncode(sName.Replace("'", ""))
                                                                                                               + sSIDParam
                                                                                                               + "\", \"_blank\" ,\"height=600, width=800, resizable=1\"); return false;'>";
                    sTemp += "Flash Player</a>";

                    sAnchor += sTemp + "<br>";
                }
                


                //HLS
                Dictionary<string, Definitions.HLSContext> hlsMap = (Dictionary<string, Definitions.HLSContext>)Application["HLSMap"];
                // HLSMap is locked on itself, unlike DynamicBroadcasts. A link appears only for an
                // entry that is neither temporary nor stopped, and it points at the entry's sURL
                // plus "/alias.m3u8". The lookup uses the alias in its original case.
                lock (hlsMap)
                {
                    if (hlsMap.ContainsKey(sAlias) && (hlsMap[sAlias].bTemporary == false) && (hlsMap[sAlias].bInProgress == true))
                    {
                        string sTemp = "<a href=\"" + hlsMap[sAlias].sURL + "/" + sAlias + ".m3u8\">";
                        sTemp += "HLS Player</a>";

                        sAnchor += sTemp + "<br>";
                    }
                }


                //substract the last <br>
                if (sAnchor != "")
                    sAnchor = sAnchor.Substring(0, sAnchor.Length - 4);


                // Every link block ends in <br>, since the &nbsp; gap is always followed by a
                // multicast link ending in <br>. Cutting the last four characters above therefore
                // leaves links separated by <br> only, before the line separator closes the
                // record.
                sTable += sAnchor + Definitions.m_MessageLineSeparator[0];
            }

            // Closing the reader also closes Con, because of CommandBehavior.CloseConnection.
            DR.Close();
        }
        catch (Exception ex)
        {
            // Any failure is logged by message to the uVMS event log, and execution continues to
            // store whatever sTable holds.
            Con.Close();
            System.Diagnostics.EventLog.WriteEntry(@"uVMS", ex.Message);
        }


        // The key depends only on whether passedvislevel is RegisteredViewers and on "admin". Any
        // other level, OperatorsAndRegisteredViewers included, stores under "PublicUsers\n". The
        // key must already exist: the indexer throws for a missing one, and this code lies outside
        // the try.
        string sAppKey = "PublicUsers\n";
        if (passedvislevel == Definitions.VisibilityLevels.RegisteredViewers)
        {
            if (sOperatorOwner == "admin")
            {
                sAppKey = "GlobalRegisteredUsers\n";
            }
            else
            {
                sAppKey = "RegisteredUser\n" + sOperatorOwner;
            }
        }

        // UpdateMap is locked while both the table and the DateTime.Now.ToString() timestamp are
        // set, so readers taking the same lock see the two change together.
        Dictionary<string, Definitions.UpdateValue> uMap = (Dictionary<string, Definitions.UpdateValue>)Application["UpdateMap"];
        lock (uMap)
        {
            uMap[sAppKey].sData = sTable;
            uMap[sAppKey].sTime = System.DateTime.Now.ToString();
        }
    }

    /// <summary>
    /// Loads camera feeds for the operator
    /// </summary>
    /// <param name="Application">ASP.NET Application state variable</param>
    /// <param name="sOperatorOwner">current user owner</param>
    public static string LoadOperatorFeeds(HttpApplicationState Application, string sOperatorOwner)
    {
        // The table is returned rather than cached. Only a timestamp goes to UpdateMap at the end.
        string sTable = "";

        SqlConnection Con = new SqlConnection();
        try
        {
            Con.ConnectionString = Application["ConnectionString"].ToString();
            Con.Open();
            Dictionary<GroupID, GroupAttributes> attrMap = GetGroupsAttributes(Con);
            Dictionary<string, Definitions.UVMSUser> cameraOwnersMap = GetOperatorInfoList(Con);

            // All cameras are fetched. Access is decided per row in C# after group inheritance is
            // resolved.
            string sCmd = "SELECT * from Cameras";
            SqlCommand Cmd = new SqlCommand(sCmd, Con);
            SqlDataReader DR = Cmd.ExecuteReader(CommandBehavior.CloseConnection);


            while (DR.Read())
            {
                //camera specific
                string sAlias = DR.GetString(0);
                string sOperator = DR.GetString(1);
                string sName = DR.GetString(2);
                string sCamSettings = DR.GetString(3);
                string sGroup = DR.GetString(4);
                Definitions.VisibilityLevels camGroupVis = (Definitions.VisibilityLevels)DR.GetInt16(5);
                Definitions.PlayerType camPlayerType = (Definitions.PlayerType)DR.GetInt16(7);

                //PTZ
                string sPTZ = DR.GetString(6);
                sPTZ = sPTZ.Trim();
                if (sPTZ == "none")
                    sPTZ = "";
                if (sPTZ != "")
                {
                    if ((sPTZ.IndexOf("http://") != 0) && (sPTZ.IndexOf("https://") != 0))
                        sPTZ = "http://" + sPTZ;
                    sPTZ = "<a href=\"#\" onclick='window.open(\"" + sPTZ.Replace("'", "") + "\", \"_blank\" ,\"height=600, width=800, resizable=1\"); return false;'>PTZ</a>";
                }



                //operator
                string sOper = sOperator;
                string sOperURL = "";
                // Operator and group names are turned into links exactly as in LoadPublicFeeds,
                // using the same two lookup maps.
                if (cameraOwnersMap.ContainsKey(sOperator))
                {
                    sOperURL = cameraOwnersMap[sOperator].sURL;
                }
                sOperURL = sOperURL.Trim();
                if (sOperURL != "")
                {
                    sOperURL = sOperURL.Replace("'", ""); ;
                    if ((sOperURL.IndexOf("http://") != 0) && (sOperURL.IndexOf("https://") != 0))
                        sOperURL = "http://" + sOperURL;
                    sOper = "<a href=\"" + HttpUtility.HtmlAttributeEncode(sOperURL) + "\" target=\"oper\">" + HttpUtility.HtmlEncode(sOperator) + "</a>";
                }


                //group
                string sGrp = sGroup;
                string sGroupURL = "";
                GroupID gr;
                gr = new GroupID();
                gr.sName = sGroup;
                gr.sOwner = sOperator;
                if (attrMap.ContainsKey(gr))
                {
                    sGroupURL = attrMap[gr].sURL;
                }
                sGroupURL = sGroupURL.Trim();
                if (sGroupURL != "")
                {
                    sGroupURL = sGroupURL.Replace("'", "");
                    if ((sGroupURL.IndexOf("http://") != 0) && (sGroupURL.IndexOf("https://") != 0))
                        sGroupURL = "http://" + sGroupURL;
                    sGrp = "<a href=\"" + HttpUtility.HtmlAttributeEncode(sGroupURL) + "\" target=\"group\">" + HttpUtility.HtmlEncode(sGroup) + "</a>";
                }

                //visibility
                if (camGroupVis == Definitions.VisibilityLevels.InheritFromGroup)
                {
                    // As in LoadPublicFeeds, a camera inheriting from a group that attrMap lacks
                    // is skipped, and otherwise the group's level and player type replace the
                    // camera's.
                    if (!attrMap.ContainsKey(gr))
                        continue;

                    camGroupVis = attrMap[gr].vis;
                    camPlayerType = attrMap[gr].playertype;
                }

                //check for access level
                if ((sOperatorOwner == sOperator) || (sOperator == "admin") || (camGroupVis == Definitions.VisibilityLevels.Public) ||
                    (camGroupVis == Definitions.VisibilityLevels.Operators) || (camGroupVis == Definitions.VisibilityLevels.OperatorsAndRegisteredViewers))
                {
                    //camera settings --> alias
                    string[] sSettingsCollection = sCamSettings.Split(Definitions.m_MessageCamSettingsSeparator, StringSplitOptions.RemoveEmptyEntries);
                    // Rows get here when the viewing operator owns the camera, when the camera's
                    // own owner column is "admin" (a check on the row, not on the viewer), or when
                    // the resolved level is Public, Operators or OperatorsAndRegisteredViewers.
                    // Every other row is left out without notice.
                    string sTime = MiscUtils.GetCamValue(sSettingsCollection, "REALTIME", false);
                    // The short address prefers the IP setting and falls back to the URL setting.
                    // For dynamic cameras it is overwritten below with the address held in
                    // DynamicBroadcasts.
                    string sShortIP = MiscUtils.GetCamValue(sSettingsCollection, "IP", true);
                    if (sShortIP == "")
                    {
                        sShortIP = MiscUtils.GetCamValue(sSettingsCollection, "URL", false);
                    }


                    //allow dynamic broadcasts only when they are in progress
                    if ((sSettingsCollection[0] == "DYNAMIC") || (sSettingsCollection[0] == "RTMP"))
                    {
                        // Same check as in LoadPublicFeeds under the same Application lock. Here
                        // the dictionary's value for the alias also becomes the displayed address.
                        lock (Application)
                        {
                            Dictionary<string, string> dynMap = (Dictionary<string, string>)Application["DynamicBroadcasts"];
                            string sAliasLC = sAlias.ToLower();
                            if (!dynMap.ContainsKey(sAliasLC))
                            {
                                //not in progress
                                continue;
                            }

                            //override IP from "DYNAMIC" -> actual IP or domain name
                            sShortIP = dynMap[sAliasLC];
                        }
                    }

                    //overall parameters for URLs                
                    sTable += sGrp + Definitions.m_MessageFieldSeparator[0] + sOper + Definitions.m_MessageFieldSeparator[0] + sName + Definitions.m_MessageFieldSeparator[0];

                    // From here the link building matches LoadPublicFeeds step for step, using
                    // camGroupVis and camPlayerType. Each record here has six fields: group,
                    // operator, name, links, PTZ link and short address.
                    string sPort = Application["MSPort"].ToString();
                    string sHTTPSPort = ConfigurationManager.AppSettings["HTTPSPort"].ToString();
                    bool Links2Page = (Convert.ToInt32(ConfigurationManager.AppSettings["UnrealPlayerInWebPage"].ToString()) != 1) ? true : false;

                    bool bMulticast = ((camPlayerType & Definitions.PlayerType.UMPMulticast) != 0);
                    bool bFlash = ((camPlayerType & Definitions.PlayerType.FlashPlayer) != 0);

                    //anchor tags
                    string sAnchor = "";

                    string proto = ((camPlayerType & Definitions.PlayerType.UMPUnicastTCP) != 0) ? "TCP" : ((camPlayerType & Definitions.PlayerType.UMPUnicastUDP) != 0) ? "RTP" : ((camPlayerType & Definitions.PlayerType.UMPUnicastHTTP) != 0) ? "HTTP" : ((camPlayerType & Definitions.PlayerType.UMPUnicastHTTPS) != 0) ? "HTTPS" : "";
                    string sSIDMark = "", sSIDParam = "";
                    // Non-public cameras get the same __SID__ marker and &SID=1 parameter as in
                    // the public listing.
                    if (camGroupVis != Definitions.VisibilityLevels.Public)
                    {
                        sSIDMark = @"///SID:__SID__" + "\n";
                        sSIDParam = "&SID=1";
                    }

                    //Unreal Player
                    //http://10.115.1.182:60000/somecamera/somefile
                    //ums://HTTP(S):10.115.1.182:60000/somecamera/somefile
                    //or
                    //ums://TCP:10.115.1.182:60000/somecamera/somefile
                    //or
                    //ums://UDP:10.115.1.182:60000/somecamera/somefile?si=9999999;mtu=1450
                    if (proto != "")
                    {
                        string port = sPort;
                        if (proto == "HTTPS") port = sHTTPSPort;

                        string sTemp = "";
                        if (Links2Page)
                        {
                            sTemp += "<a href=\"";
                            sTemp += "ums://" + proto + @":__ServerIP__" + "\n" + @":" + port + "/" + sAlias + sSIDMark;
                            sTemp += "\">";
                        }
                        else
                        {
                            sTemp += "<a href=\"#\" onclick='window.open(\"ViewUMS.aspx?IP=__ServerIP__" + "\n"  // "\n" is used because of .Net issue (converts \n to <CRLF> when rendered to browser) + with "\r\n" it would happen 2 times (convert both Carriage return [\r] and Line feed [\n])                                                                                                                      
                                                                                                              + ":" + port
                                                                                                              + "&Protocol=" + proto
                                                                                                              + "&Alias=" + sAlias + "&Name=" + HttpUtility.UrlEncode(sName.Replace("'", ""))
                                                                                                              + sSIDParam + "\", \"_blank\" ,\"height=600, width=800, resizable=1\"); return false;'>";
                        }

                        sTemp += "Unreal Player</a>";

                        // As in the public listing, an Unreal link followed by a multicast link is
                        // joined to it with non-breaking spaces rather than <br>.
                        if (bMulticast == false)
                            sAnchor += sTemp + "<br>";
                        else
                            sAnchor += sTemp + "&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;";
                    }

                    //Multicast
                    if (bMulticast)
                    {
                        //ums://MULTICAST:10.115.1.182:60000/somecamera/somefile
                        string sTemp = "";
                        if (Links2Page)
                        {
                            sTemp = "<a href=\"";
                            sTemp += "ums://MULTICAST:__ServerIP__" + "\n" + @":" + sPort + "/" + sAlias + sSIDMark;
                            sTemp += "\">";
                        }
                        else
                        {
                            sTemp += "<a href=\"#\" onclick='window.open(\"ViewUMS.aspx?IP=__ServerIP__" + "\n"  // "\n" is used because of .Net issue (converts \n to <CRLF> when rendered to browser) + with "\r\n" it would happen 2 times (convert both Carriage return [\r] and Line feed [\n])
                                                                                                                      + ":" + sPort
                                                                                                                      + "&Protocol=" + "MULTICAST"
                                                                                                                      + "&Alias=" + sAlias + "&Name=" + HttpUtility.UrlEncode(sName.Replace("'", ""))
                                                                                                                      + sSIDParam
                                                                                                                      + "\", \"_blank\" ,\"height=600, width=800, resizable=1\"); return false;'>";
                        }
                        sTemp += "Multicast</a>";

                        sAnchor += sTemp + "<br>";
                    }

                    //Flash
                    if (bFlash)
                    {
                        string sTemp = "<a href=\"#\" onclick='window.open(\"ViewFlash.aspx?IP=__ServerIP__" + "\n"  // "\n" is used because of .Net issue (converts \n to <CRLF> when rendered to browser) + with "\r\n" it would happen 2 times (convert both Carriage return [\r] and Line feed [\n])
                                                                                                                   + ":" + sPort
                                                                                                                   + "&Alias=" + sAlias
                                                                                                                   + "&RT=" + sTime
                                                                                                                   + "&Name=" + HttpUtility.UrlEncode(sName.Replace("'", ""))
                                                                                                                   + sSIDParam
                                                                                                                   + "\", \"_blank\" ,\"height=600, width=800, resizable=1\"); return false;'>";
                        sTemp += "Flash Player</a>";

                        sAnchor += sTemp + "<br>";
                    }



                    //HLS
                    Dictionary<string, Definitions.HLSContext> hlsMap = (Dictionary<string, Definitions.HLSContext>)Application["HLSMap"];
                    // HLS links follow the same rule as the public listing: non-temporary,
                    // in-progress entries only, looked up under the HLSMap lock.
                    lock (hlsMap)
                    {
                        if (hlsMap.ContainsKey(sAlias) && (hlsMap[sAlias].bTemporary == false) && (hlsMap[sAlias].bInProgress == true))
                        {
                            string sTemp = "<a href=\"" + hlsMap[sAlias].sURL + "/" + sAlias + ".m3u8\">";
                            sTemp += "HLS Player</a>";

                            sAnchor += sTemp + "<br>";
                        }
                    }


                    //substract the last <br>
                    if (sAnchor != "")
                        sAnchor = sAnchor.Substring(0, sAnchor.Length - 4);


                    //final row
                    sTable += sAnchor + Definitions.m_MessageFieldSeparator[0] + sPTZ + Definitions.m_MessageFieldSeparator[0] + sShortIP + Definitions.m_MessageLineSeparator[0];
                }
            }

            // Closes the reader and with it Con.
            DR.Close();
        }
        catch (Exception ex)
        {
            // On failure the error is logged and the records built so far are still returned.
            Con.Close();
            System.Diagnostics.EventLog.WriteEntry(@"uVMS", ex.Message);
        }


        // Only sTime of the "Operator\n" plus owner entry is refreshed. The entry must already
        // exist, since the indexer is used outside any try.
        string sAppKey = "Operator\n" + sOperatorOwner;
        Dictionary<string, Definitions.UpdateValue> uMap = (Dictionary<string, Definitions.UpdateValue>)Application["UpdateMap"];
        lock (uMap)
        {
            uMap[sAppKey].sTime = System.DateTime.Now.ToString();
        }

        return sTable;
    }

    /// <summary>
    /// Loads information about operator's system users
    /// </summary>
    /// <param name="Application">ASP.NET Application state variable</param>
    /// <param name="Session">ASP.NET Session state variable</param>
    /// <param name="sOperatorOwner">current user owner</param>
    public static string LoadOperatorUsers(HttpApplicationState Application, HttpSessionState Session, string sOperatorOwner)
    {
        // Returns one record per managed user, or "" when none match or the query fails.
        string sTable = "";

        try
        {
            SqlConnection Con = new SqlConnection();
            Con.ConnectionString = Application["ConnectionString"].ToString();
            Con.Open();

            // Only the three numeric user types listed are returned. "admin" sees them for every
            // owner; anyone else sees only rows whose Owner equals sOperatorOwner.
            string sCmd = "SELECT * FROM Users WHERE ((Usertype = 3) OR (Usertype = 4) OR (Usertype = 5))";
            if (sOperatorOwner != "admin")
            {
                sCmd += " AND (Owner = N'" + sOperatorOwner.Replace("'", "''") + "')";
            }
            SqlCommand Cmd = new SqlCommand(sCmd, Con);
            SqlDataReader DR = Cmd.ExecuteReader(CommandBehavior.CloseConnection);


            while (DR.Read())
            {
                // Column 2 is the organization and column 7 the info text. The stored placeholder
                // "none" is shown as empty.
                string sOrg = DR.GetString(2);
                if (sOrg == "none")
                    sOrg = "";

                string sInfo = DR.GetString(7);
                if (sInfo == "none")
                    sInfo = "";


                Definitions.UserType userType = (Definitions.UserType)DR.GetInt16(8);
                

                string sDetailsTemp = "";
                // The language manager and Session["Language"] are read per row. GetString takes a
                // resource key, the language and a fallback text.
                MultiLang mLang = (MultiLang)Application["LanguageManager"];

                // Only the three registered user types get a description.
                // RegisteredViewerAndCamera joins both texts with <br>, and any other type leaves
                // the field empty.
                switch (userType)
                {
                    case Definitions.UserType.RegisteredViewer:
                        sDetailsTemp = mLang.GetString("IDS_USERVIEW", Session["Language"].ToString(), "View video feeds");
                        break;
                    case Definitions.UserType.RegisteredCamera:
                        sDetailsTemp = mLang.GetString("IDS_USERCONNECT", Session["Language"].ToString(), "Connect his/her camera to the system");
                        break;
                    case Definitions.UserType.RegisteredViewerAndCamera:
                        sDetailsTemp = mLang.GetString("IDS_USERVIEW", Session["Language"].ToString(), "View video feeds") + "<br>" + mLang.GetString("IDS_USERCONNECT", Session["Language"].ToString(), "Connect his/her camera to the system");
                        break;
                }

                // Record fields in order: owner (column 9), username (0), first name (3), last
                // name (4), organization, info, email (5) and the translated description.
                sTable += DR.GetString(9) + Definitions.m_MessageFieldSeparator[0]
                + DR.GetString(0) + Definitions.m_MessageFieldSeparator[0] 
                + DR.GetString(3) + Definitions.m_MessageFieldSeparator[0] 
                + DR.GetString(4) + Definitions.m_MessageFieldSeparator[0] 
                + sOrg + Definitions.m_MessageFieldSeparator[0] 
                + sInfo + Definitions.m_MessageFieldSeparator[0] 
                + DR.GetString(5) + Definitions.m_MessageFieldSeparator[0] 
                + sDetailsTemp 
                + Definitions.m_MessageLineSeparator[0];
            }

            DR.Close();
        }
        catch (Exception ex)
        {
            System.Diagnostics.EventLog.WriteEntry(@"uVMS", ex.Message);
        }

        return sTable;
    }

    /// <summary>
    /// Loads a tree structure of the operator
    /// </summary>
    /// <param name="Application">ASP.NET Application state variable</param>
    /// <param name="Session">ASP.NET Session state variable</param>
    public static string LoadOperatorTree(HttpApplicationState Application, HttpSessionState Session)
    {
        string sTable = "";

        // The operator comes from Session["Username"], not from a parameter. A missing session
        // value throws before the try and escapes the method.
        string sOperator = Session["Username"].ToString();

        try
        {
            SqlConnection Con = new SqlConnection();
            Con.ConnectionString = Application["ConnectionString"].ToString();
            Con.Open();

            // Groups owned by "admin" and by this operator arrive sorted by name in one reader.
            // That reader stays open while each group's cameras are read on the second connection.
            string sCmd = @"SELECT * from Groups WHERE Owner = 'admin' OR Owner = N'" + sOperator.Replace("'", "''") + "' ORDER BY GroupName";
            SqlCommand Cmd = new SqlCommand(sCmd, Con);
            SqlDataReader DR = Cmd.ExecuteReader(CommandBehavior.CloseConnection);


            // Two output blocks are built side by side, each opened by a header record holding the
            // owner name, node kind "0" and "none". Groups follow as kind "1", each followed by
            // its cameras as kind "2".
            string sOnlyAdminGroups = "admin" + Definitions.m_MessageFieldSeparator[0] + "0" + Definitions.m_MessageFieldSeparator[0] + "none" + Definitions.m_MessageLineSeparator[0];
            string sOnlyOperatorGroups = sOperator + Definitions.m_MessageFieldSeparator[0] + "0" + Definitions.m_MessageFieldSeparator[0] + "none" + Definitions.m_MessageLineSeparator[0];
            // Set as soon as any admin-owned group is read. If none is read, the admin header is
            // left out of the result.
            bool bUnitedAdminGroups = false;


            // One archival control object serves the status queries of every camera in the tree.
            UArchivalControl objArchiver = new UArchivalControl();


            //translated strings
            MultiLang mLang = (MultiLang)Application["LanguageManager"];            



            // A second connection is needed because Con still has the group reader open, and a
            // connection serves one open reader at a time by default.
            SqlConnection Con1 = new SqlConnection();
            Con1.ConnectionString = Application["ConnectionString"].ToString();
            Con1.Open();

            try
            {
                while (DR.Read())
                {
                    string sGroup = DR.GetString(0);
                    string sOper = DR.GetString(1);


                    // Group columns are read as 2 visibility, 5 URL ("none" becomes empty) and 6
                    // player type. The group record packs visibility, URL and player type as
                    // sub-fields joined by m_MessageSubFieldSeparator[0], after the kind "1".
                    Definitions.VisibilityLevels group_visLevel = (Definitions.VisibilityLevels)DR.GetInt16(2);
                    string URL = DR.GetString(5);
                    URL = URL.Trim();
                    if (URL == "none")
                        URL = "";
                    Definitions.PlayerType group_playerType = (Definitions.PlayerType)DR.GetInt16(6);

                    string sGroupEntry = sGroup + Definitions.m_MessageFieldSeparator[0] + "1" + Definitions.m_MessageFieldSeparator[0] + ((short)group_visLevel).ToString() + Definitions.m_MessageSubFieldSeparator[0] + URL + Definitions.m_MessageSubFieldSeparator[0] + ((short)group_playerType).ToString() + Definitions.m_MessageLineSeparator[0];


                    // Each group and the cameras that follow it go into the block of its owner,
                    // keeping them under the right header.
                    if (sOper == "admin")
                    {
                        bUnitedAdminGroups = true;
                        sOnlyAdminGroups += sGroupEntry;
                    }
                    else
                        sOnlyOperatorGroups += sGroupEntry;

                    
                    
                    // Cameras are matched by the group's owner and name and sorted by camera name.
                    // Each camera record lands directly after its group record.
                    string sCmdCam = "SELECT * from Cameras WHERE Owner = N'" + sOper.Replace("'", "''") + "' AND GroupName = N'" + sGroup.Replace("'", "''") + "' ORDER BY CameraName";
                    SqlCommand CmdCam = new SqlCommand(sCmdCam, Con1);
                    SqlDataReader DRCam = CmdCam.ExecuteReader();
                    while (DRCam.Read())
                    {
                        string sAlias = DRCam.GetString(0);
                        string sName = DRCam.GetString(2);
                        string sCamSettings = DRCam.GetString(3);
                        Definitions.VisibilityLevels visLevel = (Definitions.VisibilityLevels)DRCam.GetInt16(5);
                        string PTZ = DRCam.GetString(6);
                        PTZ = PTZ.Trim();
                        if (PTZ == "none")
                            PTZ = "";
                        Definitions.PlayerType playerType = (Definitions.PlayerType)DRCam.GetInt16(7);
                        // A camera that inherits visibility also reports its player type as
                        // InheritFromGroup, whatever column 7 holds.
                        if (visLevel == Definitions.VisibilityLevels.InheritFromGroup)
                        {
                            playerType = Definitions.PlayerType.InheritFromGroup;
                        }

                        //camera settings --> time
                        string sRealtime = "0";

                        //determines whether the camera is recording or not
                        string sIsRec = "0";
                        // sIsRec codes are "0" for no recording or unknown status, "1" recording,
                        // "2" starting, and "3" for out of space or broken. sMessage keeps the
                        // placeholder "none" unless one of those states sets a translated text.
                        string sMessage = "none";
                        try
                        {
                            SOURCE_STATUS objStatus = new SOURCE_STATUS();

                            // The status for this alias is requested from the archival service on
                            // the local host. Any exception from the request or the checks below
                            // is swallowed and leaves both defaults.
                            objArchiver.GetSourceStatus(@"127.0.0.1", sAlias, ref objStatus);

                            if ((objStatus.Status == (int)UArchivalSourceState.UARCHIVAL_SOURCE_STATUS_RECORDING) ||
                                (objStatus.Status == (int)UArchivalSourceState.UARCHIVAL_SOURCE_STATUS_REACTIVATING) ||
                                (objStatus.Status == (int)UArchivalSourceState.UARCHIVAL_SOURCE_STATUS_RESTART))
                            {
                                // A recording, reactivating or restarting status is changed to
                                // ERROR when ArchivalMonitor reports no started file for the
                                // alias. That status matches none of the branches below, so the
                                // camera shows "0".
                                ArchivalMonitor objMonitor = (ArchivalMonitor)Application["ArchivalMonitor"];

                                //source broken status - could be also used for RTMP connection status
                                //however, the server is unable to detect when client is not sending any video
                                //so this will instead look if ArchivalMonitor reports any recorded audio/video tracks
                                if (!objMonitor.IsFileStarted(sAlias))
                                    objStatus.Status = (int)UArchivalSourceState.UARCHIVAL_SOURCE_STATUS_ERROR;
                            }

                            //recording
                            if ((objStatus.Status == (int)UArchivalSourceState.UARCHIVAL_SOURCE_STATUS_RECORDING) || (objStatus.Status == (int)UArchivalSourceState.UARCHIVAL_SOURCE_STATUS_REACTIVATING) || (objStatus.Status == (int)UArchivalSourceState.UARCHIVAL_SOURCE_STATUS_RESTART))
                            {
                                sIsRec = "1";
                                sMessage = mLang.GetString("IDS_RECPROGRESS", Session["Language"].ToString(), "Recording in progress");
                            }

                            //will start
                            else if ((objStatus.Status == (int)UArchivalSourceState.UARCHIVAL_SOURCE_STATUS_ESTABLISH) || (objStatus.Status == (int)UArchivalSourceState.UARCHIVAL_SOURCE_STATUS_ESTABLISH_REGISTER) || (objStatus.Status == (int)UArchivalSourceState.UARCHIVAL_SOURCE_STATUS_SERVICETOIDLE))
                            {
                                sIsRec = "2";
                                sMessage = mLang.GetString("IDS_RECSTARTING", Session["Language"].ToString(), "Recording is starting");
                            }

                            //no disk space
                            else if ((objStatus.Status == (int)UArchivalSourceState.UARCHIVAL_SOURCE_STATUS_OUTOFSPACE) || (objStatus.Status == (int)UArchivalSourceState.UARCHIVAL_SOURCE_STATUS_OUTOFSPACE_INTERMITTENT) || (objStatus.Status == (int)UArchivalSourceState.UARCHIVAL_SOURCE_STATUS_BROKEN))
                            {
                                sIsRec = "3";
                                sMessage = mLang.GetString("IDS_RECCONTINUE", Session["Language"].ToString(), "Camera is not available. Recording will automatically continue when the camera is connected");
                            }
                        }
                        catch
                        {
                        }

                        //manages HLS status
                        string sHLS = @"0";
                        // bRemote is set only inside the HLSMap lock and acted on after the lock
                        // is released.
                        bool bRemote = false;
                        Dictionary<string, Definitions.HLSContext> hlsMap = (Dictionary<string, Definitions.HLSContext>)Application["HLSMap"];
                        lock (hlsMap)
                        {
                            if (hlsMap.ContainsKey(sAlias))
                            {
                                //HLS occuring at this server
                                if (hlsMap[sAlias].bTemporary)
                                {
                                    //just attempting to start HLS process
                                    sHLS = "2";
                                }
                                else if (hlsMap[sAlias].bInProgress)
                                {
                                    //HLS process is up and running
                                    sHLS = "1";
                                }
                                else
                                {
                                    //HLS process failed to start for some reason (check logs for errors)
                                    sHLS = "3";
                                }
                            }
                            else
                            {
                                //HLS not found on this server, try to check to others
                                //might be a case where this server is only a STUN server which redirects streams to other uMediaServer which hosts the stream
                                bRemote = true;
                            }
                        }


                        // For an alias absent from the local HLSMap, the media server's
                        // HLSBroadcastTrigger is asked. The return value of IsHLSInProgress is not
                        // examined: a call that completes without throwing marks the camera as
                        // "1", and a throw leaves "0".
                        if (bRemote)
                        {
                            try
                            {
                                UMEDIASERVERLib.HLSBroadcastTrigger hlsTrigger = new UMEDIASERVERLib.HLSBroadcastTrigger();
                                hlsTrigger.IsHLSInProgress(sAlias);

                                //If we got this far, then the call was successful
                                sHLS = @"1";

                            }
                            catch
                            {
                            }
                        }

                        //mark
                        if (sHLS != "0")
                        {
                            // With an HLS state to report, its text is appended after a <br> when
                            // a recording message exists, and replaces the "none" placeholder when
                            // it does not. For example, recording plus running HLS gives the
                            // recording text, <br>, then the HLS text. With sHLS "0" the message
                            // is left as it is, possibly "none".
                            if (sMessage != "none")
                                sMessage += "<br>";
                            if (sMessage == "none")
                                sMessage = "";
                        }

                        if (sHLS == "1")
                            sMessage += mLang.GetString("IDS_HLSPROGRESS", Session["Language"].ToString(), "HLS in progress");
                        else if (sHLS == "2")
                            sMessage += mLang.GetString("IDS_HLSSTARTING", Session["Language"].ToString(), "HLS is starting");
                        else if (sHLS == "3")
                            sMessage += mLang.GetString("IDS_HLSCONTINUE", Session["Language"].ToString(), "Camera is not available. HLS will automatically continue when the camera is connected");


                        //post into tree response object
                        bool bNowInInterval = false;
                        // GetCameraSchedule opens its own connection for each camera and returns
                        // the daily intervals as text, or "none".
                        string sSchedule = GetCameraSchedule(Application, sAlias, ref bNowInInterval);
                        // Camera record: name, kind "2", then nine sub-fields in this order:
                        // visibility, alias, recording code, realtime flag (always "0" here), PTZ,
                        // player type, schedule, HLS code and message.
                        string sCamEntry = sName + Definitions.m_MessageFieldSeparator[0]
                        + "2" + Definitions.m_MessageFieldSeparator[0] 
                        + ((short)visLevel).ToString() + Definitions.m_MessageSubFieldSeparator[0]
                        + sAlias + Definitions.m_MessageSubFieldSeparator[0] 
                        + sIsRec + Definitions.m_MessageSubFieldSeparator[0] 
                        + sRealtime + Definitions.m_MessageSubFieldSeparator[0]
                        + PTZ + Definitions.m_MessageSubFieldSeparator[0]
                        + ((short)playerType).ToString() + Definitions.m_MessageSubFieldSeparator[0] 
                        + sSchedule + Definitions.m_MessageSubFieldSeparator[0]
                        + sHLS + Definitions.m_MessageSubFieldSeparator[0]
                        + sMessage + Definitions.m_MessageLineSeparator[0];

                        if (sOper == "admin")
                            sOnlyAdminGroups += sCamEntry;
                        else
                            sOnlyOperatorGroups += sCamEntry;
                    }

                    // The camera reader must be closed before the next group's query runs on Con1.
                    DRCam.Close();


                }
            }
            catch (Exception e)
            {
                // A failure inside the walk stops it but keeps the records gathered so far. The
                // readers and Con1 are still closed below.
                System.Diagnostics.EventLog.WriteEntry(@"uVMS", e.Message);
            }

            DR.Close();
            Con1.Close();


            // The admin block leads only when at least one admin group was read. For example,
            // admin group A and operator group B give: admin header, A and its cameras, operator
            // header, B and its cameras.
            if (bUnitedAdminGroups)
                sTable = sOnlyAdminGroups + sOnlyOperatorGroups;
            else
                sTable = sOnlyOperatorGroups;
        }
        catch (Exception ex)
        {
            System.Diagnostics.EventLog.WriteEntry(@"uVMS", ex.Message);
        }


        //write updating time
        string sAppKey = "Operator\n" + sOperator;
        // Here the current time is written into sData, not sTime, of the "Operator\n" plus
        // username entry, which must already exist.
        Dictionary<string, Definitions.UpdateValue> uMap = (Dictionary<string, Definitions.UpdateValue>)Application["UpdateMap"];
        lock (uMap)
        {
            uMap[sAppKey].sData = System.DateTime.Now.ToString();
        }

        return sTable;
    }

    /// <summary>
    /// Loads a full tree structure of all operators and their camera distribution
    /// </summary>
    /// <param name="Application">ASP.NET Application state variable</param>
    public static string LoadAdminTree(HttpApplicationState Application)
    {
        string sTable = "";

        try
        {
            // One archival control object serves the status queries for all cameras of all
            // operators.
            UArchivalControl objArchiver = new UArchivalControl();
            SqlConnection Con = new SqlConnection();
            Con.ConnectionString = Application["ConnectionString"].ToString();
            Con.Open();

            // Operators are the users whose types pass the GetOperatorInfoList filter. Each gets a
            // header record followed by its groups and their cameras.
            Dictionary<string, Definitions.UVMSUser> operatorList = GetOperatorInfoList(Con);
            

            // The group reader runs on Con while each group's camera reader runs on Con2, because
            // one connection carries only one open reader by default.
            SqlConnection Con2 = new SqlConnection();
            Con2.ConnectionString = Application["ConnectionString"].ToString();
            Con2.Open();

            try
            {
                foreach (string sOperator in operatorList.Keys)
                {
                    //this is basically just for more graceful identification of missing recorder
                    //since in this case entire subtree doesn't make sense and client code will not recognize it
                    string sRec = (operatorList[sOperator].usertype == Definitions.UserType.OperatorRecorder) ? "1" : "0";

                    // Operator record: name, kind "0", then a field that starts with the
                    // one-character recorder flag ("1" for OperatorRecorder, else "0"). The flag
                    // is followed directly, with no separator, by first and last name,
                    // organization and email, info, and URL, joined by <br>. For first name F and
                    // last name L the field begins "1F L<br>".
                    sTable += sOperator + Definitions.m_MessageFieldSeparator[0] + "0" + Definitions.m_MessageFieldSeparator[0] + sRec
                            + operatorList[sOperator].sFirstName + " " + operatorList[sOperator].sLastName + "<br>"
                        + operatorList[sOperator].sOrgName + " " + operatorList[sOperator].sEMail + "<br>"
                        + operatorList[sOperator].sInfo + "<br>"
                        + operatorList[sOperator].sURL
                        + Definitions.m_MessageLineSeparator[0];

                    // Groups are read per operator, sorted by name. The reader is opened and
                    // closed within each pass of the operator loop.
                    string sCmd = "SELECT * from Groups WHERE Owner = N'" + sOperator.Replace("'", "''") + "' ORDER BY GroupName";
                    SqlCommand Cmd = new SqlCommand(sCmd, Con);
                    SqlDataReader DR = Cmd.ExecuteReader();
                    while (DR.Read())
                    {
                        string sGroup = DR.GetString(0);
                        // Column 3 of Groups, which GetFolders reads as the archival folder, fills
                        // the third field of the group record.
                        string sOper = DR.GetString(3);

                        sTable += sGroup + Definitions.m_MessageFieldSeparator[0] + "1" + Definitions.m_MessageFieldSeparator[0] + sOper + Definitions.m_MessageLineSeparator[0];

                        
                        string sCmdCam = "SELECT * from Cameras WHERE Owner = N'" + sOperator.Replace("'", "''") + "' AND GroupName = N'" + sGroup.Replace("'", "''") + "' ORDER BY CameraName";
                        SqlCommand CmdCam = new SqlCommand(sCmdCam, Con2);
                        // Cameras of the group are read on Con2, sorted by camera name, so they
                        // follow their group record.
                        SqlDataReader DRCam = CmdCam.ExecuteReader();
                        while (DRCam.Read())
                        {
                            string sAlias = DRCam.GetString(0);
                            string sName = DRCam.GetString(2);

                            //determines whether the camera is recording or not
                            string sIsRec = "0";
                            SOURCE_STATUS objStatus = new SOURCE_STATUS();
                            try
                            {
                                objArchiver.GetSourceStatus(@"127.0.0.1", sAlias, ref objStatus);

                                // Uses the same status groups as LoadOperatorTree for "1" and "2",
                                // but without the ArchivalMonitor check and without a "3" state. A
                                // failed request leaves "0".
                                if ((objStatus.Status == (int)UArchivalSourceState.UARCHIVAL_SOURCE_STATUS_RECORDING) || (objStatus.Status == (int)UArchivalSourceState.UARCHIVAL_SOURCE_STATUS_REACTIVATING) || (objStatus.Status == (int)UArchivalSourceState.UARCHIVAL_SOURCE_STATUS_RESTART))
                                {
                                    sIsRec = "1";
                                }
                                else if ((objStatus.Status == (int)UArchivalSourceState.UARCHIVAL_SOURCE_STATUS_ESTABLISH) || (objStatus.Status == (int)UArchivalSourceState.UARCHIVAL_SOURCE_STATUS_ESTABLISH_REGISTER) || (objStatus.Status == (int)UArchivalSourceState.UARCHIVAL_SOURCE_STATUS_SERVICETOIDLE))
                                {
                                    sIsRec = "2";
                                }
                            }
                            catch
                            {
                            }

                            // Camera record: name, kind "2", then the status digit joined directly
                            // to the alias. For example, a recording camera with alias cam1 gives
                            // "1cam1".
                            sTable += sName + Definitions.m_MessageFieldSeparator[0] + "2" + Definitions.m_MessageFieldSeparator[0] + sIsRec + sAlias + Definitions.m_MessageLineSeparator[0];
                        }


                        DRCam.Close();

                    }


                    DR.Close();
                }
            }
            catch (Exception e)
            {
                // An error ends the walk but keeps the records built so far, and both connections
                // are still closed below.
                System.Diagnostics.EventLog.WriteEntry(@"uVMS", e.Message);
            }

            Con2.Close();
            Con.Close();
        }
        catch (Exception ex)
        {
            System.Diagnostics.EventLog.WriteEntry(@"uVMS", ex.Message);
        }


        //write updating time
        {
            // The current time goes into sData of the "admin\n" entry, which must already exist in
            // UpdateMap.
            Dictionary<string, Definitions.UpdateValue> uMap = (Dictionary<string, Definitions.UpdateValue>)Application["UpdateMap"];
            lock (uMap)
            {
                uMap["admin\n"].sData = System.DateTime.Now.ToString();
            }
        }

        return sTable;
    }



    /// <summary>
    /// Dictionary key for group lookups. With no overridden equality it uses default value-type
    /// equality, so two keys match when both sName and sOwner are equal as strings, case included.
    /// </summary>
    public struct GroupID
    {
        /// <summary>
        /// Group name as stored in the Groups table's first column.
        /// </summary>
        public string sName;
        /// <summary>
        /// Username of the group's owner, from the second column.
        /// </summary>
        public string sOwner;
    };

    /// <summary>
    /// Values that a camera marked InheritFromGroup takes over from its group. sURL is the group's
    /// link target, empty when stored as "none".
    /// </summary>
    public struct GroupAttributes
    {
        public Definitions.VisibilityLevels vis;
        public Definitions.PlayerType playertype;
        public string sURL;
    }

    /// <summary>
    /// Gets information about groups
    /// </summary>
    /// <param name="conn">Database connection</param>
    public static Dictionary<GroupID, GroupAttributes> GetGroupsAttributes(SqlConnection conn)
    {
        // Uses the caller's open connection without closing it, so the caller must not hold
        // another open reader on it. Returns an empty or partial map on error.
        Dictionary<GroupID, GroupAttributes> infoMap = new Dictionary<GroupID, GroupAttributes>();
        try
        {
            string sCmd = "SELECT * from Groups";
            SqlCommand Cmd = new SqlCommand(sCmd, conn);
            SqlDataReader DR = Cmd.ExecuteReader();


            while (DR.Read())
            {
                GroupID gid;
                gid = new GroupID();
                // Column 0 is the group name and column 1 its owner; together they form the key.
                gid.sName = DR.GetString(0);
                gid.sOwner = DR.GetString(1);

                Definitions.VisibilityLevels visLevel = (Definitions.VisibilityLevels)DR.GetInt16(2);

                string sURL = DR.GetString(5);
                // The URL is not trimmed here. The feed and search methods trim it before testing
                // for empty.
                if (sURL == "none")
                    sURL = "";

                Definitions.PlayerType playerType = (Definitions.PlayerType)DR.GetInt16(6);

                GroupAttributes attributes;
                attributes = new GroupAttributes();
                attributes.vis = visLevel;
                attributes.sURL = sURL;
                attributes.playertype = playerType;

                // Add throws on a repeated name and owner pair. The catch then ends the read, so
                // later groups are missing from the returned map.
                infoMap.Add(gid, attributes);
            }

            DR.Close();
        }
        catch (Exception ex)
        {
            System.Diagnostics.EventLog.WriteEntry(@"uVMS", ex.Message);
        }

        return infoMap;
    }

    /// <summary>
    /// Gets information about all operators
    /// </summary>
    /// <param name="conn">Database connection</param>
    public static Dictionary<string, Definitions.UVMSUser> GetOperatorInfoList(SqlConnection conn)
    {
        // Keyed by username. Like GetGroupsAttributes it reads on the caller's connection and
        // leaves it open.
        Dictionary<string, Definitions.UVMSUser> infoMap = new Dictionary<string, Definitions.UVMSUser>();
        try
        {
            // Takes users of the three numeric types listed, sorted by username. This set is what
            // LoadAdminTree shows as operators and what the feed and search methods use for
            // operator links.
            string sCmd = @"SELECT * from Users WHERE (Usertype = 0) OR (Usertype = 1) OR (Usertype = 2) ORDER BY Username";
            SqlCommand Cmd = new SqlCommand(sCmd, conn);
            SqlDataReader DR = Cmd.ExecuteReader();


            while (DR.Read())
            {
                Definitions.UVMSUser ui = new Definitions.UVMSUser();

                ui.sUsername = DR.GetString(0);

                // The stored placeholder "none" becomes empty for organization, info and URL;
                // names and email are copied as they are.
                ui.sOrgName = DR.GetString(2);
                if (ui.sOrgName == "none")
                    ui.sOrgName = "";

                ui.sFirstName = DR.GetString(3);
                ui.sLastName = DR.GetString(4);
                ui.sEMail = DR.GetString(5);

                ui.sInfo = DR.GetString(7);
                if (ui.sInfo == "none")
                    ui.sInfo = "";

                ui.usertype = (Definitions.UserType)DR.GetInt16(8);

                ui.sURL = DR.GetString(10);
                if (ui.sURL == "none")
                    ui.sURL = "";



                // A repeated username makes Add throw. The catch then returns the users read so
                // far.
                infoMap.Add(ui.sUsername, ui);
            }

            DR.Close();

        }
        catch (Exception ex)
        {
            System.Diagnostics.EventLog.WriteEntry(@"uVMS", ex.Message);
        }

        return infoMap;
    }

    /// <summary>
    /// Gets user info - used at login procedure
    /// </summary>
    /// <param name="Application">ASP.NET Application state variable</param>
    /// <param name="sUsername">Username</param>
    /// <param name="sPwd">Password</param>
    /// <param name="usertype">(out) Usertype</param>
    /// <param name="sOwner">>(out) Owner</param>
    public static bool GetUser(HttpApplicationState Application, string sUsername, string sPwd, out Definitions.UserType usertype, out string sOwner)
    {
        // Defaults returned when no row matches or the query fails: RegisteredViewer and an empty
        // owner.
        usertype = Definitions.UserType.RegisteredViewer;
        sOwner = @"";

        try
        {
            // Both inputs are cut to 50 characters before the query, so longer inputs are compared
            // by their first 50 characters only.
            if (sUsername.Length > 50)
                sUsername = sUsername.Substring(0, 50);
            if (sPwd.Length > 50)
                sPwd = sPwd.Substring(0, 50);

            SqlConnection Con = new SqlConnection();
            Con.ConnectionString = Application["ConnectionString"].ToString();
            Con.Open();



            StringBuilder sbCmd = new StringBuilder();
            sbCmd.Append("SELECT * from Users WHERE Username = N'");
            sbCmd.Append(sUsername.Replace("'", "''"));
            sbCmd.Append("' AND Password = N'");
            // The password is compared in stored form: ToBase64 output with every '=' padding
            // character replaced by '@'. This is the same form that UpdateUserPassword and
            // AddNewUser write.
            sbCmd.Append(Base64StringConverter.ToBase64(sPwd).Replace('=', '@'));
            sbCmd.Append("'");

            SqlCommand Cmd = new SqlCommand(sbCmd.ToString(), Con);

            SqlDataReader DR = Cmd.ExecuteReader(CommandBehavior.CloseConnection);

            // Only the first matching row is read, taking the user type from column 8 and the
            // owner from column 9.
            if (DR.Read())
            {
                usertype = (Definitions.UserType)DR.GetInt16(8);
                sOwner = DR.GetString(9);
            }

            DR.Close();
            // true means the lookup ran without error, not that the credentials matched. With no
            // match the out values keep the defaults set above.
            return true;
        }
        catch (Exception ex)
        {
            System.Diagnostics.EventLog.WriteEntry(@"uVMS", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Gets user info - used at operator's tree navigation
    /// </summary>
    /// <param name="Application">ASP.NET Application state variable</param>
    /// <param name="sUsername">Username</param>
    public static Definitions.UVMSUser GetUserInfo(HttpApplicationState Application, string sUsername)
    {
        // Stays null when no user matches or the query fails.
        Definitions.UVMSUser ui = null;
        try
        {
            SqlConnection Con = new SqlConnection();
            Con.ConnectionString = Application["ConnectionString"].ToString();
            Con.Open();

            string sCmd = @"SELECT * from Users WHERE Username = N'" + sUsername.Replace("'", "''") + "'";
            SqlCommand Cmd = new SqlCommand(sCmd, Con);

            SqlDataReader DR = Cmd.ExecuteReader(CommandBehavior.CloseConnection);

            if (DR.Read())
            {
                ui = new Definitions.UVMSUser();

                // The password placeholder "none" is tested before decoding, and the secret word's
                // after decoding. Swapping '@' back to '=' restores Base64 padding before
                // FromBase64.
                ui.sPwd = DR.GetString(1);
                if (ui.sPwd == "none")
                    ui.sPwd = "";
                ui.sPwd = Base64StringConverter.FromBase64(ui.sPwd.Replace('@', '='));

                ui.sOrgName = DR.GetString(2);
                if (ui.sOrgName == "none")
                    ui.sOrgName = "";

                ui.sFirstName = DR.GetString(3);
                ui.sLastName = DR.GetString(4);
                ui.sEMail = DR.GetString(5);

                ui.sSecretWord = DR.GetString(6);
                ui.sSecretWord = Base64StringConverter.FromBase64(ui.sSecretWord.Replace('@', '='));
                if (ui.sSecretWord == "none")
                    ui.sSecretWord = "";

                ui.sInfo = DR.GetString(7);
                if (ui.sInfo == "none")
                    ui.sInfo = "";

                // User type comes from column 8 and owner from column 9, as in GetUser.
                ui.usertype = (Definitions.UserType)DR.GetInt16(8);
                ui.sOwner = DR.GetString(9);

                ui.sURL = DR.GetString(10);
                if (ui.sURL == "none")
                    ui.sURL = "";
            }

            DR.Close();
        }
        catch (Exception ex)
        {
            System.Diagnostics.EventLog.WriteEntry(@"uVMS", ex.Message);
        }
        return ui;
    }

    /// <summary>
    /// Determines whether user already exists - used at registration
    /// </summary>
    /// <param name="Application">ASP.NET Application state variable</param>
    /// <param name="sUsername">Username</param>
    public static bool UserExists(HttpApplicationState Application, string sUsername)
    {
        // Also stays false when the query throws, so a database error reads as "not found".
        bool bFound = false;
        try
        {
            SqlConnection Con = new SqlConnection();
            Con.ConnectionString = Application["ConnectionString"].ToString();
            Con.Open();

            string sCmd = @"SELECT * from Users WHERE Username = N'" + sUsername.Replace("'", "''") + "'";
            SqlCommand Cmd = new SqlCommand(sCmd, Con);

            SqlDataReader DR = Cmd.ExecuteReader(CommandBehavior.CloseConnection);

            if (DR.Read())
            {
                bFound = true;
            }

            DR.Close();
        }
        catch (Exception ex)
        {
            System.Diagnostics.EventLog.WriteEntry(@"uVMS", ex.Message);
        }

        return bFound;
    }

    /// <summary>
    /// Gets group folders - used at group addition and modification
    /// </summary>
    /// <param name="Application">ASP.NET Application state variable</param>
    /// <param name="sOperator">Operator username</param>
    /// <param name="sGroup">Group name</param>
    /// <param name="sArchFolder">archival path</param>
    /// <param name="sVirtFolder">virtual folder name</param>
    public static void GetFolders(HttpApplicationState Application, string sOperator, string sGroup, out string sArchFolder, out string sVirtFolder)
    {
        // Both outputs stay empty when no group matches. Errors propagate to the caller.
        sArchFolder = "";
        sVirtFolder = "";

        try
        {
            SqlConnection Con = new SqlConnection();
            Con.ConnectionString = Application["ConnectionString"].ToString();
            Con.Open();

            string sCmd = @"SELECT * from Groups WHERE Owner = N'" + sOperator.Replace("'", "''") + "' AND GroupName = N'" + sGroup.Replace("'", "''") + "'";
            SqlCommand Cmd = new SqlCommand(sCmd, Con);

            SqlDataReader DR = Cmd.ExecuteReader(CommandBehavior.CloseConnection);

            if (DR.Read())
            {
                // Column 3 is read as the archival folder and column 4 as the virtual folder;
                // GetVirtualFolder reads the same column 4.
                sArchFolder = DR.GetString(3);
                sVirtFolder = DR.GetString(4);
            }

            DR.Close();
        }
        catch
        {
            throw;
        }
    }

    /// <summary>
    /// Inserts new camera info to database
    /// </summary>
    /// <param name="Application">ASP.NET Application state variable</param>
    /// <param name="sOperator">Operator username</param>
    /// <param name="sGroup">Group name</param>
    /// <param name="sAlias">camera alias</param>
    /// <param name="sName">camera name</param>
    /// <param name="Vis">visibility level</param>
    /// <param name="sCamSettings">camera settings</param>
    /// <param name="sPTZ">PTZ URL</param>
    /// <param name="PlayerType">inherited PlayerType for streams</param>
    public static void AddNewCamera(HttpApplicationState Application, string sOperator, string sGroup, string sAlias, string sName, Definitions.VisibilityLevels Vis, string sCamSettings, string sPTZ, Definitions.PlayerType PlayerType)
    {
        try
        {
            // Group and name are cut to 50 characters, settings to 250 and PTZ to 100. Alias and
            // operator are inserted as given.
            if (sGroup.Length > 50)
                sGroup = sGroup.Substring(0, 50);
            if (sName.Length > 50)
                sName = sName.Substring(0, 50);
            if (sCamSettings.Length > 250)
                sCamSettings = sCamSettings.Substring(0, 250);
            if (sPTZ.Length > 100)
                sPTZ = sPTZ.Substring(0, 100);

            SqlConnection Con = new SqlConnection();
            Con.ConnectionString = Application["ConnectionString"].ToString();
            Con.Open();

            try
            {
                // Visibility and player type are written as their Int16 numbers; the string values
                // are quoted as N'' literals.
                string sCmd = "INSERT INTO Cameras (CameraAlias, Owner, CameraName, CameraSettings, GroupName, VisibilityLevel, PTZLink, PlayerType) VALUES (N'" + sAlias.Replace("'", "''") + "', N'" + sOperator.Replace("'", "''") + "', N'" + sName.Replace("'", "''") + "', N'" + sCamSettings.Replace("'", "''") + "', N'" + sGroup.Replace("'", "''") + "', " + (Int16)Vis + ", N'" + sPTZ.Replace("'", "''") + "', " + ((Int16)PlayerType).ToString() + ")";
                SqlCommand Cmd = new SqlCommand(sCmd, Con);

                // Any affected-row count other than 1 becomes an exception. The inner catch closes
                // the connection before every rethrow, and the outer catch passes the exception on
                // unchanged.
                if (Cmd.ExecuteNonQuery() != 1)
                {
                    throw new Exception("Unable to insert to Cameras table");
                }
            }
            catch
            {
                Con.Close();
                throw;
            }

            Con.Close();
        }
        catch
        {
            throw;
        }
    }

    /// <summary>
    /// Updates camera info for an operator
    /// </summary>
    /// <param name="Application">ASP.NET Application state variable</param>
    /// <param name="sAlias">camera alias</param>
    /// <param name="sName">camera name</param>
    /// <param name="sCamSettings">camera settings</param>
    /// <param name="Vis">visibility level</param>
    /// <param name="sPTZ">PTZ URL</param>
    /// <param name="PlayerType">inherited PlayerType for streams</param>
    public static void UpdateCamera(HttpApplicationState Application, string sAlias, string sName, string sCamSettings, Definitions.VisibilityLevels Vis, string sPTZ, Definitions.PlayerType PlayerType)
    {
        try
        {
            // Truncation limits match AddNewCamera. The row is found by alias alone, and owner and
            // group are not changed; UpdateCameraNewGroupName moves a camera between groups.
            if (sName.Length > 50)
                sName = sName.Substring(0, 50);
            if (sCamSettings.Length > 250)
                sCamSettings = sCamSettings.Substring(0, 250);
            if (sPTZ.Length > 100)
                sPTZ = sPTZ.Substring(0, 100);

            SqlConnection Con = new SqlConnection();
            Con.ConnectionString = Application["ConnectionString"].ToString();
            Con.Open();

            try
            {
                string sCmd = "Update Cameras Set CameraName = N'" + sName.Replace("'", "''") + "', CameraSettings = N'" + sCamSettings.Replace("'", "''") + "', PTZLink = N'" + sPTZ.Replace("'", "''") + "', VisibilityLevel = " + (Int16)Vis + ", PlayerType = " + ((Int16)PlayerType).ToString() + " WHERE CameraAlias = N'" + sAlias.Replace("'", "''") + "'";
                SqlCommand Cmd = new SqlCommand(sCmd, Con);

                // Zero matched rows, such as an unknown alias, raise an exception after the
                // connection is closed.
                if (Cmd.ExecuteNonQuery() == 0)
                {
                    throw new Exception("Unable to update Cameras table");
                }
            }
            catch
            {
                Con.Close();
                throw;
            }

            Con.Close();
        }
        catch
        {
            throw;
        }
    }

    /// <summary>
    /// Updates camera's group name for an operator
    /// </summary>
    /// <param name="Application">ASP.NET Application state variable</param>
    /// <param name="sAlias">camera alias</param>
    /// <param name="sNewGroupName">new group name</param>
    public static void UpdateCameraNewGroupName(HttpApplicationState Application, string sAlias, string sNewGroupName)
    {
        try
        {
            // The new group name is cut to 50 characters, the same limit AddNewCamera and
            // AddNewGroup use.
            if (sNewGroupName.Length > 50)
                sNewGroupName = sNewGroupName.Substring(0, 50);

            SqlConnection Con = new SqlConnection();
            Con.ConnectionString = Application["ConnectionString"].ToString();
            Con.Open();

            try
            {
                string sCmd = "Update Cameras Set GroupName = N'" + sNewGroupName.Replace("'", "''") + "' WHERE CameraAlias = N'" + sAlias.Replace("'", "''") + "'";
                SqlCommand Cmd = new SqlCommand(sCmd, Con);

                if (Cmd.ExecuteNonQuery() == 0)
                {
                    throw new Exception("Unable to update Cameras table");
                }
            }
            catch
            {
                Con.Close();
                throw;
            }

            Con.Close();
        }
        catch
        {
            throw;
        }
    }

    /// <summary>
    /// Deletes a camera
    /// </summary>
    /// <param name="Application">ASP.NET Application state variable</param>
    /// <param name="sAlias">camera alias</param>
    public static void DeleteCamera(HttpApplicationState Application, string sAlias)
    {
        try
        {
            SqlConnection Con = new SqlConnection();
            Con.ConnectionString = Application["ConnectionString"].ToString();
            Con.Open();

            try
            {
                // Only the Cameras row is removed. Schedule entries for the alias are handled by
                // RemoveScheduleItem.
                string sCmd = "DELETE FROM Cameras Where CameraAlias = N'" + sAlias.Replace("'", "''") + "'";
                SqlCommand Cmd = new SqlCommand(sCmd, Con);

                if (Cmd.ExecuteNonQuery() == 0)
                {
                    throw new Exception("Unable to delete from Cameras table");
                }
            }
            catch
            {
                Con.Close();
                throw;
            }

            Con.Close();
        }
        catch
        {
            throw;
        }
    }

    /// <summary>
    /// Deletes a group
    /// </summary>
    /// <param name="Application">ASP.NET Application state variable</param>
    /// <param name="sOwner">group owner</param>
    /// <param name="sGroup">group name</param>
    public static string DeleteGroup(HttpApplicationState Application, string sOwner, string sGroup)
    {
        // Returns the group's virtual folder only when no remaining group and no recording
        // reference it, otherwise "". Removing the folder itself is left to the caller.
        string sVirtToBeDeleted = "";


        try
        {
            SqlConnection Con = new SqlConnection();
            Con.ConnectionString = Application["ConnectionString"].ToString();
            Con.Open();

            try
            {
                // Get virtual folder
                string sCmd = "SELECT VirtualFolder from Groups Where GroupName = N'" + sGroup.Replace("'", "''") + "' AND Owner = N'" + sOwner.Replace("'", "''") + "'";
                SqlCommand Cmd = new SqlCommand(sCmd, Con);
                SqlDataReader DR = Cmd.ExecuteReader();
                // When no group matches, Read returns false and GetString throws, so deleting an
                // unknown group raises an exception to the caller.
                DR.Read();
                string sVirt = DR.GetString(0);
                // The reader is closed before the delete because the same connection runs the next
                // command.
                DR.Close();


                // Delete it in the Groups
                sCmd = "DELETE FROM Groups Where GroupName = N'" + sGroup.Replace("'", "''") + "' AND Owner = N'" + sOwner.Replace("'", "''") + "'";
                Cmd = new SqlCommand(sCmd, Con);
                if (Cmd.ExecuteNonQuery() == 0)
                {
                    throw new Exception("Unable to delete from Groups table");
                }


                // The count runs after the delete, so 0 means no other group shares the folder.
                // For example, with two groups on folder V, deleting the first leaves a count of 1
                // and returns "".
                sCmd = "Select Count(*) from Groups Where VirtualFolder = N'" + sVirt.Replace("'", "''") + "'";
                Cmd = new SqlCommand(sCmd, Con);
                int nExists = (Int32)Cmd.ExecuteScalar();
                if (nExists == 0)
                {
                    // Delete recordings if there is not a single group to share this virtual folder
                    sCmd = "Select TOP 1 RecordingID from Recordings Where VirtualFolder = N'" + sVirt.Replace("'", "''") + "'";
                    // TOP 1 is enough, since any single recording in the folder keeps it.
                    Cmd = new SqlCommand(sCmd, Con);
                    DR = Cmd.ExecuteReader();
                    if (!DR.Read())
                    {
                        // Entry not in Recordings folder - finally ready to delete that virtual folder
                        sVirtToBeDeleted = sVirt;
                    }
                    DR.Close();
                }
            }
            catch
            {
                Con.Close();
                throw;
            }

            Con.Close();
        }
        catch
        {
            throw;
        }


        return sVirtToBeDeleted;
    }

    /// <summary>
    /// Updates group properties
    /// </summary>
    /// <param name="Application">ASP.NET Application state variable</param>
    /// <param name="sOwner">group owner</param>
    /// <param name="sNewGroupName">new group name</param>
    /// <param name="sOldGroupName">group name</param>
    /// <param name="sURL">group URL</param>
    /// <param name="Vis">visibility level</param>
    /// <param name="PlayerType">inherited PlayerType for streams</param>
    public static void UpdateGroup(HttpApplicationState Application, string sOwner, string sNewGroupName, string sOldGroupName, string sURL, Definitions.VisibilityLevels Vis, Definitions.PlayerType PlayerType)
    {
        try
        {
            // Changes the name, URL, level and player type of the group found by owner and old
            // name; the new name is cut to 50 characters and the URL to 100. Only the Groups table
            // is touched, so camera rows keep their GroupName.
            if (sNewGroupName.Length > 50)
                sNewGroupName = sNewGroupName.Substring(0, 50);
            if (sURL.Length > 100)
                sURL = sURL.Substring(0, 100);

            SqlConnection Con = new SqlConnection();
            Con.ConnectionString = Application["ConnectionString"].ToString();
            Con.Open();

            try
            {
                string sCmd = "Update Groups Set GroupName = N'" + sNewGroupName.Replace("'", "''") + "', URL = N'" + sURL.Replace("'", "''") + "', VisibilityLevel = " + (Int16)Vis + ", PlayerType = " + ((Int16)PlayerType).ToString() + " WHERE Owner = N'" + sOwner.Replace("'", "''") + "' AND GroupName = N'" + sOldGroupName.Replace("'", "''") + "'";
                SqlCommand Cmd = new SqlCommand(sCmd, Con);

                if (Cmd.ExecuteNonQuery() == 0)
                {
                    throw new Exception("Unable to update Groups table");
                }
            }
            catch
            {
                Con.Close();
                throw;
            }

            Con.Close();
        }
        catch
        {
            throw;
        }
    }

    /// <summary>
    /// Updates group properties
    /// </summary>
    /// <param name="Application">ASP.NET Application state variable</param>
    /// <param name="sOwner">group owner</param>
    /// <param name="sNewGroupName">new group name</param>
    /// <param name="sOldGroupName">group name</param>
    /// <param name="sArchPath">archival path</param>
    /// <param name="sVirtFolder">virtual folder name</param>
    public static void UpdateGroup(HttpApplicationState Application, string sOwner, string sNewGroupName, string sOldGroupName, string sArchPath, string sVirtFolder)
    {
        try
        {
            // This overload changes name, archival root and virtual folder; only the new name is
            // cut to 50 characters.
            if (sNewGroupName.Length > 50)
                sNewGroupName = sNewGroupName.Substring(0, 50);

            SqlConnection Con = new SqlConnection();
            Con.ConnectionString = Application["ConnectionString"].ToString();
            Con.Open();

            try
            {
                string sCmd = "Update Groups Set GroupName = N'" + sNewGroupName.Replace("'", "''") + "', ArchivalRoot = N'" + sArchPath.Replace("'", "''") + "', VirtualFolder = N'" + sVirtFolder.Replace("'", "''") + "' WHERE Owner = N'" + sOwner.Replace("'", "''") + "' AND GroupName = N'" + sOldGroupName.Replace("'", "''") + "'";
                SqlCommand Cmd = new SqlCommand(sCmd, Con);

                if (Cmd.ExecuteNonQuery() == 0)
                {
                    throw new Exception("Unable to update Groups table");
                }
            }
            catch
            {
                Con.Close();
                throw;
            }

            Con.Close();
        }
        catch
        {
            throw;
        }
    }

    /// <summary>
    /// Gets virtual folder name used for another group - returns "" if not found
    /// </summary>
    /// <param name="Application">ASP.NET Application state variable</param>
    /// <param name="sArchPath">archival path</param>
    public static string GetVirtualFolder(HttpApplicationState Application, string sArchPath)
    {
        // Returns the VirtualFolder (column 4) of the first group whose ArchivalRoot equals
        // sArchPath, or "" when none does. Errors propagate.
        string sResult = "";

        try
        {
            SqlConnection Con = new SqlConnection();
            Con.ConnectionString = Application["ConnectionString"].ToString();
            Con.Open();

            string sCmd = @"SELECT * from Groups WHERE ArchivalRoot = N'" + sArchPath.Replace("'", "''") + "'";
            SqlCommand Cmd = new SqlCommand(sCmd, Con);

            SqlDataReader DR = Cmd.ExecuteReader(CommandBehavior.CloseConnection);

            if (DR.Read())
            {
                sResult = DR.GetString(4);
            }

            DR.Close();
        }
        catch
        {
            throw;
        }

        return sResult;
    }

    /// <summary>
    /// Adds a new group
    /// </summary>
    /// <param name="Application">ASP.NET Application state variable</param>
    /// <param name="sOperator">operator</param>
    /// <param name="sGroup">group name</param>
    /// <param name="sURL">group URL</param>
    /// <param name="Vis">visibility level</param>
    /// <param name="sVirtFolder">virtual folder name</param>
    /// <param name="sArchPath">archival path</param>
    /// <param name="PlayerType">inherited PlayerType for streams</param>
    public static void AddNewGroup(HttpApplicationState Application, string sOperator, string sGroup, string sURL, Definitions.VisibilityLevels Vis, string sVirtFolder, string sArchPath, Definitions.PlayerType PlayerType)
    {
        try
        {
            // The group name is cut to 50 characters and the URL to 100; the archival path and
            // virtual folder go in as given.
            if (sGroup.Length > 50)
                sGroup = sGroup.Substring(0, 50);
            if (sURL.Length > 100)
                sURL = sURL.Substring(0, 100);

            SqlConnection Con = new SqlConnection();
            Con.ConnectionString = Application["ConnectionString"].ToString();
            Con.Open();

            try
            {
                string sCmd = "INSERT INTO Groups (GroupName, Owner, VisibilityLevel, ArchivalRoot, VirtualFolder, URL, PlayerType) VALUES (N'" + sGroup.Replace("'", "''") + "', N'" + sOperator.Replace("'", "''") + "', " + (Int16)Vis + ", N'" + sArchPath.Replace("'", "''") + "', N'" + sVirtFolder.Replace("'", "''") + "', N'" + sURL.Replace("'", "''") + "', " + ((Int16)PlayerType).ToString() + ")";
                SqlCommand Cmd = new SqlCommand(sCmd, Con);

                // Any count other than one inserted row raises an exception after the connection
                // is closed.
                if (Cmd.ExecuteNonQuery() != 1)
                {
                    throw new Exception("Unable to insert to Groups table");
                }
            }
            catch
            {
                Con.Close();
                throw;
            }

            Con.Close();
        }
        catch
        {
            throw;
        }
    }

    /// <summary>
    /// Adds a new recording
    /// </summary>
    /// <param name="Application">ASP.NET Application state variable</param>
    /// <param name="sRecName">recording name</param>
    /// <param name="sOwner">camera owner</param>
    /// <param name="sOperator">operator - same as camera owner if no delegation used</param>
    /// <param name="sGroup">group name</param>
    /// <param name="sName">camera name</param>
    /// <param name="sVirtFolder">virtual folder name</param>
    /// <param name="sFilename">file name</param>
    /// <param name="Vis">visibility level</param>
    /// <param name="StartTime">recording start time</param>
    /// <param name="sM1">Metadata1 string</param>
    /// <param name="sM2">Metadata2 string</param>
    /// <param name="sM3">Metadata3 string</param>
    /// <param name="sM4">Metadata4 string</param>
    /// <param name="sM5">Metadata5 string</param>
    /// <param name="PlayerType">inherited PlayerType for streams</param>
    public static void AddRecording(HttpApplicationState Application, string sRecName, string sOwner, string sOperator, string sGroup, string sName, string sVirtFolder, string sFilename, Definitions.VisibilityLevels Vis, DateTime StartTime, string sM1, string sM2, string sM3, string sM4, string sM5, Definitions.PlayerType PlayerType)
    {
        try
        {
            // The recording name and the five metadata strings are cut to 50 characters; all other
            // strings go in as given.
            if (sRecName.Length > 50)
                sRecName = sRecName.Substring(0, 50);

            if (sM1.Length > 50)
                sM1 = sM1.Substring(0, 50);
            if (sM2.Length > 50)
                sM2 = sM2.Substring(0, 50);
            if (sM3.Length > 50)
                sM3 = sM3.Substring(0, 50);
            if (sM4.Length > 50)
                sM4 = sM4.Substring(0, 50);
            if (sM5.Length > 50)
                sM5 = sM5.Substring(0, 50);

            SqlConnection Con = new SqlConnection();
            Con.ConnectionString = Application["ConnectionString"].ToString();
            Con.Open();

            try
            {                
                // TimeStart is the StartTime argument bound through @T1, and TimeEnd is the moment
                // of insertion bound through @T2. Every other value is concatenated into the text.
                string sCmd = "INSERT INTO Recordings (RecordingName, CameraOwner, Operator, CameraName, GroupName, VirtualFolder, FileName, VisibilityLevel, TimeStart, TimeEnd, Metadata1, Metadata2, Metadata3, Metadata4, Metadata5, PlayerType) VALUES (N'" + sRecName.Replace("'", "''") + "', N'" + sOwner.Replace("'", "''") + "', N'" + sOperator.Replace("'", "''") + "', N'" + sName.Replace("'", "''") + "', N'" + sGroup.Replace("'", "''") + "', N'" + sVirtFolder.Replace("'", "''") + "', N'" + sFilename.Replace("'", "''") + "', " + (Int16)Vis + ", @T1, @T2" 
                + ", N'" + sM1.Replace("'", "''") + "', N'" + sM2.Replace("'", "''") + "'" + ", N'" + sM3.Replace("'", "''") + "'" + ", N'" + sM4.Replace("'", "''") + "'" + ", N'" + sM5.Replace("'", "''") + "'"
                + ", " + ((Int16)PlayerType).ToString() + ")";//Add Metadata fields
                SqlCommand Cmd = new SqlCommand(sCmd, Con);


                SqlParameter oparam1 = new SqlParameter("@T1", SqlDbType.DateTime);
                oparam1.Value = StartTime;

                SqlParameter oparam2 = new SqlParameter("@T2", SqlDbType.DateTime);
                oparam2.Value = System.DateTime.Now;

                Cmd.Parameters.Add(oparam1);
                Cmd.Parameters.Add(oparam2);


                if (Cmd.ExecuteNonQuery() != 1)
                {
                    throw new Exception("Unable to insert to Recordings table");
                }
            }
            catch
            {
                Con.Close();
                throw;
            }

            Con.Close();
        }
        catch (Exception ex)
        {
            // Unlike most write methods here, this one both logs the message and rethrows.
            System.Diagnostics.EventLog.WriteEntry(@"uVMS", ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Gets all cameras for the specific operator
    /// </summary>
    /// <param name="Application">ASP.NET Application state variable</param>
    /// <param name="sOperator">operator</param>
    /// <param name="sGroup">group name</param>
    /// <param name="GroupVis">group visibility</param>
    public static List<Definitions.CameraBaseData> GetGroupCameras(HttpApplicationState Application, string sOperator, string sGroup, Definitions.VisibilityLevels GroupVis)
    {
        // Returns alias, name and resolved visibility for each camera of one operator's group.
        List<Definitions.CameraBaseData> modCameras = new List<Definitions.CameraBaseData>();

        try
        {
            SqlConnection Con = new SqlConnection();
            Con.ConnectionString = Application["ConnectionString"].ToString();
            Con.Open();

            string sCmd = @"SELECT * from Cameras WHERE Owner = N'" + sOperator.Replace("'", "''") + "' AND GroupName = N'" + sGroup.Replace("'", "''") + "'";
            SqlCommand Cmd = new SqlCommand(sCmd, Con);

            SqlDataReader DR = Cmd.ExecuteReader(CommandBehavior.CloseConnection);

            while (DR.Read())
            {
                Definitions.CameraBaseData cb = new Definitions.CameraBaseData();

                cb.sAlias = DR.GetString(0);
                cb.sName = DR.GetString(2);
                // A camera that inherits its level is given GroupVis. Passing InheritFromGroup, as
                // DecreaseOwnedCameras does, leaves such cameras unresolved.
                cb.Vis = (Definitions.VisibilityLevels)DR.GetInt16(5);
                if (cb.Vis == Definitions.VisibilityLevels.InheritFromGroup)
                    cb.Vis = GroupVis;

                modCameras.Add(cb);
            }

            DR.Close();
        }
        catch (Exception ex)
        {
            // Logs and then rethrows, so callers see every failure.
            System.Diagnostics.EventLog.WriteEntry("uVMS", ex.Message);
            throw;
        }

        return modCameras;
    }

    /// <summary>
    /// Gets total number of cameras
    /// </summary>
    /// <param name="Application">ASP.NET Application state variable</param>
    public static int GetTotalCameras(HttpApplicationState Application)
    {
        int nCount = 0;

        try
        {
            SqlConnection Con = new SqlConnection();
            Con.ConnectionString = Application["ConnectionString"].ToString();
            Con.Open();

            try
            {
                string sCmd = "Select Count(*) from Cameras";
                SqlCommand Cmd = new SqlCommand(sCmd, Con);
                // COUNT(*) returns an int; errors propagate after the connection is closed.
                nCount = (Int32)Cmd.ExecuteScalar();
            }
            catch
            {
                Con.Close();
                throw;
            }

            Con.Close();
        }
        catch
        {
            throw;
        }

        return nCount;
    }
    
    /// <summary>
    /// Gets all groups belonging to specific operator
    /// </summary>
    /// <param name="Application">ASP.NET Application state variable</param>
    /// <param name="sOperator">operator</param>
    public static List<string> GetOperatorGroups(HttpApplicationState Application, string sOperator)
    {
        // Returns group names in database order; logs and rethrows on error.
        List<string> modGroups = new List<string>();

        try
        {
            SqlConnection Con = new SqlConnection();
            Con.ConnectionString = Application["ConnectionString"].ToString();
            Con.Open();

            string sCmd = @"SELECT GroupName from Groups WHERE Owner = N'" + sOperator.Replace("'", "''") + "'";
            SqlCommand Cmd = new SqlCommand(sCmd, Con);

            SqlDataReader DR = Cmd.ExecuteReader(CommandBehavior.CloseConnection);

            while (DR.Read())
            {
                modGroups.Add(DR.GetString(0));
            }

            DR.Close();

        }
        catch (Exception ex)
        {
            System.Diagnostics.EventLog.WriteEntry("uVMS", ex.Message);
            throw;
        }

        return modGroups;
    }

    /// <summary>
    /// Gets all files older than specified time
    /// </summary>
    /// <param name="Application">ASP.NET Application state variable</param>
    /// <param name="sTime">time in dd/mm/yyyy format</param>
    public static List<Definitions.RecFile> GetFilesOlderThan(HttpApplicationState Application, string sTime)
    {
        // Returns ID and file name of every recording that started before the given day.
        List<Definitions.RecFile> modFiles = new List<Definitions.RecFile>();

        DateTime dt = DateTime.Now;
        try
        {
            char[] dateSeparators = { '/' };
            // sTime is split on '/' with empty parts dropped and read as day, month, year. Fewer
            // than three parts or an invalid date returns the empty list without querying.
            string[] vtime = sTime.Split(dateSeparators, StringSplitOptions.RemoveEmptyEntries);
            dt = new DateTime(Convert.ToInt32(vtime[2]), Convert.ToInt32(vtime[1]), Convert.ToInt32(vtime[0]));
        }
        catch
        {
            return modFiles;
        }

        try
        {
            SqlConnection Con = new SqlConnection();
            Con.ConnectionString = Application["ConnectionString"].ToString();
            Con.Open();

            // Because the cutoff is midnight at the start of that day, recordings from that day
            // itself are not included.
            string sCmd = @"SELECT RecordingID, FileName from Recordings WHERE TimeStart < @Time";
            SqlCommand Cmd = new SqlCommand(sCmd, Con);
            
            SqlParameter oparam = new SqlParameter("@Time", SqlDbType.DateTime);
            oparam.Value = dt;

            Cmd.Parameters.Add(oparam);


            SqlDataReader DR = Cmd.ExecuteReader(CommandBehavior.CloseConnection);

            while (DR.Read())
            {
                Definitions.RecFile rf = new Definitions.RecFile();

                rf.nID = DR.GetInt32(0);
                rf.sFileName = DR.GetString(1);

                modFiles.Add(rf);
            }

            DR.Close();

        }
        catch (Exception ex)
        {
            // Errors are logged and the list read so far is returned.
            System.Diagnostics.EventLog.WriteEntry("uVMS", ex.Message);
        }

        return modFiles;
    }

    /// <summary>
    /// Gets all files for the specific operator
    /// </summary>
    /// <param name="Application">ASP.NET Application state variable</param>
    /// <param name="sOperator">operator</param>
    public static List<Definitions.RecFile> GetOperatorFiles(HttpApplicationState Application, string sOperator)
    {
        List<Definitions.RecFile> modFiles = new List<Definitions.RecFile>();

        try
        {
            SqlConnection Con = new SqlConnection();
            Con.ConnectionString = Application["ConnectionString"].ToString();
            Con.Open();

            // Matches on CameraOwner, so recordings this user made of cameras owned by someone
            // else are not included.
            string sCmd = @"SELECT RecordingID, FileName from Recordings WHERE CameraOwner = N'" + sOperator.Replace("'", "''") + "'";
            SqlCommand Cmd = new SqlCommand(sCmd, Con);

            SqlDataReader DR = Cmd.ExecuteReader(CommandBehavior.CloseConnection);

            while (DR.Read())
            {
                Definitions.RecFile rf = new Definitions.RecFile();

                rf.nID = DR.GetInt32(0);
                rf.sFileName = DR.GetString(1);

                modFiles.Add(rf);
            }

            DR.Close();

        }
        catch (Exception ex)
        {
            System.Diagnostics.EventLog.WriteEntry("uVMS", ex.Message);
        }

        return modFiles;
    }

    /// <summary>
    /// Gets recordings - main part of recording search tool
    /// </summary>
    /// <param name="Application">ASP.NET Application state variable</param>
    /// <param name="Session">ASP.NET Session state variable</param>
    /// <param name="sRecording">recording name</param>
    /// <param name="sOperator">operator</param>
    /// <param name="sGroup">group name</param>
    /// <param name="sCamera">camera name</param>
    /// <param name="sTime1">start time dd/mm/yyyy format; could be " " if any</param>
    /// <param name="sTime2">end time dd/mm/yyyy format; could be " " if any</param>
    /// <param name="sMeta1">Metadata1 string</param>
    /// <param name="sMeta2">Metadata2 string</param>
    /// <param name="sMeta3">Metadata3 string</param>
    /// <param name="sMeta4">Metadata4 string</param>
    /// <param name="sMeta5">Metadata5 string</param>
    /// <param name="usertype">user's type</param>
    /// <param name="sUserName">user's username</param>
    /// <param name="sUserOwner">user's owner</param>
    public static string GetRecordings(HttpApplicationState Application, HttpSessionState Session, string sRecording, string sOperator, string sGroup, string sCamera, string sTime1, string sTime2,
        string sMeta1, string sMeta2, string sMeta3, string sMeta4, string sMeta5,
        Definitions.UserType usertype, string sUserName, string sUserOwner)
    {
        // Returns "" when no criterion is given or when an error occurs.
        string sResults = "";

        //time
        char[] dateSeparators = { '/' };
        try
        {
            // A single space " " in any criterion means "any". A date that fails to parse is reset
            // to " " and silently dropped from the search.
            DateTime time1 = DateTime.Now;
            try
            {
                if (sTime1 != " ")
                {
                    string[] vtime = sTime1.Split(dateSeparators, StringSplitOptions.RemoveEmptyEntries);
                    time1 = new DateTime(Convert.ToInt32(vtime[2]), Convert.ToInt32(vtime[1]), Convert.ToInt32(vtime[0]));
                }
            }
            catch
            {
                sTime1 = " ";
            }

            DateTime time2 = DateTime.Now;
            try
            {
                if (sTime2 != " ")
                {
                    string[] vtime = sTime2.Split(dateSeparators, StringSplitOptions.RemoveEmptyEntries);
                    // The end date gets 23:59:59, so recordings ending at any time on that day
                    // still match.
                    time2 = new DateTime(Convert.ToInt32(vtime[2]), Convert.ToInt32(vtime[1]), Convert.ToInt32(vtime[0]), 23, 59, 59);
                }
            }
            catch
            {
                sTime2 = " ";
            }


            //translated strings
            MultiLang mLang = (MultiLang)Application["LanguageManager"];

            
            //base criteria
            string sCmd = "";
            // Each active criterion adds an AND clause. Text values are matched exactly, not as
            // patterns.
            if (sRecording != " ")
                sCmd += " AND RecordingName = N'" + sRecording.Replace("'", "''") + "'";
            if (sOperator != " ")
                sCmd += " AND Operator = N'" + sOperator.Replace("'", "''") + "'";
            if (sGroup != " ")
                sCmd += " AND GroupName = N'" + sGroup.Replace("'", "''") + "'";
            if (sCamera != " ")
                sCmd += " AND CameraName = N'" + sCamera.Replace("'", "''") + "'";
            if (sTime1 != " ")
                sCmd += " AND TimeStart >= @Time1";
            if (sTime2 != " ")
                sCmd += " AND TimeEnd <= @Time2";
            if (sMeta1 != " ")
                sCmd += " AND Metadata1 = N'" + sMeta1.Replace("'", "''") + "'";
            if (sMeta2 != " ")
                sCmd += " AND Metadata2 = N'" + sMeta2.Replace("'", "''") + "'";
            if (sMeta3 != " ")
                sCmd += " AND Metadata3 = N'" + sMeta3.Replace("'", "''") + "'";
            if (sMeta4 != " ")
                sCmd += " AND Metadata4 = N'" + sMeta4.Replace("'", "''") + "'";
            if (sMeta5 != " ")
                sCmd += " AND Metadata5 = N'" + sMeta5.Replace("'", "''") + "'";


            // The visibility clause is added only after this test, so it cannot turn an empty
            // search into a search for all recordings.
            if (sCmd == "")//don't accept a search-all request
                return sResults;



            //visibility filtering
            if ((usertype == Definitions.UserType.PublicViewer) || (usertype == Definitions.UserType.RegisteredCamera))
            {
                //public viewers - only public
                //registered cameras - public only as well

                sCmd += @" AND VisibilityLevel = 2";//Public
            }
            else if ((usertype == Definitions.UserType.SimpleOperator) || (usertype == Definitions.UserType.OperatorRecorder))
            {
                //operators - public, operators, global registered users, own and admin recordings
                sCmd += @" AND ( ((VisibilityLevel = 2) OR (VisibilityLevel = 3) OR (VisibilityLevel = 5) OR (CameraOwner = N'" + sUserName.Replace("'", "''") + @"') OR (CameraOwner = N'admin')) )";
            }
            else if ((usertype == Definitions.UserType.RegisteredViewer) || (usertype == Definitions.UserType.RegisteredViewerAndCamera))
            {
                // With owner "admin", registered viewers see levels 2, 4 and 5 from every owner;
                // otherwise level 2 plus levels 4 and 5 of their own owner. A user type outside
                // the three branches gets no visibility clause at all.
                if (sUserOwner == "admin")
                {
                    sCmd += @" AND ( ((VisibilityLevel = 2) OR (VisibilityLevel = 4) OR (VisibilityLevel = 5)) )";
                }
                else
                {
                    sCmd += @" AND ( ((VisibilityLevel = 2) OR ((CameraOwner = N'" + sUserOwner.Replace("'", "''") + @"') AND ((VisibilityLevel = 4) OR (VisibilityLevel = 5)))) )";
                }
            }


            //data download
            SqlConnection Con = new SqlConnection();
            // The two lookup maps are read on this connection before the search reader opens on
            // it.
            Con.ConnectionString = Application["ConnectionString"].ToString();
            Con.Open();

            Dictionary<GroupID, GroupAttributes> attrMap = GetGroupsAttributes(Con);
            Dictionary<string, Definitions.UVMSUser> cameraOwnersMap = GetOperatorInfoList(Con);


            
            // WHERE 1 = 1 lets every criterion begin with AND. At most 500 rows come back, with no
            // ORDER BY.
            string sMainCmd = "SELECT TOP 500 * from Recordings WHERE 1 = 1" + sCmd;
            SqlCommand Cmd = new SqlCommand(sMainCmd, Con);

            // Both time parameters are attached whether or not the text references them.
            SqlParameter oparam1 = new SqlParameter("@Time1", SqlDbType.DateTime);
            oparam1.Value = time1;

            SqlParameter oparam2 = new SqlParameter("@Time2", SqlDbType.DateTime);
            oparam2.Value = time2;

            Cmd.Parameters.Add(oparam1);
            Cmd.Parameters.Add(oparam2);

            SqlDataReader DR = Cmd.ExecuteReader(CommandBehavior.CloseConnection);


            while (DR.Read())
            {
                // Columns are read by position: 0 ID, 1 shown file name, 3 camera, 4 operator, 5
                // group, 6 virtual folder, 7 stored file, 8 visibility, 9 start time, 11 to 15
                // metadata, 16 player type.
                int nID = DR.GetInt32(0);
                string sFileName = DR.GetString(1);
                string sOper = DR.GetString(4);
                string sGroupName = DR.GetString(5);
                string sCamName = DR.GetString(3);
                string sVirtFolder = DR.GetString(6);
                string sFile = DR.GetString(7);
                Definitions.VisibilityLevels vis = (Definitions.VisibilityLevels)DR.GetInt16(8);
                DateTime dt = DR.GetDateTime(9);
                string sTime = dt.ToString();
                string strMeta1 = DR.GetString(11);
                string strMeta2 = DR.GetString(12);
                string strMeta3 = DR.GetString(13);
                string strMeta4 = DR.GetString(14);
                string strMeta5 = DR.GetString(15);
                Definitions.PlayerType playerType = (Definitions.PlayerType)DR.GetInt16(16);

                //Metadata text
                string strMetaText = "";
                // Each trimmed, non-empty metadata value adds its translated label, ": ", the
                // value and <br>, and the last <br> is cut afterwards. With only Metadata2 set to
                // "north", the text is the Field2 label followed by ": north".
                if (strMeta1.Trim() != "")
                    strMetaText += mLang.GetString("IDS_FIELD1", Session["Language"].ToString(), "Field1") + ": " + strMeta1.Trim() + "<br>";
                if (strMeta2.Trim() != "")
                    strMetaText += mLang.GetString("IDS_FIELD2", Session["Language"].ToString(), "Field2") + ": " + strMeta2.Trim() + "<br>";
                if (strMeta3.Trim() != "")
                    strMetaText += mLang.GetString("IDS_FIELD3", Session["Language"].ToString(), "Field3") + ": " + strMeta3.Trim() + "<br>";
                if (strMeta4.Trim() != "")
                    strMetaText += mLang.GetString("IDS_FIELD4", Session["Language"].ToString(), "Field4") + ": " + strMeta4.Trim() + "<br>";
                if (strMeta5.Trim() != "")
                    strMetaText += mLang.GetString("IDS_FIELD5", Session["Language"].ToString(), "Field5") + ": " + strMeta5.Trim() + "<br>";
                if (strMetaText != "")
                    strMetaText = strMetaText.Substring(0, strMetaText.Length - 4);


                //operator
                string sOperator1 = sOper;
                string sOperURL = "";
                // Operator and group names become links as in the feed methods, using the maps
                // read above.
                if (cameraOwnersMap.ContainsKey(sOper))
                {
                    sOperURL = cameraOwnersMap[sOper].sURL;
                }
                sOperURL = sOperURL.Trim();
                if (sOperURL != "")
                {
                    sOperURL = sOperURL.Replace("'", ""); ;
                    if ((sOperURL.IndexOf("http://") != 0) && (sOperURL.IndexOf("https://") != 0))
                        sOperURL = "http://" + sOperURL;
                    sOperator1 = "<a href=\"" + HttpUtility.HtmlAttributeEncode(sOperURL) + "\" target=\"oper\">" + HttpUtility.HtmlEncode(sOper) + "</a>";
                }


                //group
                string sGroupName1 = sGroupName;
                string sGroupURL = "";
                GroupID gr;
                gr = new GroupID();
                gr.sName = sGroupName;
                gr.sOwner = sOper;
                if (attrMap.ContainsKey(gr))
                {
                    sGroupURL = attrMap[gr].sURL;
                }
                sGroupURL = sGroupURL.Trim();
                if (sGroupURL != "")
                {
                    sGroupURL = sGroupURL.Replace("'", "");
                    if ((sGroupURL.IndexOf("http://") != 0) && (sGroupURL.IndexOf("https://") != 0))
                        sGroupURL = "http://" + sGroupURL;
                    sGroupName1 = "<a href=\"" + HttpUtility.HtmlAttributeEncode(sGroupURL) + "\" target=\"group\">" + HttpUtility.HtmlEncode(sGroupName) + "</a>";
                }



                // The record begins with operator, group and camera fields.
                sResults += sOperator1 + Definitions.m_MessageFieldSeparator[0] + sGroupName1 + Definitions.m_MessageFieldSeparator[0] + sCamName + Definitions.m_MessageFieldSeparator[0];


                string sPort = Application["MSPort"].ToString();
                string sHTTPSPort = ConfigurationManager.AppSettings["HTTPSPort"].ToString();
                bool Links2Page = (Convert.ToInt32(ConfigurationManager.AppSettings["UnrealPlayerInWebPage"].ToString()) != 1) ? true : false;
                bool bFlash = ((playerType & Definitions.PlayerType.FlashPlayer) != 0);


                //anchor tags
                string sAnchor = "";

                string proto = ((playerType & Definitions.PlayerType.UMPUnicastTCP) != 0) ? "TCP" : ((playerType & Definitions.PlayerType.UMPUnicastUDP) != 0) ? "RTP" : ((playerType & Definitions.PlayerType.UMPUnicastHTTP) != 0) ? "HTTP" : ((playerType & Definitions.PlayerType.UMPUnicastHTTPS) != 0) ? "HTTPS" : "";
                string sSIDMark = "", sSIDParam = "";
                // sSuffix picks the "_p" variant of the virtual folder for Public recordings and
                // "_s" otherwise; DecreaseOwnedCameras removes both. Non-public files also get the
                // SID markers.
                string sSuffix = "_p";
                if (vis != Definitions.VisibilityLevels.Public)
                {
                    sSIDMark = @"///SID:__SID__" + "\n";
                    sSIDParam = "&SID=1";
                    sSuffix = "_s";
                }

                //for HLS folder - converting file name rather temp alias
                int offset = sFile.IndexOf(@"127.0.0.1\uVMS_");
                // When the stored file name contains the local-host "uVMS_" marker, everything
                // before the marker is dropped; otherwise the name is used whole.
                if (offset != -1)
                {
                    sFile = sFile.Substring(offset);
                }

                //Unreal Player
                //http://10.115.1.182:60000/somefile
                //ums://HTTP(S):10.115.1.182:60000/somefile
                //or
                //ums://TCP:10.115.1.182:60000/somefile
                //or
                //ums://UDP:10.115.1.182:60000/somefile?si=9999999;mtu=1450
                if (proto != "")
                {
                    string port = sPort;
                    if (proto == "HTTPS") port = sHTTPSPort;

                    string sTemp = "";
                    if (Links2Page)
                    {
                        sTemp += "<a href=\"";
                        // A recording is addressed as virtual folder, suffix, a backslash and the
                        // file name. For example, folder V, Public, file a.mp4 gives V_p\a.mp4
                        // after the port.
                        sTemp += "ums://" + proto + @":__ServerIP__" + "\n" + @":" + port + "/" + sVirtFolder + sSuffix + @"\" + sFile + sSIDMark;
                        sTemp += "\">";
                    }
                    else
                    {
                        sTemp += "<a href=\"#\" onclick='window.open(\"ViewUMS.aspx?IP=__ServerIP__" + "\n"  // "\n" is used because of .Net issue (converts \n to <CRLF> when rendered to browser) + with "\r\n" it would happen 2 times (convert both Carriage return [\r] and Line feed [\n])
                                                                                                                  + ":" + port
                                                                                                                  + "&Protocol=" + proto
                                                                                                                  + "&File=" + sVirtFolder + sSuffix + @"\" + sFile
                        + "&Name=" + HttpUtility.UrlEncode(sFileName.Replace("'", ""))
                        + sSIDParam + "\", \"_blank\" ,\"height=600, width=800, resizable=1\"); return false;'>";
                        // The doubling applies to the whole anchor built so far. For example,
                        // V_s\a.mp4 becomes V_s\\a.mp4 inside the JavaScript string.
                        sTemp = sTemp.Replace("\\", "\\\\");//need to escape backslashes in onclick handler
                    }

                    // The link text is the shown file name followed by the player name.
                    sTemp += sFileName + " - Unreal Player</a>";

                    sAnchor += sTemp + "<br>";
                }

                //Flash
                if (bFlash)
                {
                    string sFilePrefixed = sVirtFolder + sSuffix + @"\" + sFile;
                    // For example, V_p\a.mp4 becomes V_p/a.mp4, so the doubling two steps later
                    // finds no backslash from the path itself.
                    sFilePrefixed = sFilePrefixed.Replace("\\", "/");//need to convert path to Unix format
                    string sTemp = "<a href=\"#\" onclick='window.open(\"ViewFlash.aspx?IP=__ServerIP__" + "\n"  // "\n" is used because of .Net issue (converts \n to <CRLF> when rendered to browser) + with "\r\n" it would happen 2 times (convert both Carriage return [\r] and Line feed [\n])
                                                                                                                   + ":" + sPort
                                                                                                                   + "&File=" + sFilePrefixed
                                                                                                                   + "&Name=" + HttpUtility.UrlEncode(sFileName.Replace("'", ""))
                                                                                                                   + sSIDParam
                                                                                                                   + "\", \"_blank\" ,\"height=600, width=800, resizable=1\"); return false;'>";
                    sTemp = sTemp.Replace("\\", "\\\\");//need to escape backslashes in onclick handler
                    sTemp += sFileName + " - Flash Player</a>";

                    sAnchor += sTemp + "<br>";
                }


                //Download - for administrator and owner only
                if ((sUserName == sOper) || ((sOper == "admin") && (usertype == Definitions.UserType.OperatorRecorder)))
                {
                    // Shown when the searching user is the recording's operator, or when that
                    // operator is "admin" and the searcher is an OperatorRecorder. OnFileDownload
                    // receives the numeric ID and the URL-encoded name.
                    string sTemp = "<a style=\"color:green\" href=\"#\" onclick='OnFileDownload(" + nID.ToString() + ", \"" + HttpUtility.UrlEncode(sFileName.Replace("'", "")) + "\"); return false;'>";
                    sTemp += mLang.GetString("IDS_DOWNFILE", Session["Language"].ToString(), "Download File") + "</a>";

                    sAnchor += sTemp + "<br>";
                }



                //substract the last <br>
                if (sAnchor != "")
                    sAnchor = sAnchor.Substring(0, sAnchor.Length - 4);



                // The record ends with links, start time, metadata text, ID, visibility and player
                // type as two numbers joined by a comma, and this label. A level without a case,
                // such as InheritFromGroup, gets an empty label.
                string sVisibility = "";
                switch (vis)
                {
                    case Definitions.VisibilityLevels.OperatorOwnerOnly:
                        sVisibility = mLang.GetString("IDS_VISOPONLY", Session["Language"].ToString(), "Operator Owner Only");
                        break;
                    case Definitions.VisibilityLevels.Operators:
                        sVisibility = mLang.GetString("IDS_VISALLOP", Session["Language"].ToString(), "All System Operators");
                        break;
                    case Definitions.VisibilityLevels.OperatorsAndRegisteredViewers:
                        sVisibility = mLang.GetString("IDS_VISALLOP", Session["Language"].ToString(), "All System Operators") + "<br>" + mLang.GetString("IDS_VISREGUSERS", Session["Language"].ToString(), "Registered Viewers");
                        break;
                    case Definitions.VisibilityLevels.Public:
                        sVisibility = mLang.GetString("IDS_VISPUBLIC", Session["Language"].ToString(), "Public View");
                        break;
                    case Definitions.VisibilityLevels.RegisteredViewers:
                        sVisibility = mLang.GetString("IDS_VISREGUSERS", Session["Language"].ToString(), "Registered Viewers");
                        break;
                }


                //final row content
                sResults += sAnchor + Definitions.m_MessageFieldSeparator[0] + sTime + Definitions.m_MessageFieldSeparator[0] + strMetaText + Definitions.m_MessageFieldSeparator[0] + nID + Definitions.m_MessageFieldSeparator[0] + ((Int16)vis).ToString() + "," + ((Int16)playerType).ToString() + Definitions.m_MessageFieldSeparator[0] + sVisibility + Definitions.m_MessageLineSeparator[0];
            }

            DR.Close();
        }
        catch (Exception ex)
        {
            System.Diagnostics.EventLog.WriteEntry("uVMS", ex.Message);
        }

        return sResults;
    }

    /// <summary>
    /// Gets freshly recorded file information - used for real time playback
    /// </summary>
    /// <param name="Application">ASP.NET Application state variable</param>
    /// <param name="sID">File ID in the system</param>
    /// <param name="sFileName">(out) File name</param>
    /// <param name="sCamOwner">(out) The owner of that file</param>
    public static void GetFile(HttpApplicationState Application, string sID, ref string sFileName, ref string sCamOwner)
    {
        // The outputs keep the caller's values when no row matches or the lookup fails. sID is
        // bound as an Int parameter.
        try
        {
            SqlConnection Con = new SqlConnection();
            Con.ConnectionString = Application["ConnectionString"].ToString();
            Con.Open();

            string sCmd = "SELECT FileName, CameraOwner from Recordings WHERE RecordingID = @ID";
            SqlCommand Cmd = new SqlCommand(sCmd, Con);

            SqlParameter oparam = new SqlParameter("@ID", SqlDbType.Int);
            oparam.Value = sID;

            Cmd.Parameters.Add(oparam);

            SqlDataReader DR = Cmd.ExecuteReader(CommandBehavior.CloseConnection);

            if (DR.Read())
            {
                sFileName = DR.GetString(0);
                sCamOwner = DR.GetString(1);
            }

            DR.Close();

        }
        catch (Exception ex)
        {
            System.Diagnostics.EventLog.WriteEntry("uVMS", ex.Message);
        }
    }

    /// <summary>
    /// Deletes a file
    /// </summary>
    /// <param name="Application">ASP.NET Application state variable</param>
    /// <param name="sID">ID of the file in the system</param>
    public static void DeleteFile(HttpApplicationState Application, string sID)
    {
        // Errors, including the exception raised for zero deleted rows, are logged here and not
        // passed to the caller.
        try
        {
            SqlConnection Con = new SqlConnection();
            Con.ConnectionString = Application["ConnectionString"].ToString();
            Con.Open();

            try
            {
                string sCmd = "DELETE FROM Recordings WHERE RecordingID = @ID";
                SqlCommand Cmd = new SqlCommand(sCmd, Con);

                SqlParameter oparam = new SqlParameter("@ID", SqlDbType.Int);
                oparam.Value = sID;

                Cmd.Parameters.Add(oparam);

                if (Cmd.ExecuteNonQuery() == 0)
                {
                    throw new Exception("Unable to delete from Recordings table");
                }
            }
            catch
            {
                Con.Close();
                throw;
            }

            Con.Close();
        }
        catch (Exception ex)
        {
            System.Diagnostics.EventLog.WriteEntry(@"uVMS", ex.Message);
        }
    }

    /// <summary>
    /// Updates file properties - used in file manager
    /// </summary>
    /// <param name="Application">ASP.NET Application state variable</param>
    /// <param name="sID">File id in the system</param>
    /// <param name="Vis">new visibility level</param>
    /// <param name="PlayerType">new player type</param>
    /// <param name="sFileName">new file name</param>
    public static void UpdateFile(HttpApplicationState Application, string sID, Definitions.VisibilityLevels Vis, Definitions.PlayerType PlayerType, string sFileName)
    {
        try
        {
            SqlConnection Con = new SqlConnection();
            Con.ConnectionString = Application["ConnectionString"].ToString();
            Con.Open();

            try
            {
                // The file name is concatenated into the text, while the ID goes in as an Int
                // parameter; errors are only logged.
                string sCmd = "Update Recordings Set FileName = N'" + sFileName.Replace("'", "''") + "', VisibilityLevel = " + (Int16)Vis + ", PlayerType = " + ((Int16)PlayerType).ToString() + " WHERE RecordingID = @ID";
                SqlCommand Cmd = new SqlCommand(sCmd, Con);

                SqlParameter oparam = new SqlParameter("@ID", SqlDbType.Int);
                oparam.Value = sID;

                Cmd.Parameters.Add(oparam);

                if (Cmd.ExecuteNonQuery() == 0)
                {
                    throw new Exception("Unable to update Recordings table");
                }
            }
            catch
            {
                Con.Close();
                throw;
            }

            Con.Close();
        }
        catch (Exception ex)
        {
            System.Diagnostics.EventLog.WriteEntry(@"uVMS", ex.Message);
        }
    }

    /// <summary>
    /// Updates user's type - used at registration
    /// </summary>
    /// <param name="Application">ASP.NET Application state variable</param>
    /// <param name="sUser">Username</param>
    /// <param name="type">new user type</param>
    public static void UpdateUserType(HttpApplicationState Application, string sUser, Definitions.UserType type)
    {
        try
        {
            SqlConnection Con = new SqlConnection();
            Con.ConnectionString = Application["ConnectionString"].ToString();
            Con.Open();

            try
            {
                // The type is written as its Int16 number. An unknown username raises the zero-row
                // exception, which is logged here, not rethrown.
                string sCmd = "Update Users Set Usertype = " + (Int16)type + " WHERE Username = N'" + sUser.Replace("'", "''") + "'";
                SqlCommand Cmd = new SqlCommand(sCmd, Con);

                if (Cmd.ExecuteNonQuery() == 0)
                {
                    throw new Exception("Unable to update Users table");
                }
            }
            catch
            {
                Con.Close();
                throw;
            }

            Con.Close();
        }
        catch (Exception ex)
        {
            System.Diagnostics.EventLog.WriteEntry(@"uVMS", ex.Message);
        }
    }

    /// <summary>
    /// Updates user's info - used at user management tool
    /// </summary>
    /// <param name="Application">ASP.NET Application state variable</param>
    /// <param name="sUsername">username</param>
    /// <param name="sFirstName">user's first name</param>
    /// <param name="sLastName">user's last name</param>
    /// <param name="sEmail">user's email</param>
    /// <param name="sInfo">user's info</param>
    /// <param name="sOrg">user's organization name</param>
    /// <param name="sSecretWord">user's secret word</param>
    /// <param name="sURL">user's URL</param>
    public static void UpdateUserInfo(HttpApplicationState Application, string sUsername, string sFirstName, string sLastName, string sEmail, string sInfo, string sOrg, string sSecretWord, string sURL)
    {
        try
        {
            SqlConnection Con = new SqlConnection();
            Con.ConnectionString = Application["ConnectionString"].ToString();
            Con.Open();

            try
            {
                // Every user field is overwritten. The secret word is stored in the Base64 form
                // with '@' for '=' that GetUserInfo decodes, and errors propagate.
                string sCmd = "Update Users Set Firstname = N'" + sFirstName.Replace("'", "''") + "', Lastname = N'" + sLastName.Replace("'", "''") + "', Email = N'" + sEmail.Replace("'", "''") + "', Info = N'" + sInfo.Replace("'", "''") + "', Organization = N'" + sOrg.Replace("'", "''") + "', Secretword = N'" + Base64StringConverter.ToBase64(sSecretWord).Replace('=', '@') + "', URL = N'" + sURL.Replace("'", "''") + "' WHERE Username = N'" + sUsername.Replace("'", "''") + "'";
                SqlCommand Cmd = new SqlCommand(sCmd, Con);

                if (Cmd.ExecuteNonQuery() == 0)
                {
                    throw new Exception("Unable to update Users table");
                }
            }
            catch
            {
                Con.Close();
                throw;
            }

            Con.Close();
        }
        catch
        {
            throw;
        }
    }

    /// <summary>
    /// Updates user's password - used at registration
    /// </summary>
    /// <param name="Application">ASP.NET Application state variable</param>
    /// <param name="sUsername">username</param>
    /// <param name="sPwd">user's new password</param>
    public static void UpdateUserPassword(HttpApplicationState Application, string sUsername, string sPwd)
    {
        try
        {
            SqlConnection Con = new SqlConnection();
            Con.ConnectionString = Application["ConnectionString"].ToString();
            Con.Open();

            try
            {
                // Stores the password in the same form that GetUser compares against. An unknown
                // username throws to the caller.
                string sCmd = "Update Users Set Password = N'" + Base64StringConverter.ToBase64(sPwd).Replace('=', '@') + "' WHERE Username = N'" + sUsername.Replace("'", "''") + "'";
                SqlCommand Cmd = new SqlCommand(sCmd, Con);

                if (Cmd.ExecuteNonQuery() == 0)
                {
                    throw new Exception("Unable to update Users table");
                }
            }
            catch
            {
                Con.Close();
                throw;
            }

            Con.Close();
        }
        catch
        {
            throw;
        }
    }

    /// <summary>
    /// Deletes a user
    /// </summary>
    /// <param name="Application">ASP.NET Application state variable</param>
    /// <param name="sUsername">username</param>
    public static void DeleteUser(HttpApplicationState Application, string sUsername)
    {
        try
        {
            SqlConnection Con = new SqlConnection();
            Con.ConnectionString = Application["ConnectionString"].ToString();
            Con.Open();

            try
            {
                // An unknown username raises the zero-row exception, which is logged rather than
                // rethrown.
                string sCmd = "DELETE FROM Users WHERE Username = N'" + sUsername.Replace("'", "''") + "'";
                SqlCommand Cmd = new SqlCommand(sCmd, Con);

                if (Cmd.ExecuteNonQuery() == 0)
                {
                    throw new Exception("Unable to delete from Users table");
                }
            }
            catch
            {
                Con.Close();
                throw;
            }

            Con.Close();
        }
        catch (Exception ex)
        {
            System.Diagnostics.EventLog.WriteEntry(@"uVMS", ex.Message);
        }
    }

    /// <summary>
    /// Deletes certain operator's users
    /// </summary>
    /// <param name="Application">ASP.NET Application state variable</param>
    /// <param name="sOperator">Operator's username</param>
    public static void DeleteOperatorUsers(HttpApplicationState Application, string sOperator)
    {
        try
        {
            SqlConnection Con = new SqlConnection();
            Con.ConnectionString = Application["ConnectionString"].ToString();
            Con.Open();

            try
            {
                // Removes every user whose Owner is sOperator. Zero matching rows is not treated
                // as an error.
                string sCmd = "DELETE FROM Users WHERE Owner = N'" + sOperator.Replace("'", "''") + "'";
                SqlCommand Cmd = new SqlCommand(sCmd, Con);

                Cmd.ExecuteNonQuery();
            }
            catch
            {
                Con.Close();
                throw;
            }

            Con.Close();
        }
        catch (Exception ex)
        {
            System.Diagnostics.EventLog.WriteEntry(@"uVMS", ex.Message);
        }
    }

    /// <summary>
    /// Adds new user
    /// </summary>
    /// <param name="Application">ASP.NET Application state variable</param>
    /// <param name="sUsername">username</param>
    /// <param name="sPassword">password</param>
    /// <param name="sOrgName">organization name</param>
    /// <param name="sFirstname">first name</param>
    /// <param name="sLastname">last name</param>
    /// <param name="sEMail">email</param>
    /// <param name="sInfo">info</param>
    /// <param name="sOwner">owner</param>
    /// <param name="type">user type</param>
    /// <param name="sSecretWord">secret word</param>
    /// <param name="sURL">URL</param>
    public static void AddNewUser(HttpApplicationState Application, string sUsername, string sPassword, string sOrgName, string sFirstname, string sLastname, string sEMail, string sInfo, string sOwner, Definitions.UserType type, string sSecretWord, string sURL)
    {
        try
        {
            SqlConnection Con = new SqlConnection();
            Con.ConnectionString = Application["ConnectionString"].ToString();
            Con.Open();

            try
            {
                // Password and secret word are stored in the Base64 form with '@' for '=', and the
                // type as a number. Any count other than one inserted row throws to the caller.
                string sCmd = "INSERT INTO Users (Username, Password, Organization, Firstname, Lastname, Email, Info, Usertype, Owner, Secretword, URL) VALUES (N'" + sUsername.Replace("'", "''") + "', N'" + Base64StringConverter.ToBase64(sPassword).Replace('=', '@') + "', N'" + sOrgName.Replace("'", "''") + "', N'" + sFirstname.Replace("'", "''") + "', N'" + sLastname.Replace("'", "''") + "', N'" + sEMail.Replace("'", "''") + "', N'" + sInfo.Replace("'", "''") + "', " + ((Int32)type).ToString() + ", N'" + sOwner.Replace("'", "''") + "', '" + Base64StringConverter.ToBase64(sSecretWord).Replace('=', '@') + "', N'" + sURL.Replace("'", "''") + "')";
                SqlCommand Cmd = new SqlCommand(sCmd, Con);

                if (Cmd.ExecuteNonQuery() != 1)
                {
                    throw new Exception("Unable to insert to Users table");
                }
            }
            catch
            {
                Con.Close();
                throw;
            }

            Con.Close();
        }
        catch
        {
            throw;
        }
    }

    /// <summary>
    /// Gets schedule items at the specified point of time - used by scheduling system
    /// </summary>
    /// <param name="Application">ASP.NET Application state variable</param>
    /// <param name="actionTime">time to check schedule for</param>
    public static List<Definitions.RecordingScheduleItem> GetScheduleItems(HttpApplicationState Application, DateTime actionTime)
    {
        List<Definitions.RecordingScheduleItem> modItems = new List<Definitions.RecordingScheduleItem>();

        try
        {
            SqlConnection Con = new SqlConnection();
            Con.ConnectionString = Application["ConnectionString"].ToString();
            Con.Open();

            try
            {
                // Only items whose Time equals actionTime exactly are returned.
                string sCmd = "SELECT Alias, Action, OneTime from Schedule WHERE Time = @Time";
                SqlCommand Cmd = new SqlCommand(sCmd, Con);

                SqlParameter oparam = new SqlParameter("@Time", SqlDbType.DateTime);
                oparam.Value = actionTime;

                Cmd.Parameters.Add(oparam);


                SqlDataReader DR = Cmd.ExecuteReader();

                while (DR.Read())
                {
                    Definitions.RecordingScheduleItem si = new Definitions.RecordingScheduleItem();
                    si.sAlias = DR.GetString(0);
                    si.nAction = DR.GetInt16(1);
                    // bManual is true for one-time items (OneTime = 1).
                    si.bManual = ((DR.GetInt16(2) == 1)) ? true : false;

                    modItems.Add(si);
                }

                DR.Close();



                //perform the deletion after the data has been written to the array (otherwise an exception is thrown)
                string sCmdDel = "DELETE FROM Schedule WHERE Time = @Time AND OneTime = 1";
                // After the read, the one-time items at that time are deleted, so each fires once
                // while daily items (OneTime 0) remain.
                SqlCommand CmdDel = new SqlCommand(sCmdDel, Con);

                SqlParameter oparam1 = new SqlParameter("@Time", SqlDbType.DateTime);
                oparam1.Value = actionTime;

                CmdDel.Parameters.Add(oparam1);
                CmdDel.ExecuteNonQuery();
            }
            catch
            {
                Con.Close();
                throw;
            }

            Con.Close();
        }
        catch (Exception ex)
        {
            // On failure the items read so far are returned. If the failure came before the
            // delete, the one-time items stay and can be returned again on a later call with the
            // same time.
            System.Diagnostics.EventLog.WriteEntry("uVMS", ex.Message);
        }

        return modItems;
    }

    /// <summary>
    /// Removed one-time or all schedule items for the specified camera
    /// </summary>
    /// <param name="Application">ASP.NET Application state variable</param>
    /// <param name="sAlias">camera to remove scedule for</param>
    /// <param name="bOneTimeOnly">if true, one-time items only are to be deleted; daily ones remain</param>
    /// <param name="bRemoveAll">if true, all schedule items for the specified camera are deleted; buf daily ones remain unless removeAll is set too</param>
    public static void RemoveScheduleItem(HttpApplicationState Application, string sAlias, bool bOneTimeOnly, bool bRemoveAll)
    {
        try
        {
            SqlConnection Con = new SqlConnection();
            Con.ConnectionString = Application["ConnectionString"].ToString();
            Con.Open();

            try
            {
                // With bRemoveAll true every item for the alias goes and bOneTimeOnly is ignored.
                // Otherwise bOneTimeOnly true removes only one-time items, and false removes only
                // daily ones.
                string sCmd = "DELETE FROM Schedule WHERE Alias = N'" + sAlias.Replace("'", "''") + "'";
                if (bRemoveAll == false)
                {
                    if (bOneTimeOnly == true)
                    {
                        sCmd += " AND OneTime = 1";
                    }
                    else
                    {
                        sCmd += " AND OneTime = 0";
                    }
                }
                SqlCommand Cmd = new SqlCommand(sCmd, Con);
                Cmd.ExecuteNonQuery();
            }
            catch
            {
                Con.Close();
                throw;
            }

            Con.Close();
        }
        catch (Exception ex)
        {
            System.Diagnostics.EventLog.WriteEntry("uVMS", ex.Message);
        }
    }

    /// <summary>
    /// Adds a new schedule item to database
    /// </summary>
    /// <param name="Application">ASP.NET Application state variable</param>
    /// <param name="sAlias">camera alias</param>
    /// <param name="time">time to perform action</param>
    /// <param name="bStartRecording">start (true) or stop (false) recording</param>
    /// <param name="bOneTimeOnly">whether to make this action automatic one-time ruling</param>
    /// <param name="sTag">internal field used for manual HLS</param>
    public static void AddScheduleItem(HttpApplicationState Application, string sAlias, DateTime time, bool bStartRecording, bool bOneTimeOnly, string sTag)
    {
        try
        {
            SqlConnection Con = new SqlConnection();
            Con.ConnectionString = Application["ConnectionString"].ToString();
            Con.Open();

            try
            {
                // Action 1 means start and 2 means stop; GetCameraSchedule pairs them by Tag.
                string sAction = (bStartRecording == true) ? "1" : "2";
                string sOneTime = (bOneTimeOnly == true) ? "1" : "0";

                // The tag is quoted without the N prefix; the time is bound as a DateTime
                // parameter.
                string sCmd = "INSERT INTO Schedule (Alias, Action, Time, OneTime, Tag) VALUES (N'" + sAlias.Replace("'", "''") + "', " + sAction + ", @Time, " + sOneTime + ",'" + sTag.Replace("'", "''") + "')";
                SqlCommand Cmd = new SqlCommand(sCmd, Con);

                SqlParameter oparam = new SqlParameter("@Time", SqlDbType.DateTime);
                oparam.Value = time;

                Cmd.Parameters.Add(oparam);


                if (Cmd.ExecuteNonQuery() != 1)
                {
                    throw new Exception("Unable to insert to Schedule table");
                }
            }
            catch
            {
                Con.Close();
                throw;
            }

            Con.Close();
        }
        catch (Exception ex)
        {
            System.Diagnostics.EventLog.WriteEntry("uVMS", ex.Message);
        }
    }

    /// <summary>
    /// Gets the camera schedule in AM PM format
    /// </summary>
    /// <param name="Application">ASP.NET Application state variable</param>
    /// <param name="sAlias">camera name to get schedule for</param>
    /// <param name="bNowInInterval">An out parameter to notify if there is an interval in progress now - used for viewers to start streaming</param>
    public static string GetCameraSchedule(HttpApplicationState Application, string sAlias, ref bool bNowInInterval)
    {
        // Returns daily intervals as text, or "none" when there are none or an error occurs.
        string result = "";
        bNowInInterval = false;


        try
        {
            SqlConnection Con = new SqlConnection();
            Con.ConnectionString = Application["ConnectionString"].ToString();
            Con.Open();

            // Only daily items (OneTime = 0) for the alias are read.
            string sCmd = "SELECT Action, Time, Tag from Schedule WHERE Alias = N'" + sAlias.Replace("'", "''") + "' AND OneTime = 0";
            SqlCommand Cmd = new SqlCommand(sCmd, Con);

            SqlDataReader DR = Cmd.ExecuteReader(CommandBehavior.CloseConnection);
            Dictionary<string, DateTime> recordStartMap = new Dictionary<string, DateTime>();
            Dictionary<string, DateTime> recordStopMap = new Dictionary<string, DateTime>();


            while (DR.Read())
            {
                DateTime time = DR.GetDateTime(1);
                Int16 action = DR.GetInt16(0);
                string sTag = DR.GetString(2);

                // Starts and stops are collected by Tag, and other actions are ignored. A repeated
                // tag with the same action makes Add throw while reading, which ends the method
                // with "none".
                if (action == 1)
                {
                    recordStartMap.Add(sTag, time);
                }
                else if (action == 2)
                {
                    recordStopMap.Add(sTag, time);
                }
            }

            DR.Close();



            // With 12HoursFormat set to "1", the culture's short time pattern ("t") is used,
            // lower-cased; otherwise 24-hour HH:mm. A missing setting throws and also gives
            // "none".
            bool ampm = ConfigurationManager.AppSettings["12HoursFormat"].ToString() == "1";

            String msg1, msg2;
            foreach (string sKey in recordStartMap.Keys)
            {
                // Only tags with both a start and a stop produce an interval, written as
                // start---stop followed by the interval separator. For example, 08:00 and 17:30
                // give "08:00---17:30" plus the separator.
                if (recordStopMap.ContainsKey(sKey))
                {
                    //both start and stop defined - valid
                    if (ampm)
                    {
                        DateTime startDate = recordStartMap[sKey];
                        msg1 = startDate.ToString("t").ToLower();
                        DateTime stopDate = recordStopMap[sKey];
                        msg2 = stopDate.ToString("t").ToLower();
                    }
                    else
                    {
                        DateTime startDate = recordStartMap[sKey];
                        msg1 = startDate.ToString("HH:mm").ToLower();
                        DateTime stopDate = recordStopMap[sKey];
                        msg2 = stopDate.ToString("HH:mm").ToLower();
                    }
                    result += msg1 + @"---" + msg2 + Definitions.m_MessageScheduleIntervalSeparator[0];
                }

                //current time in interval
                {
                    // The current hour and minute are put on a fixed reference day and compared
                    // with the stored times, date part included, so stored daily times are
                    // expected on that same day. An interval whose stop is earlier than its start,
                    // such as 22:00 to 06:00, never matches.
                    DateTime dtNow = new DateTime(2000, 1, 1, DateTime.Now.Hour, DateTime.Now.Minute, 0);
                    bNowInInterval = bNowInInterval || (recordStopMap.ContainsKey(sKey) && (dtNow >= recordStartMap[sKey]) && (dtNow <= recordStopMap[sKey]));
                }
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.EventLog.WriteEntry("uVMS", ex.Message);
        }
        if (result == "")
            result = "none";

        return result;
    }

    /// <summary>
    /// Gets events between the specified periods - used at system log tool
    /// </summary>
    /// <param name="Application">ASP.NET Application state variable</param>
    /// <param name="nDays">number of days to search for</param>
    public static string GetSysLog(HttpApplicationState Application, int nDays)
    {
        string sTable = "";

        try
        {
            SqlConnection Con = new SqlConnection();
            Con.ConnectionString = Application["ConnectionString"].ToString();
            Con.Open();

            // The window starts nDays before now; for example, 7 covers entries from a week ago
            // onward.
            DateTime dt = DateTime.Now;
            dt = dt.AddDays(-1 * nDays);


            // At most 1000 entries are returned, newest first.
            string sCmd = "SELECT Top 1000 Time, Username, Action from SysLog WHERE Time >= @Time ORDER BY Time DESC";
            SqlCommand Cmd = new SqlCommand(sCmd, Con);

            SqlParameter oparam = new SqlParameter("@Time", SqlDbType.DateTime);
            oparam.Value = dt;

            Cmd.Parameters.Add(oparam);


            SqlDataReader DR = Cmd.ExecuteReader(CommandBehavior.CloseConnection);

            while (DR.Read())
            {
                DateTime time = DR.GetDateTime(0);
                string sUser = DR.GetString(1);
                string sAct = DR.GetString(2);

                sTable += time.ToString() + Definitions.m_MessageFieldSeparator[0] + sUser + Definitions.m_MessageFieldSeparator[0] + sAct + Definitions.m_MessageLineSeparator[0];
            }

            DR.Close();
        }
        catch (Exception ex)
        {
            System.Diagnostics.EventLog.WriteEntry("uVMS", ex.Message);
        }

        // An empty result, from no entries or from an error, is returned as "none".
        if (sTable == "")
            sTable = "none";

        return sTable;
    }

    /// <summary>
    /// Adds specific action with the username and the time - used for both manual logging and service logging
    /// </summary>
    /// <param name="Application">ASP.NET Application state variable</param>
    /// <param name="sUser">uVMS username</param>
    /// <param name="sAction">description text</param>
    public static void AddToSysLog(HttpApplicationState Application, string sUser, string sAction)
    {
        try
        {
            // The action text is cut to 200 characters; the username is inserted as given. The
            // Time column is not set in the insert.
            if (sAction.Length > 200)
                sAction = sAction.Substring(0, 200);

            SqlConnection Con = new SqlConnection();
            Con.ConnectionString = Application["ConnectionString"].ToString();
            Con.Open();

            try
            {
                string sCmd = "INSERT INTO SysLog (Username, Action) VALUES (N'" + sUser.Replace("'", "''") + "', N'" + sAction.Replace("'", "''") + "')";
                SqlCommand Cmd = new SqlCommand(sCmd, Con);

                if (Cmd.ExecuteNonQuery() != 1)
                {
                    throw new Exception("Unable to insert to SysLog table");
                }
            }
            catch
            {
                Con.Close();
                throw;
            }

            Con.Close();
        }
        catch (Exception ex)
        {
            System.Diagnostics.EventLog.WriteEntry("uVMS", ex.Message);
        }
    }

    /// <summary>
    /// Clear syslog - used by syslog tool
    /// </summary>
    /// <param name="Application">ASP.NET Application state variable</param>
    /// <param name="nDays">number of days (all if -1)</param>
    public static void DeleteSysLog(HttpApplicationState Application, int nDays)
    {
        try
        {
            SqlConnection Con = new SqlConnection();
            Con.ConnectionString = Application["ConnectionString"].ToString();
            Con.Open();

            try
            {
                // -1 removes everything. Any other value removes entries at or before now minus
                // nDays; for example, 30 keeps only the last thirty days and 0 removes everything
                // up to now.
                DateTime dt = DateTime.Now;
                dt = dt.AddDays(-1 * nDays);


                string sCmd = "DELETE FROM SysLog";
                if (nDays != -1)
                {
                    sCmd += " WHERE Time <= @Time";
                }
                SqlCommand Cmd = new SqlCommand(sCmd, Con);

                if (nDays != -1)
                {
                    SqlParameter oparam = new SqlParameter("@Time", SqlDbType.DateTime);
                    oparam.Value = dt;

                    Cmd.Parameters.Add(oparam);
                }

                Cmd.ExecuteNonQuery();
            }
            catch
            {
                Con.Close();
                throw;
            }

            Con.Close();
        }
        catch (Exception ex)
        {
            System.Diagnostics.EventLog.WriteEntry("uVMS", ex.Message);
        }
    }

    /// <summary>
    /// Cameras that registered users connect to their owner's "***" group
    /// </summary>
    public class UsersProfileDB
    {
        /// <summary>
        /// Removes the owner's "***" group once it holds no camera
        /// </summary>
        /// <param name="Application">ASP.NET Application state variable</param>
        /// <param name="sOwner">owner of the user's camera</param>
        public static void DecreaseOwnedCameras(HttpApplicationState Application, string sOwner)
        {
            // Any camera still in the owner's "***" group keeps the group. Only the count is used,
            // so passing InheritFromGroup does not matter here.
            if (GetGroupCameras(Application, sOwner, "***", Definitions.VisibilityLevels.InheritFromGroup).Count > 0)
                return;

            // DeleteGroup throws if the group does not exist. A non-empty result means no group or
            // recording uses its virtual folder any more.
            string sVirtFolder = DeleteGroup(Application, sOwner, "***");
            if (sVirtFolder != "")
            {
                // Both the "_s" and "_p" variants of the folder are removed through the
                // configuration COM object kept in Application state.
                AutoServerConfigLib.Manager autoServerConfigMgr = (AutoServerConfigLib.Manager)Application["AutoServerConfigCOMObject"];
                autoServerConfigMgr.RemoveVirtualFolder(sVirtFolder + "_s");
                autoServerConfigMgr.RemoveVirtualFolder(sVirtFolder + "_p");
            }
        }
    }

    /// <summary>
    /// Settings of dynamic (user connected) cameras
    /// </summary>
    public class SuperCamDataDB
    {
        /// <summary>
        /// Removes the camera's recording schedule
        /// </summary>
        /// <param name="Application">ASP.NET Application state variable</param>
        /// <param name="sAlias">camera alias</param>
        public static void RemoveDynamicCamSettings(HttpApplicationState Application, string sAlias)
        {
            // Removes every schedule item for the alias, one-time and daily alike, because
            // bRemoveAll overrides bOneTimeOnly.
            RemoveScheduleItem(Application, sAlias, false, true);
        }
    }
}
