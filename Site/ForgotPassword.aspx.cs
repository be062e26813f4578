/*
 * Recovers an account's stored password. The user gives a username, picks one of five security
 * questions and types an answer, and ButtonGo_Click compares the question index plus the answer
 * with the secret word held for that user. Both Page_Load and the click handler take the language
 * from the session and fall back to "English". On a match the password is shown in TextBoxPWD, the
 * button is disabled and the recovery is written to the system log.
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
using System.Threading;

using static Definitions;


public partial class ForgotPassword : System.Web.UI.Page
{
    public string m_sTitle = "Forgot Password";


	
    protected void Page_Load(object sender, EventArgs e)
    {
        MultiLang theMultilang = ((MultiLang)Application["LanguageManager"]);

        String sLang = "English";
        if (Session["Language"] != null)
        {
            sLang = Session["Language"].ToString();
        }

        m_sTitle = theMultilang.GetString("IDS_FORGOTPWD", sLang, m_sTitle);

        // The question list is built only on the first load. The item order must match the
        // registration page, because the selected index becomes part of the secret word.
        if (!IsPostBack)
        {
            LabelText.Text = theMultilang.GetString("IDS_FGTPROMPT", sLang, "Please provide the following information for existing account:");
            LabelUsername.Text = theMultilang.GetString("IDS_USERNAME", sLang, "Username");
            LabelSeqQuestion.Text = theMultilang.GetString("IDS_SECQUEST", sLang, "Select a security question");
            LabelSeqAnswer.Text = theMultilang.GetString("IDS_SECANS", sLang, "Your Answer");
            DropDownListSeqQuestions.Items.Clear();
            DropDownListSeqQuestions.Items.Add(theMultilang.GetString("IDS_SECQ1", sLang, "What was your childhood nickname?"));
            DropDownListSeqQuestions.Items.Add(theMultilang.GetString("IDS_SECQ2", sLang, "What is the name of your favorite childhood friend?"));
            DropDownListSeqQuestions.Items.Add(theMultilang.GetString("IDS_SECQ3", sLang, "What was your first pet's name?"));
            DropDownListSeqQuestions.Items.Add(theMultilang.GetString("IDS_SECQ4", sLang, "What was the last name of your favorite teacher in school?"));
            DropDownListSeqQuestions.Items.Add(theMultilang.GetString("IDS_SECQ5", sLang, "What is your maternal grandmother's maiden name?"));
            DropDownListSeqQuestions.SelectedIndex = 0;
            LabelYourPassword.Text = theMultilang.GetString("IDS_PWDIS", sLang, "Your Password is:");
        }
        LabelError.Text = "";
    }

    protected void ButtonGo_Click(object sender, EventArgs e)
    {
        MultiLang theMultilang = ((MultiLang)Application["LanguageManager"]);
        String sLang = "English";
        if (Session["Language"] != null)
        {
            sLang = Session["Language"].ToString();
        }

        try
        {
            // Only the answer is trimmed; the username is passed to the lookup exactly as typed.
            TextBoxSeqAnswer.Text = TextBoxSeqAnswer.Text.Trim();

            // Empty fields are caught before the length limit; both fields accept up to 50
            // characters.
            if ((TextBoxUsername.Text.Length == 0) || (TextBoxSeqAnswer.Text.Length == 0))
            {
                LabelError.Text = theMultilang.GetString("IDS_MISSING_FIELDS", sLang, "Some fields are missing");
                return;
            }
            else if ((TextBoxUsername.Text.Length > 50) || (TextBoxSeqAnswer.Text.Length > 50))
            {
                LabelError.Text = theMultilang.GetString("IDS_FIELDSTOOLONG", sLang, "All fields must be less than 50 characters");
                return;
            }

            UVMSUser NewUser = DBAccess.GetUserInfo(Application, TextBoxUsername.Text);


            Thread.Sleep(100); // Delay to slow down brute force attacks


            // Example: question index 2 with the answer "Rex" gives "2Rex", which must equal the
            // value stored for the account at registration.
            String sSecretWord = DropDownListSeqQuestions.SelectedIndex.ToString() + TextBoxSeqAnswer.Text;

            // An unknown username and a wrong answer produce different messages.
            if (NewUser == null)
            {
                LabelError.Text = theMultilang.GetString("IDS_BAD_CREDENTIALS", sLang, "Incorrect Credentials");
                return;
            }
            else if (NewUser.sSecretWord != sSecretWord)
            {
                LabelError.Text = theMultilang.GetString("IDS_BADREMINDER", sLang, "Incorrect Password Reminder");
                return;
            }

            // Disabling the button stops further submissions from this rendered page.
            ButtonGo.Enabled = false;
            LabelYourPassword.Visible = true;
            TextBoxPWD.Visible = true;
            TextBoxPWD.Text = NewUser.sPwd;




            DBAccess.AddToSysLog(Application, TextBoxUsername.Text, "Password Recovery");
        }
        catch (Exception ex)
        {
            // Only the exception message goes to the event log under the "uVMS" source; the user
            // sees a generic localized message.
            LabelError.Text = theMultilang.GetString("IDS_SERVERERROR", sLang, "Server error. Please try again later.");
            EventLog.WriteEntry("uVMS", ex.Message);
        }
    }
}
