// Stand-in for LibUsbDotNet and for the USB caller-ID box (vendor 0x1363, product 0x1202), holding only
// the members that USBCallerID and EvberoUSBCallerID call. The box is the folder named by the environment
// variable USB_CALLERID_DEVICE: it is plugged in while that folder exists. Its file "info" is the device's
// info text, "line101".."line110" queue the frames of lines 1 to 10 (one frame a line, hex bytes
// separated by spaces) and "led" holds the LED's state. As on a real bus, a root hub (vendor 0x1d6b) is
// listed before the box.
using System;
using System.Collections.Generic;
using System.IO;
using LibUsbDotNet.Usb.Main;

namespace LibUsbDotNet.Usb
{
    public static class UsbGlobals
    {
        public static UsbDeviceList DeviceList
        {
            get
            {
                UsbDeviceList list = new UsbDeviceList();
                list.Add(new UsbDevice(new UsbDeviceInfo(0x1d6b, 0x0002)));
                UsbDevice dev = new UsbDevice();
                if (dev.IsPlugged) list.Add(dev);
                return list;
            }
        }
    }

    public class UsbDevice
    {
        const int SET_LED = 0x01;
        const int GET_INFO = 0x02;
        const int CHECK_LINE = 0x05;

        readonly string folder;
        bool open;

        public UsbDeviceInfo Info { get; }

        public UsbDevice() : this(new UsbDeviceInfo(0x1363, 0x1202))
        {
            folder = Environment.GetEnvironmentVariable("USB_CALLERID_DEVICE");
        }

        internal UsbDevice(UsbDeviceInfo info)
        {
            Info = info;
        }

        internal bool IsPlugged
        {
            get { return !string.IsNullOrEmpty(folder) && Directory.Exists(folder); }
        }

        public bool Open()
        {
            open = IsPlugged;
            return open;
        }

        public bool Close()
        {
            open = false;
            return true;
        }

        /// <summary>
        /// Runs one control request on the box and returns the count of bytes put into buffer.
        /// </summary>
        public int IOControlMessage(int requestType, int request, int value, int index, byte[] buffer, int timeout)
        {
            if (!open) return 0;

            switch (request)
            {
                case SET_LED:
                    File.WriteAllText(Path.Combine(folder, "led"), value.ToString());
                    return 0;

                case GET_INFO:
                    string info = Path.Combine(folder, "info");
                    if (!File.Exists(info)) return 0;
                    byte[] data = File.ReadAllBytes(info);
                    int len = Math.Min(data.Length, buffer.Length);
                    Array.Copy(data, buffer, len);
                    return len;

                case CHECK_LINE:
                    string file = Path.Combine(folder, "line" + value);
                    if (!File.Exists(file)) return 0;
                    List<string> frames = new List<string>(File.ReadAllLines(file));
                    if (frames.Count == 0) return 0;
                    string[] hex = frames[0].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    frames.RemoveAt(0);
                    File.WriteAllLines(file, frames);
                    for (int i = 0; i < hex.Length && i < buffer.Length; i++)
                        buffer[i] = Convert.ToByte(hex[i], 16);
                    return Math.Min(hex.Length, buffer.Length);
            }
            return 0;
        }
    }
}

namespace LibUsbDotNet.Usb.Main
{
    public class UsbDeviceList : List<LibUsbDotNet.Usb.UsbDevice>
    {
    }

    public class UsbDeviceInfo
    {
        public int IdVendor { get; }
        public int IdProduct { get; }

        internal UsbDeviceInfo(int vendor, int product)
        {
            IdVendor = vendor;
            IdProduct = product;
        }
    }
}
