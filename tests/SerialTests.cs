/*
 * Tests the serial side against the TileChain helper process, which answers as a chain of tiles
 * and logs every line it receives. ComPort is driven by a COM name and by a file path. The PTZ
 * values a design computes are checked per protocol, and the exact command lines each protocol
 * sends are compared with the helper's log. MosaicChain's addressing, gets and sets, port-name
 * rules and ID lists are tested. The SOI file protocol is run end to end, and its request and
 * reply byte layouts are checked offline. Each test starts its own helper on a new COM number, and
 * Dispose stops it.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using MosaicDesigner;
using View = MosaicDesigner.View;
using Veltevan;
using Xunit;

namespace Tests
{
    public class ComPortTests
    {
        [Fact]
        public void V5_ComPortTalksToTheChainByNumberAndByPath()
        {
            // The chain also listens on this path, so one running chain can be reached by both
            // kinds of name.
            string path = Path.Combine(Ui.TempDir().FullName, "ttyTILES");
            using (TileChain chain = new TileChain(3, path))
            {
                ComPort com = new ComPort();
                com.Port = chain.Port;
                com.BaudRate = 115200;
                Assert.False(com.DiscardNull);                    // Mono has none; the port still works
                com.Open();
                Assert.True(com.IsOpen);
                // The leading number addresses one tile, and its reply carries that tile's own ID.
                com.WriteLine("2 unit.id?");
                Assert.Equal("unit.id=2", com.ReadLine());

                // Raw bytes go out with no address. The 300 ms sleep lets the whole 11-byte reply,
                // "mode=hdmi1\r", arrive before the count is read.
                com.Write(Encoding.ASCII.GetBytes("mode?\r"));
                Thread.Sleep(300);
                Assert.Equal(11, com.BytesReadyToRead);
                byte[] buf = new byte[64];
                Assert.Equal(11, com.Read(buf));
                Assert.Equal("mode=hdmi1\r", Encoding.ASCII.GetString(buf, 0, 11));

                com.WriteLine("3 info(name)?");
                Thread.Sleep(300);
                // The reply to the info query is discarded unread, leaving nothing pending.
                com.ClearInputBuffer();
                Assert.Equal(0, com.BytesReadyToRead);

                com.BufferSize = 8192;                            // reopens the open port
                Assert.True(com.IsOpen);
                Assert.Equal(8192, com.BufferSize);
                // Write sends the string as it is, so the \r is added here, and the reply is then
                // read as a line.
                com.Write("1 wall.mode=ptz\r");
                Assert.Equal("wall.mode=ptz", com.ReadLine());
                com.Close();
                Assert.False(com.IsOpen);
                // A closed port reports no bytes waiting.
                Assert.Equal(0, com.BytesReadyToRead);

                ComPort byPath = new ComPort();
                byPath.PortName = path;
                // A path is not a COM name, so the number stays 0.
                Assert.Equal(0, byPath.Port);
                byPath.Open();
                byPath.WriteLine("1 wall.mode?");
                // The mode set through the COM name is read back through the path, which shows
                // that both reach the same chain.
                Assert.Equal("wall.mode=ptz", byPath.ReadLine());
                byPath.Close();
            }
        }

        [Fact]
        public void Rules_PortNames()
        {
            bool com;
            // Only a name with the COM prefix sets the flag. A bare number is still read but
            // leaves the flag false, and a non-numeric suffix, a path or null gives 0.
            Assert.Equal(7, ComPort.PortNameToNumber("COM7", out com)); Assert.True(com);
            Assert.Equal(7, ComPort.PortNameToNumber("7", out com)); Assert.False(com);
            Assert.Equal(0, ComPort.PortNameToNumber("COMx", out com)); Assert.False(com);
            Assert.Equal(0, ComPort.PortNameToNumber("/dev/ttyUSB0", out com)); Assert.False(com);
            Assert.Equal(0, ComPort.PortNameToNumber(null, out com));
            ComPort p = new ComPort();
            p.PortName = "7";                                     // a bare number becomes COM7
            Assert.Equal("COM7", p.PortName);
            Assert.Equal(7, p.Port);
            // A closed port gives an empty line rather than an exception.
            Assert.Equal("", p.ReadLine());                       // closed: no line
            Assert.ThrowsAny<Exception>(() => p.Open());          // no such port here
        }
    }

    public class PtzTests
    {
        /// <summary>
        /// The PTZ attribute is read from the design's XML for the tile with the given ID.
        /// </summary>
        static string Ptz(MosaicDesign d, string id)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(d.ToXML());
            return ((XmlElement)doc.SelectSingleNode("//tile[@ID='" + id + "']")).GetAttribute("PTZ");
        }

        [Fact]
        public void M7_PtzLinesGoToTheTilesForEachProtocol()
        {
            View v = Designs.NewView();
            Tile t1 = Designs.NewTile(0, 0, "1"), t2 = Designs.NewTile(1300, 0, "2");
            MosaicDesign d = Designs.New(v, true, t1, t2);
            d.FitContentAroundTiles();
            using (TileChain chain = new TileChain(2))
            {
                // Each protocol's values are read before its commands are sent, so the expected
                // log lines can be built from them.
                string[] p = Ptz(d, "2").Split(' ');
                d.SetTilePTZ(t2, chain.Port);
                d.ClearTilePTZ(t2, chain.Port);
                d.m_Protocol = DisplayProtocol.Matrix;
                string[] m = Ptz(d, "1").Split(' ');
                d.SetTilePTZ(t1, chain.Port);
                d.ClearTilePTZ(t1, chain.Port);
                d.m_Protocol = DisplayProtocol.DHD;
                string[] h = Ptz(d, "2").Split(' ');
                d.SetTilePTZ(t2, chain.Port);
                // Clearing under DHD shows no message box.
                Assert.Empty(Ui.CloseBoxes(() => d.ClearTilePTZ(t2, chain.Port)));
                // Each protocol has its own command form. The initial protocol switches the tile
                // to PTZ mode, then sends the four values. Matrix sends the first three values as
                // OP lines. DHD wraps its four named values between AIA=0 and AIA=1. Clearing
                // sends the same lines with zeros.
                Assert.Equal(new[] {
                    "2 wall.mode=ptz", "2 ptz = " + string.Join(" ", p), "2 wall.mode=ptz", "2 ptz = 0 0 0 0",
                    "OP 1 1430=" + m[0], "OP 1 1431=" + m[1], "OP 1 1432=" + m[2],
                    "OP 1 1430=0", "OP 1 1431=0", "OP 1 1432=0",
                    "(AIA=0)", "(TLX=" + h[0] + ")", "(TLY=" + h[1] + ")", "(TRX=" + h[2] + ")", "(BRX=" + h[3] + ")", "(AIA=1)",
                    "(AIA=0)", "(TLX=0)", "(TLY=0)", "(TRX=0)", "(BRX=0)", "(AIA=1)" }, chain.Lines);
                // Tile 2's first value is nonzero, so the zero lines in the log can only come from
                // clearing.
                Assert.NotEqual("0", p[0]);

                int n = chain.Lines.Length;
                d.m_Protocol = DisplayProtocol.Mosaic;
                // Under the Mosaic protocol, setup shows exactly one warning box and sends three
                // panel lines to tile 1. Under DHD, setup shows one box and sends the six
                // parenthesised lines.
                Assert.Equal(new[] { "WORKAROUND WARNING" }, Ui.CloseBoxes(() => d.SetupVideoInputAndOutput(t1, chain.Port)));
                d.m_Protocol = DisplayProtocol.DHD;
                Assert.Single(Ui.CloseBoxes(() => d.SetupVideoInputAndOutput(t1, chain.Port)));
                Assert.Equal(new[] { "1 panel.select = AD22", "1 gray.balance(red) = 16", "1 panel.select = AD55",
                    "(PAS=\"DEVICE_PASSWORD\")", "(APO=1)", "(CND=1)", "(INS=7)", "(OUR=1)", "(OUT=11)" }, chain.Lines.Skip(n));
            }
        }

        [Fact]
        public void Rules_PtzValuesFollowTheProtocol()
        {
            View v = Designs.NewView();
            Tile t = Designs.NewTile(500, 0, "1", 1.5f);
            MosaicDesign d = Designs.New(v, true, t);
            d.Content.SetLocation(0, 0);
            // A 2000 by 1125 mm content has the resolution's 16:9 shape.
            d.Content.SetSize(2000, 1125);                          // 16:9, like its resolution
            Assert.Equal("16470 91 39636 150", Ptz(d, "1"));       // screen corner / width x 65535, y by the aspect too, hundredths of a degree
            d.m_Protocol = DisplayProtocol.DHD;
            Assert.Equal("16470 91 39636 15", Ptz(d, "1"));        // tenths of a degree
            d.m_Protocol = DisplayProtocol.Matrix;
            t.SetRotation(0);
            // Worked through for Matrix: x = 502.7 / 2000 × 32767 ≈ 8236, y = 2.7 / 2000 × 32767 ≈
            // 44 (y is divided by the width too), and width = 1209.6 / 2000 × 32767 ≈ 19817.
            Assert.Equal("8236 44 19817 0", Ptz(d, "1"));          // the signed range, 32767
            // A design without content gives all zeros.
            Assert.Equal("0 0 0 0", Ptz(Designs.New(v, false, Designs.NewTile(0, 0, "5")), "5"));
        }
    }

    public class MosaicChainTests
    {
        [Fact]
        public void M8_ChainSendsGetsAndSetsThroughItsPort()
        {
            ErrorReport.ShowMsgBox = false;
            using (TileChain stand = new TileChain(3))
            {
                MosaicChain chain = new MosaicChain(stand.PortName);
                // Addr is put in front of each command, so "2" sends "2 unit.id?", and an empty
                // Addr sends the bare command, which tile 1 answers.
                chain.Addr = "2";
                Assert.Equal("unit.id=2", chain.Send("unit.id?"));
                chain.Addr = "";
                Assert.Equal("unit.id=1", chain.Send("unit.id?"));
                // The "*" address goes to every tile, and no reply comes back.
                chain.Addr = "*";
                Assert.Equal("", chain.Send("osd=on"));
                string s; int n;
                // Get refuses a wildcard address before sending anything, so the log has no "*
                // osd?" line.
                Assert.False(chain.Get("osd", out s));             // no query to every tile at once
                chain.Addr = "3";
                Assert.True(chain.Get("osd", out s));
                Assert.Equal("on", s);
                // A query that already ends in "?" is sent without a second one. The integer form
                // of Get parses the value after "=", and a value that is not a number gives false.
                Assert.True(chain.Get("unit.id?", out n));
                Assert.Equal(3, n);
                Assert.False(chain.Get("info(name)", out n));     // not a number
                // Write trims the text and sends it as given, address included, and returns the
                // reply.
                Assert.Equal("mode=dvi", chain.Write(" 2 mode = dvi "));

                Tile t = Designs.NewTile(0, 0, "2");
                // Setting PTZ points Addr at the tile's ID, sends the values, and then queries
                // them back, as the "ptz?" line in the log shows.
                chain.SetTilePTZ(t, 10, 20, 30, 40);
                Assert.Equal("2", chain.Addr);
                Assert.True(chain.Get("ptz", out s));
                Assert.Equal("10 20 30 40", s);
                chain.ClearTilePTZ(t);
                chain.Get("ptz", out s);
                Assert.Equal("0 0 0 0", s);
                // The fixup shows one warning box and sends three lines to the tile.
                Assert.Equal(new[] { "WORKAROUND WARNING" }, Ui.CloseBoxes(() => chain.SendTemporaryAD55fixup(t)));
                chain.Get("gray.balance(red)", out s);
                Assert.Equal("16", s);
                Assert.Equal(new[] { "2 unit.id?", "unit.id?", "* osd=on", "3 osd?", "3 unit.id?", "3 info(name)?", "2 mode = dvi",
                    "2 PTZ = 10 20 30 40", "2 ptz?", "2 PTZ = 0 0 0 0", "2 ptz?",
                    "2 panel.select = AD22", "2 gray.balance(red) = 16", "2 panel.select = AD55", "2 gray.balance(red)?" }, stand.Lines);
                // Highwater records the highest tile number addressed, here 3.
                Assert.Equal(3, chain.Highwater);
            }

            // Nothing answers on COM99, so Send returns "" and Get gives false. No box appears
            // because ShowMsgBox was cleared at the start.
            MosaicChain none = new MosaicChain("COM99");               // nothing there
            Assert.Equal("", none.Send("unit.id?"));
            string v;
            Assert.False(none.Get("unit.id", out v));
        }

        [Fact]
        public void Rules_PortsAddressesAndIdLists()
        {
            MosaicChain c = new MosaicChain();
            Assert.False(c.PortIsSet);
            Assert.Equal("COM1", c.PortName);
            c.PortName = "COM4";
            Assert.Equal(4, c.Port);
            // A name without the COM prefix is kept as given, but the number stays at 1. A
            // negative number resets the name to COM1.
            c.PortName = "gateway";
            Assert.Equal(1, c.Port);
            Assert.Equal("gateway", c.PortName);
            c.Port = -2;
            Assert.Equal("COM1", c.PortName);

            Assert.True(c.IsAddrWild("1*"));
            Assert.True(c.IsAddrDirect("-") && c.IsAddrDirect(" "));
            // A number after a leading letter is read, but text after the digits makes the result
            // 0, as does a wildcard.
            Assert.Equal(12, c.GetAddrNumber("A12"));
            Assert.Equal(0, c.GetAddrNumber("12B"));
            Assert.Equal(0, c.GetAddrNumber("*"));
            Assert.Equal(1, c.Highwater);

            // A repeated ID and an empty ID are ignored, leaving 2, and adding 12 raises Highwater
            // to 12.
            c.IDsAdd("5"); c.IDsAdd("12"); c.IDsAdd("12"); c.IDsAdd("");
            Assert.Equal(2, c.IDsCount);
            Assert.Equal(12, c.Highwater);
            ComboBox cbo = new ComboBox();
            c.LoadComboFromIDsList(cbo);
            Assert.Equal(new[] { "12", "5" }, cbo.Items.Cast<string>());
            // The combo is filled with every number from 1 to Highwater. With 20 given, it holds
            // only "20".
            c.LoadComboToHighwater(cbo);
            Assert.Equal(Enumerable.Range(1, 12).Select(i => i.ToString()), cbo.Items.Cast<string>());
            c.LoadComboToHighwater(cbo, 20);
            Assert.Equal(new[] { "20" }, cbo.Items.Cast<string>());
            c.IDsClear();
            Assert.Equal(12, c.Highwater);                         // the highwater mark stays
        }
    }

    public class SoiTests
    {
        [Fact]
        public void M11_SoiFileProtocolAgainstTheDevice()
        {
            using (TileChain stand = new TileChain(1))
            {
                ComPort com = new ComPort();
                com.Port = stand.Port;
                com.BaudRate = 115200;
                com.Open();
                // Connect succeeds, and the connection settings read afterwards are 3, 2, 5 and 1.
                Assert.True(SOI_UART_Protocol.Connect(com));
                Assert.Equal(new byte[] { 3, 2, 5, 1 }, new[] { SOI_UART_Protocol.CNXN_RetryLimit, SOI_UART_Protocol.CNXN_RecvTimer,
                    SOI_UART_Protocol.CNXN_RespTimer, SOI_UART_Protocol.CNXN_ModeBits });
                Assert.Equal(256u, SOI_UART_Protocol.MAX_PAYLOAD_SIZE);
                Assert.Equal(200u, SOI_UART_Protocol.MAX_FILE_OP_DATA);   // 256 - 16 - 12 - 21, to a multiple of 8
                Assert.True(SOI_UART_Protocol.SetProtocolMosaic(com));

                Assert.Equal(1, SOI_UART_Protocol.GetDriveCount(com));
                Assert.Equal('C', SOI_UART_Protocol.GetDriveLetter(com, 0));
                // The drive starts empty, so its free space equals its size.
                int size = SOI_UART_Protocol.GetDriveSize(com, 'C');
                Assert.Equal(size, SOI_UART_Protocol.GetDriveFree(com, 'C'));

                byte[] data = Enumerable.Range(0, 2000).Select(i => (byte)i).ToArray();
                int h = SOI_UART_Protocol.FileCreate(com, "C:/show.bin", 2000);
                Assert.True(h > 0);
                // 2000 bytes at 200 a block take 10 writes, each of a full 200 bytes at offsets 0,
                // 200, …, 1800.
                uint block = SOI_UART_Protocol.MAX_FILE_OP_DATA;
                for (uint at = 0; at < data.Length; at += block)
                {
                    uint n = Math.Min(block, (uint)data.Length - at);
                    Assert.True(SOI_UART_Protocol.FileWrite(com, h, at, data.Skip((int)at).Take((int)n).ToArray(), n));   // within the device's limit
                }
                Assert.True(SOI_UART_Protocol.FileClose(com, h));
                Assert.Equal(1, SOI_UART_Protocol.GetDirCount(com, "C:"));
                SOI_UART_Protocol.FileHeader item = SOI_UART_Protocol.GetDirItem(com, "C:", 0);
                // A directory entry gives the bare file name, without the drive or folder.
                Assert.Equal("show.bin", item.Name);
                Assert.Equal(2000u, item.Size);
                Assert.True(item.IsFile);
                Assert.Null(SOI_UART_Protocol.GetDirItem(com, "C:", 1));
                // Free space drops by exactly the 2000 bytes written.
                Assert.Equal(size - 2000, SOI_UART_Protocol.GetDriveFree(com, 'C'));

                Assert.True(SOI_UART_Protocol.UpdateFirmware(com, "C:/show.bin"));
                Assert.True(SOI_UART_Protocol.FileDelete(com, "C:/show.bin"));
                Assert.Equal(0, SOI_UART_Protocol.GetDirCount(com, "C:"));
                // A 65536-byte RAM drive lettered R appears as a second drive, and removing it
                // leaves one again.
                Assert.True(SOI_UART_Protocol.MakeRamDrive(com, (byte)'R', 65536));
                Assert.Equal(2, SOI_UART_Protocol.GetDriveCount(com));
                Assert.Equal(65536, SOI_UART_Protocol.GetDriveSize(com, 'R'));
                Assert.True(SOI_UART_Protocol.RemoveRamDrive(com, (byte)'R'));
                Assert.Equal(1, SOI_UART_Protocol.GetDriveCount(com));
                Assert.True(SOI_UART_Protocol.Disconnect(com));

                // A stopped process gets no answer, and GetDriveCount reports that as −1. CONT is
                // sent before Close so the process can be ended on Dispose.
                stand.Signal("STOP");                                    // no device answers
                Assert.Equal(-1, SOI_UART_Protocol.GetDriveCount(com));
                stand.Signal("CONT");
                com.Close();
                // The helper logs each call it served, and this line must be among them.
                Assert.Contains("SOI call 48", stand.Lines);
            }
        }

        [Fact]
        public void Rules_RequestsAndRepliesAreChecked()
        {
            // a directory entry reads back as it was written, past the written form's size word
            SOI_UART_Protocol.FileHeader h = new SOI_UART_Protocol.FileHeader("C:/dir/a.txt", 1234);
            byte[] buf = new byte[h.SizeSerialized];
            h.Serialize(buf, 0);
            // The serialised form begins with a 4-byte size word, so reading starts at offset 4.
            // Only the name after the last '/' is kept.
            SOI_UART_Protocol.FileHeader back = new SOI_UART_Protocol.FileHeader(buf, 4);
            Assert.Equal("a.txt", back.Name);
            Assert.Equal(1234u, back.Size);
            Assert.Equal(h.DataSize, back.DataSize);
            Assert.True(back.IsFile && !back.IsDir);

            // a reply is accepted only for the same class and call, with a matching size
            SOI_UART_Protocol.RPC call = new SOI_UART_Protocol.RPC(SOI_UART_Protocol.RPC.CallGetDriveCount);
            // The reply starts at offset 16: a 12-byte RPC header (type, class, call number, and
            // at offset 24 the payload size, 5), then the result byte 9 at 28.
            byte[] reply = new byte[16 + 12 + 5];
            reply[16] = SOI_UART_Protocol.protRPCreply;
            reply[17] = SOI_UART_Protocol.RPC.DefaultClass;
            Utilities.SwapUIntToBytes(reply, 18, SOI_UART_Protocol.RPC.CallGetDriveCount);
            Utilities.SwapUIntToBytes(reply, 24, 5u);
            reply[28] = 9;
            // The last argument is the reply's length from the offset and must equal 12 + 5 = 17.
            // The return value is the offset just past the result read, 29.
            Assert.Equal(29, call.ParseResponse(reply, 16, 17));
            Assert.Equal(9, call.Result);
            Assert.Equal(-1, call.ParseResponse(reply, 16, 18));                  // size mismatch
            // A reply for a different call number is refused with −1.
            Assert.Equal(-1, new SOI_UART_Protocol.RPC(7).ParseResponse(reply, 16, 17));

            // The 48-byte request is a 16-byte lead followed by a 32-byte PHY payload.
            byte[] req = call.FormatRequest(5u);
            Assert.Equal(48, req.Length);
            Assert.Equal(32u, Utilities.SwapToUInt32(req, 8));                    // PHY payload: APP + RPC + 4
            Assert.Equal(16u, Utilities.SwapToUInt32(req, 24));                   // APP payload: RPC + 4
            Assert.Equal(SOI_UART_Protocol.RPC.CallGetDriveCount, Utilities.SwapToUInt16(req, 34));

            // with nothing answering, a call gives its failure value
            ComPort closed = new ComPort();
            Assert.Equal(-1, SOI_UART_Protocol.GetDriveCount(closed));
            Assert.False(SOI_UART_Protocol.Connect(closed));
        }
    }
}
