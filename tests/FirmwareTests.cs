using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace OBNERO.Tests
{
    public class FirmwareTests
    {
        [Fact]
        public void UpdateFirmwareOverThePortThenReconnect()
        {
            // 1000 bytes of i * 7 wrapped to a byte, so a chunk stored at a wrong offset shows up
            // in the comparison.
            var firmware = Enumerable.Range(0, 1000).Select(i => (byte)(i * 7)).ToArray();
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update.bin");
            File.WriteAllBytes(file, firmware);
            using var device = new DeviceStub();
            using var form = device.Connect();
            var files = form.Get<ComboBox>("comboBoxFWFile");
            files.SelectedIndex = files.Items.IndexOf(file);
            // Cleared so that seeing 1.0.0 later proves the info was read again after the update.
            form.Get<TextBox>("TextBoxFW").Text = "";
            form.Press("ButtonUpdateFW");
            Assert.True(Ui.Until(() => form.Get<Label>("labelInfo").Text == "Firmware updated", 20000));
            Assert.Equal(firmware, File.ReadAllBytes(Path.Combine(device.Dir, "fw.bin")));
            // The progress bar must end at the byte count.
            Assert.Equal(1000, form.Get<ProgressBar>("progressBar1").Value);
            Assert.True(form.Get<Button>("ButtonUpdateFW").Enabled);
            // The port closes and opens again by itself, and the info is read anew.
            Assert.True(Ui.Until(() => !form.Get<System.IO.Ports.SerialPort>("serialPort1").IsOpen));
            Assert.True(Ui.Until(() => form.Get<TextBox>("TextBoxFW").Text == "1.0.0"));
        }

        [Fact]
        public void UpdateWithNoFileSelectedSendsNothing()
        {
            using var device = new DeviceStub();
            using var form = device.Connect();
            Assert.True(device.TakesNothing(() =>
            {
                form.Press("ButtonUpdateFW");
                Assert.Equal("Select firmware file", form.Get<Label>("labelInfo").Text);
            }));
        }

        [Fact]
        public void Type188WaitsForTheDrive()
        {
            using var device = new DeviceStub("--type 188");
            using var form = device.Connect();
            string file = Path.Combine(device.Dir, "update.bin");
            File.WriteAllBytes(file, new byte[10]);
            form.Get<ComboBox>("comboBoxFWFile").Text = file;
            form.Press("ButtonUpdateFW");
            Assert.True(device.Took("DC-01-03-04-00-00-00-00"));
            Assert.Contains("EVROVIA", form.Get<Label>("labelInfo").Text);
            // With type 188 the form must report the EVROVIA state and set this field to 1.
            Assert.Equal(1, form.Get<int>("evrovia_update_process"));
            Assert.True(device.Took("DC-01-00-04-00")); // reopened, info asked again
        }
    }
}
