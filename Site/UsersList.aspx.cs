/*
 * Serves the registered-users management page: each request admits a session whose user type is
 * SimpleOperator, OperatorRecorder or Admin and redirects every other visitor to Default.aspx.
 * Admitted requests take the organization name from configuration. LocalizePage then saves the
 * language drop-down's value as Session["Language"] and refreshes the public text fields from the
 * MultiLang manager. ButtonLog_Click clears the session through SessionUtils and redirects to
 * Default.aspx.
 */
using System;
using System.Data;
using System.Configuration;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Web.SessionState;
using System.Text;

public partial class UsersList : System.Web.UI.Page
{
    /// <summary>
    /// Overwritten from the OrganizationName app setting on every admitted request.
    /// </summary>
    public string m_sOrgName = "My Organization";
    public string m_sUsername = "";
    public string m_sLanguageText = "English";
    public string m_sUpdateProfileText = "Update Profile";
    
    // localization
    public string m_sMainLabel = "Registered users list";
    /// <summary>
    /// This field and those below keep English text that LocalizePage passes as the third GetString
    /// argument and then replaces with the returned string.
    /// </summary>
    public string m_sHomePage = "Main Page";
    /// <summary>
    /// Localized under IDS_REGUSERS, the same key the operator page uses for the text of its link
    /// to this page.
    /// </summary>
    public string m_sTitle = "Manage Registered Users";
    public string m_sOrg = "Company/Organization";
    public string m_sUser = "Username";
    public string m_sFirstName = "First Name";
    public string m_sLastName = "Last Name";
    public string m_sInfo = "Additional Information";
    public string m_sEMail = "EMail Address";
    public string m_sUserRights = "User Rights";
    public string m_sUpdateUserRights = "Update User Rights";
    public string m_sUserViewer = "View video feeds";
    public string m_sUserConnector = "Connect his/her camera to the system";
    public string m_sOperator = "Operator";
    public string m_sDeleteUser = "Delete User";
    public string m_sCancelText = "Cancel";
    public string m_sCreateNewUser = "Create New User";
    public string m_sNoUsersFound = "No Users Found";
	
    protected void Page_Load(object sender, EventArgs e)
    {   
		// The language list is built only on the first request; on postbacks the list keeps the
		// entry the user selected, which LocalizePage reads.
		if (!IsPostBack)
        {
            SessionUtils.CreateLanguageBox(Application, Session, DropDownListlanguage, System.Configuration.ConfigurationManager.AppSettings["DefaultLanguage"].ToString());
            DropDownListlanguage.Attributes.Add("onChange", "return OnLanguageChange();");
        }
        // Same test as on the operator page, with Admin added: any of the three types passes, and
        // any other type or a missing username is redirected. The || short-circuits, so the user
        // type is cast only when a username exists.
        if (Session["Username"] == null || (((Definitions.UserType)(Session["Usertype"]) != Definitions.UserType.SimpleOperator) && ((Definitions.UserType)(Session["Usertype"]) != Definitions.UserType.OperatorRecorder) && ((Definitions.UserType)(Session["Usertype"]) != Definitions.UserType.Admin)))
        {
            // With endResponse true the request ends here through Response.End.
            Response.Redirect("Default.aspx", true);
            return;
        }

        m_sOrgName = System.Configuration.ConfigurationManager.AppSettings["OrganizationName"].ToString();
	
        // Runs before m_sUsername is filled; it needs only the drop-down and the application's
        // language manager.
        LocalizePage();
        m_sUsername = Session["Username"].ToString();    
    }

    void LocalizePage()
	{
		// Written before any lookup, so every GetString call below uses the same language.
		Session["Language"] = DropDownListlanguage.SelectedValue;
		MultiLang l_lm = (MultiLang)Application["LanguageManager"];
		
        m_sLanguageText = l_lm.GetString("IDS_LANGUAGE", Session["Language"].ToString(), m_sLanguageText);
        m_sUpdateProfileText = l_lm.GetString("IDS_UPDATE_PROFILE", Session["Language"].ToString(), m_sUpdateProfileText);
        m_sTitle = l_lm.GetString("IDS_REGUSERS", Session["Language"].ToString(), m_sTitle);
        m_sMainLabel = l_lm.GetString("IDS_USERSLIST", Session["Language"].ToString(), m_sMainLabel);      
        m_sHomePage = l_lm.GetString("IDS_HOMEPAGE", Session["Language"].ToString(), m_sHomePage);      
        m_sOrg = l_lm.GetString("IDS_ORGNAME", Session["Language"].ToString(), m_sOrg);    
        m_sUser = l_lm.GetString("IDS_USERNAME", Session["Language"].ToString(), m_sUser);    
        m_sFirstName = l_lm.GetString("IDS_FIRSTNAME", Session["Language"].ToString(), m_sFirstName);    
        m_sLastName = l_lm.GetString("IDS_LASTNAME", Session["Language"].ToString(), m_sLastName);    
        m_sInfo = l_lm.GetString("IDS_USERINFO", Session["Language"].ToString(), m_sInfo);    
        m_sEMail = l_lm.GetString("IDS_EMAIL", Session["Language"].ToString(), m_sEMail);    
        m_sUserRights = l_lm.GetString("IDS_USERRIGHTS", Session["Language"].ToString(), m_sUserRights);   
        m_sUpdateUserRights = l_lm.GetString("IDS_UPDATERIGHTS", Session["Language"].ToString(), m_sUpdateUserRights);   
        m_sUserViewer = l_lm.GetString("IDS_USERVIEW", Session["Language"].ToString(), m_sUserViewer);   
        m_sUserConnector = l_lm.GetString("IDS_USERCONNECT", Session["Language"].ToString(), m_sUserConnector);   
        m_sOperator = l_lm.GetString("IDS_OPERATOR", Session["Language"].ToString(), m_sOperator);  
        m_sDeleteUser = l_lm.GetString("IDS_DELUSER", Session["Language"].ToString(), m_sDeleteUser);  
        m_sCancelText = l_lm.GetString("IDS_CANCEL", Session["Language"].ToString(), m_sCancelText);   
        m_sCreateNewUser = l_lm.GetString("IDS_NEWUSER", Session["Language"].ToString(), m_sCreateNewUser);  
        m_sNoUsersFound = l_lm.GetString("IDS_NOUSERS", Session["Language"].ToString(), m_sNoUsersFound);       
        
        // The button has no backing field, so a literal default is passed for its text.
        ButtonLog.Text = l_lm.GetString("IDS_LOGOUT", Session["Language"].ToString(), "Logout");
    }

    protected void ButtonLog_Click(object sender, EventArgs e)
	{
        SessionUtils.Cleanup(Application, Session);
        // With endResponse false the current request finishes normally instead of aborting, and
        // the client is still redirected.
        Response.Redirect("Default.aspx", false);
    }
}
