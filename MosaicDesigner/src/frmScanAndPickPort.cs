/*
 * A dialog that lists serial ports, lets the user pick one and scans the tiles chained behind it.
 * Refreshing probes each port with an address-less ping and lists it with whatever the attached
 * tile reports. Picking a port, from the list or by typing, goes through txtPort, which sets
 * SelectedPortName and test-opens the port to enable OK and the chain actions. A scan walks
 * addresses from the From combo either to the To combo or until three silent addresses in a row.
 * All actions share one MosaicChain whose PortName and Addr each step overwrites.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Windows.Forms;
using Veltevan;


namespace MosaicDesigner
{
   public partial class frmScanAndPickPort : Form
   {
      /// <summary>
      /// Set through txtPort and set to null again when the port fails to open or the list is
      /// refreshed.
      /// </summary>
      public string SelectedPortName;
      /// <summary>
      /// Shared by probing, scanning and global sends, so each caller sets PortName and Addr itself
      /// instead of trusting what the previous caller left.
      /// </summary>
      private MosaicChain chain = new MosaicChain();
      /// <summary>
      /// Breaks the feedback loop between the radio buttons and txtScan: while either side writes
      /// to the other, the echoed event is skipped.
      /// </summary>
      private bool s_bGuard = false;


      #region Create/Destroy

      public frmScanAndPickPort()
      {
         InitializeComponent();
      }

      #endregion


      #region Serial Port

      private void btnRefresh_Click(object sender, EventArgs e)
      {
         DoRefreshPortsList();
      }

      /// <summary>
      /// Clearing txtPort raises TextChanged, which resets the selection. SelectedPortName and
      /// chain.PortName are still nulled afterwards, because ProbePort leaves chain.PortName on the
      /// last probed port.
      /// </summary>
      private void DoRefreshPortsList()
      {
         try
         {
            EnableUI(false);
            string[] a = SerialPort.GetPortNames();
            lstTiles.Items.Clear();
            lstPorts.Items.Clear();
            lstPorts.Sorted = true;
            txtPort.Text = "";
            if ((a != null) && (a.Length > 0))
            {
               foreach (string s in a)
                  lstPorts.Items.Add(ProbePort(s));
            }
            SelectedPortName = null;
            chain.PortName = null;
         }
         catch
         {
         }
         finally
         {
            // Runs even when probing throws, so the controls come back. With no selection, OK and
            // the chain buttons stay disabled.
            EnableUI(true);
            txtPort.Focus();
         }
      }

      /// <summary>
      /// Appends a space and the trimmed text after the first '=' of the reply, so a reply "a=1"
      /// adds " 1". An empty reply, or one whose '=' is not past position 0, adds nothing.
      /// </summary>
      private void Get(string sQuery, StringBuilder sbInfo)
      {
         string s = chain.Send(sQuery);
         if (!string.IsNullOrEmpty(s))
         {
            int i = s.IndexOf('=');
            if (i > 0)
            {
               sbInfo.Append(' ');
               sbInfo.Append(s.Substring(i + 1).Trim());
            }
         }
      }

      /// <summary>
      /// Returns a one-line summary for the tile at chain.Addr, or empty when nothing answered or a
      /// call threw. Custom queries in aProbeInfo take precedence over the preset in strProbeInfo.
      /// </summary>
      private string ProbeTile(string strProbeInfo = null, string[] aProbeInfo = null)
      {
         try
         {
            StringBuilder sbInfo = new StringBuilder();
            string s;
            string sHeader;

            if ((aProbeInfo != null) && (aProbeInfo.Length > 0))
            {
               sHeader = "#" + chain.Addr + " - ";
               bool bComma = false;
               foreach (string si in aProbeInfo)
               {
                  // A missing '?' is added, so "mode" is sent as "mode?".
                  string sQuery = si.Trim();
                  if (!sQuery.EndsWith("?"))
                     sQuery += "?";

                  // bComma records whether the previous query appended anything, so a ';' is
                  // written only after a query that produced output.
                  if (bComma)
                     sbInfo.Append(';');
                  int iLength = sbInfo.Length;
                  Get(sQuery, sbInfo);
                  bComma = (sbInfo.Length > iLength);
               }
            }
            else if (string.IsNullOrEmpty(strProbeInfo) || (strProbeInfo == "PING"))
            {
               // The ping form succeeds only on an '='-form reply to unit.id?, and it returns
               // "#<id> <name>" with no address header.
               s = chain.Send("unit.id?");
               if (!string.IsNullOrEmpty(s))
               {
                  int i = s.IndexOf('=');
                  if (i > 0)
                  {
                     sbInfo.Append('#');
                     sbInfo.Append(s.Substring(i + 1).Trim());
                     Get("info(name)?", sbInfo);
                     return sbInfo.ToString();
                  }
               }
               return string.Empty;
            }
            else
            {
               // Presets share the "#addr - " header. An unrecognised preset appends nothing, so
               // the result is empty.
               sHeader = "#" + chain.Addr + " - ";

               if (strProbeInfo == "VERSION")
               {
                  Get("info(date)?", sbInfo);
                  Get("info(time)?", sbInfo);
                  Get("info(id)?", sbInfo);
                  Get("info(revision)?", sbInfo);
                  Get("info(fpga)?", sbInfo);
               }
               else if (strProbeInfo == "ID")
               {
                  // Get keeps only the value, so the key is put back in front: " on" becomes
                  // "AUTO.ID= on".
                  Get("auto.id?", sbInfo);
                  if (sbInfo.Length > 0)
                     sbInfo.Insert(0, "AUTO.ID=");
               }
               else if (strProbeInfo == "INPUT")
               {
                  Get("mode?", sbInfo);
               }
               else if (strProbeInfo == "PANEL")
               {
                  Get("panel.select?", sbInfo);
               }
               else if (strProbeInfo == "PTZ")
               {
                  Get("wall.mode?", sbInfo);
                  Get("ptz?", sbInfo);
               }
            }

            // A tile that returned nothing to every query yields empty, which DoScanTiles reports
            // as no response.
            if (sbInfo.Length > 0)
               return sHeader + sbInfo.ToString();
         }
         catch
         {
         }
         return string.Empty;
      }

      /// <summary>
      /// Runs the whole scan on the UI thread. Each result is selected and the list is refreshed so
      /// that progress shows while the loop blocks.
      /// </summary>
      private void DoScanTiles()
      {
         try
         {
            EnableUI(false);
            lstTiles.Items.Clear();
            lstTiles.Sorted = false;
            string strScanText = txtScan.Text;
            string strProbeInfo;
            // The radio buttons write their query lists into txtScan, so normally the text drives
            // the scan. strProbeInfo matters only when txtScan is blank.
            string[] aProbeInfo = (string.IsNullOrWhiteSpace(strScanText) ? null : strScanText.Split(';'));
            if (optScanInput.Checked)
               strProbeInfo = "INPUT";
            else if (optScanID.Checked)
               strProbeInfo = "ID";
            else if (optScanPanel.Checked)
               strProbeInfo = "PANEL";
            else if (optScanPTZ.Checked)
               strProbeInfo = "PTZ";
            else if (optScanVersion.Checked)
               strProbeInfo = "VERSION";
            else
               strProbeInfo = "PING";

            // Rebinds the chain to the chosen port, in case a probe left another port name on it.
            chain.PortName = SelectedPortName;

            int iScanFrom = GetScanFrom();
            bool bScanTo3noReplies;
            int iScanTo = GetScanTo(out bScanTo3noReplies);

            lstTiles.Items.Add("Scan " + SelectedPortName + " from " + iScanFrom.ToString()
               + " to " + (bScanTo3noReplies ? "3 no-replies" : iScanTo.ToString()) + "... ("
               + (string.IsNullOrWhiteSpace(strScanText) ? strProbeInfo : strScanText) + ")"
               );

            int iSkipped = 0;

            int iFound = 0;
            int iAddrAsNumber = iScanFrom;
            bool bStop = false;
            do
            {
               chain.Addr = iAddrAsNumber.ToString();
               string strSysInfo = ProbeTile(strProbeInfo, aProbeInfo);
               if (!string.IsNullOrEmpty(strSysInfo))
               {
                  lstTiles.Items.Add(strSysInfo);
                  iFound++;
                  iSkipped = 0;
               }
               else
               {
                  lstTiles.Items.Add("#" + chain.Addr + " - no response");
                  iSkipped++;
               }
               lstTiles.SelectedIndex = lstTiles.Items.Count - 1;
               lstTiles.Refresh();

               // In 3-no-replies mode the scan stops after three silent probes in a row, since any
               // reply resets iSkipped. Otherwise it stops once the address reaches iScanTo. The
               // check follows the probe, so a scan from 5 to 3 probes only 5.
               bStop = ((bScanTo3noReplies) && (iSkipped >= 3)) || ((!bScanTo3noReplies) && (iAddrAsNumber >= iScanTo));
               iAddrAsNumber++;
            }
            while (!bStop);
            lstTiles.Items.Add("Scan complete. Found " + iFound.ToString() + " tiles.");
         }
         catch
         {
         }
         finally
         {
            EnableUI(true);
         }
      }

      /// <summary>
      /// Returns the port name alone, or "&lt;port&gt; - &lt;summary&gt;" when the directly
      /// attached tile answers. txtPort_TextChanged strips the " - " part again.
      /// </summary>
      private string ProbePort(string portName)
      {
         try
         {
            chain.PortName = portName;
            chain.Addr = null;// probe the directly attached tile, whatever a scan or global send left
            string s = ProbeTile();
            if (!string.IsNullOrEmpty(s))
            {
               StringBuilder sb = new StringBuilder();
               sb.Append(portName);
               sb.Append(" - ");
               sb.Append(s);
               return sb.ToString();
            }
         }
         catch
         {
         }
         return portName;
      }

      /// <summary>
      /// Ports load first, then the From combo, then To, whose range depends on From. The try
      /// absorbs the exception that index 0 raises on a combo left empty by a failed load.
      /// </summary>
      private void frmPickPort_Load(object sender, EventArgs e)
      {
         DoRefreshPortsList();
         DoLoadScanFrom();
         DoLoadScanTo();
         try
         {
            cboScanFrom.SelectedIndex = 0;
            cboScanTo.SelectedIndex = 0;
         }
         catch 
         {
         }
      }

      /// <summary>
      /// Enter and a double-click on lstPorts reach this as well as the OK button.
      /// </summary>
      private void DoAccept()
      {
         try
         {
            DialogResult = DialogResult.OK;
            this.Hide();
         }
         catch
         {
         }
      }

      private void btnOK_Click(object sender, EventArgs e)
      {
         DoAccept();
      }

      /// <summary>
      /// Disabling turns off every action button. Enabling hands OK and the chain buttons to
      /// EnableOKandSerialActions, which tests the port again.
      /// </summary>
      void EnableUI(bool bEnable)
      {
         if (bEnable)
            EnableOKandSerialActions();
         else
         {
            btnOK.Enabled = false;
            btnScanTiles.Enabled = false;
            btnOSDoff.Enabled = false;
            btnOSDon.Enabled = false;
            btnAutoIDoff.Enabled = false;
            btnAutoIDon.Enabled = false;
         }
         btnRefreshPorts.Enabled = bEnable;
         txtPort.Enabled = bEnable;
         lstPorts.Enabled = bEnable;
      }

      /// <summary>
      /// Test-opens SelectedPortName at 115200 baud and closes it again. OK and the chain action
      /// buttons follow the result, and on failure the selection is cleared. Returns whether the
      /// port opened.
      /// </summary>
      private bool EnableOKandSerialActions()
      {
         ComPort comPort = null;
         try
         {
            if (!string.IsNullOrEmpty(SelectedPortName))
            {
               comPort = new ComPort();
               comPort.PortName = SelectedPortName;
               comPort.BaudRate = 115200;
               comPort.Open();
               btnOK.Enabled = comPort.IsOpen;
            }
            else
               btnOK.Enabled = false;
         }
         catch
         {
            btnOK.Enabled = false;
         }
         // The port is held only for the test, whether or not Open succeeded.
         if (comPort != null)
            comPort.Close();

         btnScanTiles.Enabled = btnOK.Enabled;
         btnOSDoff.Enabled = btnOK.Enabled;
         btnOSDon.Enabled = btnOK.Enabled;
         btnAutoIDoff.Enabled = btnOK.Enabled;
         btnAutoIDon.Enabled = btnOK.Enabled;
         if (btnOK.Enabled)
         {
            btnScanTiles.Text = "Scan " + SelectedPortName + " tiles";
            chain.PortName = SelectedPortName;
         }
         else
         {
            btnScanTiles.Text = "Scan tiles";
            SelectedPortName = null;
            chain.PortName = null;
         }
         return btnOK.Enabled;
      }

      #endregion


      #region UI Events

      /// <summary>
      /// KeyPreview routes keys here before the focused control. Escape and F5 both refresh the
      /// port list rather than closing the form.
      /// </summary>
      private void frmPickPort_KeyDown(object sender, KeyEventArgs e)
      {
         try
         {
            if (e.KeyCode == Keys.Enter)
            {
               DoAccept();
               e.Handled = true;
            }
            else if ((e.KeyCode == Keys.Escape) || (e.KeyCode == Keys.F5))
            {
               DoRefreshPortsList();
               e.Handled = true;
            }
         }
         catch
         {
         }
      }

      /// <summary>
      /// Takes either a list entry (its " - ..." suffix stripped) or a bare name. If that fails to
      /// open, it retries with "COM" prefixed to the raw text, so typing "3" tries COM3.
      /// </summary>
      private void txtPort_TextChanged(object sender, EventArgs e)
      {
         try
         {
            string s = txtPort.Text;
            int iLengthExclude = s.IndexOf(" - ");
            if (iLengthExclude > 0)
               s = s.Substring(0, iLengthExclude);
            SelectedPortName = s;
            if (!EnableOKandSerialActions())
            {
               SelectedPortName = "COM" + txtPort.Text;
               EnableOKandSerialActions();
            }
         }
         catch
         {
         }
      }

      private void lstPorts_DoubleClick(object sender, EventArgs e)
      {
         DoAccept();
      }

      /// <summary>
      /// Only copies the entry into txtPort, whose TextChanged does the selection and the port
      /// test.
      /// </summary>
      private void lstPorts_SelectedIndexChanged(object sender, EventArgs e)
      {
         try
         {
            txtPort.Text = lstPorts.Text;
         }
         catch
         {
         }
      }

      private void btnScanTiles_Click(object sender, EventArgs e)
      {
         DoScanTiles();
      }

      /// <summary>
      /// Addr is left as "*" afterwards, which is why ProbePort and DoScanTiles set Addr
      /// themselves.
      /// </summary>
      private void DoGlobalSend(string cmd)
      {
         try
         {
            EnableUI(false);
            chain.Addr = "*";
            chain.Send(cmd);
         }
         catch
         {
         }
         finally
         {
            EnableUI(true);
         }
      }

      private void btnOSDon_Click(object sender, EventArgs e)
      {
         DoGlobalSend("osd=on");
      }

      private void btnOSDoff_Click(object sender, EventArgs e)
      {
         DoGlobalSend("osd=off");
      }

      private void btnAutoIDon_Click(object sender, EventArgs e)
      {
         DoGlobalSend("auto.id=on");
      }

      private void btnAutoIDoff_Click(object sender, EventArgs e)
      {
         DoGlobalSend("auto.id=off");
      }

      /// <summary>
      /// Acts only for the button being checked, since unchecking a button also raises
      /// CheckedChanged. The guard stops txtScan_TextChanged from clearing the radios.
      /// </summary>
      private void DoSetScan(bool bDoIt, string text)
      {
         if (bDoIt && !s_bGuard)
         {
            try
            {
               s_bGuard = true;
               txtScan.Text = text;
            }
            catch
            {
            }
            finally
            {
               s_bGuard = false;
            }
         }
      }

      private void optScanPing_CheckedChanged(object sender, EventArgs e)
      {
         DoSetScan(optScanPing.Checked, "info(name)");
      }

      private void optScanID_CheckedChanged(object sender, EventArgs e)
      {
         DoSetScan(optScanID.Checked, "auto.id");
      }

      private void optScanVersion_CheckedChanged(object sender, EventArgs e)
      {
         DoSetScan(optScanVersion.Checked, "info(date); info(time); info(id); info(revision); info(fpga)");
      }

      private void optScanInput_CheckedChanged(object sender, EventArgs e)
      {
         DoSetScan(optScanInput.Checked, "mode");
      }

      private void optScanPanel_CheckedChanged(object sender, EventArgs e)
      {
         DoSetScan(optScanPanel.Checked, "panel.select");
      }
      
      private void optScanPTZ_CheckedChanged(object sender, EventArgs e)
      {
         DoSetScan(optScanPTZ.Checked, "wall.mode; ptz");
      }

      /// <summary>
      /// A manual edit unchecks every option. Checking Ping clears whichever option was on, then
      /// unchecking Ping leaves none, and the guard stops Ping's handler from overwriting the text.
      /// </summary>
      private void txtScan_TextChanged(object sender, EventArgs e)
      {
         try
         {
            if (!s_bGuard)
            {
               s_bGuard = true;
               optScanPing.Checked = true;
               optScanPing.Checked = false;
               s_bGuard = false;
            }
         }
         catch
         {
         }
      }

      private void DoLoadScanFrom()
      {
         try
         {
            chain.LoadComboToHighwater(cboScanFrom, 0);
         }
         catch
         {
         }
      }

      /// <summary>
      /// Reloaded on every drop-down so that the range follows the current From value. "3
      /// no-replies" sits at index 0, which GetScanTo checks.
      /// </summary>
      private void DoLoadScanTo()
      {
         try
         {
            chain.LoadComboToHighwater(cboScanTo, GetScanFrom());
            cboScanTo.Items.Insert(0, "3 no-replies");
         }
         catch
         {
         }
      }

      private void cboScanFrom_DropDown(object sender, EventArgs e)
      {
         DoLoadScanFrom();
      }

      private void cboScanTo_DropDown(object sender, EventArgs e)
      {
         DoLoadScanTo();
      }

      /// <summary>
      /// Falls back to 1 when the text gives no positive address or parsing throws.
      /// </summary>
      private int GetScanFrom()
      {
         try
         {
            int i = chain.GetAddrNumber(cboScanFrom.Text);
            if (i > 0)
               return i;
         }
         catch
         {
         }
         return 1;
      }

      /// <summary>
      /// Selects 3-no-replies mode when SelectedIndex is 0 or -1, or when the chosen entry gives no
      /// positive address. The returned number is then ignored by the loop.
      /// </summary>
      private int GetScanTo(out bool bScanTo3noReplies)
      {
         bScanTo3noReplies = true;
         int iStop = 1;
         try
         {
            bScanTo3noReplies = (cboScanTo.SelectedIndex <= 0);
            if (!bScanTo3noReplies)
            {
               iStop = chain.GetAddrNumber(cboScanTo.Text);
               bScanTo3noReplies = (iStop <= 0);
            }
         }
         catch
         {
         }
         return iStop;
      }


      #endregion

   }
}
