/*
 * Borderless, topmost, centered splash window that fades in from fully transparent once splash()
 * is called, raising its opacity on each timer tick until it is opaque; clicking it hides it and
 * stops the fade.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace USB_CallerID_Test
{
    internal class frmSplash : Form
    {
        private System.Windows.Forms.Timer timer1;
        private IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new Container();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            base.SuspendLayout();
            this.timer1.Interval = 10;
            this.timer1.Tick += new EventHandler(this.timer1_Tick);
            this.AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = Color.White;
            this.BackgroundImage = USB_CallerID_Test.Properties.Resources.Splash;
            base.ClientSize = new Size(452, 160);
            base.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            base.MaximizeBox = false;
            base.MinimizeBox = false;
            base.Name = "frmSplash";
            base.ShowInTaskbar = false;
            base.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "frmSplash";
            base.TopMost = true;
            base.Click += new EventHandler(this.frmSplash_Click);
            base.ResumeLayout(false);
        }

        public frmSplash()
        {
            InitializeComponent();
        }

        private void frmSplash_Click(object sender, EventArgs e)
        {
            Hide();
            timer1.Enabled = false;
        }
        /// <summary>
        /// Opacity added per tick; splash() sets it to 0.02, so about 50 ticks take the form from 0
        /// to 1.
        /// </summary>
        double step;
        public void splash()
        {
            Opacity = 0;
            Show();
            step = 0.02;
            timer1.Enabled = true;
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            if (Opacity < 1)
                Opacity += step;
            else
                timer1.Enabled = false;
        }
    }
}
