/*
 * Holds the unit's link and profile settings as static fields and wraps each device exchange in a
 * method that calls Modbus_Poll.modbus at unitTargetStationID and returns whether it succeeded.
 * Factory commands go through brademex_factory_command, which writes a command with its value and
 * then polls a status register until the unit is ready. InitQuantitySelection turns a channel
 * mask, such as the one brademex_factory_get_output_mask reads, into per-selection arrays that map
 * list positions to Modbus quantity indexes. Results land in ref parameters or in the shared
 * static fields, so callers read them after a call returns true.
 */
using System;
using System.IO.Ports;
using System.Threading;
using BRADEMEX;
using Modbus_Poll;

namespace Ctrl_Profile
{
    /// <summary>
    /// The unit's profile (link settings, masks, quantities) and the device calls made through
    /// Modbus_Poll.modbus at unitTargetStationID. Each method returns whether the exchange succeeded.
    /// </summary>
    public class ctrl
    {
        // Link
        public static string portName = "/dev/ttyS0";
        public static int portRate = 9600;
        /// <summary>
        /// Must be one of FormMain.dataTypes; parity and stop bits are taken from its position in
        /// that list.
        /// </summary>
        public static string portDataType = "8-N-1";
        public static Parity portParity = Parity.None;
        public static StopBits portStopBits = StopBits.One;
        public static int portReadTimeout = 300;
        public static int portWriteTimeout = 300;
        public static int portMaxTrial = 2;
        public static bool port485 = false;
        public static bool portOpen = false;

        // Unit
        public static byte unitTargetStationID = 1;
        public static int unitTargetStationID_Last = -1;
        // Read from factoryOutputMask, so they follow every read of it (modbus.Open reads it directly).
        public static bool unitEnableOutput1 { get { return (factoryOutputMask & (ushort)IOmode.Output1Off) == 0; } }
        public static bool unitEnableOutput2 { get { return (factoryOutputMask & (ushort)IOmode.Output2Off) == 0; } }
        public static bool unitOutputCurrent1 { get { return (factoryOutputMask & (ushort)IOmode.Output1Current) != 0; } }
        public static bool unitOutputCurrent2 { get { return (factoryOutputMask & (ushort)IOmode.Output2Current) != 0; } }
        public static bool unitTemperatureC2F, unitiAQVOC2CO, unitEvalMode;
        public static ushort unitSenseAirABCPeriod;

        // Factory
        public static uint factoryChannelMask;
        public static ushort factoryOutputMask;
        public static string factoryFwVersion = "";
        public static bool factoryModeEnabled, factoryCalibDacEnabled;
        /// <summary>
        /// Length of factoryDacPoints and the number of registers LoadDACPoints reads.
        /// </summary>
        public const int FACTORY_DAC_POINT_COUNT = 8;
        public static ushort[] factoryDacPoints = new ushort[FACTORY_DAC_POINT_COUNT];

        // UI hand-over
        public static string ctrlStatus = "";
        public static bool configCancelled;
        public static object objectFormMain, objectOpenMenuItem;

        // The six measured quantities; the index is the Modbus quantity index (float index at register 0).
        private static readonly string[] tableName = { "Temperature", "Humidity", "CO2", "VOC", "CO", "HCHO" };
        private static readonly string[] tableUnit = { "°C", "%RH", "ppm", "ppb", "ppm", "ppb" };
        private static readonly string[] tableDigit = { "F1", "F1", "F0", "F0", "F1", "F0" };
        private static readonly short[] tableUpper = { 125, 100, 5000, 1000, 1000, 1000 };
        private static readonly short[] tableLower = { -40, 0, 0, 0, 0, 0 };

        // Per selection index, for the quantities present in the channel mask.
        public static string[] physical_quantitys = new string[0];
        public static string[] physical_quantitys_unit = new string[0];
        public static string[] physical_decimal_digit = new string[0];
        public static short[] quantity_upper = new short[0];
        public static short[] quantity_lower = new short[0];
        /// <summary>
        /// selToMb[sel] is the Modbus quantity index of selection sel; it is rebuilt by each
        /// InitQuantitySelection call.
        /// </summary>
        private static int[] selToMb = new int[0];

        /// <summary>Channel-mask bit i set = quantity i absent; the present ones are listed in order.</summary>
        public static void InitQuantitySelection(uint mask)
        {
            // The first pass counts clear bits, so the arrays get exactly one slot per present
            // quantity; bits above 5 are ignored.
            int n = 0;
            for (int i = 0; i < tableName.Length; i++)
            {
                if ((mask & (1u << i)) == 0)
                    n++;
            }
            physical_quantitys = new string[n];
            physical_quantitys_unit = new string[n];
            physical_decimal_digit = new string[n];
            quantity_upper = new short[n];
            quantity_lower = new short[n];
            selToMb = new int[n];
            n = 0;
            // Example: mask 0x34 (bits 2, 4, 5 set) drops CO2, CO and HCHO, leaving Temperature,
            // Humidity, VOC with selToMb {0, 1, 3}.
            for (int i = 0; i < tableName.Length; i++)
            {
                if ((mask & (1u << i)) != 0)
                    continue;
                physical_quantitys[n] = tableName[i];
                physical_quantitys_unit[n] = tableUnit[i];
                physical_decimal_digit[n] = tableDigit[i];
                quantity_upper[n] = tableUpper[i];
                quantity_lower[n] = tableLower[i];
                selToMb[n++] = i;
            }
        }

        public static int quantity_mb_idx_to_sel(int mbIdx)
        {
            // Returns -1 when the quantity is absent, e.g. index 2 with the mask above.
            return Array.IndexOf(selToMb, mbIdx);
        }

        public static short quantity_sel_to_mb_idx(int sel)
        {
            // Out-of-range selections give -1 rather than throwing.
            if (sel < 0 || sel >= selToMb.Length)
                return -1;
            return (short)selToMb[sel];
        }

        /// <summary>Modbus index of the n-th (1-based) selectable quantity.</summary>
        public static ushort quantity_search_index_by_number(int n)
        {
            // n must run from 1 to the number of present quantities; 0 or a larger n indexes
            // outside selToMb and throws.
            return (ushort)selToMb[n - 1];
        }

        /// <summary>
        /// Writes command and value in one FC16, then polls the status register until it is ready.
        /// </summary>
        public static bool brademex_factory_command(ushort cmd, ushort value)
        {
            // A failed write returns at once, so the status is never polled.
            if (!modbus.WriteUInt16(unitTargetStationID, (ushort)CTRL_PROFILE_MODBUS.FACTORY_COMMAND, 2, new ushort[] { cmd, value }))
                return false;
            ushort status = modbus.FACTORY_SYSTEM_STATUS_NOT_READY;
            // Up to ten reads with 50 ms pauses, about half a second plus read time, all blocking
            // the calling thread; a failed read counts as a try, and false means the unit never
            // reported ready.
            for (int i = 0; i < 10; i++)
            {
                if (modbus.ReadSingleUInt16(unitTargetStationID, (ushort)CTRL_PROFILE_MODBUS.FACTORY_SYSTEM_STATUS, ref status)
                    && status == modbus.FACTORY_SYSTEM_STATUS_READY)
                    return true;
                Thread.Sleep(50);
            }
            return false;
        }

        public static bool brademex_factory_unlock()
        {
            return brademex_factory_command(0x0100, 0);
        }

        /// <summary>mode 1 enters DAC output mode, 0 leaves it.</summary>
        public static bool brademex_factory_dac(int mode)
        {
            if (!brademex_factory_command(0x0400, (ushort)mode))
                return false;
            // Recorded only after the command succeeds; any mode other than 1 counts as off.
            factoryCalibDacEnabled = (mode == 1);
            return true;
        }

        public static bool brademex_factory_get_output_mask()
        {
            ushort[] channel = new ushort[2];
            // The output mask is read into factoryOutputMask itself, from which the
            // unitEnableOutput and unitOutputCurrent properties derive; the input mask spans two
            // registers.
            if (!modbus.ReadSingleUInt16(unitTargetStationID, (ushort)CTRL_PROFILE_MODBUS.FACTORY_WHICH_OUTPUT_CHANNEL_AVAILABLE, ref factoryOutputMask)
                || !modbus.ReadUInt16(unitTargetStationID, (ushort)CTRL_PROFILE_MODBUS.FACTORY_WHICH_INPUT_CHANNEL_AVAILABLE, 2, ref channel))
                return false;
            // Low word first: registers 0x0005 then 0x0001 give 0x00010005.
            factoryChannelMask = ((uint)channel[1] << 16) | channel[0];
            return true;
        }

        /// <summary>Two characters a register, the first in the high byte; trailing NULs and spaces cut.</summary>
        public static bool brademex_get_string(ushort reg, ushort count, ref string value)
        {
            ushort[] regs = new ushort[count];
            if (!modbus.ReadUInt16(unitTargetStationID, reg, count, ref regs))
                return false;
            char[] chars = new char[count * 2];
            for (int i = 0; i < count; i++)
            {
                // High byte first: register 0x4142 yields 'A' then 'B'; each byte becomes one char
                // with no text decoding.
                chars[2 * i] = (char)(regs[i] >> 8);
                chars[2 * i + 1] = (char)(regs[i] & 0xFF);
            }
            // Only the end is trimmed, so inner NULs stay; a block of all NULs gives an empty
            // string.
            value = new string(chars).TrimEnd('\0', ' ');
            return true;
        }

        public static bool brademex_fw_version(ref string version)
        {
            // Eight registers give at most sixteen characters.
            return brademex_get_string((ushort)CTRL_PROFILE_MODBUS.UNIT_FW_VERSION, 8, ref version);
        }

        public static bool brademex_read_output_config(ushort reg, ref short quantity)
        {
            return modbus.ReadSingleInt16(unitTargetStationID, reg, ref quantity);
        }

        public static bool brademex_write_output_config(ushort reg, short quantity)
        {
            return modbus.WriteSingleInt16(unitTargetStationID, reg, quantity);
        }

        /// <summary>baud and frame are indexes of FormMain's baudrates and dataTypes.</summary>
        public static bool brademex_read_setting(ref ushort id, ref ushort baud, ref ushort frame, ref float baro)
        {
            // Station ID, baud index and frame index sit in three consecutive registers from
            // UNIT_STATION_ID; the pressure is a separate float register.
            ushort[] regs = new ushort[3];
            if (!modbus.ReadUInt16(unitTargetStationID, (ushort)CTRL_PROFILE_MODBUS.UNIT_STATION_ID, 3, ref regs)
                || !modbus.ReadSingleFloat(unitTargetStationID, (ushort)CTRL_PROFILE_MODBUS.UNIT_AIR_PRESSURE, ref baro))
                return false;
            // The indexes are passed on as read, with no range check here.
            id = regs[0];
            baud = regs[1];
            frame = regs[2];
            return true;
        }

        /// <summary>
        /// The pressure goes first; station ID, baud and frame go last in one FC16, so the unit
        /// still answers at the old address and link settings before it moves to the new ones.
        /// </summary>
        public static bool brademex_write_setting(ushort id, ushort baud, ushort frame, float baro)
        {
            // The && stops after a failed pressure write, so the link registers are then not
            // written.
            return modbus.WriteSingleFloat(unitTargetStationID, (ushort)CTRL_PROFILE_MODBUS.UNIT_AIR_PRESSURE, baro)
                && modbus.WriteUInt16(unitTargetStationID, (ushort)CTRL_PROFILE_MODBUS.UNIT_STATION_ID, 3, new ushort[] { id, baud, frame });
        }

        /// <summary>An on/off register: 1 = active.</summary>
        private static bool read_active(CTRL_PROFILE_MODBUS reg, ref bool active)
        {
            ushort value = 0;
            if (!modbus.ReadSingleUInt16(unitTargetStationID, (ushort)reg, ref value))
                return false;
            // Any value other than 1, such as 2, reads as inactive.
            active = (value == 1);
            return true;
        }

        public static bool brademex_co2_get_ADC(ref bool active)
        {
            return read_active(CTRL_PROFILE_MODBUS.CO2_ADC_CORRECTION, ref active);
        }

        public static bool brademex_co2_set_ADC(bool active)
        {
            // Written as 1 or 0, matching what read_active treats as active.
            return modbus.WriteSingleUInt16(unitTargetStationID, (ushort)CTRL_PROFILE_MODBUS.CO2_ADC_CORRECTION, (ushort)(active ? 1 : 0));
        }

        public static bool brademex_front_filter_active_get(ref bool active)
        {
            return read_active(CTRL_PROFILE_MODBUS.FRONT_FILTER_ACTIVE, ref active);
        }

        public static bool brademex_front_filter_get(int n, ref ushort ms)
        {
            // n offsets from FRONT_FILTER_TIME, so n = 2 reads the third filter-time register; n
            // is not range-checked.
            return modbus.ReadSingleUInt16(unitTargetStationID, (ushort)((int)CTRL_PROFILE_MODBUS.FRONT_FILTER_TIME + n), ref ms);
        }

        public static bool brademex_factory_value_push_read(ushort reg, ref ushort value)
        {
            return modbus.ReadSingleUInt16(unitTargetStationID, reg, ref value);
        }

        /// <summary>Reads the DAC calibration points into factoryDacPoints (UI05.Calib.SetDAC edits them).</summary>
        public static bool LoadDACPoints()
        {
            return modbus.ReadUInt16(unitTargetStationID, (ushort)CTRL_PROFILE_MODBUS.FACTORY_DAC_POINTS, FACTORY_DAC_POINT_COUNT, ref factoryDacPoints);
        }
    }
}
