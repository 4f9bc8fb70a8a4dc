// Stand-in for LibUsbDotNet's device notifier: watches the caller-ID box's folder (USB_CALLERID_DEVICE,
// read when the notifier is made) and raises OnDeviceNotify when it appears or goes, on the thread that
// made the notifier (through its SynchronizationContext), as window messages would.
using System;
using System.Threading;
using LibUsbDotNet.Usb;
using LibUsbDotNet.Usb.Main;

namespace LibUsbDotNet.DeviceNotify
{
    public enum EventType
    {
        DEVICEARRIVAL,
        DEVICEREMOVECOMPLETE
    }

    public class DeviceNotifyEventArgs : EventArgs
    {
        public UsbDeviceInfo Device { get; } = new UsbDeviceInfo(0x1363, 0x1202);
        public EventType EventType { get; internal set; }
    }

    public class DeviceNotifier
    {
        readonly UsbDevice box = new UsbDevice();
        readonly SynchronizationContext context = SynchronizationContext.Current;
        readonly Timer timer;
        bool plugged;

        public event EventHandler<DeviceNotifyEventArgs> OnDeviceNotify;

        public DeviceNotifier()
        {
            plugged = box.IsPlugged;
            timer = new Timer(Check, null, 200, 200);
        }

        void Check(object state)
        {
            if (box.IsPlugged == plugged) return;
            plugged = !plugged;

            DeviceNotifyEventArgs e = new DeviceNotifyEventArgs();
            e.EventType = plugged ? EventType.DEVICEARRIVAL : EventType.DEVICEREMOVECOMPLETE;

            if (context != null) context.Post(delegate { Raise(e); }, null);
            else Raise(e);
        }

        void Raise(DeviceNotifyEventArgs e)
        {
            EventHandler<DeviceNotifyEventArgs> handler = OnDeviceNotify;
            if (handler != null) handler(this, e);
        }
    }
}
