/*
 * Serves as the portal's landing and login page: it shows the language list, localized labels and
 * a login or logout button, and sends signed-in admins and operators to their own pages. Page_Load
 * fills the language list on the first request, redirects by Session["Usertype"], localizes the
 * public text fields through the MultiLang object in Application["LanguageManager"], then shows or
 * hides the login controls depending on Session["Username"]. ButtonLog_Click either logs the user
 * out or checks credentials through DBAccess.GetUser. On success it records the session in
 * Application["UserSessionsMap"] and the identity in Session, registers the client IP with the
 * media server for non-camera users, seeds Application["UpdateMap"], and writes the system log.
 */
using System;
using System.Data;
using System.Configuration;
using System.Collections.Generic;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Net;
using System.Net.Sockets;
using UMEDIASERVERLib;


public partial class _Default : System.Web.UI.Page
{
    /// <summary>
    /// Each text field starts with an English default; LocalizePage swaps in the translation for
    /// the session language, passing the current value as the fallback, and Page_Load later sets
    /// some of them to empty.
    /// </summary>
    public string m_sOrgName = "My Organization";
    public string m_sUsername = "";
    public string m_sLanguageText = "English";
    public string m_sUpdateProfileText = "Update Profile";
    public string m_sForgotPasswordText = "Forgot Password";
    public string m_sMainLabel = "Live streams available for viewing";
    public string m_sVideoArchive = "Search Archived Streams";
    public string m_sTitle = "Welcome to uVMS portal";
    public string m_sCameraLabel = "Camera";
    public string m_sGroupLabel = "Group";
    public string m_sOperatorLabel = "Operator";
    public string m_sPlayerLinkLabel = "View Live Stream";
    public string m_sRetrieving = "Search in progress...";
    public string m_sButtonLoginText = "Login";
    public string m_sButtonLogoutText = "Logout";
    public string m_sLabelUsernameText = "Username";
    public string m_sLabelPwdText = "Password";
    public string m_sConnectButtonText = "Connect My Camera";
    /// <summary>
    /// Becomes "inline" only for a logged-in camera-capable user whose session has no
    /// ExternalCamAlias.
    /// </summary>
    public string m_sConnectStyle = "none";
    public string m_sConnectLocalCam = "Connect local Live Server";
    public string m_sConnOK = "Successfully connected. The camera will be online in a few seconds";
    protected void Page_Load(object sender, EventArgs e)
    {
        // The list is filled only on the first request, so a postback keeps the user's chosen
        // language, which LocalizePage then reads.
        if (!IsPostBack)
        {
            SessionUtils.CreateLanguageBox(Application, Session, DropDownListlanguage, ConfigurationManager.AppSettings["DefaultLanguage"].ToString());
            DropDownListlanguage.Attributes.Add("onChange", "return OnLanguageChange();");
        }

        // Admins and both operator types leave for their own pages; Redirect with true ends the
        // response, so nothing below runs for them. Registered viewers and cameras stay on this
        // page.
        if (Session["Username"] != null)
        {
            switch ((Definitions.UserType)Session["Usertype"])
            {
                case Definitions.UserType.Admin: Response.Redirect("Admin.aspx", true); break;
                case Definitions.UserType.SimpleOperator:
                case Definitions.UserType.OperatorRecorder: Response.Redirect("Operator.aspx", true); break;
            }
        }

        // The OrganizationName setting must exist, because ToString is called on it directly.
        m_sOrgName = ConfigurationManager.AppSettings["OrganizationName"].ToString();

        // Localization runs before the branch below, so the empty values set there override the
        // translated texts.
        LocalizePage();

        if (Session["Username"] != null)
        {
            m_sUsername = Session["Username"].ToString();
            TextBoxUsername.Visible = false;
            TextBoxPwd.Visible = false;
            LabelUsername.Visible = false;
            LabelPwd.Visible = false;
            ButtonLog.Text = m_sButtonLogoutText;
            m_sForgotPasswordText = "";
            if (((Definitions.UserType)Session["Usertype"] == Definitions.UserType.RegisteredViewerAndCamera || (Definitions.UserType)Session["Usertype"] == Definitions.UserType.RegisteredCamera) &&
                Session["ExternalCamAlias"] == null)
                m_sConnectStyle = "inline";
        }
        else
        {
            m_sUsername = "";
            TextBoxUsername.Visible = true;
            TextBoxPwd.Visible = true;
            LabelUsername.Visible = true;
            LabelPwd.Visible = true;
            LabelUsername.Text = m_sLabelUsernameText;
            LabelPwd.Text = m_sLabelPwdText;
            ButtonLog.Text = m_sButtonLoginText;
            m_sUpdateProfileText = "";
            // Only the exact value "0" empties the archive text for anonymous visitors; any other
            // value keeps it.
            if (ConfigurationManager.AppSettings["PublicSearchAllowed"].ToString() == "0")
                m_sVideoArchive = "";
        }

        LabelError.Text = "";
        SID.Value = Session.SessionID;
    }

    /// <summary>
    /// Stores the selected language in Session["Language"], which ButtonLog_Click also reads, then
    /// looks up each string by resource ID with its current value as the default.
    /// </summary>
    private void LocalizePage()
    {
        Session["Language"] = DropDownListlanguage.SelectedValue;

        MultiLang objLang = (MultiLang)Application["LanguageManager"];

        m_sLanguageText = objLang.GetString("IDS_LANGUAGE", Session["Language"].ToString(), m_sLanguageText);
        m_sForgotPasswordText = objLang.GetString("IDS_FORGOTPWD", Session["Language"].ToString(), m_sForgotPasswordText);
        m_sMainLabel = objLang.GetString("IDS_PUBLICVIEW", Session["Language"].ToString(), m_sMainLabel);
        m_sUpdateProfileText = objLang.GetString("IDS_UPDATE_PROFILE", Session["Language"].ToString(), m_sUpdateProfileText);
        m_sVideoArchive = objLang.GetString("IDS_ARCHIVE", Session["Language"].ToString(), m_sVideoArchive);
        m_sTitle = objLang.GetString("IDS_UVMS", Session["Language"].ToString(), m_sTitle);
        m_sOperatorLabel = objLang.GetString("IDS_OPERATOR", Session["Language"].ToString(), m_sOperatorLabel);
        m_sCameraLabel = objLang.GetString("IDS_CAMERA", Session["Language"].ToString(), m_sCameraLabel);
        m_sGroupLabel = objLang.GetString("IDS_GROUP", Session["Language"].ToString(), m_sGroupLabel);
        m_sPlayerLinkLabel = objLang.GetString("IDS_VIEWLIVESTREAM", Session["Language"].ToString(), m_sPlayerLinkLabel);
        m_sRetrieving = objLang.GetString("IDS_RETRIEVING", Session["Language"].ToString(), m_sRetrieving);
        m_sConnectLocalCam = objLang.GetString("IDS_CONNLOCALLS", Session["Language"].ToString(), m_sConnectLocalCam);
        m_sConnOK = objLang.GetString("IDS_CONNOK", Session["Language"].ToString(), m_sConnOK);
        m_sButtonLoginText = objLang.GetString("IDS_LOGIN", Session["Language"].ToString(), m_sButtonLoginText);
        m_sButtonLogoutText = objLang.GetString("IDS_LOGOUT", Session["Language"].ToString(), m_sButtonLogoutText);
        m_sLabelUsernameText = objLang.GetString("IDS_USERNAME", Session["Language"].ToString(), m_sLabelUsernameText);
        m_sLabelPwdText = objLang.GetString("IDS_PASSWORD", Session["Language"].ToString(), m_sLabelPwdText);
        m_sConnectButtonText = objLang.GetString("IDS_CONNECTCAM", Session["Language"].ToString(), m_sConnectButtonText);
    }

    /// <summary>
    /// Acts as logout when a session user exists, otherwise as login.
    /// </summary>
    protected void ButtonLog_Click(object sender, EventArgs e)
    {
        MultiLang objLang = (MultiLang)Application["LanguageManager"];
        try
        {
            if (Session["Username"] != null)
            {
                // Redirect with false does not end the request, so the return is needed to stop
                // the login steps from running.
                SessionUtils.Cleanup(Application, Session);
                Response.Redirect("Default.aspx", false);
                return;
            }

            // The name is lower-cased before lookup and before it is used as a map key, so "Bob"
            // and "bob" share one session entry.
            TextBoxUsername.Text = TextBoxUsername.Text.ToLower();

            if (TextBoxUsername.Text.Length == 0 || TextBoxPwd.Text.Length == 0)
            {
                LabelError.Text = objLang.GetString("IDS_MISSING_FIELDS", Session["Language"].ToString(), "Some fields are missing");
                return;
            }
            Definitions.UserType user_type;
            string sUserOwner = "";
            // A false result means the lookup itself failed; a true result with an empty owner
            // (checked below) means the credentials did not match.
            if (!DBAccess.GetUser(Application,
                TextBoxUsername.Text,
                TextBoxPwd.Text,
                out user_type,
                out sUserOwner))
            {
                LabelError.Text = objLang.GetString("IDS_SERVERERROR", Session["Language"].ToString(), "Server error. Please try again later.");
                return;
            }
            if (sUserOwner == "")
            {
                TextBoxPwd.Text = "";
                LabelError.Text = objLang.GetString("IDS_BAD_CREDENTIALS", Session["Language"].ToString(), "Incorrect Credentials");
                return;
            }

            Dictionary<string, System.Web.SessionState.HttpSessionState> map = (Dictionary<string, System.Web.SessionState.HttpSessionState>)Application["UserSessionsMap"];
            // The map is shared by all requests, so it is locked. An older session under the same
            // name is cleaned up and replaced, so a second login ends the first.
            lock (map)
            {
                if (map.ContainsKey(TextBoxUsername.Text))
                {
                    SessionUtils.Cleanup(Application, map[TextBoxUsername.Text]);
                }
                map[TextBoxUsername.Text] = Session;
            }

            Session["Username"] = TextBoxUsername.Text;
            Session["Usertype"] = user_type;
            Session["Userowner"] = sUserOwner;

            // RegisteredCamera accounts skip the IP registration with the media server.
            if (user_type != Definitions.UserType.RegisteredCamera)
            {
                // The forwarded-for header is preferred, and REMOTE_ADDR is used when it is absent
                // or empty.
                string sUserIP = Request.ServerVariables["HTTP_X_FORWARDED_FOR"];
                if (sUserIP == null || sUserIP == "")
                    sUserIP = Request.ServerVariables["REMOTE_ADDR"];

                IPAddress address;
                if (IPAddress.TryParse(sUserIP, out address))
                {
                    if (address.AddressFamily != AddressFamily.InterNetwork)
                        sUserIP = "";
                }
                else
                    sUserIP = "";


                try
                {
                    UMEDIASERVERLib.ExternalSessionClass ExternalSessionObj = new UMEDIASERVERLib.ExternalSessionClass();
                    ExternalSessionObj.AddSessionWithIP(Session.SessionID, TextBoxUsername.Text, sUserIP);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.EventLog.WriteEntry("uVMS", "AddSessionWithIP Exception: " + ex.Message);
                    // Rethrowing sends the failure to the outer catch, which cleans up the session
                    // and shows the server error.
                    throw;
                }
            }



            // Keys take the form "Operator\n<username>" or "RegisteredUser\n<owner>". An entry is
            // added only when it is missing, so an existing timestamp is kept. Owner "admin" gets
            // no entry.
            Dictionary<string, Definitions.UpdateValue> map1 = (Dictionary<string, Definitions.UpdateValue>)Application["UpdateMap"];

            lock (map1)
            {
                switch (user_type)
                {
                    case Definitions.UserType.SimpleOperator:
                    case Definitions.UserType.OperatorRecorder:
                        {
                            if (!map1.ContainsKey("Operator\n" + TextBoxUsername.Text))
                            {
                                map1["Operator\n" + TextBoxUsername.Text] = new Definitions.UpdateValue(DateTime.Now.ToString(), "none");
                            }
                            break;
                        }
                    case Definitions.UserType.RegisteredViewer:
                    case Definitions.UserType.RegisteredViewerAndCamera:
                    case Definitions.UserType.RegisteredCamera:
                        {
                            if (sUserOwner != "admin")
                            {
                                if (!map1.ContainsKey("RegisteredUser\n" + sUserOwner))
                                {
                                    map1["RegisteredUser\n" + sUserOwner] = new Definitions.UpdateValue(DateTime.Now.ToString(), "none");
                                }
                            }
                            break;
                        }
                }
            }

            DBAccess.AddToSysLog(Application, Session["Username"].ToString(), "LogIn");

            if (user_type == Definitions.UserType.Admin)
            {
                // -1 means no pruning. For example, "30" prunes with 30, "-5" is clamped to -1 and
                // skips pruning, and "abc" throws inside the try, so the value stays -1.
                int nLogDays = -1;
                try
                {
                    nLogDays = Convert.ToInt32(ConfigurationManager.AppSettings["SysLogDays"]);
                    if (nLogDays < -1)
                        nLogDays = -1;
                }
                catch
                {
                }
                if (nLogDays != -1)
                    DBAccess.DeleteSysLog(Application, nLogDays);
            }

            // The page reloads; Page_Load then forwards admins and operators and shows the logout
            // state to everyone else.
            Response.Redirect("Default.aspx", false);
        }
        catch (Exception ex)
        {
            // Any failure cleans up the session, including the Username just stored, so the user
            // is left logged out.
            SessionUtils.Cleanup(Application, Session);
            LabelError.Text = objLang.GetString("IDS_SERVERERROR", Session["Language"].ToString(), "Server error. Please try again later.");
            System.Diagnostics.EventLog.WriteEntry("uVMS", ex.Message);
        }

    }
}
