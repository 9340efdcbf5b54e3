using System;
using System.IO;

namespace Veltevan
{
    /// <summary>
    /// A storage and file-writing class for storing lines of text with a timestamp.
    /// If this object is given a file name (as FileInfo.FileFullPath) the file is read into storage and 
    /// associated with that file name.  All subsequently Added lines are appended into and stored
    /// with the current file.  An optional (secondary) Log file can also be specified.
    /// Note that all recorded lines are stored as strings in a CSVLine object, which itself is stored in
    /// a CSVArray object.
    /// </summary>
    public class CSVFile
    {
        /// <summary>
        /// Keeps the file in step with memory. Add appends, and structural changes rewrite the
        /// whole file, either at once or on the next Commit.
        /// </summary>
        public delegate void AddLineEventHandler(int iLineIndex, CSVLine newLine);
        public event AddLineEventHandler AddLine = null;

        /// <summary>
        /// An optional additional log file
        /// </summary>
        public Log LogFile = null;
        /// <summary>
        /// The CSV "database" of lines
        /// </summary>
        protected CSVArray m_Lines;
        /// <summary>
        /// The FileInfo of the associated file, or null
        /// </summary>
        protected FileInfo m_FileInfo;
        /// <summary>
        /// TRUE if the last update to the file has not been accomplished
        /// </summary>
        protected bool m_UpdatesPending;
        /// <summary>
        /// Cstr: creates an empty line store with no associated file
        /// </summary>
        public CSVFile()
        {
            m_Lines = new CSVArray();
        }
        /// <summary>
        /// Cstr: creates an empty line store with the given batch size and no associated file
        /// </summary>
        public CSVFile(int nBatchSize)
        {
            m_Lines = new CSVArray(nBatchSize);
        }
        /// <summary>
        /// Cstr: sets the associated file and reads its lines, if it exists
        /// </summary>
        /// <param name="info"></param>
        public CSVFile(FileInfo info)
        {
            // The info must not be null, because SetFileInfo reads info.Exists.
            SetFileInfo(info);
        }
        //============================
//        from CSVArray
        // .................................................................................
        public int BatchSize   { get { return m_Lines.BatchSize; } }
        // .................................................................................
        public int LineCount { get { return m_Lines.LineCount; } }
        // .................................................................................
        public CSVLine this[int nIndex]
        {
            get{ try{
                if ((nIndex >= 0) && (nIndex < this.LineCount))
                    {
                        return m_Lines[nIndex];
                    }
            }catch (Exception ex) { ErrorReport.ReportException(ex, "whence"); }
            return new CSVLine(); //return an object with only default values;
            }
        }
        // .................................................................................
        // overrideable, so that FileInfo may be set to something specific in a derived class
        public virtual FileInfo FileInformation
        {
            get {return m_FileInfo;}
            set { SetFileInfo(value); }
        }
        // .................................................................................
        public bool UpdatesPending { get { return m_UpdatesPending; } }
        // ..........
//        from CSVArray
        // .................................................................................
        public void Add(params string [] lineItems)
        {
            try
            {
                // Pending changes must be written first. Otherwise the append below would land
                // after a stale file, and a later rewrite would be the only way to repair it.
                Commit();
                m_Lines.Add(lineItems);
                this.AppendLineToFile();
                if (AddLine != null)
                {// let anyone who cares know about the event
                 // send the new line
                    AddLine(LineCount - 1, m_Lines[this.LineCount-1]);
                }
            }
            catch (Exception ex) { ErrorReport.ReportException(ex, "whence"); }
        }
        // .................................................................................
        public void Add(CSVLine line)
        {
            Add(line.items);
        }
        // .................................................................................
        public void AddNoCommit(params string [] lineItems)
        {
            try
            {
                m_Lines.Add(lineItems);
                m_UpdatesPending = true;
            }
            catch (Exception ex) { ErrorReport.ReportException(ex, "whence"); }
        }
        // .................................................................................
        public void AddNoCommit(CSVLine line)
        {
            try
            {
                m_Lines.Add(line.items);
                m_UpdatesPending = true;
            }
            catch (Exception ex) { ErrorReport.ReportException(ex, "whence"); }
        }
        // .................................................................................
        public void Clear()
        {
            // Clearing an already empty store does not touch the file.
            if (LineCount > 0)
            {
                m_Lines.Clear();
                this.RewriteFile();
                m_UpdatesPending = false;
            }                
        }
        // .................................................................................
        public void Commit()
        {
            if (m_UpdatesPending)
            {
                this.RewriteFile();
                m_UpdatesPending = false;
            }
        }
        // .................................................................................
        public void Insert(int iAtIndex, params string [] lineItems)
        {
            try
            {
                if (iAtIndex < 0)
                {
                    iAtIndex = 0;               //insert at top
                }
                if (iAtIndex > LineCount-1)
                {
                    Add(lineItems);             // insert at bottom === add
                }
                else
                {// insert within
                    m_Lines.Insert(iAtIndex, lineItems);
                    RewriteFile();
                    if (AddLine != null)
                    {// let anyone who cares know about the event
                        // send the new line
                        AddLine(iAtIndex, m_Lines[iAtIndex]);
                    }
               }
            }
            catch (Exception ex) { ErrorReport.ReportException(ex, "whence"); }
        }
        // .................................................................................
        public void ForceRead()
        {
            // Rebuilds the store from disk and discards in-memory changes not yet committed. The
            // file info must be set, or this throws.
            SetFileInfo(m_FileInfo);// if it is not default, ... read it
        }
        //=============================
        public void Log(params string [] lineItems)
        {
            this.Add(lineItems);
            if (LogFile != null)
            {
                LogFile.Add(lineItems);
            }
        }
        // .................................................................................
        public bool UpdateOrAdd(params string [] lineItems)
        {
            // Matches a line on its first item only. A match replaces the whole line, including
            // its timestamp.
            if (this.Update(lineItems))
            {// it was there
                Commit();//check for pending updates
                return true;
            }
            else
            {// was not there, and now it is
                Add(lineItems); 
                return false;
            }
        }
        // .................................................................................
        public bool UpdateOrAddNoCommit(params string [] lineItems)
        {
            if (this.Update(lineItems))
            {// it was there, and has been updated, but not written to file yet
                return true;
            }
            else
            {// was not there, and now it is
                // A new line goes through Add, which commits pending changes and appends at once,
                // so only updates are deferred.
                Add(lineItems); 
                return false;
            }
        }
        // .................................................................................
        public bool Update(params string [] lineItems) // return true if there existed a line that started with lineItems[0]
        {
            try
            {
                if (lineItems.Length > 0)
                {
                    int n = 0;
                    for (n=0;n<=m_Lines.LineCount-1;n++)
                    {
                        // Lines with no items throw here. The exception is reported and the method
                        // returns false, so UpdateOrAdd then adds a duplicate.
                        if (m_Lines[n][0] == lineItems[0])
                        {
                            if (m_Lines.Update(n, lineItems))//this should never fail
                            {
                                m_UpdatesPending = true;
                                return true;
                            }
                            throw new Exception("Unexpected update failure.");
                        }
                    }
                }
            }
            catch (Exception ex) { ErrorReport.ReportException(ex, "whence"); }
            return false;
        }
        // .................................................................................
        public int Find(params string [] lineItems) // return the index of the first line beginning with all of lineItems, or -1 on any error or if not found
        {
            try
            {
                if (lineItems.Length > 0)
                {
                    int n = 0;
                    for (n = 0; n <= m_Lines.LineCount - 1; n++)
                    {
                        bool bDoIt = true;
                        for (int i = 0; i <= lineItems.Length - 1; i++)
                        {
                            if (m_Lines[n][i] != lineItems[i])
                            {
                                bDoIt = false; break;
                            }
                        }
                        if (bDoIt) return n;
                    }
                }
            }
            catch (Exception ex) { ErrorReport.ReportException(ex, "whence"); }
            return -1;
        }
        // .................................................................................
        public bool RemoveAt(int idxLine)
        {
            if (m_Lines.RemoveAt(idxLine))
            {
                m_UpdatesPending = true;
                return true;
            }
            return false;
        }
        
        //=============================
        // protected functions
        // .................................................................................
        protected void AppendLineToFile()
        {
            StreamWriter sw = null;
            try
            {
                if (m_FileInfo != null)
                {
                    // Writes quoted CSV with the timestamp first, so the file reads back through
                    // AddLineFromText.
                    string s = m_Lines[this.LineCount - 1].AsString(",",true);
                    sw = File.AppendText(m_FileInfo.FullName);
                    sw.WriteLine(s);
                    sw.Close();
                    sw = null;
                }
            }
            catch (Exception ex) { if (sw != null) sw.Close(); ErrorReport.ReportErr(0, "CSVFile.AppendLineToFile", ex.Message); }
        }
        // .................................................................................
        protected void RewriteFile()
        {
            StreamWriter sw = null;
            try
            {
                if (m_FileInfo != null)
                {
                    // Truncates and rewrites every line. If a write fails partway, the file is
                    // left partial.
                    sw = File.CreateText(m_FileInfo.FullName);
                    int n = 0;
                    string s = null;
                    for (n = 0; n <= LineCount - 1; n++)
                    {
                        s = this[n].AsString(",", true);
                        sw.WriteLine(s);
                    }
                    sw.Close();
                    sw = null;
                }
            }
            catch (Exception ex) { if (sw != null) sw.Close(); ErrorReport.ReportErr(0, "CSVFile.RewriteFile", ex.Message); }
        }
        // .................................................................................
        protected void SetFileInfo(FileInfo info)
        {
            m_FileInfo = info;
            m_FileInfo.Refresh();// a FileInfo keeps what it read first; see the file as it is now
            // The file is read with its last write time as the timestamp for lines that have no
            // leading date.
            if (m_FileInfo.Exists)// if this file already exists
            {
                m_Lines = new CSVArray(info.FullName, info.LastWriteTime, ',');// read the file's contents into m_Lines
            }
            else
            {
                m_Lines = new CSVArray();
            }
        }
    }
}
