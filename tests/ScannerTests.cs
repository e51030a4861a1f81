using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace OBNERO.Tests
{
    public class ScannerTests
    {
        static string Label(Form1 form, string name) => form.Get<Label>(name).Text;

        [Fact]
        public void TestRunSendsTheMacroFramesUntilStopped()
        {
            using var device = new DeviceStub();
            using var form = device.Connect();
            form.Get<TextBox>("textBoxID1").Text = "123";
            form.Get<MaskedTextBox>("maskedTextBox1").Text = "0102030405060708";
            form.Get<TextBox>("textBoxID11").Text = "456";
            form.Get<MaskedTextBox>("maskedTextBox11").Text = "11";
            form.Get<ComboBox>("uiCAN1Type").SelectedIndex = 1;
            form.Press("ButtonStartTest");
            // Command 0x23 with 12 bytes: id 0x123 little-endian with bit 29 set because CAN1 type
            // item 1 is selected, then the data bytes in reverse order of the text.
            Assert.True(device.Took("DC-01-23-0C-23-01-00-20-08-07-06-05-04-03-02-01")); // row 1: bit 29
            Assert.True(device.Took("DC-01-23-0C-56-04-00-40-11-00")); // row 11: bit 30
            Assert.True(Ui.Until(() => new[] { "textBoxTx1", "textBoxTx2" }.All(name => form.Get<TextBox>(name).Text is string t && t != "" && t != "0")));
            // A second press stops the run, so no frame may arrive in the pause that follows.
            form.Press("ButtonStartTest");
            Assert.True(device.TakesNothing(() => { }));
        }

        [Fact]
        public void ScannerModeNeedsAnOpenPortThenReconnects()
        {
            using (var closed = Ui.Open())
            {
                // Without an open port the button only shows the hint.
                closed.Press("ButtonScannerModeOn");
                Assert.Equal("Please open port at first", Label(closed, "labelInfo"));
            }
            using var device = new DeviceStub();
            using var form = device.Connect();
            form.Press("ButtonScannerModeOn");
            // Command 1 with E7-03-00-00, which is 999 little-endian.
            Assert.True(device.Took("DC-01-01-04-E7-03-00-00"));
            // The form then closes the port and reconnects, and the info read shows the new
            // program number.
            Assert.True(Ui.Until(() => !form.Get<System.IO.Ports.SerialPort>("serialPort1").IsOpen));
            Assert.True(Ui.Until(() => form.Get<TextBox>("TextBoxProgNum").Text == "999"));
        }

        static DeviceStub Scanner(out Form1 form)
        {
            string frames = Path.GetTempFileName();
            File.WriteAllLines(frames, new[] { "1 123 0102030405060708", "2 18FEF100 AABBCCDD00000000", "1 7FF 00" });
            var device = new DeviceStub("--frames " + frames);
            form = device.Connect();
            var f = form;
            form.Press("ButtonScannerModeOn");
            Assert.True(Ui.Until(() => f.Get<TextBox>("TextBoxProgNum").Text == "999"));
            form.Press("ButtonScannerStart");
            // All three frames must arrive, two of them on bus 1, and the second start press stops
            // the scanner.
            Assert.True(Ui.Until(() => Label(f, "labelCountRec") == "3" && Label(f, "labelCountRec1") == "2"));
            form.Press("ButtonScannerStart");
            // The caller must dispose of both the returned stub and the form handed out through
            // form.
            return device;
        }

        [Fact]
        public void ScannerLogSaveAndClear()
        {
            using var device = Scanner(out var form);
            using var _ = form;
            var lines = form.Get<ListBox>("listBox2").Items.Cast<string>().ToList();
            Assert.Equal(3, lines.Count);
            Assert.Matches(@"^\d+\.\d{3} 2 18FEF100 8 AA BB CC DD 00 00 00 00$", lines[1]);
            Assert.Matches(@"^\d+\.\d{3} 1 000007FF 8 00 00 00 00 00 00 00 00$", lines[2]);
            Assert.Equal("2", Label(form, "labelCountRec1"));
            Assert.Equal("1", Label(form, "labelCountRec2"));

            string path = Path.Combine(device.Dir, "log.trc");
            Ui.AnswerFileDialog(path);
            form.Press("ButtonScannerSaveLog");
            var saved = File.ReadAllLines(path);
            // The export starts with two header lines, followed by the same lines as the list.
            Assert.Matches(@"^@ TEXT @ 2 @ \d\d @ 1 @ 3 @ 0 @ \d\d:\d\d:\d\d\.\d{3} @$", saved[0]);
            Assert.EndsWith(" # 1,2 # 125,125 #", saved[1]);
            Assert.Equal(lines, saved.Skip(2));

            form.Press("ButtonScannerClearLog");
            Assert.Empty(form.Get<ListBox>("listBox2").Items);
            // The backing list is cleared along with the list box and the three counters.
            Assert.Empty(form.Get<List<string>>("listLog"));
            Assert.Equal("000", Label(form, "labelCountRec") + Label(form, "labelCountRec1") + Label(form, "labelCountRec2"));
            bool opened = false;
            // With an empty log the save button must open no window.
            using (Ui.Answer(window => opened = true))
                form.Press("ButtonScannerSaveLog");
            Assert.False(opened);
        }

        [Fact]
        public void SendLogMailsTheTrc()
        {
            using var device = Scanner(out var form);
            using var _ = form;
            string maildir = "/tmp/obnero-maildir/new", logName = form.Get<string>("log_name");
            // Mails already present are counted so that exactly one new one can be asserted.
            int mails = Directory.GetFiles(maildir).Length;
            var messages = new List<string>();
            // Message boxes are recorded and answered with false.
            using var closer = Ui.AnswerMessageBox(text => { messages.Add(text); return false; });
            // The handler acts only on the Send Log File window: Remove File with nothing selected
            // must warn, the list must hold one file, and Send mails it.
            Ui.Answer(window =>
            {
                if (window.Text != "Send Log File") return false;
                Button Find(string text) => Ui.All(window).OfType<Button>().First(b => b.Text == text);
                Find("Remove File").PerformClick();
                Assert.Single(Ui.All(window).OfType<ListBox>().First().Items);
                Find("Send").PerformClick();
                if (window.Visible) window.Close();
                return true;
            });
            form.Press("ButtonScannerSendLog");
            // The order of the two messages is checked too.
            Assert.Equal(new[] { "Select a file to remove!", "Message sent successfully!" }, messages);
            var mail = File.ReadAllText(Directory.GetFiles(maildir).OrderBy(File.GetLastWriteTime).Last());
            Assert.Equal(mails + 1, Directory.GetFiles(maildir).Length);
            Assert.Contains(logName, mail);
            Assert.Contains("Subject: CAN log", mail);
            // The log file must be gone after sending.
            Assert.False(File.Exists(logName));
        }
    }
}
