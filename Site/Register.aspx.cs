/*
 * Creates a new account for a logged-in operator, operator-recorder or admin; for any other
 * visitor m_sSuccess becomes "ERROR" and nothing else happens. An "Operator" query parameter on
 * the first load picks one of two form modes. Operator mode shows recording-right radio buttons
 * and a website field, viewer mode shows view and connect checkboxes, and later code tells the
 * modes apart by whether RadioButtonOpRec is visible. ButtonRegister_Click validates the input,
 * maps the chosen rights to a UserType, stores the user through DBAccess.AddNewUser, refreshes
 * operator data or an application timestamp, and logs the action. m_sSuccess carries the outcome:
 * "ERROR", a localized success text or empty.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

using System.Diagnostics;

using static Definitions;


public partial class Register : System.Web.UI.Page
{
    public string m_sTitle = "Register New User";
    /// <summary>
    /// Empty after a normal load, "ERROR" when access or operator creation is refused, or the
    /// localized success text after a registration.
    /// </summary>
    public string m_sSuccess = "";


	
    protected void Page_Load(object sender, EventArgs e)
    {
        // A username alone is not enough: the session's Usertype must be one of these three types.
        // It must hold a UserType whenever Username is set, or the unboxing cast throws.
        if ((Session["Username"] == null) || ((((UserType)Session["Usertype"]) != UserType.SimpleOperator) && (((UserType)Session["Usertype"]) != UserType.OperatorRecorder) && (((UserType)Session["Usertype"]) != UserType.Admin)))
        {
            m_sSuccess = "ERROR";
            // Returning here skips localization and field setup, but it does not stop a posted
            // button event, so the click handler repeats this check.
            return;
        }

        if (!IsPostBack)
        {
            // Only the presence of the parameter matters, not its value; the mode is chosen once,
            // on the first load.
            if (Request.Params["Operator"] != null)
            {
                CheckBoxView.Visible = false;
                CheckBoxConnect.Visible = false;
                // Operators start with the non-recording right selected.
                RadioButtonOpNoRec.Checked = true;
            }
            else
            {
                RadioButtonOpNoRec.Visible = false;
                RadioButtonOpRec.Visible = false;
                // Viewers start with both rights checked.
                CheckBoxView.Checked = true;
                CheckBoxConnect.Checked = true;
                LabelURL.Visible = false;
                TextBoxURL.Visible = false;
            }

            

            LocalizePage();

            // The answer box starts filled so the required answer is never empty. Left unchanged
            // with the first question, the stored secret word would be "0-----".
            TextBoxSeqAnswer.Text = "-----";

        }
        LabelError.Text = "";
        // Clears any result from a previous request; the click handler runs after this and may set
        // it again.
        m_sSuccess = "";
    }

    /// <summary>
    /// Runs only on the first load. It reads Session["Language"] with ToString, so the session must
    /// already hold a language.
    /// </summary>
    private void LocalizePage()
    {
        MultiLang theMultilang = ((MultiLang)Application["LanguageManager"]);

        m_sTitle = theMultilang.GetString("IDS_REGISTERPAGE", Session["Language"].ToString(), m_sTitle);
        LabelText.Text = theMultilang.GetString("IDS_REGPROMPT", Session["Language"].ToString(), "Please provide the following information for a new user:");
        LabelRights.Text = theMultilang.GetString("IDS_USERRIGHTS", Session["Language"].ToString(), "User Rights");
        LabelOptFields.Text = theMultilang.GetString("IDS_OPTFIELDS", Session["Language"].ToString(), "The following fields are optional:");

        LabelUsername.Text = theMultilang.GetString("IDS_USERNAME", Session["Language"].ToString(), "Username");
        LabelPWD.Text = theMultilang.GetString("IDS_PASSWORD", Session["Language"].ToString(), "Password");
        LabelConfPWD.Text = theMultilang.GetString("IDS_CNFPASSWORD", Session["Language"].ToString(), "Confirm Password");
        LabelFirstName.Text = theMultilang.GetString("IDS_FIRSTNAME", Session["Language"].ToString(), "First Name");
        LabelLastName.Text = theMultilang.GetString("IDS_LASTNAME", Session["Language"].ToString(), "Last Name");
        LabelEMail.Text = theMultilang.GetString("IDS_EMAIL", Session["Language"].ToString(), "EMail Address");
        LabelOrgName.Text = theMultilang.GetString("IDS_ORGNAME", Session["Language"].ToString(), "Company/Organization");
        LabelUserInfo.Text = theMultilang.GetString("IDS_USERINFO", Session["Language"].ToString(), "Additional Information");

        ButtonRegister.Text = theMultilang.GetString("IDS_REGISTER", Session["Language"].ToString(), "Register");

        CheckBoxView.Text = theMultilang.GetString("IDS_USERVIEW", Session["Language"].ToString(), "View video feeds");
        CheckBoxConnect.Text = theMultilang.GetString("IDS_USERCONNECT", Session["Language"].ToString(), "Connect his/her camera to the system");
        RadioButtonOpNoRec.Text = theMultilang.GetString("IDS_OPNOREC", Session["Language"].ToString(), "Operator can not record");
        RadioButtonOpRec.Text = theMultilang.GetString("IDS_OPYESREC", Session["Language"].ToString(), "Operator can record");
        LabelURL.Text = theMultilang.GetString("IDS_OPURL", Session["Language"].ToString(), "Website");

        LabelSeqQuestion.Text = theMultilang.GetString("IDS_SECQUEST", Session["Language"].ToString(), "Select a security question");
        LabelSeqAnswer.Text = theMultilang.GetString("IDS_SECANS", Session["Language"].ToString(), "Your Answer");

        LabelChangeInfo.Text = theMultilang.GetString("IDS_CHANGEINFO", Session["Language"].ToString(), "It is recommended for a new user to change his/her password and security answer");

        
        // These are the same five questions in the same order as on the password recovery page,
        // since the selected index is stored as part of the secret word.
        DropDownListSeqQuestions.Items.Clear();
        DropDownListSeqQuestions.Items.Add(theMultilang.GetString("IDS_SECQ1", Session["Language"].ToString(), "What was your childhood nickname?"));
        DropDownListSeqQuestions.Items.Add(theMultilang.GetString("IDS_SECQ2", Session["Language"].ToString(), "What is the name of your favorite childhood friend?"));
        DropDownListSeqQuestions.Items.Add(theMultilang.GetString("IDS_SECQ3", Session["Language"].ToString(), "What was your first pet's name?"));
        DropDownListSeqQuestions.Items.Add(theMultilang.GetString("IDS_SECQ4", Session["Language"].ToString(), "What was the last name of your favorite teacher in school?"));
        DropDownListSeqQuestions.Items.Add(theMultilang.GetString("IDS_SECQ5", Session["Language"].ToString(), "What is your maternal grandmother's maiden name?"));
        DropDownListSeqQuestions.SelectedIndex = 0;
    }


    protected void ButtonRegister_Click(object sender, EventArgs e)
    {
        // Repeated because Page_Load's return does not prevent this handler from running on a
        // postback.
        if ((Session["Username"] == null) || ((((UserType)Session["Usertype"]) != UserType.SimpleOperator) && (((UserType)Session["Usertype"]) != UserType.OperatorRecorder) && (((UserType)Session["Usertype"]) != UserType.Admin)))
        {
            return;
        }

        MultiLang theMultilang = ((MultiLang)Application["LanguageManager"]);

        try
        {
            // Usernames are stored lowercase and trimmed, with double quotes turned into single
            // quotes; an input of John"Doe with surrounding spaces becomes john'doe. The checks
            // below use this cleaned value.
            TextBoxUsername.Text = TextBoxUsername.Text.ToLower().Trim();
            TextBoxUsername.Text = TextBoxUsername.Text.Replace("\"", "'");
            // Password fields are not trimmed, so spaces in them count toward length and must
            // match exactly.
            TextBoxSeqAnswer.Text = TextBoxSeqAnswer.Text.Trim();
            TextBoxURL.Text = TextBoxURL.Text.Trim();

            // Organization name, extra information and website are optional and are not checked
            // for emptiness.
            if ((TextBoxUsername.Text.Length == 0) || (TextBoxPWD.Text.Length == 0) || (TextBoxConfPWD.Text.Length == 0) || (TextBoxFirstName.Text.Length == 0) || (TextBoxLastName.Text.Length == 0) || (TextBoxEmail.Text.Length == 0) || (TextBoxSeqAnswer.Text.Length == 0))
            {
                LabelError.Text = theMultilang.GetString("IDS_MISSING_FIELDS", Session["Language"].ToString(), "Some fields are missing");
                return;
            }
            else if ((TextBoxUsername.Text.Length > 50) || (TextBoxPWD.Text.Length > 50) || (TextBoxConfPWD.Text.Length > 50) || (TextBoxFirstName.Text.Length > 50) || (TextBoxLastName.Text.Length > 50) || (TextBoxEmail.Text.Length > 50) || (TextBoxURL.Text.Length > 100) || (TextBoxOrgName.Text.Length > 50) || (TextBoxUserInfo.Text.Length > 50) || (TextBoxSeqAnswer.Text.Length > 50))
            {
                // Reached when any field exceeds 50 characters, or the website exceeds 100;
                // exactly 50 is accepted.
                LabelError.Text = theMultilang.GetString("IDS_FIELDSTOOLONG", Session["Language"].ToString(), "All fields must be less than 50 characters");
                return;
            }
            else if ((TextBoxUsername.Text.Length < 5) || (TextBoxPWD.Text.Length < 5))
            {
                // The username is measured after cleaning, and the password as typed; both need at
                // least 5 characters.
                LabelError.Text = theMultilang.GetString("IDS_FIELDSTOOSHORT", Session["Language"].ToString(), "Username and Password must be at least 5 characters long");
                return;
            }
            else if (TextBoxPWD.Text != TextBoxConfPWD.Text)
            {
                // Both password boxes are emptied so the user retypes them.
                TextBoxPWD.Text = TextBoxConfPWD.Text = "";
                LabelError.Text = theMultilang.GetString("IDS_PWDMISMATCH", Session["Language"].ToString(), "The confirmed password does not match!");
                return;
            }
            else if (TextBoxEmail.Text.IndexOf('@') == -1)
            {
                // The only email check is that an @ appears somewhere in the text.
                LabelError.Text = theMultilang.GetString("IDS_BADEMAIL", Session["Language"].ToString(), "Please enter correct EMail address");
                return;
            }
            else if (DBAccess.UserExists(Application, TextBoxUsername.Text) == true)
            {
                // Checked with the cleaned, lowercase name that would be stored.
                LabelError.Text = theMultilang.GetString("IDS_USEREXIST", Session["Language"].ToString(), "Username already exists. Choose a different username");
                return;
            }
            else if ((RadioButtonOpRec.Visible == false) && (CheckBoxView.Checked == false) && (CheckBoxConnect.Checked == false))
            {
                // This rule applies only in viewer mode, where the radio buttons are hidden.
                LabelError.Text = theMultilang.GetString("IDS_USERNORIGHTS", Session["Language"].ToString(), "At least one of the checkboxes must be checked");
                return;
            }

            if (((UserType)Session["Usertype"]) != UserType.Admin) // not allowed
            {
                // Only admins may create operators. Any other allowed user who submits in operator
                // mode gets "ERROR", with no text in LabelError.
                if (RadioButtonOpRec.Visible == true)
                {
                    m_sSuccess = "ERROR";
                    return;
                }
            }

            // Empty optional fields are stored as the text "none".
            String sUserInfo = TextBoxUserInfo.Text;
            if (sUserInfo.Length == 0)
            {
                sUserInfo = "none";
            }
            String sOrgName = TextBoxOrgName.Text;
            if (sOrgName.Length == 0)
            {
                sOrgName = "none";
            }
            String sURL = TextBoxURL.Text;
            if (sURL.Length == 0)
            {
                sURL = "none";
            }

            // Question index and answer are joined: for example, index 3 with the answer "Smith"
            // gives "3Smith". The recovery page rebuilds the value the same way.
            String sSecretWord = DropDownListSeqQuestions.SelectedIndex.ToString() + TextBoxSeqAnswer.Text;

            Definitions.UserType utTemp;

            // The visibility of the recording radio button tells operator mode from viewer mode.
            if (RadioButtonOpRec.Visible == true)  // Operator
            {
                if (RadioButtonOpRec.Checked == true)
                {
                    utTemp = UserType.OperatorRecorder;
                }
                else
                {
                    utTemp = UserType.SimpleOperator;
                }
            }
            else
            {
                // Viewer rights map as follows: both boxes give RegisteredViewerAndCamera, view
                // only gives RegisteredViewer, and connect only gives RegisteredCamera.
                if ((CheckBoxView.Checked == true) && (CheckBoxConnect.Checked == true))
                {
                    utTemp = UserType.RegisteredViewerAndCamera;
                }
                else if ((CheckBoxView.Checked == true) && (CheckBoxConnect.Checked == false))
                {
                    utTemp = UserType.RegisteredViewer;
                }
                else // Checkbox2 must be checked so no need to check
                {
                    utTemp = UserType.RegisteredCamera;
                }

            }

            // The logged-in user's name is passed as the creator of the new account.
            DBAccess.AddNewUser(Application, TextBoxUsername.Text, TextBoxPWD.Text, sOrgName, TextBoxFirstName.Text, TextBoxLastName.Text, TextBoxEmail.Text, sUserInfo,
                Session["Username"].ToString(), utTemp, sSecretWord, sURL);

            // New operators refresh the operator tree. Other users only update an application-wide
            // timestamp, stored as text in the server's current culture format.
            if ((utTemp == UserType.OperatorRecorder) || (utTemp == UserType.SimpleOperator))
            {
                SessionUtils.UpdateOperatorTree(Application, TextBoxUsername.Text);
            }
            else
            {
                Application["LastExternalUserUpdate"] = DateTime.Now.ToString();
            }
            // Set only after the insert and the refresh succeed; an exception before this leaves
            // it empty and shows the server error instead.
            m_sSuccess = theMultilang.GetString("IDS_REGISTERED", Session["Language"].ToString(), "User registered");

            if ((utTemp == UserType.OperatorRecorder) || (utTemp == UserType.SimpleOperator))
            {
                DBAccess.AddToSysLog(Application, Session["Username"].ToString(), "Create Operator: " + TextBoxUsername.Text);
            }
            else
            {
                DBAccess.AddToSysLog(Application, Session["Username"].ToString(), "Create User: " + TextBoxUsername.Text);
            }
        }
        catch (Exception ex)
        {
            // Only the exception message is logged, under the "uVMS" event source.
            LabelError.Text = theMultilang.GetString("IDS_SERVERERROR", Session["Language"].ToString(), "Server error. Please try again later.");
            EventLog.WriteEntry("uVMS", ex.Message);
        }
    }
}
