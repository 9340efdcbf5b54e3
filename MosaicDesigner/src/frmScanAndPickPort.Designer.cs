namespace MosaicDesigner
{
   partial class frmScanAndPickPort
   {
      private System.ComponentModel.IContainer components = null;

      protected override void Dispose(bool disposing)
      {
         if (disposing && (components != null))
         {
            components.Dispose();
         }
         base.Dispose(disposing);
      }

      #region Windows Form Designer generated code

      private void InitializeComponent()
      {
         this.btnRefreshPorts = new System.Windows.Forms.Button();
         this.btnOK = new System.Windows.Forms.Button();
         this.txtPort = new System.Windows.Forms.TextBox();
         this.lstPorts = new System.Windows.Forms.ListBox();
         this.lstTiles = new System.Windows.Forms.ListBox();
         this.btnScanTiles = new System.Windows.Forms.Button();
         this.label1 = new System.Windows.Forms.Label();
         this.label2 = new System.Windows.Forms.Label();
         this.label3 = new System.Windows.Forms.Label();
         this.optScanPing = new System.Windows.Forms.RadioButton();
         this.optScanVersion = new System.Windows.Forms.RadioButton();
         this.optScanInput = new System.Windows.Forms.RadioButton();
         this.optScanPTZ = new System.Windows.Forms.RadioButton();
         this.optScanPanel = new System.Windows.Forms.RadioButton();
         this.optScanID = new System.Windows.Forms.RadioButton();
         this.txtScan = new System.Windows.Forms.TextBox();
         this.btnOSDon = new System.Windows.Forms.Button();
         this.btnOSDoff = new System.Windows.Forms.Button();
         this.btnAutoIDoff = new System.Windows.Forms.Button();
         this.btnAutoIDon = new System.Windows.Forms.Button();
         this.label4 = new System.Windows.Forms.Label();
         this.label5 = new System.Windows.Forms.Label();
         this.cboScanFrom = new System.Windows.Forms.ComboBox();
         this.cboScanTo = new System.Windows.Forms.ComboBox();
         this.SuspendLayout();
         // 
         // btnRefreshPorts
         // 
         this.btnRefreshPorts.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
         this.btnRefreshPorts.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
         this.btnRefreshPorts.Location = new System.Drawing.Point(13, 182);
         this.btnRefreshPorts.Margin = new System.Windows.Forms.Padding(4);
         this.btnRefreshPorts.Name = "btnRefreshPorts";
         this.btnRefreshPorts.Size = new System.Drawing.Size(197, 34);
         this.btnRefreshPorts.TabIndex = 3;
         this.btnRefreshPorts.Text = "F5 - Refresh serial ports list";
         this.btnRefreshPorts.UseVisualStyleBackColor = true;
         this.btnRefreshPorts.Click += new System.EventHandler(this.btnRefresh_Click);
         // 
         // btnOK
         // 
         this.btnOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
         this.btnOK.Enabled = false;
         this.btnOK.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
         this.btnOK.Location = new System.Drawing.Point(219, 10);
         this.btnOK.Name = "btnOK";
         this.btnOK.Size = new System.Drawing.Size(254, 53);
         this.btnOK.TabIndex = 4;
         this.btnOK.Text = "Close window, use selected port";
         this.btnOK.UseVisualStyleBackColor = true;
         this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
         // 
         // txtPort
         // 
         this.txtPort.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
         this.txtPort.Location = new System.Drawing.Point(13, 25);
         this.txtPort.Name = "txtPort";
         this.txtPort.Size = new System.Drawing.Size(197, 24);
         this.txtPort.TabIndex = 1;
         this.txtPort.TextChanged += new System.EventHandler(this.txtPort_TextChanged);
         // 
         // lstPorts
         // 
         this.lstPorts.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
         this.lstPorts.FormattingEnabled = true;
         this.lstPorts.ItemHeight = 16;
         this.lstPorts.Location = new System.Drawing.Point(13, 79);
         this.lstPorts.Name = "lstPorts";
         this.lstPorts.Size = new System.Drawing.Size(197, 100);
         this.lstPorts.TabIndex = 2;
         this.lstPorts.SelectedIndexChanged += new System.EventHandler(this.lstPorts_SelectedIndexChanged);
         this.lstPorts.DoubleClick += new System.EventHandler(this.lstPorts_DoubleClick);
         // 
         // lstTiles
         // 
         this.lstTiles.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
         this.lstTiles.FormattingEnabled = true;
         this.lstTiles.ItemHeight = 16;
         this.lstTiles.Location = new System.Drawing.Point(13, 294);
         this.lstTiles.Name = "lstTiles";
         this.lstTiles.Size = new System.Drawing.Size(460, 244);
         this.lstTiles.TabIndex = 5;
         // 
         // btnScanTiles
         // 
         this.btnScanTiles.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
         this.btnScanTiles.Enabled = false;
         this.btnScanTiles.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
         this.btnScanTiles.Location = new System.Drawing.Point(315, 259);
         this.btnScanTiles.Margin = new System.Windows.Forms.Padding(4);
         this.btnScanTiles.Name = "btnScanTiles";
         this.btnScanTiles.Size = new System.Drawing.Size(158, 29);
         this.btnScanTiles.TabIndex = 3;
         this.btnScanTiles.Text = "Scan tiles";
         this.btnScanTiles.UseVisualStyleBackColor = true;
         this.btnScanTiles.Click += new System.EventHandler(this.btnScanTiles_Click);
         // 
         // label1
         // 
         this.label1.AutoSize = true;
         this.label1.Location = new System.Drawing.Point(0, 6);
         this.label1.Name = "label1";
         this.label1.Size = new System.Drawing.Size(108, 17);
         this.label1.TabIndex = 6;
         this.label1.Text = "Selected port:";
         // 
         // label2
         // 
         this.label2.AutoSize = true;
         this.label2.Location = new System.Drawing.Point(0, 60);
         this.label2.Name = "label2";
         this.label2.Size = new System.Drawing.Size(95, 17);
         this.label2.TabIndex = 7;
         this.label2.Text = "Serial ports:";
         // 
         // label3
         // 
         this.label3.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
         this.label3.AutoSize = true;
         this.label3.Location = new System.Drawing.Point(254, 171);
         this.label3.Name = "label3";
         this.label3.Size = new System.Drawing.Size(86, 17);
         this.label3.TabIndex = 7;
         this.label3.Text = "Scan from:";
         // 
         // optScanPing
         // 
         this.optScanPing.AutoSize = true;
         this.optScanPing.Checked = true;
         this.optScanPing.Location = new System.Drawing.Point(54, 236);
         this.optScanPing.Name = "optScanPing";
         this.optScanPing.Size = new System.Drawing.Size(55, 21);
         this.optScanPing.TabIndex = 8;
         this.optScanPing.TabStop = true;
         this.optScanPing.Text = "Ping";
         this.optScanPing.UseVisualStyleBackColor = true;
         this.optScanPing.CheckedChanged += new System.EventHandler(this.optScanPing_CheckedChanged);
         // 
         // optScanVersion
         // 
         this.optScanVersion.AutoSize = true;
         this.optScanVersion.Location = new System.Drawing.Point(202, 236);
         this.optScanVersion.Name = "optScanVersion";
         this.optScanVersion.Size = new System.Drawing.Size(79, 21);
         this.optScanVersion.TabIndex = 8;
         this.optScanVersion.Text = "Version";
         this.optScanVersion.UseVisualStyleBackColor = true;
         this.optScanVersion.CheckedChanged += new System.EventHandler(this.optScanVersion_CheckedChanged);
         // 
         // optScanInput
         // 
         this.optScanInput.AutoSize = true;
         this.optScanInput.Location = new System.Drawing.Point(287, 236);
         this.optScanInput.Name = "optScanInput";
         this.optScanInput.Size = new System.Drawing.Size(64, 21);
         this.optScanInput.TabIndex = 8;
         this.optScanInput.Text = "Input";
         this.optScanInput.UseVisualStyleBackColor = true;
         this.optScanInput.CheckedChanged += new System.EventHandler(this.optScanInput_CheckedChanged);
         // 
         // optScanPTZ
         // 
         this.optScanPTZ.AutoSize = true;
         this.optScanPTZ.Location = new System.Drawing.Point(425, 236);
         this.optScanPTZ.Name = "optScanPTZ";
         this.optScanPTZ.Size = new System.Drawing.Size(53, 21);
         this.optScanPTZ.TabIndex = 8;
         this.optScanPTZ.Text = "PTZ";
         this.optScanPTZ.UseVisualStyleBackColor = true;
         this.optScanPTZ.CheckedChanged += new System.EventHandler(this.optScanPTZ_CheckedChanged);
         // 
         // optScanPanel
         // 
         this.optScanPanel.AutoSize = true;
         this.optScanPanel.Location = new System.Drawing.Point(357, 236);
         this.optScanPanel.Name = "optScanPanel";
         this.optScanPanel.Size = new System.Drawing.Size(62, 21);
         this.optScanPanel.TabIndex = 8;
         this.optScanPanel.Text = "Panel";
         this.optScanPanel.UseVisualStyleBackColor = true;
         this.optScanPanel.CheckedChanged += new System.EventHandler(this.optScanPanel_CheckedChanged);
         // 
         // optScanID
         // 
         this.optScanID.AutoSize = true;
         this.optScanID.Location = new System.Drawing.Point(115, 236);
         this.optScanID.Name = "optScanID";
         this.optScanID.Size = new System.Drawing.Size(81, 21);
         this.optScanID.TabIndex = 8;
         this.optScanID.Text = "Auto ID";
         this.optScanID.UseVisualStyleBackColor = true;
         this.optScanID.CheckedChanged += new System.EventHandler(this.optScanID_CheckedChanged);
         // 
         // txtScan
         // 
         this.txtScan.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
         this.txtScan.Location = new System.Drawing.Point(13, 259);
         this.txtScan.Name = "txtScan";
         this.txtScan.Size = new System.Drawing.Size(295, 24);
         this.txtScan.TabIndex = 1;
         this.txtScan.TextChanged += new System.EventHandler(this.txtScan_TextChanged);
         // 
         // btnOSDon
         // 
         this.btnOSDon.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
         this.btnOSDon.Enabled = false;
         this.btnOSDon.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
         this.btnOSDon.Location = new System.Drawing.Point(236, 79);
         this.btnOSDon.Margin = new System.Windows.Forms.Padding(4);
         this.btnOSDon.Name = "btnOSDon";
         this.btnOSDon.Size = new System.Drawing.Size(99, 34);
         this.btnOSDon.TabIndex = 9;
         this.btnOSDon.Text = "OSD on";
         this.btnOSDon.UseVisualStyleBackColor = true;
         this.btnOSDon.Click += new System.EventHandler(this.btnOSDon_Click);
         // 
         // btnOSDoff
         // 
         this.btnOSDoff.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
         this.btnOSDoff.Enabled = false;
         this.btnOSDoff.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
         this.btnOSDoff.Location = new System.Drawing.Point(352, 79);
         this.btnOSDoff.Margin = new System.Windows.Forms.Padding(4);
         this.btnOSDoff.Name = "btnOSDoff";
         this.btnOSDoff.Size = new System.Drawing.Size(101, 34);
         this.btnOSDoff.TabIndex = 9;
         this.btnOSDoff.Text = "OSD off";
         this.btnOSDoff.UseVisualStyleBackColor = true;
         this.btnOSDoff.Click += new System.EventHandler(this.btnOSDoff_Click);
         // 
         // btnAutoIDoff
         // 
         this.btnAutoIDoff.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
         this.btnAutoIDoff.Enabled = false;
         this.btnAutoIDoff.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
         this.btnAutoIDoff.Location = new System.Drawing.Point(352, 119);
         this.btnAutoIDoff.Margin = new System.Windows.Forms.Padding(4);
         this.btnAutoIDoff.Name = "btnAutoIDoff";
         this.btnAutoIDoff.Size = new System.Drawing.Size(101, 34);
         this.btnAutoIDoff.TabIndex = 11;
         this.btnAutoIDoff.Text = "Auto ID off";
         this.btnAutoIDoff.UseVisualStyleBackColor = true;
         this.btnAutoIDoff.Click += new System.EventHandler(this.btnAutoIDoff_Click);
         // 
         // btnAutoIDon
         // 
         this.btnAutoIDon.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
         this.btnAutoIDon.Enabled = false;
         this.btnAutoIDon.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
         this.btnAutoIDon.Location = new System.Drawing.Point(236, 119);
         this.btnAutoIDon.Margin = new System.Windows.Forms.Padding(4);
         this.btnAutoIDon.Name = "btnAutoIDon";
         this.btnAutoIDon.Size = new System.Drawing.Size(99, 34);
         this.btnAutoIDon.TabIndex = 10;
         this.btnAutoIDon.Text = "Auto ID on";
         this.btnAutoIDon.UseVisualStyleBackColor = true;
         this.btnAutoIDon.Click += new System.EventHandler(this.btnAutoIDon_Click);
         // 
         // label4
         // 
         this.label4.AutoSize = true;
         this.label4.Location = new System.Drawing.Point(0, 238);
         this.label4.Name = "label4";
         this.label4.Size = new System.Drawing.Size(48, 17);
         this.label4.TabIndex = 7;
         this.label4.Text = "Scan:";
         // 
         // label5
         // 
         this.label5.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
         this.label5.AutoSize = true;
         this.label5.Location = new System.Drawing.Point(311, 205);
         this.label5.Name = "label5";
         this.label5.Size = new System.Drawing.Size(29, 17);
         this.label5.TabIndex = 7;
         this.label5.Text = "to:";
         // 
         // cboScanFrom
         // 
         this.cboScanFrom.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
         this.cboScanFrom.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
         this.cboScanFrom.Font = new System.Drawing.Font("Consolas", 11F);
         this.cboScanFrom.FormattingEnabled = true;
         this.cboScanFrom.Location = new System.Drawing.Point(352, 167);
         this.cboScanFrom.Margin = new System.Windows.Forms.Padding(4);
         this.cboScanFrom.MaxDropDownItems = 16;
         this.cboScanFrom.Name = "cboScanFrom";
         this.cboScanFrom.Size = new System.Drawing.Size(65, 26);
         this.cboScanFrom.TabIndex = 12;
         this.cboScanFrom.DropDown += new System.EventHandler(this.cboScanFrom_DropDown);
         // 
         // cboScanTo
         // 
         this.cboScanTo.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
         this.cboScanTo.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
         this.cboScanTo.Font = new System.Drawing.Font("Consolas", 11F);
         this.cboScanTo.FormattingEnabled = true;
         this.cboScanTo.Location = new System.Drawing.Point(352, 201);
         this.cboScanTo.Margin = new System.Windows.Forms.Padding(4);
         this.cboScanTo.MaxDropDownItems = 16;
         this.cboScanTo.Name = "cboScanTo";
         this.cboScanTo.Size = new System.Drawing.Size(121, 26);
         this.cboScanTo.TabIndex = 13;
         this.cboScanTo.DropDown += new System.EventHandler(this.cboScanTo_DropDown);
         // 
         // frmScanAndPickPort
         // 
         this.AcceptButton = this.btnOK;
         this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
         this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
         this.ClientSize = new System.Drawing.Size(482, 540);
         this.Controls.Add(this.cboScanTo);
         this.Controls.Add(this.cboScanFrom);
         this.Controls.Add(this.btnAutoIDoff);
         this.Controls.Add(this.btnAutoIDon);
         this.Controls.Add(this.btnOSDoff);
         this.Controls.Add(this.btnOSDon);
         this.Controls.Add(this.optScanPanel);
         this.Controls.Add(this.optScanPTZ);
         this.Controls.Add(this.optScanInput);
         this.Controls.Add(this.optScanVersion);
         this.Controls.Add(this.optScanID);
         this.Controls.Add(this.optScanPing);
         this.Controls.Add(this.label4);
         this.Controls.Add(this.label5);
         this.Controls.Add(this.label3);
         this.Controls.Add(this.label2);
         this.Controls.Add(this.label1);
         this.Controls.Add(this.lstTiles);
         this.Controls.Add(this.lstPorts);
         this.Controls.Add(this.txtScan);
         this.Controls.Add(this.txtPort);
         this.Controls.Add(this.btnOK);
         this.Controls.Add(this.btnScanTiles);
         this.Controls.Add(this.btnRefreshPorts);
         this.Font = new System.Drawing.Font("Verdana", 10F);
         this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
         this.KeyPreview = true;
         this.Margin = new System.Windows.Forms.Padding(4);
         this.MinimumSize = new System.Drawing.Size(485, 556);
         this.Name = "frmScanAndPickPort";
         this.Text = "Scan and Select Serial Port";
         this.Load += new System.EventHandler(this.frmPickPort_Load);
         this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.frmPickPort_KeyDown);
         this.ResumeLayout(false);
         this.PerformLayout();
      }

      #endregion

      private System.Windows.Forms.Button btnRefreshPorts;
      private System.Windows.Forms.Button btnOK;
      private System.Windows.Forms.TextBox txtPort;
      private System.Windows.Forms.ListBox lstPorts;
      private System.Windows.Forms.ListBox lstTiles;
      private System.Windows.Forms.Button btnScanTiles;
      private System.Windows.Forms.Label label1;
      private System.Windows.Forms.Label label2;
      private System.Windows.Forms.Label label3;
      private System.Windows.Forms.RadioButton optScanPing;
      private System.Windows.Forms.RadioButton optScanVersion;
      private System.Windows.Forms.RadioButton optScanInput;
      private System.Windows.Forms.RadioButton optScanPTZ;
      private System.Windows.Forms.RadioButton optScanPanel;
      private System.Windows.Forms.RadioButton optScanID;
      private System.Windows.Forms.TextBox txtScan;
      private System.Windows.Forms.Button btnOSDon;
      private System.Windows.Forms.Button btnOSDoff;
      private System.Windows.Forms.Button btnAutoIDoff;
      private System.Windows.Forms.Button btnAutoIDon;
      private System.Windows.Forms.Label label4;
      private System.Windows.Forms.Label label5;
      private System.Windows.Forms.ComboBox cboScanFrom;
      private System.Windows.Forms.ComboBox cboScanTo;
   }
}
