/*
 * Runs the serial link to a module and the window's reactions to it. A periodic handler polls the
 * port and feeds the bytes to receive_bytes, which cuts out frames with a good crc and passes each
 * to parse_frame. parse_frame updates device_info and the controls by command code, and any other
 * command code triggers a fresh CMD_GET_INFO. Two timers run step machines: timer1 writes saved
 * settings one command per tick, and timer3 sends firmware fragments, waiting each time for the
 * answer parse_frame flags in update_fw. Flags set by buttons and by the update
 * (flag_to_close_serial, waitserialportcount) make the periodic handler close the port and reopen
 * it while the module restarts; the rest handles CAN log capture, saving and mailing the log, BLE
 * parameters, and message macros.
 */
using System;
using System.IO;
using System.Xml;
using System.Drawing;
using System.Text;
using System.Linq;
using System.Drawing.Text;
using System.Windows.Forms;
using System.Timers;
using System.IO.Ports;
using System.Text.RegularExpressions;

using System.Globalization;

using System.Net.Mail;
using System.Collections.Generic;

namespace OBNERO
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Each tick does these steps in order: a pending port close, promotion of a close request,
        /// the retry to reopen the port, the copy of the update file to a drive, and finally the
        /// poll for received bytes.
        /// </summary>
        private void OnTimedEvent(object sender, EventArgs e)
        {

            timer_ticks++;


            // A close requested on an earlier tick is carried out here. The flag is cleared before
            // close_port runs, so a close that throws is only logged and not retried on the next
            // tick.
            if (serialportcloseflag)
            {
                serialportcloseflag = false;
                try
                {
                    close_port();

                }
                catch (Exception ee)
                {
                    Console.WriteLine(ee.ToString());
                }
            }

            // A request is turned into serialportcloseflag rather than acted on now, so the real
            // close always happens on a later tick, never in the tick the request is seen.
            if (flag_to_close_serial)
            {
                flag_to_close_serial = false;
                serialportcloseflag = true;
            }

            // Модуль перезагружается: раз в секунду пробуем открыть тот же порт
            if ((waitserialportcount > 0) && !serialportcloseflag && !serialPort1.IsOpen)
            {
                // waitserialportcount is both the 'waiting to reopen' flag (nonzero) and a tick
                // counter. Starting from 1, Open is tried when it reaches 10, 20, 30 and so on,
                // and it keeps rising until an open succeeds. The serialportcloseflag check keeps
                // the reopen from running before the pending close has happened.
                waitserialportcount++;
                if (waitserialportcount % 10 == 0)
                {
                    try
                    {
                        // On success the counter drops to 0, which ends the retries, and
                        // CMD_GET_INFO asks the restarted module for its data. A failed Open is
                        // only logged and waits for the next multiple of ten.
                        serialPort1.Open();
                        waitserialportcount = 0;
                        send_command(commands.CMD_GET_INFO, 0);
                    }
                    catch (Exception ee)
                    {
                        Console.WriteLine(ee.Message);
                    }
                }
            }

            // While evrovia_update_process is 1, every tick looks for a ready drive whose volume
            // label equals targetVolumeLabel and copies sourceFilePath to its root under the same
            // file name, overwriting a file already there. The state returns to 0 only after a
            // copy succeeds, so a missing drive or a copy that throws is simply tried again on the
            // next tick.
            if (evrovia_update_process == 1)
            {
                try
                {
                    foreach (DriveInfo drive in DriveInfo.GetDrives())
                    {
                        if (drive.IsReady && drive.VolumeLabel == targetVolumeLabel)
                        {
                            File.Copy(sourceFilePath, Path.Combine(drive.RootDirectory.FullName, Path.GetFileName(sourceFilePath)), true);
                            driveFound = true;
                            ShowMessage(labelInfo, lang_type == 0 ? "Файл прошивки скопирован на диск " + targetVolumeLabel : "The firmware file was copied to disk " + targetVolumeLabel, 5);
                            evrovia_update_process = 0;
                            // Only the first matching drive gets the file.
                            break;
                        }
                    }
                }
                catch (Exception ee)
                {
                    Console.WriteLine(ee.Message);
                }
            }

            // Mono не вызывает DataReceived, поэтому порт опрашивается здесь
            lock (rx_buffer)
            {
                try
                {
                    // The array is sized from BytesToRead, but the count Read returns is what is
                    // passed on, so only bytes actually read reach receive_bytes. The read and all
                    // frame handling run inside the rx_buffer lock.
                    if (serialPort1.IsOpen && (serialPort1.BytesToRead > 0))
                    {
                        byte[] data = new byte[serialPort1.BytesToRead];
                        receive_bytes(data, serialPort1.Read(data, 0, data.Length));
                    }
                }
                catch (Exception ee)
                {
                    Console.WriteLine(ee.ToString());
                }
            }
        }

        /// <summary>
        /// Joins the bytes to what is left of earlier reads and hands every whole frame with a
        /// good crc to parse_frame. A frame whose crc is wrong loses its first byte, so the
        /// search for 0xDC goes on from the next one.
        /// </summary>
        private void receive_bytes(byte[] data, int count)
        {
            // Frame layout as read here: byte 0 is 0xDC, byte 2 the command, byte 3 the payload
            // length n, then n payload bytes from index 4 and one crc byte, n + 5 bytes in all.
            // For n = 8 a frame is 13 bytes, and the crc at index 12 covers bytes 0 to 11.
            rx_buffer.AddRange(data.Take(count));
            while (rx_buffer.Count > 0)
            {
                // Bytes in front of a start byte are dropped one at a time, so noise between
                // frames is skipped.
                if (rx_buffer[0] != 0xDC)
                {
                    rx_buffer.RemoveAt(0);
                    continue;
                }
                // Parsing stops when the length byte hasn't arrived yet or the frame is still
                // incomplete. The bytes stay in rx_buffer and are joined by the next call's data.
                if ((rx_buffer.Count < 4) || (rx_buffer.Count < rx_buffer[3] + 5))
                    break;

                byte[] frame = rx_buffer.Take(rx_buffer[3] + 5).ToArray();
                // crc_calc gets the frame length without the crc byte, and its result is compared
                // with that last byte.
                if (crc_calc(frame, (byte)(frame.Length - 1)) != frame[frame.Length - 1])
                {
                    rx_buffer.RemoveAt(0);
                    continue;
                }
                // The frame leaves the buffer before parsing. If parse_frame throws, the exception
                // ends this loop, and the bytes still buffered wait for the next call.
                rx_buffer.RemoveRange(0, frame.Length);
                insertListBoxItem(listBox1, "RX: " + BitConverter.ToString(frame));
                parse_frame(frame);
            }
        }

        /// <summary>
        /// Dispatches on the command byte at index 2; len is the payload length from byte 3.
        /// Payload fields are read at fixed offsets from index 4 with BitConverter, so multi-byte
        /// values use the machine's byte order.
        /// </summary>
        private void parse_frame(byte[] frame)
        {
            int len = frame[3];
            switch ((commands)frame[2])
            {
                case commands.CMD_GET_INFO:
                    // Info payload: type at 4, network address at 5, program number at 6 and 7,
                    // flag byte at 8, production time at 9 to 12, serial number at 13 to 16, and
                    // the firmware text from 17 up to but not including the crc, which is len - 13
                    // bytes.
                    device_info.dev_type = frame[4];
                    device_info.net_addr = frame[5];
                    device_info.num_prog = BitConverter.ToUInt16(frame, 6);
                    device_info.bits = frame[8];
                    device_info.product_date = BitConverter.ToInt32(frame, 9);
                    device_info.fw_version = Encoding.ASCII.GetString(frame, 17, len - 13);

                    setTextBoxString(TextBoxDevType, device_info.dev_type.ToString());
                    setTextBoxString(TextBoxNetAddr, device_info.net_addr.ToString());
                    setTextBoxString(TextBoxProgNum, device_info.num_prog.ToString());
                    // The production time counts seconds from the Unix epoch in UTC and is shown
                    // in local time.
                    setTextBoxString(TextBoxProductDate, new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(device_info.product_date).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"));
                    setTextBoxString(TextBoxSerialNum, BitConverter.ToUInt32(frame, 13).ToString());
                    setTextBoxString(TextBoxFW, device_info.fw_version);
                    // Bit 0 of the flag byte sets checkBoxRAW and bit 1 sets checkBox48, so a flag
                    // byte of 3 ticks both.
                    setCheckBox(checkBoxRAW, (device_info.bits & 0x01) != 0);
                    setCheckBox(checkBox48, (device_info.bits & 0x02) != 0);
                    // Invoke runs ButtonsTurnTo on the thread that owns the form and waits for it
                    // to finish.
                    Invoke(new Action<bool>(ButtonsTurnTo), new object[] { true });
                    BLEElementsTurnTo(true);
                    break;
                case commands.CMD_GET_DATA:
                    // Four unsigned 32-bit counters at offsets 4, 8, 12 and 16 go to the Rx1, Tx1,
                    // Rx2 and Tx2 boxes.
                    setTextBoxString(textBoxRx1, BitConverter.ToUInt32(frame, 4).ToString());
                    setTextBoxString(textBoxTx1, BitConverter.ToUInt32(frame, 8).ToString());
                    setTextBoxString(textBoxRx2, BitConverter.ToUInt32(frame, 12).ToString());
                    setTextBoxString(textBoxTx2, BitConverter.ToUInt32(frame, 16).ToString());
                    break;
                case commands.CMD_UPDATE_FW:
                    // This case only stores the answer and sets isAnsUpdateOK; timer3_Tick reads
                    // it on its next tick and clears the flag. A nonzero status is treated there
                    // as an error, and offset_rec is where the next fragment starts.
                    update_fw.cmd_rec = frame[2];
                    update_fw.status_rec = frame[4];
                    update_fw.offset_rec = BitConverter.ToInt32(frame, 5);
                    update_fw.isAnsUpdateOK = true;
                    break;
                case commands.CMD_TEST_BUS:
                    // A zero status byte reports the bus as fine; any other value is appended to
                    // the error text, e.g. 'Bus error: 3'.
                    setLabelString(labelTestBus, (frame[4] == 0) ? (lang_type == 0 ? "Шина в норме" : "Bus OK")
                        : (lang_type == 0 ? "Ошибка шины: " : "Bus error: ") + frame[4]);
                    break;
                case commands.CMD_GET_BLE_PARAM:
                    // BLE payload: enable byte at 4, interval at 5 to 8, advertising mask at 9 to
                    // 16, and the name from 17 to just before the crc. buttonSaveBLE_Click builds
                    // its write payload in the same field order.
                    device_info.BLE_Enable = frame[4] != 0;
                    device_info.BLE_interval = BitConverter.ToUInt32(frame, 5);
                    device_info.BLE_mask_advert_param = BitConverter.ToUInt64(frame, 9);
                    device_info.BLE_name = Encoding.ASCII.GetString(frame, 17, len - 13);
                    setCheckBox(checkBoxEnableBLE, device_info.BLE_Enable);
                    setTextBoxString(textBoxIntervalBLE, device_info.BLE_interval.ToString());
                    SetBitmask(checkedListBox1, device_info.BLE_mask_advert_param);
                    setTextBoxString(textBoxNameBLE, device_info.BLE_name);
                    break;
                case commands.CMD_GET_MAC:
                    // The six bytes at offsets 4 to 9 become a colon-separated hex string such as
                    // 00:1A:2B:3C:4D:5E.
                    device_info.MAC = BitConverter.ToString(frame, 4, 6).Replace('-', ':');
                    setTextBoxString(textBoxMAC, device_info.MAC);
                    break;
                // Received CAN frames are recorded only while log_on is set; otherwise they are
                // dropped.
                case (commands)34: // CAN_RX
                    if (log_on)
                    {
                        int id = BitConverter.ToInt32(frame, 4);
                        // Bit 30 of the identifier picks the bus, so 0x40000123 is bus 2 and
                        // 0x00000123 is bus 1. The printed identifier has bits 29 and 30 cleared,
                        // so both show as 00000123.
                        int bus = ((id >> 30) & 1) + 1;
                        // A line holds: seconds since timer_log_start with three decimals, the
                        // bus, the identifier in eight hex digits, a fixed length of 8, and the
                        // eight data bytes from offset 8 separated by spaces. An example is '1.250
                        // 2 00000123 8 01 02 03 04 05 06 07 08'. InvariantCulture keeps the
                        // decimal point a dot on every locale.
                        string line = string.Format(CultureInfo.InvariantCulture, "{0:F3} {1} {2:X8} 8 {3}", (timer_log.ElapsedMilliseconds - timer_log_start) / 1000.0,
                            bus, id & ~0x60000000, BitConverter.ToString(frame, 8, 8).Replace('-', ' '));
                        listLog.Add(line);
                        insertListBoxItem(listBox2, line);
                        countRecLog++;
                        if (bus == 1)
                            countRecLog_1++;
                        else
                            countRecLog_2++;
                        setLabelString(labelCountRec, countRecLog.ToString());
                        setLabelString(labelCountRec1, countRecLog_1.ToString());
                        setLabelString(labelCountRec2, countRecLog_2.ToString());
                        // log_stop_time follows each recorded frame, so the duration written in a
                        // saved log header is current even while capture is still running.
                        log_stop_time = DateTime.Now;
                    }
                    break;
                // Every other command code lands here, unknown ones included. While timer1_Tick's
                // save sequence runs, save_settings_count is nonzero and the refresh is left to
                // the sequence's last step, which sends CMD_GET_INFO itself.
                default:
                    // Команда записи выполнена: перечитываем информацию, кроме как во время сохранения настроек
                    if (save_settings_count == 0)
                        send_command(commands.CMD_GET_INFO, 0);
                    break;
            }
        }

        /// <summary>
        /// Walks a three-step save, one step per tick, once save_settings_count has been set to 1.
        /// Step 1 writes the program number, step 2 the network address through its button handler,
        /// and step 3 reads the info back with argument 255 and returns the counter to 0. That ends
        /// the walk and lets parse_frame's default case refresh again. At 0, or any value above 3,
        /// the tick does nothing.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            switch (save_settings_count)
            {
                case 1:
                    int prog;
                    // If the program number box doesn't hold an integer, the write is skipped but
                    // the sequence still moves on.
                    if (Int32.TryParse(TextBoxProgNum.Text, out prog))
                        send_command(commands.CMD_SET_PROG, prog);
                    save_settings_count++;
                    break;
                case 2:
                    ButtonSetNetAddr_Click(sender, e);
                    save_settings_count++;
                    break;
                case 3:
                    send_command(commands.CMD_GET_INFO, 255);
                    save_settings_count = 0;
                    break;
            }
        }

        /// <summary>
        /// One step a tick: the start command with the file size, then after each answer the next
        /// fragment from the offset the module reports.
        /// </summary>
        private void timer3_Tick(object sender, EventArgs e)
        {
            // Step 0 starts an update: the first command carries the file size, fragments are 128
            // bytes, and the answer flag is cleared so only a fresh reply counts.
            if (update_fw.step == 0)
            {
                update_fw.step = 1;
                update_fw.timeout = 0;
                update_fw.isAnsUpdateOK = false;
                update_fw.fragment_size = 128;
                send_command(commands.CMD_UPDATE_FW, update_fw.fw_size);
                return;
            }
            if (!update_fw.isAnsUpdateOK)
            {
                // A tick with no answer only counts; the 31st silent tick in a row stops the
                // update. Every answer resets the count to 0.
                if (++update_fw.timeout > 30)
                    stop_update_fw("Нет ответа от модуля", "No answer from the module");
                return;
            }
            update_fw.isAnsUpdateOK = false;
            update_fw.timeout = 0;
            // A nonzero status from the module ends the update and shows that code.
            if (update_fw.status_rec != 0)
            {
                stop_update_fw("Ошибка обновления прошивки: " + update_fw.status_rec, "Firmware update error: " + update_fw.status_rec);
                return;
            }
            // The offset the module reports, not a local count, decides the next fragment, so a
            // fragment the module asks for again is resent from that offset. The progress value is
            // clamped to Maximum because setting Value above it throws.
            update_fw.current_size = update_fw.offset_rec;
            progressBar1.Value = Math.Min(update_fw.current_size, progressBar1.Maximum);
            // Once the offset reaches the file size, the port is closed on a later tick and
            // reopened by the waitserialportcount retry in OnTimedEvent.
            if (update_fw.current_size >= update_fw.fw_size)
            {
                stop_update_fw("Прошивка обновлена", "Firmware updated");
                // Модуль перезагружается с новой прошивкой
                flag_to_close_serial = true;
                waitserialportcount = 1;
                return;
            }

            // The last fragment is shorter: with fw_size 300 and offset 256, size is min(128, 44)
            // = 44. The payload is the 4-byte offset followed by the fragment, so a full fragment
            // gives 132 payload bytes.
            int size = Math.Min(update_fw.fragment_size, update_fw.fw_size - update_fw.current_size);
            byte[] fragment = update_fw.fileData.Skip(update_fw.current_size).Take(size).ToArray();
            send_frame(commands.CMD_UPDATE_FW, BitConverter.GetBytes(update_fw.current_size).Concat(fragment).ToArray());
        }

        /// <summary>
        /// Ends the update from any path. Step 0 makes the next start begin with the size command
        /// again, timer3 stops ticking, and the update button is enabled before the message shows.
        /// </summary>
        private void stop_update_fw(string text_ru, string text_en)
        {
            update_fw.process = false;
            update_fw.step = 0;
            timer3.Enabled = false;
            ButtonUpdateFW.Enabled = true;
            ShowMessage(labelInfo, lang_type == 0 ? text_ru : text_en, 5);
        }

        private void ButtonStartTest_Click(object sender, EventArgs e)
        {
            // The button toggles: a click while a test runs only clears test_proc_on and starts
            // nothing.
            if (test_proc_on)
            {
                test_proc_on = false;
                return;
            }
            // Convert.ToInt32 throws on a baud rate box that isn't a number, before the flag is
            // set or a thread starts. The CAN type indices are shifted by one, so the first list
            // item is passed as 1.
            SniffArgs args = new SniffArgs
            {
                net_addr = (byte)device_info.net_addr,
                speed1 = Convert.ToInt32(uiBaudrate.Text),
                speed2 = Convert.ToInt32(uiBaudrate2.Text),
                programm = (int)uiProgramNum.Value,
                extid1 = uiCAN1Type.SelectedIndex + 1,
                extid2 = uiCAN2Type.SelectedIndex + 1,
            };
            test_proc_on = true;
            // test_proc runs on a background thread with args as its parameter, so it doesn't keep
            // the process alive after the form closes.
            new System.Threading.Thread(test_proc) { IsBackground = true }.Start(args);
        }

        private void ButtonScannerStart_Click(object sender, EventArgs e)
        {
            // A second click stops capture but keeps the log and its counters, so a later start
            // appends to them.
            if (log_on)
            {
                log_on = false;
                log_stop_time = DateTime.Now;
                return;
            }
            int speed1 = Convert.ToInt32(comboBoxScannerSpeedBus1.Text);
            int speed2 = Convert.ToInt32(comboBoxScannerSpeedBus2.Text);
            // Both bus speeds share one integer: speed1 in the low 16 bits and speed2 shifted into
            // the high 16. Shift binds tighter than OR, so 500 and 250 give 500 + 250 × 65536 =
            // 16384500.
            send_command(commands.CMD_CHANGE_SPEED, speed1 | speed2 << 16);
            // Every start gets a new timestamped log_name, which the save handlers use as the
            // default file name.
            log_name = DateTime.Now.ToString(@"yyyy-MM-dd HH-mm-ss") + ".trc";
            // Timing restarts only for an empty log, so resumed capture keeps counting seconds
            // from the first start and the lines stay in time order.
            if (listLog.Count == 0)
            {
                log_start_time = DateTime.Now;
                timer_log_start = timer_log.ElapsedMilliseconds;
            }
            log_on = true;
        }

        private void buttonReadBLE_Click(object sender, EventArgs e)
        {
            // Both requests go out at once; their answers are handled separately in parse_frame's
            // CMD_GET_BLE_PARAM and CMD_GET_MAC cases.
            send_command(commands.CMD_GET_BLE_PARAM, 0);
            send_command(commands.CMD_GET_MAC, 0);
        }

        private void buttonSaveBLE_Click(object sender, EventArgs e)
        {
            uint interval;
            // An interval that isn't an unsigned 32-bit number stops the save with a message, and
            // nothing is sent.
            if (!UInt32.TryParse(textBoxIntervalBLE.Text, out interval))
            {
                ShowMessage(labelInfo, lang_type == 0 ? "Недопустимое значение интервала" : "Invalid interval value", 5);
                return;
            }
            // The name is ASCII-encoded, so characters outside ASCII become '?'.
            byte[] name = Encoding.ASCII.GetBytes(textBoxNameBLE.Text);
            List<byte> payload = new List<byte>();
            // Payload order: enable byte (1 or 0), the 4-byte interval, the bytes of GetBitmask's
            // value, then the name with no length prefix. The frame's own length byte marks where
            // the name ends.
            payload.Add((byte)(checkBoxEnableBLE.Checked ? 1 : 0));
            payload.AddRange(BitConverter.GetBytes(interval));
            payload.AddRange(BitConverter.GetBytes(GetBitmask(checkedListBox1)));
            payload.AddRange(name);
            send_frame(commands.CMD_SET_BLE_PARAM, payload.ToArray());
        }

        private void buttonTestBus_Click(object sender, EventArgs e)
        {
            // The result arrives later, in parse_frame's CMD_TEST_BUS case, which sets
            // labelTestBus.
            send_command(commands.CMD_TEST_BUS, 0);
        }
                

        /// <summary>
        /// Saves the macro set as XML: the program number, both CAN types and baud rates as their
        /// list texts, then MaxMessages ID and MSG pairs filled by get_macros. A combo box with
        /// nothing selected has SelectedIndex -1, and indexing Items with it throws.
        /// </summary>
        private void button26_Click(object sender, EventArgs e)
        {
           

            saveFileDialog1.Filter = "XML files (*.xml)|*.xml";
           
            Stream myStream;

            DialogResult result = saveFileDialog1.ShowDialog();

            if (result == DialogResult.OK)
            {
                if ((myStream = saveFileDialog1.OpenFile()) != null)
                {

                    XmlTextWriter textWriter = new XmlTextWriter(myStream, Encoding.UTF8);

                    textWriter.WriteStartDocument();
                    textWriter.WriteStartElement("DTACAN_Settings");

                    textWriter.WriteElementString("SubProgramNumber", uiProgramNum.Value.ToString());

                    textWriter.WriteElementString("CAN1Type", uiCAN1Type.Items[uiCAN1Type.SelectedIndex].ToString());
                    textWriter.WriteElementString("CAN1BaudRate", uiBaudrate.Items[uiBaudrate.SelectedIndex].ToString());

                    textWriter.WriteElementString("CAN2Type", uiCAN2Type.Items[uiCAN2Type.SelectedIndex].ToString());
                    textWriter.WriteElementString("CAN2BaudRate", uiBaudrate2.Items[uiBaudrate2.SelectedIndex].ToString());

                    int[] p = new int[MaxMessages];
                    ulong[] m = new ulong[MaxMessages];

                    get_macros(p, m);

                    for (int i = 0; i < MaxMessages; i++)
                    {
                        // Pairs are written as sibling elements in order, ID as eight hex digits
                        // and MSG as sixteen, e.g. ID 00000123 followed by MSG 0102030405060708.
                        textWriter.WriteElementString("ID", p[i].ToString("X8"));
                        textWriter.WriteElementString("MSG", m[i].ToString("X16"));
                    }

                    textWriter.WriteEndElement();
                    // Closing the writer also closes the stream it was given.
                    textWriter.Close();

                    MessageBox.Show("Макрос сохранен!");

                }
            }
        }

        /// <summary>
        /// Resets every slot to a new CANMessage and the count to 0, so slots past a later load's
        /// count never keep data from an earlier file.
        /// </summary>
        private void ClearMessages()
        {
            for (int i = 0; i < messages.Length; i++)
            {
                messages[i] = new CANMessage();
            }
            messageCount = 0;
        }
               

        /// <summary>
        /// Clears the boxes numbered 1 to messages.Length. Controls.Find searches nested controls
        /// too, and a number with no matching control is skipped.
        /// </summary>
        private void ClearTextBoxes()
        {

            for (int i = 1; i <= messages.Length; i++)
            {
                TextBox textBox = Controls.Find($"textBoxID{i}", true).FirstOrDefault() as TextBox;

                if (textBox != null)
                {
                    textBox.Clear();
                }


                MaskedTextBox maskedTextBox = Controls.Find($"maskedTextBox{i}", true).FirstOrDefault() as MaskedTextBox;

                if (maskedTextBox != null)
                {
                    maskedTextBox.Clear();
                }
            }
        }


        /// <summary>
        /// Builds a message from one entry's key/value pairs; a missing key leaves the CANMessage
        /// default. Data and TriggerData are space-separated hex bytes, so '01 A2 FF' becomes 0x01,
        /// 0xA2, 0xFF. A malformed number, or a double space that yields an empty token, throws,
        /// and button5_Click_1's catch reports it.
        /// </summary>
        private CANMessage ParseCANMessage(Dictionary<string, string> data)
        {
            CANMessage message = new CANMessage();

            if (data.ContainsKey("Id")) message.Id = data["Id"];
            if (data.ContainsKey("DLC")) message.DLC = int.Parse(data["DLC"]);
            if (data.ContainsKey("Data"))
            {
                message.Data = data["Data"].Split(' ').Select(b => byte.Parse(b, System.Globalization.NumberStyles.HexNumber)).ToArray();
            }
            if (data.ContainsKey("Period")) message.Period = int.Parse(data["Period"]);
            if (data.ContainsKey("Comment")) message.Comment = data["Comment"];
            if (data.ContainsKey("Mode")) message.Mode = data["Mode"];
            if (data.ContainsKey("TriggerId")) message.TriggerId = data["TriggerId"];
            if (data.ContainsKey("TriggerData"))
            {
                message.TriggerData = data["TriggerData"].Split(' ').Select(b => byte.Parse(b, System.Globalization.NumberStyles.HexNumber)).ToArray();
            }


            return message;
        }
               

        /// <summary>
        /// Clears all boxes, then fills boxes 1 to messageCount from slot 0 onward. The ID text
        /// goes in as stored; the data bytes are two-digit hex joined with '-', so 0x01, 0xA2 shows
        /// as 01-A2.
        /// </summary>
        private void SetMessage()
        {
            ClearTextBoxes();

            for (int i = 0; i < messageCount; i++)
            {
                CANMessage message = messages[i];


                TextBox textBox = Controls.Find($"textBoxID{i + 1}", true).FirstOrDefault() as TextBox;

                if (textBox != null)
                {
                    textBox.Text = message.Id;
                }

                var data = string.Join("-", message.Data.Select(b => b.ToString("X2")));

                MaskedTextBox maskedTextBox = Controls.Find($"maskedTextBox{i + 1}", true).FirstOrDefault() as MaskedTextBox;

                if (maskedTextBox != null)
                {
                    maskedTextBox.Text = data;
                }


            }
        }

                
        /// <summary>
        /// Loads messages from a TXL file in two passes. First every line is grouped by message
        /// number into a key/value dictionary; then the groups are parsed into the messages array
        /// in ascending number order.
        /// </summary>
        private void button5_Click_1(object sender, EventArgs e)
        {
            try
            {
                openFileDialog1.Filter = "TXL files (*.txl)|*.txl";


                DialogResult result = openFileDialog1.ShowDialog();

                if (result == DialogResult.OK)
                {


                    string filename = openFileDialog1.FileName;

                    if (File.Exists(filename))
                    {
                        var lines = File.ReadAllLines(filename);
                        var messages = new Dictionary<int, Dictionary<string, string>>();

                        // A line such as 'Message12Data=01 02' gives number 12, key Data and value
                        // '01 02'. The digit group takes every digit, so a key starting with a
                        // letter begins right after them. The pattern isn't anchored, so it
                        // matches anywhere in a line, and lines with no match are ignored.
                        var messageMatcher = new Regex(@"Message(\d+)(\w+)=(.*)");

                        foreach (var line in lines)
                        {
                            var match = messageMatcher.Match(line);
                            if (match.Success)
                            {
                                int index = int.Parse(match.Groups[1].Value);
                                string key = match.Groups[2].Value;
                                string value = match.Groups[3].Value;

                                if (!messages.ContainsKey(index))
                                {
                                    messages[index] = new Dictionary<string, string>();
                                }

                                // A repeated key for the same number overwrites the earlier value,
                                // so the last line wins.
                                messages[index][key] = value;
                            }
                        }

                        // A parse error above leaves the current messages and text boxes
                        // untouched. After this point, a failure in ParseCANMessage leaves a
                        // partly filled array and the boxes not refreshed; the catch below tells
                        // the user.
                        ClearMessages();

                        // Numbers need not be consecutive: groups are packed into consecutive
                        // slots, so numbers 0, 3 and 7 fill slots 0, 1 and 2. Loading stops once
                        // MaxMessages slots are filled.
                        foreach (var pair in messages.OrderBy(m => m.Key))
                        {
                            if (messageCount >= MaxMessages)
                                break;

                            // An entry whose Id is the text -1 is skipped and takes no slot. The
                            // local dictionary is also named messages, so this.messages is needed
                            // to reach the field.
                            if (!(pair.Value.ContainsKey("Id") && pair.Value["Id"] == "-1"))
                            {
                                this.messages[messageCount] = ParseCANMessage(pair.Value);
                                messageCount++;
                            }
                        }

                        SetMessage();
                        // The status label follows lang_type, while the message box below always
                        // shows the Russian text.
                        ShowMessage(labelInfo, (lang_type == 0) ? string.Format("{0} сообщений загружено",messageCount) : string.Format("{0} messages loaded", messageCount), 5);



                        MessageBox.Show(string.Format("{0} сообщений загружено", messageCount));
                    }
                }
            }catch(Exception ex)
            {
                // Any exception from reading the file, parsing numbers or ParseCANMessage ends up
                // here and is shown with its message.
                Console.WriteLine(ex.ToString());
                MessageBox.Show((lang_type == 0) ? "Ошибка загрузки: " + ex.Message : "Load error: " + ex.Message);
            }
        }


        /// <summary>
        /// Shifts the 64-bit hex value from maskedTextBox20 one bit left; the top bit is lost and a
        /// zero enters at the bottom, so 8000000000000001 becomes 0000000000000002. Text that
        /// doesn't parse as hex leaves the box unchanged.
        /// </summary>
        private void button86_Click(object sender, EventArgs e)
        {
            ulong data;

            if (ulong.TryParse(getMaskedTextBoxString(maskedTextBox20), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out data))
            {
                data <<= 1;
                maskedTextBox20.Text = data.ToString("X16");
            }
        }

        /// <summary>
        /// Same left shift for maskedTextBox19, written back as 16 hex digits with leading zeros.
        /// </summary>
        private void button81_Click(object sender, EventArgs e)
        {
            ulong data;

            if (ulong.TryParse(getMaskedTextBoxString(maskedTextBox19), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out data))
            {
                data <<= 1;
                maskedTextBox19.Text = data.ToString("X16");
            }
        }

        /// <summary>
        /// Left shift for maskedTextBox18; 00000000000000FF becomes 00000000000001FE.
        /// </summary>
        private void button82_Click(object sender, EventArgs e)
        {
            ulong data;

            if (ulong.TryParse(getMaskedTextBoxString(maskedTextBox18), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out data))
            {
                data <<= 1;
                maskedTextBox18.Text = data.ToString("X16");
            }
        }

        /// <summary>
        /// Left shift for maskedTextBox17; 0000000000000001 becomes 0000000000000002.
        /// </summary>
        private void button72_Click(object sender, EventArgs e)
        {
            ulong data;

            if (ulong.TryParse(getMaskedTextBoxString(maskedTextBox17), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out data))
            {
                data <<= 1;
                maskedTextBox17.Text = data.ToString("X16");
            }
        }

        /// <summary>
        /// Left shift for maskedTextBox16; each click doubles the value until bits fall off the
        /// top.
        /// </summary>
        private void button70_Click(object sender, EventArgs e)
        {
            ulong data;

            if (ulong.TryParse(getMaskedTextBoxString(maskedTextBox16), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out data))
            {
                data <<= 1;
                maskedTextBox16.Text = data.ToString("X16");
            }
        }

        /// <summary>
        /// Shifts maskedTextBox20 one bit right; the lowest bit is dropped and a zero enters at the
        /// top, so 0000000000000003 becomes 0000000000000001.
        /// </summary>
        private void button76_Click(object sender, EventArgs e)
        {
            ulong data;

            if (ulong.TryParse(getMaskedTextBoxString(maskedTextBox20), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out data))
            {
                data >>= 1;
                maskedTextBox20.Text = data.ToString("X16");
            }
        }

        /// <summary>
        /// Right shift for maskedTextBox19.
        /// </summary>
        private void button85_Click(object sender, EventArgs e)
        {
            ulong data;

            if (ulong.TryParse(getMaskedTextBoxString(maskedTextBox19), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out data))
            {
                data >>= 1;
                maskedTextBox19.Text = data.ToString("X16");
            }
        }

        /// <summary>
        /// Right shift for maskedTextBox18; a value of 1 becomes 0.
        /// </summary>
        private void button77_Click(object sender, EventArgs e)
        {
            ulong data;

            if (ulong.TryParse(getMaskedTextBoxString(maskedTextBox18), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out data))
            {
                data >>= 1;
                maskedTextBox18.Text = data.ToString("X16");
            }
        }

        /// <summary>
        /// Right shift for maskedTextBox17.
        /// </summary>
        private void button68_Click(object sender, EventArgs e)
        {
            ulong data;

            if (ulong.TryParse(getMaskedTextBoxString(maskedTextBox17), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out data))
            {
                data >>= 1;
                maskedTextBox17.Text = data.ToString("X16");
            }
        }

        /// <summary>
        /// Right shift for maskedTextBox16; FFFFFFFFFFFFFFFF becomes 7FFFFFFFFFFFFFFF.
        /// </summary>
        private void button78_Click(object sender, EventArgs e)
        {
            ulong data;

            if (ulong.TryParse(getMaskedTextBoxString(maskedTextBox16), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out data))
            {
                data >>= 1;
                maskedTextBox16.Text = data.ToString("X16");
            }
        }

        /// <summary>
        /// Right shift for maskedTextBox10.
        /// </summary>
        private void button64_Click(object sender, EventArgs e)
        {
            ulong data;

            if (ulong.TryParse(getMaskedTextBoxString(maskedTextBox10), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out data))
            {
                data >>= 1;
                maskedTextBox10.Text = data.ToString("X16");
            }
        }



        /// <summary>
        /// Right shift for maskedTextBox9.
        /// </summary>
        private void button60_Click(object sender, EventArgs e)
        {
            ulong data;

            if (ulong.TryParse(getMaskedTextBoxString(maskedTextBox9), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out data))
            {
                data >>= 1;
                maskedTextBox9.Text = data.ToString("X16");
            }
        }

        /// <summary>
        /// Right shift for maskedTextBox8.
        /// </summary>
        private void button56_Click(object sender, EventArgs e)
        {
            ulong data;

            if (ulong.TryParse(getMaskedTextBoxString(maskedTextBox8), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out data))
            {
                data >>= 1;
                maskedTextBox8.Text = data.ToString("X16");
            }
        }

        /// <summary>
        /// Right shift for maskedTextBox7.
        /// </summary>
        private void button52_Click(object sender, EventArgs e)
        {
            ulong data;

            if (ulong.TryParse(getMaskedTextBoxString(maskedTextBox7), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out data))
            {
                data >>= 1;
                maskedTextBox7.Text = data.ToString("X16");
            }
        }

        /// <summary>
        /// Right shift for maskedTextBox6.
        /// </summary>
        private void button48_Click(object sender, EventArgs e)
        {
            ulong data;

            if (ulong.TryParse(getMaskedTextBoxString(maskedTextBox6), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out data))
            {
                data >>= 1;
                maskedTextBox6.Text = data.ToString("X16");
            }
        }


        /// <summary>
        /// Left shift for maskedTextBox10.
        /// </summary>
        private void button66_Click(object sender, EventArgs e)
        {
            ulong data;

            if (ulong.TryParse(getMaskedTextBoxString(maskedTextBox10), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out data))
            {
                data <<= 1;
                maskedTextBox10.Text = data.ToString("X16");
            }
        }

        /// <summary>
        /// Left shift for maskedTextBox9.
        /// </summary>
        private void button62_Click(object sender, EventArgs e)
        {
            ulong data;

            if (ulong.TryParse(getMaskedTextBoxString(maskedTextBox9), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out data))
            {
                data <<= 1;
                maskedTextBox9.Text = data.ToString("X16");
            }
        }

        /// <summary>
        /// Left shift for maskedTextBox8.
        /// </summary>
        private void button58_Click(object sender, EventArgs e)
        {
            ulong data;

            if (ulong.TryParse(getMaskedTextBoxString(maskedTextBox8), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out data))
            {
                data <<= 1;
                maskedTextBox8.Text = data.ToString("X16");
            }
        }

        /// <summary>
        /// Left shift for maskedTextBox7.
        /// </summary>
        private void button54_Click(object sender, EventArgs e)
        {
            ulong data;

            if (ulong.TryParse(getMaskedTextBoxString(maskedTextBox7), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out data))
            {
                data <<= 1;
                maskedTextBox7.Text = data.ToString("X16");
            }
        }

        /// <summary>
        /// Left shift for maskedTextBox6.
        /// </summary>
        private void button50_Click(object sender, EventArgs e)
        {
            ulong data;

            if (ulong.TryParse(getMaskedTextBoxString(maskedTextBox6), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out data))
            {
                data <<= 1;
                maskedTextBox6.Text = data.ToString("X16");
            }
        }

        /// <summary>
        /// Works only with an open port; otherwise it just shows a message. CMD_SET_PROG with 999
        /// is followed by the same close-and-reopen scheduling the firmware update uses:
        /// OnTimedEvent closes the port on a later tick and then tries Open every tenth tick.
        /// zapros_proc_on is true again once the handler returns.
        /// </summary>
        private void ButtonScanerMode_Click(object sender, EventArgs e)
        {
            if (!serialPort1.IsOpen)
            {
                ShowMessage(labelInfo, (lang_type == 0) ? "Требуется открыть порт" : "Please open port at first", 5);
            }
            else
            {
                zapros_proc_on = false;
                send_command(commands.CMD_SET_PROG, 999);
                flag_to_close_serial = true;
                waitserialportcount = 1;
                zapros_proc_on = true;
            }
            }

        /// <summary>
        /// Does nothing when the log is empty. The file has two header lines and then every log
        /// line as recorded; a bus with no received frames has its speed written as -1. The
        /// duration prints the TimeSpan's hours, minutes, seconds and milliseconds parts, so 1 h 2
        /// min 3.004 s gives 01:02:03.004 and whole days don't appear.
        /// </summary>
        private void ButtonSaveLog_Click_1(object sender, EventArgs e)
        {
            if (listLog.Count != 0)
            {
                saveFileDialog1.Filter = (lang_type == 0) ? "Файл лога (.trc)|*.trc|Все файлы (*.*)|*.*" : "Log file (.trc)|*.trc|All files (*.*)|*.*";
                saveFileDialog1.FileName = log_name;
                Stream myStream;
                DialogResult result = saveFileDialog1.ShowDialog();

                if (result == DialogResult.OK)
                {
                    if ((myStream = saveFileDialog1.OpenFile()) != null)
                    {
                        StreamWriter writer = new StreamWriter(myStream);

                        int windowsBit = Environment.Is64BitOperatingSystem ? 64 : 32;

                        // int.Parse accepts only a plain integer in the trimmed speed text.
                        int scannerSpeed1 = int.Parse(comboBoxScannerSpeedBus1.Text.Trim());
                        int scannerSpeed2 = int.Parse(comboBoxScannerSpeedBus2.Text.Trim());

                        if (countRecLog_1 == 0) scannerSpeed1 = -1;
                        if (countRecLog_2 == 0) scannerSpeed2 = -1;

                        TimeSpan timeDiffer = log_stop_time - log_start_time;
                        string timeFinal = string.Format("{0:00}:{1:00}:{2:00}.{3:000}", timeDiffer.Hours, timeDiffer.Minutes, timeDiffer.Seconds, timeDiffer.Milliseconds);

                        // The first header line has the OS bitness, the number of log lines and
                        // the duration; the second has the current time, the port name and baud
                        // rate, and the two bus speeds.
                        writer.WriteLine(string.Format("@ TEXT @ 2 @ {0} @ 1 @ {1} @ 0 @ {2} @", windowsBit, listLog.Count, timeFinal));
                        writer.WriteLine(string.Format("# {0} # CAN_EXT # {1} # {2} # 1,2 # {3},{4} #", DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss"), serialPort1.PortName, serialPort1.BaudRate, scannerSpeed1, scannerSpeed2));

                        for (int i = 0; i < listLog.Count; i++)
                        {
                            writer.WriteLine(listLog[i]);
                        }
                        writer.Flush();
                        myStream.Close();


                        ShowMessage(labelInfo, (lang_type == 0) ? "Лог-файл сохранен!" : "Log file saved!", 5);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the log without showing the save dialog, using log_name as the file name, then
        /// opens a modal form to mail it with extra files. A relative log_name is resolved against
        /// the current directory. The file is deleted when that form closes.
        /// </summary>
        private void button4_Click_1(object sender, EventArgs e)
        {
            if (listLog.Count != 0)
            {
                string filePath = string.Empty;

                //если не сохранено то оно автоматом сохранится сейчас
                saveFileDialog1.FileName = log_name;
                filePath = saveFileDialog1.FileName;

                Stream myStream;
                // The content is the same as in ButtonSaveLog_Click_1: two header lines and then
                // the log lines.
                if ((myStream = saveFileDialog1.OpenFile()) != null)
                {
                    StreamWriter writer = new StreamWriter(myStream);

                    int windowsBit = Environment.Is64BitOperatingSystem ? 64 : 32;

                    int scannerSpeed1 = int.Parse(comboBoxScannerSpeedBus1.Text.Trim());
                    int scannerSpeed2 = int.Parse(comboBoxScannerSpeedBus2.Text.Trim());

                    if (countRecLog_1 == 0) scannerSpeed1 = -1;
                    if (countRecLog_2 == 0) scannerSpeed2 = -1;

                    TimeSpan timeDiffer = log_stop_time - log_start_time;
                    string timeFinal = string.Format("{0:00}:{1:00}:{2:00}.{3:000}", timeDiffer.Hours, timeDiffer.Minutes, timeDiffer.Seconds, timeDiffer.Milliseconds);

                    writer.WriteLine(string.Format("@ TEXT @ 2 @ {0} @ 1 @ {1} @ 0 @ {2} @", windowsBit, listLog.Count, timeFinal));
                    writer.WriteLine(string.Format("# {0} # CAN_EXT # {1} # {2} # 1,2 # {3},{4} #", DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss"), serialPort1.PortName, serialPort1.BaudRate, scannerSpeed1, scannerSpeed2));

                    for (int i = 0; i < listLog.Count; i++)
                    {
                        writer.WriteLine(listLog[i]);
                    }
                    writer.Flush();
                    myStream.Close();
                }
                else
                {
                    ShowMessage(labelInfo, (lang_type == 0) ? "Лог-файл не создан!" : "Log file not created!", 5);
                    return;
                }

                // Создаем форму для отправки
                var emailForm = new Form
                {
                    Text = (lang_type == 0) ? "Отправка лога" : "Send Log File",
                    Width = 400,
                    Height = 600,
                    StartPosition = FormStartPosition.Manual,
                    Location = new Point(this.Location.X + (this.Width - 400) / 2, this.Location.Y + (this.Height - 600) / 2)
                };


                var lblInfo = new Label { Text = (lang_type == 0) ? "Заполните форму и отправьте файл лога в техподдержку\nдля анализа. По возможности приложите дополнительные\nфайлы (фото приборной панели, СТС авто и т.д.)" : "Fill out the form and send the log file to tech support\nfor analysis. If possible, please attach additional\nfiles (photos of the dashboard, vehicle registration certificate, etc.)", Left = 20, Top = 10, Width = 360, Height=40 };

                // 1. E-mail получателя
                var txtEmail = new TextBox { Left = 130, Top = 20, Width = 230, Text= "info@support-desk.example" };

                // 2. Марка авто
                var lblCarBrand = new Label { Text = (lang_type == 0) ? "Марка авто:" : "Car Brand:", Left = 20, Top = 60, Width = 100 };
                var txtCarBrand = new TextBox { Left = 130, Top = 60, Width = 230 };

                // 3. Модель авто
                var lblCarModel = new Label { Text = (lang_type == 0) ? "Модель авто:" : "Car Model:", Left = 20, Top = 90, Width = 100 };
                var txtCarModel = new TextBox { Left = 130, Top = 90, Width = 230 };

                // 4. Год выпуска авто
                var lblCarYear = new Label { Text = (lang_type == 0) ? "Год авто:" : "Car Year:", Left = 20, Top = 120, Width = 100 };
                var txtCarYear = new TextBox { Left = 130, Top = 120, Width = 230 };

                // 5. Название организации
                var lblOrganization = new Label { Text = (lang_type == 0) ? "Организация:" : "Organization:", Left = 20, Top = 150, Width = 100 };
                var txtOrganization = new TextBox { Left = 130, Top = 150, Width = 230 };

                // 6. Контакты сотрудника сервиса
                var lblContacts = new Label { Text = (lang_type == 0) ? "Контакты:" : "Contacts:", Left = 20, Top = 180, Width = 100 };
                var txtContacts = new TextBox { Left = 130, Top = 180, Width = 230 };

                // 7. Дополнительная информация
                var lblAdditionalInfo = new Label { Text = (lang_type == 0) ? "Дополнительная\nинформация:" : "Additional\nInfo:", Left = 20, Top = 220, Width = 100, Height = 100 };
                var txtAdditionalInfo = new RichTextBox { Left = 130, Top = 220, Width = 230, Height = 100 };

                // 8. Дополнительные файлы
                var lblAttachments = new Label { Text = (lang_type == 0) ? "Доп. файлы:" : "Attachments:", Left = 20, Top = 330, Width = 100 };
                var btnAttach = new Button { Text = (lang_type == 0) ? "Выбрать файлы" : "Select Files", Left = 130, Top = 330, Width = 230 };
                var btnRemoveFile = new Button { Text = (lang_type == 0) ? "Удалить файл" : "Remove File", Left = 130, Top = 440, Width = 230 };

                // listBoxFiles and additionalFiles are kept index for index: the log file is entry
                // 0, picked files are appended to both, and a removal takes the same index from
                // both.
                var listBoxFiles = new ListBox { Left = 20, Top = 370, Width = 340, Height = 60 };

                // Список для хранения путей к вложениям
                var additionalFiles = new List<string> { filePath };
                listBoxFiles.Items.Add(Path.GetFileName(filePath));

                // Multiselect lets several files be added at once; a file picked twice is attached
                // twice.
                btnAttach.Click += (s, ev) =>
                {
                    var openFileDialog = new OpenFileDialog { Filter = (lang_type == 0) ? "Все файлы (*.*)|*.*" : "All files (*.*)|*.*", Multiselect = true };
                    if (openFileDialog.ShowDialog() == DialogResult.OK)
                    {
                        foreach (var file in openFileDialog.FileNames)
                        {
                            additionalFiles.Add(file);
                            listBoxFiles.Items.Add(Path.GetFileName(file));
                        }
                    }
                };

                // With nothing selected SelectedIndex is -1, which shows a prompt instead of
                // removing anything. The log file itself can be removed, and it is then not
                // attached.
                btnRemoveFile.Click += (s, ev) =>
                {
                    if (listBoxFiles.SelectedIndex >= 0)
                    {
                        int selectedIndex = listBoxFiles.SelectedIndex;
                        listBoxFiles.Items.RemoveAt(selectedIndex);
                        additionalFiles.RemoveAt(selectedIndex);
                    }
                    else
                    {
                        MessageBox.Show((lang_type == 0) ? "Выберите файл для удаления!" : "Select a file to remove!");
                    }
                };

                // 9. Кнопка отправки
                var btnSend = new Button { Text = (lang_type == 0) ? "Отправить" : "Send", Left = 130, Top = 500, Width = 230, Height = 50 };

                // Добавляем элементы на форму
                emailForm.Controls.AddRange(new Control[] {
  lblInfo,
  lblCarBrand, txtCarBrand, lblCarModel, txtCarModel, lblCarYear, txtCarYear,
  lblOrganization, txtOrganization, lblContacts, txtContacts, lblAdditionalInfo, txtAdditionalInfo,
  lblAttachments, btnAttach, btnRemoveFile, listBoxFiles, btnSend
 });


                // Обработка нажатия кнопки "Отправить"
                btnSend.Click += (s, ev) =>
                {
                    // txtEmail isn't among the controls added to the form, so the check and the To
                    // address use its preset text. The check only requires non-blank text
                    // containing '@'.
                    if (string.IsNullOrWhiteSpace(txtEmail.Text) || !txtEmail.Text.Contains("@"))
                    {
                        System.Windows.Forms.MessageBox.Show((lang_type == 0) ? "Введите корректный e-mail!" : "Enter a valid e-mail!");

                        return;
                    }

                    // mail is created outside the try so both the success path and the failure
                    // path can dispose it.
                    var mail = new MailMessage();
                    try
                    {
                        // The client uses port 587 with SSL and a fixed account; the using
                        // declaration disposes it when the try block ends.
                        using var smtpClient = new SmtpClient("smtp.yandex.ru")
                        {
                            Port = 587,
                            Credentials = new System.Net.NetworkCredential("support@support-desk.example", "SMTP_PASSWORD_PLACEHOLDER"),
                            EnableSsl = true,
                        };

                        mail.From = new MailAddress("support@support-desk.example");
                        mail.To.Add(txtEmail.Text);
                        // Subject and body take the car fields as typed, empty ones included; the
                        // body lists one field per line in the chosen language.
                        mail.Subject = (lang_type == 0) ? "CAN лог (" + txtCarBrand.Text + " " + txtCarModel.Text + " " + txtCarYear.Text +")":"CAN log (" + txtCarBrand.Text + " " + txtCarModel.Text + " " + txtCarYear.Text + ")";
                        mail.Body = ((lang_type == 0)? "Детали отправки":"Submission Details") + ":\n\n" +
                                        ((lang_type == 0) ? "Марка авто" : "Car Brand") + ":\t" + txtCarBrand.Text + "\n" +
                                        ((lang_type == 0) ? "Модель авто" : "Car Model") + ":\t" + txtCarModel.Text + "\n" +
                                        ((lang_type == 0) ? "Год авто" : "Car Year") + ":\t" + txtCarYear.Text + "\n" +
                                        ((lang_type == 0) ? "Организация" : "Organization") + ":\t" + txtOrganization.Text + "\n" +
                                        ((lang_type == 0) ? "Контакты" : "Contacts") + ":\t" + txtContacts.Text + "\n" +
                                        ((lang_type == 0) ? "Дополнительная информация" : "Additional Info") + ":\n" + txtAdditionalInfo.Text + "\n";

                        foreach (var file in additionalFiles)
                        {
                            // Each Attachment opens its file here, so a path that no longer exists
                            // throws and goes to the catch.
                            mail.Attachments.Add(new Attachment(file));
                        }

                        smtpClient.Send(mail);

                        System.Windows.Forms.MessageBox.Show((lang_type == 0) ? "Сообщение успешно отправлено!" : "Message sent successfully!");

                        // Disposing mail releases the attachment files, the log among them, before
                        // the form closes and its FormClosing handler deletes the log.
                        mail.Dispose();
                        emailForm.Close();
                    }
                    catch (Exception ex)
                    {
                        // On failure the form stays open so the data can be corrected and sent
                        // again; the mail and its attachments are still disposed.
                        mail.Dispose();
                        System.Windows.Forms.MessageBox.Show((lang_type == 0) ? "Ошибка отправки: " + ex.Message : "Error sending: " + ex.Message);
                    }
                };

                // Удаляем файл лога после закрытия окна
                emailForm.FormClosing += (s, ev) =>
                {
                    // Runs on every close, whether or not the mail was sent, so the log file
                    // written above is removed either way.
                    if (File.Exists(filePath)) File.Delete(filePath);
                };

                // ShowDialog blocks until the form closes, so this handler returns only after the
                // mail form is gone.
                emailForm.ShowDialog();
            }
        }

        /// <summary>
        /// Empties the capture: lists, counters and their labels go to zero, and both log times and
        /// timer_log_start restart now. The next recorded frame is then stamped from 0.000, and the
        /// next start begins a fresh log.
        /// </summary>
        private void button7_Click_1(object sender, EventArgs e)
        {
            listBox2.Items.Clear();
            richTextBox1.Clear();
            listLog.Clear();

            countRecLog = 0;
            countRecLog_1 = 0;
            countRecLog_2 = 0;

            log_start_time = DateTime.Now;
            log_stop_time = DateTime.Now;

            timer_log_start = timer_log.ElapsedMilliseconds;

            labelCountRec.Text = "0";
            labelCountRec1.Text = "0";
            labelCountRec2.Text = "0";
        }
    }
}
