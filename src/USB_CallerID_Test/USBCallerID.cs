/*
 * Windows Forms user control that polls a USB caller-ID device and reports each decoded call. The
 * constructor opens and then closes the device once, only to set the connection flag. After that,
 * a device notifier keeps the flag current and raises StatusChanged. While a device is open and
 * AutoCheck is on, each timer1 tick sends a CHECK_LINE request for one line into the shared
 * 255-byte buffer. Translate decodes any reply into the cache fields, which are raised through
 * NewCID (CheckLine returns them instead), and ClearCache then resets buffer and fields. Methods
 * that send requests pause the timer while they use the buffer and restore it afterwards.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using USB_CallerID_Test.Properties;
using LibUsbDotNet.DeviceNotify;
using LibUsbDotNet.Usb;
using LibUsbDotNet.Usb.Main;

namespace USB_CallerID_Test
{
    /// <summary>
    /// Double-clicking the control in the designer creates a NewCID handler.
    /// </summary>
    [DefaultEvent("NewCID")]
    public class USBCallerID : UserControl
    {
        #region Const
        /// <summary>
        /// Request-type byte passed first to every IOControlMessage call in this control, SetLED
        /// included.
        /// </summary>
        const byte GET_DATA = 0xC0;
        /// <summary>
        /// Request codes passed as the second IOControlMessage argument.
        /// </summary>
        const byte SET_LED = 0x01;
        const byte GET_INFO = 0x02;
        const byte CHECK_DEVICE = 0x03;
        const byte RESET_DEVICE = 0x04;
        const byte CHECK_LINE = 0x05;
        /// <summary>
        /// Type codes that Translate compares with the byte after the line number, or after a run
        /// of 0x55 bytes. Each code selects how the remaining bytes become the ID, date and time.
        /// </summary>
        const byte DTMF = 0x00;
        const byte DTMFDIVERTED = 0x0B;
        const byte FSK1 = 0x04;
        const byte FSK2 = 0x80;

        const int FSK_DateTimeLen = 8;
        #endregion
        #region Structures
        /// <summary>
        /// Snapshot of one decoded call returned by CheckLine. Its fields are copied from the
        /// control's cache fields before ClearCache empties them.
        /// </summary>
        public class CID
        {
            public string Type = "";
            public int Line = 0;
            public string ID = "";
            public string Date = "";
            public string Time = "";
            public string Log = "";
            /// <summary>
            /// Set to false when decoding ran out of bytes before the data ended, or met a
            /// non-digit DTMF value.
            /// </summary>
            public bool Compelet = true;
        }
        #endregion
        #region Variables
        /// <summary>
        /// Open device, or null when closed. The timer tick and GetInfo test for null to choose
        /// their path.
        /// </summary>
        UsbDevice mDev;
        private UsbDeviceList mDevlist;
        public enum CIDError
        {
            ClassError = 0x00,
            SystemError = 0x01,
            DataError = 0x02
        }

        frmSplash Splash = new frmSplash();
        /// <summary>
        /// Raises OnDeviceNotify for USB arrivals and removals of any device; dn_OnDeviceNotify
        /// filters them by vendor and product ID.
        /// </summary>
        DeviceNotifier dn = new DeviceNotifier();


        public delegate void Evbero_USB_CallerID_Event(Evbero_USB_CallerID_EventArgs e);
        public delegate void Evbero_USB_CallerID_StatusChanged(Evbero_USB_CallerID_Status e);

        public enum Status
        {
            DeviceConnected,
            DeviceDisconnected
        }
        #endregion
        #region Public Properties
        /// <summary>
        /// Cache filled by Translate. Translate appends to ID, Date, Time and Log, so they must be
        /// empty before each decode, which ClearCache ensures after every request.
        /// </summary>
        string Type = "";
        int Line = 0;
        string ID = "";
        string Date = "";
        string Time = "";
        string Log = "";
        /// <summary>
        /// Starts true and is only ever set to false by Translate; ClearCache puts it back to true.
        /// </summary>
        bool cmplt = true;
        /// <summary>
        /// Receives every control reply. Byte 0 is the reply length, and 0 there means the device
        /// had nothing to report.
        /// </summary>
        byte[] buffer = new byte[255];
        int[] cmd = new int[1];

        /// <summary>
        /// Next line number to poll, kept between 101 and lines + 100. With lines = 2 the ticks
        /// poll 101, 102, 101 and so on.
        /// </summary>
        int chnl = 101;
        int lines = 2;
        bool isconnected = false;
        bool autocheck = true;
        bool autofilter = false;
        /// <summary>
        /// Prefix that FilterID strips from normalized IDs when AutoFilter is on.
        /// </summary>
        string areacode = "021";
        #endregion
        #region Implementations
        public USBCallerID()
        {
            try
            {
                InitializeComponent();
                this.Size = new Size(50, 50);

                // Makes sure the device is closed and the timer stopped when the control is
                // disposed.
                this.Disposed += new EventHandler(EvberoUSBCallerID_Disposed);

                dn.OnDeviceNotify += new EventHandler<DeviceNotifyEventArgs>(dn_OnDeviceNotify);

                // OpenDevice can also enable the timer when autocheck is true, but the CloseDevice
                // call below disables it again.
                if (OpenDevice()) isconnected = true;
                else isconnected = false;

                // After construction the device is closed and polling is off, so callers must call
                // OpenDevice to start receiving calls.
                CloseDevice();
            }
            catch { }
        }

        void EvberoUSBCallerID_Disposed(object sender, EventArgs e)
        {
            CloseDevice();
        }

        /// <summary>
        /// Pins the control at 50 by 50 whatever size the designer or layout asks for.
        /// </summary>
        void CallerID_Resize(object sender, EventArgs e)
        {
            try
            {
                //Handles EvberoUSBCallerID.Resize
                this.Size = new Size(50, 50);
            }
            catch { }
        }
        #endregion
        #region Properties

        /// <summary>
        /// The getter always returns the logo resource, whatever is assigned, and the property is
        /// hidden from the property grid.
        /// </summary>
        [Browsable(false)]
        public override Image BackgroundImage
        {
            get
            {
                return global::USB_CallerID_Test.Properties.Resources.LogoUSB_S1;
            }
        }

        /// <summary>
        /// Set by the constructor's probe and by device notifications. It does not show whether
        /// mDev is currently open.
        /// </summary>
        [Browsable(false)]
        public bool IsConnected
        {
            get
            {
                try
                {
                    return isconnected;
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Stored value is clamped to 1 through 10; for example, 15 becomes 10 and 0 becomes 1.
        /// </summary>
        public int Lines
        {
            get
            {
                try
                {
                    return lines;
                }
                catch { return 0; }
            }
            set
            {
                try
                {
                    lines = value;

                    if (value > 10) lines = 10;
                    else if (value < 1) lines = 1;

                }
                catch { }
            }
        }

        /// <summary>
        /// Poll interval of timer1 in milliseconds. A value the timer rejects, such as 0, throws
        /// inside the setter, which swallows the exception and keeps the old interval.
        /// </summary>
        public int CheckDelay
        {
            get
            {
                try
                {
                    return this.timer1.Interval;
                }
                catch { return 0; }
            }
            set
            {
                try
                {
                    this.timer1.Interval = value;
                }
                catch { }
            }
        }

        /// <summary>
        /// Turning this off stops the timer at once. Turning it on does not start the timer; that
        /// happens on the next OpenDevice or CheckLine.
        /// </summary>
        public bool AutoCheck
        {
            get
            {
                return autocheck;
            }
            set
            {
                autocheck = value;
                if (value == false) this.timer1.Enabled = false;
            }
        }

        /// <summary>
        /// When true, each decoded ID passes through FilterID before it is reported.
        /// </summary>
        public bool AutoFilter
        {
            get
            {
                return autofilter;
            }
            set
            {
                autofilter = value;
            }
        }

        public string AreaCode
        {
            get
            {
                return areacode;
            }
            set
            {
                areacode = value;
            }
        }
        #endregion

        #region Public Functions
        /// <summary>
        /// Shows the splash form held in Splash.
        /// </summary>
        public void AboutUs()
        {
            Splash.splash();
        }

        /// <summary>
        /// Works whether or not the device is open. When it is closed but reported connected, the
        /// device is opened only for this one request.
        /// </summary>
        public string GetInfo()
        {
            bool btimer;
            string ret = "";

            if (mDev == null)
            {
                if (IsConnected)
                {
                    // Clearing autocheck keeps OpenDevice from starting the timer during the
                    // temporary open. The saved value is restored afterwards.
                    btimer = autocheck;
                    autocheck = false;
                    if (OpenDevice()) ret = getInfo();
                    CloseDevice();
                    autocheck = btimer;

                    return ret;
                }
                else return "";
            }

            // Device already open: pause polling for the request, then restore the timer's
            // previous state.
            btimer = timer1.Enabled;
            timer1.Enabled = false;
            ret = getInfo();
            timer1.Enabled = btimer;

            return ret;
        }

        /// <summary>
        /// Requires an open mDev. Each byte of the GET_INFO reply, up to the returned length,
        /// becomes one char of the result.
        /// </summary>
        private string getInfo()
        {
            int len = mDev.IOControlMessage(GET_DATA, GET_INFO, 0, 0, buffer, 500);
            string tstr = "";

            for (int i = 0; i < len; i++)
                tstr = tstr + Convert.ToChar(buffer[i]).ToString();

            // Zeroes the buffer so that the next check line reply is not misread as pending data.
            ClearCache();
            return tstr;
        }
        #region USB Communication
        /// <summary>
        /// Attempts to open a USB device using the specified
        /// Vendor ID, Product ID, and device index number.
        /// </summary>
        /// <param name="VID">
        /// Vendor ID
        /// </param>
        /// <param name="PID">
        /// Product ID
        /// </param>
        /// <param name="Index">
        /// Device number between 0-255
        /// </param>
        /// <returns>
        /// Returns true if successful; otherwise false.
        /// </returns>
        private bool OpenDevice(int VID, int PID, int Index)
        {
            // The Index argument counts matching devices to skip. With Index = 1, the first match
            // decrements it to 0 and the second match is opened.
            try
            {
                // Releases any device already open and stops the timer before a new one is
                // selected.
                CloseDevice();

                mDevlist = UsbGlobals.DeviceList;

                foreach (UsbDevice tdev in mDevlist)
                    if (tdev.Info.IdVendor == VID && tdev.Info.IdProduct == PID && Index == 0)
                    {
                        this.mDev = tdev;
                        mDev.Open();
                        // Polling starts only when AutoCheck is on.
                        if (autocheck)
                        {
                            timer1.Enabled = true;
                        }

                        return true;
                    }
                    else if (tdev.Info.IdVendor == VID && tdev.Info.IdProduct == PID) Index--;

                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Opens the first device that has this fixed vendor and product ID pair; the notifier
        /// handler uses the same pair.
        /// </summary>
        public bool OpenDevice()
        {
            try
            {
                return OpenDevice(0x1363, 0x1202, 0);
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns true only if a device was open. Any open, even a failed one, starts with this
        /// call.
        /// </summary>
        public bool CloseDevice()
        {
            try
            {
                if (mDev != null)
                {
                    timer1.Enabled = false;
                    mDev.Close();
                    mDev = null;
                    return true;
                }

                return false;
            }
            catch { return false; }

        }
        #endregion
        #region Caller ID Functions
        /// <summary>
        /// Polls one line on demand and returns null when there is no data or the request fails.
        /// The line value uses the same numbering that the timer sends, 101 and up.
        /// </summary>
        public CID CheckLine(int line)
        {
            try
            {
                CID tCID = new CID();

                timer1.Enabled = false;

                mDev.IOControlMessage(GET_DATA, CHECK_LINE, line, 0, buffer, 500);

                // A zero length byte means no call data for this line.
                if (buffer[0] == 0)
                {
                    ClearCache();
                    if (autocheck) timer1.Enabled = true;
                    return null;
                }
                Translate(buffer);

                if (autofilter) ID = FilterID(ID);

                tCID.Type = Type;
                tCID.Line = Line;
                tCID.ID = ID;
                tCID.Date = Date;
                tCID.Time = Time;
                tCID.Log = Log;
                tCID.Compelet = cmplt;

                // Cleared only after copying, because the CID snapshot reads the cache fields.
                ClearCache();

                if (autocheck) timer1.Enabled = true;
                return tCID;
            }
            catch
            {
                if (autocheck) timer1.Enabled = true;
                return null;
            }
        }

        /// <summary>
        /// Sends 1 for on and 0 for off. It requires an open device, and exceptions from the
        /// request reach the caller.
        /// </summary>
        public void SetLED(bool value)
        {
            int tmp = 0;
            if (value) tmp = 1;
            mDev.IOControlMessage(GET_DATA, SET_LED, tmp, 0, buffer, 500);
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            try
            {
                if (mDev == null) return;

                // Disabled during the request so that the tick cannot fire again before this one
                // finishes.
                timer1.Enabled = false;

                if (chnl > (lines + 100)) chnl = 101;

                mDev.IOControlMessage(GET_DATA, CHECK_LINE, chnl, 0, buffer, 500);
                // Advanced only after a successful request, so a line whose request throws is
                // polled again on the next tick.
                chnl++;

                if (buffer[0] == 0)
                {
                    ClearCache();
                    timer1.Enabled = true;
                    return;
                }
                Translate(buffer);

                if (autofilter) ID = FilterID(ID);

                // Handlers run synchronously on the UI thread and see the cache values before
                // ClearCache resets them.
                if (NewCID != null)
                    NewCID.Invoke(
                        new Evbero_USB_CallerID_EventArgs(
                        Type, Line,
                        ID,
                        Date,
                        Time,
                        Log,
                        cmplt));

                ClearCache();
                timer1.Enabled = true;
            }
            catch { timer1.Enabled = true; }
        }      
        #endregion
        #region Events
        public event Evbero_USB_CallerID_Event NewCID;
        public event Evbero_USB_CallerID_StatusChanged StatusChanged;

        private void dn_OnDeviceNotify(object sender, DeviceNotifyEventArgs e)
        {
            try
            {
                // Ignores notifications for any other device, using the same IDs as OpenDevice.
                if (e.Device == null || e.Device.IdVendor != 0x1363 || e.Device.IdProduct != 0x1202)
                    return;

                switch (e.EventType)
                {
                    // Removal stops polling and releases the handle before listeners are told.
                    case EventType.DEVICEREMOVECOMPLETE:
                        isconnected = false;
                        timer1.Enabled = false;
                        CloseDevice();

                        StatusChanged.Invoke(new Evbero_USB_CallerID_Status(Status.DeviceDisconnected));
                        break;

                    // Arrival only sets the flag and notifies listeners. The device stays closed
                    // until OpenDevice is called.
                    case EventType.DEVICEARRIVAL:
                        isconnected = true;
                        StatusChanged.Invoke(new Evbero_USB_CallerID_Status(Status.DeviceConnected));
                        break;
                }
                
            }
            catch { }
        }

        public class Evbero_USB_CallerID_EventArgs : EventArgs
        {
            public string Type, PhoneID, Date, Time, Log;
            public int Line;
            public bool IsComplete;

            public Evbero_USB_CallerID_EventArgs(string type, int line, string phoneid, string date, string time, string log, bool iscomplete)
            {
                Type = type;
                Line = line;
                PhoneID = phoneid;
                Date = date;
                Time = time;
                Log = log;
                IsComplete = iscomplete;
            }
        }
        public class Evbero_USB_CallerID_Status : EventArgs
        {
            public Status State;

            public Evbero_USB_CallerID_Status(Status state)
            {
                State = state;
            }
        }
        #endregion
        #region Private Member Functions
        /// <summary>
        /// Reply layout: byte 0 is the total length, counting the length byte itself, and byte 1 is
        /// the line number plus 0x30. After them come an optional run of 0x55 bytes, a type code
        /// and that type's payload. Every loop stops at len, so short replies end decoding instead
        /// of reading stale bytes.
        /// </summary>
        private void Translate(byte[] buffer)
        {
            try
            {
                int i = 0, j = 0, bytes = 0, numbers = 0, no = 0;
                int len = buffer[i++];
                Line = buffer[i++] - 0x30;

                // After a run of 0x55 bytes, bytes are skipped until an FSK1 or FSK2 code appears.
                if (buffer[i] == 0x55)
                {
                    while (i < len && buffer[i] == 0x55)
                        i++;

                    while (i < len && buffer[i] != FSK2 && buffer[i] != FSK1)
                        i++;
                }

                int code = -1;

                // If no code is left, code stays -1, no case matches, and only Log is built,
                // ending in " !".
                if (i >= len) cmplt = false;
                else code = buffer[i++];

                switch (code)
                {
                    // Digits are taken from the low nibble, and nibble 0x0F ends the number. For
                    // example, 0x31 0x3A 0x35 0x3F gives "105", because 0x0A counts as 0.
                    case DTMF:
                        Type = "DTMF";
                        #region 
                        while (i < len && ((buffer[i] & 0x0F) != 0x0F))
                        {
                            no = buffer[i] & 0x0F;
                            if (no == 0x0A) no = 0;
                            if (no > 9 || no < 0)
                            {
                                ID += "?";
                                cmplt = false;
                            }
                            else ID += no.ToString();
                            i++;
                        }
                        // No terminator before the end of the reply marks the call incomplete.
                        if (i >= len) cmplt = false;
                        break;
                        #endregion
                    // Same digit rules as DTMF, but every remaining byte is used with no
                    // terminator.
                    case DTMFDIVERTED:
                        Type = "D Diverted";
                        #region 
                        while (i < len)
                        {
                            no = buffer[i] & 0x0F;
                            if (no == 0x0A) no = 0;

                            if (no > 9 || no < 0)
                            {
                                ID += "?";
                                cmplt = false;
                            }
                            else ID += no.ToString();
                            i++;
                        }
                        if (i > len) cmplt = false;
                        break;
                        #endregion
                    // After a payload length byte, up to 4 chars go to Date, up to 4 to Time and
                    // the rest to ID. Each char uses up one unit of that length, so a length of 12
                    // gives 4 chars to each.
                    case FSK1:
                        Type = "FSK1";
                        #region 
                        if (i >= len) break;
                        bytes = buffer[i++];

                        for (j = 4; i < len && bytes > 0 && j-- > 0; Date += Convert.ToChar(buffer[i++]), bytes--) ;
                        for (j = 4; i < len && bytes > 0 && j-- > 0; Time += Convert.ToChar(buffer[i++]), bytes--) ;
                        for (; i < len && bytes > 0; ID += Convert.ToChar(buffer[i++]), bytes--) ;

                        // Incomplete when the reply ended before the stated payload length was
                        // used up.
                        if (i >= len && bytes > 0) cmplt = false;
                        break;
                        #endregion
                    // After the payload length, bytes are skipped through a 0x01 marker. The count
                    // that follows is split between Date and Time: a count of 8 gives 4 Date chars
                    // and 4 Time chars. Bytes are then skipped through a 0x02 marker, and its
                    // count sets the number of ID chars.
                    case FSK2:
                        #region 
                        Type = "FSK2";

                        if (i >= len) break;
                        bytes = buffer[i++];

                        while (i < len && bytes-- > 0 && (buffer[i++] != 0x01)) ;
                        if (i >= len) break;
                        numbers = buffer[i++];

                        while (i < len && bytes-- > 0 && numbers-- > 4)
                            Date += Convert.ToChar(buffer[i++]);

                        while (i < len && bytes-- > 0 && numbers-- > -1)
                            Time += Convert.ToChar(buffer[i++]);

                        while (i < len && bytes-- > 0 && buffer[i++] != 0x02) ;
                        if (i >= len) break;
                        numbers = buffer[i++];

                        while (i < len && bytes-- > 0 && numbers-- > 0)
                            ID += Convert.ToChar(buffer[i++]);

                        if (i >= len && bytes > 0) cmplt = false;
                        break;
                        #endregion
                }

                // Log holds every reply byte from index 0, as two lowercase hex digits each; for
                // example, 0x05 becomes "05" and 0xC0 becomes "c0". It ends in " %" when complete
                // and " !" otherwise.
                for (i = 0; i < len; i++)
                {
                    string tmp = Convert.ToString(buffer[i], 16);

                    if (tmp.Length < 2) tmp = "0" + tmp;

                    Log += tmp;
                }

                if (cmplt) Log += " %";
                else Log += " !";
            }
            catch { }
        }

        /// <summary>
        /// Normalizes the prefix and then strips AreaCode. With AreaCode "021", "00982112345678"
        /// becomes "02112345678" and then "12345678". A bare "98" prefix and adding a missing
        /// leading 0 apply only to IDs longer than 8 chars, so short numbers pass unchanged. An
        /// empty string returns empty.
        /// </summary>
        private string FilterID(string cid)
        {
            string nid = "";
            if (cid == string.Empty) return "";
            nid = cid;
            if (cid.StartsWith("0098", StringComparison.Ordinal)) cid = "0" + cid.Substring(4);
            else if (cid.StartsWith("098", StringComparison.Ordinal)) cid = "0" + cid.Substring(3);
            else if (cid.StartsWith("98", StringComparison.Ordinal) && cid.Length > 8) cid = "0" + cid.Substring(2);
            if (!cid.StartsWith("0", StringComparison.Ordinal) && cid.Length > 8) cid = "0" + cid;
            if (areacode.Length > 0 && cid.StartsWith(areacode, StringComparison.Ordinal))
                nid = cid.Substring(areacode.Length);
            else nid = cid;
            return nid;
        }

        /// <summary>
        /// Resets everything Translate writes or appends, so the next reply starts from an empty
        /// state and a zero length byte.
        /// </summary>
        private void ClearCache()
        {
            try
            {
                cmplt = true;
                Array.Clear(buffer, 0, 255);
                Line = 0;
                Type = "";
                ID = "";
                Date = "";
                Time = "";
                Log = "";
            }
            catch { }
        }
        #endregion
        #endregion

        #region Component Designer generated code



        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // components holds timer1, so disposing the control also disposes the timer.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // timer1
            // 
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // EvberoUSBCallerID
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackgroundImage = global::USB_CallerID_Test.Properties.Resources.LogoUSB_S1;
            this.Name = "USBCallerID";
            this.Size = new System.Drawing.Size(271, 194);
            this.Resize += new System.EventHandler(this.CallerID_Resize);
            this.ResumeLayout(false);

        }

        #endregion

        /// <summary>
        /// Windows Forms timer, so each tick runs on the UI thread and handles one line.
        /// </summary>
        private System.Windows.Forms.Timer timer1;
    }
}
