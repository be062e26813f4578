/*
 * Lets a signed-in user update either their profile details or their password, chosen by two radio
 * buttons. Results are reported through the public m_sSuccess string and LabelError. On the first
 * request, Page_Load loads the user's record through DBAccess, hides the website field for
 * non-operators, fills the text boxes and localizes the labels. Postbacks skip all of that and
 * rely on the values posted back. ButtonUpdate_Click validates the branch that is selected, writes
 * it through DBAccess and adds a system-log entry. The security question and its answer are stored
 * together in one string whose first character is the question's index in the dropdown.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

public partial class UpdateProfile : System.Web.UI.Page
{
    public string m_sTitle = "Update Profile";
    /// <summary>
    /// Set to "ERROR" when there is no login or no user record, and to the localized "Changes
    /// Saved" after a successful update. Otherwise it is cleared to "" on every load.
    /// </summary>
    public string m_sSuccess = "";
    /// <summary>
    /// Filled only on the first request. A new page instance serves each postback, so the click
    /// handler fetches the user again instead of using this field.
    /// </summary>
    Definitions.UVMSUser m_UserInfo;
    protected void Page_Load(object sender, EventArgs e)
    {
        // Without a login the page only flags "ERROR"; it does not redirect.
        if(Session["Username"] == null)
        {
            m_sSuccess = "ERROR";
            return;
        }

        // Only the first request loads stored values. On a postback the boxes keep what the user
        // typed.
        if (!IsPostBack)
        {
            m_UserInfo = DBAccess.GetUserInfo(Application, Session["Username"].ToString());
            if (m_UserInfo == null)
            {
                m_sSuccess = "ERROR";
                return;
            }
            // The website label and box stay visible only for SimpleOperator and OperatorRecorder
            // users.
            if (m_UserInfo.usertype != Definitions.UserType.SimpleOperator && m_UserInfo.usertype != Definitions.UserType.OperatorRecorder)
            {
                LabelURL.Visible = false;
                TextBoxURL.Visible = false;
            }

            TextBoxFirstName.Text = m_UserInfo.sFirstName;
            TextBoxLastName.Text = m_UserInfo.sLastName;
            TextBoxEMail.Text = m_UserInfo.sEMail;
            TextBoxOrgName.Text = m_UserInfo.sOrgName;
            TextBoxUserInfo.Text = m_UserInfo.sInfo;
            TextBoxURL.Text = m_UserInfo.sURL;
            // sSecretWord holds the question index as its first character, followed by the answer.
            // Example: "2Rex" shows "Rex" here, and the dropdown selects index 2 below.
            TextBoxSeqAnswer.Text = m_UserInfo.sSecretWord.Substring(1);
            // Must run before SelectedIndex is set, because LocalizePage clears and refills the
            // question dropdown.
            LocalizePage();
            DropDownListSeqQuestions.SelectedIndex = Convert.ToInt32(m_UserInfo.sSecretWord.Substring(0, 1));
        }
        // Both messages are reset on every load. The click handler runs after Page_Load, so it can
        // still set new values.
        LabelError.Text = "";
        m_sSuccess = "";
    }

    /// <summary>
    /// Uses Session["Language"], which is set elsewhere (for example by Admin.LocalizePage). It is
    /// called only on the first request.
    /// </summary>
    private void LocalizePage()
    {
        MultiLang LanguageManager = (MultiLang)Application["LanguageManager"];
        m_sTitle = LanguageManager.GetString("IDS_UPDATE_PROFILE", Session["Language"].ToString(), m_sTitle);
        LabelOptFields.Text = LanguageManager.GetString("IDS_OPTFIELDS", Session["Language"].ToString(), "The following fields are optional:");
        LabelOldPWD.Text = LanguageManager.GetString("IDS_CURPASSWORD", Session["Language"].ToString(), "Current Password");
        LabelPWD.Text = LanguageManager.GetString("IDS_NEWPASSWORD", Session["Language"].ToString(), "Password");
        LabelConfPWD.Text = LanguageManager.GetString("IDS_CNFPASSWORD", Session["Language"].ToString(), "Confirm Password");
        LabelFirstName.Text = LanguageManager.GetString("IDS_FIRSTNAME", Session["Language"].ToString(), "First Name");
        LabelLastName.Text = LanguageManager.GetString("IDS_LASTNAME", Session["Language"].ToString(), "Last Name");
        LabelEMail.Text = LanguageManager.GetString("IDS_EMAIL", Session["Language"].ToString(), "EMail Address");
        LabelOrgName.Text = LanguageManager.GetString("IDS_ORGNAME", Session["Language"].ToString(), "Company/Organization");
        LabelUserInfo.Text = LanguageManager.GetString("IDS_USERINFO", Session["Language"].ToString(), "Additional Information");
        ButtonUpdate.Text = LanguageManager.GetString("IDS_SAVECHANGES", Session["Language"].ToString(), "Save Changes");
        // Uses the same key as the title and passes the already-localized m_sTitle as the third
        // argument.
        RadioButtonProfile.Text = LanguageManager.GetString("IDS_UPDATE_PROFILE", Session["Language"].ToString(), m_sTitle);
        RadioButtonPWD.Text = LanguageManager.GetString("IDS_UDPPWD", Session["Language"].ToString(), "Update Password");
        LabelURL.Text = LanguageManager.GetString("IDS_OPURL", Session["Language"].ToString(), "Website");
        LabelSeqQuestion.Text = LanguageManager.GetString("IDS_SECQUEST", Session["Language"].ToString(), "Select a security question");
        LabelSeqAnswer.Text = LanguageManager.GetString("IDS_SECANS", Session["Language"].ToString(), "Your Answer");

        // Clearing the list first prevents duplicate items. The order of the five Adds fixes the
        // indices 0–4 that are stored as the first character of sSecretWord.
        DropDownListSeqQuestions.Items.Clear();
        DropDownListSeqQuestions.Items.Add(LanguageManager.GetString("IDS_SECQ1", Session["Language"].ToString(), "What was your childhood nickname?"));
        DropDownListSeqQuestions.Items.Add(LanguageManager.GetString("IDS_SECQ2", Session["Language"].ToString(), "What is the name of your favorite childhood friend?"));
        DropDownListSeqQuestions.Items.Add(LanguageManager.GetString("IDS_SECQ3", Session["Language"].ToString(), "What was your first pet's name?"));
        DropDownListSeqQuestions.Items.Add(LanguageManager.GetString("IDS_SECQ4", Session["Language"].ToString(), "What was the last name of your favorite teacher in school?"));
        DropDownListSeqQuestions.Items.Add(LanguageManager.GetString("IDS_SECQ5", Session["Language"].ToString(), "What is your maternal grandmother's maiden name?"));
    }
    /// <summary>
    /// Validates and saves one branch, chosen by RadioButtonProfile. Each failed check sets
    /// LabelError and returns before anything is written, and m_sSuccess is set only when every
    /// check passes.
    /// </summary>
    protected void ButtonUpdate_Click(object sender, EventArgs e)
    {
        if (Session["Username"] == null)
        {
            return;
        }
        MultiLang LanguageManager = (MultiLang)Application["LanguageManager"];
        try
        {
            // The trimmed values are written back into the boxes, so they are what gets validated,
            // stored and shown again.
            TextBoxSeqAnswer.Text = TextBoxSeqAnswer.Text.Trim();
            TextBoxURL.Text = TextBoxURL.Text.Trim();
            if (RadioButtonProfile.Checked)
            {
                // First name, last name, e-mail and security answer are required. Organization,
                // additional information and website are optional.
                if (TextBoxFirstName.Text.Length == 0 || TextBoxLastName.Text.Length == 0 || TextBoxEMail.Text.Length == 0 ||
                    TextBoxSeqAnswer.Text.Length == 0)
                {
                    LabelError.Text = LanguageManager.GetString("IDS_MISSING_FIELDS", Session["Language"].ToString(), "Some fields are missing");
                    return;
                }

                // The limits are 50 characters, except the website, which allows 100.
                if (TextBoxFirstName.Text.Length > 50 || TextBoxLastName.Text.Length > 50 || TextBoxEMail.Text.Length > 50 ||
                    TextBoxURL.Text.Length > 100 || TextBoxOrgName.Text.Length > 50 || TextBoxSeqAnswer.Text.Length > 50 ||
                    TextBoxUserInfo.Text.Length > 50)
                {
                    LabelError.Text = LanguageManager.GetString("IDS_FIELDSTOOLONG", Session["Language"].ToString(), "All fields must be less than 50 characters");
                    return;
                }

                // The only e-mail check is that the address contains an '@'.
                if (TextBoxEMail.Text.IndexOf('@') == -1)
                {
                    LabelError.Text = LanguageManager.GetString("IDS_BADEMAIL", Session["Language"].ToString(), "Please enter correct EMail address");
                    return;
                }

                // Empty optional fields are stored as the text "none" rather than as empty
                // strings.
                string sAddInfo = TextBoxUserInfo.Text;
                if (sAddInfo.Length == 0)
                    sAddInfo = "none";
                string sOrgName = TextBoxOrgName.Text;
                if (sOrgName.Length == 0)
                    sOrgName = "none";
                string sURL = TextBoxURL.Text;
                if (sURL.Length == 0)
                    sURL = "none";
                // Example: question index 3 with answer "Smith" gives "3Smith", which Page_Load
                // splits back into its two parts. One digit is enough because the list has five
                // questions.
                string sSecretWord = DropDownListSeqQuestions.SelectedIndex.ToString() + TextBoxSeqAnswer.Text;

                DBAccess.UpdateUserInfo(Application, Session["Username"].ToString(), TextBoxFirstName.Text, TextBoxLastName.Text,
                    TextBoxEMail.Text, sAddInfo, sOrgName, sSecretWord, sURL);
                DBAccess.AddToSysLog(Application, Session["Username"].ToString(), "Update Settings");
            }
            else
            {
                // Password branch: the current and new passwords are required, and the
                // confirmation is compared to the new one further down.
                if (TextBoxOldPWD.Text.Length == 0 || TextBoxPWD.Text.Length == 0)
                {
                    LabelError.Text = LanguageManager.GetString("IDS_MISSING_FIELDS", Session["Language"].ToString(), "Some fields are missing");
                    return;
                }

                if (TextBoxOldPWD.Text.Length > 50 || TextBoxPWD.Text.Length > 50)
                {
                    LabelError.Text = LanguageManager.GetString("IDS_FIELDSTOOLONG", Session["Language"].ToString(), "All fields must be less than 50 characters");
                    return;
                }

                // Both passwords must be 5 to 50 characters long.
                if (TextBoxOldPWD.Text.Length < 5 || TextBoxPWD.Text.Length < 5)
                {
                    LabelError.Text = LanguageManager.GetString("IDS_FIELDSTOOSHORT", Session["Language"].ToString(), "Username and Password must be at least 5 characters long");
                    return;
                }

                // The user is fetched again here because m_UserInfo is not filled on postbacks.
                // The typed current password is compared directly with sPwd.
                Definitions.UVMSUser currentUser = DBAccess.GetUserInfo(Application, Session["Username"].ToString());
                if (currentUser == null || TextBoxOldPWD.Text != currentUser.sPwd)
                {
                    // On a wrong current password only that box is cleared. On a mismatched
                    // confirmation (below), both new-password boxes are cleared.
                    TextBoxOldPWD.Text = "";
                    LabelError.Text = LanguageManager.GetString("IDS_BAD_CREDENTIALS", Session["Language"].ToString(), "Incorrect Credentials");
                    return;
                }
                else if (TextBoxPWD.Text != TextBoxConfPWD.Text)
                {
                    TextBoxPWD.Text = TextBoxConfPWD.Text = "";
                    LabelError.Text = LanguageManager.GetString("IDS_PWDMISMATCH", Session["Language"].ToString(), "The confirmed password does not match!");
                    return;
                }
                else
                {
                    DBAccess.UpdateUserPassword(Application, Session["Username"].ToString(), TextBoxPWD.Text);
                    DBAccess.AddToSysLog(Application, Session["Username"].ToString(), "Update Password");
                }
            }
            // Reached only when neither branch returned early.
            m_sSuccess = LanguageManager.GetString("IDS_CHANGES_SAVED", Session["Language"].ToString(), "Changes Saved");
        }
        catch (Exception ex)
        {
            // Any exception shows a generic server error, and its message is written to the
            // Windows event log under the source "uVMS".
            LabelError.Text = LanguageManager.GetString("IDS_SERVERERROR", Session["Language"].ToString(), "Server error. Please try again later.");
            System.Diagnostics.EventLog.WriteEntry("uVMS", ex.Message);
        }
    }
}
