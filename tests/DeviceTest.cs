using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace USB_CallerID_Test.Tests
{
    /// <summary>
    /// The stand-in caller-ID box in a folder of its own (USB_CALLERID_DEVICE), on a thread with the
    /// message loop's SynchronizationContext, as Program's thread has it.
    /// </summary>
    public abstract class DeviceTest : IDisposable
    {
        protected const string Info = "Evbero USB Caller ID";
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "callerid-" + Guid.NewGuid().ToString("N"));
        readonly SynchronizationContext oldContext = SynchronizationContext.Current;

        protected DeviceTest()
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Path.Combine(Folder, "info"), Info);
            // The variable is process-wide, which is why the assembly turns off parallel tests.
            // Each test has its own folder from a new Guid.
            Environment.SetEnvironmentVariable("USB_CALLERID_DEVICE", Folder);
            // The notifier takes SynchronizationContext.Current when it is made. Setting it first
            // sends device events to this thread, where WaitFor runs them.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        }

        /// <summary>
        /// Queues a frame on a line (1 to 10) of the box.
        /// </summary>
        protected void Queue(int line, string frame)
        {
            File.AppendAllText(Path.Combine(Folder, "line" + (100 + line)), frame + "\n");
        }

        /// <summary>
        /// A DTMF frame for a line, each digit one byte (0 sent as 0a), closed by 0f.
        /// </summary>
        protected static string Dtmf(int line, string digits)
        {
            // The length byte counts the digits plus four. Dtmf(3, "0211") gives "08 33 00 0a 02
            // 01 01 0f".
            string frame = (digits.Length + 4).ToString("x2") + " " + (0x30 + line).ToString("x2") + " 00";
            foreach (char digit in digits)
                frame += digit == '0' ? " 0a" : " 0" + digit;
            return frame + " 0f";
        }

        /// <summary>
        /// This pumps messages so that posted events and timers run. It gives up after 5 s and
        /// returns the last check.
        /// </summary>
        protected static bool WaitFor(Func<bool> done)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < 5000)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return done();
        }

        public virtual void Dispose()
        {
            SynchronizationContext.SetSynchronizationContext(oldContext);
            if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        }
    }
}
