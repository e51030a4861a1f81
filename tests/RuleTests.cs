/*
 * Checks small rules of the form on their own: the CRC, the bitmask of valid macro rows and the
 * tag numbers of the BLE parameter flags.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace OBNERO.Tests
{
    public class RuleTests
    {
        [Fact]
        public void CrcOfOneByte()
        {
            using var form = Ui.Open();
            Assert.Equal((byte)0x5E, form.Call("crc_calc", new byte[] { 0x01 }, (byte)1));
            Assert.Equal((byte)0, form.Call("crc_calc", new byte[] { 0x01 }, (byte)0));
        }

        [Fact]
        public void MacroBitmaskHoldsOnlyValidRows()
        {
            using var form = Ui.Open();
            form.Get<TextBox>("textBoxID1").Text = "1";
            form.Get<MaskedTextBox>("maskedTextBox1").Text = "01";
            form.Get<TextBox>("textBoxID2").Text = "XYZ";
            form.Get<MaskedTextBox>("maskedTextBox2").Text = "02";
            form.Get<TextBox>("textBoxID3").Text = "3";
            form.Get<MaskedTextBox>("maskedTextBox3").Text = "03";
            // Row n sets bit n - 1, and row 2's id XYZ is not hex, so only rows 1 and 3 count,
            // giving 0x5.
            Assert.Equal(0x5, form.Call("get_macros", new int[20], new ulong[20]));
        }

        [Fact]
        public void TagTableMatchesWholeFlagsOnly()
        {
            Assert.Equal(57, Form1.FlagDisplayItem.GetTagNumberByFlag(Form1.CanParamFlags.CAN_PARAM_RPM));
            Assert.Equal(-1, Form1.FlagDisplayItem.GetTagNumberByFlag(Form1.CanParamFlags.CAN_PARAM_RPM | Form1.CanParamFlags.CAN_PARAM_TEMP));
            var tags = Enum.GetValues(typeof(Form1.CanParamFlags)).Cast<Form1.CanParamFlags>().Where(f => f != Form1.CanParamFlags.None).Select(Form1.FlagDisplayItem.GetTagNumberByFlag).ToList();
            // Because a flag with no tag gives -1, all tags being distinct also means at most one
            // flag can lack a tag.
            Assert.Equal(tags.Count, tags.Distinct().Count());
        }
    }
}
