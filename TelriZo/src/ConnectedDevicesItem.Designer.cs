namespace TelriZo
{
    partial class ConnectedDevicesItem
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support.
        /// </summary>
        private void InitializeComponent()
        {
            this.iconBox = new System.Windows.Forms.PictureBox();
            this.picSoftwareUpdate = new System.Windows.Forms.PictureBox();
            this.pnlVersion = new TelriZo.ZentatroPanel();
            this.lblBattery = new TelriZo.ZentatroPanel();
            this.lblUpdateStatus = new TelriZo.ZentatroPanel();
            this.lblSoftware = new TelriZo.ZentatroPanel();
            this.lblDevice = new TelriZo.ZentatroPanel();
            this.lblDevName = new TelriZo.ZentatroPanel();
            this.batteryPanel = new TelriZo.ZentatroPanel();
            ((System.ComponentModel.ISupportInitialize)(this.iconBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.picSoftwareUpdate)).BeginInit();
            this.SuspendLayout();
            // 
            // iconBox
            // 
            this.iconBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.iconBox.Image = global::TelriZo.Properties.Resources.arrow;
            this.iconBox.Location = new System.Drawing.Point(717, 134);
            this.iconBox.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.iconBox.Name = "iconBox";
            this.iconBox.Size = new System.Drawing.Size(22, 23);
            this.iconBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.iconBox.TabIndex = 2;
            this.iconBox.TabStop = false;
            this.iconBox.Click += new System.EventHandler(this.iconBox_Click);
            this.iconBox.MouseEnter += new System.EventHandler(this.iconBox_MouseEnter);
            this.iconBox.MouseLeave += new System.EventHandler(this.iconBox_MouseLeave);
            // 
            // picSoftwareUpdate
            // 
            this.picSoftwareUpdate.Image = global::TelriZo.Properties.Resources.spin_grey;
            this.picSoftwareUpdate.Location = new System.Drawing.Point(408, 68);
            this.picSoftwareUpdate.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.picSoftwareUpdate.Name = "picSoftwareUpdate";
            this.picSoftwareUpdate.Size = new System.Drawing.Size(22, 23);
            this.picSoftwareUpdate.TabIndex = 5;
            this.picSoftwareUpdate.TabStop = false;
            this.picSoftwareUpdate.Visible = false;
            this.picSoftwareUpdate.Click += new System.EventHandler(this.picSoftwareUpdate_Click);
            this.picSoftwareUpdate.MouseEnter += new System.EventHandler(this.picSoftwareUpdate_MouseEnter);
            this.picSoftwareUpdate.MouseLeave += new System.EventHandler(this.picSoftwareUpdate_MouseLeave);
            // 
            // pnlVersion
            // 
            this.pnlVersion.Location = new System.Drawing.Point(224, 125);
            this.pnlVersion.Margin = new System.Windows.Forms.Padding(0);
            this.pnlVersion.Name = "pnlVersion";
            this.pnlVersion.Size = new System.Drawing.Size(92, 38);
            this.pnlVersion.TabIndex = 12;
            this.pnlVersion.Click += new System.EventHandler(this.pnlVersion_Click);
            this.pnlVersion.Paint += new System.Windows.Forms.PaintEventHandler(this.pnlVersion_Paint);
            this.pnlVersion.MouseEnter += new System.EventHandler(this.pnlVersion_MouseEnter);
            this.pnlVersion.MouseLeave += new System.EventHandler(this.pnlVersion_MouseLeave);
            // 
            // lblBattery
            // 
            this.lblBattery.Location = new System.Drawing.Point(10, 82);
            this.lblBattery.Margin = new System.Windows.Forms.Padding(0);
            this.lblBattery.Name = "lblBattery";
            this.lblBattery.Size = new System.Drawing.Size(186, 35);
            this.lblBattery.TabIndex = 1;
            this.lblBattery.Click += new System.EventHandler(this.lblBattery_Click);
            this.lblBattery.Paint += new System.Windows.Forms.PaintEventHandler(this.lblBattery_Paint);
            this.lblBattery.MouseEnter += new System.EventHandler(this.lblBattery_MouseEnter);
            this.lblBattery.MouseLeave += new System.EventHandler(this.lblBattery_MouseLeave);
            // 
            // lblUpdateStatus
            // 
            this.lblUpdateStatus.Location = new System.Drawing.Point(362, 125);
            this.lblUpdateStatus.Margin = new System.Windows.Forms.Padding(0);
            this.lblUpdateStatus.Name = "lblUpdateStatus";
            this.lblUpdateStatus.Size = new System.Drawing.Size(258, 65);
            this.lblUpdateStatus.TabIndex = 11;
            this.lblUpdateStatus.Click += new System.EventHandler(this.lblUpdateStatus_Click);
            this.lblUpdateStatus.Paint += new System.Windows.Forms.PaintEventHandler(this.lblUpdateStatus_Paint);
            this.lblUpdateStatus.MouseEnter += new System.EventHandler(this.lblUpdateStatus_MouseEnter);
            this.lblUpdateStatus.MouseLeave += new System.EventHandler(this.lblUpdateStatus_MouseLeave);
            // 
            // lblSoftware
            // 
            this.lblSoftware.Location = new System.Drawing.Point(10, 128);
            this.lblSoftware.Margin = new System.Windows.Forms.Padding(0);
            this.lblSoftware.Name = "lblSoftware";
            this.lblSoftware.Size = new System.Drawing.Size(186, 38);
            this.lblSoftware.TabIndex = 10;
            this.lblSoftware.Click += new System.EventHandler(this.lblSoftware_Click);
            this.lblSoftware.Paint += new System.Windows.Forms.PaintEventHandler(this.lblSoftware_Paint);
            this.lblSoftware.MouseEnter += new System.EventHandler(this.lblSoftware_MouseEnter);
            this.lblSoftware.MouseLeave += new System.EventHandler(this.lblSoftware_MouseLeave);
            // 
            // lblDevice
            // 
            this.lblDevice.Location = new System.Drawing.Point(10, 12);
            this.lblDevice.Margin = new System.Windows.Forms.Padding(0);
            this.lblDevice.Name = "lblDevice";
            this.lblDevice.Size = new System.Drawing.Size(186, 54);
            this.lblDevice.TabIndex = 10;
            this.lblDevice.Click += new System.EventHandler(this.lblDevice_Click);
            this.lblDevice.Paint += new System.Windows.Forms.PaintEventHandler(this.lblDevice_Paint);
            this.lblDevice.MouseEnter += new System.EventHandler(this.lblDevice_MouseEnter);
            this.lblDevice.MouseLeave += new System.EventHandler(this.lblDevice_MouseLeave);
            // 
            // lblDevName
            // 
            this.lblDevName.Location = new System.Drawing.Point(224, 6);
            this.lblDevName.Margin = new System.Windows.Forms.Padding(0);
            this.lblDevName.Name = "lblDevName";
            this.lblDevName.Size = new System.Drawing.Size(516, 75);
            this.lblDevName.TabIndex = 8;
            this.lblDevName.Click += new System.EventHandler(this.lblDevName_Click);
            this.lblDevName.Paint += new System.Windows.Forms.PaintEventHandler(this.lblDevName_Paint);
            this.lblDevName.MouseEnter += new System.EventHandler(this.lblDevName_MouseEnter);
            this.lblDevName.MouseLeave += new System.EventHandler(this.lblDevName_MouseLeave);
            // 
            // batteryPanel
            // 
            this.batteryPanel.Location = new System.Drawing.Point(234, 91);
            this.batteryPanel.Margin = new System.Windows.Forms.Padding(0);
            this.batteryPanel.Name = "batteryPanel";
            this.batteryPanel.Size = new System.Drawing.Size(448, 26);
            this.batteryPanel.TabIndex = 3;
            this.batteryPanel.Click += new System.EventHandler(this.batteryPanel_Click);
            this.batteryPanel.Paint += new System.Windows.Forms.PaintEventHandler(this.batteryPanel_Paint);
            this.batteryPanel.MouseEnter += new System.EventHandler(this.batteryPanel_MouseEnter);
            this.batteryPanel.MouseLeave += new System.EventHandler(this.batteryPanel_MouseLeave);
            // 
            // ConnectedDevicesItem
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.pnlVersion);
            this.Controls.Add(this.lblBattery);
            this.Controls.Add(this.lblUpdateStatus);
            this.Controls.Add(this.lblSoftware);
            this.Controls.Add(this.lblDevice);
            this.Controls.Add(this.lblDevName);
            this.Controls.Add(this.picSoftwareUpdate);
            this.Controls.Add(this.batteryPanel);
            this.Controls.Add(this.iconBox);
            this.DoubleBuffered = true;
            this.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.Name = "ConnectedDevicesItem";
            this.Size = new System.Drawing.Size(786, 189);
            this.Click += new System.EventHandler(this.ConnectedDevicesItem_Click);
            this.Paint += new System.Windows.Forms.PaintEventHandler(this.ConnectedDevicesItem_Paint);
            this.MouseEnter += new System.EventHandler(this.ConnectedDevicesItem_MouseEnter);
            this.MouseLeave += new System.EventHandler(this.ConnectedDevicesItem_MouseLeave);
            ((System.ComponentModel.ISupportInitialize)(this.iconBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.picSoftwareUpdate)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.PictureBox iconBox;
        private ZentatroPanel batteryPanel;
        private ZentatroPanel lblBattery;
        private System.Windows.Forms.PictureBox picSoftwareUpdate;
        private ZentatroPanel lblDevName;
        private ZentatroPanel lblDevice;
        private ZentatroPanel lblSoftware;
        private ZentatroPanel lblUpdateStatus;
        private ZentatroPanel pnlVersion;
    }
}
