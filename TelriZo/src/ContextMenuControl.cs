using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using TelriZo.Properties;

namespace TelriZo.Common
{
    /// <summary>
    /// Content of the tray popup: one ConnectedDevicesItem per device, the Update button when an
    /// application update is pending, then Hide icon when inactive, About and Quit.
    /// </summary>
    public class ContextMenuControl : UserControl
    {
        private delegate void DeviceArrivalDelegate(List<Device> devices);

        /// <summary>
        /// Raised after every click on an item or button, with that control.
        /// </summary>
        public event Action<Control> OnClickedOnItem;

        private List<ConnectedDevicesItem> deviceItems = new List<ConnectedDevicesItem>();
        private List<Control> menuItems = new List<Control>();
        private CContextMenuItem hideItem;
        private CContextMenuItem aboutItem;

        public ContextMenuControl(List<Device> devices, bool appUpdate, bool deviceInDfu)
        {
            BackColor = Color.White;
            BorderStyle = BorderStyle.FixedSingle;
            // Updating the application restarts it, which would cut off a device being flashed.
            if (appUpdate && !deviceInDfu)
            {
                Button update = new Button();
                update.Text = Resources.Update;
                update.Height = 36;
                AddMenuItem(update);
            }
            hideItem = AddMenuItem(new CContextMenuItem(HideIconText()));
            aboutItem = AddMenuItem(new CContextMenuItem("About"));
            AddMenuItem(new CContextMenuItem(Resources.Quit));
            DeviceArrival(devices);
        }

        /// <summary>
        /// Replaces the device items with one per device; may be called from any thread.
        /// </summary>
        public void DeviceArrival(List<Device> devices)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new DeviceArrivalDelegate(DeviceArrival), new List<Device>(devices));
                return;
            }
            SuspendLayout();
            foreach (ConnectedDevicesItem item in deviceItems)
            {
                Controls.Remove(item);
                item.Dispose();
            }
            deviceItems.Clear();
            foreach (Device dev in devices)
            {
                ConnectedDevicesItem item = new ConnectedDevicesItem(dev);
                deviceItems.Add(item);
                Controls.Add(item);
            }
            ResumeLayout(true);
        }

        private T AddMenuItem<T>(T item) where T : Control
        {
            item.Click += item_Click;
            menuItems.Add(item);
            Controls.Add(item);
            return item;
        }

        /// <summary>
        /// Stacks the device items and then the menu items; runs on every layout pass because
        /// the items change size when WinForms scales them to the screen font.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            int width = 300;
            foreach (ConnectedDevicesItem item in deviceItems)
            {
                width = Math.Max(width, item.Width);
            }
            int y = 0;
            List<Control> all = new List<Control>(deviceItems);
            all.AddRange(menuItems);
            foreach (Control c in all)
            {
                c.SetBounds(0, y, width, c.Height);
                y += c.Height;
            }
            if (ClientSize != new Size(width, y))
            {
                ClientSize = new Size(width, y);
            }
        }

        private string HideIconText()
        {
            return (TrayServer.autohide ? "\u2713 " : "    ") + Resources.HideIconWhenInactive;
        }

        private void item_Click(object sender, EventArgs e)
        {
            Control item = (Control)sender;
            if (item == hideItem)
            {
                // TrayServer saves and reports the new value in its OnClickedOnItem handler.
                TrayServer.autohide = !TrayServer.autohide;
                hideItem.LabelText = HideIconText();
            }
            Visible = false;
            if (OnClickedOnItem != null)
            {
                OnClickedOnItem(item);
            }
            if (item == aboutItem)
            {
                new AboutForm().Show();
            }
        }
    }
}
