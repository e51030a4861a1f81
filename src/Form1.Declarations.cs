/*
 * Declares the main form's shared types and state: a display wrapper that pairs each CAN parameter
 * flag with a tag number, a 64-bit flags enum of CAN parameters, and structs for CAN messages,
 * firmware update progress and device information. It also declares delegate signatures that pass
 * a control and a value, and the form's timers, counters, log and receive buffers. The flags enum
 * and the tag table in GetTagNumberByFlag are separate lists, so a new flag needs an entry in both
 * or it shows as -1. Several status booleans are volatile, so their reads and writes are not
 * cached across threads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Xml.XPath;
using System.Xml.Serialization;

namespace OBNERO
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Wraps one flag so a list control shows it as "tag - name", for example CAN_PARAM_RPM
        /// shows as "57 - CAN_PARAM_RPM".
        /// </summary>
        public class FlagDisplayItem
        {
            public CanParamFlags Flag { get; set; }

            public override string ToString()
            {
                return $"{GetTagNumberByFlag(Flag)} - {Flag}";
            }

            /// <summary>
            /// Matches on the exact enum value only, so None, any combination of flags, or a single
            /// bit of a two-bit member all fall to -1. For example CAN_PARAM_WORKHOURS (0x06) gives
            /// 52, but 0x02 alone gives -1. Tags do not follow bit order: TACHO sits on bit 29 yet
            /// maps to 66, and SYSTEM on bit 50 maps to 50.
            /// </summary>
            public static int GetTagNumberByFlag(CanParamFlags flag) => flag switch
            {
                CanParamFlags.CAN_PARAM_SECURITY => 51,
                CanParamFlags.CAN_PARAM_WORKHOURS => 52,
                CanParamFlags.CAN_PARAM_MILEAGE => 53,
                CanParamFlags.CAN_PARAM_FUEL_CONSUMPTION => 54,
                CanParamFlags.CAN_PARAM_FUEL_LVL_PRC => 55,
                CanParamFlags.CAN_PARAM_FUEL_LVL_LIT => 56,
                CanParamFlags.CAN_PARAM_RPM => 57,
                CanParamFlags.CAN_PARAM_TEMP => 58,
                CanParamFlags.CAN_PARAM_SPEED => 59,
                CanParamFlags.CAN_PARAM_LOAD_1 => 60,
                CanParamFlags.CAN_PARAM_LOAD_2 => 61,
                CanParamFlags.CAN_PARAM_LOAD_3 => 62,
                CanParamFlags.CAN_PARAM_LOAD_4 => 63,
                CanParamFlags.CAN_PARAM_LOAD_5 => 64,
                CanParamFlags.CAN_PARAM_ACCIDENT => 65,
                CanParamFlags.CAN_PARAM_ADBL_LVL_PRC => 67,
                CanParamFlags.CAN_PARAM_ADBL_LVL_LIT => 68,
                CanParamFlags.CAN_PARAM_ACCEL_POS => 69,
                CanParamFlags.CAN_PARAM_ENGINE_LOAD => 70,
                CanParamFlags.CAN_PARAM_TACHO => 66,
                CanParamFlags.CAN_PARAM_VAL0 => 210,
                CanParamFlags.CAN_PARAM_VAL1 => 211,
                CanParamFlags.CAN_PARAM_VAL2 => 212,
                CanParamFlags.CAN_PARAM_VAL3 => 213,
                CanParamFlags.CAN_PARAM_VAL4 => 214,
                CanParamFlags.CAN_PARAM_VAL5 => 215,
                CanParamFlags.CAN_PARAM_VAL6 => 216,
                CanParamFlags.CAN_PARAM_VAL7 => 217,
                CanParamFlags.CAN_PARAM_VAL8 => 218,
                CanParamFlags.CAN_PARAM_VAL9 => 219,
                CanParamFlags.CAN_PARAM_VAL10 => 220,
                CanParamFlags.CAN_PARAM_VAL11 => 221,
                CanParamFlags.CAN_PARAM_VAL12 => 222,
                CanParamFlags.CAN_PARAM_VAL13 => 223,
                CanParamFlags.CAN_PARAM_VAL14 => 224,
                CanParamFlags.CAN_PARAM_VAL15 => 225,
                CanParamFlags.CAN_PARAM_VAL16 => 226,
                CanParamFlags.CAN_PARAM_VAL17 => 227,
                CanParamFlags.CAN_PARAM_VAL18 => 228,
                CanParamFlags.CAN_PARAM_VAL19 => 229,
                CanParamFlags.CAN_PARAM_SYSTEM => 50,
                _ => -1
            };
        }
        /// <summary>
        /// Static, so the log timing fields and timer_info are shared by every Form1 instance
        /// rather than held per window.
        /// </summary>
        static long timer_log_start = 0;
        static Stopwatch timer_log = new Stopwatch();
        /// <summary>
        /// A Windows Forms timer, whose Tick runs on the UI thread, unlike the System.Timers.Timer
        /// field below, which raises its events on a pool thread.
        /// </summary>
        static System.Windows.Forms.Timer timer_info = new System.Windows.Forms.Timer();
        static Boolean driveFound = false;
        public struct CANMessage
        {
            public string Id;
            public Int32 DLC;
            public byte[] Data;
            public Int32 Period;
            public string Comment;
            public string Mode;
            public string TriggerId;
            public byte[] TriggerData;
        }
        /// <summary>
        /// Backed by ulong because members reach bit 50, past the range of a 32-bit enum.
        /// </summary>
        [Flags]
        public enum CanParamFlags : ulong
        {
            None = 0x00,
            CAN_PARAM_SYSTEM = 0x04000000000000,
            CAN_PARAM_SECURITY = 0x01,
            /// <summary>
            /// WORKHOURS, MILEAGE (0x18) and FUEL_CONSUMPTION (0x60) each span two bits, so HasFlag
            /// on one of them is true only when both of its bits are set.
            /// </summary>
            CAN_PARAM_WORKHOURS = 0x06,
            CAN_PARAM_MILEAGE = 0x18,
            CAN_PARAM_FUEL_CONSUMPTION = 0x60,
            CAN_PARAM_FUEL_LVL_PRC = 0x100,
            /// <summary>
            /// The litre flag takes the lower bit (7) and the percent flag the higher (8); the
            /// AdBlue pair repeats this with bits 19 and 20.
            /// </summary>
            CAN_PARAM_FUEL_LVL_LIT = 0x80,
            CAN_PARAM_RPM = 0x200,
            CAN_PARAM_TEMP = 0x400,
            CAN_PARAM_SPEED = 0x800,
            CAN_PARAM_LOAD_1 = 0x1000,
            CAN_PARAM_LOAD_2 = 0x2000,
            CAN_PARAM_LOAD_3 = 0x4000,
            CAN_PARAM_LOAD_4 = 0x8000,
            CAN_PARAM_LOAD_5 = 0x10000,
            CAN_PARAM_ACCIDENT = 0x20000,
            /// <summary>
            /// Bits 18 and 23 to 28 have no member, so a mask with those bits set names no
            /// parameter.
            /// </summary>
            CAN_PARAM_TACHO = 0x20000000,
            CAN_PARAM_ADBL_LVL_PRC = 0x100000,
            CAN_PARAM_ADBL_LVL_LIT = 0x80000,
            CAN_PARAM_ACCEL_POS = 0x200000,
            CAN_PARAM_ENGINE_LOAD = 0x400000,
            /// <summary>
            /// VAL0 to VAL19 use consecutive bits 30 to 49, matching tags 210 to 229 in order.
            /// </summary>
            CAN_PARAM_VAL0 = 0x40000000,
            CAN_PARAM_VAL1 = 0x80000000,
            CAN_PARAM_VAL2 = 0x100000000,
            CAN_PARAM_VAL3 = 0x200000000,
            CAN_PARAM_VAL4 = 0x400000000,
            CAN_PARAM_VAL5 = 0x800000000,
            CAN_PARAM_VAL6 = 0x1000000000,
            CAN_PARAM_VAL7 = 0x2000000000,
            CAN_PARAM_VAL8 = 0x4000000000,
            CAN_PARAM_VAL9 = 0x8000000000,
            CAN_PARAM_VAL10 = 0x10000000000,
            CAN_PARAM_VAL11 = 0x20000000000,
            CAN_PARAM_VAL12 = 0x40000000000,
            CAN_PARAM_VAL13 = 0x80000000000,
            CAN_PARAM_VAL14 = 0x100000000000,
            CAN_PARAM_VAL15 = 0x200000000000,
            CAN_PARAM_VAL16 = 0x400000000000,
            CAN_PARAM_VAL17 = 0x800000000000,
            CAN_PARAM_VAL18 = 0x1000000000000,
            CAN_PARAM_VAL19 = 0x2000000000000,
        }
        /// <summary>
        /// The getter and setter signatures carry the whole flag set as one UInt64, the same width
        /// as CanParamFlags.
        /// </summary>
        public delegate UInt64 GetBitmaskDelegate(CheckedListBox listBox);
        public delegate void SetBitmaskDelegate(CheckedListBox listBox, UInt64 bitmask);
        /// <summary>
        /// A struct held by value in update_fw, so changes made through a local copy do not reach
        /// the form's field.
        /// </summary>
        private struct Update_fw
        {
            public Boolean process;
            public Boolean isAnsUpdateOK;
            public byte cmd_rec;
            public byte status_rec;
            public int offset_rec;
            public int step;
            public int fw_size;
            public byte[] fileData;
            public int current_size;
            public byte[] currentData;
            public int fragment_size;
            public int timeout;
            public int timeout_2;
            public int timeout_3;
            
        }
        /// <summary>
        /// Also a value type, so device_info must be assigned in place for updates to stick.
        /// </summary>
        private struct dev_info
        {
            public int dev_type;
            public string fw_version;
            public int num_prog;
            public int net_addr;
            public int product_date;
            public int bits;
            public bool BLE_Enable;
            public UInt64 BLE_mask_advert_param;
            public uint BLE_interval;
            public string BLE_name;
            public string MAC;
        }
        public delegate String getMaskedTextBoxStringDelegate(MaskedTextBox mtb);
        public delegate String getTextBoxStringDelegate(TextBox tbox);
        public delegate void insertListBoxItemDelegate(ListBox lbox, String str);
        public delegate void insertRichTextBoxItemDelegate(RichTextBox rtbox, String str);
        public delegate void setCheckBoxDelegate(CheckBox cbox, Boolean state);
        public delegate void setComboBoxSelectedIndexDelegate(ComboBox cbox, int index);
        public delegate void setLabelStringDelegate(Label lbl, String str);
        public delegate void setTextBoxStringDelegate(TextBox tbox, String str);
        public delegate void setToolStripTextDelegate(ToolStripStatusLabel ts, String str);

        /// <summary>
        /// Fixes the length of the messages array when the form is constructed. Later changes to
        /// the count need a new array.
        /// </summary>
        const int MaxMessages = 20;
        CANMessage[] messages = new CANMessage[MaxMessages];
        int messageCount = 0;
        int lang_type = 1;
        dev_info device_info;
        Update_fw update_fw;
        /// <summary>
        /// A System.Timers.Timer, unlike timer_info, so code run from its events does not run on
        /// the UI thread.
        /// </summary>
        System.Timers.Timer timer;
        int timer_ticks = 0;
        /// <summary>
        /// These flags are volatile, so a write made on one thread is seen by reads on another
        /// without a lock.
        /// </summary>
        volatile bool serialportcloseflag = false;
        volatile bool flag_to_close_serial = false;
        volatile bool zapros_proc_on = false;
        volatile bool test_proc_on = false;
        int waitserialportcount = 0;
        int evrovia_update_process = 0;
        int save_settings_count = 0;
        string sourceFilePath = "";
        string targetVolumeLabel = "EVROVIA";
        List<string> listLog = new List<string>();
        string log_name = "";
        int countRecLog = 0;
        int countRecLog_1 = 0;
        int countRecLog_2 = 0;
        DateTime log_start_time = DateTime.Now;
        DateTime log_stop_time = DateTime.Now;
        bool log_on = false;
        /// <summary>
        /// Grows as bytes are added, with no fixed capacity set here.
        /// </summary>
        List<byte> rx_buffer = new List<byte>();
    }

    /// <summary>
    /// A plain holder of values with no behaviour. All fields default to zero until set.
    /// </summary>
    public class SniffArgs
    {
        public byte net_addr;
        public int speed1;
        public int speed2;
        public int programm;
        public int extid1;
        public int extid2;
    }

    /// <summary>
    /// These are instance fields, not const. Their values mirror the protocol enum (EVROVIA 0,
    /// CANLOG 1), so change both together.
    /// </summary>
    public class Constants
    {
        public byte CANLOG_PROTOCOL = 0x01;
        public byte EVROVIA_PROTOCOL = 0x00;
        /// <summary>
        /// Has no initializer, so it reads zero until assigned.
        /// </summary>
        public int speed1;
    }
}
