using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MosaicDesigner;

namespace Example
{
    /// <summary>
    /// The host's part, and no more: a window holding the design preview control, showing the
    /// first display of the catalogue, and a button opening the port picker dialog.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main()
        {
            TileableDisplay.Init();
            Application.Run(new MainForm());
        }
    }

    class MainForm : Form
    {
        MosaicDesignUserControl m_Design = new MosaicDesignUserControl { Dock = DockStyle.Fill };
        Button m_PickPort = new Button { Text = "Scan and pick port...", Dock = DockStyle.Bottom, Height = 32 };

        public MainForm()
        {
            Text = "Mosaic Designer example";
            ClientSize = new Size(640, 480);
            Controls.Add(m_Design);
            Controls.Add(m_PickPort);
            Shown += (s, e) => m_Design.InitDesign(TileableDisplay.tilesList.Values.FirstOrDefault(), 0);
            m_PickPort.Click += (s, e) =>
            {
                using (frmScanAndPickPort dlg = new frmScanAndPickPort())
                {
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                        Text = dlg.SelectedPortName;
                }
            };
        }
    }
}
