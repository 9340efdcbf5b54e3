/*
 * Wraps a System.IO.Ports.SerialPort set up as COM1 at 19200 baud, 8 data bits, no parity, one
 * stop bit and no handshake, and passes most calls straight through to it. The port number m_nPort
 * and the port name are kept in step. Setting Port closes the port and writes the name "COM" plus
 * the number, while setting PortName parses a number back out through PortNameToNumber and turns a
 * bare number such as "5" into COM5. Open must succeed before reads and writes. Close, the byte
 * count and ReadLine swallow errors, while Open, Read and the writes let SerialPort exceptions
 * reach the caller.
 */
using System;
using System.Text;
using System.IO.Ports;
using System.Resources;

namespace Veltevan
{
    public class ComPort
    {
        /// <summary>
        /// Created with the field, so the SerialPort already exists, closed, when the constructor
        /// body applies its settings.
        /// </summary>
        SerialPort m_port = new SerialPort();
    	/// <summary>
    	/// Holds the number from the port name, or 0 when the name has no number that can be
    	/// parsed.
    	/// </summary>
    	int        m_nPort = 1;
        // .................................................................................
        public ComPort()
        {
            m_port.PortName    = "COM1";
            m_port.BaudRate    = 19200;
            m_port.DataBits    = 8;
            m_port.Parity      = Parity.None;
	        m_port.StopBits    = StopBits.One;
	        m_port.Handshake   = Handshake.None;
	        try{ m_port.DiscardNull = true; } catch{}  // not every runtime has it
	        // WriteLine uses this; ReadLine here ignores it and stops at either CR or LF.
	        m_port.NewLine     = "\r";
            m_port.WriteBufferSize = 2048;
	        m_port.ReadBufferSize  = 4096;
	        // A read that gets no byte within 1000 ms throws a TimeoutException, which ReadLine
	        // catches.
	        m_port.ReadTimeout     = 1000;
	        m_port.WriteTimeout    = SerialPort.InfiniteTimeout;
        }
        // .................................................................................
        public int BytesReadyToRead
        {
            // Returns 0 whenever the query throws, as SerialPort does on a closed port.
            get{ try{return m_port.BytesToRead;} catch{} return 0; }
        }
        // .................................................................................
        public int BufferSize
        {
            get{ return m_port.ReadBufferSize;}
            set
            { 
                bool b = m_port.IsOpen;
                // SerialPort refuses buffer-size changes while open, so an open port is closed for
                // the change and then reopened; the read and write buffers get the same value.
                if (b) m_port.Close();
                m_port.ReadBufferSize  = value;
                m_port.WriteBufferSize = value;
                if (b) m_port.Open();
            }
        }
        // .................................................................................
        public bool DiscardNull
        {
            // Reports false, and ignores the value, on a runtime without DiscardNull.
            get{ try{ return m_port.DiscardNull; } catch{} return false; }
            set{ try{ m_port.DiscardNull = value; } catch{} }
        }
        // .................................................................................
        public void EnableDtrRts(){ m_port.DtrEnable = true; m_port.RtsEnable = true;}
        // .................................................................................
        public int BaudRate{ get{ return m_port.BaudRate; } set{ m_port.BaudRate = value; } }
        // .................................................................................
        public int Port{ get{ return m_nPort; } set{ Close(); m_nPort = value; m_port.PortName = "COM"+m_nPort.ToString(); } }
        // .................................................................................
        public string PortName{ get{ return m_port.PortName; } set{ m_port.PortName = value; bool bStartedWithCOM; m_nPort = PortNameToNumber(value, out bStartedWithCOM); if(!bStartedWithCOM && m_nPort > 0){Port = m_nPort;} } }
        // .................................................................................
        public static int PortNameToNumber(string portName, out bool bStartsWithCOM)
        {
            int n = 0;
            bStartsWithCOM = false;
            try
            {
                // The prefix test ignores case; "COM12" gives 12 with true, and "12" gives 12 with
                // false.
                if (portName.ToUpper().StartsWith("COM"))
                {
                    // bStartsWithCOM is set only after the number parses, so "COM" or "COMx" makes
                    // Convert throw and gives 0 with false.
                    n = Convert.ToInt32(portName.Substring(3)); bStartsWithCOM = true;
                }
                else
                {
                    n = Convert.ToInt32(portName);
                }
            }
            catch{}
            // Parse failures, null input and negative numbers all give 0.
            if ( n < 0) n = 0;
            return n;
        }
        // .................................................................................
        public int Timeout{ get{ return m_port.ReadTimeout; } set{ m_port.ReadTimeout = value; } }
        // .................................................................................
        public bool IsOpen{ get { return m_port.IsOpen; } }
        // .................................................................................
        public string NewLine{ get{ return m_port.NewLine; } set{ m_port.NewLine = value; } }
        // .................................................................................
        public void Close()
        {
            try
            {
                m_port.Close();
            }catch{}
        }
        // .................................................................................
        public void Open(){ m_port.Open(); }
        // .................................................................................
        public string ReadLine()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                bool bDone = false;
                do
                {
                    // ReadByte blocks for up to Timeout; a byte of 0 is skipped.
                    int n = m_port.ReadByte();
                    if (n > 0)
                    {
                        // Either CR or LF ends a line, so "OK\r\n" gives "OK" on one call and an
                        // empty string on the next.
                        if ((n == '\r') || (n == '\n'))
                        {
                            bDone = true;
                        }
                        else
                        {
                            // Each byte becomes the character with the same code, bypassing the
                            // port's Encoding.
                            sb.Append((char)n);
                        }
                    }
                }while(!bDone);
                return sb.ToString();
            }
            catch
            {
                // A timeout or any other failure returns an empty string, and any characters
                // gathered so far are dropped.
                return "";
            }
        }
        // .................................................................................
        public void ClearInputBuffer()
        {
            m_port.DiscardInBuffer();
        }
        // .................................................................................
        public int Read(byte[] buf)
        {
            // Returns the number of bytes that arrived, which can be fewer than buf.Length.
            return m_port.Read(buf, 0, buf.Length);
        }
        // .................................................................................
        public void Write(string s)
        {
            // The string is encoded with the SerialPort's Encoding.
            m_port.Write(s);
        }
        // .................................................................................
        public void Write(byte[] buf)
        {
            m_port.Write(buf, 0, buf.Length);
        }
        // .................................................................................
        public void Write(byte[] buf, int offset, int count)
        {
            m_port.Write(buf, offset, count);
        }
        // .................................................................................
        public void WriteLine(string s)
        {
            // Appends the NewLine value, which is a single CR unless it has been changed.
            m_port.WriteLine(s);
        }
    }//class
}//namespace
