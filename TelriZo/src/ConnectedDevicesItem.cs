/*
 * Draws one row for a connected device, with its name, type, battery dots, firmware version and
 * update status, each painted by hand in the Paint handler of its own child panel from the Device
 * the control holds. The constructor builds the click URL with a locale query, creates the child
 * controls and fonts, stores a clone of the device and reads its battery level. Every child and
 * the control itself share the same hover and click behavior: entering turns the whole item's
 * background gray, leaving turns it white, and clicking opens URL. lblUpdateStatus_Paint writes
 * arrowX and lblSoftware_Paint reads it to place the arrow icon, so the arrow's position depends
 * on which of those two panels last painted.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text;
using System.Diagnostics;
using System.Globalization;
using System.Windows.Forms;
using System.Web;

namespace TelriZo
{
    public partial class ConnectedDevicesItem : UserControl
    {
        #region Delegates
        /// <summary>
        /// Each paint routine uses one of these to call itself again through Control.Invoke when
        /// InvokeRequired is true, passing the same PaintEventArgs on to the UI thread.
        /// </summary>
        delegate void BatteryDelegate(PaintEventArgs e);
        delegate void DeviceTypeDelegate(PaintEventArgs e);
        delegate void PaintDeviceNameDelegate(PaintEventArgs e);
        delegate void BatteryUpdateDelegate(PaintEventArgs e);
        #endregion

        /// <summary>
        /// Only lblSoftware_Paint takes this lock; the other paint routines run without it.
        /// </summary>
        object lockSoft = new object();

        /// <summary>
        /// Whole-number percent used by PaintBatteryLevel: 0 to 100 selects one to five dots,
        /// anything above 100 shows the reading-battery text, and a negative value falls through to
        /// the default of one dot.
        /// </summary>
        int battery = 0;
        /// <summary>
        /// Each dot is 8 px wide and dots start 20 px apart, leaving a 12 px gap between them.
        /// </summary>
        private const int dotDiameter = 8;

        public string deviceType;
        private Device device;
        /// <summary>
        /// ftBattery, ftSoftware and ftBatteryText are assigned the same Font object as ftDevType
        /// in InitFonts.
        /// </summary>
        private Font ftDeviceName, ftDevType, ftBattery, ftSoftware, ftBatteryText, ftUpdate;
        private SolidBrush blackBrush, redBrush, grayBrush;
        private Pen linePen = new Pen(Color.FromArgb(229, 229, 229));
        private string URL = Properties.URLResource.UpdaterWebsiteProduction;
        private string cultureString;
        /// <summary>
        /// Set only in the update-available branch of lblUpdateStatus_Paint, to the x coordinate
        /// just past the red text; stays 0 until that branch has run.
        /// </summary>
        private int arrowX;

        /// <summary>
        /// Initialize the custom control
        /// </summary>
        public ConnectedDevicesItem(Device dev)
        {
            cultureString = TrayServer.cultureString;
            // Turns a culture name such as "en_US" into "en-US" before it is added as the locale
            // query value and used for painting.
            cultureString = cultureString.Replace("_", "-");
            // The culture is converted before it is appended, so a culture string of "de_DE" gives
            // URL + "?locale=de-DE".
            URL += "?locale=";
            URL += cultureString;
            InitializeComponent();
            InitFonts();
            // The control keeps what Clone returns rather than the caller's instance, and every
            // paint routine reads from this stored object.
            device = dev.Clone() as Device;
            battery = Convert.ToInt32(device.batteryLevel);
        }

        /// <summary>
        /// Creates three fonts from WinformCustomForm.FontFamilies: the title family at size 20 for
        /// the name, the regular family bold at 9 for the small captions, and bold at 11 for the
        /// update and version text. It also creates the black, red and light gray brushes.
        /// </summary>
        private void InitFonts()
        {
            ftDeviceName = new Font(WinformCustomForm.FontFamilies[(int)EFamily.TitleFont], 20);
            ftDevType = new Font(WinformCustomForm.FontFamilies[(int)EFamily.regularFont], 9, FontStyle.Bold);
            ftBattery = ftDevType;
            ftSoftware = ftDevType;
            ftBatteryText = ftDevType;
            ftUpdate = new Font(WinformCustomForm.FontFamilies[(int)EFamily.regularFont], 11, FontStyle.Bold);

            blackBrush = new SolidBrush(Color.Black);
            redBrush = new SolidBrush(Color.Red);
            grayBrush = new SolidBrush(Color.LightGray);
        }

        /// <summary>
        /// The setter stores a clone, as the constructor does, but the getter hands out the stored
        /// instance itself, so changes a caller makes through it show up in later paints.
        /// </summary>
        public Device Device
        {
            get { return device; }
            set { device = value.Clone() as Device; }
        }

        public string DeviceType
        {
            get { return deviceType; }
            set { deviceType = value; }
        }

        /// <summary>
        /// Replacing the reference through this setter changes only the field; it does not add the
        /// new PictureBox to Controls or wire its events.
        /// </summary>
        public PictureBox SoftwareUpdateIcon
        {
            get { return picSoftwareUpdate; }
            set { picSoftwareUpdate = value; }
        }

        public PictureBox IconBox
        {
            get { return iconBox;}
            set { iconBox = value; }
        }

        /// <summary>
        /// Write-only. Convert.ToInt32 throws FormatException on a non-numeric string, and nothing
        /// here repaints, so the new value appears only when batteryPanel is next invalidated.
        /// </summary>
        public string BatteryLevel
        {
            set
            {
                battery = Convert.ToInt32(value);
            }
        }

        /// <summary>
        /// Maps battery to a count of filled dots, then draws five dots in a row at y 5. For
        /// example, battery 55 gives bStatus 3: black dots at x 0, 20 and 40, and gray dots at 60
        /// and 80.
        /// </summary>
        private void PaintBatteryLevel(PaintEventArgs e)
        {
            if (batteryPanel.InvokeRequired)
            {
                BatteryUpdateDelegate d = new BatteryUpdateDelegate(PaintBatteryLevel);
                batteryPanel.Invoke(d, new object[] { e });
            }
            else
            {
                Graphics g = e.Graphics;
                // Setting PixelOffsetMode sits in its own try so that a failure is logged and the
                // dots are still drawn.
                try
                {
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                }
                catch (Exception ex)
                {
                    Logger.LogError("Exception in ConnectedDeviceItem.PaintBatteryLevel: " + ex.Message);
                }
                int bStatus;
                bStatus = 1;

                // Bands are 20 points wide with inclusive bounds, so 20 gives one dot, 21 gives
                // two and 100 gives five; 10 is a marker for values over 100.
                if (battery >= 0 && battery <= 20)
                    bStatus = 1;
                else if (battery >= 21 && battery <= 40)
                    bStatus = 2;
                else if (battery >= 41 && battery <= 60)
                    bStatus = 3;
                else if (battery >= 61 && battery <= 80)
                    bStatus = 4;
                else if (battery >= 81 && battery <= 100)
                    bStatus = 5;
                else if (battery > 100)
                    bStatus = 10;


                try
                {
                    // A level above 100 is shown as the ReadingBattery text instead of dots.
                    if (bStatus == 10)
                    {
                        g.DrawString(Properties.Resources.ReadingBattery, ftBatteryText,
                            blackBrush, 0, 0);
                    }
                    else
                    {
                        int pos = 0;
                        for (int i = 1; i <= bStatus; i++)
                        {
                            g.FillEllipse(blackBrush, pos, 5, dotDiameter, dotDiameter);
                            pos += 20;
                        }
                        // Starts at the dot after the last filled one, so filled and gray dots
                        // together always number five.
                        for (int i = bStatus + 1; i <= 5; i++)
                        {
                            g.FillEllipse(grayBrush, pos, 5, dotDiameter, dotDiameter);
                            pos += 20;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError("Error happened when drawing battery: " + ex.Message);
                }
            }
        }

        private void batteryPanel_Paint(object sender, PaintEventArgs e)
        {
            PaintBatteryLevel(e);
        }

        /// <summary>
        /// Draws the device name in upper case for the current culture. If the name is wider than
        /// lblDevName, characters are dropped from the end one at a time until the remaining text
        /// plus "..." fits. For example, if "ABCDE" is too wide but "ABC" plus the width of "..."
        /// fits, "ABC..." is drawn. If no prefix fits, the loop empties the builder and only "..."
        /// is drawn.
        /// </summary>
        private void PaintDeviceName(PaintEventArgs e)
        {
            if (lblDevName.InvokeRequired)
            {
                PaintDeviceNameDelegate d = new PaintDeviceNameDelegate(PaintDeviceName);
                lblDevName.Invoke(d, new object[] { e });
            }
            else
            {
                Graphics g = e.Graphics;
                // The CultureInfo built in this try throws for an unrecognized culture name; that
                // is caught below, so nothing is drawn.
                try
                {
                    // Draws the caption of the control.
                    string dvcName = device.deviceName.ToUpper(new System.Globalization.CultureInfo(cultureString));
                    SizeF sz = g.MeasureString("...", ftDeviceName);
                    SizeF sn = g.MeasureString(dvcName, ftDeviceName);
                    StringBuilder sb = new StringBuilder();
                    sb.Append(dvcName);
                    bool appended = false;
                    // A name that fits at full width is drawn as-is, with no ellipsis.
                    if (sn.Width > lblDevName.Width)
                    {
                        for (int i = dvcName.Length - 1; i >= 0; i--)
                        {
                            sb = sb.Remove(i, 1);
                            // The ellipsis width is added to each candidate, so the final text
                            // together with "..." stays narrower than the panel.
                            if (g.MeasureString(sb.ToString(), ftDeviceName).Width + sz.Width < lblDevName.Width)
                            {
                                break;
                            }
                        }
                        appended = true;
                    }
                    if (appended)
                        g.DrawString(sb.ToString() + "...", ftDeviceName, blackBrush, 0,  10);
                    else
                        g.DrawString(sb.ToString(), ftDeviceName, blackBrush, 0, 10);
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex.Message);
                }
            }
        }

        private void lblDevName_Paint(object sender, PaintEventArgs e)
        {
            PaintDeviceName(e);
        }

        private void lblBattery_Paint(object sender, PaintEventArgs e)
        {
            BatteryText(e);
        }

        /// <summary>
        /// Draws the fixed Battery caption at y 6 in the small bold font, on the UI thread.
        /// </summary>
        private void BatteryText(PaintEventArgs e)
        {
            if (lblBattery.InvokeRequired)
            {
                BatteryDelegate d = new BatteryDelegate(BatteryText);
                lblBattery.Invoke(d, new object[] { e });
            }
            else
            {
                Graphics g = e.Graphics;
                try
                {
                    // Draws the caption of the control.
                    g.DrawString(Properties.Resources.Battery, ftBattery, blackBrush, 0, 6);
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex.Message);
                }
            }
        }

        /// <summary>
        /// Under lockSoft, always draws the VersionCaps caption and then picks the icon images.
        /// With no LatestFirmware, or a latest version string equal to firmwareVersion, it shows
        /// the grey spinner and the empty image. Otherwise it shows the red spinner and the arrow,
        /// and moves iconBox to (arrowX, 89).
        /// </summary>
        private void lblSoftware_Paint(object sender, PaintEventArgs e)
        {
            lock (lockSoft)
            {
                Graphics g = e.Graphics;
                try
                {
                    // Draws the caption of the control.
                    if (device.LatestFirmware == null || device.LatestFirmware.VersionString() == device.firmwareVersion)
                    {
                        g.DrawString(Properties.Resources.VersionCaps, ftSoftware, blackBrush, 0, 6);
                        picSoftwareUpdate.Image = Properties.Resources.spin_grey;
                        iconBox.Image = Properties.Resources.empty;
                    }
                    else
                    {
                        g.DrawString(Properties.Resources.VersionCaps, ftSoftware, blackBrush, 0, 6);
                        picSoftwareUpdate.Image = Properties.Resources.spin_red;
                        iconBox.Image = Properties.Resources.arrow;
                        // arrowX comes from whichever lblUpdateStatus paint last ran the
                        // update-available branch; if none has, the arrow goes to x 0.
                        iconBox.Location = new Point(arrowX, 89);
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError("Error is SOFTWARE text: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Treats the device as up to date when it has no LatestFirmware, when the versions match,
        /// or while isUpating is set. In that case the panel is moved so it ends 20 px from the
        /// control's right edge; for example, with a width of 786 and text 150 px wide, Left
        /// becomes 616. Otherwise the red text is drawn, the panel is shrunk to the text width, and
        /// arrowX is set to X plus that width; for example, 362 + 180 = 542.
        /// </summary>
        private void lblUpdateStatus_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            lblUpdateStatus.Font = ftUpdate;
            try
            {
                // Draws the caption of the control.
                if (device.LatestFirmware == null || device.LatestFirmware.VersionString() == device.firmwareVersion || device.isUpating)
                {
                    SizeF requiredSpace = g.MeasureString(Properties.Resources.UpToDate, ftUpdate);
                    lblUpdateStatus.Left = this.Width - (int)requiredSpace.Width - 20;
                    g.DrawString(Properties.Resources.UpToDate, ftUpdate, blackBrush, 0, 0);
                }
                else
                {
                    g.DrawString(Properties.Resources.UpdateAvailableCaps, ftUpdate, redBrush, 0, 6);
                    SizeF txtLength = g.MeasureString(Properties.Resources.UpdateAvailableCaps, ftUpdate);
                    lblUpdateStatus.Width = (int)txtLength.Width;
                    arrowX = lblUpdateStatus.Location.X + (int)txtLength.Width;
                }

            }
            catch (Exception ex)
            {
                Logger.LogError(ex.Message);
            }
        }

        /// <summary>
        /// Draws the optional code name and then the firmware version. CodeName is used only when
        /// it is not null and does not upper-case to the literal "NULL", and a space is added after
        /// it. For example, CodeName "alpha" with firmwareVersion "1.2" draws "ALPHA 1.2". Only the
        /// code name is upper-cased.
        /// </summary>
        private void pnlVersion_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            try
            {
                string codeName = "";
                if (Device.CodeName != null && Device.CodeName.ToUpper(new System.Globalization.CultureInfo(cultureString)) != "NULL")
                    codeName = Device.CodeName + " ";
                g.DrawString(codeName.ToUpper(new System.Globalization.CultureInfo(cultureString)) + device.firmwareVersion, ftUpdate, blackBrush, 0, 6);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex.Message);
            }
        }

        /// <summary>
        /// Draws the device type in the small bold font, or the Product resource when DeviceType is
        /// null.
        /// </summary>
        private void DeviceTypeText(PaintEventArgs e)
        {
            if (lblDevice.InvokeRequired)
            {
                DeviceTypeDelegate d = new DeviceTypeDelegate(DeviceTypeText);
                lblDevice.Invoke(d, new object[] { e });
            }
            else
            {
                try
                {
                    Graphics g = e.Graphics;
                    // Draws the caption of the control.
                    if (Device.DeviceType != null)
                    {
                        // When the type is wider than lblDevice, every space is replaced with a
                        // line break and written back to the stored device. Later paints therefore
                        // draw the multi-line form; for example, "Wireless Sound Bar" is drawn on
                        // three lines.
                        if (g.MeasureString(device.DeviceType, ftDevType).Width > lblDevice.Width)
                        {
                            Device.DeviceType = Device.DeviceType.Replace(' ', '\n');
                        }
                        g.DrawString(device.DeviceType, ftDevType,
                            blackBrush, 0, 6);
                    }
                    else
                        g.DrawString(Properties.Resources.Product, ftDevType,
                            blackBrush, 0, 6);
                }
                catch (Exception ex)
                {
                    Logger.LogError("Exception in ConnectedDeviceItem.DeviceTypeText: " + ex.Message);
                }
            }
        }

        private void lblDevice_Paint(object sender, PaintEventArgs e)
        {
            DeviceTypeText(e);
        }

        private void ConnectedDevicesItem_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Draws the separator line at the top of the control.
            linePen.Width = 2;
            g.DrawLine(linePen, 0, 0, Width, 0);
        }
        #region "Hover highlighting"
        /// <summary>
        /// Every hover handler in this region sets the whole item's BackColor: gray (205, 201, 201)
        /// on enter and white on leave. Moving between children is handled by each child's own
        /// leave and enter pair.
        /// </summary>
        private void pnlVersion_MouseLeave(object sender, EventArgs e)
        {
            this.BackColor = Color.FromArgb(255, 255, 255);
        }

        private void pnlVersion_MouseEnter(object sender, EventArgs e)
        {
            this.BackColor = Color.FromArgb(205, 201, 201);
        }

        private void lblBattery_MouseEnter(object sender, EventArgs e)
        {
            this.BackColor = Color.FromArgb(205, 201, 201);
        }

        private void lblBattery_MouseLeave(object sender, EventArgs e)
        {
            this.BackColor = Color.FromArgb(255, 255, 255);
        }

        private void ConnectedDevicesItem_MouseEnter(object sender, EventArgs e)
        {
            this.BackColor = Color.FromArgb(205, 201, 201);
        }

        private void ConnectedDevicesItem_MouseLeave(object sender, EventArgs e)
        {
            this.BackColor = Color.FromArgb(255, 255, 255);
        }

        private void lblDevName_MouseEnter(object sender, EventArgs e)
        {
            this.BackColor = Color.FromArgb(205, 201, 201);
        }

        private void lblDevName_MouseLeave(object sender, EventArgs e)
        {
            this.BackColor = Color.FromArgb(255, 255, 255);
        }

        private void lblDevice_MouseEnter(object sender, EventArgs e)
        {
            this.BackColor = Color.FromArgb(205, 201, 201);
        }

        private void lblDevice_MouseLeave(object sender, EventArgs e)
        {
            this.BackColor = Color.FromArgb(255, 255, 255);
        }

        private void batteryPanel_MouseLeave(object sender, EventArgs e)
        {
            this.BackColor = Color.FromArgb(255, 255, 255);
        }

        private void batteryPanel_MouseEnter(object sender, EventArgs e)
        {
            this.BackColor = Color.FromArgb(205, 201, 201);
        }

        private void lblSoftware_MouseEnter(object sender, EventArgs e)
        {
            this.BackColor = Color.FromArgb(205, 201, 201);
        }

        private void lblSoftware_MouseLeave(object sender, EventArgs e)
        {
            this.BackColor = Color.FromArgb(255, 255, 255);
        }

        private void lblUpdateStatus_MouseEnter(object sender, EventArgs e)
        {
            this.BackColor = Color.FromArgb(205, 201, 201);
        }
        private void lblUpdateStatus_MouseLeave(object sender, EventArgs e)
        {
            this.BackColor = Color.FromArgb(255, 255, 255);
        }

        private void iconBox_MouseEnter(object sender, EventArgs e)
        {
            this.BackColor = Color.FromArgb(205, 201, 201);
        }

        private void iconBox_MouseLeave(object sender, EventArgs e)
        {
            this.BackColor = Color.FromArgb(255, 255, 255);
        }

        private void picSoftwareUpdate_MouseEnter(object sender, EventArgs e)
        {
            this.BackColor = Color.FromArgb(205, 201, 201);
        }

        private void picSoftwareUpdate_MouseLeave(object sender, EventArgs e)
        {
            this.BackColor = Color.FromArgb(255, 255, 255);
        }
        #endregion

        #region "URL on click events"
        /// <summary>
        /// Every click handler in this region passes the same locale-tagged URL to Process.Start,
        /// and none of them catches an exception it throws.
        /// </summary>
        private void ConnectedDevicesItem_Click(object sender, EventArgs e)
        {
            System.Diagnostics.Process.Start(URL);
        }

        private void lblDevName_Click(object sender, EventArgs e)
        {
            System.Diagnostics.Process.Start(URL);
        }

        private void batteryPanel_Click(object sender, EventArgs e)
        {
            System.Diagnostics.Process.Start(URL);
        }

        private void iconBox_Click(object sender, EventArgs e)
        {
            System.Diagnostics.Process.Start(URL);
        }

        private void picSoftwareUpdate_Click(object sender, EventArgs e)
        {
            System.Diagnostics.Process.Start(URL);
        }

        private void pnlVersion_Click(object sender, EventArgs e)
        {
            System.Diagnostics.Process.Start(URL);
        }

        private void lblBattery_Click(object sender, EventArgs e)
        {
            System.Diagnostics.Process.Start(URL);
        }

        private void lblDevice_Click(object sender, EventArgs e)
        {
            System.Diagnostics.Process.Start(URL);
        }

        private void lblUpdateStatus_Click(object sender, EventArgs e)
        {
            System.Diagnostics.Process.Start(URL);
        }

        private void lblSoftware_Click(object sender, EventArgs e)
        {
            System.Diagnostics.Process.Start(URL);
        }

        #endregion
    }
}
