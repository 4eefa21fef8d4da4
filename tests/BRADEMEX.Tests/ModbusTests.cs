using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Ctrl_Profile;
using Modbus_Poll;
using Xunit;
using static BRADEMEX.Tests.App;

namespace BRADEMEX.Tests
{
    public class ModbusTests
    {
        [Fact]
        public void LostLinkWhilePollingStopsWithErrorBox()
        {
            using (var unit = new Unit())
            {
                var f = Open(unit.Port);
                Tab(f, 1);
                // timerDisplay is the form's polling timer; it must be running on tab 1 before the
                // link is broken.
                var timer = Get<System.Windows.Forms.Timer>(f, "timerDisplay");
                Assert.True(timer.Enabled);
                unit.Set("128 u16 77");   // station 1 is gone
                string text = "";
                bool pollingAtBox = false;
                WithDialog<UI05.AckBox>(() => Tick(f), d =>
                {
                    // Stopped before the box shows (stopped here too, else box after box).
                    pollingAtBox |= timer.Enabled;
                    timer.Stop();
                    text += d.Controls.OfType<Label>().First().Text;
                    d.Controls.OfType<Button>().First().PerformClick();
                });
                Assert.Contains("polling stopped", text);
                Assert.False(pollingAtBox);
                f.Close();
            }
        }

        [Fact]
        public void ExitStopsPollingLeavesDacClosesLinkAndLogSavesLabels()
        {
            using (var unit = new Unit())
            {
                var f = Open(unit.Port);
                Tab(f, 1);
                var timer = Get<System.Windows.Forms.Timer>(f, "timerDisplay");
                Assert.True(timer.Enabled);
                // Moving display label 2 gives a known geometry that exit must save to the ini as
                // label2=x,y,w,h.
                Get<Label[]>(f, "_LabelDisp")[2].SetBounds(33, 44, 120, 25);
                // The unit is in DAC output mode (command 0x0400, value 1), and the program knows it.
                unit.Set("1024 u16 0x0400", "1025 u16 1");
                // The flag is set by hand to match the DAC mode written to the unit, so exit has a
                // DAC output to leave.
                ctrl.factoryCalibDacEnabled = true;

                Get<ToolStripMenuItem>(f, "exitToolStripMenuItem").PerformClick();
                Application.DoEvents();
                Assert.False(timer.Enabled);
                Assert.False(ctrl.factoryCalibDacEnabled);
                Assert.False(modbus.IsOpen());
                Assert.Null(Get<StreamWriter>(f, "_record_logger_sw").BaseStream);
                Assert.Contains("label2=33,44,120,25", File.ReadAllLines(Ini));

                // After exit the test reopens the port itself: the command word stays 0x0400 while
                // the value is back to 0, showing exit wrote the unit out of DAC mode.
                ushort[] cmd = new ushort[2];
                Assert.True(modbus.TryOpen(unit.Port));
                try { Assert.True(modbus.ReadUInt16(1, 1024, 2, ref cmd)); }
                finally { modbus.TryClose(); }
                Assert.Equal(new ushort[] { 0x0400, 0 }, cmd);
            }
        }

        [Fact]
        public void ReplyChecks()
        {
            RawLink(seen =>
            {
                ushort[] v = new ushort[1];
                answer = q => Reply(q, 7);
                // A one-register FC3 reply carrying 7 must come back as v[0] = 7 with an OK return
                // code.
                Assert.True(modbus.SendFc3(1, 0, 1, ref v));
                Assert.Equal(7, v[0]);
                Assert.Equal((int)Code.RETURN_OK, modbus.modbusReturnCode);

                // Byte 4 is the low data byte; it is flipped after the CRC was computed, so the
                // frame fails the CRC check.
                answer = q => { var r = Reply(q, 7); r[4] ^= 1; return r; };
                Assert.False(modbus.SendFc3(1, 0, 1, ref v));
                Assert.Equal((int)Code.RETURN_MODBUS_CRC_ERROR, modbus.modbusReturnCode);

                // An exception reply (function 0x83) with code 2; the return code takes the
                // exception code and the status names it.
                answer = q => Crc(new byte[] { 1, 0x83, 2, 0, 0 });
                Assert.False(modbus.SendFc3(1, 0, 1, ref v));
                Assert.Equal(2, modbus.modbusReturnCode);
                Assert.Contains("ILLEGAL DATA ADDRESS", modbus.modbusStatus);
                // Code 12 is outside the codes the status text knows, giving UNKNOWN.
                answer = q => Crc(new byte[] { 1, 0x83, 12, 0, 0 });
                Assert.False(modbus.SendFc3(1, 0, 1, ref v));
                Assert.Contains("UNKNOWN", modbus.modbusStatus);

                // A good frame from station 2 to a request for station 1.
                answer = q => { var r = Reply(q, 7); r[0] = 2; return Crc(r); };
                // The CRC is recomputed after changing the station byte, so the frame is sound and
                // only the station check can reject it; with the check off the same reply passes.
                modbus.CheckStationID = true;
                Assert.False(modbus.SendFc3(1, 0, 1, ref v));
                Assert.Equal((int)Code.RETURN_MODBUS_WRONG_ADDR, modbus.modbusReturnCode);
                modbus.CheckStationID = false;
                Assert.True(modbus.SendFc3(1, 0, 1, ref v));

                // Writes: the echo must carry the address and value (FC6) or count (FC16) sent.
                answer = q => Reply(q);
                // Reply echoes the first six request bytes, which is a correct FC6 or FC16 answer.
                Assert.True(modbus.SendFc6(1, 1024, 0x1234));
                Assert.True(modbus.SendFc16(1, 1024, 2, new ushort[] { 1, 2 }));
                // Byte 5 is the low byte of the echoed value (FC6) or count (FC16); with the CRC
                // redone, only the echo comparison fails.
                answer = q => { var r = Reply(q); r[5] ^= 1; return Crc(r); };
                Assert.False(modbus.SendFc6(1, 1024, 0x1234));
                Assert.Equal("Writen response mismatch", modbus.modbusStatus);
                Assert.False(modbus.SendFc16(1, 1024, 2, new ushort[] { 1, 2 }));
                Assert.Equal("Writen response mismatch", modbus.modbusStatus);
            });
        }

        [Fact]
        public void FloatWordOrder()
        {
            // 1.5f = 0x3FC00000
            RawLink(seen =>
            {
                // reorderFloat picks the word order: false puts the low word of each float first,
                // true the high word. 1.5f is 0x3FC00000 and -2.5f is 0xC0200000.
                foreach (bool highFirst in new[] { false, true })
                {
                    modbus.reorderFloat = highFirst;
                    // Four registers hold the two floats in the order the current setting expects.
                    ushort[] regs = highFirst ? new ushort[] { 0x3FC0, 0, 0xC020, 0 } : new ushort[] { 0, 0x3FC0, 0, 0xC020 };
                    answer = q => Reply(q, regs);
                    float one = 0;
                    float[] two = new float[2];
                    Assert.True(modbus.ReadSingleFloat(1, 0, ref one));
                    Assert.True(modbus.ReadFloat(1, 0, 2, ref two));
                    Assert.Equal(1.5f, one);
                    Assert.Equal(new[] { 1.5f, -2.5f }, two);

                    answer = q => Reply(q);
                    seen.Clear();
                    Assert.True(modbus.WriteSingleFloat(1, 0, 1.5f));
                    Assert.True(modbus.WriteFloat(1, 0, 2, new[] { 1.5f, -2.5f }));
                    // Bytes expected in the written data, big-endian within each register, words
                    // ordered as set.
                    byte[] one16 = highFirst ? new byte[] { 0x3F, 0xC0, 0, 0 } : new byte[] { 0, 0, 0x3F, 0xC0 };
                    byte[] two16 = highFirst ? new byte[] { 0x3F, 0xC0, 0, 0, 0xC0, 0x20, 0, 0 } : new byte[] { 0, 0, 0x3F, 0xC0, 0, 0, 0xC0, 0x20 };
                    // An FC16 request has seven header bytes (station, function, address, count,
                    // byte count) before its data.
                    Assert.Equal(one16, seen[0].Skip(7).Take(4));
                    Assert.Equal(two16, seen[1].Skip(7).Take(8));
                }
            });
        }

        [Fact]
        public void RetriesThenGivesUp()
        {
            // maxTrial is private, so it is read by reflection to tie the count to the program's
            // own setting.
            int maxTrial = (int)typeof(modbus).GetField("maxTrial", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            RawLink(seen =>
            {
                ushort v = 0;
                // Silence for every request: the read is sent once and retried maxTrial times, so
                // seen holds maxTrial + 1 frames.
                answer = q => null;
                Assert.False(modbus.ReadSingleUInt16(1, 0, ref v));
                Assert.Equal((int)Code.RETURN_MODBUS_GENERIC_IO_ERROR, modbus.modbusReturnCode);
                Assert.Equal(maxTrial + 1, seen.Count);

                // The unit answers the third request of a write.
                seen.Clear();
                // answer runs after the request is added to seen, so the count is 3 on the third
                // request, which gets the echo.
                answer = q => seen.Count < 3 ? null : Reply(q);
                Assert.True(modbus.WriteSingleUInt16(1, 5, 9));
                Assert.Equal(3, seen.Count);
            });
        }

        // The test unit's reply to a request (null: silence).
        private static Func<byte[], byte[]> answer;

        /// <summary>A raw socat pty pair, no stand-in: the test answers the master's requests.</summary>
        private static void RawLink(Action<List<byte[]>> body)
        {
            // A fresh directory per call keeps the pty link names from clashing with an earlier
            // run.
            string dir = Path.Combine(Path.GetTempPath(), "raw" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string x = Path.Combine(dir, "x"), y = Path.Combine(dir, "y");
            // socat joins two raw ptys without echo and makes the symlinks x and y; the program
            // opens x and the test uses y.
            var socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + x + " pty,raw,echo=0,link=" + y) { UseShellExecute = false });
            var seen = new List<byte[]>();
            try
            {
                // socat creates the links after it starts, so this waits up to 50 × 100 ms for
                // both.
                for (int i = 0; i < 50 && !(File.Exists(x) && File.Exists(y)); i++)
                    Thread.Sleep(100);
                // Separate read and write streams on y with a one-byte buffer, so each request
                // byte reaches Request as soon as it arrives.
                var rx = new FileStream(y, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
                var tx = new FileStream(y, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
                new Thread(() =>
                {
                    try
                    {
                        byte[] q;
                        // Request returns null at end of stream; an exception once socat is killed
                        // also ends the loop quietly.
                        while ((q = Request(rx)) != null)
                        {
                            lock (seen)
                                seen.Add(q);
                            // A null answer writes nothing, which the master sees as a timeout.
                            byte[] r = answer(q);
                            if (r != null)
                            {
                                tx.Write(r, 0, r.Length);
                                tx.Flush();
                            }
                        }
                    }
                    catch (Exception) { }
                }) { IsBackground = true }.Start();
                // The modbus statics are used directly; the status string explains a failed open.
                Assert.True(modbus.TryOpen(x), modbus.modbusStatus);
                try { body(seen); }
                finally
                {
                    modbus.TryClose();
                    // Tests change these static flags, so they are put back to false for the tests
                    // that follow.
                    modbus.CheckStationID = false;
                    modbus.reorderFloat = false;
                }
            }
            finally
            {
                socat.Kill();
                socat.WaitForExit();
                Directory.Delete(dir, true);
            }
        }

        private static byte[] Request(Stream s)
        {
            var q = new List<byte>();
            // Reads until a whole request is in: need starts at 2 to get the function code, then
            // becomes 8 for a fixed-size frame (station, function, address, value or count, CRC).
            for (int need = 2; q.Count < need;)
            {
                int b = s.ReadByte();
                if (b < 0)
                    return null;
                q.Add((byte)b);
                // For FC16, seven bytes are needed to learn the byte count q[6], then the frame is
                // 9 + q[6] long; writing two registers gives q[6] = 4 and 13 bytes.
                if (q.Count >= 2)
                    need = q[1] != 16 ? 8 : q.Count < 7 ? 7 : 9 + q[6];
            }
            return q.ToArray();
        }

        // A correct reply: FC3 with regs, FC6/FC16 the echo.
        private static byte[] Reply(byte[] q, params ushort[] regs)
        {
            // Any function other than FC3 gets its first six bytes echoed plus two CRC bytes,
            // which is the correct write reply.
            if (q[1] != 3)
                return Crc(q.Take(6).Concat(new byte[2]).ToArray());
            // The register count is the big-endian word at bytes 4..5; a request for 2 registers
            // yields station, 3, 4, then four data bytes and the CRC.
            int n = q[4] << 8 | q[5];
            var r = new List<byte> { q[0], 3, (byte)(2 * n) };
            for (int i = 0; i < n; i++)
                r.AddRange(new[] { (byte)(regs[i] >> 8), (byte)regs[i] });
            // Two spare bytes are added because Crc writes into the last two bytes of the array it
            // is given.
            return Crc(r.Concat(new byte[2]).ToArray());
        }

        private static byte[] Crc(byte[] m)
        {
            // The Modbus RTU CRC-16: start at 0xFFFF and shift right with the reflected polynomial
            // 0xA001, over every byte but the last two.
            ushort crc = 0xFFFF;
            for (int i = 0; i < m.Length - 2; i++)
            {
                crc ^= m[i];
                for (int j = 0; j < 8; j++)
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
            }
            // Modbus sends the CRC low byte first.
            m[m.Length - 2] = (byte)crc;
            m[m.Length - 1] = (byte)(crc >> 8);
            return m;
        }
    }
}
