/*
 * Drives the USBCallerID component usbCallerID1 from a test window. It tries to open the device
 * during construction, keeps a ten-row grid with one row per line, and appends events to a log
 * box. NewCID events fill the row for the event's line and log every field; StatusChanged events
 * reopen or close the device as it connects or disconnects. btnOpen_Click and btnClose_Click are
 * also called from code, so the enabled state of the controls follows the device. The filter check
 * box and the area-code box push their values into the component whenever they change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace USB_CallerID_Test
{
    public class frmTest : Form
    {
        private Button btnOpen;
        private Button btnClose;
        private DataGridView dgvData;
        private Button btnSave;
        private Button btnClearLog;
        private Button btnClearList;
        private SaveFileDialog sfdSave;
        private DataGridViewTextBoxColumn Line;
        private DataGridViewTextBoxColumn Type;
        private DataGridViewTextBoxColumn Tel;
        private DataGridViewTextBoxColumn Time;
        private RichTextBox txtLog;
        private Button btnAbout;
        private USBCallerID usbCallerID1;
        private TextBox txtInfo;
        private CheckBox chkLED;
        private CheckBox chkFilter;
        private Label lblStatus;
        private TextBox txtAreaCode;
        private Label lblAreaCode;
        private IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(frmTest));
            DataGridViewCellStyle dataGridViewCellStyle = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle2 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle3 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle4 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle5 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle6 = new DataGridViewCellStyle();
            this.btnOpen = new Button();
            this.btnClose = new Button();
            this.dgvData = new DataGridView();
            this.Line = new DataGridViewTextBoxColumn();
            this.Type = new DataGridViewTextBoxColumn();
            this.Tel = new DataGridViewTextBoxColumn();
            this.Time = new DataGridViewTextBoxColumn();
            this.btnSave = new Button();
            this.btnClearLog = new Button();
            this.btnClearList = new Button();
            this.sfdSave = new SaveFileDialog();
            this.txtLog = new RichTextBox();
            this.btnAbout = new Button();
            this.txtInfo = new TextBox();
            this.chkLED = new CheckBox();
            this.chkFilter = new CheckBox();
            this.lblStatus = new Label();
            this.txtAreaCode = new TextBox();
            this.lblAreaCode = new Label();
            this.usbCallerID1 = new USBCallerID();
            ((ISupportInitialize)this.dgvData).BeginInit();
            base.SuspendLayout();
            resources.ApplyResources(this.btnOpen, "btnOpen");
            this.btnOpen.Name = "btnOpen";
            this.btnOpen.UseVisualStyleBackColor = true;
            this.btnOpen.Click += new EventHandler(this.btnOpen_Click);
            resources.ApplyResources(this.btnClose, "btnClose");
            this.btnClose.Name = "btnClose";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new EventHandler(this.btnClose_Click);
            this.dgvData.AllowUserToAddRows = false;
            this.dgvData.AllowUserToDeleteRows = false;
            this.dgvData.AllowUserToResizeColumns = false;
            this.dgvData.AllowUserToResizeRows = false;
            dataGridViewCellStyle.BackColor = Color.AntiqueWhite;
            dataGridViewCellStyle.SelectionBackColor = Color.AntiqueWhite;
            this.dgvData.AlternatingRowsDefaultCellStyle = dataGridViewCellStyle;
            this.dgvData.BackgroundColor = Color.Gray;
            this.dgvData.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.dgvData.CellBorderStyle = System.Windows.Forms.DataGridViewCellBorderStyle.SingleVertical;
            this.dgvData.ClipboardCopyMode = System.Windows.Forms.DataGridViewClipboardCopyMode.Disable;
            this.dgvData.ColumnHeadersBorderStyle = System.Windows.Forms.DataGridViewHeaderBorderStyle.Single;
            dataGridViewCellStyle2.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter;
            dataGridViewCellStyle2.BackColor = Color.AntiqueWhite;
            dataGridViewCellStyle2.Font = new System.Drawing.Font("Tahoma", 8.25f, FontStyle.Regular, GraphicsUnit.Point, 178);
            dataGridViewCellStyle2.ForeColor = SystemColors.WindowText;
            dataGridViewCellStyle2.SelectionBackColor = Color.White;
            dataGridViewCellStyle2.SelectionForeColor = SystemColors.HighlightText;
            dataGridViewCellStyle2.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.dgvData.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle2;
            resources.ApplyResources(this.dgvData, "dgvData");
            this.dgvData.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            this.dgvData.Columns.AddRange(new DataGridViewColumn[] { this.Line, this.Type, this.Tel, this.Time });
            dataGridViewCellStyle3.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter;
            dataGridViewCellStyle3.BackColor = SystemColors.Window;
            dataGridViewCellStyle3.Font = new System.Drawing.Font("Tahoma", 8.25f, FontStyle.Regular, GraphicsUnit.Point, 178);
            dataGridViewCellStyle3.ForeColor = SystemColors.ControlText;
            dataGridViewCellStyle3.SelectionBackColor = Color.White;
            dataGridViewCellStyle3.SelectionForeColor = Color.Black;
            dataGridViewCellStyle3.WrapMode = System.Windows.Forms.DataGridViewTriState.False;
            this.dgvData.DefaultCellStyle = dataGridViewCellStyle3;
            this.dgvData.EditMode = System.Windows.Forms.DataGridViewEditMode.EditProgrammatically;
            this.dgvData.EnableHeadersVisualStyles = false;
            this.dgvData.Name = "dgvData";
            this.dgvData.ReadOnly = true;
            this.dgvData.RowHeadersBorderStyle = System.Windows.Forms.DataGridViewHeaderBorderStyle.None;
            this.dgvData.RowHeadersVisible = false;
            this.dgvData.RowHeadersWidthSizeMode = System.Windows.Forms.DataGridViewRowHeadersWidthSizeMode.DisableResizing;
            this.dgvData.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.dgvData.CellClick += new DataGridViewCellEventHandler(this.dgvData_CellClick);
            resources.ApplyResources(this.Line, "Line");
            this.Line.Name = "Line";
            this.Line.ReadOnly = true;
            this.Line.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            dataGridViewCellStyle4.Font = new System.Drawing.Font("Tahoma", 9f, FontStyle.Bold, GraphicsUnit.Point, 178);
            dataGridViewCellStyle4.ForeColor = Color.Red;
            dataGridViewCellStyle4.SelectionForeColor = Color.Red;
            this.Type.DefaultCellStyle = dataGridViewCellStyle4;
            resources.ApplyResources(this.Type, "Type");
            this.Type.Name = "Type";
            this.Type.ReadOnly = true;
            this.Type.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            dataGridViewCellStyle5.Font = new System.Drawing.Font("Tahoma", 9f, FontStyle.Bold, GraphicsUnit.Point, 178);
            dataGridViewCellStyle5.ForeColor = Color.Blue;
            dataGridViewCellStyle5.SelectionForeColor = Color.Blue;
            this.Tel.DefaultCellStyle = dataGridViewCellStyle5;
            resources.ApplyResources(this.Tel, "Tel");
            this.Tel.Name = "Tel";
            this.Tel.ReadOnly = true;
            this.Tel.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            dataGridViewCellStyle6.Font = new System.Drawing.Font("Tahoma", 9f, FontStyle.Bold, GraphicsUnit.Point, 178);
            dataGridViewCellStyle6.ForeColor = Color.Green;
            dataGridViewCellStyle6.SelectionForeColor = Color.Green;
            this.Time.DefaultCellStyle = dataGridViewCellStyle6;
            resources.ApplyResources(this.Time, "Time");
            this.Time.Name = "Time";
            this.Time.ReadOnly = true;
            this.Time.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            resources.ApplyResources(this.btnSave, "btnSave");
            this.btnSave.Name = "btnSave";
            this.btnSave.UseVisualStyleBackColor = true;
            this.btnSave.Click += new EventHandler(this.btnSave_Click);
            resources.ApplyResources(this.btnClearLog, "btnClearLog");
            this.btnClearLog.Name = "btnClearLog";
            this.btnClearLog.UseVisualStyleBackColor = true;
            this.btnClearLog.Click += new EventHandler(this.btnClearLog_Click);
            resources.ApplyResources(this.btnClearList, "btnClearList");
            this.btnClearList.Name = "btnClearList";
            this.btnClearList.UseVisualStyleBackColor = true;
            this.btnClearList.Click += new EventHandler(this.btnClearList_Click);
            this.sfdSave.DefaultExt = "*.log";
            resources.ApplyResources(this.sfdSave, "sfdSave");
            this.txtLog.BackColor = Color.Black;
            this.txtLog.ForeColor = Color.FromArgb(224, 224, 224);
            resources.ApplyResources(this.txtLog, "txtLog");
            this.txtLog.Name = "txtLog";
            resources.ApplyResources(this.btnAbout, "btnAbout");
            this.btnAbout.Name = "btnAbout";
            this.btnAbout.UseVisualStyleBackColor = true;
            this.btnAbout.Click += new EventHandler(this.btnAbout_Click);
            this.txtInfo.BackColor = Color.White;
            resources.ApplyResources(this.txtInfo, "txtInfo");
            this.txtInfo.ForeColor = Color.Green;
            this.txtInfo.Name = "txtInfo";
            this.txtInfo.ReadOnly = true;
            resources.ApplyResources(this.chkLED, "chkLED");
            this.chkLED.Name = "chkLED";
            this.chkLED.UseVisualStyleBackColor = true;
            this.chkLED.CheckedChanged += new EventHandler(this.chkLED_CheckedChanged);
            resources.ApplyResources(this.chkFilter, "chkFilter");
            this.chkFilter.Checked = true;
            this.chkFilter.CheckState = CheckState.Checked;
            this.chkFilter.Name = "chkFilter";
            this.chkFilter.UseVisualStyleBackColor = true;
            this.chkFilter.CheckedChanged += new EventHandler(this.chkFilter_CheckedChanged);
            resources.ApplyResources(this.lblStatus, "lblStatus");
            this.lblStatus.ForeColor = Color.Maroon;
            this.lblStatus.Name = "lblStatus";
            resources.ApplyResources(this.txtAreaCode, "txtAreaCode");
            this.txtAreaCode.ForeColor = Color.MidnightBlue;
            this.txtAreaCode.Name = "txtAreaCode";
            this.txtAreaCode.TextChanged += new EventHandler(this.txtAreaCode_TextChanged);
            resources.ApplyResources(this.lblAreaCode, "lblAreaCode");
            this.lblAreaCode.Name = "lblAreaCode";
            this.usbCallerID1.AreaCode = "";
            this.usbCallerID1.AutoCheck = true;
            this.usbCallerID1.AutoFilter = false;
            resources.ApplyResources(this.usbCallerID1, "usbCallerID1");
            this.usbCallerID1.CheckDelay = 100;
            this.usbCallerID1.Lines = 2;
            this.usbCallerID1.Name = "usbCallerID1";
            this.usbCallerID1.StatusChanged += new USBCallerID.Evbero_USB_CallerID_StatusChanged(this.usbCallerID1_StatusChanged);
            this.usbCallerID1.NewCID += new USBCallerID.Evbero_USB_CallerID_Event(this.usbCallerID1_NewCID);
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = SystemColors.Control;
            base.Controls.Add(this.lblAreaCode);
            base.Controls.Add(this.txtAreaCode);
            base.Controls.Add(this.chkFilter);
            base.Controls.Add(this.chkLED);
            base.Controls.Add(this.txtInfo);
            base.Controls.Add(this.usbCallerID1);
            base.Controls.Add(this.btnAbout);
            base.Controls.Add(this.lblStatus);
            base.Controls.Add(this.txtLog);
            base.Controls.Add(this.btnSave);
            base.Controls.Add(this.btnClearLog);
            base.Controls.Add(this.btnClearList);
            base.Controls.Add(this.dgvData);
            base.Controls.Add(this.btnClose);
            base.Controls.Add(this.btnOpen);
            base.FormBorderStyle = FormBorderStyle.FixedDialog;
            base.MaximizeBox = false;
            base.Name = "frmTest";
            base.Load += new EventHandler(this.frmTest_Load);
            base.FormClosing += new FormClosingEventHandler(this.frmTest_FormClosing);
            ((ISupportInitialize)this.dgvData).EndInit();
            base.ResumeLayout(false);
            base.PerformLayout();
        }

        public frmTest()
        {
            InitializeComponent();
            usbCallerID1.AboutUs();
            // Sets the label from the connection state at construction; later changes arrive
            // through usbCallerID1_StatusChanged.
            if (usbCallerID1.IsConnected)
                lblStatus.Text = "Connected";
            else
                lblStatus.Text = "Disconnected";

            // Opens the device right away; if OpenDevice returns false, the controls keep their
            // designer state and nothing is logged.
            btnOpen_Click(new object(), new EventArgs());
        }

        private void frmTest_Load(object sender, EventArgs e)
        {
            dgvData.Rows.Add(10);
            for (int i = 0; i < 10; i++)
                dgvData.Rows[i].Cells["Line"].Value = i + 1;
            usbCallerID1.AreaCode = txtAreaCode.Text;
            usbCallerID1.AutoFilter = chkFilter.Checked;
            usbCallerID1.Lines = 10;
        }

        private void frmTest_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Sends closing through btnClose_Click, so the device is closed and "Device Closed" is
            // logged.
            btnClose_Click(new object(), new EventArgs());
        }

        private void usbCallerID1_NewCID(USBCallerID.Evbero_USB_CallerID_EventArgs e)
        {
            dgvData["Type", e.Line - 1].Value = e.Type;
            dgvData["Tel", e.Line - 1].Value = e.PhoneID;
            dgvData["Time", e.Line - 1].Value = e.Date + " " + e.Time;
            string str = "New Data Received ";
            str = str + "\r\nLine:" + e.Line + " Type:" + e.Type + " PhoneID:" + e.PhoneID + " Date:" + e.Date + " Time:" + e.Time;
            str = str + "\r\nLog:" + e.Log;
            AddLog(str);
        }

        private void usbCallerID1_StatusChanged(USBCallerID.Evbero_USB_CallerID_Status e)
        {
            switch (e.State)
            {
                // A reconnect opens the device again, just as pressing Open would.
                case USBCallerID.Status.DeviceConnected:
                    lblStatus.Text = "Connected";
                    AddLog("Device Connected");
                    btnOpen_Click(new object(), new EventArgs());
                    break;

                case USBCallerID.Status.DeviceDisconnected:
                    lblStatus.Text = "Disconnected";
                    AddLog("Device Disconnected");
                    // If the box was checked, this raises chkLED_CheckedChanged, which calls
                    // SetLED(false) before the device is closed below.
                    chkLED.Checked = false;
                    btnClose_Click(new object(), new EventArgs());
                    break;
            }
        }

        private void btnOpen_Click(object sender, EventArgs e)
        {
            // Control states change only when OpenDevice reports success; on failure the form
            // stays as it was.
            if (usbCallerID1.OpenDevice())
            {
                btnOpen.Enabled = false;
                btnClose.Enabled = true;
                chkLED.Enabled = true;
                chkFilter.Enabled = true;
                txtAreaCode.Enabled = true;
                lblStatus.Enabled = true;
                lblAreaCode.Enabled = true;
                AddLog("Device Opened");
                txtInfo.Text = usbCallerID1.GetInfo();
            }
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            // Runs whether or not the device is open, and each call logs "Device Closed".
            usbCallerID1.CloseDevice();
            btnClose.Enabled = false;
            btnOpen.Enabled = true;
            chkFilter.Enabled = false;
            chkLED.Enabled = false;
            txtAreaCode.Enabled = false;
            lblStatus.Enabled = false;
            lblAreaCode.Enabled = false;
            AddLog("Device Closed");
            txtInfo.Text = "";
        }

        private void btnClearLog_Click(object sender, EventArgs e)
        {
            txtLog.Text = "";
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            if (sfdSave.ShowDialog() != DialogResult.OK)
                return;
            string fileName = sfdSave.FileName;
            if (!string.IsNullOrEmpty(fileName))
            {
                // Saves the log as Unicode plain text rather than RTF, so the box's colours are
                // not kept.
                txtLog.SaveFile(sfdSave.FileName, RichTextBoxStreamType.UnicodePlainText);
            }
        }

        private void btnClearList_Click(object sender, EventArgs e)
        {
            // Clears only the call columns; the Line numbers and the row count stay.
            foreach (DataGridViewRow row in dgvData.Rows)
            {
                row.Cells["Type"].Value = "";
                row.Cells["Tel"].Value = "";
                row.Cells["Time"].Value = "";
            }
        }

        private void btnAbout_Click(object sender, EventArgs e)
        {
            usbCallerID1.AboutUs();
        }

        private void chkLED_CheckedChanged(object sender, EventArgs e)
        {
            usbCallerID1.SetLED(chkLED.Checked);
        }

        private void chkFilter_CheckedChanged(object sender, EventArgs e)
        {
            usbCallerID1.AutoFilter = chkFilter.Checked;
        }

        private void txtAreaCode_TextChanged(object sender, EventArgs e)
        {
            // Each keystroke updates AreaCode, so a partly typed code takes effect at once.
            usbCallerID1.AreaCode = txtAreaCode.Text;
        }

        /// <summary>
        /// Appends the entry and a blank line, then puts the caret at the end and scrolls so the
        /// newest entry is visible.
        /// </summary>
        private void AddLog(string log)
        {
            txtLog.Text += log;
            txtLog.Text += "\r\n\r\n";
            txtLog.SelectionStart = txtLog.Text.Length;
            txtLog.SelectionLength = 0;
            txtLog.ScrollToCaret();
        }

        private void dgvData_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            // A header click gives RowIndex -1, which has no data row to clear.
            if (e.RowIndex < 0) return;
            dgvData["Type", e.RowIndex].Value = "";
            dgvData["Tel", e.RowIndex].Value = "";
            dgvData["Time", e.RowIndex].Value = "";
        }
    }
}
