/*
 * Builds the RTMP address for a video player from query parameters. IP gives the server, Alias
 * selects a live stream and File a recording. A session-ID suffix is added when SID is present and
 * IP names this page's own host. RT=1 sets the buffer length to zero, and any exception redirects
 * to Default.aspx.
 */
using System;
using System.Configuration;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

using System.IO;

using static Definitions;


public partial class ViewFlash : System.Web.UI.Page
{
    public string m_sPlayerLink = "";
    public string m_sPlayerStyle = "";
    public int m_nBufferLen = 5;

    protected void Page_Load(object sender, EventArgs e)
    {
        try
        {
            m_sPlayerStyle = System.Configuration.ConfigurationManager.AppSettings["Player_glow_or_quick"].ToString();
            LabelCam.Text = HttpUtility.HtmlEncode(HttpUtility.UrlDecode(Request.Params["Name"]));
            String sStringToAppend = "";

            // Only the host part of IP is compared; for example, myhost:1935 is compared as
            // myhost.
            if (Request.Params["SID"] != null && Request.Params["IP"].Split(':')[0] == Request.Url.Host)
            {
                sStringToAppend = "\\\\\\\\\\\\SID:" + Session.SessionID;
            }

            String sLink = "";
            if (Request.Params["Alias"] != null)
            {
                sLink = "/live/" + Request.Params["Alias"];
            }
            else if (Request.Params["File"] != null)
            {
                sLink = "/vod/" + Request.Params["File"];
                // Backslashes in the file path are doubled, so a\b.flv becomes /vod/a\\b.flv.
                sLink = sLink.Replace("\\", "\\\\");
            }

            m_sPlayerLink = "rtmp://" + Request.Params["IP"] + sLink + sStringToAppend;
            
            if (Request.Params["RT"] == "1")
            {
                m_nBufferLen = 0;
            }
        }
        catch
        {
            Response.Redirect("Default.aspx");
        }
    }
}
