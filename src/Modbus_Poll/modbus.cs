/*
 * Drives one serial port as a Modbus RTU master: it opens and configures the port, frames requests
 * for function codes 3, 6 and 16 with a CRC-16, reads and checks each reply, and offers typed read
 * and write helpers for 16-bit and float values. The typed helpers retry a SendFc3, SendFc6 or
 * SendFc16 call, and each of those builds a frame with BuildMessage, writes it, and validates the
 * reply in GetResponse. All state is static and shared: one SerialPort, the SerialPortHw semaphore
 * that admits one transaction at a time, and the modbusStatus text and modbusReturnCode left by
 * the latest call. Open must succeed first and also loads the unit's factory registers into
 * Ctrl_Profile.ctrl. TryOpen and TryClose bracket a temporary switch of port or settings, used
 * with TryReadFc3 for scanning, and then restore the saved configuration.
 */
using System;
using System.Data.SqlTypes;
using System.IO.Ports;
using System.Threading;


namespace Modbus_Poll
{
    /// <summary>
    /// Every member is static, so all instances and callers share the same port, status text and
    /// retry settings; creating an instance only adds a pin-change subscription.
    /// </summary>
    class modbus
    {
        // FACTORY SYSTEM STATUS
        public const ushort FACTORY_SYSTEM_STATUS_READY = 0;
        public const ushort FACTORY_SYSTEM_STATUS_NOT_READY = 0xFF;

        /// <summary>
        /// When true, float helpers put the high 16-bit word of each float in the first register;
        /// when false, the low word comes first.
        /// </summary>
        public static int _delayLoop = 0;
        public static bool reorderFloat = false;
        /// <summary>
        /// Text describing the outcome of the most recent open, close, read or write; each path
        /// overwrites it.
        /// </summary>
        public static string modbusStatus;
        /// <summary>
        /// When true, GetResponse rejects a valid reply whose address byte differs from the
        /// requested station; Open sets it from CheckSlaveID.
        /// </summary>
        private static bool checkStationID = false;
        /// <summary>
        /// Number of retries after the first attempt in the typed helpers, so 5 gives up to 6
        /// attempts; Open replaces it with its MaxTrial argument.
        /// </summary>
        private static int maxTrial = 5;

        /// <summary>
        /// The single port every method in this class reads, writes and reconfigures.
        /// </summary>
        private static SerialPort sp = new SerialPort();
        /// <summary>
        /// Read timeout saved by Open and SetTimeout so ResetTimeout can put it back.
        /// </summary>
        private static int nReadTimeout;
        private const ushort FirstRegisterAddress = 0;
        /// <summary>
        /// Result code of the last GetResponse: a Code value, or the raw exception code byte when
        /// the device answered with a Modbus exception.
        /// </summary>
        public static int modbusReturnCode = 0;
        private const int DelayMsBeforeRetry = 100;
        private const int WaitMsForBusy = 100;
        private static int ScanMaxTrial = 2;
        private static int ScanRetryDelay = 20;
        /// <summary>
        /// Binary semaphore guarding the port: each transaction, close and reconfiguration holds
        /// it, and waiters give up after SerialPortHwWaitTimeOutMilliSeconds.
        /// </summary>
        public static Semaphore SerialPortHw = new Semaphore(1, 1);
        private const int SerialPortHwWaitTimeOutMilliSeconds = 2000;
        /// <summary>
        /// Scan tables for TryReadFc3: baudRate_id indexes baudrates (0 to 4), and dataType_id
        /// indexes parity and stopbits together (0 to 5), giving None/One, None/Two, Even/One,
        /// Even/Two, Odd/One, Odd/Two.
        /// </summary>
        private static int[] baudrates = new int[] { 9600, 19200, 38400, 57600, 115200 };
        private static Parity[] parity = new Parity[] { Parity.None, Parity.None, Parity.Even, Parity.Even, Parity.Odd, Parity.Odd };
        private static StopBits[] stopbits = new StopBits[] { StopBits.One, StopBits.Two, StopBits.One, StopBits.Two, StopBits.One, StopBits.Two };

        /// <summary>
        /// Open and TryOpen try sp.Open up to this many times, sleeping DelayTrial_OpenPort_ms
        /// between failures.
        /// </summary>
        private const int maxTrial_OpenPort = 3;
        private const int DelayTrial_OpenPort_ms = 100;
        
        /// <summary>
        /// True from TryOpen until TryClose, marking that the port is in a temporary configuration.
        /// </summary>
        public static bool TryOpenNow = false;
        

        /// <summary>
        /// Adds another PinChanged subscription per instance; the finalizer removes one.
        /// </summary>
        public modbus()
        {
            sp.PinChanged += PinChangedHandler;
        }
        ~modbus()
        {
            sp.PinChanged -= PinChangedHandler;
        }

        /// <summary>
        /// On a break condition, drops whatever is in the receive buffer so bytes from the break
        /// are not read as part of a reply.
        /// </summary>
        private static void PinChangedHandler(object sender, SerialPinChangedEventArgs e)
        {
            if (e.EventType == SerialPinChange.Break)
            {
                SerialPort CurrentPort = (SerialPort)sender;
                CurrentPort.DiscardInBuffer();
            }
        }
        /// <summary>
        /// Drops the receive buffer when the port reports a receive error, so the next read starts
        /// from fresh bytes.
        /// </summary>
        private static void PinErrorReceivedHandler(object sender, SerialErrorReceivedEventArgs e)
        {
            SerialPort CurrentPort = (SerialPort)sender;
            CurrentPort.DiscardInBuffer();
        }

        /// <summary>
        /// Returns false without touching the port when it is already open. Otherwise it configures
        /// and opens the port, then reads the factory registers; if the unit does not unlock, the
        /// port is closed again and an error dialog is shown. Returns true only when the whole
        /// sequence succeeds.
        /// </summary>
        public static bool Open(string portName, int baudRate, int databits, Parity parity, StopBits stopBits,
                                int ReadTimeout, int WriteTimeout, int MaxTrial, bool CheckSlaveID)
        {
            if (sp.IsOpen == false)
            {
                sp.PortName = portName;
                sp.BaudRate = baudRate;
                sp.DataBits = databits;
                sp.Parity = parity;
                sp.StopBits = stopBits;
                nReadTimeout = ReadTimeout;
                sp.ReadTimeout = ReadTimeout;
                sp.WriteTimeout = WriteTimeout;
                // DTR and RTS are asserted on every open; TryOpen and TryClose do the same.
                sp.DtrEnable = true;
                sp.RtsEnable = true;
                // Mono's SerialPort does not implement ParityReplace and throws; the port still works.
                try { sp.ParityReplace = 0; } catch (NotImplementedException) { }
                // Set before the factory reads below so their replies are already checked against
                // the station ID.
                checkStationID = CheckSlaveID;

                // The post-decrement loop gives 3 attempts: TryoutCount goes 3 to 2, 2 to 1, 1 to
                // 0, and only a failure with the count already at 0 ends with false.
                int TryoutCount = maxTrial_OpenPort;
                while (TryoutCount-- > 0)
                {
                    try
                    {
                        sp.Open();
                        break;
                    }
                    catch (Exception err)
                    {
                        if (TryoutCount == 0)
                        {
                            modbusStatus = "Error opening " + portName + ": " + err.Message;
                            return false;
                        }
                        else
                        {
                            System.Threading.Thread.Sleep(DelayTrial_OpenPort_ms);
                        }
                    }
                }

                // The reads in this block retry with the maxTrial left from before, because
                // MaxTrial is stored only at the end of Open.
                if (Ctrl_Profile.ctrl.brademex_factory_unlock() == true)
                {
                    Ctrl_Profile.ctrl.factoryFwVersion = "";
                    Ctrl_Profile.ctrl.brademex_fw_version(ref Ctrl_Profile.ctrl.factoryFwVersion);
                    UInt16 ESP32_Followed_By_Eval = 0;
                    modbus.ReadSingleUInt16(Ctrl_Profile.ctrl.unitTargetStationID, (int)BRADEMEX.CTRL_PROFILE_MODBUS.FACTORY_ESP32_FOLLOWED_BY_EVAL_MODE, ref ESP32_Followed_By_Eval);
                    modbus.ReadSingleUInt16(Ctrl_Profile.ctrl.unitTargetStationID, (int)BRADEMEX.CTRL_PROFILE_MODBUS.FACTORY_WHICH_OUTPUT_CHANNEL_AVAILABLE, ref Ctrl_Profile.ctrl.factoryOutputMask);
                    // The input channel mask spans two registers; it is assembled only when both
                    // are read, otherwise factoryChannelMask keeps its earlier value.
                    UInt16[] FactoryChannelMask = new UInt16[2];
                    if (modbus.ReadUInt16(Ctrl_Profile.ctrl.unitTargetStationID,
                        (int)BRADEMEX.CTRL_PROFILE_MODBUS.FACTORY_WHICH_INPUT_CHANNEL_AVAILABLE, 2, ref FactoryChannelMask) == true)
                    {
                        // Register 1 supplies the upper 16 bits and register 0 the lower: words
                        // {0x0003, 0x0001} give 0x00010003.
                        Ctrl_Profile.ctrl.factoryChannelMask = (((UInt32)FactoryChannelMask[1]) << 16) | FactoryChannelMask[0];
                    }
                    // The ABC period register is read only when that quantity's bit is clear in
                    // the channel mask.
                    if ((Ctrl_Profile.ctrl.factoryChannelMask & (UInt16)BRADEMEX.Quantity.senseair_abc_period) == 0)
                    {
                        modbus.ReadSingleUInt16(Ctrl_Profile.ctrl.unitTargetStationID, (int)BRADEMEX.CTRL_PROFILE_MODBUS.SENSE_AIR_ABC_PERIOD, ref Ctrl_Profile.ctrl.unitSenseAirABCPeriod);
                    }
                    Ctrl_Profile.ctrl.unitEvalMode = ESP32_Followed_By_Eval != 0;
                }
                else
                {
                    // Closing here leaves the port shut before the modal dialog blocks, so the
                    // caller sees a closed port when false is returned.
                    Close();
                    BRADEMEX.FormMain main = (BRADEMEX.FormMain)Ctrl_Profile.ctrl.objectFormMain;
                    string error = main.get_local_string("MB_Error");
                    string error_string = main.get_local_string("MB_Communication_Error_Can_Not_Connect") + "\r\n" + main.get_local_string("MB_Check_Config");
                    UI05.AckBox error_notify = new UI05.AckBox(error, error_string);
                    error_notify.ShowDialog();

                    return false;
                }

                // Quantity selection is built from the channel mask just read, or from its
                // previous value if that read failed.
                Ctrl_Profile.ctrl.InitQuantitySelection(Ctrl_Profile.ctrl.factoryChannelMask);

                // Each output flag is the inverse of its mask bit: a clear bit sets the flag true,
                // a set bit sets it false.
                if ((Ctrl_Profile.ctrl.factoryOutputMask & (UInt16)BRADEMEX.IOmode.iaqOC2) == 0)
                {
                    Ctrl_Profile.ctrl.unitiAQVOC2CO = true;
                }
                else
                {
                    Ctrl_Profile.ctrl.unitiAQVOC2CO = false;
                }
                if ((Ctrl_Profile.ctrl.factoryOutputMask & (UInt16)BRADEMEX.IOmode.TemperatureC2F) == 0)
                {
                    Ctrl_Profile.ctrl.unitTemperatureC2F = true;
                }
                else
                {
                    Ctrl_Profile.ctrl.unitTemperatureC2F = false;
                }

                // In eval mode the VOC flag is forced true, and a true temperature flag is cleared
                // after sending factory command 0x201 with argument 0.
                if (Ctrl_Profile.ctrl.unitEvalMode == true)
                {
                    Ctrl_Profile.ctrl.unitiAQVOC2CO = true;
                    if (Ctrl_Profile.ctrl.unitTemperatureC2F == true)
                    {
                        Ctrl_Profile.ctrl.brademex_factory_command(0x201, 0);
                        Ctrl_Profile.ctrl.unitTemperatureC2F = false;
                    }
                }

                // Each enabled output's quantity register is checked; a value that
                // quantity_mb_idx_to_sel maps to -1 is replaced by the next candidate and written
                // back. idx advances only after output 1 is replaced, so output 2 gets candidate 2
                // if output 1 was replaced, else candidate 1.
                UInt16 value = 0;
                int idx = 1;

                if (Ctrl_Profile.ctrl.unitEnableOutput1)
                {
                    if (modbus.ReadSingleUInt16(Ctrl_Profile.ctrl.unitTargetStationID, (int)BRADEMEX.CTRL_PROFILE_MODBUS.OUTPUT1_QUANTITY_ID, ref value))
                    {
                        if (Ctrl_Profile.ctrl.quantity_mb_idx_to_sel(value) == -1)
                        {
                            value = Ctrl_Profile.ctrl.quantity_search_index_by_number(idx);
                            modbus.WriteSingleUInt16(Ctrl_Profile.ctrl.unitTargetStationID, (int)BRADEMEX.CTRL_PROFILE_MODBUS.OUTPUT1_QUANTITY_ID, value);
                            idx++;
                        }
                    }
                }
                if (Ctrl_Profile.ctrl.unitEnableOutput2)
                {
                    if (modbus.ReadSingleUInt16(Ctrl_Profile.ctrl.unitTargetStationID, (int)BRADEMEX.CTRL_PROFILE_MODBUS.OUTPUT2_QUANTITY_ID, ref value))
                    {
                        if (Ctrl_Profile.ctrl.quantity_mb_idx_to_sel(value) == -1)
                        {
                            value = Ctrl_Profile.ctrl.quantity_search_index_by_number(idx);
                            modbus.WriteSingleUInt16(Ctrl_Profile.ctrl.unitTargetStationID, (int)BRADEMEX.CTRL_PROFILE_MODBUS.OUTPUT2_QUANTITY_ID, value);
                        }
                    }
                }
                // Stored last, so only transfers after Open use the new retry count.
                maxTrial = MaxTrial;
                modbusStatus = portName + " opened successfully";
                return true;
            }
            // An already open port is reported as failure so the caller does not assume its
            // settings were applied.
            modbusStatus = portName + " already opened";
            return false;
        }

        /// <summary>
        /// Waits for any running transaction to finish before closing; returns false if the
        /// semaphore is not free within 2000 ms. A port that is not open counts as success.
        /// </summary>
        public static bool Close()
        {
            if (sp.IsOpen)
            {
                if (!SerialPortHw.WaitOne(SerialPortHwWaitTimeOutMilliSeconds))
                    return false;
                try
                {
                    sp.Close();
                    SerialPortHw.Release();
                }
                catch (Exception err)
                {
                    modbusStatus = "Error closing " + sp.PortName + ": " + err.Message;
                    SerialPortHw.Release(1);
                    return false;
                }
                modbusStatus = sp.PortName + " closed successfully";
                return true;
            }
            else
            {
                modbusStatus = sp.PortName + " is not open";
                return true;
            }
        }

        /// <summary>
        /// Multiplies the current read timeout and remembers the old one: 200 ms with TimeoutMulti
        /// 3 becomes 600 ms, and ResetTimeout returns it to 200 ms. Two calls without a reset make
        /// the first multiplied value the restore point.
        /// </summary>
        public static void SetTimeout(int TimeoutMulti)
        {
            if (sp.IsOpen)
            {
                nReadTimeout = sp.ReadTimeout;
                sp.ReadTimeout = sp.ReadTimeout * TimeoutMulti;
            }
        }

        public static void ResetTimeout()
        {
            if (sp.IsOpen)
                sp.ReadTimeout = nReadTimeout;
        }

        /// <summary>
        /// Computes the Modbus CRC-16 (initial value 0xFFFF, reflected polynomial 0xA001) over
        /// every byte except the last two, which are the CRC slot. One step with byte 0x01:
        /// 0xFFFF^0x01=0xFFFE, shift gives 0x7FFF, then the low bit is 1 so shift and XOR give
        /// 0x3FFF^0xA001=0x9FFE. CRC[0] gets the low byte, which Modbus sends first.
        /// </summary>
        private static void GetCRC(byte[] message, ref byte[] CRC)
        {
            //Function expects a modbus message of any length as well as a 2 byte CRC array in which to 
            //return the CRC values:

            ushort CRCFull = 0xFFFF;
            char CRCLSB;

            for (int i = 0; i < (message.Length) - 2; i++)
            {
                CRCFull = (ushort)(CRCFull ^ message[i]);

                for (int j = 0; j < 8; j++)
                {
                    CRCLSB = (char)(CRCFull & 0x0001);
                    // The mask keeps the shift logical, so no high bit is carried in before the
                    // polynomial XOR.
                    CRCFull = (ushort)((CRCFull >> 1) & 0x7FFF);

                    if (CRCLSB == 1)
                        CRCFull = (ushort)(CRCFull ^ 0xA001);
                }
            }
            CRC[1] = (byte)((CRCFull >> 8) & 0xFF);
            CRC[0] = (byte)(CRCFull & 0xFF);
        }
        /// <summary>
        /// Writes address, function code, and start and count as big-endian words into bytes 0 to
        /// 5, then the CRC into the last two bytes. Since the CRC covers every byte before it, any
        /// payload after byte 5 must already be in place. For function 6 the registers argument
        /// carries the value to write.
        /// </summary>
        private static void BuildMessage(byte address, byte type, ushort start, ushort registers, ref byte[] message)
        {
            //Array to receive CRC bytes:
            byte[] CRC = new byte[2];

            message[0] = address;
            message[1] = type;
            message[2] = (byte)(start >> 8);
            message[3] = (byte)start;
            message[4] = (byte)(registers >> 8);
            message[5] = (byte)registers;

            GetCRC(message, ref CRC);
            message[message.Length - 2] = CRC[0];
            message[message.Length - 1] = CRC[1];
        }

        public static bool IsOpen()
        {
            return sp.IsOpen;
        }

        /// <summary>
        /// Reads a reply whose length is given by response.Length and checks it. If the function
        /// code has its high bit set, the array is resized to 5 bytes (address, code, exception
        /// code, CRC), which also changes the caller's array. Returns true only for a normal reply
        /// with a matching CRC and, when checkStationID is on, the expected address.
        /// </summary>
        private static bool GetResponse(byte address, ref byte[] response)
        {
            bool normalResponse = true;
            //Get response
            try
            {
                response[0] = (byte)sp.ReadByte();
                response[1] = (byte)sp.ReadByte();
                if ((response[1] & 0x80) == 0x80)//error state
                {
                    System.Array.Resize<byte>(ref response, 5);
                    normalResponse = false;
                }
                // Each ReadByte waits up to ReadTimeout; a timeout throws and ends in the IO error
                // branch below.
                for (int i = 2; i < response.Length; i++)
                {
                    response[i] = (byte)sp.ReadByte();
                }

                //CRC Check
                byte[] CRC = new byte[2];
                GetCRC(response, ref CRC);
                if ((CRC[0] == response[response.Length - 2]) && (CRC[1] == response[response.Length - 1]))
                {
                    if (normalResponse)
                    {
                        if (checkStationID)
                        {
                            if (response[0] != address)
                            {
                                modbusStatus = "REPLY FROM MISMATCH STATION";
                                modbusReturnCode = (int)Code.RETURN_MODBUS_WRONG_ADDR;
                                return false;
                            }
                        }
                        modbusReturnCode = (int)Code.RETURN_OK;
                        return true;
                    }
                    else
                    {
                        // For an exception reply, byte 2 is the device's exception code; it
                        // becomes both the status text and modbusReturnCode.
                        modbusStatus = GetExceptionString(response[2]);
                        modbusReturnCode = response[2];
                        return false;
                    }
                }
                else
                {
                    modbusStatus = "CRC error";
                    modbusReturnCode = (int)Code.RETURN_MODBUS_CRC_ERROR;
                    return false;
                }
            }
            catch (Exception)
            {
                modbusStatus = "IO error";
                modbusReturnCode = (int)Code.RETURN_MODBUS_GENERIC_IO_ERROR;
                return false;
            }
        }
        /// <summary>
        /// Maps a Modbus exception code to text; codes 12 and above fall back to index 0, so 0x02
        /// gives "ILLEGAL DATA ADDRESS" and 0x0C gives the unknown entry.
        /// </summary>
        private static string GetExceptionString(byte ExCode)
        {
            string[] sExCode = new string[] {
                "NO DEFINE(UNKNOWN ERROR)",
                "ILLEGAL FUNCTION",
                "ILLEGAL DATA ADDRESS",
                "ILLEGAL DATA VALUE",
                "SERVER DEVICE FAILURE",
                "ACKNOWLEDGE",
                "SERVER DEVICE BUSY",
                "NO DEFINE(UNKNOWN ERROR)",
                "MEMORY PARITY ERROR",
                "NO DEFINE(UNKNOWN ERROR)",
                "GATEWAY PATH UNAVAILABLE",
                "GATEWAY TARGET DEVICE FAILED TO RESPOND"
            };
            if (ExCode >= sExCode.Length) ExCode = 0;
            return ("Modbus exception: " + sExCode[ExCode]);
        }

        public static bool CheckStationID
        {
            get
            { return checkStationID; }
            set
            { checkStationID = value; }
        }

        /// <summary>
        /// Reports the inverse of CheckStationID, so a port without address checking is treated as
        /// RS-232.
        /// </summary>
        public static bool IsRS232Now
        {
            get
            { return !checkStationID; }
        }

        /// <summary>
        /// Callers hold SerialPortHw while writing so a request and its reply are not interleaved
        /// with another transaction.
        /// </summary>
        private static void SerialWrite(byte[] buffer, int count)
        {
            sp.Write(buffer, 0, count);
        }

        /// <summary>
        /// Writes registers with function 16. The request is 9 + 2·registers bytes: 7 header bytes
        /// including the byte count, the data, and 2 CRC bytes, so 2 registers give 13 bytes.
        /// values must hold at least registers entries. Returns true only when the reply is valid
        /// and echoes the start address and count.
        /// </summary>
        public static bool SendFc16(byte address, ushort start, ushort registers, ushort[] values)
        {
            if (sp.IsOpen)
            {
                //Function 16 response is fixed at 8 bytes
                byte[] message = new byte[9 + 2 * registers];
                byte[] response = new byte[8];

                try
                {
                    // A semaphore timeout returns false without updating modbusStatus.
                    if (!SerialPortHw.WaitOne(SerialPortHwWaitTimeOutMilliSeconds))
                        return false;
                    sp.DiscardOutBuffer();
                    sp.DiscardInBuffer();

                    //Add bytecount to message:
                    message[6] = (byte)(registers * 2);
                    //Put write values into message prior to sending:
                    for (int i = 0; i < registers; i++)
                    {
                        // Each register goes out high byte first: 0x1234 becomes 0x12, 0x34.
                        message[7 + 2 * i] = (byte)(values[i] >> 8);
                        message[8 + 2 * i] = (byte)(values[i]);
                    }
                    //Build outgoing message:
                    BuildMessage(address, 16, start, registers, ref message);

                    //Send Modbus message to Serial Port:
                    SerialWrite(message, message.Length);
                    bool Fun16_Result = GetResponse(address, ref response);
                    // The semaphore is released as soon as the reply is in, before the echo
                    // comparison, which does not use the port.
                    SerialPortHw.Release();
                    if (Fun16_Result)
                    {
                        // Bytes 2 to 5 of the 8-byte reply must repeat the requested start address
                        // and register count.
                        for (int i = 2; i < 6; i++)
                        {
                            if (message[i] != response[i])
                            {
                                modbusStatus = "Writen response mismatch";
                                return false;
                            }
                        }
                        modbusStatus = "Write successful";
                    }

                    return Fun16_Result;
                }
                catch (Exception)
                {

                    modbusStatus = "Writen Communication Error";
                    SerialPortHw.Release(1);
                    return false;
                }

            }
            else
            {
                modbusStatus = "Serial port not open";
                return false;
            }
        }

        /// <summary>
        /// Writes one register with function 6. The value travels in the count field built by
        /// BuildMessage, and a good reply echoes the whole request, so bytes 2 to 5 (address and
        /// value) are compared.
        /// </summary>
        public static bool SendFc6(byte address, ushort start, ushort value)
        {
            if (sp.IsOpen)
            {
                //Function 6 response is fixed at 8 bytes
                byte[] message = new byte[8];
                byte[] response = new byte[8];

                try
                {
                    if (!SerialPortHw.WaitOne(SerialPortHwWaitTimeOutMilliSeconds))
                        return false;
                    sp.DiscardOutBuffer();
                    sp.DiscardInBuffer();

                    //Build outgoing message:
                    BuildMessage(address, (byte)FunctionCode.FC6_PRESET_SINGLE_REGISTER, start, value, ref message);

                    //Send Modbus message to Serial Port:
                    SerialWrite(message, message.Length);

                    bool Funct6_Result = GetResponse(address, ref response);
                    SerialPortHw.Release();
                    if (Funct6_Result)
                    {
                        for (int i = 2; i < 6; i++)
                        {
                            if (message[i] != response[i])
                            {
                                modbusStatus = "Writen response mismatch";
                                return false;
                            }
                        }
                        modbusStatus = "Write successful";
                    }

                    return Funct6_Result;
                }
                catch (Exception)
                {
                    modbusStatus = "Read Communicaiton Error";
                    SerialPortHw.Release(1);
                    return false;
                }
            }
            else
            {
                modbusStatus = "Serial port not open";
                return false;
            }
        }

        /// <summary>
        /// Reads registers with function 3. The reply buffer is 5 + 2·registers bytes: address,
        /// function, byte count, data, and CRC. values must hold at least registers entries; on
        /// failure it is left untouched.
        /// </summary>
        public static bool SendFc3(byte address, ushort start, ushort registers, ref ushort[] values)
        {
            if (sp.IsOpen)
            {

                //Function 3 request is always 8 bytes:
                byte[] message = new byte[8];
                //Function 3 response buffer:
                byte[] response = new byte[5 + 2 * registers];

                try
                {
                    if (!SerialPortHw.WaitOne(SerialPortHwWaitTimeOutMilliSeconds))
                        return false;
                    sp.DiscardOutBuffer();
                    sp.DiscardInBuffer();

                    //Build outgoing modbus message:
                    BuildMessage(address, 3, start, registers, ref message);

                    //Send modbus message to Serial Port:
                    SerialWrite(message, message.Length);
                    bool Funct3_Result = GetResponse(address, ref response);
                    SerialPortHw.Release();
                    if (Funct3_Result)
                    {
                        // Data starts at byte 3, big-endian: with one register, bytes 0x01 and
                        // 0x2C at positions 3 and 4 give 300.
                        for (int i = 0; i < (response.Length - 5) / 2; i++)
                        {
                            values[i] = response[2 * i + 3];
                            values[i] <<= 8;
                            values[i] += response[2 * i + 4];
                        }
                        modbusStatus = "Read successful";
                    }

                    return Funct3_Result;
                }
                catch (Exception)
                {
                    modbusStatus = "Communication Error";
                    SerialPortHw.Release(1);
                    return false;
                }
            }
            else
            {
                modbusStatus = "Serial port not open";
                return false;
            }
        }

        /// <summary>
        /// Retries SendFc6 up to maxTrial + 1 times, sleeping 100 ms between attempts but not after
        /// the last; with maxTrial 0 there is a single attempt. Every other typed helper below uses
        /// the same retry pattern.
        /// </summary>
        public static bool WriteSingleUInt16(byte station_id, ushort reg_addr, ushort value)
        {
            if (sp.IsOpen)
            {
                for (int i = 0; i <= maxTrial; i++)
                {
                    bool result = modbus.SendFc6(station_id, reg_addr, value);
                    if (result)
                        return true;
                    else if (i < maxTrial)
                        System.Threading.Thread.Sleep(DelayMsBeforeRetry);
                }
                return false;
            }
            else
            {
                modbusStatus = "Serial port not open";
                return false;
            }
        }

        /// <summary>
        /// The cast keeps the bit pattern, so -1 is sent as 0xFFFF.
        /// </summary>
        public static bool WriteSingleInt16(byte station_id, ushort reg_addr, short value)
        {
            if (sp.IsOpen)
            {
                for (int i = 0; i <= maxTrial; i++)
                {
                    bool result = modbus.SendFc6(station_id, reg_addr, (ushort)value);
                    if (result)
                        return true;
                    else if (i < maxTrial) System.Threading.Thread.Sleep(DelayMsBeforeRetry);
                }
                return false;
            }
            else
            {
                modbusStatus = "Serial port not open";
                return false;
            }
        }

        public static bool WriteUInt16(byte station_id, ushort reg_addr, ushort reg_count, ushort[] values)
        {
            if (sp.IsOpen)
            {
                for (int i = 0; i <= maxTrial; i++)
                {
                    bool result = modbus.SendFc16(station_id, reg_addr, reg_count, values);
                    if (result)
                        return true;
                    else if (i < maxTrial) System.Threading.Thread.Sleep(DelayMsBeforeRetry);
                }
                return false;

            }
            else
            {
                modbusStatus = "Serial port not open";
                return false;
            }
        }

        /// <summary>
        /// BlockCopy reinterprets the shorts as ushorts bit for bit (-2 becomes 0xFFFE); values
        /// must hold at least reg_count entries.
        /// </summary>
        public static bool WriteInt16(byte station_id, ushort reg_addr, ushort reg_count, short[] values)
        {
            if (sp.IsOpen)
            {
                for (int i = 0; i <= maxTrial; i++)
                {
                    ushort[] tmp_wt_16 = new ushort[reg_count];
                    Buffer.BlockCopy(values, 0, tmp_wt_16, 0, reg_count * 2);
                    bool result = modbus.SendFc16(station_id, reg_addr, reg_count, tmp_wt_16);
                    if (result)
                        return true;
                    else if (i < maxTrial) System.Threading.Thread.Sleep(DelayMsBeforeRetry);
                }
                return false;
            }
            else
            {
                modbusStatus = "Serial port not open";
                return false;
            }
        }

        /// <summary>
        /// Write single float (i.e. write two registors)
        /// </summary>
        /// <param name="station_id"></param>
        /// <param name="reg_addr"></param>
        /// <param name="values">Floating point value to be written</param>
        /// <returns></returns>
        public static bool WriteSingleFloat(byte station_id, ushort reg_addr, float values)
        {
            if (sp.IsOpen)
            {
                for (int i = 0; i <= maxTrial; i++)
                {
                    ushort count = 2;
                    ushort[] valuesToSend = new ushort[count];
                    // BitConverter yields bytes in host order; on a little-endian host
                    // bytes[1]:bytes[0] form the low word. For 1.0f (0x3F800000) the low word is
                    // 0x0000 and the high word 0x3F80, giving {0x0000, 0x3F80}, or {0x3F80,
                    // 0x0000} when reorderFloat is true.
                    byte[] bytes = BitConverter.GetBytes(values);
                    if (reorderFloat)
                    {
                        valuesToSend[1] = (ushort)((bytes[1] << 8) | bytes[0]);
                        valuesToSend[0] = (ushort)((bytes[3] << 8) | bytes[2]);
                    }
                    else
                    {
                        valuesToSend[0] = (ushort)((bytes[1] << 8) | bytes[0]);
                        valuesToSend[1] = (ushort)((bytes[3] << 8) | bytes[2]);
                    }

                    bool result = modbus.SendFc16(station_id, reg_addr, count, valuesToSend);
                    if (result)
                        return true;
                    else if (i < maxTrial) System.Threading.Thread.Sleep(DelayMsBeforeRetry);
                }
                return false;
            }
            else
            {
                modbusStatus = "Serial port not open";
                return false;
            }
        }

        /// <summary>
        /// Write floating points (i.e. write multiple registors)
        /// </summary>
        /// <param name="station_id"></param>
        /// <param name="reg_addr"></param>
        /// <param name="registers_float_quantity">Quatity of floating points</param>
        /// <param name="values">Floating point values to be written</param>
        /// <returns></returns>
        public static bool WriteFloat(byte station_id, ushort reg_addr, ushort registers_float_quantity, float[] values)
        {
            // Sends registers_float_quantity floats as twice as many registers in one function 16
            // request, ordering each pair's words as in WriteSingleFloat; values must hold that
            // many floats.
            if (sp.IsOpen)
            {
                for (int i = 0; i <= maxTrial; i++)
                {
                    ushort count = (ushort)(registers_float_quantity * 2);
                    ushort[] valuesToSend = new ushort[count];
                    for (int j = 0; j < registers_float_quantity; j++)
                    {
                        byte[] bytes = BitConverter.GetBytes(values[j]);
                        if (reorderFloat)
                        {
                            valuesToSend[2 * j + 1] = (ushort)((bytes[1] << 8) | bytes[0]);
                            valuesToSend[2 * j] = (ushort)((bytes[3] << 8) | bytes[2]);
                        }
                        else
                        {
                            valuesToSend[2 * j] = (ushort)((bytes[1] << 8) | bytes[0]);
                            valuesToSend[2 * j + 1] = (ushort)((bytes[3] << 8) | bytes[2]);
                        }
                    }
                    bool result = modbus.SendFc16(station_id, reg_addr, count, valuesToSend);
                    if (result)
                        return true;
                    else if (i < maxTrial) System.Threading.Thread.Sleep(DelayMsBeforeRetry);
                }
                return false;
            }
            else
            {
                modbusStatus = "Serial port not open";
                return false;
            }
        }

        /// <summary>
        /// On failure the ref value keeps whatever the caller passed in.
        /// </summary>
        public static bool ReadSingleUInt16(byte station_id, ushort reg_addr, ref ushort value)
        {
            if (sp.IsOpen)
            {
                for (int i = 0; i <= maxTrial; i++)
                {
                    ushort[] tmp_rd_16 = new ushort[1];
                    bool result = modbus.SendFc3(station_id, reg_addr, 1, ref tmp_rd_16);
                    if (result)
                    {
                        value = tmp_rd_16[0];
                        return true;
                    }
                    else
                    {
                        if (i < maxTrial) System.Threading.Thread.Sleep(DelayMsBeforeRetry);
                    }
                }
                return false;
            }
            else
            {
                modbusStatus = "Serial port not open";
                return false;
            }
        }

        /// <summary>
        /// The cast reinterprets the register bits as signed, so 0xFFFF is returned as -1.
        /// </summary>
        public static bool ReadSingleInt16(byte station_id, ushort reg_addr, ref short value)
        {
            if (sp.IsOpen)
            {
                for (int i = 0; i <= maxTrial; i++)
                {
                    ushort[] tmp_rd_16 = new ushort[1];
                    bool result = modbus.SendFc3(station_id, reg_addr, 1, ref tmp_rd_16);
                    if (result)
                    {
                        value = (short)tmp_rd_16[0];
                        return true;
                    }
                    else
                    {
                        if (i < maxTrial) System.Threading.Thread.Sleep(DelayMsBeforeRetry);
                    }
                }
                return false;
            }
            else
            {
                modbusStatus = "Serial port not open";
                return false;
            }
        }

        /// <summary>
        /// The caller's array receives the registers directly and must hold at least reg_count
        /// entries.
        /// </summary>
        public static bool ReadUInt16(byte station_id, ushort reg_addr, ushort reg_count, ref ushort[] values)
        {
            if (sp.IsOpen)
            {
                for (int i = 0; i <= maxTrial; i++)
                {
                    bool result = modbus.SendFc3(station_id, reg_addr, reg_count, ref values);
                    if (result)
                    {
                        return true;
                    }
                    else
                    {
                        if (i < maxTrial) System.Threading.Thread.Sleep(DelayMsBeforeRetry);
                    }
                }
                return false;
            }
            else
            {
                modbusStatus = "Serial port not open";
                return false;
            }
        }

        /// <summary>
        /// Reads into a temporary ushort array and copies the bits into values only on success, so
        /// a failed read leaves values unchanged.
        /// </summary>
        public static bool ReadInt16(byte station_id, ushort reg_addr, ushort reg_count, ref Int16[] values)
        {
            if (sp.IsOpen)
            {
                for (int i = 0; i <= maxTrial; i++)
                {
                    ushort[] tmp_rd_16 = new ushort[reg_count];
                    bool result = modbus.SendFc3(station_id, reg_addr, reg_count, ref tmp_rd_16);
                    if (result)
                    {
                        Buffer.BlockCopy(tmp_rd_16, 0, values, 0, reg_count * 2);
                        return true;
                    }
                    else
                    {
                        if (i < maxTrial) System.Threading.Thread.Sleep(DelayMsBeforeRetry);
                    }
                }
                return false;
            }
            else
            {
                modbusStatus = "Serial port not open";
                return false;
            }
        }

        /// <summary>
        /// Read single floating point (i.e. read two consecutive registors)
        /// </summary>
        /// <param name="station_id"></param>
        /// <param name="reg_addr"></param>
        /// <param name="values">Floating point value to be read</param>
        /// <returns></returns>
        public static bool ReadSingleFloat(byte station_id, ushort reg_addr, ref float values)
        {
            // Inverse of WriteSingleFloat: with reorderFloat false register 1 is the high word, so
            // {0x0000, 0x3F80} is rebuilt as 0x3F800000 and read back as 1.0f.
            if (sp.IsOpen)
            {
                for (int i = 0; i <= maxTrial; i++)
                {
                    ushort count = 2;
                    ushort[] tmp_rd_16 = new ushort[count];
                    bool result = modbus.SendFc3(station_id, reg_addr, count, ref tmp_rd_16);
                    if (result)
                    {
                        uint combin;
                        if (reorderFloat)
                        {
                            combin = tmp_rd_16[0];
                            combin <<= 16;
                            combin += tmp_rd_16[1];
                        }
                        else
                        {
                            combin = tmp_rd_16[1];
                            combin <<= 16;
                            combin += tmp_rd_16[0];
                        }
                        // Turning the 32-bit word into bytes and back to a float reinterprets the
                        // bits without numeric conversion.
                        values = BitConverter.ToSingle(BitConverter.GetBytes(combin), 0);
                        return true;
                    }
                    else
                    {
                        if (i < maxTrial) System.Threading.Thread.Sleep(DelayMsBeforeRetry);
                    }
                }
                return false;
            }
            else
            {
                modbusStatus = "Serial port not open";
                return false;
            }
        }

        /// <summary>
        /// Read floating points (i.e. read multiple registors)
        /// </summary>
        /// <param name="station_id"></param>
        /// <param name="reg_addr"></param>
        /// <param name="registers_float_quantity">Quatity of floating points</param>
        /// <param name="values">Floating point values to be read</param>
        /// <returns></returns>
        public static bool ReadFloat(byte station_id, ushort reg_addr, ushort registers_float_quantity, ref float[] values)
        {
            // Reads 2·registers_float_quantity registers in one request and decodes each pair as
            // ReadSingleFloat does; values must hold that many floats.
            if (sp.IsOpen)
            {
                for (int i = 0; i <= maxTrial; i++)
                {
                    ushort count = (ushort)(registers_float_quantity * 2);
                    ushort[] tmp_rd_16 = new ushort[count];
                    bool result = modbus.SendFc3(station_id, reg_addr, count, ref tmp_rd_16);
                    if (result)
                    {
                        for (int j = 0; j < registers_float_quantity; j++)
                        {
                            uint combin;
                            if (reorderFloat)
                            {
                                combin = tmp_rd_16[2 * j];
                                combin <<= 16;
                                combin += tmp_rd_16[2 * j + 1];
                            }
                            else
                            {
                                combin = tmp_rd_16[2 * j + 1];
                                combin <<= 16;
                                combin += tmp_rd_16[2 * j];
                            }
                            values[j] = BitConverter.ToSingle(BitConverter.GetBytes(combin), 0);
                        }
                        return true;
                    }
                    else
                    {
                        if (i < maxTrial) System.Threading.Thread.Sleep(DelayMsBeforeRetry);
                    }
                }
                return false;
            }
            else
            {
                modbusStatus = "Serial port not open";
                return false;
            }
        }

        /// <summary>
        /// Same decoding as ReadFloat but with a fixed max_try of 1, so at most two attempts are
        /// made whatever maxTrial is set to.
        /// </summary>
        public static bool ReadFloatForENG3(byte station_id, ushort reg_addr, ushort registers_float_quantity, ref float[] values)
        {
            if (sp.IsOpen)
            {
                int max_try = 1;
                for (int i = 0; i <= max_try; i++)
                {
                    ushort count = (ushort)(registers_float_quantity * 2);
                    ushort[] tmp_rd_16 = new ushort[count];
                    bool result = modbus.SendFc3(station_id, reg_addr, count, ref tmp_rd_16);
                    if (result)
                    {
                        for (int j = 0; j < registers_float_quantity; j++)
                        {
                            uint combin;
                            if (reorderFloat)
                            {
                                combin = tmp_rd_16[2 * j];
                                combin <<= 16;
                                combin += tmp_rd_16[2 * j + 1];
                            }
                            else
                            {
                                combin = tmp_rd_16[2 * j + 1];
                                combin <<= 16;
                                combin += tmp_rd_16[2 * j];
                            }
                            values[j] = BitConverter.ToSingle(BitConverter.GetBytes(combin), 0);
                        }
                        return true;
                    }
                    else
                    {
                        if (i < max_try) System.Threading.Thread.Sleep(DelayMsBeforeRetry);
                    }
                }
                return false;
            }
            else
            {
                modbusStatus = "Serial port not open";
                return false;
            }
        }

        /// <summary>
        /// Sets the timeout directly without updating the value ResetTimeout restores.
        /// </summary>
        public static void SetReadTimeOut(int milliseconds)
        {
            if (sp.IsOpen)
            {
                sp.ReadTimeout = milliseconds;
            }
        }

        /// <summary>
        /// Snapshot of port settings shared by StorePortSetting, RestorePortSetting, TryOpen and
        /// TryClose; a later TryOpen on an open port overwrites what StorePortSetting saved.
        /// </summary>
        static int Backup_BaudRate;
        static Parity Backup_Parity;
        static StopBits Backup_StopBits;
        static int Backup_ReadTimeout;
        static int Backup_WriteTimeout;
        static bool Backup_checkStationID;

        /// <summary>
        /// Saves only when the port is open; port name and data bits are not part of the snapshot.
        /// </summary>
        public static void StorePortSetting()
        {
            if (sp.IsOpen)
            {
                Backup_BaudRate = sp.BaudRate;
                Backup_Parity = sp.Parity;
                Backup_StopBits = sp.StopBits;
                Backup_ReadTimeout = sp.ReadTimeout;
                Backup_WriteTimeout = sp.WriteTimeout;
                Backup_checkStationID = checkStationID;
            }
        }

        /// <summary>
        /// Reapplies the snapshot to the open port, together with the station ID check flag.
        /// </summary>
        public static void RestorePortSetting()
        {
            if (sp.IsOpen)
            {
                sp.BaudRate = Backup_BaudRate;
                sp.Parity = Backup_Parity;
                sp.StopBits = Backup_StopBits;
                sp.ReadTimeout = Backup_ReadTimeout;
                sp.WriteTimeout = Backup_WriteTimeout;
                checkStationID = Backup_checkStationID;
            }
        }

        /// <summary>
        /// Scan probe: applies the baud rate and parity/stop-bit pair picked from the tables, sends
        /// one function 3 read, and reports only whether a valid reply came back. It does not check
        /// that the port is open, and it leaves the port in the probe settings; RestorePortSetting
        /// or TryClose put saved settings back.
        /// </summary>
        public static bool TryReadFc3(int baudRate_id, int timeout, int dataType_id, byte address, ushort start, ushort registers)
        {
            bool result;
            // ScanMaxTrial 2 allows up to two attempts, 20 ms apart, all under one hold of the
            // semaphore.
            int local_trial = ScanMaxTrial;
            //Function 3 request is always 8 bytes:
            byte[] message = new byte[8];
            //Function 3 response buffer:
            byte[] response = new byte[5 + 2 * registers];
            if (!SerialPortHw.WaitOne(SerialPortHwWaitTimeOutMilliSeconds))
                return false;

            sp.BaudRate = baudrates[baudRate_id];
            sp.Parity = parity[dataType_id];
            sp.StopBits = stopbits[dataType_id];
            sp.ReadTimeout = timeout;
            sp.WriteTimeout = 20;

            while (true)
            {
                try
                {
                    sp.DiscardOutBuffer();
                    sp.DiscardInBuffer();
                    // An exception reply shrinks the buffer to 5 bytes; each attempt starts at full length.
                    System.Array.Resize<byte>(ref response, 5 + 2 * registers);

                    //Build outgoing modbus message:
                    BuildMessage(address, 3, start, registers, ref message);

                    //Send modbus message to Serial Port:
                    SerialWrite(message, message.Length);
                    result = GetResponse(address, ref response);

                }
                catch (Exception)
                {
                    result = false;
                }
                if (result != false)
                    break;
                local_trial--;
                if (local_trial <= 0)
                    break;
                System.Threading.Thread.Sleep(ScanRetryDelay);
            }
            // After a failed probe it waits another 20 ms before releasing the port, so the next
            // probe does not start at once.
            if (result == false)
                System.Threading.Thread.Sleep(ScanRetryDelay);

            SerialPortHw.Release(1);
            return result;
        }

        static bool Backup_Valid = false;
        static string Backup_PortName;
        /// <summary>
        /// Switches to portName at 9600 baud, 8 data bits, no parity, one stop bit, with 100 ms
        /// timeouts. If a port is already open, its settings are saved for TryClose; if it already
        /// is portName, true is returned with settings unchanged. Returns false when the port
        /// cannot be opened after 3 attempts.
        /// </summary>
        public static bool TryOpen(string portName)
        {
            TryOpenNow = true;
            if (sp.IsOpen)
            {
                Backup_Valid = true;
                Backup_PortName = sp.PortName;
                Backup_BaudRate = sp.BaudRate;
                Backup_Parity = sp.Parity;
                Backup_StopBits = sp.StopBits;
                Backup_ReadTimeout = sp.ReadTimeout;
                Backup_WriteTimeout = sp.WriteTimeout;
                Backup_checkStationID = checkStationID;
                if (sp.PortName == portName)
                    return true;

                // The semaphore keeps any running transaction from seeing the port closed and
                // reconfigured under it.
                if (!SerialPortHw.WaitOne(SerialPortHwWaitTimeOutMilliSeconds))
                {
                    TryOpenNow = false;
                    return false;
                }
                sp.Close();
                sp.PortName = portName;
                sp.BaudRate = 9600;
                sp.DataBits = 8;
                sp.Parity = Parity.None;
                sp.StopBits = StopBits.One;
                sp.DtrEnable = true;
                sp.RtsEnable = true;
                sp.ReadTimeout = 100;
                sp.WriteTimeout = 100;
                int TryoutCount = maxTrial_OpenPort;
                while (TryoutCount-- > 0)
                {
                    try
                    {
                        sp.Open();
                        // Released once the port is open again, or on the final failure below, so
                        // the semaphore is freed on both exits.
                        SerialPortHw.Release();
                        break;
                    }
                    catch (Exception err)
                    {
                        if (TryoutCount == 0)
                        {
                            TryOpenNow = false;
                            modbusStatus = "Error opening " + portName + ": " + err.Message;
                            SerialPortHw.Release(1);
                            return false;
                        }
                        else
                        {
                            System.Threading.Thread.Sleep(DelayTrial_OpenPort_ms);
                        }
                    }
                }


                return true;
            }
            else
            {
                // With no port open there is nothing to save, so Backup_Valid is cleared and
                // TryClose will simply close the port.
                Backup_Valid = false;
                sp.PortName = portName;
                sp.BaudRate = 9600;
                sp.DataBits = 8;
                sp.Parity = Parity.None;
                sp.StopBits = StopBits.One;
                sp.DtrEnable = true;
                sp.RtsEnable = true;
                sp.ReadTimeout = 100;
                sp.WriteTimeout = 100;

                int TryoutCount = maxTrial_OpenPort;
                while (TryoutCount-- > 0)
                {
                    try
                    {
                        sp.Open();
                        break;
                    }
                    catch (Exception err)
                    {
                        if (TryoutCount == 0)
                        {
                            TryOpenNow = false;
                            modbusStatus = "Error opening " + portName + ": " + err.Message;
                            return false;
                        }
                        else
                        {
                            System.Threading.Thread.Sleep(DelayTrial_OpenPort_ms);
                        }
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Ends a TryOpen session. If a configuration was saved, the port is restored to it and
        /// left open, reopened under the saved name if TryOpen switched ports; otherwise the port
        /// is closed. A semaphore timeout sets TryOpenNow back to true and returns false so the
        /// call can be repeated.
        /// </summary>
        public static bool TryClose()
        {
            TryOpenNow = false;
            if (sp.IsOpen || Backup_Valid)
            {
                if (!SerialPortHw.WaitOne(SerialPortHwWaitTimeOutMilliSeconds))
                {
                    TryOpenNow = true;
                    return false;
                }

                if (Backup_Valid)
                {
                    bool reopen = false;
                    // A close and reopen is needed only when the port name changed; speed and
                    // framing settings are applied to the open port directly.
                    if (sp.PortName != Backup_PortName)
                    {
                        sp.Close();
                        sp.PortName = Backup_PortName;
                        reopen = true;
                    }
                    sp.BaudRate = Backup_BaudRate;
                    sp.Parity = Backup_Parity;
                    sp.StopBits = Backup_StopBits;
                    sp.ReadTimeout = Backup_ReadTimeout;
                    sp.WriteTimeout = Backup_WriteTimeout;
                    checkStationID = Backup_checkStationID;
                    sp.DtrEnable = true;
                    sp.RtsEnable = true;
                    if (reopen)
                    {
                        try
                        {
                            sp.Open();
                            SerialPortHw.Release();
                        }
                        catch (Exception err)
                        {
                            modbusStatus = "Error opening " + Backup_PortName + ": " + err.Message;
                            SerialPortHw.Release(1);
                            return false;
                        }
                    }
                    else
                        SerialPortHw.Release();
                    // Backup_Valid stays set here, so a further TryClose restores the same
                    // snapshot again instead of closing the port.
                    return true;
                }

                // Reached only without a saved configuration: the port opened by TryOpen is closed
                // outright.
                try
                {

                    sp.Close();
                    SerialPortHw.Release(1);

                }
                catch (Exception err)
                {
                    modbusStatus = "Error closing " + sp.PortName + ": " + err.Message;
                    SerialPortHw.Release(1);
                    return false;
                }
                modbusStatus = sp.PortName + " closed successfully";
                return true;
            }
            else
            {
                modbusStatus = sp.PortName + " is not open";
                return true;
            }
        }
    }
}
