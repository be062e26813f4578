/*
 * Serves the administrator page: it admits only Admin sessions, localizes every display string
 * into public fields, and handles logout. Page_Load fills the language dropdown only on the first
 * request, then sends any session that is not an Admin to Default.aspx, then calls LocalizePage on
 * every request, postbacks included. LocalizePage stores the dropdown's selection in
 * Session["Language"], which other pages such as UpdateProfile read, and fetches each string from
 * the MultiLang object kept in Application state. The logout button clears the session through
 * SessionUtils before redirecting to Default.aspx.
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

public partial class Admin : System.Web.UI.Page
{
    /// <summary>
    /// Replaced on every load from AppSettings["OrganizationName"], so this initializer is never
    /// shown to an admitted user.
    /// </summary>
    public string m_sOrgName = "My Organization";
    public string m_sUsername = "";
    /// <summary>
    /// Each display-text initializer below is the English text that LocalizePage passes to
    /// LanguageManager.GetString as its third argument, along with the field's resource key.
    /// </summary>
    public string m_sLanguageText = "English";
    public string m_sUpdateProfileText = "Update Profile";
    public string m_sTitle = "uVMS Administration";
    public string m_sCamGroupName = "Name";
    public string m_sCreateNewGroup = "New Shared Group";
    public string m_sDeleteGroup = "Delete Group";
    public string m_sGroupAlreadyExists = "Group with this name already exists. Choose a different name";
    public string m_sCreateNewOp = "New Operator";
    public string m_sDeleteOp = "Delete Operator";
    public string m_sStopRecording = "Stop Recording";
    public string m_sDeleteOpFiles = "When deleting an Operator, remove all his recordings";
    public string m_sSaveChanges = "Save Changes";
    public string m_sConfirmOpDel = "Are you sure to delete this operator? All groups, cameras and registered users of this operator will be deleted";
    public string m_sConfirmGroupDel = "Are you sure to delete this group? All cameras in this group will be deleted";
    public string m_sSharedCameras = "shared cameras";
    public string m_sMissingFields = "Some fields are missing";
    public string m_sGroupArchPath = "Root archival folder path";
    public string m_sOperatorNoRec = "Operator can not record";
    public string m_sOperatorYesRec = "Operator can record";
    public string m_sCleanup = "System Cleanup: delete all recordings older than";
    public string m_sDay = "Day";
    public string m_sMonth = "Month";
    public string m_sYear = "Year";
    public string m_sExecuteCleanup = "Execute Cleanup";
    public string m_sUserLabel = "User";
    public string m_sActionLabel = "Action";
    public string m_sTimeLabel = "Time";
    public string m_sSysLogLabel = "User Activity Table";
    public string m_sNoRecordsFound = "No records found";
    public string m_sViewLast = "View Last";
    public string m_sDays = "Days";
    public string m_sDeleteSysLog = "Clear User Activity Table";
    /// <summary>
    /// Kept as a string and localized under IDS_SFIRSTDAY. Page_Load accepts only "0", "1" or "6"
    /// and turns any other value back into "0".
    /// </summary>
    public string m_sFirstDay = "0";

    /// <summary>
    /// Short month names, localized under the keys IDS_SJAN through IDS_SDEC.
    /// </summary>
    public string m_sJan = "Jan";
    public string m_sFeb = "Feb";
    public string m_sMar = "Mar";
    public string m_sApr = "Apr";
    public string m_sMay = "May";
    public string m_sJun = "Jun";
    public string m_sJul = "Jul";
    public string m_sAug = "Aug";
    public string m_sSep = "Sep";
    public string m_sOct = "Oct";
    public string m_sNov = "Nov";
    public string m_sDec = "Dec";
  
    /// <summary>
    /// Two-letter weekday names in Sunday-first order, localized under the keys IDS_SSUN through
    /// IDS_SSAT.
    /// </summary>
    public string m_sSun = "Su";
    public string m_sMon = "Mo";
    public string m_sTue = "Tu";
    public string m_sWed = "We";
    public string m_sThu = "Th";
    public string m_sFri = "Fr";
    public string m_sSat = "Sa";

    /// <summary>
    /// The steps must run in this order: build the dropdown, check access, localize (which also
    /// sets Session["Language"]), then validate m_sFirstDay, which LocalizePage may have replaced.
    /// </summary>
    protected void Page_Load(object sender, EventArgs e)
    {
        // The dropdown is built only on the first request. On a postback it keeps the user's
        // selection from view state, so LocalizePage reads the newly chosen language instead of
        // the default.
        if (!IsPostBack)
        {
            SessionUtils.CreateLanguageBox(Application, Session, DropDownListlanguage, ConfigurationManager.AppSettings["DefaultLanguage"].ToString());
            // The client-side change event runs the script function OnLanguageChange and returns
            // its result.
            DropDownListlanguage.Attributes.Add("onChange", "return OnLanguageChange();");
        }

        // Requests with no Username, or with a Usertype other than Admin, go to Default.aspx.
        // Passing true ends the response, so localization never runs for them. The language box is
        // built before this check, so it is filled even for requests that get rejected.
        if (Session["Username"] == null || (((Definitions.UserType)Session["Usertype"]) != Definitions.UserType.Admin))
        {
            Response.Redirect("Default.aspx", true);
            return;
        }
        m_sOrgName = ConfigurationManager.AppSettings["OrganizationName"].ToString();
        // Must come before the m_sFirstDay check below, because LocalizePage can overwrite
        // m_sFirstDay with a localized value.
        LocalizePage();
        // Example: a language that supplies "2" ends up with "0", while "1" or "6" is kept.
        if (m_sFirstDay != "0" && m_sFirstDay != "1" && m_sFirstDay != "6")
        {
            m_sFirstDay = "0";
        }
        HyperLinkRegUsers.NavigateUrl = "UsersList.aspx";
    }
   
    /// <summary>
    /// Reads the language from the dropdown rather than from the session, so a language picked on a
    /// postback takes effect in the same response. Each display field is then replaced by its
    /// localized text for that language.
    /// </summary>
    private void LocalizePage()
    {
        // This is where the session language is written. Pages that read Session["Language"]
        // later, such as UpdateProfile, use this value.
        Session["Language"] = DropDownListlanguage.SelectedValue;
        // One MultiLang instance is held in Application state and shared by all sessions. Every
        // page here casts it the same way.
        MultiLang LanguageManager = (MultiLang)Application["LanguageManager"];
        m_sLanguageText = LanguageManager.GetString("IDS_LANGUAGE", Session["Language"].ToString(), m_sLanguageText);
        // The link text and the logout button text (at the end) use literal English defaults,
        // because no field backs them.
        HyperLinkRegUsers.Text = LanguageManager.GetString("IDS_REGUSERS", Session["Language"].ToString(), "Manage Registered Users");
        m_sUpdateProfileText = LanguageManager.GetString("IDS_UPDATE_PROFILE", Session["Language"].ToString(), m_sUpdateProfileText);
        m_sTitle = LanguageManager.GetString("IDS_ADMINPAGE", Session["Language"].ToString(), m_sTitle);
        m_sCamGroupName = LanguageManager.GetString("IDS_CAMGROUPNAME", Session["Language"].ToString(), m_sCamGroupName);
        m_sCreateNewGroup = LanguageManager.GetString("IDS_NEWSHAREDGROUP", Session["Language"].ToString(), m_sCreateNewGroup);
        m_sDeleteGroup = LanguageManager.GetString("IDS_DELGROUP", Session["Language"].ToString(), m_sDeleteGroup);
        m_sCreateNewOp = LanguageManager.GetString("IDS_NEWOPERATOR", Session["Language"].ToString(), m_sCreateNewOp);
        m_sDeleteOp = LanguageManager.GetString("IDS_DELOPERATOR", Session["Language"].ToString(), m_sDeleteOp);
        m_sStopRecording = LanguageManager.GetString("IDS_STOPREC", Session["Language"].ToString(), m_sStopRecording);
        m_sGroupAlreadyExists = LanguageManager.GetString("IDS_GROUPEXISTS", Session["Language"].ToString(), m_sGroupAlreadyExists);
        m_sDeleteOpFiles = LanguageManager.GetString("IDS_DELOPFILES", Session["Language"].ToString(), m_sDeleteOpFiles);
        m_sMissingFields = LanguageManager.GetString("IDS_MISSING_FIELDS", Session["Language"].ToString(), m_sMissingFields);
        m_sSaveChanges = LanguageManager.GetString("IDS_SAVECHANGES", Session["Language"].ToString(), m_sSaveChanges);
        m_sConfirmOpDel = LanguageManager.GetString("IDS_CONFOPDEL", Session["Language"].ToString(), m_sConfirmOpDel);
        m_sConfirmGroupDel = LanguageManager.GetString("IDS_CONFGROUPDEL", Session["Language"].ToString(), m_sConfirmGroupDel);
        m_sDay = LanguageManager.GetString("IDS_DAY", Session["Language"].ToString(), m_sDay);
        m_sMonth = LanguageManager.GetString("IDS_MONTH", Session["Language"].ToString(), m_sMonth);
        m_sYear = LanguageManager.GetString("IDS_YEAR", Session["Language"].ToString(), m_sYear);
        m_sSharedCameras = LanguageManager.GetString("IDS_SHCAMS", Session["Language"].ToString(), m_sSharedCameras);
        m_sGroupArchPath = LanguageManager.GetString("IDS_ARCHPATH", Session["Language"].ToString(), m_sGroupArchPath);
        m_sOperatorNoRec = LanguageManager.GetString("IDS_OPNOREC", Session["Language"].ToString(), m_sOperatorNoRec);
        m_sOperatorYesRec = LanguageManager.GetString("IDS_OPYESREC", Session["Language"].ToString(), m_sOperatorYesRec);
        m_sCleanup = LanguageManager.GetString("IDS_CLEANUP", Session["Language"].ToString(), m_sCleanup);
        m_sExecuteCleanup = LanguageManager.GetString("IDS_EXECUTECLEANUP", Session["Language"].ToString(), m_sExecuteCleanup);
        m_sUserLabel = LanguageManager.GetString("IDS_USER", Session["Language"].ToString(), m_sUserLabel);
        m_sActionLabel = LanguageManager.GetString("IDS_ACTION", Session["Language"].ToString(), m_sActionLabel);
        m_sTimeLabel = LanguageManager.GetString("IDS_TIME", Session["Language"].ToString(), m_sTimeLabel);
        m_sSysLogLabel = LanguageManager.GetString("IDS_SYSLOG", Session["Language"].ToString(), m_sSysLogLabel);
        m_sNoRecordsFound = LanguageManager.GetString("IDS_NORECFOUND", Session["Language"].ToString(), m_sNoRecordsFound);
        m_sViewLast = LanguageManager.GetString("IDS_VIEWLAST", Session["Language"].ToString(), m_sViewLast);
        m_sDays = LanguageManager.GetString("IDS_DAYS", Session["Language"].ToString(), m_sDays);
        m_sDeleteSysLog = LanguageManager.GetString("IDS_DELSYSLOG", Session["Language"].ToString(), m_sDeleteSysLog);
        // Only localized here. Its range is enforced back in Page_Load.
        m_sFirstDay = LanguageManager.GetString("IDS_SFIRSTDAY", Session["Language"].ToString(), m_sFirstDay);

        m_sJan = LanguageManager.GetString("IDS_SJAN", Session["Language"].ToString(), m_sJan);
        m_sFeb = LanguageManager.GetString("IDS_SFEB", Session["Language"].ToString(), m_sFeb);
        m_sMar = LanguageManager.GetString("IDS_SMAR", Session["Language"].ToString(), m_sMar);
        m_sApr = LanguageManager.GetString("IDS_SAPR", Session["Language"].ToString(), m_sApr);
        m_sMay = LanguageManager.GetString("IDS_SMAY", Session["Language"].ToString(), m_sMay);
        m_sJun = LanguageManager.GetString("IDS_SJUN", Session["Language"].ToString(), m_sJun);
        m_sJul = LanguageManager.GetString("IDS_SJUL", Session["Language"].ToString(), m_sJul);
        m_sAug = LanguageManager.GetString("IDS_SAUG", Session["Language"].ToString(), m_sAug);
        m_sSep = LanguageManager.GetString("IDS_SSEP", Session["Language"].ToString(), m_sSep);
        m_sOct = LanguageManager.GetString("IDS_SOCT", Session["Language"].ToString(), m_sOct);
        m_sNov = LanguageManager.GetString("IDS_SNOV", Session["Language"].ToString(), m_sNov);
        m_sDec = LanguageManager.GetString("IDS_SDEC", Session["Language"].ToString(), m_sDec);
        
        m_sSun = LanguageManager.GetString("IDS_SSUN", Session["Language"].ToString(), m_sSun);
        m_sMon = LanguageManager.GetString("IDS_SMON", Session["Language"].ToString(), m_sMon);
        m_sTue = LanguageManager.GetString("IDS_STUE", Session["Language"].ToString(), m_sTue);
        m_sWed = LanguageManager.GetString("IDS_SWED", Session["Language"].ToString(), m_sWed);
        m_sThu = LanguageManager.GetString("IDS_STHU", Session["Language"].ToString(), m_sThu);
        m_sFri = LanguageManager.GetString("IDS_SFRI", Session["Language"].ToString(), m_sFri);
        m_sSat = LanguageManager.GetString("IDS_SSAT", Session["Language"].ToString(), m_sSat);
        ButtonLog.Text = LanguageManager.GetString("IDS_LOGOUT", Session["Language"].ToString(), "Logout");
    }
    
    /// <summary>
    /// Logs the user out: clears the session through SessionUtils, then returns to the start page.
    /// </summary>
    protected void ButtonLog_Click(object sender, EventArgs e)
    {
        SessionUtils.Cleanup(Application, Session);
        // Passing false does not end the response at once, so the rest of the page lifecycle still
        // runs after the redirect is set.
        Response.Redirect("Default.aspx", false);
    }
}
