// Stand-in for the CAN/BLE module (not its firmware): plays the device on the far end of a socat
// virtual cable and answers the serial protocol from its own state. Every frame it takes is
// printed on standard output as "RX <bytes>".
// Usage: Device.exe PORT [--type N] [--frames FILE] [--fw-out FILE]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

/// <summary>
/// Plays the device end of the serial cable. Main reads the port in chunks into a buffer and drops
/// bytes until a 0xDC start. It waits until the buffer holds the length in the fourth byte plus
/// five bytes, and drops a frame whose trailing CRC does not match. It prints each accepted frame
/// as RX before Handle answers it from the static fields. Replies go through Reply under a lock on
/// the port, because SendFrames writes CAN_RX frames from its own thread after command 9 in program
/// 999.
/// </summary>
static class Device
{
    static int type = 100, netAddr = 1, prog = 1, bits = 1, productDate = 1700000000;
    static uint serial = 12345678, rx1, tx1, rx2, tx2;
    static string fwVersion = "1.0.0", framesFile, fwOut = "firmware.bin";
    static bool bleEnable = true;
    static uint bleInterval = 1000;
    static ulong bleMask = 0x202;
    static string bleName = "OBNERO";
    static byte[] mac = { 0x01, 0x23, 0x45, 0x67, 0x89, 0xAB };
    static byte[] firmware;
    static int firmwareTaken;
    static FileStream port;

    static void Main(string[] args)
    {
        for (int i = 1; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--type") type = int.Parse(args[i + 1]);
            if (args[i] == "--frames") framesFile = args[i + 1];
            if (args[i] == "--fw-out") fwOut = args[i + 1];
        }
        var input = new FileStream(args[0], FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
        port = new FileStream(args[0], FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
        Console.WriteLine("ready");
        var buffer = new List<byte>();
        var chunk = new byte[512];
        int count;
        while ((count = input.Read(chunk, 0, chunk.Length)) > 0)
        {
            buffer.AddRange(chunk.Take(count));
            while (buffer.Count > 0)
            {
                if (buffer[0] != 0xDC) { buffer.RemoveAt(0); continue; }
                if (buffer.Count < 4 || buffer.Count < buffer[3] + 5) break;
                byte[] frame = buffer.Take(buffer[3] + 5).ToArray();
                if (Crc(frame, frame.Length - 1) != frame[frame.Length - 1]) { buffer.RemoveAt(0); continue; }
                buffer.RemoveRange(0, frame.Length);
                Console.WriteLine("RX " + BitConverter.ToString(frame));
                Handle(frame);
            }
        }
    }

    static byte Crc(byte[] data, int count)
    {
        byte crc = 0;
        for (int i = 0; i < count; i++)
        {
            crc ^= data[i];
            for (int bit = 0; bit < 8; bit++)
                crc = (byte)((crc & 1) != 0 ? (crc >> 1) ^ 0x8C : crc >> 1);
        }
        return crc;
    }

    static void Reply(int command, IEnumerable<byte> payload)
    {
        var frame = new List<byte> { 0xDC, (byte)netAddr, (byte)command, (byte)payload.Count() };
        frame.AddRange(payload);
        frame.Add(Crc(frame.ToArray(), frame.Count));
        lock (port)
        {
            port.Write(frame.ToArray(), 0, frame.Count);
            port.Flush();
        }
    }

    static IEnumerable<byte> Status(byte status, params int[] values) =>
        new[] { status }.Concat(values.SelectMany(BitConverter.GetBytes));

    static void Handle(byte[] frame)
    {
        int command = frame[2], length = frame[3];
        int value = length >= 4 ? BitConverter.ToInt32(frame, 4) : 0;
        switch (command)
        {
            case 0: // CMD_GET_INFO
                Reply(0, new[] { (byte)type, (byte)netAddr }.Concat(BitConverter.GetBytes((ushort)prog)).Concat(new[] { (byte)bits })
                    .Concat(BitConverter.GetBytes(productDate)).Concat(BitConverter.GetBytes(serial)).Concat(Encoding.ASCII.GetBytes(fwVersion)));
                return;
            case 1: prog = value; break;
            case 2: netAddr = value; break;
            case 3: UpdateFirmware(frame, length, value); return;
            case 4: // CMD_GET_DATA
                Reply(4, new[] { rx1, tx1, rx2, tx2 }.SelectMany(BitConverter.GetBytes));
                return;
            case 5: bits = value; break;
            case 6: productDate = value; break;
            case 9: // CMD_CHANGE_SPEED: in scanner mode the bus frames start coming
                if (prog == 999 && framesFile != null) new Thread(SendFrames) { IsBackground = true }.Start();
                break;
            case 12: Reply(12, new byte[] { 0 }); return; // CMD_TEST_BUS: bus OK
            case 13: // CMD_GET_BLE_PARAM
                Reply(13, new[] { (byte)(bleEnable ? 1 : 0) }.Concat(BitConverter.GetBytes(bleInterval))
                    .Concat(BitConverter.GetBytes(bleMask)).Concat(Encoding.ASCII.GetBytes(bleName)));
                return;
            case 14: // CMD_SET_BLE_PARAM
                bleEnable = frame[4] != 0;
                bleInterval = BitConverter.ToUInt32(frame, 5);
                bleMask = BitConverter.ToUInt64(frame, 9);
                bleName = Encoding.ASCII.GetString(frame, 17, length - 13);
                break;
            case 15: Reply(15, mac); return; // CMD_GET_MAC
            case 33: return; // bus speeds before the test frames
            case 35: // CAN_TX: bit 30 of the id is bus 2
                if ((BitConverter.ToInt32(frame, 4) & (1 << 30)) != 0) tx2++; else tx1++;
                return;
        }
        Reply(command, new byte[] { 0 });
    }

    static void UpdateFirmware(byte[] frame, int length, int value)
    {
        if (length == 4) // start: value is the file size
        {
            if (type != 188) firmware = new byte[value];
            firmwareTaken = 0;
            Reply(3, Status(0, 0));
            return;
        }
        int size = length - 4;
        if (firmware == null || value != firmwareTaken || value + size > firmware.Length)
        {
            Reply(3, Status(1, firmwareTaken));
            return;
        }
        Array.Copy(frame, 8, firmware, value, size);
        firmwareTaken += size;
        Reply(3, Status(0, firmwareTaken));
        if (firmwareTaken == firmware.Length)
        {
            File.WriteAllBytes(fwOut, firmware);
            firmware = null;
            Console.WriteLine("firmware written to " + fwOut + ", restart");
        }
    }

    // Each line of the frames file is "bus id data" in hex; it goes to the host as CAN_RX (34).
    static void SendFrames()
    {
        foreach (var line in File.ReadAllLines(framesFile).Where(l => l.Trim() != ""))
        {
            var parts = line.Split(' ');
            int bus = Convert.ToInt32(parts[0], 16), id = Convert.ToInt32(parts[1], 16);
            id |= (bus == 2 ? 1 << 30 : 0) | (id > 0x7FF ? 1 << 29 : 0);
            var data = Enumerable.Range(0, 8).Select(i => i * 2 + 2 <= parts[2].Length ? Convert.ToByte(parts[2].Substring(i * 2, 2), 16) : (byte)0);
            Reply(34, BitConverter.GetBytes(id).Concat(data));
            if (bus == 2) rx2++; else rx1++;
            Thread.Sleep(50);
        }
    }
}
