/*
 * Shows details of devices cached by a device manager in a Windows Forms dialog, and keeps the
 * path of an image file the user picks. The two-argument constructor subscribes to the manager's
 * discovery event, whose handler stores the latest list. The refresh button uses that list only as
 * a gate, then fills the combo box from the manager's cache. Selecting an entry copies that cached
 * device's fields into read-only boxes, which relies on combo positions matching cache indices.
 * Dispose removes the event subscription.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using TwoStageDFUWrapper;

#endregion

namespace TelriZo {
    /// <summary>
    /// Developer form that lists cached devices, shows the selected one's details and keeps the
    /// path of a firmware image picked for flashing.
    /// </summary>
    public class DeveloperWindows : Form {
        /// <summary>
        /// Null after the parameterless constructor, which is why Dispose checks it before
        /// unsubscribing.
        /// </summary>
        private readonly DeviceAvailabilityManager deviceManager;
        /// <summary>
        /// Stays null until the first discovery event, so a refresh before then leaves the combo
        /// box empty.
        /// </summary>
        private List<Device> devs;
        private string fileName;
        private readonly TrayServer tray;

        /// <summary>
        /// Only the other constructor sets the device manager and subscribes to discovery.
        /// </summary>
        public DeveloperWindows() {
            InitializeComponent();
        }

        /// <summary>
        /// Discovery events raised before this subscription are not seen, so refresh shows nothing
        /// until the manager raises the event again.
        /// </summary>
        public DeveloperWindows(DeviceAvailabilityManager deviceManager, TrayServer trayServer) {
            InitializeComponent();
            tray = trayServer;
            this.deviceManager = deviceManager;

            deviceManager.DiscoveredDevices += deviceManager_DiscoveredDevices;
        }

        /// <summary>
        /// Only the list is kept, and it is used just for the non-empty check on refresh.
        /// </summary>
        private void deviceManager_DiscoveredDevices(List<Device> devices) {
            devs = devices;
        }

        private void btnRefresh_Click(object sender, EventArgs e) {
            // Both are cleared before the check, so a refresh with no discovered devices leaves an
            // empty combo box and blank boxes rather than stale data.
            ClearCombo();
            ClearTextBoxes();
            try {
                // The check uses the last discovered list, but the entries come from
                // CachedDevices, so combo positions match CachedDevices indices.
                if (devs != null && devs.Count > 0) {
                    foreach (Device dev in deviceManager.CachedDevices) {
                        combDevices.Items.Add(dev.deviceName);
                    }
                }
            } catch (Exception ex) {
                // A failure part way through is only logged, and names added before it stay in the
                // combo box.
                Logger.LogDebug(ex.Message);
            }
        }

        private void ClearCombo() {
            combDevices.Items.Clear();
        }

        private void ClearTextBoxes() {
            tbColor.Text = "";
            tbDevName.Text = "";
            tbFirmware.Text = "";
            tbProdID.Text = "";
            tbSerialNo.Text = "";
            tbBattery.Text = "";
        }

        private void combDevices_SelectedIndexChanged(object sender, EventArgs e) {
            // The selected position is read as a CachedDevices index. At -1 nothing matches and
            // the boxes keep their text.
            for (int index = 0; index < deviceManager.CachedDevices.Count; index++) {
                // Selecting the third entry gives SelectedIndex 2, so the loop fills the boxes
                // from CachedDevices[2] and stops.
                if (index == combDevices.SelectedIndex) {
                    tbColor.Text = deviceManager.CachedDevices[index].colorId;
                    tbDevName.Text = deviceManager.CachedDevices[index].deviceName;
                    tbFirmware.Text = deviceManager.CachedDevices[index].currentFirmwareId;
                    tbProdID.Text = deviceManager.CachedDevices[index].productId;
                    tbSerialNo.Text = deviceManager.CachedDevices[index].deviceSerial;
                    tbBattery.Text = deviceManager.CachedDevices[index].batteryLevel;
                    break;
                }
            }
        }

        private void btnBrowse_Click(object sender, EventArgs e) {
            // Cancelling the dialog leaves both the text box and the stored path unchanged.
            if (openFileDialog1.ShowDialog() == DialogResult.OK) {
                tbFileName.Text = openFileDialog1.FileName;
                // Set only from the dialog; text typed into tbFileName never reaches fileName.
                fileName = tbFileName.Text;
            }
        }

        #region UI Component Initialiyation

        private GroupBox groupBox1;

        private TextBox tbColor;

        private TextBox tbFirmware;

        private TextBox tbSerialNo;

        private TextBox tbProdID;

        private TextBox tbDevName;

        private Label label6;

        private Label label5;

        private Label label4;

        private Label label3;

        private Label label2;

        private ComboBox combDevices;

        private Label label1;

        private Button btnRefresh;

        private GroupBox groupBox2;
        private Label label8;
        private ProgressBar progressBar1;
        private Button btnFlash;
        private Button btnBrowse;
        private TextBox tbFileName;
        private Label label7;
        private OpenFileDialog openFileDialog1;
        private Label label9;
        private Label label10;
        private TextBox tbBattery;
        private IContainer components = null;

        /// <summary>
        ///     Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            // Removing the handler drops the manager's reference to this form, so a disposed form
            // no longer receives device lists.
            if (disposing && deviceManager != null) {
                deviceManager.DiscoveredDevices -= deviceManager_DiscoveredDevices;
            }
            // The base class disposes the form's controls after this class has released its own
            // resources.
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates every control, suspends layout while setting positions, text and handlers, then
        /// resumes layout once the controls are added to their group boxes.
        /// </summary>
        private void InitializeComponent() {
            groupBox1 = new GroupBox();
            label10 = new Label();
            tbBattery = new TextBox();
            tbColor = new TextBox();
            tbFirmware = new TextBox();
            tbSerialNo = new TextBox();
            tbProdID = new TextBox();
            tbDevName = new TextBox();
            label6 = new Label();
            label5 = new Label();
            label4 = new Label();
            label3 = new Label();
            label2 = new Label();
            combDevices = new ComboBox();
            label1 = new Label();
            btnRefresh = new Button();
            groupBox2 = new GroupBox();
            label9 = new Label();
            label8 = new Label();
            progressBar1 = new ProgressBar();
            btnFlash = new Button();
            btnBrowse = new Button();
            tbFileName = new TextBox();
            label7 = new Label();
            openFileDialog1 = new OpenFileDialog();
            groupBox1.SuspendLayout();
            groupBox2.SuspendLayout();
            SuspendLayout();
            // 
            // groupBox1
            // 
            groupBox1.Controls.Add(label10);
            groupBox1.Controls.Add(tbBattery);
            groupBox1.Controls.Add(tbColor);
            groupBox1.Controls.Add(tbFirmware);
            groupBox1.Controls.Add(tbSerialNo);
            groupBox1.Controls.Add(tbProdID);
            groupBox1.Controls.Add(tbDevName);
            groupBox1.Controls.Add(label6);
            groupBox1.Controls.Add(label5);
            groupBox1.Controls.Add(label4);
            groupBox1.Controls.Add(label3);
            groupBox1.Controls.Add(label2);
            groupBox1.Controls.Add(combDevices);
            groupBox1.Controls.Add(label1);
            groupBox1.Controls.Add(btnRefresh);
            groupBox1.Location = new Point(13, 13);
            groupBox1.Name = "groupBox1";
            groupBox1.Size = new Size(409, 204);
            groupBox1.TabIndex = 0;
            groupBox1.TabStop = false;
            groupBox1.Text = "Device Info";
            // 
            // label10
            // 
            label10.AutoSize = true;
            label10.Location = new Point(311, 50);
            label10.Name = "label10";
            label10.Size = new Size(72, 13);
            label10.TabIndex = 14;
            label10.Text = "Battery Level:";
            // 
            // tbBattery
            // 
            tbBattery.Location = new Point(309, 77);
            tbBattery.Name = "tbBattery";
            tbBattery.ReadOnly = true;
            tbBattery.Size = new Size(80, 20);
            tbBattery.TabIndex = 13;
            // 
            // tbColor
            // 
            tbColor.Location = new Point(90, 167);
            tbColor.Name = "tbColor";
            tbColor.ReadOnly = true;
            tbColor.Size = new Size(208, 20);
            tbColor.TabIndex = 12;
            // 
            // tbFirmware
            // 
            tbFirmware.Location = new Point(90, 137);
            tbFirmware.Name = "tbFirmware";
            tbFirmware.ReadOnly = true;
            tbFirmware.Size = new Size(208, 20);
            tbFirmware.TabIndex = 11;
            // 
            // tbSerialNo
            // 
            tbSerialNo.Location = new Point(90, 107);
            tbSerialNo.Name = "tbSerialNo";
            tbSerialNo.ReadOnly = true;
            tbSerialNo.Size = new Size(208, 20);
            tbSerialNo.TabIndex = 10;
            // 
            // tbProdID
            // 
            tbProdID.Location = new Point(90, 77);
            tbProdID.Name = "tbProdID";
            tbProdID.ReadOnly = true;
            tbProdID.Size = new Size(208, 20);
            tbProdID.TabIndex = 9;
            // 
            // tbDevName
            // 
            tbDevName.Location = new Point(90, 47);
            tbDevName.Name = "tbDevName";
            tbDevName.ReadOnly = true;
            tbDevName.Size = new Size(208, 20);
            tbDevName.TabIndex = 8;
            // 
            // label6
            // 
            label6.AutoSize = true;
            label6.Location = new Point(7, 170);
            label6.Name = "label6";
            label6.Size = new Size(48, 13);
            label6.TabIndex = 7;
            label6.Text = "Color ID:";
            // 
            // label5
            // 
            label5.AutoSize = true;
            label5.Location = new Point(7, 140);
            label5.Name = "label5";
            label5.Size = new Size(66, 13);
            label5.TabIndex = 6;
            label5.Text = "Firmware ID:";
            // 
            // label4
            // 
            label4.AutoSize = true;
            label4.Location = new Point(7, 110);
            label4.Name = "label4";
            label4.Size = new Size(53, 13);
            label4.TabIndex = 5;
            label4.Text = "Serial No:";
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.Location = new Point(7, 80);
            label3.Name = "label3";
            label3.Size = new Size(61, 13);
            label3.TabIndex = 4;
            label3.Text = "Product ID:";
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new Point(7, 50);
            label2.Name = "label2";
            label2.Size = new Size(75, 13);
            label2.TabIndex = 3;
            label2.Text = "Device Name:";
            // 
            // combDevices
            // 
            combDevices.FormattingEnabled = true;
            combDevices.Location = new Point(90, 17);
            combDevices.Name = "combDevices";
            combDevices.Size = new Size(206, 21);
            combDevices.TabIndex = 2;
            combDevices.SelectedIndexChanged += combDevices_SelectedIndexChanged;
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new Point(7, 20);
            label1.Name = "label1";
            label1.Size = new Size(77, 13);
            label1.TabIndex = 1;
            label1.Text = "Select Device:";
            // 
            // btnRefresh
            // 
            btnRefresh.Location = new Point(314, 15);
            btnRefresh.Name = "btnRefresh";
            btnRefresh.Size = new Size(75, 23);
            btnRefresh.TabIndex = 0;
            btnRefresh.Text = Properties.Resources.Refresh;
            btnRefresh.UseVisualStyleBackColor = true;
            btnRefresh.Click += btnRefresh_Click;
            // 
            // groupBox2
            // 
            groupBox2.Controls.Add(label9);
            groupBox2.Controls.Add(label8);
            groupBox2.Controls.Add(progressBar1);
            groupBox2.Controls.Add(btnFlash);
            groupBox2.Controls.Add(btnBrowse);
            groupBox2.Controls.Add(tbFileName);
            groupBox2.Controls.Add(label7);
            groupBox2.Location = new Point(13, 223);
            groupBox2.Name = "groupBox2";
            groupBox2.Size = new Size(409, 127);
            groupBox2.TabIndex = 1;
            groupBox2.TabStop = false;
            groupBox2.Text = "DFU Mode";
            // 
            // label9
            // 
            label9.AutoSize = true;
            label9.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Italic, GraphicsUnit.Point, 0);
            label9.ForeColor = Color.Red;
            label9.Location = new Point(7, 22);
            label9.Name = "label9";
            label9.Size = new Size(342, 13);
            label9.TabIndex = 6;
            label9.Text = "WARNING: The Image file should not contain the metadata information";
            // 
            // label8
            // 
            label8.AutoSize = true;
            label8.Location = new Point(7, 63);
            label8.Name = "label8";
            label8.Size = new Size(51, 13);
            label8.TabIndex = 5;
            label8.Text = "Progress:";
            // 
            // progressBar1
            // 
            progressBar1.Location = new Point(10, 79);
            progressBar1.Name = "progressBar1";
            progressBar1.Size = new Size(286, 23);
            progressBar1.TabIndex = 4;
            // 
            // btnFlash
            // 
            btnFlash.Location = new Point(314, 79);
            btnFlash.Name = "btnFlash";
            btnFlash.Size = new Size(75, 23);
            btnFlash.TabIndex = 3;
            btnFlash.Text = Properties.Resources.Flash;
            btnFlash.UseVisualStyleBackColor = true;
            // 
            // btnBrowse
            // 
            btnBrowse.Location = new Point(314, 36);
            btnBrowse.Name = "btnBrowse";
            btnBrowse.Size = new Size(75, 23);
            btnBrowse.TabIndex = 2;
            btnBrowse.Text = Properties.Resources.Browse;
            btnBrowse.UseVisualStyleBackColor = true;
            btnBrowse.Click += btnBrowse_Click;
            // 
            // tbFileName
            // 
            tbFileName.Location = new Point(72, 38);
            tbFileName.Name = "tbFileName";
            tbFileName.Size = new Size(226, 20);
            tbFileName.TabIndex = 1;
            // 
            // label7
            // 
            label7.AutoSize = true;
            label7.Location = new Point(7, 41);
            label7.Name = "label7";
            label7.Size = new Size(59, 13);
            label7.TabIndex = 0;
            label7.Text = "Select File:";
            // 
            // openFileDialog1
            // 
            openFileDialog1.FileName = "openFileDialog1";
            // 
            // DeveloperWindows
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(434, 366);
            Controls.Add(groupBox2);
            Controls.Add(groupBox1);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "DeveloperWindows";
            ShowIcon = false;
            Text = "DeveloperMode";
            groupBox1.ResumeLayout(false);
            groupBox1.PerformLayout();
            groupBox2.ResumeLayout(false);
            groupBox2.PerformLayout();
            ResumeLayout(false);
        }

        #endregion
    }
}
