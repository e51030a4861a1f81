/*
 * Feeds hand-built frames straight into the form's receive_bytes and reads the counter boxes to
 * check how the parser handles a bad CRC and a frame split across two reads.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace OBNERO.Tests
{
    public class ParserTests
    {
        // A CMD_GET_DATA answer: rx1 = 1, tx1 = 2, rx2 = 3, tx2 = 4.
        static byte[] DataFrame(Form1 form)
        {
            var frame = new List<byte> { 0xDC, 1, 4, 16 };
            foreach (var v in new[] { 1, 2, 3, 4 }) frame.AddRange(System.BitConverter.GetBytes(v));
            // The CRC is the form's own crc_calc over the 20 bytes before it.
            frame.Add((byte)form.Call("crc_calc", frame.ToArray(), (byte)frame.Count));
            return frame.ToArray();
        }

        [Fact]
        public void FrameWithWrongCrcIsDroppedAndTheNextOneTaken()
        {
            using var form = Ui.Open();
            var bad = DataFrame(form);
            // Flipping every bit of the CRC byte must get the frame dropped.
            bad[bad.Length - 1] ^= 0xFF;
            var good = DataFrame(form);
            good[4] = 9; // rx1 = 9
            good[good.Length - 1] = (byte)form.Call("crc_calc", good, (byte)(good.Length - 1));
            form.Call("receive_bytes", bad, bad.Length);
            Assert.Equal("", form.Get<TextBox>("textBoxRx1").Text);
            form.Call("receive_bytes", good, good.Length);
            Assert.Equal("9", form.Get<TextBox>("textBoxRx1").Text);
        }

        [Fact]
        public void FrameSplitAcrossReadsIsJoined()
        {
            using var form = Ui.Open();
            // A junk byte comes before the 0xDC start; the first read carries it and six frame
            // bytes, so it ends inside the payload.
            var frame = new byte[] { 0x00 }.Concat(DataFrame(form)).ToArray();
            form.Call("receive_bytes", frame.Take(7).ToArray(), 7);
            Assert.Equal("", form.Get<TextBox>("textBoxTx2").Text);
            form.Call("receive_bytes", frame.Skip(7).ToArray(), frame.Length - 7);
            Assert.Equal("1", form.Get<TextBox>("textBoxRx1").Text);
            Assert.Equal("4", form.Get<TextBox>("textBoxTx2").Text);
        }
    }
}
