/*
 * Builds the tray's ContextMenuControl and ConnectedDevicesItem directly and checks their items,
 * click events, the auto-hide toggle, how the device list is rebuilt, and painting. Private
 * members are reached by reflection: Click invokes the protected Control.OnClick, and the paint
 * test calls the item's private Paint handlers on a bitmap. The tests set the static
 * TrayServer.cultureString and autohide themselves and put them back afterwards, because these
 * values are shared by every test in the process.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using TelriZo.Common;
using Xunit;

namespace TelriZo.Tests
{
    // WinForms under Mono needs an X display: run the tests under xvfb-run.
    public class TrayMenuTests
    {
        /// <summary>
        /// OnClick is protected, so reflection is used to raise Click as a real click would,
        /// without showing the form.
        /// </summary>
        static void Click(Control c) =>
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { EventArgs.Empty });

        static List<Device> Devices(int n) =>
            Enumerable.Range(1, n).Select(i => new Device { deviceName = "Speaker " + i, batteryLevel = "50", firmwareVersion = "1.0.0" }).ToList();

        /// <summary>
        /// Only CContextMenuItem and Button children count as menu items, so device entries and
        /// other controls are left out.
        /// </summary>
        static List<Control> Items(ContextMenuControl menu) =>
            menu.Controls.Cast<Control>().Where(c => c is CContextMenuItem || c is Button).ToList();

        [Fact]
        public void EveryItemRaisesOnClickedOnItemAndHideIconToggles()
        {
            TrayServer.cultureString = "en-US";
            TrayServer.autohide = false;
            // One device, an app update available and no device in DFU together give the Update
            // button followed by three fixed items.
            var menu = new ContextMenuControl(Devices(1), true, false);
            var clicked = new List<Control>();
            menu.OnClickedOnItem += clicked.Add;
            var items = Items(menu);
            Assert.Equal(new[] { "Update", "    Hide icon when inactive", "About", "Quit" },
                items.Select(c => (c as CContextMenuItem)?.LabelText ?? c.Text));
            // A user clicks the label that fills a menu line.
            foreach (var c in items)
            {
                try { Click(c is CContextMenuItem ? c.Controls[0] : c); }
                // AboutForm reads the entry assembly, which xunit's AppDomain does not have.
                catch (TargetInvocationException) when (Assembly.GetEntryAssembly() == null) { }
            }
            // OnClickedOnItem passes the menu item itself, not the label that was clicked, and in
            // menu order, so the two lists match element by element.
            Assert.Equal(items, clicked);
            // Clicking the hide-icon item flipped autohide from false to true and put a check mark
            // at the start of its label.
            Assert.True(TrayServer.autohide);
            Assert.StartsWith("\u2713", ((CContextMenuItem)items[1]).LabelText);
            // Closes any About form the About click opened, then resets autohide for later tests.
            foreach (var f in Application.OpenForms.OfType<AboutForm>().ToList()) f.Close();
            TrayServer.autohide = false;
        }

        [Theory]
        [InlineData(false, false)]
        [InlineData(true, true)]
        public void NoUpdateButtonWithoutUpdateOrWhileADeviceIsInDfu(bool appUpdate, bool deviceInDfu)
        {
            TrayServer.cultureString = "en-US";
            // Neither (false, false) nor (true, true) yields a Button, so the button needs an app
            // update with no device in DFU.
            Assert.Empty(new ContextMenuControl(Devices(0), appUpdate, deviceInDfu).Controls.OfType<Button>());
        }

        // The culture may come in underscore form ("en_US"); the device name and version are drawn all the same.
        [Fact]
        public void DeviceItemDrawsNameAndVersionWithAnUnderscoreCulture()
        {
            TrayServer.cultureString = "en_US";
            var item = new ConnectedDevicesItem(Devices(1)[0]);
            foreach (string paint in new[] { "lblDevName_Paint", "pnlVersion_Paint" })
            {
                using (var bitmap = new Bitmap(300, 40))
                using (var g = Graphics.FromImage(bitmap))
                {
                    g.Clear(Color.White);
                    typeof(ConnectedDevicesItem).GetMethod(paint, BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(item, new object[] { null, new PaintEventArgs(g, new Rectangle(0, 0, 300, 40)) });
                    // Passes if any pixel's red channel is below 128, that is, if something dark
                    // was drawn on the white background; index i covers all 12000 pixels as x = i
                    // % 300 and y = i / 300.
                    Assert.Contains(Enumerable.Range(0, 300 * 40), i => bitmap.GetPixel(i % 300, i / 300).R < 128);
                }
            }
            // Restores the hyphen form so later tests see the usual culture.
            TrayServer.cultureString = "en-US";
        }

        [Fact]
        public void DeviceArrivalRebuildsTheDeviceItems()
        {
            TrayServer.cultureString = "en-US";
            var menu = new ContextMenuControl(Devices(1), false, false);
            int height = menu.Height;
            // DeviceArrival replaces the device entries rather than adding to them: three devices
            // give three items, and the menu grows taller.
            menu.DeviceArrival(Devices(3));
            var items = menu.Controls.OfType<ConnectedDevicesItem>().ToList();
            Assert.Equal(new[] { "Speaker 1", "Speaker 2", "Speaker 3" }, items.Select(i => i.Device.deviceName));
            Assert.True(menu.Height > height);
            menu.DeviceArrival(Devices(0));
            Assert.Empty(menu.Controls.OfType<ConnectedDevicesItem>());
            // With no devices the entries are gone but Hide icon, About and Quit stay; there is no
            // Update button because the menu was built without an app update.
            Assert.Equal(3, Items(menu).Count);
        }
    }
}
