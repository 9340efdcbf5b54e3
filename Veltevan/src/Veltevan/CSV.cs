/*
 * Keeps timestamped rows of string items in memory and converts them to and from comma-separated
 * text. CSVLine pairs a DateTime with an items array and renders itself as the timestamp followed
 * by the items, quoting any item that holds the separator or a double quote. CSVArray stores
 * CSVLine values in an array that grows in batch-size steps, while m_nLines counts the rows in
 * use. It can be filled from a text file: each non-empty line goes through a quote-aware splitter,
 * which takes the first field as the row's timestamp when Utilities.String2Date accepts it. Add
 * and Insert stamp rows with the current time and raise AddLine, while loading from text, Update,
 * Append and RemoveAt change rows without an event. Failures inside most members are caught,
 * passed to ErrorReport and turned into a fallback such as -1, an empty string, false or a default
 * line.
 */
using System;
using System.Text;
using System.IO;


namespace Veltevan
{
/*
//    A modest CSV class
======================

CSV is a class for reading and writing comma-seperated-value (CSV) files.

CSV objects are general purpose objects.  Most notably, a line (record) of items
(fields) may contain any text between commas (delimiters).  Blanks, commas and quotes
are in no way prohibited within a line.

When the CSV class is used to store lines read from a file, the blanks after the line
item delimiter are stored as part of the item.  A line which buiids CSV objects from
a file makes no assumption that the file is actually CSV format.

CSV objects may contain differing numbers of items.
*/

/// <summary>
/// An object to help with comma separated value files - a line of table cell entries
/// </summary>
    public struct CSVLine
    {
        public DateTime timestamp;
        /// <summary>
        /// Add and Update store the array they are given without copying it, so later changes to
        /// that array show up in the row.
        /// </summary>
        public string[] items;
    // ..............................................
    public const char kQuoteChar = '"';
    public const string kQuoteStr = "\"";
    /// <summary>
    /// Two quote characters: the escaped form of one quote inside a quoted item.
    /// </summary>
    public const string kQuoteQuote = "\"\"";
    // ..............................................
        public int ItemCount
        {
            // A null items array, as in a default CSVLine, makes Length throw, and the catch turns
            // that into a count of 0.
            get{ try{ return items.Length;} catch{} return 0;}
        }
    // ..............................................
        public string this[int iIndex] 
        {
            // There is no bounds check: an index outside 0..ItemCount-1, or a null items array,
            // throws to the caller instead of being reported.
            get{ return items[iIndex]; }
            set{ items[iIndex] = value;}
        }
    // ..............................................
    public int IndexOf(string sItem)
    {
        // Linear scan with ordinal string equality that returns the first match; a null items
        // array throws inside the try, is reported, and gives -1 just like a miss.
        try
        {
            int n = 0;
            for (n=0; n<=items.Length-1;n++)
            {
                if (sItem == items[n])
                {
                    return n;
                }
            }
        }
        catch (Exception ex) { ErrorReport.ReportException(ex, "whence"); }
	    return -1; // error cases
    }
    // ..............................................
    public static string Enquote(string sUnquotedItem)
    {
        try
        {
            // Doubles every embedded quote and wraps the result, so ab"c becomes "ab""c";
            // AddLineFromText reads this form back as ab"c.
            return kQuoteStr + sUnquotedItem.Replace(kQuoteStr, kQuoteQuote) + kQuoteStr;
        }
        catch (Exception ex) { ErrorReport.ReportException(ex, "whence"); }
         // Reached only when Replace throws, as it does on a null item.
         return "";
    }
    // .................................................................................
    public string ItemsString(string sSeparator=",", bool bEnquote=false)
    {
        // With a double-quote separator, the added quotes could not be told apart from separators,
        // so this combination is refused with an exception that is not caught here.
        if (bEnquote && sSeparator == kQuoteStr) throw new Exception("Separator cannot be double-quote");
        StringBuilder sb = new StringBuilder(256);
        try
        {
            // The separator goes only between items, so a single item gets no separator and an
            // empty array gives an empty string.
            for (int n=0; n <= items.GetUpperBound(0); n++)
            {
                if (n > 0) sb.Append(sSeparator);
                if (!bEnquote)
                {
                    sb.Append(items[n]);
                }
                else
                {
                    String s = items[n];
                    // Only items that contain the separator or a quote are quoted; for example,
                    // the items a, b,c and x"y with separator "," give a,"b,c","x""y".
                    bool bDoIt = s.Contains(sSeparator);
                    if (!bDoIt) bDoIt = s.Contains(kQuoteStr);
                    if (bDoIt)
                    {
                        sb.Append(Enquote(s));
                    }
                    else
                    {
                        sb.Append(s);
                    }
                }
            }
        }
        catch (Exception ex) { ErrorReport.ReportException(ex, "whence"); }
        // If an exception stops the loop, whatever was appended before it is still returned.
        return sb.ToString();
    }
    // .................................................................................
    public string AsString(string sSeparator=",", bool bEnquote=false)
    {
        if (bEnquote && sSeparator == kQuoteStr) throw new Exception("Separator cannot be double-quote");
        string s = null;
        StringBuilder sb = new StringBuilder(256);
        try
        {
            // The "s" format gives the sortable form yyyy-MM-ddTHH:mm:ss with no fraction or
            // offset; replacing the T gives yyyy-MM-dd HH:mm:ss, which is written unquoted.
            s = String.Format("{0:s}", timestamp);   // iso format
            sb.Append( s.Replace("T", " "));
            sb.Append(sSeparator);
            // The separator and quoting choice apply only to the items; the text always starts
            // with the timestamp, so it has one field more than ItemCount.
            sb.Append(ItemsString(sSeparator,bEnquote));
        }
        catch (Exception ex) { ErrorReport.ReportException(ex, "whence"); }
        return sb.ToString();
    }
    // .................................................................................
    public override string ToString()
    {
        // Gives the comma form with no quoting, so an item that holds a comma reads back as two
        // items.
        return this.AsString();
    }
}

/// <summary>
/// A collection of CSVLine objects
/// </summary>
    public class CSVArray
    {
        /// <summary>
        /// This is the growth step used when no size is given; SetBatchSize clamps any requested
        /// step into MINIMUM_BATCH_SIZE..MAXIMUM_BATCH_SIZE.
        /// </summary>
        public const int DEFAULT_BATCH_SIZE = 256;
        public const int  MINIMUM_BATCH_SIZE = 8;
        public const int  MAXIMUM_BATCH_SIZE = 32768;
        /// <summary>
        /// The length of this array is the capacity, not the row count; slots at m_nLines and above
        /// are spare or stale.
        /// </summary>
        private CSVLine[] m_Lines;
        /// <summary>
        /// Rows 0..m_nLines-1 of m_Lines are the valid ones.
        /// </summary>
        private int       m_nLines;
        /// <summary>
        /// The amount by which m_Lines grows when full, and also the capacity that Clear resets to.
        /// </summary>
        private int       m_nBatchSize;
        //..............................
        public delegate void AddLineEventHandler(int iLineIndex, CSVLine newLine);
        /// <summary>
        /// Raised by Add and Insert after the row is stored, with the row's index and a copy of the
        /// row struct.
        /// </summary>
        public event AddLineEventHandler AddLine = null;
        //..............................
        public CSVArray()
        {
            SetBatchSize(DEFAULT_BATCH_SIZE);
        }
        public CSVArray(int nLineBatchSize)
        {
            SetBatchSize(nLineBatchSize);
        }
        public CSVArray(
            string sFullPath,
            DateTime dtDefaultTimestamp,
            char cSepChar=',')
        {
            // This must run first because SetBatchSize allocates m_Lines, which AddLineFromText
            // then fills.
            SetBatchSize(DEFAULT_BATCH_SIZE);
            StreamReader sr = null;
            try{                   
                // A missing or unreadable file makes the constructor throw; the finally only
                // closes the reader.
                sr = System.IO.File.OpenText(sFullPath);
                string sLine = null;
                while(!sr.EndOfStream)
                {
                    sLine = sr.ReadLine();
                    // Blank lines are skipped, so the row count can be lower than the file's line
                    // count; each line is parsed on its own, so a quoted item cannot span lines.
                    if((sLine != null) && (sLine.Length >0))
                    {
                        AddLineFromText(sLine, dtDefaultTimestamp, cSepChar);
                    }
                }
                sr.Close();
                sr = null;
            }finally{
                // The reader is non-null here only when an exception left the loop early, because
                // the normal path has already closed it and set it to null.
                if (sr != null) sr.Close();
            }
        }
        // .............................................
        public int BatchSize
        {
            get{ return m_nBatchSize; }
        }
        // .................................................................................
        public int LineCount
        {
            get{ return m_nLines; }
        }
        // .............................................
        public CSVLine this[int nIndex]
        {
            get{ try{
                    if ((nIndex >= 0) && (nIndex < m_nLines))
                    {
                        // CSVLine is a struct, so the caller gets a copy; its items array,
                        // however, is the same array as the stored one.
                        return m_Lines[nIndex];
                    }
            }catch (Exception ex) { ErrorReport.ReportException(ex, "whence"); }
            // An out-of-range index gives a default CSVLine, with timestamp DateTime.MinValue and
            // null items, instead of throwing.
            return new CSVLine(); //return an object with only default values
            }
        }
        // .................................................................................
        public void Clear()
        {
            try
            {
                m_nLines = 0;
                // A fresh array of the batch size replaces the old one, so capacity grown by
                // earlier adds is released while BatchSize stays the same.
                m_Lines = new CSVLine[m_nBatchSize];
            }catch (Exception ex) { ErrorReport.ReportException(ex, "whence"); }
        }
        // .................................................................................
        public bool Update(int nIndex, params string [] lineItems)
        {
            try
            {
                if ((nIndex >= 0) && (nIndex < m_nLines))
                {
                    // The timestamp is reset to now rather than kept, and no AddLine event is
                    // raised.
                    m_Lines[nIndex].timestamp = System.DateTime.Now;
                    m_Lines[nIndex].items = lineItems;
                    return true;
                }
            }catch (Exception ex) { ErrorReport.ReportException(ex, "whence"); }
            // Returns false for an index outside 0..LineCount-1 or for a caught exception.
            return false;
        }
        // .................................................................................
        protected void AddLineItems(string [] lineItems, DateTime dtTimestamp)
        {
            // The array grows only when full, that is, when m_nLines equals its length; the new
            // length is the old length plus the batch size, for example 256 + 256 = 512 with the
            // default batch.
            if (m_nLines > m_Lines.GetUpperBound(0))
            {
                Array.Resize(ref m_Lines, m_Lines.GetUpperBound(0) + m_nBatchSize + 1);
            }
            // No event is raised here: Add raises AddLine after this returns, while
            // AddLineFromText adds rows without an event.
            m_Lines[m_nLines].timestamp = dtTimestamp;
            m_Lines[m_nLines].items = lineItems;
            m_nLines++;
        }
        
        // .................................................................................
        public void Add(params string [] lineItems)
        {
            try
            {
                AddLineItems(lineItems, DateTime.Now);
                // Index m_nLines-1 is the row that AddLineItems just wrote, and the handler
                // receives a copy of it.
                if (AddLine != null)
                {// let anyone who cares know about the event
                    // send the new line
                    AddLine(m_nLines-1, m_Lines[m_nLines-1]);
                }
            }
            catch (Exception ex) { ErrorReport.ReportErr(0, "CSVArray.Add", ex.Message); }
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
                // An index at or past the end, including any index on an empty table, becomes an
                // Add; Add raises AddLine itself, so this path raises only one event.
                if (iAtIndex > this.LineCount-1)
                {
                    Add(lineItems);             // insert at bottom === add
                }
                else
                {// insert within
                    // Uses the same growth rule as AddLineItems, and does so before the shift,
                    // because the shift writes one slot past the current last row.
                    if (m_nLines > m_Lines.GetUpperBound(0))
                    {
                        Array.Resize(ref m_Lines, m_Lines.GetUpperBound(0) + m_nBatchSize + 1);
                    }
                    int n=0;
                    // Moves rows up one place, starting from the end; for example, with 3 rows and
                    // iAtIndex 1, slot 3 takes row 2, then slot 2 takes row 1, which frees slot 1
                    // for the new row.
                    for (n = this.LineCount; n >= iAtIndex+1; n--)
                    {
                        m_Lines[n] = m_Lines[n-1];
                    }
                    m_Lines[iAtIndex].timestamp = System.DateTime.Now;
                    m_Lines[iAtIndex].items = lineItems;
                    // The count goes up only after the shift, because the loop starts from the old
                    // LineCount.
                    m_nLines++;
                    if (AddLine != null)
                    {// let anyone who cares know about the event
                        // send the new line
                        AddLine(iAtIndex, m_Lines[iAtIndex]);
                    }
                }
            }
            catch (Exception ex) { ErrorReport.ReportErr(0, "CSVArray.Insert", ex.Message); }
        }

        // .................................................................................
        private bool AddLineFromText__ORIG(string sLine, DateTime dtDefaultTimestamp)
        {
            try
            {
                if (sLine.Length > 0)
                {
                    // Takes the text before the first comma as a timestamp candidate; if
                    // Utilities.String2Date accepts it, the rest of the line is split on plain
                    // commas, with no special handling of quotes.
                    int i = sLine.IndexOf(',');
                    string sTimestamp = null;
                    int idxCSV = 0;

                    DateTime dt = new DateTime();
                    if (i >= 0) // if there is a comma
                    {
                        sTimestamp = sLine.Substring(0,i);// this is the timestamp
                    }
                    else
                    {
                        sTimestamp = sLine;// no comma, so this _is_ the timestamp
                    }
                    if(!Utilities.String2Date(sTimestamp, ref dt))
                    {// sTimestamp is not a valid date/time, so this is *all* data; no date
                        dt = dtDefaultTimestamp;
                        idxCSV = 0; // all the data is data
                    }
                    else
                    {
                        idxCSV = i + 1;
                        sLine = sLine.Substring(idxCSV);
                    }
                    char[] sepChars = {','};
                    // Splitting on a single comma keeps empty items, so a,,b gives three items
                    // with an empty middle one.
                    AddLineItems(sLine.Split(sepChars), dt);
                    return true;
                }
                return false;
            }
            catch (Exception ex) { ErrorReport.ReportErr(0, "CSVArray.AddLineFromText__ORIG", ex.Message); return false; }
        }
    
        // .................................................................................
        public bool AddLineFromText(string sLine, DateTime dtDefaultTimestamp, char cSepChar=',')
        {
            try
            {
                if (sLine.Length > 0)
                {
                    // Scans the line once as a small state machine: bInditem is true between an
                    // opening quote and its closing quote, and while it is true a separator is
                    // kept as text instead of ending the item.
                    char[] chars = sLine.ToCharArray();
                    int n = 0;
                    char ch = '\0', ch1 ='\0'; 
                    int ub = 0;
                    bool bInditem = false ;
                    StringBuilder sb = new StringBuilder(sLine.Length);
                    // Starts with one slot; each separator outside quotes stores the current item
                    // in the last slot and adds a new slot, so n separators give n+1 items,
                    // including an empty last item after a trailing separator.
                    string [] itms = new string[1];
                    bInditem = false;
                    ub = chars.GetUpperBound(0);
                    for (n=0; n <= ub; n++)
                    {
                        ch =  chars[n];
                        if (n < ub)
                        {
                            // A one-character lookahead tells an escaped quote pair apart from a
                            // closing quote; '\0' at the end of the line means the last character
                            // can only close.
                            ch1 = chars[n+1];
                        }
                        else
                        {
                            ch1 = '\0';
                        }    
                        if (ch == cSepChar)
                        {// ch is a field separator
                            if (bInditem)
                            {
                                sb.Append(ch);
                            }
                            else
                            {
                                itms[itms.GetUpperBound(0)] = sb.ToString();
                                Array.Resize(ref itms, itms.GetUpperBound(0)+2);
                                sb.Length = 0; 
                            }
                        }
                        else
                        {
                            switch(ch)
                            {
                            // Quote characters are never kept, except for one from each doubled
                            // pair inside quotes; a quote can open partway through an item, so
                            // ab"c,d"e reads as the single item abc,de.
                            case '"':
                                if (bInditem)
                                {
                                    if (ch1 == '"')
                                    {
                                        sb.Append('"');
                                        // Skips the second quote of the pair so that it is not
                                        // read as a closing quote.
                                        n++;
                                    }
                                    else
                                    {
                                        bInditem = false;
                                    }
                                }
                                else
                                {
                                    bInditem = true;
                                }
                                break;
                            default:
                                sb.Append(ch);
                                break;
                            }
                        }
                    }
                    // If a quote is never closed, the rest of the line ends up here in the last
                    // item, separators included.
                    itms[itms.GetUpperBound(0)] = sb.ToString();// add the last item to the list
                    //..........
                    DateTime dt = new DateTime();
                    // For example, the line x,"a,b","say ""hi""" gives the items x, a,b and say
                    // "hi"; when the first item is accepted as a date, it becomes the timestamp
                    // and only the rest are stored.
                    if(Utilities.String2Date(itms[0],ref dt))
                    {// itms[0] is a valid timestamp
                        int ubound = itms.GetUpperBound(0);
                        // A line holding only a timestamp has ubound 0, so the row gets an empty
                        // items array.
                        string [] items = new string[ubound];//copy out the 
                        Array.Copy(itms, 1, items, 0, ubound);// rest of the items
                        AddLineItems( items, dt );// and add the rest of the itms
                    }
                    else
                    {
                        AddLineItems(itms, dtDefaultTimestamp);// all the items, because no timestamp)
                    }
                    return true;
                }
                // Empty text gives false without adding a row; null text throws inside the try, is
                // reported, and also gives false.
                return false;
            }
            catch (Exception ex) { ErrorReport.ReportErr(0, "CSVArray.AddLineFromText", ex.Message); return false; }
        }
        // .................................................................................
        public void Append(CSVArray csv)
        {
            try
            {
                // The test amounts to m_nLines + count > length; the array then grows by the
                // incoming count or the batch size, whichever is larger, so 250 rows in 256 slots
                // plus 10 incoming rows with batch 256 gives 512 slots.
                if ((m_nLines + csv.LineCount - 1) > m_Lines.GetUpperBound(0))
                {
                    int ext = csv.LineCount;
                    if (ext < m_nBatchSize) ext = m_nBatchSize;
                    Array.Resize(ref m_Lines, m_Lines.GetUpperBound(0) + ext + 1);
                }
                int n = 0, nAppend = csv.LineCount; // counted once, so a table can append itself
                for (n = 0; n <= nAppend-1; n++)
                {
                    // Copies the timestamps and the item array references, so both tables then
                    // share the same items arrays; no AddLine event is raised.
                    m_Lines[m_nLines].timestamp = csv[n].timestamp;
                    m_Lines[m_nLines].items     = csv[n].items;
                    m_nLines++;
                }
            }
            catch (Exception ex) { ErrorReport.ReportErr(0, "CSVArray.Append", ex.Message); }
        }
        // .................................................................................
        public bool RemoveAt(int idxLine)
        {
            try
            {
                if ((idxLine >= 0) && (idxLine < m_nLines))
                {
                    // Shifts later rows down one place over the removed one; the capacity is kept
                    // and no event is raised.
                    for (int n =idxLine+1; n <= m_nLines-1; n++)
                    {
                        m_Lines[n-1] = m_Lines[n];
                    }
                    m_nLines--;
                    return true;
                }
            }
            catch (Exception ex) { ErrorReport.ReportException(ex, "whence"); }
            return false;
        }
        // .................................................................................
        private void SetBatchSize(int nLineBatchSize)
        {
            // Clamps the requested step, so 4 becomes 8 and 100000 becomes 32768.
            if (nLineBatchSize < MINIMUM_BATCH_SIZE)
            {
                m_nBatchSize = MINIMUM_BATCH_SIZE;
            }
            else if (nLineBatchSize > MAXIMUM_BATCH_SIZE)
            {
                m_nBatchSize = MAXIMUM_BATCH_SIZE;
            }
            else
            {
                m_nBatchSize = nLineBatchSize;
            }
            // Discards all rows; only the constructors call this, so every table starts empty with
            // a capacity equal to the batch size.
            m_Lines = new CSVLine[m_nBatchSize];
            m_nLines = 0;
        }
    }
}
