using System;
using System.Windows.Forms;
using TelriZo.Properties;

namespace TelriZo
{
    partial class AboutForm
    {

        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            if (disposing)
            {
                titleFont.Dispose();
                versionFont.Dispose();
                companyFont.Dispose();
                blackBrush.Dispose();
            }
            base.Dispose(disposing);
        }


        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AboutForm));
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.legalScrollTextBox = new System.Windows.Forms.TextBox();
            this.titlePanel = new System.Windows.Forms.Panel();
            this.versionPanel = new System.Windows.Forms.Panel();
            this.infoPanel = new System.Windows.Forms.Panel();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = global::TelriZo.Properties.Resources.b_icon_about_win;
            resources.ApplyResources(this.pictureBox1, "pictureBox1");
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.TabStop = false;
            // 
            // legalScrollTextBox
            // 
            this.legalScrollTextBox.BackColor = System.Drawing.Color.White;
            this.legalScrollTextBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
            resources.ApplyResources(this.legalScrollTextBox, "legalScrollTextBox");
            this.legalScrollTextBox.HideSelection = false;
            this.legalScrollTextBox.Name = "legalScrollTextBox";
            this.legalScrollTextBox.ReadOnly = true;
            this.legalScrollTextBox.TabStop = false;
            this.legalScrollTextBox.MouseWheel += new System.Windows.Forms.MouseEventHandler(this.aboutForm_MouseWheel);
            // 
            // titlePanel
            // 
            resources.ApplyResources(this.titlePanel, "titlePanel");
            this.titlePanel.Name = "titlePanel";
            this.titlePanel.Paint += new System.Windows.Forms.PaintEventHandler(this.titlePanel_Paint);
            // 
            // versionPanel
            // 
            resources.ApplyResources(this.versionPanel, "versionPanel");
            this.versionPanel.Name = "versionPanel";
            this.versionPanel.Paint += new System.Windows.Forms.PaintEventHandler(this.versionPanel_Paint);
            // 
            // infoPanel
            // 
            resources.ApplyResources(this.infoPanel, "infoPanel");
            this.infoPanel.Name = "infoPanel";
            this.infoPanel.Paint += new System.Windows.Forms.PaintEventHandler(this.infoPanel_Paint);
            // 
            // AboutForm
            // 
            this.BackColor = System.Drawing.Color.White;
            resources.ApplyResources(this, "$this");
            this.Controls.Add(this.infoPanel);
            this.Controls.Add(this.versionPanel);
            this.Controls.Add(this.titlePanel);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.legalScrollTextBox);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AboutForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Load += new System.EventHandler(this.AboutForm_Load);
            this.MouseWheel += new System.Windows.Forms.MouseEventHandler(this.aboutForm_MouseWheel);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private PictureBox pictureBox1;
        private System.Windows.Forms.TextBox legalScrollTextBox;
        private Panel titlePanel;
        private Panel versionPanel;
        private Panel infoPanel;
    }
}
