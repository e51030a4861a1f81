using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace OBNERO.Tests
{
    public class DeviceTests
    {
        static string Box(Form1 form, string name) => form.Get<TextBox>(name).Text;

        [Fact]
        public void OpenPortReadsTheInfoAndClosesAgain()
        {
            using var device = new DeviceStub();
            using var form = device.Connect();
            Assert.Equal("100", Box(form, "TextBoxDevType"));
            Assert.Equal("12345678", Box(form, "TextBoxSerialNum"));
            Assert.StartsWith("2023-11-1", Box(form, "TextBoxProductDate"));
            Assert.Equal("1", Box(form, "TextBoxNetAddr"));
            Assert.Equal("1", Box(form, "TextBoxProgNum"));
            Assert.Equal("1.0.0", Box(form, "TextBoxFW"));
            // Both save buttons must come on once the info has been read.
            Assert.True(Ui.Until(() => form.Get<Button>("ButtonSaveSettings").Enabled && form.Get<Button>("buttonSaveBLE").Enabled));
            form.Press("button1");
            form.Press("ButtonReadSettings");
            Assert.True(device.Took("DC-01-00-04-FF-00-00-00"));
            Ui.Pump(300);
            // A second press of the open-port button must close the port and turn both save
            // buttons off.
            form.Press("ButtonOpenPort");
            Assert.False(form.Get<System.IO.Ports.SerialPort>("serialPort1").IsOpen);
            Assert.True(Ui.Until(() => !form.Get<Button>("ButtonSaveSettings").Enabled && !form.Get<Button>("buttonSaveBLE").Enabled));
        }

        [Fact]
        public void SetNetworkAddressAndRefuseBadOnes()
        {
            using var device = new DeviceStub();
            using var form = device.Connect();
            var address = form.Get<TextBox>("TextBoxNetAddr");
            address.Text = "5";
            form.Press("ButtonSetNetAddr");
            // The new address 5 goes out as a little-endian four-byte value after command 2.
            Assert.True(device.Took("DC-01-02-04-05-00-00-00"));
            Assert.True(device.Took("DC-01-00-04")); // the info is read back
            Ui.Pump(300);
            form.Press("button1");
            Assert.True(device.Took("DC-05-00-04")); // and frames now go to address 5
            Ui.Pump(500);
            foreach (var bad in new[] { "300", "" })
                Assert.True(device.TakesNothing(() =>
                {
                    address.Text = bad;
                    form.Press("ButtonSetNetAddr");
                    Assert.Equal("Invalid address value [1..254]", form.Get<Label>("labelInfo").Text);
                }));
        }

        [Fact]
        public void SetProductionDate()
        {
            using var device = new DeviceStub();
            using var form = device.Connect();
            form.Press("ButtonSetProductDate");
            Assert.True(device.Took("DC-01-06-04"));
            // Turns the last printed command 6 line back into bytes: Substring(3) drops the RX
            // prefix and each dash-separated pair is parsed as hex, so bytes 4 to 7 hold the date
            // value.
            var frame = device.Received.Last(l => l.StartsWith("RX DC-01-06")).Substring(3).Split('-').Select(b => Convert.ToByte(b, 16)).ToArray();
            // The value is little-endian seconds since the Unix epoch and must lie at most five
            // seconds before now.
            Assert.InRange(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - BitConverter.ToInt32(frame, 4), 0, 5);
            Assert.True(Ui.Until(() => Box(form, "TextBoxProductDate").StartsWith(DateTime.Now.ToString("yyyy-MM-dd"))));
        }

        [Fact]
        public void SaveSettingsFromTheButtonAndFromEnter()
        {
            using var device = new DeviceStub();
            using var form = device.Connect();
            form.Get<TextBox>("TextBoxProgNum").Text = "7";
            form.Get<TextBox>("TextBoxNetAddr").Text = "9";
            form.Press("ButtonSaveSettings");
            // Saving sends program 7 with command 1, then address 9 with command 2, then reads the
            // info.
            Assert.True(device.Took("DC-01-01-04-07-00-00-00"));
            Assert.True(device.Took("DC-01-02-04-09-00-00-00"));
            Assert.True(device.Took("DC-01-00-04-FF-00-00-00"));
            Ui.Pump(500); // the info read back: frames go to address 9 now

            var program = form.Get<TextBox>("TextBoxProgNum");
            program.Text = "3";
            // Enter is simulated by calling the protected OnKeyPress through reflection, which
            // raises KeyPress as a real key would; the frame must go to address 9, set just above.
            typeof(Control).GetMethod("OnKeyPress", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(program, new object[] { new KeyPressEventArgs('\r') });
            Assert.True(device.Took("DC-09-01-04-03-00-00-00"));
        }

        [Fact]
        public void RestartOnlineDataAndServiceLog()
        {
            using var device = new DeviceStub();
            using var form = device.Connect();
            form.Press("buttonRestart");
            Assert.True(device.Took("DC-01-07-04"));
            form.Press("button5");
            Assert.True(Ui.Until(() => Box(form, "textBoxTx2") == "0" && Box(form, "textBoxRx1") == "0"));
            form.Press("button4");
            // button4 must empty all four counter boxes.
            Assert.Equal("", Box(form, "textBoxRx1") + Box(form, "textBoxTx1") + Box(form, "textBoxRx2") + Box(form, "textBoxTx2"));

            var log = form.Get<ListBox>("listBox1");
            Assert.Contains(log.Items.Cast<string>(), l => l.StartsWith("TX: DC-01-07-04"));
            // The service log lists frames with TX: and RX: prefixes; 10 is the 16-byte payload of
            // the four counters in the command 4 answer.
            Assert.Contains(log.Items.Cast<string>(), l => l.StartsWith("RX: DC-01-04-10"));
            string path = Path.Combine(device.Dir, "service.log");
            // The save dialog is answered in advance with a path in the stub's temporary folder,
            // and the file must hold the log lines in order.
            Ui.AnswerFileDialog(path);
            form.Press("button2");
            Assert.Equal(log.Items.Cast<string>(), File.ReadAllLines(path));
            form.Press("button3");
            // button3 clears the log.
            Assert.Empty(log.Items);
        }

        [Fact]
        public void ModeBoxesAreReadOnlyAndSerialIsCopied()
        {
            using var device = new DeviceStub();
            using var form = device.Connect();
            var raw = form.Get<CheckBox>("checkBoxRAW");
            // After connecting, RAW must be ticked and checkBox48 not.
            Assert.True(Ui.Until(() => raw.Checked));
            Assert.False(form.Get<CheckBox>("checkBox48").Checked);
            // A click through the protected OnClick, as from a user, must leave RAW ticked, so the
            // box does not toggle.
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(raw, new object[] { EventArgs.Empty });
            Assert.True(raw.Checked);

            form.Press("ButtonCopySerial");
            // The copy button must put the shown serial number on the clipboard.
            Assert.Equal("12345678", Clipboard.GetText());
        }

        [Fact]
        public void TestBusShowsTheAnswer()
        {
            using var device = new DeviceStub();
            using var form = device.Connect();
            form.Press("buttonTestBus");
            Assert.True(Ui.Until(() => form.Get<Label>("labelTestBus").Text == "Bus OK"));
        }

        [Fact]
        public void ReadAndSaveBleSettings()
        {
            using var device = new DeviceStub();
            using var form = device.Connect();
            var list = form.Get<CheckedListBox>("checkedListBox1");
            // Joins the checked item texts with commas, in list order.
            string Ticked() => string.Join(",", list.CheckedItems.Cast<object>());
            form.Press("buttonReadBLE");
            Assert.True(Ui.Until(() => Box(form, "textBoxMAC") == "01:23:45:67:89:AB"));
            Assert.True(form.Get<CheckBox>("checkBoxEnableBLE").Checked);
            Assert.Equal("1000", Box(form, "textBoxIntervalBLE"));
            Assert.Equal("OBNERO", Box(form, "textBoxNameBLE"));
            Assert.Equal("57 - CAN_PARAM_RPM", Ticked()); // the stand-in holds only one of WORKHOURS' two bits

            for (int i = 0; i < list.Items.Count; i++)
                list.SetItemChecked(i, list.Items[i].ToString().EndsWith("WORKHOURS") || list.Items[i].ToString().EndsWith("VAL19"));
            form.Get<CheckBox>("checkBoxEnableBLE").Checked = false;
            form.Get<TextBox>("textBoxIntervalBLE").Text = "250";
            form.Get<TextBox>("textBoxNameBLE").Text = "CAR";
            form.Press("buttonSaveBLE");
            Assert.True(device.Took("DC-01-0E-10-00-FA-00-00-00-06"));
            form.Get<TextBox>("textBoxNameBLE").Text = "";
            form.Press("buttonReadBLE");
            Assert.True(Ui.Until(() => Box(form, "textBoxNameBLE") == "CAR"));
            Assert.Equal("250", Box(form, "textBoxIntervalBLE"));
            Assert.False(form.Get<CheckBox>("checkBoxEnableBLE").Checked);
            Assert.Equal("52 - CAN_PARAM_WORKHOURS,229 - CAN_PARAM_VAL19", Ticked());
        }
    }
}
