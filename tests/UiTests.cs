/*
 * Hosts the design preview control and the port-picking dialog in real forms and checks them
 * through their own API, mouse events and screenshots. The preview test sizes the control to a 600
 * by 400 form and checks the first tile's bounds, its painted colours, zoom and recentring, the
 * drag handle shown on hover, and the portrait layout. The dialog tests open frmScanAndPickPort
 * modally through ShowWhile, which runs the test body from the Shown event so the assertions
 * execute inside the modal loop. They work against a TileChain created on a randomly numbered
 * port. A failure inside the dialog is caught, closes it, and is rethrown once ShowDialog returns.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MosaicDesigner;
using Veltevan;
using Xunit;

namespace Tests
{
    public class PreviewControlTests
    {
        /// <summary>
        /// OnMouseMove is protected, so this subclass exposes it; Hover sends a move with no
        /// buttons and cuts the coordinates to whole pixels, so 10.7 becomes 10.
        /// </summary>
        class HoverControl : MosaicDesignUserControl
        {
            public void Hover(float x, float y) { OnMouseMove(new MouseEventArgs(MouseButtons.None, 0, (int)x, (int)y, 0)); }
        }

        /// <summary>
        /// Renders the control through DrawToBitmap at its full size. The caller owns the bitmap
        /// and must dispose it.
        /// </summary>
        static Bitmap Shot(Control c)
        {
            Bitmap b = new Bitmap(c.Width, c.Height);
            c.DrawToBitmap(b, new Rectangle(Point.Empty, c.Size));
            return b;
        }

        /// <summary>
        /// Takes a fresh screenshot on every call, so each read reflects the latest hover. It
        /// returns the ARGB value so that it can be compared with a brand colour as an int.
        /// </summary>
        static int At(Control c, float x, float y) { using (Bitmap b = Shot(c)) return b.GetPixel((int)x, (int)y).ToArgb(); }

        [Fact]
        public void M10_ControlFitsPaintsScalesAndShowsTheDragHandle()
        {
            TileableDisplay.Init();
            TileableDisplay ad55 = TileableDisplay.MakeType("AD55");
            using (Form f = new Form { ClientSize = new Size(600, 400) })
            {
                HoverControl uc = new HoverControl { Dock = DockStyle.Fill };
                f.Controls.Add(uc);
                f.Show();
                // Message boxes are turned off so an error cannot block the test. The error log's
                // line count is recorded so the hover made before any design exists can be shown
                // to add no entries.
                ErrorReport.ShowMsgBox = false;
                int errors = ErrorReport.ErrorLog.LineCount;
                uc.Hover(10, 10);                                      // no design yet: nothing to find
                Assert.Equal(errors, ErrorReport.ErrorLog.LineCount);
                uc.InitDesign(ad55, 0);
                // Worked numbers: the viewport is 370 pixels high (400 - 14 - 16), and 10% of that
                // is 37. The tile is therefore 526 wide (600 - 74), centred at x 300 and at y 199
                // (14 + 185).
                RectangleF r = uc.FirstTile.GetBounds();
                // viewport 600 x (400 - 14 - 16); a 10% margin of its height each side of the wider side
                Assert.Equal(600 - 2 * 37, r.Width, 0);
                Assert.Equal(300, r.X + r.Width / 2, 0);
                Assert.Equal(14 + 370 / 2f, r.Y + r.Height / 2, 0);
                using (Bitmap b = Shot(uc))
                {
                    float mid = r.Y + r.Height / 2;
                    // The pixel 20 pixels inside the tile's left edge must be the tile fill, and
                    // the one 10 pixels outside must be the background. The label is found by
                    // scanning x 285 to 314 across the middle row for a near-white pixel.
                    Assert.Equal(VeltevanBrand.MediumBlue.ToArgb(), b.GetPixel((int)r.X + 20, (int)mid).ToArgb());
                    Assert.Equal(VeltevanBrand.DeepBlue.ToArgb(), b.GetPixel((int)r.X - 10, (int)mid).ToArgb());
                    Assert.Contains(Enumerable.Range(285, 30).Select(x => b.GetPixel(x, (int)mid)), c => c.R > 230 && c.B > 230);  // "AD55" in white
                }

                // At the fitted scale, the workspace height in pixels equals the tile height.
                // Doubling the millimetres per pixel halves the tile on screen, and the range
                // allows one pixel of rounding either way.
                int h = uc.GetWorkspacePixelHeight();
                Assert.Equal(r.Height, h, 0);
                uc.SetViewScale(uc.ViewScaleMmPerPixel * 2);
                Assert.Equal(r.Width / 2, uc.FirstTile.GetBounds().Width, 0);
                Assert.InRange(uc.GetWorkspacePixelHeight(), h / 2 - 1, h / 2 + 1);
                // After zooming, CenterViewOnDesign must return the tile's centre to the same
                // point as the first fit, even though its size has changed.
                uc.CenterViewOnDesign();
                RectangleF c2 = uc.FirstTile.GetBounds();
                Assert.Equal(300, c2.X + c2.Width / 2, 0);
                Assert.Equal(14 + 370 / 2f, c2.Y + c2.Height / 2, 0);

                // hovering near the screen's corner shows the drag handle there
                uc.CenterViewOnWorkspace();
                // The bounds are read again after recentring because the hover hit test uses the
                // tile's current screen position. The point 5 pixels inside the top-left corner
                // selects the UpLeft anchor.
                r = uc.FirstTile.GetBounds();
                uc.Hover(r.X + 5, r.Y + 5);
                Assert.Equal(RectAnchor.UpLeft, uc.FirstTile.DragHandle);
                Rectangle handle;
                uc.FirstTile.GetAnchorHandleRect(RectAnchor.UpLeft, out handle);
                // While the handle is shown, its pixel is grey. Hovering at (2, 2), outside the
                // tile, hides it and the same pixel shows the tile fill again.
                Assert.Equal(VeltevanBrand.CoolGrey.ToArgb(), At(uc, handle.X + 3, handle.Y + 3));
                uc.Hover(2, 2);                                        // off the tile: gone
                Assert.Equal(VeltevanBrand.MediumBlue.ToArgb(), At(uc, handle.X + 3, handle.Y + 3));

                // At 90 degrees the tile's long side runs vertically, so the 37-pixel margin now
                // applies to the 370-pixel height: 370 - 74 = 296.
                uc.InitDesign(ad55, 90);                               // portrait
                r = uc.FirstTile.GetBounds();
                Assert.True(r.Height > r.Width);
                Assert.Equal(370 - 2 * 37, r.Height, 0);
            }
        }
    }

    public class PortDialogTests
    {
        /// <summary>
        /// Controls.Find searches nested children, and Single throws unless exactly one control has
        /// the name, so a renamed or duplicated control fails the test at once.
        /// </summary>
        static T Find<T>(Form f, string name) where T : Control { return (T)f.Controls.Find(name, true).Single(); }

        [Fact]
        public void M9_DialogListsScansSendsAndReturnsThePort()
        {
            ErrorReport.ShowMsgBox = false;
            // Next(40) gives 0 to 39, so the port is /dev/ttyUSB50 to /dev/ttyUSB89. The stand
            // answers as a chain of three tiles.
            string usb = "/dev/ttyUSB" + (50 + new Random().Next(40));
            using (TileChain stand = new TileChain(3, usb))
            using (frmScanAndPickPort dlg = new frmScanAndPickPort())
            {
                // OK comes from Drive's final click on btnOK. The stand's recorded lines show that
                // the OSD-on and auto-ID-off buttons were sent to the "*" address.
                Assert.Equal(DialogResult.OK, ShowWhile(dlg, () => Drive(dlg, stand, usb)));
                Assert.Equal(stand.PortName, dlg.SelectedPortName);
                Assert.Contains("* osd=on", stand.Lines);
                Assert.Contains("* auto.id=off", stand.Lines);
            }
        }

        [Fact]
        public void M9_RefreshAfterAScanOrGlobalSendProbesTheAttachedTile()
        {
            ErrorReport.ShowMsgBox = false;
            string usb = "/dev/ttyUSB" + (50 + new Random().Next(40));
            using (TileChain stand = new TileChain(3, usb))
            using (frmScanAndPickPort dlg = new frmScanAndPickPort())
            {
                // A scan followed by Refresh, and a broadcast followed by Refresh, must both still
                // list tile #1 on the port, so neither action may leave the probe at another
                // address.
                ShowWhile(dlg, () =>
                {
                    Button refresh = Find<Button>(dlg, "btnRefreshPorts");
                    Find<TextBox>(dlg, "txtPort").Text = stand.PortName;
                    Find<Button>(dlg, "btnScanTiles").PerformClick();      // ends at address 6
                    refresh.PerformClick();
                    Assert.Contains(usb + " - #1 AD55", Find<ListBox>(dlg, "lstPorts").Items.Cast<string>());
                    Find<Button>(dlg, "btnOSDoff").PerformClick();         // sent to "*"
                    refresh.PerformClick();
                    Assert.Contains(usb + " - #1 AD55", Find<ListBox>(dlg, "lstPorts").Items.Cast<string>());
                    // Setting DialogResult on a modal form closes it, which lets ShowDialog
                    // return.
                    dlg.DialogResult = DialogResult.Cancel;
                });
            }
        }

        /// <summary>
        /// The handler is attached before ShowDialog so the drive runs once the form is visible.
        /// Any exception sets Abort, which ends the modal loop instead of leaving it hanging, and
        /// it is then rethrown with "dialog: " in front of its message.
        /// </summary>
        static DialogResult ShowWhile(Form dlg, Action drive)
        {
            Exception failed = null;
            dlg.Shown += (s, e) =>
            {
                try { drive(); }
                catch (Exception ex) { failed = ex; dlg.DialogResult = DialogResult.Abort; }
            };
            DialogResult result = dlg.ShowDialog();
            if (failed != null) throw new Exception("dialog: " + failed.Message, failed);
            return result;
        }

        static void Drive(frmScanAndPickPort dlg, TileChain stand, string usb)
        {
            ListBox ports = Find<ListBox>(dlg, "lstPorts"), tiles = Find<ListBox>(dlg, "lstTiles");
            TextBox port = Find<TextBox>(dlg, "txtPort"), scan = Find<TextBox>(dlg, "txtScan");
            Button ok = Find<Button>(dlg, "btnOK"), scanTiles = Find<Button>(dlg, "btnScanTiles");
            // Before any input, the port list already shows the port together with the answer from
            // tile #1, and OK stays disabled until a port is entered.
            Assert.Contains(usb + " - #1 AD55", ports.Items.Cast<string>());   // listed and probed
            Assert.False(ok.Enabled);

            // Unknown text keeps OK disabled and SelectedPortName null. Both the bare port number
            // and the full name enable OK, and the full name also enables the scan button, which
            // shows the name in its caption.
            port.Text = "no such port";
            Assert.False(ok.Enabled);
            Assert.Null(dlg.SelectedPortName);
            port.Text = stand.Port.ToString();                                 // just the number
            Assert.True(ok.Enabled);
            port.Text = stand.PortName;
            Assert.True(ok.Enabled && scanTiles.Enabled);
            Assert.Equal("Scan " + stand.PortName + " tiles", scanTiles.Text);

            scanTiles.PerformClick();                                          // from 1 to 3 no-replies
            // The expected list is the header, three answering tiles and three misses (#4 to #6),
            // which end the scan, followed by the summary line.
            Assert.Equal(new[] { "Scan " + stand.PortName + " from 1 to 3 no-replies... (PING)",
                "#1 AD55", "#2 AD55", "#3 AD55", "#4 - no response", "#5 - no response", "#6 - no response",
                "Scan complete. Found 3 tiles." }, tiles.Items.Cast<string>());

            // These two broadcasts are checked later in the stand's recorded lines.
            Find<Button>(dlg, "btnOSDon").PerformClick();
            Find<Button>(dlg, "btnAutoIDon").PerformClick();
            ComboBox to = Find<ComboBox>(dlg, "cboScanTo");
            // Index 1 limits the scan to tile 1. After each probe, item 1 is the reply and item 2
            // is the summary with a count of 1.
            to.SelectedIndex = 1;                                              // to tile 1 only
            var probes = new[] {
                Tuple.Create("optScanVersion", "#1 -  2026-01-15; 10:00:00; T0001; 1.2; 3.4"),
                Tuple.Create("optScanID", "#1 -  on"),
                Tuple.Create("optScanInput", "#1 -  hdmi1"),
                Tuple.Create("optScanPanel", "#1 -  AD55"),
                Tuple.Create("optScanPTZ", "#1 -  off; 0 0 0 0") };
            // Each radio button picks a query, and the reply is expected word for word, including
            // the two spaces after the dash.
            foreach (var p in probes)
            {
                Find<RadioButton>(dlg, p.Item1).PerformClick();
                scanTiles.PerformClick();
                Assert.Equal(p.Item2, tiles.Items[1]);
                Assert.Equal("Scan complete. Found 1 tiles.", tiles.Items[2]);
            }
            // Typing a query clears the probe radio buttons. The replies to the two queries are
            // joined with "; ".
            scan.Text = "osd; unit.id";                                        // a typed query
            Assert.False(Find<RadioButton>(dlg, "optScanPTZ").Checked);
            scanTiles.PerformClick();
            Assert.Equal("#1 -  on; 1", tiles.Items[1]);

            // This broadcast is the auto.id=off line that the stand is later checked for, and OK
            // then closes the dialog.
            Find<Button>(dlg, "btnAutoIDoff").PerformClick();
            ok.PerformClick();
        }
    }
}
