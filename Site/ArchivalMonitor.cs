using System;
using System.Configuration;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

using UMEDIASERVERLib;
using UARCHIVALSERVERLib;


using System.Threading;

public class ArchivalMonitor
{
    public ArchivalMonitor()
    {
    }

    public class RecordingContext
    {
        public SOURCE_STATUS srcStatus;
        public string sRecName;
        public string sOperator;
        public string sOwner;
        public string sGroup;
        public string sName;
        public string sArchFolder;
        public string sVirtFolder;
        public Definitions.VisibilityLevels Vis;
        public string sM1;
        public string sM2;
        public string sM3;
        public string sM4;
        public string sM5;
        public DateTime startTime;
        public Definitions.PlayerType PlayerType;
        public bool bManualRecording;
        public bool bFileStarted;
    }

    private HttpApplicationState m_Application;
    private Dictionary<string, RecordingContext> m_RecTasks = new Dictionary<string, RecordingContext>();

    public void Init(HttpApplicationState app)
    {
        m_Application = app;

        Thread myThread = new Thread(new ThreadStart(MonitorArchival));
        myThread.Start();
    }

    public int GetCurrentNumberOfTasks()
    {
        // The count is read without taking the lock.
        return m_RecTasks.Count;
    }

    public void MonitorArchival()
    {
        ManualResetEvent stopEvent = (ManualResetEvent)m_Application["StopEvent"];


        // The loop polls every 5 seconds and exits once StopEvent, taken from application state,
        // is set. Init must only be called after that entry exists.
        while (!stopEvent.WaitOne(5000))
        {
            try
            {
                List<string> listOfRemovedTasks;
                UArchivalControlClass ArchiveControl;
                int splitMinutes = 60;
                SOURCE_STATUS source_status = new SOURCE_STATUS();

                // The whole pass, including COM calls, database writes and directory scans, holds
                // the lock. Calls to AddRecordingTask, IsRecordingManual and IsFileStarted block
                // until the pass ends.
                lock (m_RecTasks)
                {
                    // The continue still goes through the loop condition, so the 5-second wait and
                    // the stop check always run between passes.
                    if (m_RecTasks.Count == 0)
                        continue;

                    listOfRemovedTasks = new List<string>();

                    // instantiate archive object
                    ArchiveControl = new UArchivalControlClass();

                    // Read archive split minutes (default to 1 hour)
                    splitMinutes = 60;
                    try
                    {
                        // A missing key converts to 0, which is outside the range, so the default
                        // of 60 applies. Text that cannot be parsed throws and also keeps 60.
                        // Valid values run from 1 minute up to 1440 (one day).
                        splitMinutes = Convert.ToInt32(ConfigurationManager.AppSettings["SplitRecordedFilesMinutes"]);
                        if (splitMinutes < 1 || splitMinutes > 1440)
                            splitMinutes = 60;
                    }
                    catch { }

                    // Go over the recorded stream list and get the recorded files
                    foreach (string sAlias in m_RecTasks.Keys)
                    {
                        try
                        {
                            try
                            {
                                ArchiveControl.GetSourceStatus("127.0.0.1", sAlias, ref source_status);
                            }
                            catch
                            {
                                // A status that cannot be read counts as ended, so the files
                                // recorded so far are registered before the alias is dropped.
                                source_status.Status = 0;
                            }

                            bool recordingFinished = false;
                            // Any status at or below ready_for_scheduled_recording counts as
                            // ended. The split block below then registers the last files before
                            // the alias is removed.
                            if (source_status.Status <= (int)Definitions.RecordingStatus.ready_for_scheduled_recording)
                            {
                                // Recording has ended
                                recordingFinished = true;
                                // Removal is deferred until after the enumeration, because
                                // removing a key from the dictionary while iterating over Keys
                                // would throw.
                                listOfRemovedTasks.Add(sAlias);
                            }

                            // Try to split the recording
                            DateTime dt = DateTime.Now;
                            TimeSpan ts = DateTime.Now - m_RecTasks[sAlias].startTime;
                            if (ts.TotalMinutes > splitMinutes || recordingFinished)    // More than 1 hour (or whatever user selected)
                            {
                                List<string> list = GetRecordedFiles(m_RecTasks[sAlias].sArchFolder, sAlias, m_RecTasks[sAlias].startTime, dt);
                                foreach (string sFile in list)
                                    DBAccess.AddRecording(m_Application,
                                        m_RecTasks[sAlias].sRecName, m_RecTasks[sAlias].sOwner, m_RecTasks[sAlias].sOperator, m_RecTasks[sAlias].sGroup,
                                        m_RecTasks[sAlias].sName, m_RecTasks[sAlias].sVirtFolder, sFile, m_RecTasks[sAlias].Vis, m_RecTasks[sAlias].startTime,
                                        m_RecTasks[sAlias].sM1, m_RecTasks[sAlias].sM2, m_RecTasks[sAlias].sM3, m_RecTasks[sAlias].sM4, m_RecTasks[sAlias].sM5,
                                        m_RecTasks[sAlias].PlayerType);
                                // The search ended at dt and the next window begins there, so
                                // each file is registered once. For example, with splitMinutes 60,
                                // files created from 10:00 until 11:01 are registered and the next
                                // window begins at 11:01.
                                m_RecTasks[sAlias].startTime = dt;
                            }

                            // The status stored in the context is updated only here. The
                            // transition test below compares the previous pass's status with the
                            // current one, so it must run before the end of this block overwrites it.
                            if (m_RecTasks[sAlias].srcStatus.Status != source_status.Status)
                            {
                                // recording state changed
                                // since recording state has changed - there are situations in which we need to split the recording 
                                if ((m_RecTasks[sAlias].srcStatus.Status == (int)Definitions.RecordingStatus.starting ||
                                        m_RecTasks[sAlias].srcStatus.Status == (int)Definitions.RecordingStatus.starting_requested ||
                                        m_RecTasks[sAlias].srcStatus.Status == (int)Definitions.RecordingStatus.recording) &&
                                    (source_status.Status == (int)Definitions.RecordingStatus.waiting_for_recording_suitable_time_range ||
                                        source_status.Status == (int)Definitions.RecordingStatus.insufficient_space ||
                                        source_status.Status == (int)Definitions.RecordingStatus.partial_file_error))
                                {
                                    List<string> list = GetRecordedFiles(m_RecTasks[sAlias].sArchFolder, sAlias, m_RecTasks[sAlias].startTime, dt);
                                    foreach (string sFile in list)
                                        DBAccess.AddRecording(m_Application,
                                            m_RecTasks[sAlias].sRecName, m_RecTasks[sAlias].sOwner, m_RecTasks[sAlias].sOperator, m_RecTasks[sAlias].sGroup,
                                            m_RecTasks[sAlias].sName, m_RecTasks[sAlias].sVirtFolder, sFile, m_RecTasks[sAlias].Vis, m_RecTasks[sAlias].startTime,
                                            m_RecTasks[sAlias].sM1, m_RecTasks[sAlias].sM2, m_RecTasks[sAlias].sM3, m_RecTasks[sAlias].sM4, m_RecTasks[sAlias].sM5,
                                            m_RecTasks[sAlias].PlayerType);

                                    // After a recording drops out of an active state, a new file
                                    // has to be detected again before IsFileStarted reports true.
                                    m_RecTasks[sAlias].bFileStarted = false;
                                    m_RecTasks[sAlias].startTime = dt;
                                }

                                // need to refresh tree when recording state changes
                                SessionUtils.UpdateOperatorTree(m_Application, m_RecTasks[sAlias].sOwner);

                                m_RecTasks[sAlias].srcStatus.Status = source_status.Status;
                            }

                            if (source_status.Status == (int)Definitions.RecordingStatus.starting_requested ||
                                source_status.Status == (int)Definitions.RecordingStatus.starting ||
                                source_status.Status == (int)Definitions.RecordingStatus.recording)
                            {
                                if (!m_RecTasks[sAlias].bFileStarted)
                                {
                                    List<string> list = GetRecordedFiles(m_RecTasks[sAlias].sArchFolder, sAlias, m_RecTasks[sAlias].startTime, DateTime.Now);

                                    m_RecTasks[sAlias].bFileStarted = list.Count > 0;
                                    if (m_RecTasks[sAlias].bFileStarted)
                                        SessionUtils.UpdateOperatorTree(m_Application, m_RecTasks[sAlias].sOwner);
                                }
                            }

                        }
                        catch
                        {
                            // A failed pass, such as a recording that could not be stored, leaves
                            // the alias and its window as they were, for the next pass to retry.
                            listOfRemovedTasks.Remove(sAlias);
                        }
                    }

                    // Remove finished recording tasks from list
                    foreach (string sAlias in listOfRemovedTasks)
                        m_RecTasks.Remove(sAlias);
                }
            }
            catch { } 
        }

    }

    public void AddRecordingTask(SOURCE_STATUS srcStatus, string sAlias, string sOwner, string sRecName, string sOperator, string sGroup, string sName, string sArchFolder, string sVirtFolder, Definitions.VisibilityLevels Vis, DateTime startTime,
        string sM1, string sM2, string sM3, string sM4, string sM5, Definitions.PlayerType PlayerType, bool bManualRecording)
    {
        RecordingContext context = new RecordingContext();
        context.srcStatus = srcStatus;
        context.sRecName = sRecName;
        context.sOperator = sOperator;
        context.sOwner = sOwner;
        context.sGroup = sGroup;
        context.sName = sName;
        context.sArchFolder = sArchFolder;
        context.sVirtFolder = sVirtFolder;
        context.Vis = Vis;
        context.startTime = startTime;
        context.sM1 = sM1;
        context.sM2 = sM2;
        context.sM3 = sM3;
        context.sM4 = sM4;
        context.sM5 = sM5;
        context.PlayerType = PlayerType;
        context.bManualRecording = bManualRecording;
        context.bFileStarted = false;

        lock (m_RecTasks)
        {
            // If the alias is already present, the existing context is kept and the new one is
            // discarded.
            if (!m_RecTasks.ContainsKey(sAlias))
                m_RecTasks.Add(sAlias, context);
        }
    }

    public bool IsRecordingManual(string sAlias)
    {
        lock (m_RecTasks)
        {
            if (m_RecTasks.ContainsKey(sAlias))
                return m_RecTasks[sAlias].bManualRecording;
        }

        return false;
    }

    public bool IsFileStarted(string sAlias)
    {
        lock (m_RecTasks)
        {
            if (m_RecTasks.ContainsKey(sAlias))
            {
                if (!m_RecTasks[sAlias].bFileStarted)
                {
                    // The result is cached once a file is found. Until then, every call scans the
                    // archive folder while holding the lock.
                    List<string> list = GetRecordedFiles(m_RecTasks[sAlias].sArchFolder, sAlias, m_RecTasks[sAlias].startTime, DateTime.Now);
                    m_RecTasks[sAlias].bFileStarted = list.Count > 0;
                }
                return m_RecTasks[sAlias].bFileStarted;
            }
        }

        // An alias that is not monitored reports true, the same as a recording whose file has
        // appeared.
        return true;
    }

    private List<string> GetRecordedFiles(string sArchFolder, string sAlias, DateTime startTime, DateTime endTime)
    {
        List<string> list = new List<string>();

        // The folder of each month from startTime's to endTime's is searched, so a window that
        // crosses the end of a month finds the files of both months.
        for (DateTime month = new DateTime(startTime.Year, startTime.Month, 1); month <= endTime; month = month.AddMonths(1))
        {
            try
            {
                string sFolder = sArchFolder + "\\127.0.0.1\\" + sAlias + "\\" + month.Year.ToString() + "\\" + month.Month.ToString("d2");

                // Any failure, such as a month folder that does not exist yet, leaves that month
                // out instead of throwing.
                RecursiveFileSearch(sFolder, list, startTime, endTime);
            }
            catch { }
        }

        return list;
    }

    private void RecursiveFileSearch(string sRootDir, List<string> list, DateTime StartTime, DateTime EndTime)
    {
        string[] dirs = Directory.GetDirectories(sRootDir);
        FileInfo fi;
        string[] sFiles;

        foreach (string sDir in dirs)
        {
            sFiles = Directory.GetFiles(sDir);

            foreach (string sFile in sFiles)
            {
                fi = new FileInfo(sFile);

                // A file is counted when its creation time lies in [StartTime, EndTime), so a file
                // created at exactly a split time belongs to the later window only.
                if (fi.CreationTime >= StartTime && fi.CreationTime < EndTime)
                    list.Add(sFile);
            }

            RecursiveFileSearch(sDir, list, StartTime, EndTime);
        }
    }

}
