using System.Drawing;
using System.Windows.Forms;

namespace TelriZo.Utils
{
    /// <summary>
    /// Drop-down window that hosts one control, e.g. the tray menu. It closes when the hosted
    /// control is hidden and follows the hosted control's size.
    /// </summary>
    public class PoperContainer : ToolStripDropDown
    {
        private Control content;
        private ToolStripControlHost host;

        public PoperContainer(Control content)
        {
            this.content = content;
            AutoSize = false;
            Padding = Padding.Empty;
            Margin = Padding.Empty;
            DropShadowEnabled = false;
            host = new ToolStripControlHost(content);
            host.AutoSize = false;
            host.Padding = Padding.Empty;
            host.Margin = Padding.Empty;
            host.Size = content.Size;
            Size = content.Size;
            Items.Add(host);
            // Mono's ToolStripControlHost disposes its control from the finalizer thread, which
            // crashes the program (at exit the display is already closed).
            System.GC.SuppressFinalize(host);
            content.SizeChanged += content_SizeChanged;
            content.VisibleChanged += content_VisibleChanged;
        }

        /// <summary>
        /// Shows the drop-down with its top-left corner at the screen point p, moved up and left
        /// as far as needed to stay on its screen.
        /// </summary>
        public new void Show(Control owner, Point p)
        {
            // Creating the handles first lets WinForms scale the content to its final size.
            content.CreateControl();
            Rectangle screen = Screen.FromPoint(p).WorkingArea;
            if (p.X + Width > screen.Right) p.X = screen.Right - Width;
            if (p.Y + Height > screen.Bottom) p.Y = screen.Bottom - Height;
            if (p.X < screen.Left) p.X = screen.Left;
            if (p.Y < screen.Top) p.Y = screen.Top;
            Show(p);
        }

        public bool MouseInside()
        {
            return Visible && Bounds.Contains(Control.MousePosition);
        }

        private void content_SizeChanged(object sender, System.EventArgs e)
        {
            host.Size = content.Size;
            Size = content.Size;
        }

        private void content_VisibleChanged(object sender, System.EventArgs e)
        {
            // TrayServer closes the menu by hiding the hosted control.
            if (Visible && !content.Visible)
            {
                Close();
            }
        }
    }
}
