/*
 * Fills up to eight video slots for one camera group with each camera's alias and name, for the
 * streaming page to use. It checks that the session belongs to an operator viewing their own group
 * or the admin's, picks the host, port and session ID to connect with, and loads the group's
 * cameras through DBAccess. The slot layout works as in ViewGroupFlash: smaller groups leave some
 * slots empty and get a larger size. Any exception redirects to Default.aspx.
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

public partial class ViewGroupUMS : System.Web.UI.Page
{
    public string m_sIP = "";
    /// <summary>
    /// Always replaced in Page_Load, by MSPort or by HTTPSPort.
    /// </summary>
    public string m_sPort = "5119";
    /// <summary>
    /// Holds the session ID only when the IP requested equals the page's own host name; otherwise
    /// it stays empty.
    /// </summary>
    public string m_sSID = "";
    public string m_sProtocol = "";
    public string m_sOperator = "";
    public string m_sGroup = "";
    /// <summary>
    /// Slot flags. Disabled slots get no camera, and their alias and name stay empty.
    /// </summary>
    bool[] m_Enabled = { true, true, true, true, true, true, true, true };

    /// <summary>
    /// Arrays indexed by slot 0–7, copied into m_sAlias1–8 and m_sName1–8.
    /// </summary>
    string[] m_Aliases = { "", "", "", "", "", "", "", "" };
    string[] m_Names = { "", "", "", "", "", "", "", "" };

    public string m_sAlias1 = "";
    public string m_sAlias2 = "";
    public string m_sAlias3 = "";
    public string m_sAlias4 = "";
    public string m_sAlias5 = "";
    public string m_sAlias6 = "";
    public string m_sAlias7 = "";
    public string m_sAlias8 = "";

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
    protected void Page_Load(object sender, EventArgs e)
    {
        try
        {
            // Only SimpleOperator and OperatorRecorder sessions may view groups.
            if (Session["Username"] == null || (((Definitions.UserType)Session["Usertype"]) != Definitions.UserType.SimpleOperator &&
                ((Definitions.UserType)Session["Usertype"]) != Definitions.UserType.OperatorRecorder))
            {
                Response.Redirect("Default.aspx", true);
            }

            m_sOperator = System.Web.HttpUtility.UrlDecode(Request.Params["Operator"]);
            m_sGroup = System.Web.HttpUtility.UrlDecode(Request.Params["Group"]);
            m_sIP = Request.Params["IP"];
            m_sSID = m_sIP == Request.Url.Host ? Session.SessionID : "";
            m_sProtocol = ConfigurationManager.AppSettings["GroupViewUMSProtocol"].ToString();
            m_sPort = Application["MSPort"].ToString();
            // An HTTPS protocol setting switches the port from MSPort to AppSettings["HTTPSPort"].
            if (m_sProtocol == "HTTPS")
            {
                m_sPort = ConfigurationManager.AppSettings["HTTPSPort"].ToString();
            }
            // Operators can view only their own groups or those of "admin".
            if (m_sOperator != Session["Username"].ToString() && m_sOperator != "admin")
            {
                Response.Redirect("Default.aspx", true);
            }
            List<Definitions.CameraBaseData> infos = DBAccess.GetGroupCameras(Application, m_sOperator, m_sGroup, Definitions.VisibilityLevels.InheritFromGroup);
            // With fewer than 5 cameras, slots 2 and 3 are skipped and the size becomes 640x360;
            // with 5–6 cameras, only slot 3 is. Example: 5 cameras fill slots 0, 1, 2, 4, 5.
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
                // Moves past disabled slots. At most two slots are off and the loop stops at
                // eight, so the index stays in range.
                while (!m_Enabled[nCameraCount])
                    ++nCameraCount;

                m_Aliases[nCameraCount] = info.sAlias;
                m_Names[nCameraCount] = info.sName;
                ++nCameraCount;
                // Cameras beyond the eighth are ignored.
                if (nCameraCount == 8)
                    break;
            }
            m_sAlias1 = m_Aliases[0];
            m_sName1 = m_Names[0];
            m_sAlias2 = m_Aliases[1];
            m_sName2 = m_Names[1];
            m_sAlias3 = m_Aliases[2];
            m_sName3 = m_Names[2];
            m_sAlias4 = m_Aliases[3];
            m_sName4 = m_Names[3];
            m_sAlias5 = m_Aliases[4];
            m_sName5 = m_Names[4];
            m_sAlias6 = m_Aliases[5];
            m_sName6 = m_Names[5];
            m_sAlias7 = m_Aliases[6];
            m_sName7 = m_Names[6];
            m_sAlias8 = m_Aliases[7];
            m_sName8 = m_Names[7];
        }
        catch(Exception )
        {
            Response.Redirect("Default.aspx");
        }
    }
}
