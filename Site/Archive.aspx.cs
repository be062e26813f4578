/*
 * Renders the archive search page's text and per-user settings. Public string fields start with
 * English defaults and are overwritten on each request from the application's MultiLang manager,
 * using the language chosen in DropDownListlanguage. Page_Load first turns away anonymous visitors
 * when public search is disabled and builds the language box on the first load only. It then calls
 * LocalizePage before clamping the first-day value and applying login-dependent settings.
 * Session["Username"] and Session["Usertype"] are read together, and Session["Language"] is
 * written here for other pages to read. Logging out clears the session through SessionUtils and
 * returns to Default.aspx.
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


using static Definitions;




public partial class Archive : System.Web.UI.Page
{
    /// <summary>
    /// Read from the OrganizationName setting on every request that passes the access check, so
    /// this default is replaced then.
    /// </summary>
    public string m_sOrgName = "My Organization";
    public string m_sLabelUsernameText = "Username";
    /// <summary>
    /// Holds the logged-in name, or is empty for anonymous visitors; Page_Load sets it after
    /// localization.
    /// </summary>
    public string m_sUsername = "";
    /// <summary>
    /// From here on, LocalizePage passes each default to MultiLang.GetString together with its IDS_
    /// key and the session language, and the result replaces the field.
    /// </summary>
    public string m_sLanguageText = "English";
    public string m_sUpdateProfileText = "Update Profile";
    public string m_sMainLabel = "Recordings available for playback";
    public string m_sHomePage = "Main Page";
    public string m_sTitle = "Search Video Archive";

    public string m_sCameraLabel = "Camera";
    public string m_sGroupLabel = "Group";
    public string m_sOperatorLabel = "Operator";
    public string m_sPlayerLinkLabel = "Playback Link";
    public string m_sRecTime = "Recording Time";
    public string m_sMetadataView = "Metadata";
    public string m_sSearch = "Search";
    public string m_sSearchTitle = "Search recorded videos using the following criteria";
    public string m_sNoRecordsFound = "No records found";
    /// <summary>
    /// A flag kept as text: it becomes "1" only when the logged-in user is an OperatorRecorder and
    /// otherwise stays "0".
    /// </summary>
    public string m_sRecorderOperator = "0";
    public string m_sRecordingName = "Name of recording";
    public string m_sField1 = "Field1";
    public string m_sField2 = "Field2";
    public string m_sField3 = "Field3";
    public string m_sField4 = "Field4";
    public string m_sField5 = "Field5";
    public string m_sInterval = "Time interval when recording was taken";
    public string m_sDay = "Day";
    public string m_sMonth = "Month";
    public string m_sYear = "Year";
    public string m_sFrom = "From";
    public string m_sTo = "To";
    public string m_sTooManyRecords = "Your search results in more than 500 records. First 500 records will be shown";
    public string m_sVisSettings = "Visibility Settings";
    public string m_sVisRecSettings = "Change visibility settings for selected records";
    public string m_sDeleteRecords = "Delete all selected records";
    public string m_sVisOperatorOnly = "Operator Owner Only";
    public string m_sVisPublic = "Public View";
    public string m_sVisSelected = "Selected Access:";
    public string m_sVisAllOperators = "All System Operators";
    public string m_sVisRegUsers = "Registered Viewers";
    public string m_sCancelText = "Cancel";
    public string m_sAccessSettings = "Allowed Viewers";
    public string m_sPlayerSettings = "Player Types";
    public string m_sUpdateVisibility = "Update Visibility Settings";
    /// <summary>
    /// First weekday as a text index; after localization Page_Load accepts only three values and
    /// resets anything else to "0".
    /// </summary>
    public string m_sFirstDay = "0";

    /// <summary>
    /// Abbreviated month names, each localized under an IDS_S-prefixed key in LocalizePage.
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
    /// Two-letter weekday names, localized the same way as the months.
    /// </summary>
    public string m_sSun = "Su";
    public string m_sMon = "Mo";
    public string m_sTue = "Tu";
    public string m_sWed = "We";
    public string m_sThu = "Th";
    public string m_sFri = "Fr";
    public string m_sSat = "Sa";
	

    /// <summary>
    /// Runs on every request, including postbacks. The steps after the access check must keep their
    /// order, because LocalizePage overwrites fields that later steps then validate or blank.
    /// </summary>
    protected void Page_Load(object sender, EventArgs e)
    {
        // Anonymous access passes only when PublicSearchAllowed is something other than "0". The
        // setting is read with ToString, so it must exist in configuration or this line throws.
        if ((Session["Username"] == null) && (System.Configuration.ConfigurationManager.AppSettings["PublicSearchAllowed"].ToString() == "0"))
        {
            // Passing true ends the response at once, so none of the page setup below runs for a
            // turned-away visitor.
            Response.Redirect("Default.aspx", true);
            return;
        }

        
        // The language list and its client-side change handler are set up once. On postbacks the
        // control is not rebuilt, so the posted selection is what LocalizePage reads.
        if (!IsPostBack)
        {
            // DefaultLanguage is read with ToString, so it must be present in configuration as
            // well.
            SessionUtils.CreateLanguageBox(Application, Session, DropDownListlanguage, System.Configuration.ConfigurationManager.AppSettings["DefaultLanguage"].ToString());
            DropDownListlanguage.Attributes.Add("onChange", "return OnLanguageChange();");
        }

        m_sOrgName = System.Configuration.ConfigurationManager.AppSettings["OrganizationName"].ToString();

        // Must run before the first-day check and the anonymous branch below: it sets m_sFirstDay
        // and m_sUpdateProfileText, which those steps then validate or clear.
        LocalizePage();
        if ((m_sFirstDay != "0") && (m_sFirstDay != "1") && (m_sFirstDay != "6")) // SU, MO, SA, wrong results default to SU.
        {
            // For example, a language entry of "2" or "Mon" ends up as "0".
            m_sFirstDay = "0";
        }

        // Usertype is unboxed to UserType only when a username is present. A logged-in session
        // must therefore also hold a UserType under Usertype, or the cast throws.
        if (Session["Username"] != null)
        {
            m_sUsername = Session["Username"].ToString();
            // Logout is offered only to logged-in users.
            ButtonLog.Visible = true;

            if (((UserType)Session["Usertype"]) == UserType.OperatorRecorder)
            {
                m_sRecorderOperator = "1";
            }
        }
        else
        {
            m_sUsername = "";
            ButtonLog.Visible = false;
            // Cleared after LocalizePage has set it, so anonymous visitors get no profile text.
            // Moving this above LocalizePage would let the localized text come back.
            m_sUpdateProfileText = "";
        }

        LabelError.Text = "";

        SID.Value = Session.SessionID;
    }


    /// <summary>
    /// Saves the dropdown's selected language to the session, then looks up each text with
    /// GetString(key, language, current value). Each field's current value is its declared default,
    /// because the page object is new on every request.
    /// </summary>
    private void LocalizePage()
    {
        // Written first because every lookup below reads it. On a postback this is the language
        // the visitor just picked, so a change takes effect in the same request.
        Session["Language"] = DropDownListlanguage.SelectedValue;

        // Application["LanguageManager"] must hold a MultiLang instance; a missing entry makes the
        // first GetString call fail.
        MultiLang theMultilang = ((MultiLang)Application["LanguageManager"]);
        
        m_sLanguageText = theMultilang.GetString("IDS_LANGUAGE", Session["Language"].ToString(), m_sLanguageText);
        m_sUpdateProfileText = theMultilang.GetString("IDS_UPDATE_PROFILE", Session["Language"].ToString(), m_sUpdateProfileText); 
        m_sTitle = theMultilang.GetString("IDS_ARCHPAGE", Session["Language"].ToString(), m_sTitle);
        m_sOperatorLabel = theMultilang.GetString("IDS_OPERATOR", Session["Language"].ToString(), m_sOperatorLabel);
        
        m_sCameraLabel = theMultilang.GetString("IDS_CAMERA", Session["Language"].ToString(), m_sCameraLabel);
        m_sGroupLabel = theMultilang.GetString("IDS_GROUP", Session["Language"].ToString(), m_sGroupLabel);
        m_sPlayerLinkLabel = theMultilang.GetString("IDS_VIEWRECORDINGS", Session["Language"].ToString(), m_sPlayerLinkLabel);
        m_sRecTime = theMultilang.GetString("IDS_RECTIME", Session["Language"].ToString(), m_sRecTime); 
        m_sMetadataView = theMultilang.GetString("IDS_METADATAVIEW", Session["Language"].ToString(), m_sMetadataView);   
        m_sSearch = theMultilang.GetString("IDS_SEARCH", Session["Language"].ToString(), m_sSearch);      

        m_sField1 = theMultilang.GetString("IDS_FIELD1", Session["Language"].ToString(), m_sField1); 
        m_sField2 = theMultilang.GetString("IDS_FIELD2", Session["Language"].ToString(), m_sField2); 
        m_sField3 = theMultilang.GetString("IDS_FIELD3", Session["Language"].ToString(), m_sField3); 
        m_sField4 = theMultilang.GetString("IDS_FIELD4", Session["Language"].ToString(), m_sField4); 
        m_sField5 = theMultilang.GetString("IDS_FIELD5", Session["Language"].ToString(), m_sField5);

        m_sRecordingName = theMultilang.GetString("IDS_RECNAME", Session["Language"].ToString(), m_sRecordingName);

        m_sSearchTitle = theMultilang.GetString("IDS_SEARCHTITLE", Session["Language"].ToString(), m_sSearchTitle); 
        m_sNoRecordsFound = theMultilang.GetString("IDS_NORECFOUND", Session["Language"].ToString(), m_sNoRecordsFound);  
        m_sInterval = theMultilang.GetString("IDS_INTERVAL", Session["Language"].ToString(), m_sInterval); 
        m_sDay = theMultilang.GetString("IDS_DAY", Session["Language"].ToString(), m_sDay); 
        m_sMonth = theMultilang.GetString("IDS_MONTH", Session["Language"].ToString(), m_sMonth); 
        m_sYear = theMultilang.GetString("IDS_YEAR", Session["Language"].ToString(), m_sYear);
        m_sFrom = theMultilang.GetString("IDS_FROM", Session["Language"].ToString(), m_sFrom);
        m_sTo = theMultilang.GetString("IDS_TO", Session["Language"].ToString(), m_sTo);
        m_sTooManyRecords = theMultilang.GetString("IDS_TOOMANY", Session["Language"].ToString(), m_sTooManyRecords);
        m_sHomePage = theMultilang.GetString("IDS_HOMEPAGE", Session["Language"].ToString(), m_sHomePage);
        // The value stored here is checked only back in Page_Load, after this method returns.
        m_sFirstDay = theMultilang.GetString("IDS_SFIRSTDAY", Session["Language"].ToString(), m_sFirstDay);

        m_sJan = theMultilang.GetString("IDS_SJAN", Session["Language"].ToString(), m_sJan);
        m_sFeb = theMultilang.GetString("IDS_SFEB", Session["Language"].ToString(), m_sFeb);
        m_sMar = theMultilang.GetString("IDS_SMAR", Session["Language"].ToString(), m_sMar);
        m_sApr = theMultilang.GetString("IDS_SAPR", Session["Language"].ToString(), m_sApr);
        m_sMay = theMultilang.GetString("IDS_SMAY", Session["Language"].ToString(), m_sMay);
        m_sJun = theMultilang.GetString("IDS_SJUN", Session["Language"].ToString(), m_sJun);
        m_sJul = theMultilang.GetString("IDS_SJUL", Session["Language"].ToString(), m_sJul);
        m_sAug = theMultilang.GetString("IDS_SAUG", Session["Language"].ToString(), m_sAug);
        m_sSep = theMultilang.GetString("IDS_SSEP", Session["Language"].ToString(), m_sSep);
        m_sOct = theMultilang.GetString("IDS_SOCT", Session["Language"].ToString(), m_sOct);
        m_sNov = theMultilang.GetString("IDS_SNOV", Session["Language"].ToString(), m_sNov);
        m_sDec = theMultilang.GetString("IDS_SDEC", Session["Language"].ToString(), m_sDec);

        m_sSun = theMultilang.GetString("IDS_SSUN", Session["Language"].ToString(), m_sSun);
        m_sMon = theMultilang.GetString("IDS_SMON", Session["Language"].ToString(), m_sMon);
        m_sTue = theMultilang.GetString("IDS_STUE", Session["Language"].ToString(), m_sTue);
        m_sWed = theMultilang.GetString("IDS_SWED", Session["Language"].ToString(), m_sWed);
        m_sThu = theMultilang.GetString("IDS_STHU", Session["Language"].ToString(), m_sThu);
        m_sFri = theMultilang.GetString("IDS_SFRI", Session["Language"].ToString(), m_sFri);
        m_sSat = theMultilang.GetString("IDS_SSAT", Session["Language"].ToString(), m_sSat);

        m_sVisSettings = theMultilang.GetString("IDS_VISSETTINGS", Session["Language"].ToString(), m_sVisSettings);
        m_sVisRecSettings = theMultilang.GetString("IDS_VISRECSETTINGS", Session["Language"].ToString(), m_sVisRecSettings);
        m_sVisOperatorOnly = theMultilang.GetString("IDS_VISOPONLY", Session["Language"].ToString(), m_sVisOperatorOnly);
        m_sVisPublic = theMultilang.GetString("IDS_VISPUBLIC", Session["Language"].ToString(), m_sVisPublic);
        m_sVisSelected = theMultilang.GetString("IDS_VISSEL", Session["Language"].ToString(), m_sVisSelected);
        m_sVisAllOperators = theMultilang.GetString("IDS_VISALLOP", Session["Language"].ToString(), m_sVisAllOperators);
        m_sVisRegUsers = theMultilang.GetString("IDS_VISREGUSERS", Session["Language"].ToString(), m_sVisRegUsers);
        m_sDeleteRecords = theMultilang.GetString("IDS_DELRECORDS", Session["Language"].ToString(), m_sDeleteRecords);
        m_sCancelText = theMultilang.GetString("IDS_CANCEL", Session["Language"].ToString(), m_sCancelText);
        m_sAccessSettings = theMultilang.GetString("IDS_ACCSETTINGS", Session["Language"].ToString(), m_sAccessSettings);
        m_sPlayerSettings = theMultilang.GetString("IDS_PLAYERTYPE", Session["Language"].ToString(), m_sPlayerSettings);
        m_sUpdateVisibility = theMultilang.GetString("IDS_UPDVIS", Session["Language"].ToString(), m_sUpdateVisibility);

        m_sMainLabel = theMultilang.GetString("IDS_RECVIEW", Session["Language"].ToString(), m_sMainLabel);
        // Operator-recorders get a different main label, looked up under IDS_RECVIEWOP with a
        // literal English default instead of a field value.
        if ((Session["Username"] != null) && (((UserType)Session["Usertype"]) == UserType.OperatorRecorder))
        {
            m_sMainLabel = theMultilang.GetString("IDS_RECVIEWOP", Session["Language"].ToString(), "Recordings available for playback (Select rows to update or delete)");
        }

        // The logout text is set even when the button is hidden for anonymous visitors.
        ButtonLog.Text = theMultilang.GetString("IDS_LOGOUT", Session["Language"].ToString(), "Logout");
    }
    /// <summary>
    /// Clears the session through SessionUtils.Cleanup before redirecting. Passing false lets the
    /// current request finish its page lifecycle instead of ending immediately.
    /// </summary>
    protected void ButtonLog_Click(object sender, EventArgs e)
    {
        SessionUtils.Cleanup(Application, Session);
        Response.Redirect("Default.aspx", false);
    }
}
