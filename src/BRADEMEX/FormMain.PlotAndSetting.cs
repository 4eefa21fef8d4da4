/*
 * Polls the target station and handles the output and device settings pages. timerDisplay_Enable
 * decides whether the plot must be rebuilt, seeds it with one read and starts timerDisplay. Each
 * tick reads six floats from register 0 and routes them, by selected tab, to the main labels, the
 * matrix display, the display array or the ENG3 view, then appends the enabled outputs to the
 * plot. Output handlers translate between device quantity or range values and combo box indexes.
 * The settings handlers read and write the station ID, baud, frame, air pressure and filter time,
 * reopening the port when link parameters change.
 */
using System;
using System.Threading;
using System.Drawing;
using System.Windows.Forms;
using System.IO.Ports;

namespace BRADEMEX
{
  public partial class FormMain : System.Windows.Forms.Form
  {
    /// <summary>
    /// Does nothing while the port is closed. The plot has one channel per enabled output (0 to 2).
    /// Output 1 takes slot 0 when enabled, so when only output 2 is enabled it also sits in slot 0.
    /// </summary>
    private void timerDisplay_Enable()
    {
      if(Ctrl_Profile.ctrl.portOpen) {
        bool plot_need_init = false;
        int plot_need_channel = 0;
        if(Ctrl_Profile.ctrl.unitEnableOutput1)
          plot_need_channel++;
        if(Ctrl_Profile.ctrl.unitEnableOutput2)
          plot_need_channel++;
        // A rebuild is needed when the plot was never initialized, the channel count changed, or a
        // slot's name no longer matches its output's quantity. Example: two channels were plotted
        // and output 1 is disabled, so plot_need_channel is 1 against _plot_channel_num 2 and the
        // plot is rebuilt.
        if(!_plot_init)
          plot_need_init = true;
        else if(_plot_channel_num != plot_need_channel)
          plot_need_init = true;
        else if(_plot_channel_num == 1) {
          // With one channel, slot 0 is checked against whichever output is enabled, output 1
          // first.
          if(Ctrl_Profile.ctrl.unitEnableOutput1
            && _plot_ch_name[0] != Ctrl_Profile.ctrl.physical_quantitys[Ctrl_Profile.ctrl.quantity_mb_idx_to_sel(OutputCfg[0].phyQuantity)]) {
            plot_need_init = true;
          }
          else if(Ctrl_Profile.ctrl.unitEnableOutput2
            && _plot_ch_name[0] != Ctrl_Profile.ctrl.physical_quantitys[Ctrl_Profile.ctrl.quantity_mb_idx_to_sel(OutputCfg[1].phyQuantity)]) {
            plot_need_init = true;
          }
        }
        else if(_plot_channel_num == 2) {
          if(_plot_ch_name[0] != Ctrl_Profile.ctrl.physical_quantitys[Ctrl_Profile.ctrl.quantity_mb_idx_to_sel(OutputCfg[0].phyQuantity)]) {
            plot_need_init = true;
          }
          else if(_plot_ch_name[1] != Ctrl_Profile.ctrl.physical_quantitys[Ctrl_Profile.ctrl.quantity_mb_idx_to_sel(OutputCfg[1].phyQuantity)]) {
            plot_need_init = true;
          }
        }
        // A last station of -1 never counts as a change. Otherwise, a target station that differs
        // from the one last plotted forces a rebuild.
        if(Ctrl_Profile.ctrl.unitTargetStationID_Last != -1
          && Ctrl_Profile.ctrl.unitTargetStationID_Last != Ctrl_Profile.ctrl.unitTargetStationID) {
          plot_need_init = true;
        }
        if(plot_need_init) {
          int i = 0;
          string[]
            plot_quantity_name = new string[plot_need_channel],
            plot_quantity_unit = new string[plot_need_channel];
          Color[] plot_color = new Color[plot_need_channel];
          float[] plot_values = new float[plot_need_channel];
          // One read of six floats from register 0 provides the first plot point. If that read
          // fails, nothing is initialized and the timer is not started.
          float[] values = new float[6];
          if(Modbus_Poll.modbus.ReadFloat(Ctrl_Profile.ctrl.unitTargetStationID, 0, (ushort)values.Length, ref values)) {
            if(Ctrl_Profile.ctrl.unitEnableOutput1) {
              plot_quantity_name[i] = Ctrl_Profile.ctrl.physical_quantitys[Ctrl_Profile.ctrl.quantity_mb_idx_to_sel(OutputCfg[0].phyQuantity)];
              plot_quantity_unit[i] = Ctrl_Profile.ctrl.physical_quantitys_unit[Ctrl_Profile.ctrl.quantity_mb_idx_to_sel(OutputCfg[0].phyQuantity)];
              plot_color[i] = Color.Blue;
              // phyQuantity indexes the six read values directly, while quantity_mb_idx_to_sel
              // maps the same value to a position in the name and unit lists.
              plot_values[i] = values[OutputCfg[0].phyQuantity];
              i++;
            }
            if(Ctrl_Profile.ctrl.unitEnableOutput2) {
              plot_quantity_name[i] = Ctrl_Profile.ctrl.physical_quantitys[Ctrl_Profile.ctrl.quantity_mb_idx_to_sel(OutputCfg[1].phyQuantity)];
              plot_quantity_unit[i] = Ctrl_Profile.ctrl.physical_quantitys_unit[Ctrl_Profile.ctrl.quantity_mb_idx_to_sel(OutputCfg[1].phyQuantity)];
              plot_color[i] = Color.Green;
              plot_values[i] = values[OutputCfg[1].phyQuantity];
            }
            plot_init(plot_quantity_name, plot_quantity_unit, plot_color, 0, 3, 1, 0d, 100d);
            plot_add(plot_values);
            timerDisplay.Start();
            InitFormTitle();
            // The station is recorded only after a successful rebuild, so the next call can detect
            // a later change of target.
            Ctrl_Profile.ctrl.unitTargetStationID_Last = Ctrl_Profile.ctrl.unitTargetStationID;
          }
        }
        else {
          // No rebuild is needed: the existing plot keeps its data and only the timer and title
          // are restarted.
          timerDisplay.Start();
          InitFormTitle();
        }
      }
    }

    /// <summary>
    /// Each tick reads six measurement floats and sends them to the active tab and the plot. It is
    /// skipped while the port is retrying its open or an echo test is running. A failed read stops
    /// the timer and reports the error.
    /// </summary>
    private void timerDisplay_Tick(object sender, EventArgs e)
    {
      if(!Modbus_Poll.modbus.TryOpenNow && !bModbusEchoTest_Enable) {
        float[] values = new float[6];
        float[] eng3_values = new float[4];
        /* Read ENG_3 Voltage */
        if (tabControlMain.SelectedIndex == 7 && ENG3_Ready) {
          /* Read ENG3 Values */
          Modbus_Poll.modbus.ReadFloatForENG3(
              byte.Parse(numericUpDownENG3SlaveID.Value.ToString()),
              0, 4, ref eng3_values);
          // The ENG3 read uses the slave ID typed into numericUpDownENG3SlaveID rather than the
          // target station, and runs only on the tab at index 7 once ENG3_Ready is set.
          ENG3_ReferDispRefresh(eng3_values);
        }
        /* Read Measurement Values */
        if(Modbus_Poll.modbus.ReadFloat(Ctrl_Profile.ctrl.unitTargetStationID, 0, (ushort)values.Length, ref values)) {
          // Tab index 0 shows each enabled output's quantity in its own label, picked by that
          // output's phyQuantity.
          if(tabControlMain.SelectedIndex==0) {
            if(Ctrl_Profile.ctrl.unitEnableOutput1) {
              display_ch1(values[OutputCfg[0].phyQuantity]);
            }
            if(Ctrl_Profile.ctrl.unitEnableOutput2) {
              display_ch2(values[OutputCfg[1].phyQuantity]);
            }
          }
          else if(tabControlMain.SelectedIndex == 4) {
            // In raw mode, five 16-bit values are read from register 800 and the mask is shifted
            // left by one. display_matrix puts measurement i in DPMs[i + 1], while
            // display_matrix_raw uses DPMs[i], so the shift keeps each mask bit on the same
            // display. Example: mask 1 blanks DPMs[1] in both views.
            if(checkBoxRawADC.Checked) {
              ushort[] rd_values = new ushort[5];
              if(Modbus_Poll.modbus.ReadUInt16(Ctrl_Profile.ctrl.unitTargetStationID, 800, (ushort)rd_values.Length, ref rd_values)) {
                display_matrix_raw(rd_values, Ctrl_Profile.ctrl.factoryChannelMask<<1);
              }
            }
            else {
              float rd_diff = 0;
              if(Modbus_Poll.modbus.ReadSingleFloat(Ctrl_Profile.ctrl.unitTargetStationID, 24, ref rd_diff)) {
                // Slots 0 to 5 hold measurements and slot 6 holds the float at register 24.
                float[] rd_values = new float[7];
                rd_values[6] = rd_diff;
                for(int i = 0; i < 6; i++)
                  rd_values[i] = values[i];
                display_matrix(rd_values, Ctrl_Profile.ctrl.factoryChannelMask);
              }
            }
          }
          else if(tabControlMain.SelectedIndex == 1) {
            DisplayArray.Refresh(values);
          }
          /* Show Raw ENG_3 Voltage */
          else if (tabControlMain.SelectedIndex == 7) {
            ENG3_DispRefresh(values);
          }
          // The plot is fed in the same slot order as at init: output 1 first when enabled, then
          // output 2.
          if(_plot_init) {
            int i = 0;
            float[] plot_values = new float[_plot_channel_num];
            if(Ctrl_Profile.ctrl.unitEnableOutput1){
              plot_values[i] = values[OutputCfg[0].phyQuantity];
              i++;
            }
            if(Ctrl_Profile.ctrl.unitEnableOutput2)
              plot_values[i] = values[OutputCfg[1].phyQuantity];
            plot_add(plot_values);
          }
        }
        else {
          // Polling stays stopped until it is started again, and eng3_factory_init runs after the
          // error is reported.
          timerDisplay.Stop();
          InitFormTitle();
          AckAction(get_local_string("MB_Error"), get_local_string("MB_Communication_Error_Stop_Polling_Calib"));
          eng3_factory_init();
        }
      }
    }
    /* Show Measurement Values in Matrix Display */
    private void display_matrix(float[] values, uint mask)
    {
      // Bit i of mask hides measurement i. A set bit blanks DPMs[i + 1]; a clear bit shows the
      // value in DisplayFormat[i], or N/A for NaN. DPMs[0] always shows values[6] whatever the
      // mask. Example: mask 5 (binary 101) blanks DPMs[1] and DPMs[3].
      uint bit = 1;
      for(int i = 0; i < 6; i++)
      {
        if((mask & bit) == 0){
          if(!Single.IsNaN(values[i])) {
            string format = DisplayFormat[i];
            DPMs[i + 1].Value = values[i].ToString(format);
          } else {
            DPMs[i + 1].Value = "N/A";
          }
        }
        else {
          DPMs[i + 1].Value = "";
        }
        bit <<= 1;
      }
      DPMs[0].Value = values[6].ToString(DisplayFormat[6]);
    }
    /* Show Measurement Values in Matrix Display */
    private void display_matrix_raw(ushort[] values, uint mask)
    {
      // Same mask rule as display_matrix, but each value goes to DPMs at its own index as a whole
      // number. The loop length follows values.Length, which is five for the shown caller.
      uint bit = 1;
      for(int i = 0; i < values.Length; i++)
      {
        if((mask & bit) == 0){
          if(!Single.IsNaN(values[i])) {
            DPMs[i].Value = values[i].ToString("F0");
          } else {
            DPMs[i].Value = "N/A";
          }
        }
        else {
          DPMs[i].Value = "";
        }
        bit <<= 1;
      }
    }
    /* Show Measurement Values in Matrix Display */
    private void display_matrix_diff(float[] values, uint mask)
    {
      // Shows how much each unmasked value changed since the previous call, then stores it in
      // _values0 as the next baseline. Example: baseline 100 and new value 103 shows 3. Masked and
      // NaN slots keep their old baseline. It covers DPMs 0 to 6.
      uint bit = 1;
      for(int i = 0; i < 7; i++)
      {
        if((mask & bit) == 0){
          if(!Single.IsNaN(values[i])) {
            DPMs[i].Value = (values[i] - _values0[i]).ToString("F0");
            _values0[i] = values[i];
          } else {
            DPMs[i].Value = "N/A";
          }
        }
        else {
          DPMs[i].Value = "";
        }
        bit <<= 1;
      }
    }
    /* Show Measurement Values in Main Tabpage */
    private void display_ch1(float value)
    {
      // When called off the UI thread it re-invokes itself through Invoke. Otherwise it formats
      // with OutputDisplayFormat[0] and appends labelQuantity1's text as the unit.
      if(this.InvokeRequired) {
        ui_cb_display uic = new ui_cb_display(display_ch1);
        this.Invoke(uic, new object[] { value });
      }
      else {
        if(!Single.IsNaN(value))
          labelValue1.Text = value.ToString(OutputDisplayFormat[0])+labelQuantity1.Text;
        else
          labelValue1.Text = "N/A";
      }
    }
    /* Show Measurement Values in Main Tabpage */
    private void display_ch2(float value)
    {
      // Output 2 counterpart of display_ch1, using OutputDisplayFormat[1] and labelQuantity2.
      if(this.InvokeRequired) {
        ui_cb_display uic = new ui_cb_display(display_ch2);
        this.Invoke(uic, new object[] { value });
      }
      else {
        if(!Single.IsNaN(value))
          labelValue2.Text = value.ToString(OutputDisplayFormat[1])+labelQuantity2.Text;
        else
          labelValue2.Text = "N/A";
      }
    }
    private bool output1_read_config()
    {
      // A successful read stores the quantity in OutputCfg[0] and selects the matching combo
      // entry. If the combo box rejects that index, the exception is caught, the status reads
      // "OUT1 Config Invalid" and the method returns false.
      if(Ctrl_Profile.ctrl.brademex_read_output_config((ushort)CTRL_PROFILE_MODBUS.OUTPUT1_QUANTITY_ID, ref OutputCfg[0].phyQuantity)) {
        Ctrl_Profile.ctrl.ctrlStatus = "Read OUT1 Config";
        try
        {
          comboBoxQuantity1.SelectedIndex = Ctrl_Profile.ctrl.quantity_mb_idx_to_sel(OutputCfg[0].phyQuantity);
          updateStatusLabel();
          return true;
        }
        catch (Exception) {
          Ctrl_Profile.ctrl.ctrlStatus = "OUT1 Config Invalid";
        }
      }
      else {
        Ctrl_Profile.ctrl.ctrlStatus = "Read OUT1 Config Error";
      }
      updateStatusLabel();
      return false;
    }
    private bool output2_read_config()
    {
      if(Ctrl_Profile.ctrl.brademex_read_output_config((ushort)CTRL_PROFILE_MODBUS.OUTPUT2_QUANTITY_ID, ref OutputCfg[1].phyQuantity)) {
        Ctrl_Profile.ctrl.ctrlStatus = "Read OUT2 Config";
        comboBoxQuantity2.SelectedIndex = Ctrl_Profile.ctrl.quantity_mb_idx_to_sel(OutputCfg[1].phyQuantity);
        updateStatusLabel();
        return true;
      }
      else {
        Ctrl_Profile.ctrl.ctrlStatus = "Read OUT2 Config Error";
      }
      updateStatusLabel();
      return false;
    }
    /// <summary>
    /// Returns the lower or upper limit of the range selected in the channel's combo box. The
    /// voltage tables are used when that channel's volt radio button is checked, the current tables
    /// otherwise. Any Channel other than 1 is treated as channel 2.
    /// </summary>
    private short output_ui_to_analogOutRange(bool UpperLimit, int Channel)
    {
      if(Channel == 1) {
        if(radioButtonVolt1.Checked) {
          if(UpperLimit)
            return voltage_ranges_max[comboBoxAnalogRange1.SelectedIndex];
          else
            return voltage_ranges_min[comboBoxAnalogRange1.SelectedIndex];
        }
        else {
          if(UpperLimit)
            return current_ranges_max[comboBoxAnalogRange1.SelectedIndex];
          else
            return current_ranges_min[comboBoxAnalogRange1.SelectedIndex];
        }
      }
      else {
        if(radioButtonVolt2.Checked) {
          if(UpperLimit)
            return voltage_ranges_max[comboBoxAnalogRange2.SelectedIndex];
          else
            return voltage_ranges_min[comboBoxAnalogRange2.SelectedIndex];
        }
        else {
          if(UpperLimit)
            return current_ranges_max[comboBoxAnalogRange2.SelectedIndex];
          else
            return current_ranges_min[comboBoxAnalogRange2.SelectedIndex];
        }
      }
    }
    /// <summary>
    /// Reverse of output_ui_to_analogOutRange: returns the first table index whose min and max both
    /// match, searching the voltage or current tables by the channel's radio button. With no match
    /// it returns 0, which selects the first range.
    /// </summary>
    private int output_analogOutRange_to_idx(short min, short max, int Channel)
    {
      bool voltage = false;
      if(Channel == 1){
        if(radioButtonVolt1.Checked)
          voltage = true;
      }
      else {
        if(radioButtonVolt2.Checked)
          voltage = true;
      }
      if(voltage) {
        for(int i = 0; i < voltage_ranges_max.Length; i++)
        {
          if((min == voltage_ranges_min[i]) &&
            (max == voltage_ranges_max[i])) {
            return i;
          }
        }
      }
      else{
        for(int i = 0; i < current_ranges_max.Length; i++)
        {
          if((min == current_ranges_min[i]) &&
            (max == current_ranges_max[i])) {
            return i;
          }
        }
      }
      return 0;
    }
    /// <summary>
    /// The display timer is re-enabled only after a successful read, so a newly read quantity can
    /// trigger a plot rebuild.
    /// </summary>
    private void buttonOutputRead1_Click(object sender, EventArgs e)
    {
      if(output1_read_config())
        timerDisplay_Enable();
    }

    private void buttonOutputRead2_Click(object sender, EventArgs e)
    {
      if(output2_read_config())
        timerDisplay_Enable();
    }

    /// <summary>
    /// Returns true when value lies outside quantity_lower[idx] to quantity_upper[idx]. Both bounds
    /// count as inside.
    /// </summary>
    private bool output_MeasureRangeOutSide(short value, int idx)
    {
      short upper = Ctrl_Profile.ctrl.quantity_upper[idx];
      short lower = Ctrl_Profile.ctrl.quantity_lower[idx];
      if(value > upper || value < lower) {
        return true;
      }
      return false;
    }
    private void buttonOutputApply1_Click(object sender, EventArgs e)
    {
    }

    private void buttonOutputApply2_Click(object sender, EventArgs e)
    {
    }

    /// <summary>
    /// Limits both level boxes of channel 1 to the range now selected, using the voltage or current
    /// tables by the volt radio button.
    /// </summary>
    private void comboBoxAnalogRange1_SelectedIndexChanged(object sender, EventArgs e)
    {
      short min, max;
      if(radioButtonVolt1.Checked) {
        min = voltage_ranges_min[comboBoxAnalogRange1.SelectedIndex];
        max = voltage_ranges_max[comboBoxAnalogRange1.SelectedIndex];
      }
      else {
        min = current_ranges_min[comboBoxAnalogRange1.SelectedIndex];
        max = current_ranges_max[comboBoxAnalogRange1.SelectedIndex];
      }
      numericUpDownLevelUpper1.Maximum = max;
      numericUpDownLevelUpper1.Minimum = min;
      numericUpDownLevelLower1.Maximum = max;
      numericUpDownLevelLower1.Minimum = min;
    }

    private void comboBoxAnalogRange2_SelectedIndexChanged(object sender, EventArgs e)
    {
      short min, max;
      if(radioButtonVolt2.Checked) {
        min = voltage_ranges_min[comboBoxAnalogRange2.SelectedIndex];
        max = voltage_ranges_max[comboBoxAnalogRange2.SelectedIndex];
      }
      else {
        min = current_ranges_min[comboBoxAnalogRange2.SelectedIndex];
        max = current_ranges_max[comboBoxAnalogRange2.SelectedIndex];
      }
      numericUpDownLevelUpper2.Maximum = max;
      numericUpDownLevelUpper2.Minimum = min;
      numericUpDownLevelLower2.Maximum = max;
      numericUpDownLevelLower2.Minimum = min;
    }

    /// <summary>
    /// Refilling the list clears the selection, so the index is restored from the stored output
    /// range for the newly chosen kind. Setting it fires the range handler, which resets the level
    /// limits. Each radio pair's unchecked handler does nothing; the checked one does the work.
    /// </summary>
    private void radioButtonVolt1_CheckedChanged(object sender, EventArgs e)
    {
      if(radioButtonVolt1.Checked){
        comboBoxAnalogRange1.Items.Clear();
        foreach(string value in voltage_ranges) {
          comboBoxAnalogRange1.Items.Add(value);
        }
        comboBoxAnalogRange1.SelectedIndex = output_analogOutRange_to_idx(
          OutputCfg[0].lowerOutRange, OutputCfg[0].upperOutRange, 1);
      }
    }

    private void radioButtonVolt2_CheckedChanged(object sender, EventArgs e)
    {
      if(radioButtonVolt2.Checked){
        comboBoxAnalogRange2.Items.Clear();
        foreach(string value in voltage_ranges) {
          comboBoxAnalogRange2.Items.Add(value);
        }
        comboBoxAnalogRange2.SelectedIndex = output_analogOutRange_to_idx(
          OutputCfg[1].lowerOutRange, OutputCfg[1].upperOutRange, 2);
      }
    }

    private void radioButtonCurr1_CheckedChanged(object sender, EventArgs e)
    {
      if(radioButtonCurr1.Checked){
        comboBoxAnalogRange1.Items.Clear();
        foreach(string value in current_ranges) {
          comboBoxAnalogRange1.Items.Add(value);
        }
        comboBoxAnalogRange1.SelectedIndex = output_analogOutRange_to_idx(
          OutputCfg[0].lowerOutRange, OutputCfg[0].upperOutRange, 1);
      }
    }

    private void radioButtonCurr2_CheckedChanged(object sender, EventArgs e)
    {
      if(radioButtonCurr2.Checked){
        comboBoxAnalogRange2.Items.Clear();
        foreach(string value in current_ranges) {
          comboBoxAnalogRange2.Items.Add(value);
        }
        comboBoxAnalogRange2.SelectedIndex = output_analogOutRange_to_idx(
          OutputCfg[1].lowerOutRange, OutputCfg[1].upperOutRange, 2);
      }
    }

    /// <summary>
    /// Alarm mode enables the switch and level boxes and disables the analog boxes; unchecking
    /// reverses this, so only one group is editable at a time.
    /// </summary>
    private void checkBoxAlarmEnable1_CheckedChanged(object sender, EventArgs e)
    {
      if(checkBoxAlarmEnable1.Checked) {
        numericUpDownAnalogUpper1.Enabled = false;
        numericUpDownAnalogLower1.Enabled = false;
        numericUpDownSwitchUpper1.Enabled = true;
        numericUpDownSwitchLower1.Enabled = true;
        numericUpDownLevelUpper1.Enabled = true;
        numericUpDownLevelLower1.Enabled = true;
      }
      else {
        numericUpDownAnalogUpper1.Enabled = true;
        numericUpDownAnalogLower1.Enabled = true;
        numericUpDownSwitchUpper1.Enabled = false;
        numericUpDownSwitchLower1.Enabled = false;
        numericUpDownLevelUpper1.Enabled = false;
        numericUpDownLevelLower1.Enabled = false;
      }
    }

    private void checkBoxAlarmEnable2_CheckedChanged(object sender, EventArgs e)
    {
      if(checkBoxAlarmEnable2.Checked) {
        numericUpDownAnalogUpper2.Enabled = false;
        numericUpDownAnalogLower2.Enabled = false;
        numericUpDownSwitchUpper2.Enabled = true;
        numericUpDownSwitchLower2.Enabled = true;
        numericUpDownLevelUpper2.Enabled = true;
        numericUpDownLevelLower2.Enabled = true;
      }
      else {
        numericUpDownAnalogUpper2.Enabled = true;
        numericUpDownAnalogLower2.Enabled = true;
        numericUpDownSwitchUpper2.Enabled = false;
        numericUpDownSwitchLower2.Enabled = false;
        numericUpDownLevelUpper2.Enabled = false;
        numericUpDownLevelLower2.Enabled = false;
      }
    }

    private void comboBoxQuantity1_SelectedIndexChanged(object sender, EventArgs e)
    {
    }

    private void comboBoxQuantity2_SelectedIndexChanged(object sender, EventArgs e)
    {
    }

    private void buttonSettingRead_Click(object sender, EventArgs e)
    {
      // These defaults survive a failed read: 10 ms for the filter time, and 1013.25 for air
      // pressure, which is also used when the device returns NaN.
      ushort ID=1, Baud=0, Frame=0; float Baro=1013.25f;
      ushort time_ms = 10;
      if(Ctrl_Profile.ctrl.brademex_front_filter_get(1, ref time_ms))
        numericUpDownResponseTime.Value = time_ms;
      if(Ctrl_Profile.ctrl.brademex_read_setting(ref ID, ref Baud, ref Frame, ref Baro)) {
        if(Single.IsNaN(Baro)) {
          Baro = 1013.25f;
        }
        numericUpDownAirPressure.Value = Convert.ToDecimal(Baro);
        numericUpDownDeviceID.Value = ID;
        // Baud and Frame are used directly as combo box indexes. The status label reflects only
        // this second read, not the filter time read.
        comboBoxDeviceBaudRate.SelectedIndex = Baud;
        comboBoxDeviceFrameType.SelectedIndex = Frame;
        Ctrl_Profile.ctrl.ctrlStatus = "Read Setting";
      }
      else {
        Ctrl_Profile.ctrl.ctrlStatus = "Read Setting Error";
      }
      updateStatusLabel();
    }

    private void buttonSettingApply_Click(object sender, EventArgs e)
    {
      ushort ID=1, Baud=0, Frame=0; float Baro=1013.25f;
      // The response time is written to four registers from FRONT_FILTER_TIME, with the third
      // halved by integer division. Example: 15 ms writes 15, 15, 7, 15. This write goes out
      // before the ID check below, so it is sent even when that check stops the method.
      ushort time_ms = (ushort)(numericUpDownResponseTime.Value);
      ushort[] values = new ushort[5];
      for(int i = 0; i < 4; i++)
        values[i] = time_ms;
      values[2] /= 2;
      Modbus_Poll.modbus.WriteUInt16(
        Ctrl_Profile.ctrl.unitTargetStationID,
        (ushort)CTRL_PROFILE_MODBUS.FRONT_FILTER_TIME,
        4, values);
      Baro = (float)numericUpDownAirPressure.Value;
      ID = (ushort)numericUpDownDeviceID.Value;
      // Modbus slave addresses run from 1 to 247, and 0 is the broadcast address.
      if(ID < 1 || ID > 247) {
        AckAction("ERROR", "INVALID MODBUS ID");
        return;
      }
      Baud = (ushort)comboBoxDeviceBaudRate.SelectedIndex;
      Frame = (ushort)comboBoxDeviceFrameType.SelectedIndex;
      /* If the target station is the same as unit id, check that OverWrite Feature Enable */
      ushort mnfDone = 0;
      // A unit not yet marked done (0) makes the user confirm an ID change, and in that case the
      // local target ID is left as it was.
      if(Modbus_Poll.modbus.ReadSingleUInt16(Ctrl_Profile.ctrl.unitTargetStationID, (ushort)CTRL_PROFILE_MODBUS.FACTORY_MNF_DONE, ref mnfDone) && (mnfDone == 0))
      {
        if(Ctrl_Profile.ctrl.unitTargetStationID != ID) {
          /* Pop Box */
          bool OverWriteConfirm = QueryAction(get_local_string("Data_Check"), get_local_string("Fat_ID_Override"));
          if(OverWriteConfirm == false) {
            Ctrl_Profile.ctrl.ctrlStatus = get_local_string("User_Break");
            updateStatusLabel();
            return;
          }
        }
      }

      // After a successful write, the local link is brought in line with the device. A baud or
      // frame change closes the port, copies the rate, parity and stop bits into the profile, and
      // reopens through the open menu handler. An ID change alone retargets polling without
      // reopening.
      if(Ctrl_Profile.ctrl.brademex_write_setting(ID, Baud, Frame, Baro)) {
        int BaudRate = Int32.Parse(comboBoxDeviceBaudRate.Text);
        string DataType = comboBoxDeviceFrameType.Text;
        if(Ctrl_Profile.ctrl.unitTargetStationID != ID
          || Ctrl_Profile.ctrl.portRate != BaudRate
          || Ctrl_Profile.ctrl.portDataType != DataType) {
          if(Ctrl_Profile.ctrl.portRate != BaudRate
            || Ctrl_Profile.ctrl.portDataType != DataType) {
            timerDisplay.Stop();
            Modbus_Poll.modbus.Close();
            Ctrl_Profile.ctrl.portOpen = Modbus_Poll.modbus.IsOpen();
            // When mnfDone is 0, whether the unit is not marked done or its read failed, the local
            // target ID stays as it was.
            if(mnfDone != 0) {
              Ctrl_Profile.ctrl.unitTargetStationID = (byte)ID;
            }
            Ctrl_Profile.ctrl.unitTargetStationID_Last = Ctrl_Profile.ctrl.unitTargetStationID;
            Ctrl_Profile.ctrl.portRate = BaudRate;
            Ctrl_Profile.ctrl.portDataType = DataType;
            Ctrl_Profile.ctrl.portParity = dataParity[comboBoxDeviceFrameType.SelectedIndex];
            Ctrl_Profile.ctrl.portStopBits = dataStopBits[comboBoxDeviceFrameType.SelectedIndex];
            // Close has just made portOpen false, so after a short pause the open menu handler
            // takes its open branch with the new settings.
            Thread.Sleep(100);
            openToolStripMenuItem_Click(null, null);
          }
          else if(Ctrl_Profile.ctrl.unitTargetStationID != ID
            && mnfDone != 0) {
            timerDisplay.Stop();
            // The current and last target are set together, so timerDisplay_Enable sees no station
            // change. It still rebuilds the plot if another plot condition differs.
            Ctrl_Profile.ctrl.unitTargetStationID_Last = Ctrl_Profile.ctrl.unitTargetStationID = (byte)ID;
            timerDisplay_Enable();
            ini_write_modbus_all(Ctrl_Profile.ctrl.portOpen);
          }
        }
        Ctrl_Profile.ctrl.ctrlStatus = "Write Setting";
      }
      else {
        Ctrl_Profile.ctrl.ctrlStatus = "Write Setting Error";
      }
      updateStatusLabel();
    }

    /// <summary>
    /// The button's active state picks the value to write. After a successful write the state is
    /// read back, and the button shows that read value as trusted. A failed write or read marks the
    /// button state unknown.
    /// </summary>
    private void buttonSettingCO2_ADC_Click(object sender, EventArgs e)
    {
      bool CO2ADC_State = false;
      if(buttonSettingCO2_ADC.ActiveState) {
        CO2ADC_State = Ctrl_Profile.ctrl.brademex_co2_set_ADC(true);
      }
      else {
        CO2ADC_State = Ctrl_Profile.ctrl.brademex_co2_set_ADC(false);
      }
      if(CO2ADC_State && Ctrl_Profile.ctrl.brademex_co2_get_ADC(ref CO2ADC_State)) {
        buttonSettingCO2_ADC.ActiveState = CO2ADC_State;
        buttonSettingCO2_ADC.SetStateTrust();
      }
      else {
        buttonSettingCO2_ADC.SetStateUnknown();
      }
    }
  }
}
