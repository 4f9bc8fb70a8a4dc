/*
 * Reads caller-number data from one USB device, chosen by fixed vendor and product IDs, by polling
 * its lines on a timer, and raises NewCID with each decoded number. OpenDevice opens the device
 * and, when AutoCheck is on, starts timer1. Each tick sends CHECK_LINE for the next channel,
 * Translate parses the reply in the shared buffer into the Type/Line/ID/Date/Time/Log fields,
 * FilterID optionally normalizes the number, and ClearCache resets all of it for the next read.
 * GetInfo and CheckLine pause the timer while they use the same buffer and fields. A
 * DeviceNotifier tracks plug and unplug, updating IsConnected and raising StatusChanged; it closes
 * the device on removal but does not reopen it on arrival.
 */
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using LibUsbDotNet.Usb;
using LibUsbDotNet.Usb.Main;
using LibUsbDotNet.DeviceNotify;
using System.Timers;
using System;



namespace TalneZa
{
    /// <summary>
    /// Interaction logic for EvberoUSBCallerID.xaml
    /// </summary>
    [DefaultEvent("NewCID")]
    public partial class EvberoUSBCallerID : UserControl
    {
        

        #region evbero_usb_cid
        /// <summary>
        /// Probes for the device once. autocheck is cleared so OpenDevice does not start the poll
        /// timer, the result becomes the initial IsConnected, and the handle is closed again.
        /// Polling only begins when a caller later invokes OpenDevice. Any failure is swallowed,
        /// which leaves isconnected false.
        /// </summary>
        public EvberoUSBCallerID()
        {
            try
            {
                
                InitializeComponent();
                // Interval is in milliseconds, so by default one channel is queried every 100 ms.
                timer1.Interval = 100;
                timer1.Elapsed += new ElapsedEventHandler(timer1_Elapsed);
                this.Height = 25;
                this.Width = 60;
                // Plug and unplug notifications update isconnected and raise StatusChanged.
                dn.OnDeviceNotify += new EventHandler<DeviceNotifyEventArgs>(dn_OnDeviceNotify);
                autocheck = false;
                isconnected = OpenDevice();
                autocheck = true;
                CloseDevice();
            }
            catch
            {
            }
        }
        /// <summary>
        /// Pins the control to 60 by 25, whatever size the layout asks for.
        /// </summary>
        private void USBCallerID_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            try
            {
             
                this.Height = 25;
                this.Width = 60;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Signatures for NewCID and StatusChanged; unlike EventHandler they take only the argument
        /// object, with no sender.
        /// </summary>
        public delegate void Evbero_USB_CallerID_Event(Evbero_USB_CallerID_EventArgs e);
        public delegate void Evbero_USB_CallerID_StatusChanged(Evbero_USB_CallerID_Status e);
        /// <summary>
        /// Payload of NewCID, built from the parse fields after Translate and an optional FilterID
        /// pass. Log holds the raw reply in hex, ending in " %" when parsing completed or " !" when
        /// it did not; IsComplete carries the same flag.
        /// </summary>
        public class Evbero_USB_CallerID_EventArgs : EventArgs
        {
            public string Type;
            public int Line;
            public string PhoneID;
            public string Date;
            public string Time;
            public string Log;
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
                this.State = state;
            }

        }
        /// <summary>
        /// Releases the USB handle and stops polling when the control leaves the visual tree.
        /// </summary>
        private void USBCallerID_Unloaded(object sender, RoutedEventArgs e)
        {
            CloseDevice();
        }

        #region evbero_usb_callerid_declare
        /// <summary>
        /// Request type passed to every IOControlMessage call; the next constants are request
        /// codes, and DTMF through FSK2 are type markers that Translate looks for in a reply.
        /// </summary>
        const byte GET_DATA = 0xC0;
        const byte SET_LED = 0x01;
        const byte GET_INFO = 0x02;
        const byte CHECK_DEVICE = 0x03;
        const byte RESET_DEVICE = 0x04;
        const byte CHECK_LINE = 0x05;
        const byte DTMF = 0x00;
        const byte DTMFDIVERTED = 0x0B;
        const byte FSK1 = 0x04;
        const byte FSK2 = 0x80;
        const int FSK_DateTimeLen = 8;
        /// <summary>
        /// Poll timer. It is disabled during each tick and re-enabled at the end, so ticks never
        /// overlap. System.Timers.Timer raises Elapsed on a thread-pool thread here, so NewCID
        /// handlers run off the UI thread.
        /// </summary>
        private Timer timer1 = new Timer();
        UsbDevice mDev;
        UsbDeviceList mDevlist;
        private Evbero_USB_CallerID_Event newCIDHandler;
        private Evbero_USB_CallerID_StatusChanged statusChangedHandler;
        DeviceNotifier dn = new DeviceNotifier();

        /// <summary>
        /// Parse results shared by Translate, timer1_Elapsed, CheckLine and ClearCache. Translate
        /// appends to them, so ClearCache must run between replies.
        /// </summary>
        string Type = "";
        int Line = 0;
        string ID = "";
        string Date = "";
        string Time = "";
        string Log = "";
        bool cmplt = true;
        /// <summary>
        /// Shared reply buffer used by every device read; byte 0 is the reply length, and zero
        /// means no data.
        /// </summary>
        byte[] buffer = new byte[255];
        int[] cmd = new int[1];
        /// <summary>
        /// Next channel to query; it runs from 101 to lines + 100 and then wraps.
        /// </summary>
        int chnl = 101;
        int lines = 2;
        /// <summary>
        /// Set by the constructor's probe and by plug and unplug notifications; later OpenDevice
        /// calls do not change it.
        /// </summary>
        bool isconnected = false;
        bool autocheck = true;
        bool autofilter = false;
        /// <summary>
        /// Prefix that FilterID strips when a normalized number begins with it.
        /// </summary>
        string areacode = "021";

        #endregion

        #region evbero_usb_callerid_properties
        [Browsable(false)]
        public bool IsConnected
        {
            get
            {
                try
                {
                    return isconnected;
                }
                catch
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// Number of channels the poll loop cycles through, clamped to 1..10; for example, 15
        /// becomes 10 and 0 becomes 1.
        /// </summary>
        public int Lines
        {
            get
            {
                try
                {
                    return lines;
                }
                catch
                {
                    return 0;
                }
            }
            set
            {
                try
                {
                    lines = value;
                    if (value > 10)
                    {
                        lines = 10;
                    }
                    else if (value < 1)
                    {
                        lines = 1;
                    }
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Poll interval in milliseconds. A non-positive value makes Timer throw, which is
        /// swallowed, so the old interval stays.
        /// </summary>
        public double CheckDelay
        {
            get
            {
                try
                {
                    return timer1.Interval;
                }
                catch
                {
                    return 0;
                }
            }
            set
            {
                try
                {
                   
                    timer1.Interval = value;
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Clearing it stops polling at once. Setting it does not start the timer; that happens on
        /// the next OpenDevice or CheckLine.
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
                if (value == false)
                {
                    timer1.Enabled = false;
                }
            }
        }
        /// <summary>
        /// When true, every decoded ID goes through FilterID before it is reported.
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
        /// <summary>
        /// Reads the device's info string without disturbing polling. With no open handle, it opens
        /// one only if IsConnected is set, with autocheck cleared so the timer does not start, then
        /// closes it and restores autocheck. With an open handle, it pauses the timer around the
        /// read because both use buffer. Returns an empty string when the device is absent or
        /// cannot be opened.
        /// </summary>
        public string GetInfo()
        {
            bool wasenabled = false;
            string ret = "";
            if (mDev == null)
            {
                if (IsConnected == true)
                {
                    wasenabled = autocheck;
                    autocheck = false;
                    if (OpenDevice() == true)
                    {
                        ret = getInfo();
                    }
                    CloseDevice();
                    autocheck = wasenabled;
                    return ret;
                }
                else
                {
                    return "";
                }
            }
            else
            {
                wasenabled = timer1.Enabled;
                timer1.Enabled = false;
                ret = getInfo();
                timer1.Enabled = wasenabled;
                return ret;
            }
        }
        #endregion

        #region evbero_usb_callerid_functions
        /// <summary>
        /// Turns each reply byte into one char, up to the length IOControlMessage returns, then
        /// ClearCache zeroes the buffer and the parse fields. mDev must already be open.
        /// </summary>
        private string getInfo()
        {
            int retlen = mDev.IOControlMessage(GET_DATA, GET_INFO, 0, 0, buffer, 500);
            string retstring = "";
            int cnt = 0;
            while (cnt < retlen)
            {
                retstring = retstring + (Convert.ToChar(buffer[cnt])).ToString();
                cnt++;
            }
            ClearCache();


            return retstring;
        }
        /// <summary>
        /// Closes any current handle, then walks the library's device list and opens the Index-th
        /// matching device, counting from zero. Each earlier match decrements Index, so Index 1
        /// opens the second match. The timer starts only when autocheck is set. Returns false if
        /// nothing matches or if opening throws.
        /// </summary>
        private bool OpenDevice(int VID, int PID, int Index)
        {
            try
            {
                CloseDevice();
                mDevlist = UsbGlobals.DeviceList;

                foreach (UsbDevice dev in mDevlist)
                {
                    if (dev.Info.IdVendor == VID && dev.Info.IdProduct == PID && Index == 0)
                    {
                        mDev = dev;
                        mDev.Open();
                        if (autocheck == true)
                        {
                            timer1.Enabled = true;
                        }
                        return true;
                    }
                    else if (dev.Info.IdVendor == VID && dev.Info.IdProduct == PID)
                    {
                        Index--;
                    }
                }
                return false;
            }
            catch
            {
                timer1.Enabled = false;
                return false;
            }
        }
        public bool OpenDevice()
        {
            try
            {
                
                // Opens the first device with the fixed vendor and product IDs that
                // dn_OnDeviceNotify also filters on.
                return OpenDevice(0x1363, 0x1202, 0);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Stops polling and releases the handle. Returns true only if a handle was open, so a
        /// second call just returns false.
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
                else
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Queries one line on demand and pauses the poll timer meanwhile, so the two never share
        /// buffer at once. line goes to the device unchanged; the poll loop sends 101 upward for
        /// this argument. Returns null when the reply length byte is zero or the call throws,
        /// including when no device is open. Re-enables the timer afterward if autocheck is set.
        /// </summary>
        public CID CheckLine(int line)
        {
            try
            {
                CID c = new CID();
                timer1.Enabled = false;
                mDev.IOControlMessage(GET_DATA, CHECK_LINE, line, 0, buffer, 500);
                if (buffer[0] == 0)
                {
                    ClearCache();


                    if (autocheck == true)
                    {
                        timer1.Enabled = true;
                    }
                    return null;
                }
                // Translate appends to the fields that the previous ClearCache emptied.
                Translate(buffer);
                if (autofilter == true)
                {
                    ID = FilterID(ID);
                }
                c.Type = Type;
                c.Line = Line;
                c.ID = ID;
                c.Date = Date;
                c.Time = Time;
                c.Log = Log;
                c.Compelet = cmplt;
                // Cleared after copying, so the next read starts from empty fields and a zeroed
                // buffer.
                ClearCache();


                if (autocheck == true)
                {
                    timer1.Enabled = true;
                }
                return c;

            }
            catch
            {
                if (autocheck == true)
                {
                    timer1.Enabled = true;
                }
                return null;
            }
        }
        /// <summary>
        /// Snapshot of one parse result, returned by CheckLine; Compelet mirrors IsComplete.
        /// </summary>
        public class CID
        {
            public string Type = "";
            public int Line = 0;
            public string ID = "";
            public string Date = "";
            public string Time = "";
            public string Log = "";
            public bool Compelet = true;
        }
        public enum CIDError
        {
            ClassError = 0,
            SystemError = 1,
            DataError = 2
        }
        void timer1_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                if (mDev == null)
                {
                    return;
                }
                timer1.Enabled = false;

                if (chnl > lines + 100)
                {
                    chnl = 101;
                }
                mDev.IOControlMessage(GET_DATA, CHECK_LINE, chnl, 0, buffer, 500);
                chnl++;
                if (buffer[0] == 0)
                {



                    ClearCache();


                    timer1.Enabled = true;
                    return;
                }
                Translate(buffer);
                if (autofilter == true)
                {
                    ID = FilterID(ID);
                }
                // Copied to a local, so a handler removed on another thread between the null check
                // and the call cannot cause a null invocation.
                Evbero_USB_CallerID_Event handler = newCIDHandler;
                if (handler != null)
                {
                    handler(new Evbero_USB_CallerID_EventArgs(Type, Line, ID, Date, Time, Log, cmplt));
                }
                ClearCache();


                timer1.Enabled = true;
            }
            catch
            {
                timer1.Enabled = true;
            }
        }
        /// <summary>
        /// Ignores any device whose vendor or product ID differs from the ones OpenDevice uses. On
        /// removal it marks the device disconnected, stops polling and closes the handle before
        /// raising StatusChanged. On arrival it only marks the device connected and raises
        /// StatusChanged, so the caller must call OpenDevice to resume polling.
        /// </summary>
        void dn_OnDeviceNotify(object sender, DeviceNotifyEventArgs e)
        {
            try
            {
                if (e.Device == null || e.Device.IdVendor != 0x1363 || e.Device.IdProduct != 0x1202)
                {
                    return;
                }
                switch (e.EventType)
                {
                    case EventType.DEVICEREMOVECOMPLETE:
                        isconnected = false;
                        timer1.Enabled = false;
                        CloseDevice();
                        statusChangedHandler(new Evbero_USB_CallerID_Status(Status.DeviceDisconnected));
                        break;
                    case EventType.DEVICEARRIVAL:
                        isconnected = true;
                        statusChangedHandler(new Evbero_USB_CallerID_Status(Status.DeviceConnected));
                        break;
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Parses one reply. Byte 0 is the length ulen, which bounds every read; byte 1 is the line
        /// number as an ASCII digit; the next byte, after any run of 0x55 bytes, gives the type.
        /// Fields are appended to, and cmplt turns false when data ends early or a DTMF digit is
        /// invalid. Exceptions are swallowed, keeping whatever was parsed so far.
        /// </summary>
        void Translate(byte[] buffer)
        {
            try
            {
                int cnt = 0, len = 0, tlen = 0, vlen = 0;
                int ulen = buffer[cnt++];
                Line = buffer[cnt++] - 48;
                // After a leading run of 0x55 bytes, only an FSK1 or FSK2 byte ends the search for
                // the type marker.
                if (buffer[cnt] == 0x55)
                {
                    while (cnt < ulen && buffer[cnt] == 0x55) cnt++;
                    while (cnt < ulen && buffer[cnt] != FSK2 && buffer[cnt] != FSK1) cnt++;
                }
                // No type byte within ulen means the reply is incomplete, and nothing is parsed.
                if (cnt >= ulen)
                {
                    cmplt = false;
                }
                else
                {
                    byte t = buffer[cnt++];
                    switch (t)
                    {
                        //if type is DTMF
                        case DTMF:
                            Type = "DTMF";
                            int d;
                            // Each byte's low nibble is a digit: 10 stands for 0, 15 ends the
                            // number, and 11 to 14 become '?' and mark the reply incomplete.
                            // Example: 0x03, 0x0A, 0x0F yields "30".
                            while (cnt < ulen && (buffer[cnt] & 0x0f) != 0x0f)
                            {
                                d = (buffer[cnt] & 0x0f) == 10 ? 0 : buffer[cnt] & 0x0f;

                                if (d > 9 || d < 0)
                                {
                                    ID += "?";
                                    cmplt = false;
                                }
                                else
                                {
                                    ID += d.ToString();
                                }
                                cnt++;
                            }
                            // Running out of bytes before a 15 terminator marks the reply
                            // incomplete.
                            if (cnt >= ulen)
                            {
                                cmplt = false;
                            }
                            break;
                        case DTMFDIVERTED:
                            Type = "D Diverted";
                            // This type has no terminator; every remaining byte up to ulen is a
                            // digit under the same nibble rules.
                            while (cnt < ulen)
                            {
                                d = (buffer[cnt] & 0x0f) == 10 ? 0 : buffer[cnt] & 0x0f;
                                if (d > 9 || d < 0)
                                {
                                    ID += "?";
                                    cmplt = false;
                                }
                                else
                                {
                                    ID += d.ToString();
                                }
                                cnt++;
                            }
                            if (cnt > ulen)
                            {
                                cmplt = false;
                            }
                            break;
                        //if type FSK
                        case FSK1:
                            #region FSK1
                            Type = "FSK1";
                            // FSK1 layout: a length byte, then up to 4 date chars, up to 4 time
                            // chars and the rest as the number. Example: length 12 gives 4 date, 4
                            // time and 4 number chars, each read also stopped by ulen.
                            if (cnt < ulen)
                            {
                                len = buffer[cnt++];
                            }
                            //copy data from buffer
                            vlen = 4;
                            while (cnt < ulen && len > 0 && vlen-- > 0)
                            {
                                Date += (char)buffer[cnt++];
                                len--;
                            }

                            vlen = 4;
                            while (cnt < ulen && len > 0 && vlen-- > 0)
                            {
                                Time += (char)buffer[cnt++];
                                len--;
                            }

                            while (cnt < ulen && len > 0)
                            {
                                ID += (char)buffer[cnt++];
                                len--;
                            }
                            // Incomplete if the buffer ended before the declared length was used
                            // up.
                            if (cnt >= ulen && len > 0)
                            {
                                cmplt = false;
                            }
                            break;
                        #endregion
                        case FSK2:
                            #region FSK2
                            // FSK2 layout: a length byte; bytes skipped up to and including 0x01;
                            // a field-length byte; date and time chars; bytes skipped up to and
                            // including 0x02; a number-length byte; then the number. len counts
                            // down across all of it.
                            Type = "FSK2";
                            //copy data length
                            if (cnt < ulen)
                            {
                                len = buffer[cnt++];
                            }
                            while (cnt < ulen && len-- > 0 && buffer[cnt++] != 0x01) ; //ignore

                            if (cnt < ulen)
                            {
                                tlen = buffer[cnt++];//get type length
                            }

                            // Date takes chars while tlen stays above 4, and time continues down
                            // to 0. With tlen 8 that gives 4 date and 4 time chars, because the
                            // failing test still drops tlen to 3 before the time loop.
                            while (cnt < ulen && len-- > 0 && tlen-- > 4)
                            {
                                Date += (char)buffer[cnt++]; //get date
                            }
                            while (cnt < ulen && len-- > 0 && tlen-- > -1)
                            {
                                Time += (char)buffer[cnt++];
                            }
                            while (cnt < ulen && len-- > 0 && buffer[cnt++] != 0x02) ; //ignore
                            if (cnt < ulen)
                            {
                                // Length of the number field that follows.
                                vlen = buffer[cnt++]; //get length of number
                            }
                            while (cnt < ulen && len-- > 0 && vlen-- > 0)
                            {
                                ID += (char)buffer[cnt++]; //gte number
                            }

                            // Incomplete if the buffer ended before the declared length was used
                            // up.
                            if (cnt >= ulen && len > 0)
                            {
                                cmplt = false;
                            }
                            #endregion
                            break;
                    }
                }
                // Log restarts from byte 0, so it includes the length and line bytes; bytes 0x05,
                // 0x31 give "0531".
                cnt = 0;
                while (cnt < ulen)
                {
                    string temp = Convert.ToString(buffer[cnt], 16);
                    if (temp.Length < 2) //add zero in front of 1 number hex
                    {
                        temp = "0" + temp;
                    }
                    Log += temp;
                    cnt++;
                }
                // Marker appended after the hex dump: " %" for a complete parse, " !" otherwise.
                if (cmplt == true)
                {
                    Log += " %"; //complete success
                }
                else
                {
                    Log += " !"; //complete fail
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Normalizes a number, then strips the area code. A leading "0098" or "098" is replaced by
        /// "0", as is a leading "98" on numbers longer than 8 chars; any other number longer than 8
        /// chars that lacks a leading "0" gets one. If areacode is non-empty and the result starts
        /// with it, that prefix is removed. Example with areacode "021": "00982112345678" becomes
        /// "02112345678" and then "12345678". Empty input returns empty.
        /// </summary>
        string FilterID(string cid)
        {
            string nid = "";
            if (cid == string.Empty)
            {
                return "";
            }
            nid = cid;
            if (cid.StartsWith("0098", StringComparison.Ordinal))
            {
                cid = "0" + cid.Substring(4);
            }
            else if (cid.StartsWith("098", StringComparison.Ordinal))
            {
                cid = "0" + cid.Substring(3);
            }
            else if (cid.StartsWith("98", StringComparison.Ordinal) && cid.Length > 8)
            {
                cid = "0" + cid.Substring(2);
            }
            if (!cid.StartsWith("0", StringComparison.Ordinal) && cid.Length > 8)
            {
                cid = "0" + cid;
            }
            if (areacode.Length > 0)
            {
                if (cid.StartsWith(areacode, StringComparison.Ordinal))
                {
                    nid = cid.Substring(areacode.Length);
                }
                else
                {
                    nid = cid;
                }
            }
            else
            {

                nid = cid;
            }

            return nid;
        }
        /// <summary>
        /// Resets cmplt and the parse fields and zeroes the whole buffer, so a stale length byte
        /// cannot be read as a new reply. It must run after each Translate, because Translate
        /// appends.
        /// </summary>
        void ClearCache()
        {
            try
            {
                cmplt = true;
                Array.Clear(buffer, 0, 255);
                Line = 0; Type = ""; ID = ""; Date = ""; Time = ""; Log = "";
            }
            catch
            {
            }
        }
        /// <summary>
        /// Values that StatusChanged carries from dn_OnDeviceNotify.
        /// </summary>
        public enum Status
        {
            DeviceConnected = 0,
            DeviceDisconnected = 1,
        }
        /// <summary>
        /// The synchronized accessors lock on the control instance, so handlers can be added or
        /// removed while the timer thread reads newCIDHandler.
        /// </summary>
        public event Evbero_USB_CallerID_Event NewCID
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                newCIDHandler += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                newCIDHandler -= value;
            }
        }
        /// <summary>
        /// Raised from dn_OnDeviceNotify when the matching device is plugged in or unplugged.
        /// </summary>
        public event Evbero_USB_CallerID_StatusChanged StatusChanged
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                statusChangedHandler += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                statusChangedHandler -= value;
            }
        }
        #endregion
        #endregion
    }
}
