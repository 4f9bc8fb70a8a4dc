using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace USB_CallerID_Test.Tests
{
    /// <summary>
    /// The program's window, frmTest, driven through its own buttons, check boxes and poll timer.
    /// </summary>
    public class FormTests : DeviceTest
    {
        const string Fsk1 = "19 3a 55 55 55 04 12 31 32 31 31 31 30 33 30 30 32 31 38 38 38 38 37 37 37";
        frmTest form;

        void Start()
        {
            form = new frmTest();
            form.Show();
            // Lets messages queued while the form was being shown run before any assert reads it.
            Application.DoEvents();
        }

        T Find<T>(string name) where T : Control
        {
            // Looks a control up by name, but only among the form's direct children.
            return (T)form.Controls[name];
        }

        string Log
        {
            get { return Find<RichTextBox>("txtLog").Text; }
        }

        string Cell(string column, int line)
        {
            // Grid rows are zero-based, so line n is row n - 1. A null cell reads as an empty
            // string.
            return Convert.ToString(Find<DataGridView>("dgvData")[column, line - 1].Value);
        }

        [Fact]
        public void StartOpensThePresentDeviceAndCloseAndOpenSwitchIt()
        {
            Start();
            Assert.Equal("Connected", Find<Label>("lblStatus").Text);
            Assert.Equal(Info, Find<TextBox>("txtInfo").Text);
            Assert.Contains("Device Opened", Log);
            Assert.Equal(10, Find<DataGridView>("dgvData").Rows.Count);
            Assert.Equal("10", Cell("Line", 10));

            Find<Button>("btnClose").PerformClick();
            Assert.False(Find<CheckBox>("chkLED").Enabled);
            Assert.False(Find<CheckBox>("chkFilter").Enabled);
            Assert.False(Find<TextBox>("txtAreaCode").Enabled);
            Assert.Contains("Device Closed", Log);
            Assert.Equal("", Find<TextBox>("txtInfo").Text);

            Find<Button>("btnOpen").PerformClick();
            Assert.True(Find<CheckBox>("chkLED").Enabled);
            Assert.True(Find<CheckBox>("chkFilter").Enabled);
            Assert.True(Find<TextBox>("txtAreaCode").Enabled);
            Assert.Equal(Info, Find<TextBox>("txtInfo").Text);
        }

        [Fact]
        public void StartWithoutTheDeviceShowsDisconnected()
        {
            Directory.Delete(Folder, true);
            Start();
            Assert.Equal("Disconnected", Find<Label>("lblStatus").Text);
            Assert.DoesNotContain("Device Opened", Log);
        }

        [Fact]
        public void ACallFillsItsLinesRowAndTheLog()
        {
            Start();
            Queue(10, Fsk1);
            // The form's timer reads the line some time after the frame is queued, so the test
            // waits for the Tel cell to fill.
            Assert.True(WaitFor(() => Cell("Tel", 10) != ""));
            Assert.Equal("FSK1", Cell("Type", 10));
            Assert.Equal("0218888777", Cell("Tel", 10));
            Assert.Equal("1211 1030", Cell("Time", 10));
            Assert.Contains("Line:10 Type:FSK1 PhoneID:0218888777 Date:1211 Time:1030", Log);
            // The raw log is the frame's hex with its spaces removed, plus " %" for a complete
            // frame.
            Assert.Contains("Log:" + Fsk1.Replace(" ", "") + " %", Log);
        }

        [Fact]
        public void PollingGoesOnAfterAHandlerThrows()
        {
            Start();
            bool thrown = false;
            Find<USBCallerID>("usbCallerID1").NewCID += e =>
            {
                if (!thrown) { thrown = true; throw new InvalidOperationException(); }
            };
            Queue(1, Dtmf(1, "0211"));
            Queue(2, Dtmf(2, "0212"));
            Assert.True(WaitFor(() => Cell("Tel", 2) != ""));
            Assert.True(thrown);
        }

        [Fact]
        public void TheFilterDropsTheCountryPrefixAndAreaCodeWhileItIsOn()
        {
            Start();
            // The filter check box is expected to be on from the start, so setting the area code
            // alone filters the next call.
            Find<TextBox>("txtAreaCode").Text = "021";
            Queue(1, Dtmf(1, "00982188887777"));
            Assert.True(WaitFor(() => Cell("Tel", 1) != ""));
            Assert.Equal("88887777", Cell("Tel", 1));

            Find<CheckBox>("chkFilter").Checked = false;
            Queue(1, Dtmf(1, "00982188887777"));
            // The same number on the same line now shows unfiltered. Waiting for that exact value
            // skips past the earlier filtered one.
            Assert.True(WaitFor(() => Cell("Tel", 1) == "00982188887777"));
        }

        [Fact]
        public void TheLedFollowsItsCheckBox()
        {
            Start();
            string led = Path.Combine(Folder, "led");
            Find<CheckBox>("chkLED").Checked = true;
            Assert.Equal("1", File.ReadAllText(led));
            Find<CheckBox>("chkLED").Checked = false;
            Assert.Equal("0", File.ReadAllText(led));
        }

        [Fact]
        public void UnplugClosesTheDeviceAndPlugOpensItAgain()
        {
            Start();
            string away = Folder + ".away";
            // Moving the folder makes the box read as unplugged. The notifier polls every 200 ms
            // and posts through the message loop, so WaitFor is needed to see it.
            Directory.Move(Folder, away);
            Assert.True(WaitFor(() => Find<Label>("lblStatus").Text == "Disconnected"));
            Assert.Contains("Device Disconnected", Log);
            Assert.True(Find<Button>("btnOpen").Enabled);

            Directory.Move(away, Folder);
            Assert.True(WaitFor(() => Find<Label>("lblStatus").Text == "Connected"));
            Assert.Contains("Device Connected", Log);
            Assert.False(Find<Button>("btnOpen").Enabled);
            Assert.Equal(Info, Find<TextBox>("txtInfo").Text);
        }

        [Fact]
        public void ARowClickClearListAndClearLogEmptyWhatTheyShould()
        {
            Start();
            Queue(1, Dtmf(1, "0211"));
            Queue(2, Dtmf(2, "0212"));
            Assert.True(WaitFor(() => Cell("Tel", 1) != "" && Cell("Tel", 2) != ""));

            typeof(DataGridView).GetMethod("OnCellClick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(Find<DataGridView>("dgvData"), new object[] { new DataGridViewCellEventArgs(2, 0) });
            Assert.Equal("", Cell("Type", 1) + Cell("Tel", 1) + Cell("Time", 1));
            Assert.Equal("0212", Cell("Tel", 2));

            Find<Button>("btnClearList").PerformClick();
            Assert.Equal("", Cell("Type", 2) + Cell("Tel", 2) + Cell("Time", 2));
            Assert.Equal("2", Cell("Line", 2));

            Find<Button>("btnClearLog").PerformClick();
            Assert.Equal("", Log);
        }

        /// <summary>
        /// The form is closed and disposed before the base class deletes the folder.
        /// </summary>
        public override void Dispose()
        {
            if (form != null)
            {
                form.Close();
                form.Dispose();
            }
            base.Dispose();
        }
    }
}
