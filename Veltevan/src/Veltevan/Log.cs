/*
 * Keeps a CSV log that loads the rows already in its file once a file is set, and places any rows
 * added earlier after them. Setting FileInformation triggers that load, either directly or through
 * the FileInfo constructor. LogApplicationInfo writes a startup row of label, product name and
 * version. CheckApplicationVersion looks for rows of that same shape in a separate versions file.
 * Errors are caught and passed to ErrorReport rather than thrown.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Reflection;


namespace Veltevan
{
    public class Log : CSVFile
    {
        //=================================================================================
        #region Constructors 

        public Log() { }
        public Log(int nBatchSize) : base(nBatchSize) { }
        public Log(FileInfo info) { FileInformation = info; }

        #endregion
        //=================================================================================
        #region Properties

        public override FileInfo FileInformation
        {
            get { return m_FileInfo; }
            // Each assignment runs MergeFileRecords, so rows added before this point end up after
            // the file's rows.
            set
            {
                m_FileInfo = value;
                MergeFileRecords();
    }
        }

        #endregion
        //=================================================================================
        #region Application Info

        public void LogApplicationInfo()
        {
            try
            {
                Assembly[] AssemblyList = AppDomain.CurrentDomain.GetAssemblies();

                String[] AppInfoData = new String[3] { "Program Startup:", Application.ProductName, Application.ProductVersion };
                Add(AppInfoData);

                foreach (Assembly LibraryAssembly in AssemblyList)
                {
                    AssemblyName LibraryAssemblyName = LibraryAssembly.GetName();

                    // Only assemblies whose simple name contains the text Library get a row, each
                    // as label, name and version.
                    if (LibraryAssemblyName.Name.Contains("Library"))
                    {
                        AppInfoData = new String[3] { "Library:", LibraryAssemblyName.Name, LibraryAssemblyName.Version.ToString() };
                        Add(AppInfoData);
                    }
                }

                AppInfoData = new String[3] { "Locale:", Application.CurrentCulture.Name, Application.CurrentCulture.EnglishName };
                Add(AppInfoData);
            }
            catch (Exception Ex)
            { ErrorReport.ReportException(Ex, "Log.LogApplicationInfo"); }
        }

        public void Warn(String sMsg1, String sMsg2 = "")
        {
            try
            {
                String msg = sMsg1;
                // The two parts are joined with a blank line for the dialog, but they are stored
                // as separate items in the logged row.
                if (sMsg2.Length > 0) msg += "\r\n\r\n" + sMsg2;

                MessageBox.Show("WARNING: " + msg, "Application Version Warning"); 

                String[] WarnInfoData = new String[3] { "WARNING:", sMsg1, sMsg2 };
                Add(WarnInfoData);
            }
            catch (Exception Ex) { ErrorReport.ReportException(Ex, "Log.Warn"); }
        }

        public bool CheckApplicationVersion(String sVersionsCsvPath)
        {
            try
            {
                FileInfo VersionsInfo = new FileInfo(sVersionsCsvPath);

                if (VersionsInfo.Exists == false)
                    Warn("Unable to locate version information file:", VersionsInfo.FullName);
                else
                {
                    CSVFile VersionsCSV = new CSVFile(VersionsInfo);

                    bool bFoundRecord = false;
                    bool bVersionMatch = false;
                    String sVersion = "";

                    String sFoundVersions = "";

                    for (int i = 0; i <= VersionsCSV.LineCount - 1; i++)
                    {
                        CSVLine Line = VersionsCSV[i];

                        // Rows with fewer than three items (label, product name, version) are
                        // skipped.
                        if (Line.ItemCount > 2)
                            if (Line[0] == "Program Startup:" && Line[1] == Application.ProductName)
                            {
                                bFoundRecord = true;
                                sVersion = Line[2];
                                // Every version seen for this product is collected, so a mismatch
                                // warning can list them all, separated by semicolons.
                                sFoundVersions += (sFoundVersions.Length > 0 ? "; " : "") + sVersion;

                                bVersionMatch = (Application.ProductVersion == sVersion);
                                // Stopping at the first exact match keeps bVersionMatch true,
                                // since a later non-matching row would reset it to false.
                                if (bVersionMatch) break;
                            }
                    }

                    if (bFoundRecord == true)
                    {
                        if (bVersionMatch == true)
                        {
                            String[] VersionsInfoData = new String[2] { "Confirmed application version matches:", VersionsInfo.FullName };
                            Add(VersionsInfoData);
                            return true;
                        }
                        else
                            Warn("This program version does NOT match expected version:",  sFoundVersions);
                    }
                    else
                        Warn("No version record for this program found in version information file:",
                            VersionsInfo.FullName);
                }
            }
            catch (Exception Ex)
            { ErrorReport.ReportErr(0, "Log.CheckApplicationVersion", Ex.Message); }

            return false;
        }

        #endregion
        //=================================================================================
        #region Read Existing File

        void MergeFileRecords()
        {
            // File rows are read first: each non-blank line is split on commas and passed the
            // file's last write time. The current rows are then appended after them, and the
            // combined set replaces m_Lines. Because the replacement is the final step, a read
            // failure leaves the existing rows untouched.
            StreamReader reader = null;
            try
            {
                // A log file that does not exist yet keeps the current rows, as a new file starts
                // empty.
                if (m_FileInfo != null && File.Exists(m_FileInfo.FullName))
                {
                    String sLine = null;
                    CSVArray InMemoryLines = new CSVArray(1024);

                    reader = File.OpenText(m_FileInfo.FullName);

                    while (!reader.EndOfStream)
                    {
                        sLine = reader.ReadLine();

                        if ((sLine != null) && (sLine.Length > 0))
                            InMemoryLines.AddLineFromText(sLine, m_FileInfo.LastWriteTime, ',');
                    }

                    reader.Close();
                    reader = null;

                    // Rows already held in memory are kept, placed after those read from disk.
                    if (LineCount > 0)
                        InMemoryLines.Append(m_Lines);

                    m_Lines = InMemoryLines;
                }
            }
            catch (Exception Ex)
            {
                // The reader is closed here too, since the exception may have skipped the Close
                // above.
                if (reader != null) reader.Close();
                ErrorReport.ReportErr(0, "Log.MergeFileRecords", Ex.Message);
            }
        }

        #endregion
        //=================================================================================
    }
}
