using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Web.SessionState;
using System.IO;
using UMEDIASERVERLib;
using UARCHIVALSERVERLib;

public partial class ViewUMS : System.Web.UI.Page
{
	/// <summary>
	/// Public fields are read by the page markup when it renders, so each stays an empty string
	/// unless Page_Load sets it.
	/// </summary>
	public string m_sIP = "";
	public string m_sAlias = "";
	public string m_sFile = "";
	public string m_sSID = "";
    public string m_sProtocol = "";

    protected void Page_Load(object sender, EventArgs e)
    {
        try
        {
            // The camera name is URL-decoded and then HTML-encoded before it goes into the label,
            // so markup in the query string shows as text.
            LabelCam.Text = HttpUtility.HtmlEncode(HttpUtility.UrlDecode(Request.Params["Name"]));
            
            // used for a live view localhost station
            if (Request.Params["Alias"] != null)
            {
                // Alias takes precedence over File, so a request with both gets a live view and
                // leaves m_sFile empty.
                m_sAlias = HttpUtility.JavaScriptStringEncode(Request.Params["Alias"]);
            }
            // used for playback scrub video from a specified archieve
            else if (Request.Params["File"] != null)
            {
                m_sFile = Request.Params["File"];
                m_sFile = HttpUtility.JavaScriptStringEncode(m_sFile);
            }
            
            // used by all local streams
            m_sIP = HttpUtility.JavaScriptStringEncode(Request.Params["IP"]);
            m_sProtocol = HttpUtility.JavaScriptStringEncode(Request.Params["Protocol"]);

            // optional.
            if (Request.Params["SID"] != null && Request.Params["IP"].Split(':')[0] == Request.Url.Host)
            {
                // The SID parameter is only tested for presence; its value is ignored and the
                // current session id is used instead, for a player on this portal's own host only.
                m_sSID = Session.SessionID;
            }
        }
        catch (Exception)
        {
            // Any exception during parsing sends the browser back to the start page rather than
            // rendering a half-filled player.
            Response.Redirect("Default.aspx");
        }
    }
}
