/*
 * Drives a serial-connected device from a Windows Forms window. Commands are packed into frames of
 * a 0xDC marker, a network address, a command byte, a length byte, the payload and a trailing
 * CRC-8 byte from crc_calc, then written to serialPort1. Button handlers and the test_proc worker
 * loop build these frames; the worker re-reads the hex ID/payload rows through thread-marshaling
 * getters, sending rows 1–10 to the first CAN bus and later rows to the second. Opening the port
 * asks for device info straight away, and any write failure calls close_port, which disables the
 * device controls again. Status text goes through ShowMessage, which shares the static timer_info,
 * so only the latest message is cleared automatically.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.Windows.Forms;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace OBNERO
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Sets lang_type (0 for a Russian UI culture, 1 otherwise) before any text is chosen. It
        /// presets the combo boxes, lists firmware files and serial ports, and wires the message
        /// timer. It starts with every device and BLE control disabled, so nothing can send before
        /// a port is open.
        /// </summary>
        public Form1()
        {
            // Must run first: the designer code creates every control used below, and touching
            // them earlier would throw NullReferenceException.
            InitializeComponent();

            // Русский интерфейс только для русской культуры
            lang_type = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru" ? 0 : 1;

            // Index 0 selects each combo box's first entry; a combo box with no items would throw
            // ArgumentOutOfRangeException here.
            uiCAN1Type.SelectedIndex = 0;
            uiCAN2Type.SelectedIndex = 0;
            uiBaudrate.SelectedIndex = 0;
            uiBaudrate2.SelectedIndex = 0;
            comboBoxScannerSpeedBus1.SelectedIndex = 0;
            comboBoxScannerSpeedBus2.SelectedIndex = 0;

            // Файлы прошивки из папки программы
            comboBoxFWFile.Items.Add(lang_type == 0 ? "Выберите файл прошивки" : "Select firmware file");
            // The prompt string added just above sits at index 0, so real files start at index 1,
            // and UpdateFWBtn_Click tests SelectedIndex > 0 to tell a real choice. Only the
            // program folder itself is searched, and full paths are stored, .bin files listed
            // before .dfu files.
            comboBoxFWFile.Items.AddRange(Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.bin"));
            comboBoxFWFile.Items.AddRange(Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dfu"));
            comboBoxFWFile.SelectedIndex = 0;

            // Calls the drop-down handler directly to fill the port list at startup; the handler
            // ignores its arguments, so nulls are fine.
            comboBoxPort_DropDown(null, null);

            // timer_info is static (the static tick handler uses it), so removing before adding
            // keeps exactly one subscription even if another Form1 is constructed.
            timer_info.Tick -= timer_info_Tick;
            timer_info.Tick += timer_info_Tick;
            timer_log.Start();

            // ButtonsTurnTo has no thread check, but the constructor runs on the UI thread, so
            // calling it directly is fine here.
            ButtonsTurnTo(false);
            BLEElementsTurnTo(false);
        }

        /// <summary>
        /// When called from a worker thread (get_macros runs inside test_proc), Invoke re-enters
        /// this method on the UI thread, where InvokeRequired is false, and blocks the caller until
        /// the text comes back.
        /// </summary>
        private String getTextBoxString(TextBox tbox)
        {
            if (tbox.InvokeRequired)
                return (String)tbox.Invoke(new getTextBoxStringDelegate(getTextBoxString), new object[] { tbox });
            return tbox.Text;
        }

        /// <summary>
        /// Same synchronous marshaling as getTextBoxString, for the masked hex payload fields read
        /// by get_macros and the shift buttons.
        /// </summary>
        private String getMaskedTextBoxString(MaskedTextBox mtb)
        {
            if (mtb.InvokeRequired)
                return (String)mtb.Invoke(new getMaskedTextBoxStringDelegate(getMaskedTextBoxString), new object[] { mtb });
            return mtb.Text;
        }

        /// <summary>
        /// Uses BeginInvoke, so a worker thread does not wait and the text changes later; posted
        /// updates run in the order they were queued.
        /// </summary>
        private void setTextBoxString(TextBox tbox, String str)
        {
            if (tbox.InvokeRequired)
                tbox.BeginInvoke(new setTextBoxStringDelegate(setTextBoxString), new object[] { tbox, str });
            else
                tbox.Text = str;
        }

        /// <summary>
        /// Asynchronous like setTextBoxString: on a worker thread it returns before the label
        /// changes.
        /// </summary>
        private void setLabelString(Label lbl, String str)
        {
            if (lbl.InvokeRequired)
                lbl.BeginInvoke(new setLabelStringDelegate(setLabelString), new object[] { lbl, str });
            else
                lbl.Text = str;
        }

        /// <summary>
        /// Appends at the end of the list; send_frame logs every written frame here, and
        /// button3_Click_1 clears the list.
        /// </summary>
        private void insertListBoxItem(ListBox lbox, String str)
        {
            if (lbox.InvokeRequired)
                lbox.BeginInvoke(new insertListBoxItemDelegate(insertListBoxItem), new object[] { lbox, str });
            else
                lbox.Items.Add(str);
        }

        /// <summary>
        /// Asynchronous from worker threads, so Checked may still hold its old value right after
        /// the call returns.
        /// </summary>
        private void setCheckBox(CheckBox cbox, Boolean state)
        {
            if (cbox.InvokeRequired)
                cbox.BeginInvoke(new setCheckBoxDelegate(setCheckBox), new object[] { cbox, state });
            else
                cbox.Checked = state;
        }

        /// <summary>
        /// Returns the OR of the Flag values of the checked items, read synchronously on the UI
        /// thread. For example, checked flags 0x1 and 0x4 give 0x5, and no checked items give 0.
        /// Every checked item must be a FlagDisplayItem, or the foreach cast throws
        /// InvalidCastException.
        /// </summary>
        private UInt64 GetBitmask(CheckedListBox listBox)
        {
            if (listBox.InvokeRequired)
                return (UInt64)listBox.Invoke(new GetBitmaskDelegate(GetBitmask), new object[] { listBox });
            UInt64 bitmask = 0;
            foreach (FlagDisplayItem item in listBox.CheckedItems)
                bitmask |= (UInt64)item.Flag;
            return bitmask;
        }

        /// <summary>
        /// The reverse of GetBitmask: each item is checked only if every bit of its flag is set in
        /// bitmask. From a worker thread it queues the work and returns at once, so the boxes
        /// update later.
        /// </summary>
        private void SetBitmask(CheckedListBox listBox, UInt64 bitmask)
        {
            if (listBox.InvokeRequired)
            {
                listBox.BeginInvoke(new SetBitmaskDelegate(SetBitmask), new object[] { listBox, bitmask });
                return;
            }
            // Двухбитные флаги отмечаются только когда установлены оба бита
            for (int i = 0; i < listBox.Items.Count; i++)
            {
                UInt64 flag = (UInt64)((FlagDisplayItem)listBox.Items[i]).Flag;
                // Example: flag 0x3 with bitmask 0x1 gives 0x1 != 0x3, so the item is unchecked; a
                // bitmask of 0x7 checks it. A flag of 0 would always be checked, which Form1_Load
                // avoids by skipping zero.
                listBox.SetItemChecked(i, (bitmask & flag) == flag);
            }
        }

        /// <summary>
        /// Shows text on a label and clears it after the given number of seconds. Every call shares
        /// timer_info, so a newer call retargets the timer and restarts the countdown; the earlier
        /// label keeps its text and is no longer cleared. All callers here pass 5, giving a 5000 ms
        /// interval.
        /// </summary>
        private void ShowMessage(Label label, string text, int seconds)
        {
            if (label.InvokeRequired)
            {
                label.BeginInvoke(new Action<Label, string, int>(ShowMessage), new object[] { label, text, seconds });
                return;
            }
            label.Text = text;
            // Stopping before changing Interval and restarting makes the countdown begin again at
            // full length rather than finishing an older one.
            timer_info.Stop();
            // Tag records which label to clear, since the static tick handler has no other link to
            // it.
            timer_info.Tag = label;
            timer_info.Interval = seconds * 1000;
            timer_info.Start();
        }

        /// <summary>
        /// Fires once per ShowMessage call: it stops the timer, then blanks the label stored in
        /// Tag. Tag must already hold a Label, which only ShowMessage sets.
        /// </summary>
        static void timer_info_Tick(object sender, EventArgs e)
        {
            timer_info.Stop();
            ((Label)timer_info.Tag).Text = "";
        }

        /// <summary>
        /// Every command carries a 4-byte payload from BitConverter in machine byte order,
        /// little-endian on usual Windows hosts. For example, value 255 becomes FF-00-00-00.
        /// </summary>
        private void send_command(commands cmd, int value)
        {
            send_frame(cmd, BitConverter.GetBytes(value));
        }

        /// <summary>
        /// Builds the frame (0xDC, network address, command, payload length, payload, crc),
        /// writes it and logs it in listBox1.
        /// </summary>
        private void send_frame(commands cmd, byte[] payload)
        {
            List<byte> send_buffer = new List<byte>();
            send_buffer.Add(0xDC); // ID Device: 220
            // The (byte) cast keeps only the low 8 bits of net_addr.
            send_buffer.Add((byte)device_info.net_addr);
            send_buffer.Add((byte)cmd);
            // The length is one byte, so payloads must stay under 256 bytes for it to match what
            // follows.
            send_buffer.Add((byte)payload.Length);
            send_buffer.AddRange(payload);
            // The CRC covers the marker, address, command, length and payload, and is appended
            // last. For send_command that is 4 header bytes plus 4 payload bytes: the CRC runs
            // over 8 bytes and the frame is 9 bytes long. Count is cast to byte, so the frame
            // before the CRC must be at most 255 bytes.
            send_buffer.Add(crc_calc(send_buffer.ToArray(), (byte)send_buffer.Count));
            try
            {
                // The log line comes after Write inside the try, so only frames that were written
                // get a TX entry; a failed write goes to the catch instead.
                serialPort1.Write(send_buffer.ToArray(), 0, send_buffer.Count);
                insertListBoxItem(listBox1, "TX: " + BitConverter.ToString(send_buffer.ToArray()));
            }
            catch
            {
                // A failed write (port removed or already closed) shuts the port and disables the
                // controls through close_port.
                close_port();
            }
        }

        /// <summary>
        /// Close errors are only printed to the console, so the control-disabling steps below still
        /// run. close_port can be reached from the test_proc worker through a failed write.
        /// </summary>
        private void close_port()
        {
            try
            {
                serialPort1.Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
            // ButtonsTurnTo has no thread check of its own, so it is posted to the UI thread here;
            // BLEElementsTurnTo marshals itself.
            if (InvokeRequired)
                BeginInvoke(new Action<bool>(ButtonsTurnTo), new object[] { false });
            else
                ButtonsTurnTo(false);
            BLEElementsTurnTo(false);
        }

        /// <summary>
        /// Refills the list each time it opens: Clear then AddRange drops ports that have
        /// disappeared and shows newly attached ones.
        /// </summary>
        private void comboBoxPort_DropDown(object sender, EventArgs e)
        {
            comboBoxPort.Items.Clear();
            comboBoxPort.Items.AddRange(SerialPort.GetPortNames());
        }

        /// <summary>
        /// Toggles the connection. With the port open it closes it; otherwise it opens the port
        /// named in comboBoxPort and requests device info.
        /// </summary>
        private void ButtonOpenPort_Click(object sender, EventArgs e)
        {
            if (serialPort1.IsOpen)
            {
                // Clears the waitserialportcount value that UpdateFWBtn_Click sets to 1 for device
                // type 188.
                waitserialportcount = 0;
                close_port();
                return;
            }
            try
            {
                // An empty port name makes the PortName setter throw ArgumentException, and a port
                // in use makes Open throw; both end in the catch message.
                serialPort1.PortName = comboBoxPort.Text;
                serialPort1.Open();
                // Sent right after Open so the device answers with its info as soon as the
                // connection exists.
                send_command(commands.CMD_GET_INFO, 0);
            }
            catch (Exception ex)
            {
                ShowMessage(labelInfo, (lang_type == 0 ? "Ошибка открытия порта: " : "Port open error: ") + ex.Message, 5);
            }
        }

        /// <summary>
        /// Reads the twenty ID/payload rows as hex with invariant culture and returns a bitmask in
        /// which bit i is set only when both fields of row i+1 parse. For example, valid rows 1 and
        /// 3 give 0b101 = 5, and all-empty rows give 0. Both arrays must hold at least 20 elements.
        /// A failed ID parse writes 0 to macro_id[i] and skips the payload, so macro_msg[i] keeps
        /// its earlier value. The text must not carry a 0x prefix. Hex parsing into Int32 wraps:
        /// FFFFFFFF becomes -1.
        /// </summary>
        private int get_macros(int[] macro_id, ulong[] macro_msg)
        {
            // Starts at 0, so a row that fails to parse stays off.
            int macro_valid = 0x000000;

            // Row 1 maps to bit 0; each following block moves one row and one bit further, up to
            // row 20 at bit 19.
            if (Int32.TryParse(getTextBoxString(textBoxID1), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out macro_id[0]))
                if (UInt64.TryParse(getMaskedTextBoxString(maskedTextBox1), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out macro_msg[0]))
                    macro_valid |= (1 << 0);

            if (Int32.TryParse(getTextBoxString(textBoxID2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out macro_id[1]))
                if (UInt64.TryParse(getMaskedTextBoxString(maskedTextBox2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out macro_msg[1]))
                    macro_valid |= (1 << 1);

            if (Int32.TryParse(getTextBoxString(textBoxID3), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out macro_id[2]))
                if (UInt64.TryParse(getMaskedTextBoxString(maskedTextBox3), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out macro_msg[2]))
                    macro_valid |= (1 << 2);

            if (Int32.TryParse(getTextBoxString(textBoxID4), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out macro_id[3]))
                if (UInt64.TryParse(getMaskedTextBoxString(maskedTextBox4), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out macro_msg[3]))
                    macro_valid |= (1 << 3);

            if (Int32.TryParse(getTextBoxString(textBoxID5), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out macro_id[4]))
                if (UInt64.TryParse(getMaskedTextBoxString(maskedTextBox5), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out macro_msg[4]))
                    macro_valid |= (1 << 4);

            if (Int32.TryParse(getTextBoxString(textBoxID6), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out macro_id[5]))
                if (UInt64.TryParse(getMaskedTextBoxString(maskedTextBox6), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out macro_msg[5]))
                    macro_valid |= (1 << 5);

            if (Int32.TryParse(getTextBoxString(textBoxID7), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out macro_id[6]))
                if (UInt64.TryParse(getMaskedTextBoxString(maskedTextBox7), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out macro_msg[6]))
                    macro_valid |= (1 << 6);

            if (Int32.TryParse(getTextBoxString(textBoxID8), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out macro_id[7]))
                if (UInt64.TryParse(getMaskedTextBoxString(maskedTextBox8), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out macro_msg[7]))
                    macro_valid |= (1 << 7);

            if (Int32.TryParse(getTextBoxString(textBoxID9), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out macro_id[8]))
                if (UInt64.TryParse(getMaskedTextBoxString(maskedTextBox9), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out macro_msg[8]))
                    macro_valid |= (1 << 8);

            if (Int32.TryParse(getTextBoxString(textBoxID10), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out macro_id[9]))
                if (UInt64.TryParse(getMaskedTextBoxString(maskedTextBox10), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out macro_msg[9]))
                    macro_valid |= (1 << 9);

            if (Int32.TryParse(getTextBoxString(textBoxID11), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out macro_id[10]))
                if (UInt64.TryParse(getMaskedTextBoxString(maskedTextBox11), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out macro_msg[10]))
                    macro_valid |= (1 << 10);

            if (Int32.TryParse(getTextBoxString(textBoxID12), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out macro_id[11]))
                if (UInt64.TryParse(getMaskedTextBoxString(maskedTextBox12), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out macro_msg[11]))
                    macro_valid |= (1 << 11);

            if (Int32.TryParse(getTextBoxString(textBoxID13), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out macro_id[12]))
                if (UInt64.TryParse(getMaskedTextBoxString(maskedTextBox13), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out macro_msg[12]))
                    macro_valid |= (1 << 12);

            if (Int32.TryParse(getTextBoxString(textBoxID14), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out macro_id[13]))
                if (UInt64.TryParse(getMaskedTextBoxString(maskedTextBox14), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out macro_msg[13]))
                    macro_valid |= (1 << 13);

            if (Int32.TryParse(getTextBoxString(textBoxID15), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out macro_id[14]))
                if (UInt64.TryParse(getMaskedTextBoxString(maskedTextBox15), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out macro_msg[14]))
                    macro_valid |= (1 << 14);

            if (Int32.TryParse(getTextBoxString(textBoxID16), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out macro_id[15]))
                if (UInt64.TryParse(getMaskedTextBoxString(maskedTextBox16), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out macro_msg[15]))
                    macro_valid |= (1 << 15);

            if (Int32.TryParse(getTextBoxString(textBoxID17), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out macro_id[16]))
                if (UInt64.TryParse(getMaskedTextBoxString(maskedTextBox17), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out macro_msg[16]))
                    macro_valid |= (1 << 16);

            if (Int32.TryParse(getTextBoxString(textBoxID18), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out macro_id[17]))
                if (UInt64.TryParse(getMaskedTextBoxString(maskedTextBox18), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out macro_msg[17]))
                    macro_valid |= (1 << 17);

            if (Int32.TryParse(getTextBoxString(textBoxID19), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out macro_id[18]))
                if (UInt64.TryParse(getMaskedTextBoxString(maskedTextBox19), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out macro_msg[18]))
                    macro_valid |= (1 << 18);

            if (Int32.TryParse(getTextBoxString(textBoxID20), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out macro_id[19]))
                if (UInt64.TryParse(getMaskedTextBoxString(maskedTextBox20), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out macro_msg[19]))
                    macro_valid |= (1 << 19);

            // Bits 20 and up are always 0.
            return macro_valid;
        }

        /// <summary>
        /// Written to run on a worker thread: obj must be a SniffArgs. Each pass requests data and
        /// re-reads the rows, so edits take effect on the next pass. It then sends speed command 33
        /// and rows 1–10 for bus 1, and speed command 33 and rows 11 onward for bus 2, with short
        /// sleeps between frames.
        /// </summary>
        private void test_proc(Object obj)
        {
            // Allocated once per run and refilled by get_macros on every pass.
            int[] macro_id = new int[MaxMessages];
            ulong[] macro_msg = new ulong[MaxMessages];
            List<byte> send_buffer = new List<byte>();

            // A non-SniffArgs argument throws InvalidCastException here, before any frame is sent.
            SniffArgs args = (SniffArgs)obj;

            // The decrement happens once, before the loop, and the tests below compare with 1. So
            // an incoming extid value of 2 sets the extended-ID bit (2 - 1 = 1), while 1 becomes 0
            // and leaves it clear.
            args.extid1--;
            args.extid2--;

            // Delays the first frame by 50 ms after the thread starts.
            Thread.Sleep(50);
            // test_proc_on is checked only at the top, so clearing it ends the loop after the
            // current pass. A pass sleeps at least 35 ms (25 + 10), plus 10 ms per row sent.
            while (test_proc_on)
            {
                // This request goes through send_frame, using device_info.net_addr and the TX log.
                // The frames built below use args.net_addr, are written straight to the port and
                // are not logged.
                send_command(commands.CMD_GET_DATA, 0);
                int macro_valid = get_macros(macro_id, macro_msg);

                // Speed frame: 0xDC, address, 33, length 4, then speed1 / 1000 twice as Int16. For
                // example, 500000 becomes 500 = 0x01F4, sent as F4-01-F4-01. Integer division
                // drops any remainder below 1000.
                send_buffer.Clear();
                send_buffer.Add(0xDC); // ID Device: 220
                send_buffer.Add(args.net_addr);
                send_buffer.Add(33);
                send_buffer.Add(4);
                send_buffer.AddRange(BitConverter.GetBytes((Int16)(args.speed1 / 1000)));
                send_buffer.AddRange(BitConverter.GetBytes((Int16)(args.speed1 / 1000)));
                // 8 = 4 header bytes + 4 payload bytes; with the CRC the frame is 9 bytes,
                // matching the Write count.
                send_buffer.Add(crc_calc(send_buffer.ToArray(), 8));

                try
                {
                    serialPort1.Write(send_buffer.ToArray(), 0, 9);
                    // Waits 25 ms after the speed frame before the row frames follow.
                    Thread.Sleep(25);
                }
                catch
                {
                    close_port();
                }

                // Rows 1–10 (bits 0–9) go to bus 1.
                for (int i = 0; i < 10; i++)
                {
                    if (((macro_valid >> i) & 1) == 1)
                    {
                        // Only positive IDs are sent, so ID 0 and any ID typed as 80000000 or
                        // above (negative after parsing) are skipped.
                        if (macro_id[i] > 0)
                        {
                            send_buffer.Clear();
                            send_buffer.Add(0xDC); // ID Device: 220
                            send_buffer.Add(args.net_addr);
                            send_buffer.Add(35); // CAN_TX
                            // 12 payload bytes = 4 ID bytes + 8 data bytes.
                            send_buffer.Add(12);

                            // Sets bit 29 when extid1 is 1 and leaves bit 30 clear, which
                            // separates bus 1 frames from the bus 2 frames below. Example: ID
                            // 0x123 with the extended bit becomes 0x20000123. get_macros re-parses
                            // the ID on the next pass, so the OR does not pile up.
                            macro_id[i] |= 0 | ((args.extid1 == 1) ? 1 : 0) << 29;

                            send_buffer.AddRange(BitConverter.GetBytes(macro_id[i]));
                            // On a little-endian host the 8 data bytes go out in reverse of the
                            // typed order: 1122334455667788 is sent as 88-77-66-55-44-33-22-11.
                            send_buffer.AddRange(BitConverter.GetBytes(macro_msg[i]));
                            // 16 = 4 header bytes + 12 payload bytes; the frame is 17 bytes with
                            // the CRC.
                            send_buffer.Add(crc_calc(send_buffer.ToArray(), 16));
                            try
                            {
                                // A failed write calls close_port, but the loop keeps running
                                // while test_proc_on is true, and later writes fail the same way.
                                serialPort1.Write(send_buffer.ToArray(), 0, 17); // Send Message
                                Thread.Sleep(10);
                            }
                            catch
                            {
                                close_port();
                            }
                        }
                    }
                }

                // Same speed frame layout as for bus 1, carrying speed2 / 1000.
                send_buffer.Clear();
                send_buffer.Add(0xDC); // ID Device: 220
                send_buffer.Add(args.net_addr);
                send_buffer.Add(33);
                send_buffer.Add(4);
                send_buffer.AddRange(BitConverter.GetBytes((Int16)(args.speed2 / 1000)));
                send_buffer.AddRange(BitConverter.GetBytes((Int16)(args.speed2 / 1000)));
                send_buffer.Add(crc_calc(send_buffer.ToArray(), 8));
                try
                {
                    serialPort1.Write(send_buffer.ToArray(), 0, 9);
                    Thread.Sleep(10);
                }
                catch
                {
                    close_port();
                }

                // Rows 11 onward (bits 10 up) go to bus 2; get_macros only sets bits up to 19.
                for (int i = 10; i < MaxMessages; i++)
                {
                    if (((macro_valid >> i) & 1) == 1)
                    {
                        if (macro_id[i] > 0)
                        {
                            send_buffer.Clear();
                            send_buffer.Add(0xDC); // ID Device: 220
                            send_buffer.Add(args.net_addr);
                            send_buffer.Add(35); // CAN_TX
                            send_buffer.Add(12);

                            // Bit 30 marks bus 2 and bit 29 the extended ID. Example: 0x123
                            // becomes 0x60000123 with extid2 equal to 1, or 0x40000123 without it.
                            macro_id[i] |= 1 << 30 | ((args.extid2 == 1) ? 1 : 0) << 29;

                            send_buffer.AddRange(BitConverter.GetBytes(macro_id[i]));
                            send_buffer.AddRange(BitConverter.GetBytes(macro_msg[i]));
                            send_buffer.Add(crc_calc(send_buffer.ToArray(), 16));
                            try
                            {
                                serialPort1.Write(send_buffer.ToArray(), 0, 17); // Send Message
                                Thread.Sleep(10);
                            }
                            catch
                            {
                                close_port();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Enables or disables the device controls. It has no thread check, so it must run on the
        /// UI thread, and close_port posts it there. The scanner speed combo boxes are also
        /// switched by ScannerElementsTurnTo, so whichever of the two runs last decides their
        /// state.
        /// </summary>
        private void ButtonsTurnTo(bool state)
        {
            ButtonUpdateFW.Enabled = state;
            ButtonStartSniff.Enabled = state;
            ButtonStartTest.Enabled = state;
            comboBoxScannerSpeedBus1.Enabled = state;
            comboBoxScannerSpeedBus2.Enabled = state;

            ButtonSaveSettings.Enabled = state;
            ButtonReadSettings.Enabled = state;
            ButtonUpdateFW.Enabled = state;
            TextBoxDevType.Enabled = state;
            TextBoxSerialNum.Enabled = state;
            TextBoxProductDate.Enabled = state;
            TextBoxNetAddr.Enabled = state;
            TextBoxProgNum.Enabled = state;
            TextBoxFW.Enabled = state;
        }

        /// <summary>
        /// Marshals synchronously with Invoke, so a worker caller waits until the BLE controls are
        /// switched.
        /// </summary>
        private void BLEElementsTurnTo(bool state)
        {
            if (InvokeRequired)
            {
                Invoke(new Action<bool>(BLEElementsTurnTo), new object[] { state });
                return;
            }
            checkBoxEnableBLE.Enabled = state;
            buttonSaveBLE.Enabled = state;
            buttonReadBLE.Enabled = state;
            textBoxIntervalBLE.Enabled = state;
            textBoxNameBLE.Enabled = state;
            textBoxMAC.Enabled = state;
            checkedListBox1.Enabled = state;
        }

        /// <summary>
        /// Synchronous UI-thread marshaling like BLEElementsTurnTo, for the scanner controls.
        /// </summary>
        private void ScannerElementsTurnTo(bool state)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<bool>(ScannerElementsTurnTo), new object[] { state });
                return;
            }

            ButtonScannerClearLog.Enabled = state;
            ButtonScannerSaveLog.Enabled = state;
            ButtonScannerSendLog.Enabled = state;
            ButtonScannerModeOn.Enabled = state;
            ButtonScannerModeOff.Enabled = state;
            ButtonScannerStart.Enabled = state;
            comboBoxScannerSpeedBus1.Enabled = state;
            comboBoxScannerSpeedBus2.Enabled = state;
        }

        /// <summary>
        /// Shows or hides the diagnostic controls. Hiding also removes tabPage2, and passing true
        /// does not add it back here. There is no thread check, so it must run on the UI thread.
        /// </summary>
        private void AdvancedTurnTo(bool state)
        {
            listBox1.Visible = state;
            button2.Visible = state;
            button3.Visible = state;
            checkBoxRAW.Visible = state;
            checkBox48.Visible = state;
            button115200.Visible = state;
            button19200.Visible = state;
            buttonRestart.Visible = state;
            buttonTestBus.Visible = state;
            labelTestBus.Visible = state;

            if (!state)
            {
                tabControl1.TabPages.Remove(tabPage2);
            }

        }

        /// <summary>
        /// Starts a firmware update. In the default branch the port must be open and a listed file
        /// chosen. The whole file is loaded into update_fw.fileData, progressBar1.Maximum is set to
        /// its size in bytes, update_fw.process is set and timer3 is started at 100 ms. Any
        /// exception resets those three values and re-enables the button.
        /// </summary>
        void UpdateFWBtn_Click(object sender, EventArgs e)
        {
            // Device type 188 takes a separate path. It sends the update command first, then only
            // shows where the file should go, and the copy itself is left to the state set in
            // evrovia_update_process and waitserialportcount.
            switch (device_info.dev_type)
            {
                case 188:
                    {
                        // The update command goes out before the file check, so the device is told
                        // to update even when no file is found.
                        send_command(commands.CMD_UPDATE_FW, 0);
                        flag_to_close_serial = true;
                        // Reads the combo box Text, unlike the default branch, which uses
                        // SelectedIndex. The placeholder text is not an existing file, so it falls
                        // through to the manual-copy message.
                        sourceFilePath = comboBoxFWFile.Text;
                        if (File.Exists(sourceFilePath))
                        {
                            evrovia_update_process = 1;
                            waitserialportcount = 1;
                            ShowMessage(labelInfo, lang_type == 0 ? "Ожидание раздела " + targetVolumeLabel + " для автоматического копирования файла прошивки " + sourceFilePath
                                : "Waiting for the " + targetVolumeLabel + " partition to automatically copy the firmware file " + sourceFilePath, 5);
                        }
                        else
                        {
                            ShowMessage(labelInfo, lang_type == 0 ? "Скопируйте файл прошивки на диск " + targetVolumeLabel
                                    : "Copy the firmware file to disk " + targetVolumeLabel, 5);
                            waitserialportcount = 1;
                        }
                        break;
                    }
                default:
                    {
                        try
                        {
                            // With the port closed nothing happens and no message is shown.
                            if (serialPort1.IsOpen)
                            {
                                // Index 0 is the prompt entry added in the constructor.
                                if (comboBoxFWFile.SelectedIndex > 0)
                                {
                                    string filePath = comboBoxFWFile.Items[comboBoxFWFile.SelectedIndex].ToString();
                                    FileInfo fi = new FileInfo(filePath);
                                    string dfu_file = fi.FullName;

                                    // ReadAllBytes loads the whole file at once; a missing or
                                    // locked file throws into the catch below.
                                    update_fw.fileData = System.IO.File.ReadAllBytes(dfu_file);
                                    update_fw.fw_size = update_fw.fileData.Length;
                                    // The maximum is a byte count, so the progress value has to
                                    // advance in bytes too.
                                    progressBar1.Maximum = update_fw.fw_size;
                                    ShowMessage(labelInfo, lang_type == 0 ? "Файл прошивки успешно прочитан. Размер файла: " + Convert.ToString(update_fw.fw_size) + " байт"
                                        : "The firmware file was successfully read. File size: " + Convert.ToString(update_fw.fw_size) + " byte", 5);
                                    update_fw.process = true;
                                    ButtonUpdateFW.Enabled = false;
                                    timer3.Interval = 100;
                                    timer3.Enabled = true;
                                }
                                else
                                    ShowMessage(labelInfo, lang_type == 0 ? "Выберите файл прошивки" : "Select firmware file", 5);

                            }
                        }
                        catch (Exception ex)
                        {
                            // Returns to the idle state so the user can pick another file and
                            // retry.
                            update_fw.process = false;
                            ButtonUpdateFW.Enabled = true;
                            timer3.Enabled = false;
                            ShowMessage(labelInfo, lang_type == 0 ? "Произошла ошибка при чтении файла: " + ex.Message : "An error occurred while reading the file: " + ex.Message, 5);
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Only digits and control characters (such as Backspace) get through; Enter is a control
        /// character, so it also passes and triggers the save button. Pasted text does not raise
        /// KeyPress and is not filtered.
        /// </summary>
        private void TextBoxProgNum_KeyPress(object sender, KeyPressEventArgs e)
        {
            e.Handled = !Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar);

            if (e.KeyChar == (char)Keys.Return)
            {
                ButtonSaveSettings.PerformClick();
            }
        }

        /// <summary>
        /// Same digit filter and Enter-to-save behavior as TextBoxProgNum_KeyPress.
        /// </summary>
        private void TextBoxNetAddr_KeyPress(object sender, KeyPressEventArgs e)
        {
            e.Handled = !Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar);

            if (e.KeyChar == (char)Keys.Return)
            {
                ButtonSaveSettings.PerformClick();
            }
        }

        /// <summary>
        /// Asks for device info with value 0; the reply is not handled here.
        /// </summary>
        private void ButtonGetAll_Click(object sender, EventArgs e)
        {
            send_command(commands.CMD_GET_INFO, 0);
        }

        /// <summary>
        /// Bitwise CRC-8 over the first number_of_bytes_to_read bytes, least significant bit first,
        /// starting from 0. That count must not exceed data_in.Length, and a count of 0 returns 0.
        /// </summary>
        private byte crc_calc(byte[] data_in, byte number_of_bytes_to_read)
        {
            byte i = 0;
            byte crc = 0;

            for (i = 0; i < (number_of_bytes_to_read); i++)
            {
                byte bits_left;
                byte Data;
                byte LastBit;

                Data = data_in[i];

                for (bits_left = 8; bits_left > 0; bits_left--)
                {
                    // The three steps on LastBit together equal crc = (crc >> 1) ^ 0x8C when the
                    // bit is 1, and a plain right shift otherwise. Traced for the single byte
                    // 0x01: 0x8C, 0x46, 0x23, 0x9D, 0xC2, 0x61, 0xBC, 0x5E, so crc_calc of {0x01}
                    // is 0x5E.
                    LastBit = (byte)((crc ^ Data) & 0x01);

                    if (LastBit == 1)
                        crc = (byte)(crc ^ 0x18);

                    crc = (byte)((crc >> 1) & 0x7F);

                    if (LastBit == 1)
                        crc = (byte)(crc | 0x80);

                    Data >>= 1;
                }
            }
            return crc;
        }

        /// <summary>
        /// Accepts decimal 1 to 254 only. A parse failure and an out-of-range value show the same
        /// message, so 0, 255 and non-numbers are all rejected. Int32.TryParse allows surrounding
        /// spaces and a sign, so " 12" passes as 12. The accepted address is sent as a 4-byte
        /// command value.
        /// </summary>
        private void ButtonSetNetAddr_Click(object sender, EventArgs e)
        {
            int na;
            if (Int32.TryParse(TextBoxNetAddr.Text, out na))
                if ((na < 1) || (na >= 255))
                    ShowMessage(labelInfo, lang_type == 0 ? "Недопустимое значение адреса [1..254]" : "Invalid address value [1..254]", 5);
                else
                {
                    na = Convert.ToInt32(TextBoxNetAddr.Text, 10);
                    send_command(commands.CMD_SET_NET_ADDR, na);
                }
            else
                ShowMessage(labelInfo, lang_type == 0 ? "Недопустимое значение адреса [1..254]" : "Invalid address value [1..254]", 5);
        }

        /// <summary>
        /// Sends the current UTC time as whole seconds since the Unix epoch; the (int) cast drops
        /// the fraction, so 1000.7 seconds becomes 1000.
        /// </summary>
        private void set_product_date()
        {
            int dt;
            DateTime FromDate = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            TimeSpan diff = DateTime.UtcNow.Subtract(FromDate);
            dt = (int)diff.TotalSeconds;

            send_command(commands.CMD_SET_PRODUCT_DATE, dt);
        }

        private void ButtonSetProductDate_Click(object sender, EventArgs e)
        {
            set_product_date();
        }

        /// <summary>
        /// Saves the TX/RX log one item per line. Nothing is written when the list is empty, even
        /// after OK. The default name is built from the local clock.
        /// </summary>
        private void button2_Click_1(object sender, EventArgs e)
        {
            DialogResult result;
            saveFileDialog1.Filter = lang_type == 0 ? "Файл лога (*.log)|*.log|Файл лога (*.txt)|*.txt|Все файлы (*.*)|*.*"
                : "Log file (*.log)|*.log|Log file (*.txt)|*.txt|All files (*.*)|*.*";
            saveFileDialog1.FileName = DateTime.Now.ToString(@"yyyy-MM-dd HH-mm-ss") + "GMT.log";
            result = saveFileDialog1.ShowDialog();
            if ((result == DialogResult.OK) && (listBox1.Items.Count > 0))     // Test result.
            {
                Stream myStream;

                // OpenFile creates or overwrites the chosen file.
                if ((myStream = saveFileDialog1.OpenFile()) != null)
                {
                    StreamWriter w = new StreamWriter(myStream);
                    for (int i = 0; i < listBox1.Items.Count; i++)
                    {
                        w.WriteLine(listBox1.Items[i]);
                    }
                    // The StreamWriter buffers text and only the underlying stream is closed, so
                    // Flush is needed or the end of the log would be lost.
                    w.Flush();
                    myStream.Close();

                    ShowMessage(labelInfo, lang_type == 0 ? "Лог-файл сохранен!" : "Log file saved!", 5);
                }
            }
        }

        /// <summary>
        /// With AutoCheck the box has already toggled by the time Click fires, so flipping it back
        /// makes the box ignore user clicks, while code can still set it through setCheckBox.
        /// </summary>
        private void checkBox_Click_Undo(object sender, EventArgs e)
        {
            if (sender is CheckBox)
                ((CheckBox)sender).Checked = !((CheckBox)sender).Checked;
        }

        /// <summary>
        /// Clears only TextBoxes that are direct children of groupBox2; boxes inside nested
        /// containers keep their text. It uses setTextBoxString, so it can be called from a worker
        /// thread.
        /// </summary>
        private void clear_online_data()
        {
            foreach (Control control in groupBox2.Controls)
            {
                if (control is TextBox)
                {
                    TextBox textBox = (TextBox)control;
                    setTextBoxString(textBox, "");
                }
            }
        }

        private void button4_Click(object sender, EventArgs e)
        {
            clear_online_data();
        }

        /// <summary>
        /// Empties the log that send_frame fills and button2_Click_1 saves.
        /// </summary>
        private void button3_Click_1(object sender, EventArgs e)
        {
            listBox1.Items.Clear();
        }

        /// <summary>
        /// WS_EX_COMPOSITED makes Windows paint the form and its child controls bottom to top in
        /// one double-buffered pass, which cuts flicker when many controls change at once.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams handleParam = base.CreateParams;
                handleParam.ExStyle |= 0x02000000;   // WS_EX_COMPOSITED       
                return handleParam;
            }
        }

        private void button5_Click(object sender, EventArgs e)
        {
            send_command(commands.CMD_GET_DATA, 0);
        }

        private void ButtonRs485Mode_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// An empty serial number makes Clipboard.SetText throw ArgumentNullException.
        /// </summary>
        private void button6_Click(object sender, EventArgs e)
        {
            Clipboard.SetText(TextBoxSerialNum.Text);
        }

        /// <summary>
        /// Shifts row 1's 64-bit payload one bit left; the top bit is lost and a 0 enters at the
        /// bottom. The result is written back as 16 uppercase hex digits, for example
        /// 8000000000000001 becomes 0000000000000002. Text that does not parse leaves the field
        /// unchanged.
        /// </summary>
        private void button6_Click_1(object sender, EventArgs e)
        {
            ulong frame1;
            if (UInt64.TryParse(getMaskedTextBoxString(maskedTextBox1), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out frame1))
            {
                frame1 <<= 1;
                maskedTextBox1.Text = frame1.ToString("X16");
            }
        }

        /// <summary>
        /// Same one-bit left shift for row 2's payload.
        /// </summary>
        private void button9_Click(object sender, EventArgs e)
        {
            ulong frame1;
            if (UInt64.TryParse(getMaskedTextBoxString(maskedTextBox2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out frame1))
            {
                frame1 <<= 1;
                maskedTextBox2.Text = frame1.ToString("X16");
            }
        }

        /// <summary>
        /// Same one-bit left shift for row 3's payload.
        /// </summary>
        private void button11_Click(object sender, EventArgs e)
        {
            ulong frame1;
            if (UInt64.TryParse(getMaskedTextBoxString(maskedTextBox3), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out frame1))
            {
                frame1 <<= 1;
                maskedTextBox3.Text = frame1.ToString("X16");
            }
        }

        /// <summary>
        /// Same one-bit left shift for row 4's payload.
        /// </summary>
        private void button13_Click(object sender, EventArgs e)
        {
            ulong frame1;
            if (UInt64.TryParse(getMaskedTextBoxString(maskedTextBox4), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out frame1))
            {
                frame1 <<= 1;
                maskedTextBox4.Text = frame1.ToString("X16");
            }
        }

        /// <summary>
        /// Same one-bit left shift for row 5's payload.
        /// </summary>
        private void button15_Click(object sender, EventArgs e)
        {
            ulong frame1;
            if (UInt64.TryParse(getMaskedTextBoxString(maskedTextBox5), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out frame1))
            {
                frame1 <<= 1;
                maskedTextBox5.Text = frame1.ToString("X16");
            }
        }

        /// <summary>
        /// Shifts row 1's payload one bit right; the lowest bit is lost and a 0 enters at the top,
        /// for example 0000000000000003 becomes 0000000000000001.
        /// </summary>
        private void button7_Click(object sender, EventArgs e)
        {
            ulong frame1;
            if (UInt64.TryParse(getMaskedTextBoxString(maskedTextBox1), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out frame1))
            {
                frame1 >>= 1;
                maskedTextBox1.Text = frame1.ToString("X16");
            }
        }

        /// <summary>
        /// Same one-bit right shift for row 2's payload.
        /// </summary>
        private void button8_Click(object sender, EventArgs e)
        {
            ulong frame1;
            if (UInt64.TryParse(getMaskedTextBoxString(maskedTextBox2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out frame1))
            {
                frame1 >>= 1;
                maskedTextBox2.Text = frame1.ToString("X16");
            }
        }

        /// <summary>
        /// Same one-bit right shift for row 3's payload.
        /// </summary>
        private void button10_Click(object sender, EventArgs e)
        {
            ulong frame1;
            if (UInt64.TryParse(getMaskedTextBoxString(maskedTextBox3), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out frame1))
            {
                frame1 >>= 1;
                maskedTextBox3.Text = frame1.ToString("X16");
            }
        }

        /// <summary>
        /// Same one-bit right shift for row 4's payload.
        /// </summary>
        private void button12_Click(object sender, EventArgs e)
        {
            ulong frame1;
            if (UInt64.TryParse(getMaskedTextBoxString(maskedTextBox4), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out frame1))
            {
                frame1 >>= 1;
                maskedTextBox4.Text = frame1.ToString("X16");
            }
        }

        /// <summary>
        /// Same one-bit right shift for row 5's payload.
        /// </summary>
        private void button14_Click(object sender, EventArgs e)
        {
            ulong frame1;
            if (UInt64.TryParse(getMaskedTextBoxString(maskedTextBox5), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out frame1))
            {
                frame1 >>= 1;
                maskedTextBox5.Text = frame1.ToString("X16");
            }
        }

        /// <summary>
        /// One-bit right shift for row 11, the first row test_proc sends on bus 2.
        /// </summary>
        private void button25_Click(object sender, EventArgs e)
        {
            ulong frame1;
            if (UInt64.TryParse(getMaskedTextBoxString(maskedTextBox11), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out frame1))
            {
                frame1 >>= 1;
                maskedTextBox11.Text = frame1.ToString("X16");
            }
        }

        /// <summary>
        /// One-bit right shift for row 12's payload.
        /// </summary>
        private void button24_Click(object sender, EventArgs e)
        {
            ulong frame1;
            if (UInt64.TryParse(getMaskedTextBoxString(maskedTextBox12), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out frame1))
            {
                frame1 >>= 1;
                maskedTextBox12.Text = frame1.ToString("X16");
            }
        }

        /// <summary>
        /// One-bit right shift for row 13's payload.
        /// </summary>
        private void button23_Click(object sender, EventArgs e)
        {
            ulong frame1;
            if (UInt64.TryParse(getMaskedTextBoxString(maskedTextBox13), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out frame1))
            {
                frame1 >>= 1;
                maskedTextBox13.Text = frame1.ToString("X16");
            }
        }

        /// <summary>
        /// One-bit right shift for row 14's payload.
        /// </summary>
        private void button22_Click(object sender, EventArgs e)
        {
            ulong frame1;
            if (UInt64.TryParse(getMaskedTextBoxString(maskedTextBox14), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out frame1))
            {
                frame1 >>= 1;
                maskedTextBox14.Text = frame1.ToString("X16");
            }
        }

        /// <summary>
        /// One-bit right shift for row 15's payload.
        /// </summary>
        private void button21_Click(object sender, EventArgs e)
        {
            ulong frame1;
            if (UInt64.TryParse(getMaskedTextBoxString(maskedTextBox15), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out frame1))
            {
                frame1 >>= 1;
                maskedTextBox15.Text = frame1.ToString("X16");
            }
        }

        /// <summary>
        /// One-bit left shift for row 11's payload.
        /// </summary>
        private void button20_Click(object sender, EventArgs e)
        {
            ulong frame1;
            if (UInt64.TryParse(getMaskedTextBoxString(maskedTextBox11), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out frame1))
            {
                frame1 <<= 1;
                maskedTextBox11.Text = frame1.ToString("X16");
            }
        }

        /// <summary>
        /// One-bit left shift for row 12's payload.
        /// </summary>
        private void button19_Click(object sender, EventArgs e)
        {
            ulong frame1;
            if (UInt64.TryParse(getMaskedTextBoxString(maskedTextBox12), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out frame1))
            {
                frame1 <<= 1;
                maskedTextBox12.Text = frame1.ToString("X16");
            }
        }

        /// <summary>
        /// One-bit left shift for row 13's payload.
        /// </summary>
        private void button18_Click(object sender, EventArgs e)
        {
            ulong frame1;
            if (UInt64.TryParse(getMaskedTextBoxString(maskedTextBox13), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out frame1))
            {
                frame1 <<= 1;
                maskedTextBox13.Text = frame1.ToString("X16");
            }
        }

        /// <summary>
        /// One-bit left shift for row 14's payload.
        /// </summary>
        private void button17_Click(object sender, EventArgs e)
        {
            ulong frame1;
            if (UInt64.TryParse(getMaskedTextBoxString(maskedTextBox14), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out frame1))
            {
                frame1 <<= 1;
                maskedTextBox14.Text = frame1.ToString("X16");
            }
        }

        /// <summary>
        /// One-bit left shift for row 15's payload.
        /// </summary>
        private void button16_Click(object sender, EventArgs e)
        {
            ulong frame1;
            if (UInt64.TryParse(getMaskedTextBoxString(maskedTextBox15), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out frame1))
            {
                frame1 <<= 1;
                maskedTextBox15.Text = frame1.ToString("X16");
            }
        }

        private void ButtonRestart_Click(object sender, EventArgs e)
        {
            send_command(commands.CMD_RESTART, 0);
        }

        /// <summary>
        /// Same command as ButtonGetAll_Click but with value 255, sent as payload FF-00-00-00.
        /// </summary>
        private void ButtonReadSettings_Click(object sender, EventArgs e)
        {
            send_command(commands.CMD_GET_INFO, 255);
        }

        /// <summary>
        /// Sends nothing itself: it sets save_settings_count to 1 and timer1's interval to 200 ms.
        /// Moving focus to button1 fires the edited text box's Leave and Validating events before
        /// anything reads its value.
        /// </summary>
        private void ButtonSaveSettings_Click(object sender, EventArgs e)
        {
            save_settings_count = 1;
            timer1.Interval = 200;
            button1.Focus();
        }

        /// <summary>
        /// Lists each nonzero CanParamFlags member in checkedListBox1 as an unchecked
        /// FlagDisplayItem, using the item order that GetBitmask and SetBitmask walk. It then
        /// starts a repeating 100 ms System.Timers.Timer. That timer raises Elapsed on a
        /// thread-pool thread, so OnTimedEvent runs off the UI thread.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            // Каждый флаг в его числовом значении
            var enumValues = typeof(CanParamFlags)
                .GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                .Select(f => (CanParamFlags)f.GetValue(null))
                .Where(f => f != 0);

            // Public | Static returns only the enum's named members, not its instance value__
            // field, and the Where drops a zero member, which SetBitmask would show as always
            // checked.
            foreach (var flag in enumValues)
            {
                checkedListBox1.Items.Add(new FlagDisplayItem { Flag = flag }, false);
            }

            // Создаём таймер
            timer = new System.Timers.Timer(100);

            // Хэндлим событие Elapsed
            timer.Elapsed += OnTimedEvent;

            // Включаем его
            timer.Enabled = true;
        }
    }
}
