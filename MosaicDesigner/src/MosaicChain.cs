using System;
using System.Windows.Forms;
using System.IO.Ports;
using System.Collections.Generic;

using Veltevan;

namespace MosaicDesigner
{
    //========================================
    /// <summary>
    /// Mosaic Chain object that is manipulated by MosaicDesigner application.
    /// </summary>
    public class MosaicChain
    {
        /// <summary>
        /// Case-insensitive ordinal-free string compare, so IDs differing only in case count as
        /// one, and "10" sorts before "2".
        /// </summary>
        private class IDsComparer : IComparer<string>
        {
            public int Compare(string id1, string id2)
            {
                return string.Compare(id1, id2, true);
            }
        }

        private int    _port               = 0;         // COM port number (not used when PortNameIsSet or when AddrIsEmpty)

        private string _portname           = null;      // Usually standard "COM##" name from Port above, or custom name (for CCS Gateway)

        private string _addr               = null;      // The "addr." command's parameter (not used when AddrIsEmpty)

        private int    _highwater          = 0;         // Set to highest observed Tile ID number (1 thru 254) on this Chain, by IDsAdd() or Addr setter

        // *** NOTE: THIS SORTED SET GROWS DYNAMICALLY BY DISCOVERY **
        private SortedSet<string> _ids = new SortedSet<string>(new IDsComparer());

        public MosaicChain()
        {
        }

        public MosaicChain(string sPortName)
        {
            PortName = sPortName;
        }

        //--------
        // COM port number on the RS-232 (not used when PortNameIsSet or when AddrIsEmpty)

        public int Port   // Default is 1 (COM1) unless PortIsSet, if <= 0 then set 0 (no port)
        {
            // Reading Port gives 1 when unset, so an unconfigured chain opens COM1.
            get { return PortIsSet ? _port : 1; }
            // Setting a number always discards any custom name so PortName falls back to "COM" +
            // number.
            set { if (value > 0) _port = value; else _port = 0; _portname = null; }
        }

        public string PortName   // Default is COM1 unless PortNameIsSet, if null|white space then set 0 (no port)
        {
            get { return PortNameIsSet ? _portname : "COM" + Port; }
            set
            {
                _portname = value;
                if (string.IsNullOrWhiteSpace(_portname))
                    { _port = 0; }

                else
                {
                    try
                    {
                        // Only "COM" followed by a plain number yields a port number; custom names
                        // keep _port at 0 while PortName still returns the custom name.
                        if (_portname.ToUpper().StartsWith("COM"))
                            _port = Convert.ToInt32(_portname.Substring(3));

                        else
                            _port = 0;
                    }

                    catch { _port = 0; }
                }
            }
        }

        public bool PortIsSet { get { return _port > 0; } }
        public bool PortNameIsSet { get { return !string.IsNullOrWhiteSpace(_portname); } }

        // The addr. command parameter (not used when AddrIsEmpty)
       
        public string  Addr
        {
            // Never returns null, so callers can test Contains or IsNullOrEmpty without a null
            // check.
            get { return _addr == null ? string.Empty : _addr; }
            set { if (string.IsNullOrWhiteSpace(value)) _addr = string.Empty;
                  else { _addr = value.Trim(); CheckForNewHighwater(_addr); } }
        }

        public bool AddrIsWild   { get { return IsAddrWild(_addr); } }

        public bool AddrIsEmpty  { get { return IsAddrEmpty(_addr);  } }

        public bool AddrIsDirect { get { return IsAddrDirect(_addr); } }

        public bool IsAddrWild(string addr)
        {
            return !IsAddrEmpty(addr) && addr.Contains("*");
        }

        public bool IsAddrEmpty(string addr)
        {
            return string.IsNullOrWhiteSpace(addr);
        }

        public bool IsAddrDirect(string addr)
        {    // assumes that "D-*" makes no sense, and only checks for exact match

            // An exact "-" or "--" counts as direct, as does an empty address.
            return IsAddrEmpty(addr) || addr == "-" || addr == "--";
        }

        public int Highwater
        {
            // Reports at least 1 so pick lists always offer one tile number before any is
            // discovered.
            get { return _highwater < 1 ? 1 : _highwater; }
        }

        // *** NOTE: THIS SET GROWS DYNAMICALLY BY DISCOVERY **

        public int IDsCount { get { return _ids.Count; } }

        public void IDsClear()
        {
            _ids.Clear();
        }

        public void IDsAdd(string sID)
        {
            // Duplicates by the comparer's rule are ignored and do not touch the highwater mark.
            if (!string.IsNullOrEmpty(sID) && !_ids.Contains(sID))
            {
                _ids.Add(sID);
                CheckForNewHighwater(sID);
            }
        }

        //----------------------------

        public void LoadComboFromIDsList(ComboBox cbo)
        {
            cbo.Items.Clear();
            // Sorting is turned off so the items keep the set's comparer order.
            cbo.Sorted = false;

            foreach (var item in _ids)
                cbo.Items.Add(item);
        }

        public void LoadComboToHighwater(ComboBox cbo, int nFrom = 0)
        {
            cbo.Items.Clear();
            cbo.Sorted = false;

            int from = nFrom > 0 ? nFrom : 1;
            // The list always ends at or above nFrom: with Highwater 12 and nFrom 0 it fills
            // "1".."12"; with nFrom 20 it fills "20" only.
            int to = Highwater > nFrom ? Highwater : nFrom;
            for (int i = from; i <= to; ++i)
            {
                string s = i.ToString();
                cbo.Items.Add(s);
            }
        }

        // Determine the ID# number from an addr.
        //
        // Return 0 if addr is wildcard, empty, or direct

        public int GetAddrNumber(string addr)
        {
            try
            {
                // Wildcard, direct and empty addresses carry no tile number, so they never raise
                // the highwater mark.
                if (IsAddrWild(addr) || IsAddrDirect(addr) || IsAddrEmpty(addr))
                    return 0;

                int firstDigitIndex = Utilities.IndexOfFirstDecimalDigit(addr, 0);
                if (firstDigitIndex >= 0)
                {
                    // Everything from the first digit to the end must parse as a number, so "A12"
                    // gives 12 but "12B" throws and yields 0.
                    return Convert.ToInt32(addr.Substring(firstDigitIndex));
                }
            }

            catch { }

            return 0;
        }

        // Scan an addr. argument, and if an ID# number, save if is the highest yet recorded

        private void CheckForNewHighwater(string addr)
        {
            int id = GetAddrNumber(addr);
            // The highwater mark only rises; IDsClear does not reset it.
            if (id > _highwater)
                _highwater = id;
        }

        // Open and return the RS-232 for this Chain's port (or null if failure)

        public ComPort OpenComPort()
        {
            ComPort com = null;

            try
            {
                com = new ComPort();

                // A custom name takes priority over the port number.
                if (PortNameIsSet)
                    com.PortName = PortName;

                else
                    com.Port = Port;

                com.BaudRate = 115200;
                com.Timeout = 1500;
                com.Open();

                return com;
            }

            catch
            {
                CloseComPort(com);
                return null;
            }
        }

        // Attempt to close the given RS-232, -IGNORE- any exception

        public void CloseComPort(ComPort com)
        {
            try
            {
                com.Close();
            }

            catch { }
        }


        // Write sCmd to the given serial port and return the reply (or "")

        private string ComPortWriteLine(ComPort com, string cmd, bool bReadReply)
        {
            try
            {
                // Stale input is discarded first so that ReadLine returns the reply to this
                // command and not to an earlier one.
                com.ClearInputBuffer();
                com.WriteLine(cmd);
                // Fixed 300 ms pause after each write before reading, so every command costs at
                // least this long on the line.
                System.Threading.Thread.Sleep(300);

                if (bReadReply)
                {
                    return com.ReadLine();
                }
            }

            catch { }
            // Any port failure, including a null port or a read timeout, comes back as "" rather
            // than an exception.
            return "";
        }

        // Issue a "?" query to the given panel, and return either true and its string value,
        // or false on failure

        public bool Get(string sCmd, out string sValue)
        {
            var success = false;
            sValue = null;

            try
            {
                if (!string.IsNullOrEmpty(sCmd)) sCmd = sCmd.Trim();
                // Queries are refused for a wildcard address, since several tiles could answer and
                // no reply is read.
                if (!AddrIsWild && !string.IsNullOrEmpty(sCmd))
                {
                    if (!sCmd.EndsWith("?"))
                        sCmd += "?";

                    string buf = Send(sCmd);
                    if (!string.IsNullOrEmpty(buf))
                    {
                        int iSep = buf.IndexOf("=");
                        // A reply needs text before "=" to count; for "brightness=40" the value
                        // returned is "40".
                        if (iSep > 0)
                        {
                            string val = buf.Substring(iSep + 1).Trim();
                            if (!string.IsNullOrEmpty(val))
                            {
                                sValue = val;
                                success = true;
                            }
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                Veltevan.ErrorReport.ReportException(ex, "Get(string)");
                success = false;
            }

            return success;
        }

        public bool Get(string sCmd, out int iValue)
        {
            var success = false;
            iValue = 0;

            try
            {
                string s;
                if (Get(sCmd, out s))
                {
                    iValue = Convert.ToInt32(s);
                    success = true;
                }
            }

            catch (Exception ex)
            {
                Veltevan.ErrorReport.ReportException(ex, "Get(int)");
                success = false;
            }

            return success;
        }

        // Send the given string to the serial port (with the addr. prepended as required)

        public string Send(string sCmd)
        {
            ComPort com = null;
            string reply = null;

            try
            {
                if (!string.IsNullOrEmpty(sCmd))
                {
                    // Only an address containing "*" suppresses reading a reply; a wildcard
                    // reaches several tiles, so no single answer is awaited.
                    var bWildAddr = Addr.Contains("*");
                    // An empty Addr sends the command bare, which IsAddrDirect treats as talking
                    // to the directly attached tile.
                    var send = string.IsNullOrEmpty(Addr) ? sCmd : Addr + " " + sCmd;
                    // A fresh port is opened and closed for every command, so no connection state
                    // carries over between calls. If opening fails, com is null and the write is
                    // swallowed, leaving reply as "".
                    com = OpenComPort();

                    reply = ComPortWriteLine(com, send, !bWildAddr);
                }
            }

            catch (Exception ex)
            {
                Veltevan.ErrorReport.ReportException(ex, "Send");
            }

            finally
            {
                CloseComPort(com);
            }

            return reply;
        }

        // Send one full line to the serial port 

        public string Write(string sCmd)
        {
            ComPort com = null;
            string reply = null;

            try
            {
                if (!string.IsNullOrEmpty(sCmd))
                {
                    sCmd = sCmd.Trim();
                    if (!string.IsNullOrEmpty(sCmd))
                    {
                        com = OpenComPort();
                        // Unlike Send, no address is prepended; the caller supplies the whole
                        // line, and a "*" anywhere in it skips the read.
                        reply = ComPortWriteLine(com, sCmd, !sCmd.Contains("*"));
                    }
                }
            }

            catch (Exception ex)
            {
                Veltevan.ErrorReport.ReportException(ex, "Write");
            }

            finally
            {
                CloseComPort(com);
            }

            return reply;
        }

        //-------------------------------------------------------------------------------------------------

        public void SetPTZ(int x, int y, int w, int a)
        {
            Send("PTZ = " + x + " " + y + " " + w + " " + a);
        }

        public void ClearPTZ()
        {
            Send("PTZ = 0 0 0 0");
        }

        public void ClearTilePTZ(Tile t)
        {
            if (t != null)
            {
                // Changes the chain's current address as a side effect; later Sends still go to
                // this tile.
                Addr = t.ID;
                ClearPTZ();
            }
        }

        public void SetTilePTZ(Tile t, int x, int y, int w, int a)
        {
            if (t != null)
            {
                Addr = t.ID;
                SetPTZ(x, y, w, a);
            }
        }

        //---------
        // Temporary post-DSE support for remaining on-hand AD55 through end of year

        public void SendTemporaryAD55fixup(Tile t)
        {
            if (t != null && t.Display.Model == "AD55")
            {
                MessageBox.Show("Warning: applying post-DSE AD55 workaround.", "WORKAROUND WARNING");

                // Targets the tile, then briefly selects the other panel model so the gray balance
                // setting can be sent, and finally restores AD55. The 500 ms pauses give the tile
                // time between these steps.
                Addr = t.ID;

                Send("panel.select = AD22");

                System.Threading.Thread.Sleep(500);

                Send("gray.balance(red) = 16");

                System.Threading.Thread.Sleep(500);

                Send("panel.select = AD55");
            }
        }
    }
}
