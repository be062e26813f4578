/*
 * Holds shared constants and plain data types. These are the message separator strings, the
 * UpdateValue entry that SessionUtils stamps when cameras or operators change, enums for
 * visibility, player type, user role and archive status, and field-only records for users,
 * cameras, recorded files, schedule items and HLS state. UpdateValue.Invalidate is the only logic
 * here.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;

/// <summary>
/// Definitions 的摘要说明
/// </summary>
public class Definitions
{
    public Definitions()
    {
    }
    
    /// <summary>
    /// Each separator is a keyword wrapped in newlines and held as a one-element array, the form
    /// String.Split takes for string separators, so it matches only where a line holds that keyword
    /// alone.
    /// </summary>
    public static string[] m_MessagesSeparator = { "\nmessage\n" };
    public static string[] m_MessageLineSeparator = { "\nline\n" };
    public static string[] m_MessageFieldSeparator = { "\nfield\n" };
    public static string[] m_MessageSubFieldSeparator = { "\nsubfield\n" };
    public static string[] m_MessageCamSettingsSeparator = { "\ncam\n" };
    public static string[] m_MessageScheduleIntervalSeparator = { "\nsched\n" };

    /// <summary>
    /// One of these is kept per key in the application's UpdateMap, and SessionUtils sets sTime or
    /// resets sData to "none" to mark that key's cached data as stale.
    /// </summary>
    public class UpdateValue
    {
        public string sTime;
        public string sData;

        public UpdateValue( string sNewTime, string sNewData )
        {
            sTime = sNewTime;
            sData = sNewData;
        }

        public void Invalidate()
        {
            sTime = System.DateTime.Now.ToString();
            sData = "none";
        }
    }

    public enum VisibilityLevels
    {
        InheritFromGroup = 0,       //0
        OperatorOwnerOnly,          //1
        Public,                     //2
        Operators,                  //3
        RegisteredViewers,          //4
        OperatorsAndRegisteredViewers   //5
    };

    public class CameraBaseData
    {
        public string sAlias;
        public VisibilityLevels Vis;
        public string sName;
        
        public CameraBaseData()
        {
        }
    }

    /// <summary>
    /// Values after InheritFromGroup are distinct powers of two, so several fit in one int as bits;
    /// for example UMPUnicastTCP | UMPUnicastHTTP is 10.
    /// </summary>
    public enum PlayerType
    {
        InheritFromGroup = 0,
        FlashPlayer = 1,
        UMPUnicastTCP = 2,
        UMPUnicastUDP = 4,
        UMPUnicastHTTP = 8,
        UMPUnicastHTTPS = 16,
        UMPMulticast = 32
    };

    /// <summary>
    /// Only the first two values are explicit and the rest count on, so OperatorRecorder is 2 and
    /// PublicViewer is 6.
    /// </summary>
    public enum UserType
    {
        Admin = 0,
        SimpleOperator = 1,
        OperatorRecorder,
        RegisteredViewer,
        RegisteredCamera,
        RegisteredViewerAndCamera,
        /// <summary>
        /// A searcher with no session; never stored for a user.
        /// </summary>
        PublicViewer
    };

    /// <summary>
    /// The archival server's source status, as SOURCE_STATUS.Status reports it.
    /// </summary>
    public enum RecordingStatus
    {
        /// <summary>
        /// The numbering has gaps (5, 8 and 9 are unnamed), and casting such a number gives an
        /// unnamed enum value rather than an error.
        /// </summary>
        ready_for_scheduled_recording = 1,
        starting_requested = 2,
        starting = 3,
        recording = 4,
        partial_file_error = 6,
        insufficient_space = 7,
        waiting_for_recording_suitable_time_range = 10
    };

    public class UVMSUser
    {
        public string sUsername;
        public string sPwd;
        public string sOrgName;
        public string sFirstName;
        public string sLastName;
        public string sEMail;
        public string sSecretWord;
        public string sInfo;
        public UserType usertype;
        public string sOwner;
        public string sURL;

        public UVMSUser()
        {
        }
    }

    public class RecFile
    {
        public int nID;
        public string sFileName;
    }

    public class RecordingScheduleItem
    {
        public string sAlias;
        public short nAction;
        public bool bManual;
    }

    public class HLSContext
    {
        public string sOperator;
        public bool bInProgress;
        public bool bTemporary;
        public string sURL;
    }
};
