using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace OBNERO.Tests
{
    /// <summary>
    /// The device stand-in of stubs/ on a fresh socat cable; Port is the program's end.
    /// </summary>
    sealed class DeviceStub : IDisposable
    {
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "obnero-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        public string Port => Path.Combine(Dir, "host");
        readonly List<string> lines = new List<string>();
        readonly Process socat, device;
        Form1 form;

        public DeviceStub(string options = "")
        {
            Directory.CreateDirectory(Dir);
            socat = Process.Start("socat", $"pty,raw,echo=0,link={Port} pty,raw,echo=0,link={Dir}/device");
            for (int i = 0; i < 50 && !File.Exists(Dir + "/device"); i++) Thread.Sleep(100);
            device = Process.Start(new ProcessStartInfo("mono", $"{Root}/stubs/device/bin/Debug/net48/Device.exe {Dir}/device --fw-out {Dir}/fw.bin {options}")
                { UseShellExecute = false, RedirectStandardOutput = true });
            device.OutputDataReceived += (s, e) => { lock (lines) lines.Add(e.Data); };
            device.BeginOutputReadLine();
            Ui.Until(() => Received.Contains("ready"));
        }

        public List<string> Received { get { lock (lines) return lines.ToList(); } }

        /// <summary>True once the stand-in has taken a frame that starts with these bytes.</summary>
        public bool Took(string start) => Ui.Until(() => Received.Any(l => l.StartsWith("RX " + start)));

        /// <summary>True when the stand-in takes no frame while the action runs and a moment after.</summary>
        public bool TakesNothing(Action action)
        {
            Ui.Pump(300);
            int frames = Received.Count;
            action();
            Ui.Pump(500);
            return frames == Received.Count;
        }

        public Form1 Connect()
        {
            form = Ui.Open();
            form.Get<ComboBox>("comboBoxPort").Text = Port;
            form.Press("ButtonOpenPort");
            Ui.Until(() => form.Get<Button>("ButtonSaveSettings").Enabled); // turned on after every info box is set
            return form;
        }

        public void Dispose()
        {
            form?.Get<System.IO.Ports.SerialPort>("serialPort1").Close();
            foreach (var p in new[] { device, socat })
                try { p.Kill(); p.WaitForExit(); } catch (InvalidOperationException) { }
        }
    }
}
