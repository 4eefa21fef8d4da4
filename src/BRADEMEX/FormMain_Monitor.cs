/*
 * Runs several pages of the main form: an ENG2 switch that writes one Modbus register and
 * highlights offset boxes, two output-quantity selectors, a tab-separated sample log, and an ENG3
 * calibration flow driven through Excel Interop. The log is opened in the temp folder by
 * record_init, filled by record_add, which averages samples over an interval, and copied elsewhere
 * by buttonSaveLog_Click. ENG3 runs in order: pick a workbook (tolerances read), enter an operator
 * name (written to it), Start (serial row filled and then searched for), then MNF Done (factory
 * command). Each Excel step opens its own Interop instance and closes and releases it before
 * returning.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Text;
using System.Reflection;
using System.Threading;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Excel;
using Label = System.Windows.Forms.Label;

#region eng2
namespace BRADEMEX
{
	public partial class FormMain : Form
	{
        /// <summary>
        /// Writes the custom switch register, then highlights which of the ten offset text boxes
        /// apply from the switch state, the factory channel mask and how the two outputs are set
        /// up.
        /// </summary>
        private void buttonENG2_CustomSW_Click(object sender, EventArgs e)
        {   
            // With the port closed nothing happens: no write, no redraw and no change to the
            // highlighting.
            if (Ctrl_Profile.ctrl.portOpen)
            {
                // The register gets 0xCACA when the button is active and 0xFFFF otherwise.
                ushort value = buttonENG2_CustomSW.ActiveState ? (ushort)0xCACA : (ushort)0xFFFF;
                if (!Modbus_Poll.modbus.WriteSingleUInt16(Ctrl_Profile.ctrl.unitTargetStationID, (ushort)CTRL_PROFILE_MODBUS.ENG2_CUSTOM_SWITCH, value))
                {
                    // A failed write marks the button state as unknown rather than reverting it;
                    // either way it is redrawn.
                    buttonENG2_CustomSW.SetStateUnknown();
                }
                else
                {
                    buttonENG2_CustomSW.SetStateTrust();
                }
                buttonENG2_CustomSW.ReDraw();

                // Counts the enabled outputs by mode; only a count of 2 is used below, meaning
                // both outputs are enabled in the same mode.
                int outputCurrentEnableCounter = 0;
                int outputVoltageEnableCounter = 0;

                // Called before factoryChannelMask and the output flags are read below, so the
                // highlighting uses whatever values it leaves in Ctrl_Profile.ctrl.
                Ctrl_Profile.ctrl.brademex_factory_get_output_mask();

                
                if(Ctrl_Profile.ctrl.unitEnableOutput1)
                {
                    if(Ctrl_Profile.ctrl.unitOutputCurrent1) outputCurrentEnableCounter += 1;
                    else outputVoltageEnableCounter += 1;
                }
                if (Ctrl_Profile.ctrl.unitEnableOutput2)
                {
                    if (Ctrl_Profile.ctrl.unitOutputCurrent2) outputCurrentEnableCounter += 1;
                    else outputVoltageEnableCounter += 1;
                }

                // All ten boxes are reset first so only the pair chosen below stays highlighted;
                // with no match every box ends up white.
                textBoxENG2_Off_0.BackColor = Color.White;
                textBoxENG2_Off_1.BackColor = Color.White;
                textBoxENG2_Off_2.BackColor = Color.White;
                textBoxENG2_Off_3.BackColor = Color.White;
                textBoxENG2_Off_4.BackColor = Color.White;
                textBoxENG2_Off_5.BackColor = Color.White;
                textBoxENG2_Off_6.BackColor = Color.White;
                textBoxENG2_Off_7.BackColor = Color.White;
                textBoxENG2_Off_8.BackColor = Color.White;
                textBoxENG2_Off_9.BackColor = Color.White;
                // An active switch highlights boxes 8 and 9 whatever the mask and outputs are.
                if (buttonENG2_CustomSW.ActiveState)
                {
                    textBoxENG2_Off_8.BackColor = textBoxENG2_Off_9.BackColor = Color.GreenYellow;
                }
                else
                {
                    // Mask bits 0 and 1 both set leaves every box white. Otherwise bit 2 picks the
                    // pair: clear gives 4/5 (both voltage) or 6/7 (both current), set gives 0/1 or
                    // 2/3. Example: mask 0x1 with both outputs enabled as voltage goes to the
                    // bit-2-clear branch and highlights 4 and 5; one current and one voltage
                    // output gives counts of 1 and 1 and highlights nothing.
                    if ((Ctrl_Profile.ctrl.factoryChannelMask & 0x3) == 0x3)
                    {
                        
                    }
                    else if((Ctrl_Profile.ctrl.factoryChannelMask & 0x4) == 0)
                    {
                        if (outputVoltageEnableCounter == 2) textBoxENG2_Off_4.BackColor = textBoxENG2_Off_5.BackColor = Color.GreenYellow;
                        else if (outputCurrentEnableCounter == 2) textBoxENG2_Off_6.BackColor = textBoxENG2_Off_7.BackColor = Color.GreenYellow;
                    }
                    else
                    {
                        if (outputVoltageEnableCounter == 2) textBoxENG2_Off_0.BackColor = textBoxENG2_Off_1.BackColor = Color.GreenYellow;
                        else if (outputCurrentEnableCounter == 2) textBoxENG2_Off_2.BackColor = textBoxENG2_Off_3.BackColor = Color.GreenYellow;
                    }
                }

            }
        }
        /// <summary>
        /// Maps the combo box index to the unit's quantity index and writes it only when it differs
        /// from the cached OutputCfg[0], so reselecting the current quantity sends nothing.
        /// </summary>
        private void comboBoxQuantity1_SelectedIndexChanged_1(object sender, EventArgs e)
        {
            short newValue = Ctrl_Profile.ctrl.quantity_sel_to_mb_idx(comboBoxQuantity1.SelectedIndex);
            if (OutputCfg[0].phyQuantity != newValue)
            {
                // The cached quantity changes only when the unit took the write.
                if (Ctrl_Profile.ctrl.brademex_write_output_config((ushort)CTRL_PROFILE_MODBUS.OUTPUT1_QUANTITY_ID, newValue))
                {
                    OutputCfg[0].phyQuantity = newValue;
                    // The unit label and the decimal format are looked up by mapping the stored
                    // index back to a selection index, so both tables are indexed like the combo
                    // box items.
                    labelQuantity1.Text = Ctrl_Profile.ctrl.physical_quantitys_unit[Ctrl_Profile.ctrl.quantity_mb_idx_to_sel(OutputCfg[0].phyQuantity)];
                    OutputDisplayFormat[0] = Ctrl_Profile.ctrl.physical_decimal_digit[Ctrl_Profile.ctrl.quantity_mb_idx_to_sel(OutputCfg[0].phyQuantity)];
                    timerDisplay_Enable();
                }
            }
        }

        /// <summary>
        /// Same flow as output 1, using OUTPUT2_QUANTITY_ID, OutputCfg[1] and
        /// OutputDisplayFormat[1]. A failed write leaves the cache, label and format as they were
        /// while the combo box keeps the new selection.
        /// </summary>
        private void comboBoxQuantity2_SelectedIndexChanged_1(object sender, EventArgs e)
        {
            short newValue = Ctrl_Profile.ctrl.quantity_sel_to_mb_idx(comboBoxQuantity2.SelectedIndex);
            if (OutputCfg[1].phyQuantity != newValue)
            {
                if (Ctrl_Profile.ctrl.brademex_write_output_config((ushort)CTRL_PROFILE_MODBUS.OUTPUT2_QUANTITY_ID, newValue))
                {
                    OutputCfg[1].phyQuantity = newValue;
                    labelQuantity2.Text = Ctrl_Profile.ctrl.physical_quantitys_unit[Ctrl_Profile.ctrl.quantity_mb_idx_to_sel(OutputCfg[1].phyQuantity)];
                    OutputDisplayFormat[1] = Ctrl_Profile.ctrl.physical_decimal_digit[Ctrl_Profile.ctrl.quantity_mb_idx_to_sel(OutputCfg[1].phyQuantity)];
                    timerDisplay_Enable();
                }
            }
        }
        /// <summary>
        /// Copies the temp-folder log written by record_init and record_add to a place the user
        /// picks.
        /// </summary>
        private void buttonSaveLog_Click(object sender, EventArgs e)
        {
            SaveFileDialog saveFileDialog1 = new SaveFileDialog();
            // The dialog opens in the roaming application data folder; CheckFileExists is off so a
            // new file name can be typed.
            saveFileDialog1.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            saveFileDialog1.Filter = "csv files (*.csv)|*.csv|txt files (*.txt)|*.txt|All files (*.*)|*.*";
            saveFileDialog1.FilterIndex = 1;
            saveFileDialog1.RestoreDirectory = true;
            saveFileDialog1.CheckFileExists = false;
            if (saveFileDialog1.ShowDialog() == DialogResult.OK)
            {
                // ExcelFilePath takes the chosen name even when the copy below fails.
                ExcelFilePath = saveFileDialog1.FileName;
                // Looks for the log file from record_init in the temp directory; if it is missing
                // or cannot be copied, an error box says so and nothing more is copied.
                string newFileName = "recode_" + (_record_file_counter + 1).ToString("D3")+".csv";
                // With _record_file_counter at 0, as record_init leaves it, the source name is
                // recode_001.csv.
                string desFileName= Path.GetFileName(saveFileDialog1.FileName);
                string sourcePath = Path.GetTempPath();
                string destinationPath = Path.GetDirectoryName(saveFileDialog1.FileName);
                string newFilePath = Path.Combine(sourcePath, newFileName);
                string desFilePath = Path.Combine(destinationPath, desFileName);
                if (!Directory.Exists(destinationPath))
                {
                    // 如果指定的目录不存在，则创建它
                    Directory.CreateDirectory(destinationPath);
                }
                try
                {
                    // Overwrite is on, so an existing file at the chosen path is replaced.
                    File.Copy(newFilePath, desFilePath, true);
                }
                catch (Exception ex)
                {
                    AckAction(get_local_string("Plot_Error_Log"), get_local_string("Plot_Error_Create_File") + "\r\n" + get_local_string("Plot_Description") + ":" + ex.ToString());
                    return;
                }
                // Copies the temp log again, this time under its own name recode_001.csv, into the
                // chosen folder, so the log ends up there under both names.
                if (Directory.Exists(sourcePath))
                {
                    // 获取指定目录中的所有文件
                    string[] files = Directory.GetFiles(sourcePath);

                    foreach (string file in files)
                    {
                        if(Path.GetFileName(file)==newFileName)
                        {
                            newFileName = Path.GetFileName(file);
                            desFilePath= Path.Combine(destinationPath, newFileName);
                            File.Copy(file, desFilePath, true);
                        }
                        
                       
                    }
                }
            }

        }

        /// <summary>
        /// Starts a new log file in the temp folder and writes its header row; record_add relies on
        /// the writer and the cleared accumulators set here.
        /// </summary>
        private void record_init()
        {
            
            // The counter is reset to 0, so the file is always recode_001.csv, and append is off,
            // so each call truncates the previous log.
            _record_file_counter = 0;
            string MarkPath = Path.GetTempPath();
            string reFileName = "recode_";
            // GetTempPath returns a path ending in a separator, which is why plain concatenation
            // gives a valid file path.
            string reFilePath= MarkPath+ reFileName + (_record_file_counter + 1).ToString("D3") + ".csv" ;
            try
            {
                // The file is UTF-16 (Encoding.Unicode) with a 512-character buffer; columns are
                // separated by tabs despite the .csv extension.
                _record_logger_sw = new StreamWriter(reFilePath, false, Encoding.Unicode, 512);
                // AutoFlush is off; the header and every finished row are flushed explicitly, so
                // the file on disk holds only whole lines.
                _record_logger_sw.AutoFlush = false;
                _record_logger_sw.Write(get_local_string("Plot_Time"));
                for (int ch = 0; ch < _plot_channel_num; ch++)
                {
                    _record_logger_sw.Write('\t');
                    _record_logger_sw.Write(plot_chart.Series[ch].Name);
                }
                _record_logger_sw.Flush();
                // Clears each channel's running sum and last good value so the first averages
                // start from zero.
                for (int ch = 0; ch < _plot_channel_num; ch++)
                {
                    _plot_logger_buffer[ch] = 0;
                    _plot_logger_last_data[ch] = 0;
                }
            }
            catch (System.Exception e)
            {
                // On failure only the error box is shown; _record_logger_sw keeps whatever it held
                // before.
                AckAction(get_local_string("Plot_Error_Log"), get_local_string("Plot_Error_Create_File") + "\r\n" + get_local_string("Plot_Description") + ":" + e.ToString());
            }
        }

        /// <summary>
        /// Adds one sample per channel to running sums and, every _plot_logger_interval calls,
        /// writes one row of averages. datas needs at least _plot_channel_num entries.
        /// </summary>
        private void record_add(float[] datas)
        {
            DateTime timeStamp = DateTime.Now;
            for (int ch = 0; ch < _plot_channel_num; ch++)
            {
                // A NaN sample counts as the channel's last good value, which is 0 until one
                // arrives. Example with interval 3 and samples 1, NaN, 4: the sum is 1 + 1 + 4 = 6
                // and the row holds 2.
                if (float.IsNaN(datas[ch]))
                {
                    _plot_logger_buffer[ch] += _plot_logger_last_data[ch];
                }
                else
                {
                    _plot_logger_buffer[ch] += datas[ch];
                    _plot_logger_last_data[ch] = datas[ch];
                }
            }
            _record_interval += 1;
            // An interval of 1 or less writes a row on every call.
            if (_record_interval >= _plot_logger_interval)
            {
                // The line break comes before the row, so the header stays on the first line and
                // the file ends without a trailing newline.
                _record_logger_sw.WriteLine();
                // The row gets the time of the last sample in the interval; in a custom format the
                // slashes are replaced by the current culture's date separator.
                string data_time = string.Format("{0:yyyy/MM/dd HH:mm:ss}", timeStamp);
                _record_logger_sw.Write(data_time);
                for (int ch = 0; ch < _plot_channel_num; ch++)
                {
                    _record_logger_sw.Write('\t');
                    double tmp = _plot_logger_buffer[ch] / _record_interval;
                    if (double.IsNaN(tmp))
                    {
                        _record_logger_sw.Write("NaN");
                    }
                    else
                    {
                        // Write(double) uses the current culture's number format, so the decimal
                        // mark may be a comma.
                        _record_logger_sw.Write(tmp);
                    }
                    // Each sum is cleared as soon as it is written, and the interval count is
                    // reset after the loop, so the next row averages only new samples.
                    _plot_logger_buffer[ch] = 0;
                }
                _record_interval = 0;
                // Counts rows written since start-up; record_init does not reset it.
                _plot_logger_data_counter += 1;
                _record_logger_sw.Flush();
            }
        }

        /// <summary>
        /// values must hold at least four entries in the order TM, RH, CO2, PM2.5, each formatted
        /// with the matching DisplayFormat entry.
        /// </summary>
        private void ENG3_DispRefresh(float[] values)
        {
            Label[] lbl_list = new Label[] { ENG3_TM_Disp, ENG3_RH_Disp, ENG3_CO2_Disp, ENG3_PM25_Disp };
            for (int i = 0; i < 4; i++)
            {
                lbl_list[i].Text = values[i].ToString(DisplayFormat[i]);
            }
        }
        /// <summary>
        /// Same as ENG3_DispRefresh but fills the reference labels; ENG3_WriteExcelData later
        /// parses both sets of label texts.
        /// </summary>
        private void ENG3_ReferDispRefresh(float[] values)
        {
            Label[] lbl_list = new Label[] { ENG3_ReferTM_Disp, ENG3_ReferRH_Disp, ENG3_ReferCO2_Disp, ENG3_ReferPM25_Disp };
            for (int i = 0; i < 4; i++)
            {
                lbl_list[i].Text = values[i].ToString(DisplayFormat[i]);
            }
        }
        /// <summary>
        /// The button text itself holds the state: "Not Use CO2" means CO2 is currently shown.
        /// </summary>
        private void ENG3buttonCO2_ONOFF_Click(object sender, EventArgs e)
        {
            if (ENG3buttonCO2_ONOFF.Text == "Not Use CO2")
            {
                ENG3buttonCO2_ONOFF.Text = "Use CO2";
                ENG3_CO2.Visible = false;
                ENG3_CO2_Disp.Visible = false;
                ENG3_ReferCO2_Disp.Visible = false;
                // Zeroing the hidden labels makes ENG3_WriteExcelData parse and write 0 for both
                // CO2 cells unless the labels are refreshed again.
                ENG3_CO2_Disp.Text = "0";
                ENG3_ReferCO2_Disp.Text = "0";

            }
            else
            {
                ENG3buttonCO2_ONOFF.Text = "Not Use CO2";
                ENG3_CO2.Visible = true;
                ENG3_CO2_Disp.Visible = true;
                ENG3_ReferCO2_Disp.Visible = true;

            }
        }

        /// <summary>
        /// Writes the operator name to the cell at ExcelPos[18] on sheet ExcelSheetName[0], with no
        /// serial row offset; eng3_ReadTolerance reads the same position from the workbook's first
        /// sheet.
        /// </summary>
        private void ENG3_WriteExcelOperatorName(string FilePath, string Data)
        {
       
            try
            {
                
                // Ends any hidden EXCEL process left running (the user's own windows stay) before a
                // new Interop instance opens the file.
                CloseProcess("EXCEL");
                Microsoft.Office.Interop.Excel.Application excel = new Microsoft.Office.Interop.Excel.ApplicationClass();
                Workbook xBk = excel.Workbooks.Open(FilePath);
                Worksheet xSt = xBk.Worksheets[ExcelSheetName[0]] as Worksheet;
                Range rng = xSt.Cells[ExcelPos[18].row, ExcelPos[18].col] as Range;
                rng.set_Value(Type.Missing, Data);

                // Alerts are turned off before Save so the hidden instance does not stop on a
                // dialog.
                excel.DisplayAlerts = false;
                xBk.Save();
                xBk.Close();
                excel.Quit();

                // COM objects are released in reverse order of creation: range, sheet, then
                // workbook, then application.
                System.Runtime.InteropServices.Marshal.ReleaseComObject(rng);
                System.Runtime.InteropServices.Marshal.ReleaseComObject(xSt);
                System.Runtime.InteropServices.Marshal.ReleaseComObject(xBk);
                System.Runtime.InteropServices.Marshal.ReleaseComObject(excel);

            }
            catch (Exception ex)
            {
                // Errors only show the box; the caller gets no result and carries on.
                AckAction(get_local_string("Plot_Error_Log"), get_local_string("Plot_Error_Create_File") + "\r\n" + get_local_string("Plot_Description") + ":" + ex.ToString());
            }
        }
        /// <summary>
        /// Returns true only when the serial number is read, already listed on its sheet, and all
        /// eight values parse and are saved.
        /// </summary>
        private bool ENG3_WriteExcelData(string FilePath)
        {
            int ExcelNumber = 0;
            string word = "";
            DateTime CalibrationEndtime = DateTime.Now;
            Label[] labellist = new Label[] { ENG3_TM_Disp, ENG3_RH_Disp, ENG3_CO2_Disp, ENG3_PM25_Disp };
            Label[] Referlabellist = new Label[] { ENG3_ReferTM_Disp, ENG3_ReferRH_Disp, ENG3_ReferCO2_Disp, ENG3_ReferPM25_Disp };
            Microsoft.Office.Interop.Excel.Application excel = null;
            Workbook xBk = null;
            try
            {
                // On success word holds the unit serial number; its last two characters choose the
                // sheet and the row offset.
                if (Ctrl_Profile.ctrl.brademex_get_string(Modbus_Map_Unit_Op.UNIT_SERIAL_NO, 8, ref word))
                {
                    // Subtracts 25 up to four times, moving one sheet on each time. Example: a
                    // serial ending "57" gives 32 on sheet 1, then 7 on sheet 2, so the row offset
                    // is 7 on ExcelSheetName[2]. "25" stays on sheet 0 at row 25, and "99" ends at
                    // 24 on sheet 3. Non-digit endings throw and go to the catch.
                    byte row = byte.Parse(word.Substring(word.Length - 2, 2));
                    for (int j = 0; j < 4; j++)
                    {
                        if (row > 25)
                        {
                            row -= 25;
                            ExcelNumber = ExcelNumber + 1;
                        }
                    }
                    // The serial must already appear in B7:B60 of that sheet; this is checked in a
                    // separate Excel instance before this method opens the workbook.
                    if(eng3_search_data(FilePath, ExcelSheetName[ExcelNumber], word)==false)
                    {
                        AckAction(get_local_string("ENG3ErrorOperatorSerial"), get_local_string("SerialError"));
                        return false;
                    }
                    excel = new Microsoft.Office.Interop.Excel.ApplicationClass();
                    xBk = excel.Workbooks.Open(FilePath);
                    Worksheet xSt = xBk.Worksheets[ExcelSheetName[ExcelNumber]] as Worksheet;
                    // All positions are ExcelPos rows plus the serial's row offset: entry 7 is the
                    // serial, 16 the time, and 8 to 15 alternate reference then measured for TM,
                    // RH, CO2 and PM2.5.
                    Range rng = xSt.Cells[ExcelPos[7].row + row, ExcelPos[7].col] as Range;

                    rng.set_Value(Type.Missing, word);
                    SerialNo = word;

                    rng = xSt.Cells[ExcelPos[16].row + row, ExcelPos[16].col] as Range;
                    // The leading apostrophe makes Excel keep the time as text instead of turning
                    // it into a date value.
                    rng.set_Value(Type.Missing, "'" + CalibrationEndtime.ToString("yyyy-MM-dd HH:mm:ss"));

                    rng = xSt.Cells[ExcelPos[8].row + row, ExcelPos[8].col] as Range;
                    // Each value is parsed before being written, so a label holding non-numeric
                    // text throws, the catch reports it, and the workbook is closed unsaved.
                    ValueRecord[0] = double.Parse(Referlabellist[0].Text);
                    rng.set_Value(Type.Missing, Referlabellist[0].Text);

                    rng = xSt.Cells[ExcelPos[9].row + row, ExcelPos[9].col] as Range;
                    ValueRecord[1] = double.Parse(labellist[0].Text);
                    rng.set_Value(Type.Missing, labellist[0].Text);

                    rng = xSt.Cells[ExcelPos[10].row + row, ExcelPos[10].col] as Range;
                    ValueRecord[2] = double.Parse(Referlabellist[1].Text);
                    rng.set_Value(Type.Missing, Referlabellist[1].Text);

                    rng = xSt.Cells[ExcelPos[11].row + row, ExcelPos[11].col] as Range;
                    ValueRecord[3] = double.Parse(labellist[1].Text);
                    rng.set_Value(Type.Missing, labellist[1].Text);

                    rng = xSt.Cells[ExcelPos[12].row + row, ExcelPos[12].col] as Range;
                    ValueRecord[4] = double.Parse(Referlabellist[2].Text);
                    rng.set_Value(Type.Missing, Referlabellist[2].Text);

                    rng = xSt.Cells[ExcelPos[13].row + row, ExcelPos[13].col] as Range;
                    ValueRecord[5] = double.Parse(labellist[2].Text);
                    rng.set_Value(Type.Missing, labellist[2].Text);

                    rng = xSt.Cells[ExcelPos[14].row + row, ExcelPos[14].col] as Range;
                    ValueRecord[6] = double.Parse(Referlabellist[3].Text);
                    rng.set_Value(Type.Missing, Referlabellist[3].Text);

                    rng = xSt.Cells[ExcelPos[15].row + row, ExcelPos[15].col] as Range;
                    ValueRecord[7] = double.Parse(labellist[3].Text);
                    rng.set_Value(Type.Missing, labellist[3].Text);

                    excel.DisplayAlerts = false;
                    xBk.Save();
                    // Saving happens before closing; eng3_close_excel also closes the workbook and
                    // ends this instance.
                    eng3_close_excel(excel, xBk, xSt);
                    return true;
                }
                else
                {
                    // A failed serial read ends here before any Excel instance is opened.
                    AckAction(get_local_string("MB_Error"), get_local_string("MB_Communication_Error_Stop_Polling_Calib"));
                    return false;
                }
               
            }
            catch (Exception ex)
            {
                // The workbook is closed without saving, so a partly filled row is discarded.
                if (xBk != null)
                    xBk.Close(false);
                if (excel != null)
                    excel.Quit();
                AckAction(get_local_string("Plot_Error_Log"), get_local_string("Plot_Error_Create_File") + "\r\n" + get_local_string("Plot_Description") + ":" + ex.ToString());
                return false;
            }
        }
        /// <summary>
        /// Choosing a file locks the chooser; eng3_ReadTolerance unlocks it again if the tolerances
        /// cannot be read.
        /// </summary>
        private void ENG3buttonSave_path_Click(object sender, EventArgs e)
        {
            OpenFileDialog opdg = new OpenFileDialog();
            if (opdg.ShowDialog() == DialogResult.OK)
            {
                ENG3buttonSave_path.Enabled = false;
                ENG3ExcelFilePath = opdg.FileName;
                ENG3_FileName_Disp.Text = "FileName:" + Path.GetFileNameWithoutExtension(ENG3ExcelFilePath);
                if (!eng3_ReadTolerance(ENG3ExcelFilePath))
                    return;
                // Only a workbook whose tolerances were read unlocks the operator name and slave
                // ID inputs.
                ENG3buttonInputname.Enabled = true;
                textBoxENG3_Inputname.Enabled = true;
                numericUpDownENG3SlaveID.Enabled = true;
            }
        }
        /// <summary>
        /// Writes this unit's row, runs eng3_Checkvalue, then checks again that the serial is in
        /// its sheet and shows PASS or NG.
        /// </summary>
        private void ENG3buttonStart_Click(object sender, EventArgs e)
        {
            int ExcelNumber = 0;
            // Clears any hidden Excel instance left running so the workbook can be opened again
            // for writing.
            CloseProcess("EXCEL");
            // Start stays disabled after a successful write, so the same unit cannot be written
            // twice; MNF Done turns it back on.
            ENG3buttonStart.Enabled = false;
            if (ENG3_WriteExcelData(ENG3ExcelFilePath) == true)
            {
                eng3_Checkvalue();
                // Repeats the sheet and row mapping from ENG3_WriteExcelData and must stay
                // identical to it, or the check below searches a different sheet from the one that
                // was written.
                byte row = byte.Parse(SerialNo.Substring(SerialNo.Length - 2, 2));
                for (int j = 0; j < 4; j++)
                {
                    if (row > 25)
                    {
                        row -= 25;
                        ExcelNumber = ExcelNumber + 1;
                    }
                }
                if (eng3_search_data(ENG3ExcelFilePath, ExcelSheetName[ExcelNumber], SerialNo) == false)
                {
                    ENG3_ErrorMessage_Disp.Text += "Write Fail\n";
                }
                else
                {
                    ENG3_ErrorMessage_Disp.Text += "Write OK\n";
                }
                // PASS only when the message box holds exactly "Write OK\n", so any text already
                // there from earlier steps or runs makes the result NG.
                if (ENG3_ErrorMessage_Disp.Text == "" || ENG3_ErrorMessage_Disp.Text == "Write OK\n")
                {
                    ENG3_NGFAIL.Text = "PASS";
                    ENG3_NGFAIL.ForeColor = Color.Green;
                }
                else
                {
                    ENG3_NGFAIL.Text = "NG";
                    ENG3_NGFAIL.ForeColor = Color.Red;
                }
                ENG3buttonMNF_Done.Enabled = true;
            }
            else
            {
                ENG3buttonStart.Enabled = true;
                ENG3_NGFAIL.Text = "NG";
                ENG3_NGFAIL.ForeColor = Color.Red;
            }
        }
        private void ENG3buttonInputname_Click(object sender, EventArgs e)
        {
            // Rejects an empty box and the prompt text left unchanged.
            if (textBoxENG3_Inputname.Text == "" || textBoxENG3_Inputname.Text == "Please Enter Your Name")
            {
                AckAction(get_local_string("ENG3ErrorOperator"), get_local_string("OperatorError"));
                return;
            }
            // The name is written to the workbook and the inputs are locked even if that write
            // fails, since ENG3_WriteExcelOperatorName only shows an error box.
            ENG3_Ready = true;
            ENG3_WriteExcelOperatorName(ENG3ExcelFilePath, textBoxENG3_Inputname.Text);
            ENG3buttonInputname.Enabled = false;
            textBoxENG3_Inputname.Enabled = false;
            numericUpDownENG3SlaveID.Enabled = false;
            ENG3buttonStart.Enabled = true;
            ENG3buttonCO2_ONOFF.Enabled = true;
        }
        /// <summary>
        /// Resets measured and reference labels to "0", measured colours to black, and clears the
        /// result and message labels.
        /// </summary>
        private void eng3_factory_init()
        {
            Label[] labellist1 = new Label[] { ENG3_TM_Disp, ENG3_RH_Disp, ENG3_CO2_Disp, ENG3_PM25_Disp };
            Label[] labellist2 = new Label[] { ENG3_ReferTM_Disp, ENG3_ReferRH_Disp, ENG3_ReferCO2_Disp, ENG3_ReferPM25_Disp };
            for (byte i = 0; i < 4; i++)
            {
                labellist1[i].Text = "0";
                labellist1[i].ForeColor = Color.Black;
                labellist2[i].Text = "0";
            }

            ENG3_NGFAIL.Text = "";
            ENG3_ErrorMessage_Disp.Text = "";
        }
        /// <summary>
        /// Returns true when searchdata appears in any cell of B7:B60 on the named sheet.
        /// </summary>
        private bool eng3_search_data(string filepath, string SheetName, string searchdata)
        {
            bool flag = false;
            object start = "B7";
            object end = "B60";
            object missing = System.Reflection.Missing.Value;
            
            Microsoft.Office.Interop.Excel.Application excel = new Microsoft.Office.Interop.Excel.ApplicationClass();
            Workbook eng3_wBook = null;
            Worksheet eng3_wSheet = null;
            // Whatever fails here, the workbook is closed and Excel is ended.
            try
            {
                eng3_wBook = excel.Workbooks.Open(filepath);
                eng3_wSheet = eng3_wBook.Worksheets[SheetName] as Worksheet;
                Range range = eng3_wSheet.get_Range(start, end);

                Range result = null;
                Range firstResult = null;
                object toFind = searchdata;
                // xlPart with MatchCase false finds searchdata anywhere inside a cell's formula
                // text, ignoring case, so a longer serial containing it also counts.
                result = range.Find(toFind,
                     missing,
                     XlFindLookIn.xlFormulas,
                     XlLookAt.xlPart,
                     XlSearchOrder.xlByRows,
                     XlSearchDirection.xlNext,
                     false, missing, missing);


                // FindNext wraps around, so the loop stops once it comes back to the first match.
                // Example: one match at B12 is stored first, FindNext returns B12 again, and the
                // addresses are equal, so it breaks with flag true. No match leaves flag false.
                while (result != null)
                {
                    if (firstResult == null)
                    {
                        // 记录第一个找到的对象
                        firstResult = result;
                    }
                    else
                    {
                        // 通过判断是否是首次找到的对象来退出循环
                        string address1 = result.get_Address(missing, missing,
                             XlReferenceStyle.xlA1, missing, missing);

                        string address2 = firstResult.get_Address(missing, missing,
                             XlReferenceStyle.xlA1, missing, missing);

                        if (address1 == address2)
                            break;
                    }


                    result = range.FindNext(result);
                    flag = true;
                }
            }
            finally
            {
                eng3_close_excel(excel, eng3_wBook, eng3_wSheet);
            }
            return flag;

        }
        /// <summary>
        /// Closes the workbook (when it was opened) and ends Excel, then releases the sheet, the
        /// workbook and the application in reverse order of creation.
        /// </summary>
        private void eng3_close_excel(Microsoft.Office.Interop.Excel.Application excel, Workbook wbook, Worksheet wsheet)
        {
            // Close gets no save argument; callers that wrote to the workbook saved it before
            // calling here.
            if (wbook != null)
                wbook.Close();
            excel.Quit();
            if (wsheet != null)
                System.Runtime.InteropServices.Marshal.ReleaseComObject(wsheet);
            if (wbook != null)
                System.Runtime.InteropServices.Marshal.ReleaseComObject(wbook);
            System.Runtime.InteropServices.Marshal.ReleaseComObject(excel);
        }
        /// <summary>
        /// Kills each process with this name that has no main window, such as a hidden Interop
        /// Excel; processName is given without ".exe".
        /// </summary>
        private void CloseProcess(string processName)
        {
            Process[] Processes = Process.GetProcessesByName(processName);
            foreach (Process process in Processes)
            { if (process.MainWindowHandle == IntPtr.Zero) process.Kill(); }
        }
        /// <summary>
        /// Sends the factory command, reads the unit's station ID, and writes 1 to
        /// FACTORY_MNF_DONE; all three must succeed or the status shows FAIL and the buttons stay
        /// as they were.
        /// </summary>
        private void ENG3buttonMNF_Done_Click(object sender, EventArgs e)
        {
            Label[] labellist1 = new Label[] { ENG3_TM_Disp, ENG3_RH_Disp, ENG3_CO2_Disp, ENG3_PM25_Disp };
            if (Ctrl_Profile.ctrl.brademex_factory_command(0x0301, 0x0E5F))
            {
                ushort addr = 1;

                // addr starts at 1 but is only used after a successful read.
                if (Modbus_Poll.modbus.ReadSingleUInt16(Ctrl_Profile.ctrl.unitTargetStationID, (ushort)CTRL_PROFILE_MODBUS.UNIT_STATION_ID, ref addr))
                {
                    if(Modbus_Poll.modbus.WriteSingleUInt16(Ctrl_Profile.ctrl.unitTargetStationID, (ushort)CTRL_PROFILE_MODBUS.FACTORY_MNF_DONE, 0x1))
                    {
                        // When the unit reports a different station ID, later polling is switched
                        // to it. Example: target 1 with a reported 5 becomes 5; the byte cast
                        // keeps only the low eight bits of larger values.
                        if (Ctrl_Profile.ctrl.unitTargetStationID != addr)
                        {
                            Thread.Sleep(100);
                            // The display timer is stopped while the target ID changes and
                            // restarted afterwards, then the new setting is written to the ini.
                            timerDisplay.Stop();
                            Ctrl_Profile.ctrl.unitTargetStationID_Last = Ctrl_Profile.ctrl.unitTargetStationID = (byte)addr;
                            timerDisplay_Enable();
                            ini_write_modbus_all(Ctrl_Profile.ctrl.portOpen);
                        }

                        factory_update_mnf_label();
                        Ctrl_Profile.ctrl.ctrlStatus = get_local_string("Fat_MNF_Done") + get_local_string("Result_OK");
                        updateStatusLabel();


                        // Ends the unit's cycle: Start is ready for the next unit and MNF Done is
                        // locked until the next successful Start.
                        ENG3buttonStart.Enabled = true;
                        ENG3buttonMNF_Done.Enabled = false;

                        ENG3_NGFAIL.Text = "";
                        ENG3_ErrorMessage_Disp.Text = "";
                        for (byte i = 0; i < 4; i++)
                        {
                            labellist1[i].ForeColor = Color.Black;
                        }
                        return;
                    }
               
                }
            }
            Ctrl_Profile.ctrl.ctrlStatus = get_local_string("Fat_MNF_Done") + get_local_string("Result_FAIL");
            updateStatusLabel();
        }
        /// <summary>
        /// Reads the operator name and four high tolerances from the workbook's first sheet;
        /// returns false after showing an error box if any read fails.
        /// </summary>
        private bool eng3_ReadTolerance(string filepath)
        {
            NumericUpDown[] numericlist = new NumericUpDown[] { numericUpDownENG3TM_H, numericUpDownENG3RH_H, numericUpDownENG3CO2_H, numericUpDownENG3PM25_H };
            Microsoft.Office.Interop.Excel.Application excel = new Microsoft.Office.Interop.Excel.ApplicationClass();
            Microsoft.Office.Interop.Excel.Workbook wbook = null;
            Microsoft.Office.Interop.Excel.Worksheet wsheet = null;
            try
            {
                wbook = excel.Workbooks.Open(filepath);
                // Worksheets[1] is the first sheet (Excel counts from 1), while the name write
                // uses ExcelSheetName[0]; the two match only when that sheet is first.
                wsheet = wbook.Worksheets[1] as Worksheet;
                Microsoft.Office.Interop.Excel.Range range = wsheet.Cells;


                // Reads cell values counted from A1, as the writes do. An empty name cell gives an
                // empty name.
                textBoxENG3_Inputname.Text = Convert.ToString((range.Cells[ExcelPos[18].row, ExcelPos[18].col] as Microsoft.Office.Interop.Excel.Range).Value2);
                // The four high tolerances are taken from ExcelPos entries 3 to 6 in the order TM, RH,
                // CO2, PM2.5. decimal.Parse throws if a cell is not numeric, and NumericUpDown throws
                // if the value is outside its range; the catch reports it and the workbook is not taken.
                numericlist[0].Value = decimal.Parse((range.Cells[ExcelPos[3].row, ExcelPos[3].col] as Microsoft.Office.Interop.Excel.Range).Value2.ToString());
                numericlist[1].Value = decimal.Parse((range.Cells[ExcelPos[4].row, ExcelPos[4].col] as Microsoft.Office.Interop.Excel.Range).Value2.ToString());
                numericlist[2].Value = decimal.Parse((range.Cells[ExcelPos[5].row, ExcelPos[5].col] as Microsoft.Office.Interop.Excel.Range).Value2.ToString());
                numericlist[3].Value = decimal.Parse((range.Cells[ExcelPos[6].row, ExcelPos[6].col] as Microsoft.Office.Interop.Excel.Range).Value2.ToString());
                // The finally block still runs after this return and closes the workbook without
                // saving, since it was only read.
                return true;
            }
            catch (Exception ex)
            {
                // Another workbook can be chosen.
                ENG3buttonSave_path.Enabled = true;
                AckAction(get_local_string("Plot_Error_Log"), get_local_string("Plot_Error_Create_File") + "\r\n" + get_local_string("Plot_Description") + ":" + ex.ToString());
                return false;
            }
            finally
            {
                eng3_close_excel(excel, wbook, wsheet);
            }

        }


    }
}
#endregion
