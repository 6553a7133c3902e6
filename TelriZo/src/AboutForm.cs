using System;
using System.Drawing;
using System.Drawing.Text;
using System.Globalization;
using System.Reflection;
using System.Windows.Forms;
using TelriZo.Properties;

namespace TelriZo
{
    public partial class AboutForm : Form
    {
        private Font titleFont;
        private Brush blackBrush;
        private Font versionFont;
        private Font companyFont;
        private string version;
        private string infoText;
        private const int FORM_OFFSET = 20;

        public AboutForm()
        {
            InitFont();
            InitializeComponent();
            version = AppInfo.Version;
            object[] copyrightAttributes = Assembly.GetEntryAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
            if (copyrightAttributes.Length != 0)
            {
                AssemblyCopyrightAttribute assemblyCopyrightAttribute = (AssemblyCopyrightAttribute)copyrightAttributes[0];
                infoText = assemblyCopyrightAttribute.Copyright + " All Rights Reserved.";
            }
            legalScrollTextBox.SelectionLength = 0;
            legalScrollTextBox.Text = Resources.LICENSE;
            legalScrollTextBox.Focus();
        }

        private void InitFont()
        {
            blackBrush = new SolidBrush(Color.Black);
            // The index into WinformCustomForm.FontFamilies comes from the EFamily value, so the
            // title and the two regular fonts come from different families.
            titleFont = new Font(WinformCustomForm.FontFamilies[(int)EFamily.TitleFont], 45);
            versionFont = new Font(WinformCustomForm.FontFamilies[(int)EFamily.regularFont], 12);
            companyFont = new Font(WinformCustomForm.FontFamilies[(int)EFamily.regularFont], 11);
        }

        /// <summary>
        /// Scrolls the license by moving the caret rather than the scrollbar. One notch of Delta
        /// 120 moves the caret 60 characters back, which scrolls up; a negative Delta moves it
        /// forward. The position is clamped to the range 0 to Length-1, and ScrollToCaret then
        /// brings it into view.
        /// </summary>
        private void aboutForm_MouseWheel(object sender, MouseEventArgs e)
        {
            int depthMove = e.Delta / 2;
            int currentPos = legalScrollTextBox.SelectionStart;
            int backPos = currentPos - (depthMove);
            if (backPos < 0) backPos = 0;
            if (backPos >= legalScrollTextBox.Text.Length) backPos = legalScrollTextBox.Text.Length - 1;
            legalScrollTextBox.SelectionStart = backPos;
            legalScrollTextBox.ScrollToCaret();

        }

        /// <summary>
        /// Returns the top-left offset that centers the text, with x in Width and y in Height. For
        /// example, a 400-wide panel and 300-wide text give an x of 50.
        /// </summary>
        private SizeF getStartTextDrawPoint(Graphics g, Panel p, string s, Font f)
        {
            SizeF titleSize = g.MeasureString(s, f);
            return new SizeF()
            {
                Width = (p.Width - titleSize.Width) / 2,
                Height = (p.Height - titleSize.Height) / 2
            };
        }

        private void titlePanel_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // The title is uppercased with the culture in TrayServer.cultureString. The same
            // string is both measured and drawn, so centering stays correct.
            SizeF startTitle = getStartTextDrawPoint(g, titlePanel, Resources.TelriZo.ToUpper(new CultureInfo(TrayServer.cultureString)), titleFont);
            g.TextRenderingHint = TextRenderingHint.AntiAlias;
            g.DrawString(Resources.TelriZo.ToUpper(new CultureInfo(TrayServer.cultureString)), titleFont, blackBrush, new Point((int)startTitle.Width, (int)startTitle.Height));
        }

        private void versionPanel_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            SizeF startTitle = getStartTextDrawPoint(g, versionPanel, Resources.Version + " " + version, versionFont);
            g.TextRenderingHint = TextRenderingHint.AntiAlias;
            g.DrawString(Resources.Version + " " + version, versionFont, blackBrush, new Point((int)startTitle.Width, (int)startTitle.Height));
        }

        private void infoPanel_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            SizeF startTitle = getStartTextDrawPoint(g, infoPanel, infoText, companyFont);
            g.TextRenderingHint = TextRenderingHint.AntiAlias;
            g.DrawString(infoText, companyFont, blackBrush, new Point((int)startTitle.Width, (int)startTitle.Height));
        }

        private void AboutForm_Load(object sender, EventArgs e)
        {

        }
    }
}
