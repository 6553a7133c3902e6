using System;
using System.Drawing;
using System.Windows.Forms;

namespace TelriZo.Common
{
    /// <summary>
    /// One text line of the tray menu; hovering highlights it like a ConnectedDevicesItem.
    /// </summary>
    public class CContextMenuItem : UserControl
    {
        private Label label;

        public CContextMenuItem(string text)
        {
            label = new Label();
            label.Dock = DockStyle.Fill;
            label.TextAlign = ContentAlignment.MiddleLeft;
            label.Padding = new Padding(10, 0, 0, 0);
            label.Font = new Font(WinformCustomForm.FontFamilies[(int)EFamily.regularFont], 11);
            label.Text = text;
            label.Click += (s, e) => OnClick(e);
            label.MouseEnter += (s, e) => BackColor = Color.FromArgb(205, 201, 201);
            label.MouseLeave += (s, e) => BackColor = Color.FromArgb(255, 255, 255);
            BackColor = Color.FromArgb(255, 255, 255);
            Size = new Size(300, 36);
            Controls.Add(label);
        }

        public string LabelText
        {
            get { return label.Text; }
            set { label.Text = value; }
        }
    }
}
