/*
 * Tests the macro page without a device: the shift buttons of the 20 hex rows, saving the rows to
 * XML and loading them from a key=value text file. Message boxes and file dialogs are answered
 * before the button press through Ui, so the tests run unattended.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace OBNERO.Tests
{
    public class MacroTests
    {
        // Shift buttons of rows 1-20 as (left, right).
        static readonly int[,] Shifts = { { 6, 7 }, { 9, 8 }, { 11, 10 }, { 13, 12 }, { 15, 14 }, { 50, 48 }, { 54, 52 }, { 58, 56 }, { 62, 60 }, { 66, 64 },
            { 20, 25 }, { 19, 24 }, { 18, 23 }, { 17, 22 }, { 16, 21 }, { 70, 78 }, { 72, 68 }, { 82, 77 }, { 81, 85 }, { 86, 76 } };

        static MaskedTextBox Row(Form1 form, int row) => form.Get<MaskedTextBox>("maskedTextBox" + row);

        [Fact]
        public void StartShowsTheWindowAndTheBleParameters()
        {
            using var form = Ui.Open();
            var list = form.Get<CheckedListBox>("checkedListBox1");
            Assert.True(form.Visible);
            // Opening the form must fill 41 BLE parameter items.
            Assert.Equal(41, list.Items.Count);
            Assert.Contains("57 - CAN_PARAM_RPM", list.Items.Cast<object>().Select(i => i.ToString()));
        }

        [Fact]
        public void EachShiftButtonShiftsItsOwnRow()
        {
            using var form = Ui.Open();
            for (int row = 1; row <= 20; row++)
            {
                // Every row is reset before each pair of presses, so each check starts with the
                // top and bottom bits set.
                for (int r = 1; r <= 20; r++) Row(form, r).Text = "8000000000000001";
                form.Press("button" + Shifts[row - 1, 0]);
                // The left shift drops the top bit and doubles the rest: 0x8000000000000001
                // becomes 0x0000000000000002, not 3, so nothing rotates round.
                Assert.Equal("0000000000000002", Row(form, row).Text);
                form.Press("button" + Shifts[row - 1, 1]);
                // The right shift then halves 2 back to 1.
                Assert.Equal("0000000000000001", Row(form, row).Text);
                // The other 19 rows must keep the starting value, so each button touches only its
                // own row.
                Assert.Equal(19, Enumerable.Range(1, 20).Count(r => Row(form, r).Text == "8000000000000001"));
            }
        }

        [Fact]
        public void ShiftOnAnEmptyOrNonHexRowLeavesIt()
        {
            using var form = Ui.Open();
            // button20 and button25 are row 11's pair; an empty row and a non-hex row must both
            // stay as they are.
            form.Press("button20");
            Assert.Equal("", Row(form, 11).Text);
            Row(form, 11).Text = "ZZ";
            form.Press("button25");
            Assert.Equal("ZZ", Row(form, 11).Text);
        }

        [Fact]
        public void SaveMacrosWritesTheXml()
        {
            using var form = Ui.Open();
            form.Get<TextBox>("textBoxID1").Text = "123";
            Row(form, 1).Text = "01-A2-FF";
            form.Get<ComboBox>("uiBaudrate2").SelectedIndex = 2;
            string path = Path.Combine(Path.GetTempPath(), "macros.xml");
            // The old file is deleted so that the load reads what this save wrote.
            File.Delete(path);
            Ui.AnswerFileDialog(path);
            string message = null;
            // Records the message box text and answers the box.
            Ui.AnswerMessageBox(text => (message = text) != null);
            form.Press("button26");
            var xml = System.Xml.Linq.XDocument.Load(path).Root;
            Assert.Equal("0", xml.Element("SubProgramNumber").Value);
            Assert.Equal("11 bit", xml.Element("CAN1Type").Value);
            Assert.Equal("500000", xml.Element("CAN2BaudRate").Value);
            Assert.Equal(20, xml.Elements("ID").Count());
            Assert.Equal(20, xml.Elements("MSG").Count());
            // The id is padded to eight hex digits, and the row, without its dashes, to sixteen.
            Assert.Equal("00000123", xml.Elements("ID").First().Value);
            Assert.Equal("000000000001A2FF", xml.Elements("MSG").First().Value);
            Assert.Equal("Макрос сохранен!", message);
        }

        [Fact]
        public void LoadMacrosFillsTheRowsInFileOrder()
        {
            using var form = Ui.Open();
            string path = Path.Combine(Path.GetTempPath(), "macros.txl");
            File.WriteAllLines(path, new[] {
                "Message3Id=300", "Message3Data=03 04",
                "Message1Id=100", "Message1Data=01 A2 FF",
                "Message2Id=-1", "Message2Data=FF",
            });
            Ui.AnswerFileDialog(path);
            Ui.AnswerMessageBox(text => true);
            form.Press("button27");
            // Rows are filled by message number, not by position in the file, and the entry with
            // id -1 is left out, so Message3 lands in row 2, row 3 stays empty and spaces are
            // dropped from the data.
            Assert.Equal("100", form.Get<TextBox>("textBoxID1").Text);
            Assert.Equal("01A2FF", Row(form, 1).Text);
            Assert.Equal("300", form.Get<TextBox>("textBoxID2").Text);
            Assert.Equal("0304", Row(form, 2).Text);
            Assert.Equal("", form.Get<TextBox>("textBoxID3").Text);
            // The info text must contain 2, the number of rows filled.
            Assert.Contains("2", form.Get<Label>("labelInfo").Text);
        }
    }
}
