/*
 * Prepares up to eight live-video slots for one camera group. It checks that the session belongs
 * to an operator viewing their own group or the admin's, loads the group's cameras, and turns each
 * one into an rtmp player link and a name in the public numbered fields. The number of cameras
 * decides the layout: slots that are switched off stay empty, and small groups get a larger player
 * size. Any exception sends the user back to Default.aspx.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

public partial class ViewGroupFlash : System.Web.UI.Page
{
    public string m_sIP = "";
    public string m_sProtocol = "";
    public string m_sOperator = "";
    public string m_sGroup = "";
    /// <summary>
    /// Slot flags. Cameras skip disabled slots, so those slots keep empty links and names.
    /// </summary>
    bool[] m_Enabled = { true, true, true, true, true, true, true, true };

    /// <summary>
    /// Arrays indexed by slot 0–7, copied into m_sPlayerLink1–8 and m_sName1–8 at the end.
    /// </summary>
    string[] m_PlayerLinks = { "", "", "", "", "", "", "", "" };
    string[] m_Names = { "", "", "", "", "", "", "", "" };

    public string m_sPlayerLink1 = "";
    public string m_sPlayerLink2 = "";
    public string m_sPlayerLink3 = "";
    public string m_sPlayerLink4 = "";
    public string m_sPlayerLink5 = "";
    public string m_sPlayerLink6 = "";
    public string m_sPlayerLink7 = "";
    public string m_sPlayerLink8 = "";

    public string m_sName1 = "";
    public string m_sName2 = "";
    public string m_sName3 = "";
    public string m_sName4 = "";
    public string m_sName5 = "";
    public string m_sName6 = "";
    public string m_sName7 = "";
    public string m_sName8 = "";

    public string m_sWidth = "352";
    public string m_sHeight = "288";
    public string m_sPlayerStyle = "";
    /// <summary>
    /// Buffer length 5 by default. It becomes 0 when GroupViewFlashRealTime is "1".
    /// </summary>
    public int m_nBufferLen = 5;

    protected void Page_Load(object sender, EventArgs e)
    {
        try
        {
            if (Session["Username"] == null || (((Definitions.UserType)Session["Usertype"]) != Definitions.UserType.SimpleOperator &&
                ((Definitions.UserType)Session["Usertype"]) != Definitions.UserType.OperatorRecorder))
            {
                Response.Redirect("Default.aspx", true);
            }

            // Operator and Group are URL-decoded; IP is used as it was sent.
            m_sOperator = System.Web.HttpUtility.UrlDecode(Request.Params["Operator"]);
            m_sGroup = System.Web.HttpUtility.UrlDecode(Request.Params["Group"]);
            m_sIP = Request.Params["IP"];
            m_sProtocol = ConfigurationManager.AppSettings["GroupViewUMSProtocol"].ToString();
            m_sPlayerStyle = ConfigurationManager.AppSettings["Player_glow_or_quick"].ToString();
            string sPort = Application["MSPort"].ToString();
            // The session ID goes into the link only when the requested IP equals the page's own
            // host name; otherwise it is empty.
            string sSID = m_sIP == Request.Url.Host ? Session.SessionID : "";

            if (ConfigurationManager.AppSettings["GroupViewFlashRealTime"].ToString() == "1")
            {
                m_nBufferLen = 0;
            }

            // Operators can view only their own groups or those of "admin".
            if (m_sOperator != Session["Username"].ToString() && m_sOperator != "admin")
            {
                Response.Redirect("Default.aspx", true);
            }
            List<Definitions.CameraBaseData> infos = DBAccess.GetGroupCameras(Application, m_sOperator, m_sGroup, Definitions.VisibilityLevels.InheritFromGroup);
            // With fewer than 5 cameras, slots 2 and 3 are switched off and the size becomes
            // 640x360; with 5–6 cameras, only slot 3 is. Example: 4 cameras fill slots 0, 1, 4, 5;
            // 6 cameras fill slots 0, 1, 2, 4, 5, 6.
            if (infos.Count < 5)
            {
                m_Enabled[3] = m_Enabled[2] = false;
                m_sWidth = "640";
                m_sHeight = "360";
            }
            else if (infos.Count < 7)
            {
                m_Enabled[3] = false;
            }

            int nCameraCount = 0;
            foreach (Definitions.CameraBaseData info in infos)
            {
                while (!m_Enabled[nCameraCount])
                    ++nCameraCount;

                m_PlayerLinks[nCameraCount] = "rtmp://" + m_sIP + ":" + sPort + "/live/" + info.sAlias +"\\\\\\\\\\\\SID:" + sSID;
                m_Names[nCameraCount] = info.sName;
                ++nCameraCount;
                // Stops at eight cameras; any more are ignored.
                if (nCameraCount == 8)
                    break;
            }
            m_sPlayerLink1 = m_PlayerLinks[0];
            m_sName1 = m_Names[0];
            m_sPlayerLink2 = m_PlayerLinks[1];
            m_sName2 = m_Names[1];
            m_sPlayerLink3 = m_PlayerLinks[2];
            m_sName3 = m_Names[2];
            m_sPlayerLink4 = m_PlayerLinks[3];
            m_sName4 = m_Names[3];
            m_sPlayerLink5 = m_PlayerLinks[4];
            m_sName5 = m_Names[4];
            m_sPlayerLink6 = m_PlayerLinks[5];
            m_sName6 = m_Names[5];
            m_sPlayerLink7 = m_PlayerLinks[6];
            m_sName7 = m_Names[6];
            m_sPlayerLink8 = m_PlayerLinks[7];
            m_sName8 = m_Names[7];
        }
        catch(Exception)
        {
            Response.Redirect("Default.aspx");
        }
    }
}
