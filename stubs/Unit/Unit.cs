// The unit stand-in: plays the sensor unit, a Modbus RTU slave that only stores registers.
// Usage: mono Unit.exe <port path> <register file>. The port is one end of a socat pty pair
// (raw, no echo); the program under test opens the other end.
// Each station is a plain 65536-entry register array, but only two banks exist: registers
// 0..2047 and 40960..41023. It answers FC3 (read holding registers), FC6 (write single, echoed)
// and FC16 (write multiple, address and count echoed); a range outside one bank gets exception 2,
// any other function exception 1; a frame with a bad CRC gets no reply. A station answers when
// the request's address equals its register 128, so a written station ID moves it; other
// addresses get no reply. Frames are told apart by length (FC3 and FC6: 8 bytes, FC16: 9 + byte
// count; another function: what arrives before a 50 ms gap); a frame cut by such a gap is dropped.
// Register file (read at start and again, before a request, whenever its modification time has
// changed; a reload replaces everything, so what the program wrote stays only until the file
// changes). One entry a line, a line starting with '#' is a comment:
//   station N          starts a station; its register 128 is N unless the file sets 128
//   REG u16 VALUE      decimal or 0x hex; negative values are stored as two's complement
//   REG float VALUE    two registers, low word first
//   REG str TEXT       the rest of the line, two chars a register (first in the high byte),
//                      8 registers, padded with 0
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;

namespace Unit
{
    class Program
    {
        const int Gap = 50;
        static string regFile;
        static DateTime loaded;
        static List<ushort[]> stations;
        static BlockingCollection<byte> rx = new BlockingCollection<byte>();
        static FileStream tx;

        static void Main(string[] args)
        {
            regFile = args[1];
            Load();
            FileStream input = new FileStream(args[0], FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            tx = new FileStream(args[0], FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
            new Thread(() =>
            {
                byte[] buf = new byte[256];
                int n;
                try
                {
                    while ((n = input.Read(buf, 0, buf.Length)) > 0)
                        for (int i = 0; i < n; i++)
                            rx.Add(buf[i]);
                }
                catch (IOException)
                {
                }
                Environment.Exit(0);
            }).Start();
            Console.WriteLine("ready");
            while (true)
            {
                byte[] frame = ReadFrame();
                if (frame == null)
                    continue;
                if (File.GetLastWriteTimeUtc(regFile) != loaded)
                    Load();
                Handle(frame);
            }
        }

        static void Load()
        {
            loaded = File.GetLastWriteTimeUtc(regFile);
            stations = new List<ushort[]>();
            ushort[] r = null;
            foreach (string raw in File.ReadAllLines(regFile))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                string[] t = line.Split(new[] { ' ', '\t' }, 3, StringSplitOptions.RemoveEmptyEntries);
                if (t[0] == "station")
                {
                    r = new ushort[65536];
                    r[128] = (ushort)Number(t[1]);
                    stations.Add(r);
                    continue;
                }
                int reg = Number(t[0]);
                if (t[1] == "u16")
                    r[reg] = (ushort)Number(t[2].Split(' ', '\t')[0]);
                else if (t[1] == "float")
                {
                    byte[] b = BitConverter.GetBytes(float.Parse(t[2].Split(' ', '\t')[0], CultureInfo.InvariantCulture));
                    r[reg] = (ushort)(b[1] << 8 | b[0]);
                    r[reg + 1] = (ushort)(b[3] << 8 | b[2]);
                }
                else
                {
                    string s = t.Length > 2 ? t[2] : "";
                    for (int i = 0; i < 8; i++)
                        r[reg + i] = (ushort)((2 * i < s.Length ? s[2 * i] : 0) << 8 | (2 * i + 1 < s.Length ? s[2 * i + 1] : 0));
                }
            }
        }

        static int Number(string s)
        {
            return s.StartsWith("0x") ? Convert.ToInt32(s.Substring(2), 16) : int.Parse(s);
        }

        // Bytes a frame needs, from what has come so far; int.MaxValue: read up to a gap.
        static int Need(List<byte> f)
        {
            if (f.Count < 2)
                return 2;
            if (f[1] == 3 || f[1] == 6)
                return 8;
            if (f[1] == 16)
                return f.Count < 7 ? 7 : 9 + f[6];
            return int.MaxValue;
        }

        static byte[] ReadFrame()
        {
            List<byte> f = new List<byte> { rx.Take() };
            byte b;
            int n;
            while ((n = Need(f)) > f.Count && rx.TryTake(out b, Gap))
                f.Add(b);
            return (f.Count == n || (n == int.MaxValue && f.Count >= 4)) ? f.ToArray() : null;
        }

        static ushort Crc(byte[] m, int len)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < len; i++)
            {
                crc ^= m[i];
                for (int j = 0; j < 8; j++)
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
            }
            return crc;
        }

        static void Handle(byte[] f)
        {
            int len = f.Length;
            if (Crc(f, len - 2) != (f[len - 2] | f[len - 1] << 8))
                return;
            ushort[] r = stations.Find(s => s[128] == f[0]);
            if (r == null)
                return;
            byte fc = f[1];
            byte[] reply;
            if (fc != 3 && fc != 6 && fc != 16)
                reply = new byte[] { f[0], (byte)(fc | 0x80), 1, 0, 0 };
            else
            {
                int start = f[2] << 8 | f[3], count = fc == 6 ? 1 : f[4] << 8 | f[5];
                if (!(start + count <= 2048 || (start >= 40960 && start + count <= 41024)))
                    reply = new byte[] { f[0], (byte)(fc | 0x80), 2, 0, 0 };
                else if (fc == 3)
                {
                    reply = new byte[5 + 2 * count];
                    reply[0] = f[0];
                    reply[1] = fc;
                    reply[2] = (byte)(2 * count);
                    for (int i = 0; i < count; i++)
                    {
                        reply[3 + 2 * i] = (byte)(r[start + i] >> 8);
                        reply[4 + 2 * i] = (byte)r[start + i];
                    }
                }
                else
                {
                    for (int i = 0; i < count; i++)
                        r[start + i] = (ushort)(fc == 6 ? f[4] << 8 | f[5] : f[7 + 2 * i] << 8 | f[8 + 2 * i]);
                    reply = new byte[8];
                    Array.Copy(f, reply, 6);
                }
            }
            ushort crc = Crc(reply, reply.Length - 2);
            reply[reply.Length - 2] = (byte)crc;
            reply[reply.Length - 1] = (byte)(crc >> 8);
            tx.Write(reply, 0, reply.Length);
            tx.Flush();
        }
    }
}
