/*
 * Serves the operator's page: each request admits only a session whose user type is SimpleOperator
 * or OperatorRecorder, redirects anyone else to Default.aspx, and then fills public string fields
 * with page text, flags and configuration values. Page_Load builds the language drop-down on the
 * first request and reads the settings. It then calls LocalizePage, which stores the drop-down's
 * selected value as Session["Language"] and replaces the text fields with strings from the
 * application's MultiLang manager. The 12-hour setting must be read before LocalizePage, because
 * LocalizePage uses it to pick the hour-format text. ButtonLog_Click clears session state through
 * SessionUtils and returns to Default.aspx.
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

public partial class Operator : System.Web.UI.Page
{
    /// <summary>
    /// Replaced on every admitted request by the OrganizationName app setting, so this initializer
    /// only holds until Page_Load reaches that read.
    /// </summary>
    public string m_sOrgName = "My Organization";
    /// <summary>
    /// Filled from Session["Username"] at the end of Page_Load, after the access check has shown
    /// that this entry is non-null.
    /// </summary>
    public string m_sUsername = "";
    /// <summary>
    /// This field and the text fields below hold English text; LocalizePage passes each field's
    /// current value as the third GetString argument and assigns the returned string back to the
    /// field.
    /// </summary>
    public string m_sLanguageText = "English";
    public string m_sUpdateProfileText = "Update Profile";
    public string m_sMainLabel = "Live streams available for viewing";
    public string m_sVideoArchive = "Search Archived Streams";
    public string m_sTitle = "Operator's Page";
    public string m_sCameraLabel = "Camera";
    public string m_sGroupLabel = "Group";
    public string m_sOperatorLabel = "Operator";
    public string m_sPlayerLinkLabel = "View Live Stream";
    public string m_sPTZLinkLabel = "PTZ URL";
    public string m_sCameraIPLabel = "Camera IP";
    public string m_sRetrieving = "Search in progress...";
    public string m_sCreateNewGroup = "New Group";
    public string m_sDeleteGroup = "Delete Group";
    public string m_sCreateNewCamera = "New Camera";
    public string m_sDeleteCamera = "Delete Camera";
    public string m_sStartRecording = "Start Recording";
    public string m_sStopRecording = "Stop Recording";
    public string m_sShowGroup = "View Group Cameras";
    public string m_sRecSchedule = "Recording Schedule";
    public string m_sSettingsCamera = "Camera Settings";
    public string m_sSettingsGroup = "Group Settings";
    public string m_sCamGroupName = "Name";
    public string m_sCamGroupURL = "URL";
    public string m_sOptional = "Optional";
    public string m_sMSConnects = "Static Broadcast";
    public string m_sLSConnects = "Dynamic Broadcast";
    public string m_sPassword = "Password";
    public string m_sVisInheritsFromGroup = "Camera inherits visibility settings from its Group";
    public string m_sSaveChanges = "Save Changes";
    public string m_sVisSettings = "Visibility Settings";
    public string m_sAccessSettings = "Allowed Viewers";
    public string m_sPlayerSettings = "Player Types";
    public string m_sVisOperatorOnly = "Operator Owner Only";
    public string m_sVisPublic = "Public View";
    public string m_sVisSelected = "Selected Access:";            
    public string m_sVisAllOperators = "All System Operators";
    public string m_sVisRegUsers = "Registered Viewers";            
		public string m_sTransport	 = "Transport";
    public string m_sUsernameText = "Username";
    public string m_sMPEG2BR = "Local or multicast IP address:port to receive MPEG2-TS from";
    public string m_sRealTimePlayer = "Real-time viewing";
    public string m_sStartHLS = "Start HLS";
    public string m_sStopHLS = "Stop HLS";
    public string m_sDynConnected = "Connected";
    public string m_sDynDisconnect = "Disconnect";
    public string m_sNoSchedule = "No schedule configured";
    public string m_sStart = "Start";
    public string m_sEnd = "End";
    public string m_sAddInterval = "Add Recording Interval";
    /// <summary>
    /// Empty until LocalizePage sets it from one of two literal defaults, chosen by
    /// m_s12HourFormat, instead of passing its own value.
    /// </summary>
    public string m_sHourFormatText = "";
    public string m_sScheduleIncorrectFormat = "Incorrect time interval values";
    public string m_sScheduleFromBigger = "End time must be later than Start time";
    public string m_sScheduleOverlap = "This time interval overlaps with existing interval";
    public string m_sShortPWD = "Password must be at least 5 characters long";
    public string m_sMissingFields = "Some fields are missing";
    public string m_sCamAlreadyExists = "Camera with this name already exists in this group. Choose a different name";
    public string m_sGroupAlreadyExists = "Group with this name already exists. Choose a different name";
    public string m_sCantChangeWhileRecordingHLS = "Unable to make changes while camera is recording / HLS";

    public string m_sConfirmCamDel = "Are you sure to delete this camera?";
    public string m_sConfirmGroupDel = "Are you sure to delete this group? All cameras in this group will be deleted";
    public string m_sConnectLocalCam = "Connect local Live Server";
    public string m_sConnOK = "Successfully connected. The camera will be online in a few seconds";
    public string m_sCancelText = "Cancel";
    public string m_sRecordingName = "Name of recording";
    public string m_sMetadata = "Metadata (optional)";
		public string m_sField1	 = "Field1";
    public string m_sField2	 = "Field2";
    public string m_sField3	 = "Field3";
    public string m_sField4	 = "Field4";
    public string m_sField5	 = "Field5";
    public string m_sVisRecSettings = "This recording will be visible to:";
    public string m_sSharedCameras = "shared cameras";
    /// <summary>
    /// A string flag rather than a bool: it stays "0" for a SimpleOperator and is set to "1" in
    /// Page_Load only for an OperatorRecorder.
    /// </summary>
    public string m_sRecorderOperator = "0";
		/// <summary>
		/// Overwritten from the 12HoursFormat app setting; LocalizePage treats only the exact
		/// string "1" as 12-hour, so values such as "true" or "12" select the 24-hour text.
		/// </summary>
		public string m_s12HourFormat = "1";
		/// <summary>
		/// Target page for the group view; it switches to ViewGroupUMS.aspx only when the
		/// GroupViewDefault setting is exactly "UMS", and otherwise this value stays.
		/// </summary>
		public string m_sShowGroupURL = "ViewGroupFlash.aspx";
	
	/// <summary>
	/// Runs on every request, including postbacks. The language box is built only on the first
	/// request, while the access check, the settings reads and localization repeat each time so the
	/// fields are filled for every render.
	/// </summary>
	protected void Page_Load(object sender, EventArgs e)
	{
        if (!IsPostBack)
        {
            // Builds the language list with the DefaultLanguage app setting as its default; if
            // that key is absent, ToString is called on null and throws. This runs before the
            // access check, so it also runs for a visitor who is about to be redirected.
            SessionUtils.CreateLanguageBox(Application, Session, DropDownListlanguage, System.Configuration.ConfigurationManager.AppSettings["DefaultLanguage"].ToString());
            // Wires the list's client-side change event to the OnLanguageChange script function
            // and returns whatever that function returns.
            DropDownListlanguage.Attributes.Add("onChange", "return OnLanguageChange();");
        }

        // The || short-circuits, so the user type is cast only when a username exists. Example: an
        // Admin session fails both inequality tests and is redirected, while a SimpleOperator or
        // OperatorRecorder session passes.
        if (Session["Username"] == null || (((Definitions.UserType)(Session["Usertype"]) != Definitions.UserType.SimpleOperator) && ((Definitions.UserType)(Session["Usertype"]) != Definitions.UserType.OperatorRecorder)))
        {
            // With endResponse true the request ends here through Response.End; the return keeps
            // the method from continuing if execution were not stopped.
            Response.Redirect("Default.aspx", true);
            return;
        }

        if ((Definitions.UserType)(Session["Usertype"]) == Definitions.UserType.OperatorRecorder)
	{
            m_sRecorderOperator = "1";
	}
	
        // Read on each admitted request; ToString throws if the OrganizationName key is absent.
        m_sOrgName = System.Configuration.ConfigurationManager.AppSettings["OrganizationName"].ToString();
	// Must come before LocalizePage, which tests this value to choose between the 12-hour and
	// 24-hour format text.
	m_s12HourFormat = System.Configuration.ConfigurationManager.AppSettings["12HoursFormat"].ToString();
	// Plain string equality is case-sensitive, so a value of "ums" keeps the Flash group page.
	if(System.Configuration.ConfigurationManager.AppSettings["GroupViewDefault"].ToString() == "UMS")
	{
		m_sShowGroupURL = "ViewGroupUMS.aspx";
	}
		
        // Called after the access check, so Session["Language"] is written only for admitted
        // users, and before m_sUsername is set.
        LocalizePage();

        m_sUsername = Session["Username"].ToString();
        // The link target is set in code on each request, while its text comes from IDS_REGUSERS
        // inside LocalizePage.
        HyperLinkRegUsers.NavigateUrl = "UsersList.aspx";

        // Copies the current ASP.NET session id into the SID control's Value on every admitted
        // request.
        SID.Value = Session.SessionID; 
	}
	
    /// <summary>
    /// For each field, calls GetString with an IDS_ key, the language stored just below and the
    /// field's current value, then assigns the result back to that field.
    /// </summary>
    void LocalizePage()
	{
		// On a postback this is the entry the user picked, so changing the list changes the
		// session language for this request and for later ones.
		Session["Language"] = DropDownListlanguage.SelectedValue;
		// The language manager is shared application state; the cast requires
		// Application["LanguageManager"] to hold a MultiLang.
		MultiLang l_lm = (MultiLang)Application["LanguageManager"];
		
		m_sLanguageText = l_lm.GetString("IDS_LANGUAGE", Session["Language"].ToString(), m_sLanguageText);
		
        // This hyperlink's text has no backing field, so a literal default is passed instead.
        HyperLinkRegUsers.Text = l_lm.GetString("IDS_REGUSERS", Session["Language"].ToString(), "Manage Registered Users");  
    
        m_sMainLabel = l_lm.GetString("IDS_PUBLICVIEW", Session["Language"].ToString(), m_sMainLabel);      
        m_sUpdateProfileText = l_lm.GetString("IDS_UPDATE_PROFILE", Session["Language"].ToString(), m_sUpdateProfileText);     
        m_sVideoArchive = l_lm.GetString("IDS_ARCHIVE", Session["Language"].ToString(), m_sVideoArchive);      
        
        m_sTitle = l_lm.GetString("IDS_OPERATORPAGE", Session["Language"].ToString(), m_sTitle);
        m_sOperatorLabel = l_lm.GetString("IDS_OPERATOR", Session["Language"].ToString(), m_sOperatorLabel);
        m_sCameraLabel = l_lm.GetString("IDS_CAMERA", Session["Language"].ToString(), m_sCameraLabel);    
        m_sGroupLabel = l_lm.GetString("IDS_GROUP", Session["Language"].ToString(), m_sGroupLabel);      
        m_sPlayerLinkLabel = l_lm.GetString("IDS_VIEWLIVESTREAM", Session["Language"].ToString(), m_sPlayerLinkLabel);      
        m_sPTZLinkLabel = l_lm.GetString("IDS_PTZLINK", Session["Language"].ToString(), m_sPTZLinkLabel);      
        m_sCameraIPLabel = l_lm.GetString("IDS_CAMERAIP", Session["Language"].ToString(), m_sCameraIPLabel);    
        
        m_sRetrieving = l_lm.GetString("IDS_RETRIEVING", Session["Language"].ToString(), m_sRetrieving);   
        m_sCreateNewGroup = l_lm.GetString("IDS_NEWGROUP", Session["Language"].ToString(), m_sCreateNewGroup);    
        m_sDeleteGroup = l_lm.GetString("IDS_DELGROUP", Session["Language"].ToString(), m_sDeleteGroup);
        m_sCreateNewCamera = l_lm.GetString("IDS_NEWCAM", Session["Language"].ToString(), m_sCreateNewCamera);    
        m_sDeleteCamera = l_lm.GetString("IDS_DELCAM", Session["Language"].ToString(), m_sDeleteCamera);    
        m_sStartRecording = l_lm.GetString("IDS_STARTREC", Session["Language"].ToString(), m_sStartRecording);
        m_sStopRecording = l_lm.GetString("IDS_STOPREC", Session["Language"].ToString(), m_sStopRecording);
        m_sShowGroup = l_lm.GetString("IDS_SHOWGROUP", Session["Language"].ToString(), m_sShowGroup);   
    
        m_sRecSchedule = l_lm.GetString("IDS_RECSCHEDULE", Session["Language"].ToString(), m_sRecSchedule);   
        m_sNoSchedule = l_lm.GetString("IDS_NOSCHEDULE", Session["Language"].ToString(), m_sNoSchedule);   
        m_sStart = l_lm.GetString("IDS_STARTSCHEDULE", Session["Language"].ToString(), m_sStart);    
        m_sEnd = l_lm.GetString("IDS_ENDSCHEDULE", Session["Language"].ToString(), m_sEnd);    
        m_sAddInterval = l_lm.GetString("IDS_ADDSCHEDULE", Session["Language"].ToString(), m_sAddInterval);    
        m_sScheduleIncorrectFormat = l_lm.GetString("IDS_INCORRECTVALUESSCHEDULE", Session["Language"].ToString(), m_sScheduleIncorrectFormat);    
        m_sScheduleFromBigger = l_lm.GetString("IDS_FROMBIGGERSCHEDULE", Session["Language"].ToString(), m_sScheduleFromBigger);    
        m_sScheduleOverlap = l_lm.GetString("IDS_OVERLAPSCHEDULE", Session["Language"].ToString(), m_sScheduleOverlap);   
        // Example: 12HoursFormat "1" looks up IDS_12HOURFORMAT with the default "12 hour format";
        // "0" or any other value looks up IDS_24HOURFORMAT with the default "24 hour format".
        if(m_s12HourFormat == "1")
			m_sHourFormatText = l_lm.GetString("IDS_12HOURFORMAT", Session["Language"].ToString(), "12 hour format");
		else
            m_sHourFormatText = l_lm.GetString("IDS_24HOURFORMAT", Session["Language"].ToString(), "24 hour format");
        
        m_sSettingsCamera = l_lm.GetString("IDS_SETTINGSCAM", Session["Language"].ToString(), m_sSettingsCamera);    
        m_sSettingsGroup = l_lm.GetString("IDS_SETTINGSGROUP", Session["Language"].ToString(), m_sSettingsGroup);    
        m_sCamGroupName = l_lm.GetString("IDS_CAMGROUPNAME", Session["Language"].ToString(), m_sCamGroupName);    
        m_sOptional = l_lm.GetString("IDS_OPTIONAL", Session["Language"].ToString(), m_sOptional);   
        m_sMSConnects = l_lm.GetString("IDS_STATICBR", Session["Language"].ToString(), m_sMSConnects);    
        m_sLSConnects = l_lm.GetString("IDS_DYNAMICBR", Session["Language"].ToString(), m_sLSConnects);    
        m_sPassword = l_lm.GetString("IDS_PASSWORD", Session["Language"].ToString(), m_sPassword);    
    
        m_sVisInheritsFromGroup = l_lm.GetString("IDS_VISINH", Session["Language"].ToString(), m_sVisInheritsFromGroup);    
        m_sSaveChanges = l_lm.GetString("IDS_SAVECHANGES", Session["Language"].ToString(), m_sSaveChanges);    
    
        m_sVisSettings = l_lm.GetString("IDS_VISSETTINGS", Session["Language"].ToString(), m_sVisSettings);   
        m_sAccessSettings = l_lm.GetString("IDS_ACCSETTINGS", Session["Language"].ToString(), m_sAccessSettings);  
        m_sPlayerSettings = l_lm.GetString("IDS_PLAYERTYPE", Session["Language"].ToString(), m_sPlayerSettings);  
        m_sVisOperatorOnly = l_lm.GetString("IDS_VISOPONLY", Session["Language"].ToString(), m_sVisOperatorOnly);   
        m_sVisPublic = l_lm.GetString("IDS_VISPUBLIC", Session["Language"].ToString(), m_sVisPublic);    
        m_sVisSelected = l_lm.GetString("IDS_VISSEL", Session["Language"].ToString(), m_sVisSelected);   
        m_sVisAllOperators = l_lm.GetString("IDS_VISALLOP", Session["Language"].ToString(), m_sVisAllOperators);   
        m_sVisRegUsers = l_lm.GetString("IDS_VISREGUSERS", Session["Language"].ToString(), m_sVisRegUsers);    
             
        m_sTransport = l_lm.GetString("IDS_TRANSPORT", Session["Language"].ToString(), m_sTransport);
        m_sUsernameText = l_lm.GetString("IDS_USERNAME", Session["Language"].ToString(), m_sUsernameText);
        m_sMPEG2BR = l_lm.GetString("IDS_MPEG2TSBR", Session["Language"].ToString(), m_sMPEG2BR); 
        m_sRealTimePlayer = l_lm.GetString("IDS_RTVIEW", Session["Language"].ToString(), m_sRealTimePlayer);  
        m_sStartHLS = l_lm.GetString("IDS_STARTHLS", Session["Language"].ToString(), m_sStartHLS);
        m_sStopHLS = l_lm.GetString("IDS_STOPTHLS", Session["Language"].ToString(), m_sStopHLS);
        m_sDynConnected = l_lm.GetString("IDS_DYNCONNECTED", Session["Language"].ToString(), m_sDynConnected);
        m_sDynDisconnect = l_lm.GetString("IDS_DYNDISCONNECT", Session["Language"].ToString(), m_sDynDisconnect);
        m_sShortPWD = l_lm.GetString("IDS_PWDTOOSHORT", Session["Language"].ToString(), m_sShortPWD);
        m_sMissingFields = l_lm.GetString("IDS_MISSING_FIELDS", Session["Language"].ToString(), m_sMissingFields);
        m_sCamAlreadyExists = l_lm.GetString("IDS_CAMEXISTS", Session["Language"].ToString(), m_sCamAlreadyExists);
        m_sGroupAlreadyExists = l_lm.GetString("IDS_GROUPEXISTS", Session["Language"].ToString(), m_sGroupAlreadyExists);
        m_sCantChangeWhileRecordingHLS = l_lm.GetString("IDS_NOCHANGEREC", Session["Language"].ToString(), m_sCantChangeWhileRecordingHLS);
        m_sConfirmCamDel = l_lm.GetString("IDS_CONFCAMDEL", Session["Language"].ToString(), m_sConfirmCamDel);
        m_sConfirmGroupDel = l_lm.GetString("IDS_CONFGROUPDEL", Session["Language"].ToString(), m_sConfirmGroupDel);
        m_sConnectLocalCam = l_lm.GetString("IDS_CONNLOCALLS", Session["Language"].ToString(), m_sConnectLocalCam);
        m_sConnOK = l_lm.GetString("IDS_CONNOK", Session["Language"].ToString(), m_sConnOK);
        m_sCancelText = l_lm.GetString("IDS_CANCEL", Session["Language"].ToString(), m_sCancelText);
        m_sRecordingName = l_lm.GetString("IDS_RECNAME", Session["Language"].ToString(), m_sRecordingName);
        m_sMetadata = l_lm.GetString("IDS_METADATA", Session["Language"].ToString(), m_sMetadata);
			m_sField1 = l_lm.GetString("IDS_FIELD1", Session["Language"].ToString(), m_sField1);
        m_sField2 = l_lm.GetString("IDS_FIELD2", Session["Language"].ToString(), m_sField2);
        m_sField3 = l_lm.GetString("IDS_FIELD3", Session["Language"].ToString(), m_sField3);
        m_sField4 = l_lm.GetString("IDS_FIELD4", Session["Language"].ToString(), m_sField4);
        m_sField5 = l_lm.GetString("IDS_FIELD5", Session["Language"].ToString(), m_sField5);
        m_sVisRecSettings = l_lm.GetString("IDS_RECVIS", Session["Language"].ToString(), m_sVisRecSettings);
        m_sSharedCameras = l_lm.GetString("IDS_SHCAMS", Session["Language"].ToString(), m_sSharedCameras);
        
        // The logout button text is set last, again with a literal default because it is a control
        // rather than a field.
        ButtonLog.Text = l_lm.GetString("IDS_LOGOUT", Session["Language"].ToString(), "Logout");
    }

    /// <summary>
    /// Handles the logout button; on that postback Page_Load runs first, so the access check has
    /// already passed by the time this runs.
    /// </summary>
    protected void ButtonLog_Click(object sender, EventArgs e)
	{
        // Hands the application and session objects to SessionUtils.Cleanup before leaving the
        // page.
        SessionUtils.Cleanup(Application, Session);
        // With endResponse false the current request finishes its page lifecycle instead of
        // aborting, and the browser still receives the redirect.
        Response.Redirect("Default.aspx", false);
    }
}
