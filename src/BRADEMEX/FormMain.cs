/*
 * Runs the main window of a Modbus device tool. Each tab change goes through InitSelectedTab,
 * which reads the registers that tab needs through Modbus_Poll.modbus and Ctrl_Profile.ctrl, then
 * fills labels, enables buttons or sets up the live plot. Shared state lives in the
 * Ctrl_Profile.ctrl object (port state, station ID, output and channel masks, status text) and in
 * form fields such as timerDisplay, the plot flags and the register buffers ModbusRegCalib and
 * ModbusRegRange. Leaving a tab undoes its side effects, and plot_lock_tab blocks tab changes
 * while the plot is logging. Closing the form stops polling before the port is closed, then saves
 * label geometry through the ini_write helpers.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Diagnostics;
using System.Windows.Forms;

namespace BRADEMEX
{
    public partial class FormMain : System.Windows.Forms.Form
    {
        //  === Event Processes ===
        private void FormMain_Load(object sender, System.EventArgs e)
        {
            // Each display label in _LabelDisp is passed to ControlMoverOrResizer.Init once at
            // load. At close the _X, _Y, _W and _H entries with the same index are written back,
            // so those arrays must be at least as long as _LabelDisp.
            for (int i = 0; i < _LabelDisp.Length; i++)
            {
                ControlManager.ControlMoverOrResizer.Init( _LabelDisp[i] );
            }
        }

        private void Main_FormClosed(object sender, FormClosedEventArgs e)
        {
            // The display timer is stopped first so no new poll tick starts while shutdown is
            // running.
            timerDisplay.Stop();
            // Clearing bModbusTest_RUN asks the Modbus test loop to end. The wait below pumps
            // window messages until that loop sets bModbusTest_STOP, and only after that is the
            // port touched. Until the flag is set, closing stays in this loop.
            bModbusTest_RUN = false;
            while (!bModbusTest_STOP)
                Application.DoEvents();

            // If factory DAC mode is still active, a zero is written to the DAC while the port is
            // still open. This is the same call that runs when the FAT tab is left.
            if (Ctrl_Profile.ctrl.factoryCalibDacEnabled)
                Ctrl_Profile.ctrl.brademex_factory_dac(0);

            // The port is closed only when Ctrl_Profile.ctrl records it as open.
            if (Ctrl_Profile.ctrl.portOpen)
                Modbus_Poll.modbus.Close();

            // The plot log is closed only when _plot_init shows that the plot was set up.
            if (_plot_init)
                plot_log_close();

            for (int i = 0; i < _LabelDisp.Length; i++)
            {
                // Each label's stored position and size is persisted by its index, so the next
                // load can restore it.
                ini_write_label_dim(i, _X[i], _Y[i], _W[i], _H[i]);
            }
        }

        private void InitOutputOption()
        {
        }

        private void InitSettingOption()
        {
            // Baud rates are stored as ints and listed as strings. Neither combo is cleared first,
            // so a second call would list each entry twice.
            foreach (int item in baudrates)
            {
                comboBoxDeviceBaudRate.Items.Add(item.ToString());
            }
            foreach (string item in dataTypes)
            {
                comboBoxDeviceFrameType.Items.Add(item);
            }
        }

        public void updateStatusLabel()
        {
            // Each status label copies its source's status text. When the Modbus status is
            // non-empty, ", " is appended to the control label's text.
            this.toolStripStatusLabelMb.Text = Modbus_Poll.modbus.modbusStatus;
            this.toolStripStatusLabelCtrl.Text = Ctrl_Profile.ctrl.ctrlStatus;
            if (Modbus_Poll.modbus.modbusStatus != "")
                this.toolStripStatusLabelCtrl.Text += ", ";
        }

        private void LogIntervalToolStripMenuItem_1_Click(object sender, EventArgs e)
        {
            // The five interval items act as a radio group. Each handler checks its own item,
            // unchecks the other four and stores its number in _plot_logger_interval, which is 1
            // here.
            LogIntervalToolStripMenuItem_1.CheckState = CheckState.Checked;
            LogIntervalToolStripMenuItem_10.CheckState = CheckState.Unchecked;
            LogIntervalToolStripMenuItem_30.CheckState = CheckState.Unchecked;
            LogIntervalToolStripMenuItem_60.CheckState = CheckState.Unchecked;
            LogIntervalToolStripMenuItem_600.CheckState = CheckState.Unchecked;
            _plot_logger_interval = 1;
        }

        private void LogIntervalToolStripMenuItem_10_Click(object sender, EventArgs e)
        {
            // Same radio-group pattern as the 1 item; this handler selects 10.
            LogIntervalToolStripMenuItem_1.CheckState = CheckState.Unchecked;
            LogIntervalToolStripMenuItem_10.CheckState = CheckState.Checked;
            LogIntervalToolStripMenuItem_30.CheckState = CheckState.Unchecked;
            LogIntervalToolStripMenuItem_60.CheckState = CheckState.Unchecked;
            LogIntervalToolStripMenuItem_600.CheckState = CheckState.Unchecked;
            _plot_logger_interval = 10;
        }

        private void LogIntervalToolStripMenuItem_30_Click(object sender, EventArgs e)
        {
            // Same radio-group pattern; this handler selects 30.
            LogIntervalToolStripMenuItem_1.CheckState = CheckState.Unchecked;
            LogIntervalToolStripMenuItem_10.CheckState = CheckState.Unchecked;
            LogIntervalToolStripMenuItem_30.CheckState = CheckState.Checked;
            LogIntervalToolStripMenuItem_60.CheckState = CheckState.Unchecked;
            LogIntervalToolStripMenuItem_600.CheckState = CheckState.Unchecked;
            _plot_logger_interval = 30;
        }

        private void LogIntervalToolStripMenuItem_60_Click(object sender, EventArgs e)
        {
            // Same radio-group pattern; this handler selects 60.
            LogIntervalToolStripMenuItem_1.CheckState = CheckState.Unchecked;
            LogIntervalToolStripMenuItem_10.CheckState = CheckState.Unchecked;
            LogIntervalToolStripMenuItem_30.CheckState = CheckState.Unchecked;
            LogIntervalToolStripMenuItem_60.CheckState = CheckState.Checked;
            LogIntervalToolStripMenuItem_600.CheckState = CheckState.Unchecked;
            _plot_logger_interval = 60;
        }

        private void LogIntervalToolStripMenuItem_600_Click(object sender, EventArgs e)
        {
            // Same radio-group pattern; this handler selects 600.
            LogIntervalToolStripMenuItem_1.CheckState = CheckState.Unchecked;
            LogIntervalToolStripMenuItem_10.CheckState = CheckState.Unchecked;
            LogIntervalToolStripMenuItem_30.CheckState = CheckState.Unchecked;
            LogIntervalToolStripMenuItem_60.CheckState = CheckState.Unchecked;
            LogIntervalToolStripMenuItem_600.CheckState = CheckState.Checked;
            _plot_logger_interval = 600;
        }

        /// <summary>
        /// The raw register is cast to short first, so values above 32767 become negative, and the
        /// result is then divided by 100. For example, 65486 becomes -50 and returns -0.5, while
        /// 1234 returns 12.34.
        /// </summary>
        private float ushort_to_float_div_100(ushort value)
        {
            float ret = Convert.ToSingle((short)value);
            return (ret / 100.0f);
        }

        private void tabControlMain_Selecting(object sender, TabControlCancelEventArgs e)
        {
            // While plot_lock_tab is set the selection change is cancelled, so the current tab
            // stays shown.
            if (plot_lock_tab)
            {
                e.Cancel = true;
            }
        }

        private void tabControlMain_Selected(object sender, TabControlEventArgs e)
        {
            // The new tab is set up first, then its index is saved under "tabPageIndex", so the
            // stored value always names the last tab that was opened.
            InitSelectedTab(e.TabPageIndex);

            ini_write_modbus("tabPageIndex", e.TabPageIndex);
        }

        private void tabControlMain_Deselected(object sender, TabControlEventArgs e)
        {
            // When Plot is Log, Forbid Tab Change.
            if (plot_lock_tab)
            {
                // With the plot locked, nothing on the old tab is undone.
                return;
            }

            // Leave Factory DAC Output Mode.
            if (e.TabPageIndex == 4)
            {
                // Leaving the FAT tab (index 4) with DAC mode on resets the DAC buttons through
                // FactoryDacButtonControl(-1) and clears the flag before the device write. The
                // flag therefore reads off even if writing 0 fails; ctrlStatus records which
                // outcome happened.
                if (Ctrl_Profile.ctrl.factoryCalibDacEnabled == true)
                {
                    this.FactoryDacButtonControl(-1);
                    Ctrl_Profile.ctrl.factoryCalibDacEnabled = false;
                    if (Ctrl_Profile.ctrl.brademex_factory_dac(0) == true)
                    {
                        Ctrl_Profile.ctrl.ctrlStatus = "Exit DAC Mode";
                    }
                    else
                    {
                        Ctrl_Profile.ctrl.ctrlStatus = "Exit DAC Mode Error";
                    }
                }
            }
            // Leave Plot Controls
            else if (e.TabPageIndex == 0)
            {
                // Leaving the Plot tab only hides the plot controls. The plot data and the display
                // timer are left as they are.
                plot_ctrl_Visible(false);
            }
            else if (e.TabPageIndex == 1)
            {
                // Leaving the Log tab has nothing to undo.
                return;
            }
            // End Modbus Echo Function.
            else if (e.TabPageIndex == 2)
            {
                // Leaving the Setting tab (index 2) ends a running echo test. The enable flag is
                // cleared before ModbusEchoTest(false) is called.
                if (bModbusEchoTest_Enable == true)
                {
                    bModbusEchoTest_Enable = false;
                    ModbusEchoTest(false);
                }
            }
        }

        /// <summary>
        /// Sets up one tab by index. -1 only arms the display timer. Indices 0 to 9 are, in order,
        /// Plot, Log, Setting, Information, FAT, Status, Evaluated Mode, UART Override, Modbus
        /// Function and Trace; any other index only refreshes the status labels. Most branches
        /// check portOpen before device reads, but the Setting branch reads the CO2 state and calls
        /// buttonSettingRead_Click without that check.
        /// </summary>
        void InitSelectedTab(int SelectedIndex)
        {
            if (SelectedIndex == -1)    // Not Initial.
                InitTimerDisplay();
            // === Plot ===
            else if (SelectedIndex == 0)
            {
                // The plot controls are shown even with the port closed; everything after this
                // point needs an open port.
                plot_ctrl_Visible(true);
                if (!Ctrl_Profile.ctrl.portOpen)
                    return;

                // This is set when an enabled output's configuration read fails. A failure skips
                // the data read and the plot setup further down, while the unit labels are still
                // filled.
                bool flag_output_error = false;
                // Output 1
                if( Ctrl_Profile.ctrl.unitEnableOutput1 )
                {
                    groupBoxOut1.Enabled = true;
                    if( !(this.output1_read_config() ) )
                    {
                        flag_output_error = true;
                    }
                }
                else
                {
                    groupBoxOut1.Enabled = false;
                }

                // Output 2
                if( Ctrl_Profile.ctrl.unitEnableOutput2 )
                {
                    groupBoxOut2.Enabled = true;
                    if( !(this.output2_read_config() ) )
                    {
                        flag_output_error = true;
                    }
                }
                else
                {
                    groupBoxOut2.Enabled = false;
                }

                // ch1
                if( Ctrl_Profile.ctrl.unitEnableOutput1 )
                {
                    // An output's phyQuantity is a Modbus index. quantity_mb_idx_to_sel converts
                    // it to the selection index used by physical_quantitys_unit and
                    // physical_decimal_digit, which gives channel 1 its unit label and its
                    // OutputDisplayFormat entry.
                    labelQuantity1.Text = Ctrl_Profile.ctrl.physical_quantitys_unit[ Ctrl_Profile.ctrl.quantity_mb_idx_to_sel( OutputCfg[0].phyQuantity ) ];
                    this.OutputDisplayFormat[ 0 ] = Ctrl_Profile.ctrl.physical_decimal_digit[ Ctrl_Profile.ctrl.quantity_mb_idx_to_sel( OutputCfg[0].phyQuantity ) ];
                }
                else
                {
                    // A disabled output shows "N/A" with an empty value.
                    labelQuantity1.Text = "N/A";
                    labelValue1.Text = "";
                }

                // ch2
                if( Ctrl_Profile.ctrl.unitEnableOutput2 )
                {
                    labelQuantity2.Text = Ctrl_Profile.ctrl.physical_quantitys_unit[ Ctrl_Profile.ctrl.quantity_mb_idx_to_sel( OutputCfg[1].phyQuantity ) ];
                    this.OutputDisplayFormat[ 1 ] = Ctrl_Profile.ctrl.physical_decimal_digit[ Ctrl_Profile.ctrl.quantity_mb_idx_to_sel( OutputCfg[1].phyQuantity ) ];
                }
                else
                {
                    labelQuantity2.Text = "N/A";
                    labelValue2.Text = "";
                }

                // display log
                if (!flag_output_error)
                {
                    // An exception during the read or the plot setup is shown in an error box. The
                    // tab then stays shown without a running plot.
                    try
                    {
                        bool flag_setup = false;
                        float[] data = new float[ 6 ];
                        // Six floats are read from register 0 of the target station. data is then
                        // indexed directly by each output's phyQuantity, so that value must be 0
                        // to 5; a larger one throws, and the catch below reports it.
                        if ( Modbus_Poll.modbus.ReadFloat( Ctrl_Profile.ctrl.unitTargetStationID, 0, (ushort)data.Length, ref data ) == true )
                        {
                            if( Ctrl_Profile.ctrl.unitEnableOutput1 )
                            {
                                display_ch1( data[ OutputCfg[0].phyQuantity ] );
                            }
                            if( Ctrl_Profile.ctrl.unitEnableOutput2 )
                            {
                                display_ch2( data[ OutputCfg[1].phyQuantity ] );
                            }

                            // channel_num counts the enabled outputs (0, 1 or 2) and becomes the
                            // plot's channel count.
                            int channel_num = 0;
                            if( Ctrl_Profile.ctrl.unitEnableOutput1 )
                            {
                                channel_num++;
                            }
                            if( Ctrl_Profile.ctrl.unitEnableOutput2 )
                            {
                                channel_num++;
                            }
                            // The plot is rebuilt when it was never set up, when the channel count
                            // changed, or when a channel's quantity name no longer matches
                            // _plot_ch_name. Example: a one-channel plot of output 1's quantity
                            // gets rebuilt once output 2 is also enabled, because channel_num
                            // becomes 2. With one channel, slot 0 is compared against whichever
                            // output is enabled.
                            if( !_plot_init )
                            {
                                flag_setup = true;
                            }
                            else if( _plot_channel_num != channel_num )
                            {
                                flag_setup = true;
                            }
                            else if( _plot_channel_num == 1 )
                            {
                                if( Ctrl_Profile.ctrl.unitEnableOutput1 && _plot_ch_name[ 0 ] != Ctrl_Profile.ctrl.physical_quantitys[ Ctrl_Profile.ctrl.quantity_mb_idx_to_sel( OutputCfg[ 0 ].phyQuantity ) ] )
                                {
                                    flag_setup = true;
                                }
                                if( Ctrl_Profile.ctrl.unitEnableOutput2 && _plot_ch_name[ 0 ] != Ctrl_Profile.ctrl.physical_quantitys[ Ctrl_Profile.ctrl.quantity_mb_idx_to_sel( OutputCfg[ 1 ].phyQuantity ) ] )
                                {
                                    flag_setup = true;
                                }
                            }
                            else if( _plot_channel_num == 2 )
                            {
                                if( _plot_ch_name[ 0 ] != Ctrl_Profile.ctrl.physical_quantitys[ Ctrl_Profile.ctrl.quantity_mb_idx_to_sel( OutputCfg[ 0 ].phyQuantity ) ] )
                                {
                                    flag_setup = true;
                                }
                                if( _plot_ch_name[ 1 ] != Ctrl_Profile.ctrl.physical_quantitys[ Ctrl_Profile.ctrl.quantity_mb_idx_to_sel( OutputCfg[ 1 ].phyQuantity ) ] )
                                {
                                    flag_setup = true;
                                }
                            }

                            if( flag_setup )
                            {
                                // i packs the enabled outputs toward the front. With only output 2
                                // enabled, its name, unit, green colour and first value go into
                                // slot 0.
                                int i = 0;
                                var ch_name = new string[channel_num];
                                var ch_unit = new string[channel_num];
                                var ch_color = new Color[channel_num];
                                var init_value = new float[channel_num];
                                if( Ctrl_Profile.ctrl.unitEnableOutput1 )
                                {
                                    ch_name[ i ] = Ctrl_Profile.ctrl.physical_quantitys[ Ctrl_Profile.ctrl.quantity_mb_idx_to_sel( OutputCfg[ 0 ].phyQuantity ) ];
                                    ch_unit[ i ] = Ctrl_Profile.ctrl.physical_quantitys_unit[ Ctrl_Profile.ctrl.quantity_mb_idx_to_sel( OutputCfg[ 0 ].phyQuantity ) ];
                                    ch_color[ i ] = Color.Blue;
                                    init_value[ i ] = data[ OutputCfg[0].phyQuantity ];
                                    i++;
                                }
                                if( Ctrl_Profile.ctrl.unitEnableOutput2 )
                                {
                                    ch_name[ i ] = Ctrl_Profile.ctrl.physical_quantitys[ Ctrl_Profile.ctrl.quantity_mb_idx_to_sel( OutputCfg[ 1 ].phyQuantity ) ];
                                    ch_unit[ i ] = Ctrl_Profile.ctrl.physical_quantitys_unit[ Ctrl_Profile.ctrl.quantity_mb_idx_to_sel( OutputCfg[ 1 ].phyQuantity ) ];
                                    ch_color[ i ] = Color.Green;
                                    init_value[ i ] = data[ OutputCfg[1].phyQuantity ];
                                }
                                // After plot_init the first sample comes from the values just
                                // read. The timer then starts, the title is refreshed so it can
                                // show the running marker, and the station ID used for this plot
                                // is stored in unitTargetStationID_Last.
                                plot_init( ch_name, ch_unit, ch_color, 0, 3, 1, 0d, 100d );
                                plot_add( init_value );
                                timerDisplay.Start();
                                InitFormTitle();
                                Ctrl_Profile.ctrl.unitTargetStationID_Last = Ctrl_Profile.ctrl.unitTargetStationID;
                            }
                            else
                            {
                                // The existing plot is kept and polling resumes into it.
                                timerDisplay.Start();
                                InitFormTitle();
                            }
                        }
                        else
                        {
                            // A failed read is reported only while the port is still open. The
                            // timer is not started on this path, so polling stays stopped.
                            if (Ctrl_Profile.ctrl.portOpen)
                            {
                                InitFormTitle();
                                AckAction(get_local_string("MB_Error"), get_local_string("MB_Communication_Error_Stop_Polling"));
                            }
                        }
                    }
                    catch(Exception ex)
                    {
                        // The exception text is appended to the localized error and plot
                        // description strings so the whole failure is visible in one box.
                        AckAction(get_local_string("MB_Error"), get_local_string("MB_Communication_Error_Stop_Polling") + "\r\n" + get_local_string("Plot_Description") + ":" + ex.ToString());
                    }
                }
            }
            // === Log ===
            else if (SelectedIndex == 1)
            {
                // The Log tab only re-arms the display timer.
                InitTimerDisplay();
            }
            // === Setting ===
            else if (SelectedIndex == 2)
            {
                // Bit 0x40 of factoryChannelMask picks the button caption. When bit 0x04 is clear,
                // the button is enabled and its device state is read: a successful read is drawn
                // with SetStateTrust, and a failed read with SetStateUnknown. When the bit is set,
                // the button is disabled and shown inactive.
                buttonSettingCO2_ADC.Text = ((Ctrl_Profile.ctrl.factoryChannelMask & 0x00000040) == 0)? "Auto Baseline Correction" : "Auto Drift Correction";
                if( (Ctrl_Profile.ctrl.factoryChannelMask & 0x00000004) == 0 )
                {
                    bool flag_active = false;
                    buttonSettingCO2_ADC.Enabled = true;
                    if( Ctrl_Profile.ctrl.brademex_co2_get_ADC( ref flag_active ) )
                    {
                        buttonSettingCO2_ADC.ActiveState = flag_active;
                        buttonSettingCO2_ADC.SetStateTrust();
                    }
                    else
                    {
                        buttonSettingCO2_ADC.SetStateUnknown();
                    }
                }
                else
                {
                    buttonSettingCO2_ADC.Enabled = false;
                    buttonSettingCO2_ADC.ActiveState = false;
                }
                buttonSettingCO2_ADC.ReDraw();

                // The Read handler is called directly with null sender and args to load the
                // setting fields.
                buttonSettingRead_Click( null, null );
                InitTimerDisplay();
            }
            // === Information ===
            else if (SelectedIndex == 3)
            {
                Ctrl_Profile.ctrl.ctrlStatus = "Read THG Information";

                bool flag_read_ok = false;
                if (Ctrl_Profile.ctrl.portOpen)
                {
                    bool flag_error = false;
                    // One value string is reused for the three string reads. Each failed read ORs
                    // true into flag_error, and every label is assigned whatever value holds after
                    // its read.
                    string value = "";
                    flag_error |= ( !Ctrl_Profile.ctrl.brademex_get_string(64, 8, ref value) );
                    labelInfo_ModelName.Text = value;
                    flag_error |= ( !Ctrl_Profile.ctrl.brademex_get_string((ushort)CTRL_PROFILE_MODBUS.UNIT_FW_VERSION, 8, ref value) );
                    labelInfo_FwVer.Text = value;
                    flag_error |= ( !Ctrl_Profile.ctrl.brademex_get_string(Modbus_Map_Unit_Op.UNIT_SERIAL_NO, 8, ref value) );
                    labelInfo_SerialNo.Text = value;
                    ushort crc_calc = 0;
                    // Register 112 is read as one UInt16 and shown as four uppercase hex digits;
                    // for example, 0x1A2B shows "1A2B".
                    flag_error |= ( !Modbus_Poll.modbus.ReadSingleUInt16(Ctrl_Profile.ctrl.unitTargetStationID, 112, ref crc_calc) );
                    labelInfo_FwChkSum.Text = string.Format("{0:X4}", crc_calc);
                    // flag_read_ok is true only when the basic information reads all
                    // succeeded. Any later failed read clears it. At the end it enables or
                    // disables the Write and Open buttons.
                    flag_read_ok = !flag_error;

                    // The factory reads below run only when the unlock succeeds. Otherwise those
                    // labels keep their earlier text, and flag_read_ok keeps the result of the
                    // basic reads.
                    if (Ctrl_Profile.ctrl.brademex_factory_unlock() == true)
                    {
                        ushort ochip_type = 0;
                        // If reading register 768 fails, flag_read_ok is cleared.
                        if( !Modbus_Poll.modbus.ReadSingleUInt16(Ctrl_Profile.ctrl.unitTargetStationID, 768, ref ochip_type) )
                        {
                            flag_read_ok = false;
                        }

                        Ctrl_Profile.ctrl.brademex_factory_get_output_mask();
                        // The mask is read straight into the shared factoryOutputMask field. A set
                        // Output1Off or Output2Off bit shows that output as OFF; otherwise
                        // unitOutputCurrent1/2 picks CURR or VOLT. Bit 0x8000 set shows
                        // labelInfo_485 as Disabled.
                        if( !Modbus_Poll.modbus.ReadSingleUInt16(Ctrl_Profile.ctrl.unitTargetStationID, (ushort)CTRL_PROFILE_MODBUS.FACTORY_WHICH_OUTPUT_CHANNEL_AVAILABLE, ref Ctrl_Profile.ctrl.factoryOutputMask) )
                        {
                            flag_read_ok = false;
                            labelInfo_485.Text = "N/A";
                        }
                        else
                        {
                            if( (Ctrl_Profile.ctrl.factoryOutputMask & (ushort)IOmode.Output1Off) == 0 )
                            {
                                labelInfo_OUT1Label.Text = "OUT1 " + (Ctrl_Profile.ctrl.unitOutputCurrent1 ? "(CURR)" : "(VOLT)");
                            }
                            else
                            {
                                labelInfo_OUT1Label.Text = "OUT1 (OFF)";
                            }

                            if( (Ctrl_Profile.ctrl.factoryOutputMask & (ushort)IOmode.Output2Off) == 0 )
                            {
                                labelInfo_OUT2Label.Text = "OUT2 " + (Ctrl_Profile.ctrl.unitOutputCurrent2 ? "(CURR)" : "(VOLT)");
                            }
                            else
                            {
                                labelInfo_OUT2Label.Text = "OUT2 (OFF)";
                            }

                            if( (Ctrl_Profile.ctrl.factoryOutputMask & 0x8000) == 0 )
                            {
                                labelInfo_485.Text = "Enabled";
                            }
                            else
                            {
                                labelInfo_485.Text = "Disabled";
                            }
                        }

                        ushort[] channelMask = new ushort[2];
                        if (Modbus_Poll.modbus.ReadUInt16(Ctrl_Profile.ctrl.unitTargetStationID, (ushort)CTRL_PROFILE_MODBUS.FACTORY_WHICH_INPUT_CHANNEL_AVAILABLE, 2, ref channelMask) == true)
                        {
                            // The two registers combine low word first: channelMask[0] = 0x0044
                            // and channelMask[1] = 0x0001 give 0x00010044. The shift binds tighter
                            // than the OR, so the cast word is shifted before being combined.
                            Ctrl_Profile.ctrl.factoryChannelMask = (UInt32)channelMask[1] << 16 | channelMask[0];
                            // When bit 0x04 is clear, the CO2 label is built from the other bits.
                            // Bit 0x40 picks between two module texts, bit 0x100 picks within the
                            // first pair, and bit 0x80 clear adds "ON)" while set adds "OFF)".
                            if ((Ctrl_Profile.ctrl.factoryChannelMask & 0x00000004) == 0)
                            {
                                if ((Ctrl_Profile.ctrl.factoryChannelMask & 0x00000040) == 0)
                                {
                                    labelInfo_CO2Module.Text = ((Ctrl_Profile.ctrl.factoryChannelMask & 0x00000100) == 0) ? "SenseAir (ABC " : "Honeywell (ABC ";
                                }
                                else
                                {
                                    labelInfo_CO2Module.Text = "ORISYS-TECH (ADC ";
                                }
                                labelInfo_CO2Module.Text += ((Ctrl_Profile.ctrl.factoryChannelMask & 0x00000080) == 0) ? "ON)" : "OFF)";
                            }
                            else
                            {
                                labelInfo_CO2Module.Text = "N/A";
                            }
                        }
                        else
                        {
                            flag_read_ok = false;
                        }

                        // Evaluated Mode
                        Ctrl_Profile.ctrl.unitEvalMode = false;
                        ushort[] regValue = new ushort[2];
                        // Two registers from 952 become a dash-joined text: the first register as
                        // a number, the high byte of the second as two digits, then its low byte
                        // as a plain number. For example, regValue[1] = 0x0A05 gives "-10-5" after
                        // the first part.
                        if (Modbus_Poll.modbus.ReadUInt16(Ctrl_Profile.ctrl.unitTargetStationID, 952, (ushort)regValue.Length, ref regValue) == true)
                        {
                            string msg = regValue[0].ToString() + "-" + (regValue[1] >> 8).ToString("D2") + "-" + (regValue[1] & 0xFF).ToString();
                            try
                            {
                                // DateTime.Parse is used only to check the text, under the current
                                // culture. On failure flag_read_ok is cleared, but the text is
                                // still shown.
                                DateTime.Parse(msg);
                            }
                            catch
                            {
                                flag_read_ok = false;
                            }
                            labelInfo_RHCalDate.Text = msg;
                            // The sensor IC register 792 is read only when bit 0 or bit 1 of the
                            // mask is clear. The value 0 and the value 1 each map to a name and
                            // anything else shows "Unknown"; with both bits set the label shows
                            // "NA".
                            if( (Ctrl_Profile.ctrl.factoryChannelMask & 3) != 3 )
                            {
                                ushort sensor_ic = 0;
                                if( Modbus_Poll.modbus.ReadSingleUInt16(Ctrl_Profile.ctrl.unitTargetStationID, 792, ref sensor_ic) )
                                {
                                    if( sensor_ic == 0 )
                                    {
                                        msg = "SHT21";
                                    }
                                    else if( sensor_ic == 1 )
                                    {
                                        msg = "HTU21D";
                                    }
                                    else
                                    {
                                        msg = "Unknown";
                                    }
                                }
                                else
                                {
                                    flag_read_ok = false;
                                }
                            }
                            else
                            {
                                msg = "NA";
                            }
                            labelInfo_SensorIC.Text = msg;
                        }
                    }

                    // This block runs whether or not the unlock succeeded, and its mask tests use
                    // factoryChannelMask as last stored, which is refreshed above only after an
                    // unlock. It needs both the 11 registers from 208 and the 8 signed registers
                    // from 928.
                    if (Modbus_Poll.modbus.ReadUInt16(Ctrl_Profile.ctrl.unitTargetStationID, 208, 11, ref ModbusRegCalib) == true &&
                        Modbus_Poll.modbus.ReadInt16(Ctrl_Profile.ctrl.unitTargetStationID, 928, 8, ref ModbusRegRange) == true)
                    {
                        if( (Ctrl_Profile.ctrl.factoryChannelMask & 1) == 0 )
                        {
                            if (Ctrl_Profile.ctrl.unitTemperatureC2F == true)
                            {
                                labelInfo_TMLabel.Text = "Temperature (°F)";
                                // The offset is register 3 minus register 4, in hundredths of a
                                // degree. For Fahrenheit it is scaled by 9/5 with no 32 added
                                // because it is a difference: a difference of 250 gives 2250/500 =
                                // 4.50 here, and 2.50 in Celsius.
                                labelInfo_TM.Text = ModbusRegRange[0].ToString() + "~" + ModbusRegRange[1].ToString() + ", Calib Offset: " + (((9 * (ModbusRegCalib[3] - ModbusRegCalib[4])) / 500.0F).ToString("F2"));
                            }
                            else
                            {
                                labelInfo_TMLabel.Text = "Temperature (°C)";
                                labelInfo_TM.Text = ModbusRegRange[0].ToString() + "~" + ModbusRegRange[1].ToString() + ", Calib Offset: " + (((ModbusRegCalib[3] - ModbusRegCalib[4]) / 100.0F).ToString("F2"));
                            }
                        }
                        else
                        {
                            labelInfo_TM.Text = "Disabled";
                        }

                        if( (Ctrl_Profile.ctrl.factoryChannelMask & 2) == 0 )
                        {
                            // The RH offset is registers 7 minus 8 in hundredths, so a difference
                            // of 150 shows 1.50.
                            labelInfo_RH.Text = ModbusRegRange[2].ToString() + "~" + ModbusRegRange[3].ToString() + ", Calib Offset: " + (((ModbusRegCalib[7] - ModbusRegCalib[8]) / 100.0F).ToString("F2"));
                        }
                        else
                        {
                            labelInfo_RH.Text = "Disabled";
                        }

                        if( (Ctrl_Profile.ctrl.factoryChannelMask & 4) == 0 )
                        {
                            // The CO2 offset is the raw integer difference of registers 9 and 10.
                            // A successful push-read of 1796 appends its value as signed, so 65535
                            // shows "(-1)".
                            labelInfo_CO2.Text = ModbusRegRange[4].ToString() + "~" + ModbusRegRange[5].ToString() + ", Calib Offset: " + ( ( ModbusRegCalib[9] - ModbusRegCalib[10] ).ToString() );
                            ushort ret = 0;
                            if( Ctrl_Profile.ctrl.brademex_factory_value_push_read(1796, ref ret) )
                            {
                                labelInfo_CO2.Text += " (" + ((short)ret).ToString() + ")";
                            }
                        }
                        else
                        {
                            labelInfo_CO2.Text = "Disabled";
                        }

                        if( ( Ctrl_Profile.ctrl.factoryChannelMask & 16 ) == 0 )
                        {
                            // This read overwrites elements 0 and 1 of ModbusRegCalib with the two
                            // CO registers; a failed read leaves the line as it was. The
                            // difference is divided by 10, so 25 shows 2.5.
                            if (Modbus_Poll.modbus.ReadUInt16(Ctrl_Profile.ctrl.unitTargetStationID, 246, 2, ref ModbusRegCalib))
                            {
                                labelInfo_CO.Text = ModbusRegRange[6].ToString() + "~" + ModbusRegRange[7].ToString() + ", Calib Points: " + ((( ModbusRegCalib[0] - ModbusRegCalib[1] ) / 10.0F).ToString());
                            }
                            else
                            {
                                flag_read_ok = false;
                            }
                        }
                        else
                        {
                            labelInfo_CO.Text = "Disabled";
                        }
                    }
                    else
                    {
                        flag_read_ok = false;
                    }
                }
                // Both buttons follow flag_read_ok. With the port closed it stays false, so both
                // are disabled.
                this.buttonInfo_Write.Enabled = flag_read_ok;
                this.buttonInfo_Open.Enabled = flag_read_ok;
                InitTimerDisplay();
            }
            // === FAT ===
            else if (SelectedIndex == 4)
            {
                // On each visit the calibration buttons are enabled and the caption reset to the
                // localized "Fat_Enable" text, even with the port closed.
                buttonAnalogOutputCalibPoint.Enabled = true;
                buttonAnalogOutputCalib.Enabled = true;
                buttonAnalogOutputCalib.Text = get_local_string( "Fat_Enable" );

                if (Ctrl_Profile.ctrl.portOpen)
                {
                    // The output mask is refreshed first; the checkbox then mirrors
                    // unitTemperatureC2F.
                    Ctrl_Profile.ctrl.brademex_factory_get_output_mask();

                    if (Ctrl_Profile.ctrl.unitTemperatureC2F == true)
                    {
                        checkBoxDegreeFahrenheit.Checked = true;
                    }
                    else
                    {
                        checkBoxDegreeFahrenheit.Checked = false;
                    }

                    buttonFatCO2_ADC.Text = ((Ctrl_Profile.ctrl.factoryChannelMask & 0x00000040) == 0)? "Auto Baseline Correction" : "Auto Drift Correction";

                    {
                        // Each sensor's label and buttons are enabled when its mask bit is clear:
                        // 0x01, 0x02, 0x04 and 0x08 in turn. The CO and HCHO controls are always
                        // disabled here.
                        labelFat_T.Enabled = buttonFatTM_Offset.Enabled = ( (Ctrl_Profile.ctrl.factoryChannelMask & 0x00000001) == 0 );
                    }
                    {
                        labelFat_RH.Enabled = buttonFatRH_Offset.Enabled = ( (Ctrl_Profile.ctrl.factoryChannelMask & 0x00000002) == 0 );
                    }
                    {
                        buttonFatCO2_ADC.Enabled = labelFat_CO2.Enabled = buttonFatCO2_Offset.Enabled = ( (Ctrl_Profile.ctrl.factoryChannelMask & 0x00000004) == 0 );
                    }
                    {
                        labelFat_VOC.Enabled = buttonFatVOC_Offset.Enabled = ( (Ctrl_Profile.ctrl.factoryChannelMask & 0x00000008) == 0 );
                    }
                    {
                        labelFat_CO.Enabled = buttonFatCO_H.Enabled = buttonFatCO_L.Enabled = buttonFatCO_Offset.Enabled = false;
                    }
                    {
                        labelFat_HCHO.Enabled = buttonFatHCHO_H.Enabled = buttonFatHCHO_L.Enabled = buttonFatHCHO_Offset.Enabled = false;
                    }
                    {
                        bool flag_active = false;
                        // The filter button has three looks: active or inactive after a successful
                        // read, and unknown when the read fails.
                        if( Ctrl_Profile.ctrl.brademex_front_filter_active_get( ref flag_active ) )
                        {
                            buttonFat_FrontEndFilter.ActiveState = flag_active;
                            buttonFat_FrontEndFilter.SetStateTrust();
                        }
                        else
                        {
                            buttonFat_FrontEndFilter.SetStateUnknown();
                        }
                    }
                    buttonFat_FrontEndFilter.ReDraw();

                    // With bit 0x04 set, the CO2 button is marked unknown here rather than
                    // inactive as on the Setting tab.
                    if( (Ctrl_Profile.ctrl.factoryChannelMask & 0x00000004) == 0 )
                    {
                        bool flag_active = false;
                        if( Ctrl_Profile.ctrl.brademex_co2_get_ADC( ref flag_active ) )
                        {
                            buttonFatCO2_ADC.ActiveState = flag_active;
                            buttonFatCO2_ADC.SetStateTrust();
                        }
                        else
                        {
                            buttonFatCO2_ADC.SetStateUnknown();
                        }
                    }
                    else
                    {
                        buttonFatCO2_ADC.SetStateUnknown();
                    }
                    buttonFatCO2_ADC.ReDraw();
                }
                // factory_update_mnf_label runs even with the port closed.
                factory_update_mnf_label();

                InitTimerDisplay();
            }
            // === Status ===
            else if (SelectedIndex == 5)
            {
                // Tabs 5 to 9 start the timer only when the port is open, then refresh the title,
                // whose "*" marker depends on the timer.
                if (Ctrl_Profile.ctrl.portOpen == true)
                {
                    timerDisplay.Start();
                }
                InitFormTitle();

                // With bit 0x04 set, all three CO2 groups are disabled. Otherwise bit 0x40 clear
                // enables the first group and disables the second; the calibration group is
                // enabled too unless bit 0x100 is set. Bit 0x40 set enables only the second group.
                if( (Ctrl_Profile.ctrl.factoryChannelMask & 4) == 0)
                {
                    if( (Ctrl_Profile.ctrl.factoryChannelMask & 0x00000040) == 0 )
                    {
                        if( (Ctrl_Profile.ctrl.factoryChannelMask & 0x00000100) == 0 )
                        {
                            groupBoxENG1_CO2_S8_Calib.Enabled = groupBoxENG1_CO2_S8.Enabled = true;
                        }
                        else
                        {
                            groupBoxENG1_CO2_S8_Calib.Enabled = false;
                            groupBoxENG1_CO2_S8.Enabled = true;
                        }

                        groupBoxENG1_CO2_OGM.Enabled = false;
                    }
                    else
                    {
                        groupBoxENG1_CO2_S8_Calib.Enabled = groupBoxENG1_CO2_S8.Enabled = false;

                        groupBoxENG1_CO2_OGM.Enabled = true;
                    }
                }
                else
                {
                    groupBoxENG1_CO2_OGM.Enabled = groupBoxENG1_CO2_S8_Calib.Enabled = groupBoxENG1_CO2_S8.Enabled = false;
                }
            }
            // == Evaluated Mode ==
            else if (SelectedIndex == 6)
            {
                if (Ctrl_Profile.ctrl.portOpen == true)
                {
                    timerDisplay.Start();
                }
                InitFormTitle();
                // The Evaluated Mode tab loads its values by calling the Read handler with null
                // args.
                this.buttonENG2_Read_Click(null, null);
            }
            // == UART Overide ==
            else if (SelectedIndex == 7)
            {
                if (Ctrl_Profile.ctrl.portOpen == true)
                {
                    timerDisplay.Start();
                }
                InitFormTitle();
            }
            // == Modbus Function ==
            else if (SelectedIndex == 8)
            {
                if (Ctrl_Profile.ctrl.portOpen == true)
                {
                    timerDisplay.Start();
                }
                InitFormTitle();
            }
            // == Trace ==
            else if( SelectedIndex == 9 )
            {
                if (Ctrl_Profile.ctrl.portOpen == true)
                {
                    timerDisplay.Start();
                }
                InitFormTitle();
            }
            // This runs for every index, including -1 and indexes no branch handles.
            updateStatusLabel();
        }
        /// <summary>
        /// Builds the window title from scratch. With the port open it includes the station ID,
        /// plus "*" when the timer is running and the plot is set up. Each call with the port open
        /// copies the timer state into plot_start and saves it as "plotStart", so it must be called
        /// after the timer is started or stopped, as InitSelectedTab does.
        /// </summary>
        public void InitFormTitle()
        {
            this.Text = "";
            if (Ctrl_Profile.ctrl.portOpen == true)
            {
                this.Text += "renleTo-TGP03,THP03-UI-20190508-0.0.6  Station " + Ctrl_Profile.ctrl.unitTargetStationID.ToString();
                if( timerDisplay.Enabled && _plot_init )
                {
                    this.Text += "*";
                }
                plot_start = timerDisplay.Enabled;
                ini_write_modbus( "plotStart", timerDisplay.Enabled );
            }
            else
            {
                this.Text += "renleTo-TGP03,THP03-UI-20190508-0.0.6";
            }

            if (this.Text == null)
                this.Text = "";
        }

        /// <summary>
        /// Does nothing while the port is closed, which leaves the timer as it was. Otherwise it
        /// refreshes the output mask, sets each output group's enabled state and reads the
        /// configuration of each enabled output. The timer is enabled only when all of those reads
        /// succeed; a failed read does not stop a timer that is already running.
        /// </summary>
        private void InitTimerDisplay()
        {
            if (Ctrl_Profile.ctrl.portOpen)
            {
                Ctrl_Profile.ctrl.brademex_factory_get_output_mask();
                bool flag_output_error = false;

                if (Ctrl_Profile.ctrl.unitEnableOutput1)
                {
                    groupBoxOut1.Enabled = true;
                    if( !(this.output1_read_config()) )
                    {
                        flag_output_error = true;
                    }
                }
                else
                {
                    groupBoxOut1.Enabled = false;
                }

                if (Ctrl_Profile.ctrl.unitEnableOutput2)
                {
                    groupBoxOut2.Enabled = true;
                    if( !(this.output2_read_config()) )
                    {
                        flag_output_error = true;
                    }
                }
                else
                {
                    groupBoxOut2.Enabled = false;
                }
                // flag_output_error is set when an enabled output's configuration read fails. The
                // timer is enabled only when none failed.
                if( !flag_output_error )
                {
                    timerDisplay_Enable();
                }
            }
        }
        // === File Menu ===
        private void configToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // A running echo test is ended before the dialog opens.
            if (bModbusEchoTest_Enable == true)
            {
                bModbusEchoTest_Enable = false;
                ModbusEchoTest(false);
            }
            // The dialog gets openToolStripMenuItem through the shared ctrl object.
            // configCancelled is reset before ShowDialog, so a true left by an earlier dialog
            // cannot skip this run.
            Ctrl_Profile.ctrl.objectOpenMenuItem = openToolStripMenuItem;
            FormInterface MySetInterface = new FormInterface();
            Ctrl_Profile.ctrl.configCancelled = false;
            MySetInterface.ShowDialog(this);
            // When configCancelled is true after the dialog closes, the rest of this handler is
            // skipped.
            if (Ctrl_Profile.ctrl.configCancelled == true)
                return;
            if (Modbus_Poll.modbus.IsOpen() == true)
            {
                // With the port open after the dialog, both quantity combos are cleared and
                // refilled from physical_quantitys, so the lists match the current profile.
                this.comboBoxQuantity1.Items.Clear();
                this.comboBoxQuantity2.Items.Clear();
                foreach( string item in Ctrl_Profile.ctrl.physical_quantitys )
                {
                    this.comboBoxQuantity1.Items.Add( item );
                    this.comboBoxQuantity2.Items.Add( item );
                }

                // The display mask follows factoryChannelMask. unitiAQVOC2CO then picks
                // DisplayFormat[4]: "F2" shows two decimals and "F0" shows none.
                DisplayArray.SetMask(Ctrl_Profile.ctrl.factoryChannelMask);
                if (Ctrl_Profile.ctrl.unitiAQVOC2CO)
                {
                    this.DisplayFormat[4] = "F2";
                }
                else
                {
                    this.DisplayFormat[4] = "F0";
                }
                // The unit shown for QuantityIdx[0] follows unitTemperatureC2F, and the checkbox
                // is set to match.
                if (Ctrl_Profile.ctrl.unitTemperatureC2F == true)
                    DisplayArray.ResetUnit(QuantityIdx[0], " °F");
                else
                    DisplayArray.ResetUnit(QuantityIdx[0], " °C");

                checkBoxDegreeFahrenheit.Checked = Ctrl_Profile.ctrl.unitTemperatureC2F;
                // The timer and the current tab are set up again so the new port settings take
                // effect at once.
                InitTimerDisplay();
                InitSelectedTab(tabControlMain.SelectedIndex);
            }
            // All Modbus settings are saved with the current open state, even when the port did
            // not open. The title and status text are refreshed afterward.
            ini_write_modbus_all( Modbus_Poll.modbus.IsOpen() );
            InitFormTitle();
            Ctrl_Profile.ctrl.ctrlStatus = "Open Port";
            updateStatusLabel();
        }
    }
}
