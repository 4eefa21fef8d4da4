using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Windows.Forms;

namespace BRADEMEX
{
    public partial class FormMain : System.Windows.Forms.Form
    {
        public delegate void ui_cb_display(float value);

        public struct OutputConfig
        {
            public short phyQuantity;
            public short lowerOutRange;
            public short upperOutRange;
        }

        public struct ExcelCell
        {
            public int row;
            public int col;
            public ExcelCell(int row, int col)
            {
                this.row = row;
                this.col = col;
            }
        }

        //  === Unit and Output State ===
        OutputConfig[] OutputCfg = new OutputConfig[2];
        public static int[] baudrates = { 9600, 19200, 38400, 57600, 115200 };
        public static string[] dataTypes = { "8-N-1", "8-N-2", "8-E-1", "8-E-2", "8-O-1", "8-O-2" };
        // Parity and stop bits of each frame type, in the order of dataTypes.
        public static Parity[] dataParity = { Parity.None, Parity.None, Parity.Even, Parity.Even, Parity.Odd, Parity.Odd };
        public static StopBits[] dataStopBits = { StopBits.One, StopBits.Two, StopBits.One, StopBits.Two, StopBits.One, StopBits.Two };
        // Analog output ranges, in volts and milliamperes.
        string[] voltage_ranges = { "0-5V", "0-10V", "1-5V" };
        short[] voltage_ranges_min = { 0, 0, 1 };
        short[] voltage_ranges_max = { 5, 10, 5 };
        string[] current_ranges = { "4-20mA", "0-20mA" };
        short[] current_ranges_min = { 4, 0 };
        short[] current_ranges_max = { 20, 20 };
        ushort[] ModbusRegCalib = new ushort[11];
        short[] ModbusRegRange = new short[8];
        // T, RH, CO2, VOC, CO, HCHO, and the FAT float at register 24.
        string[] DisplayFormat = { "F1", "F1", "F0", "F0", "F0", "F0", "F2" };
        string[] OutputDisplayFormat = { "F1", "F1" };
        // Log-tab label of each Modbus quantity index (T, RH, CO2, VOC).
        int[] QuantityIdx = { 0, 1, 2, 3 };
        float[] _values0 = new float[7];
        bool bModbusTest_RUN = false;
        bool bModbusTest_STOP = true;
        bool bModbusEchoTest_Enable = false;
        bool bFactoryMode = false;

        //  === Plot and Log State ===
        bool _plot_init = false;
        int _plot_channel_num = 0;
        string[] _plot_ch_name = new string[0];
        int _plot_logger_interval = 1;
        double[] _plot_logger_buffer = new double[0];
        float[] _plot_logger_last_data = new float[0];
        int _plot_logger_data_counter = 0;
        int _record_interval = 0;
        int _record_file_counter = 0;
        StreamWriter _record_logger_sw;
        bool plot_start = false;
        bool plot_lock_tab = false;
        bool plot_lock_axis_x = false;
        // x of the next point, its step, and how many points the chart keeps.
        double _plot_x = 0;
        double _plot_x_step = 1;
        const int PLOT_WINDOW = 300;

        //  === Log Tab Labels ===
        Label[] _LabelDisp = new Label[4];
        int[] _X = new int[4], _Y = new int[4], _W = new int[4], _H = new int[4];
        DisplayArray DisplayArray;

        //  === UART Override (ENG3) Workbook ===
        // Layout of the workbook (row, col; 1-based). Sheet 1 holds the operator name in B1 and
        // the tolerances TM, RH, CO2, PM2.5 in B2..E2. Each sheet lists the
        // serial numbers in column B from row 7; a unit's row is 6 + the serial's last two digits
        // (25 a sheet, Sheet1..Sheet4), with the reference and unit values of TM, RH, CO2, PM2.5
        // in columns C..J and the time in column K. Entries 0..2 and 17 are not used.
        ExcelCell[] ExcelPos = new ExcelCell[19]
        {
            new ExcelCell(0, 0), new ExcelCell(0, 0), new ExcelCell(0, 0),
            new ExcelCell(2, 2), new ExcelCell(2, 3), new ExcelCell(2, 4), new ExcelCell(2, 5),
            new ExcelCell(6, 2),
            new ExcelCell(6, 3), new ExcelCell(6, 4), new ExcelCell(6, 5), new ExcelCell(6, 6),
            new ExcelCell(6, 7), new ExcelCell(6, 8), new ExcelCell(6, 9), new ExcelCell(6, 10),
            new ExcelCell(6, 11), new ExcelCell(0, 0), new ExcelCell(1, 2)
        };
        string[] ExcelSheetName = { "Sheet1", "Sheet2", "Sheet3", "Sheet4" };
        // Reference and unit value of TM, RH, CO2 and PM2.5, in that order.
        double[] ValueRecord = new double[8];
        string SerialNo = "";
        string ENG3ExcelFilePath = "";
        string ExcelFilePath = "";
        bool ENG3_Ready = false;

        //  === Settings File ===
        string _ini_path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BRADEMEX.ini");
        Dictionary<string, string> _ini = new Dictionary<string, string>();

        static Dictionary<string, string> _local_strings = new Dictionary<string, string>
        {
            { "Data_Check", "Data Check" },
            { "ENG3ErrorOperator", "Operator Error" },
            { "ENG3ErrorOperatorSerial", "Serial Number Error" },
            { "Fat_Enable", "Enable" },
            { "Fat_ID_Override", "This unit is not marked as manufactured. Change its station ID?" },
            { "Fat_MNF_Done", "MNF Done " },
            { "MB_Check_Config", "Please check the port settings." },
            { "MB_Close", "Close" },
            { "MB_Communication_Error_Can_Not_Connect", "Can not connect to the unit" },
            { "MB_Communication_Error_Stop_Polling", "Communication error, polling stopped" },
            { "MB_Communication_Error_Stop_Polling_Calib", "Communication error, polling stopped. Please check the link." },
            { "MB_Error", "Modbus Error" },
            { "MB_Open", "Open" },
            { "OperatorError", "Please enter your name" },
            { "Plot_Description", "Description" },
            { "Plot_Error_Create_File", "Can not create the file" },
            { "Plot_Error_Log", "Log Error" },
            { "Plot_Time", "Time" },
            { "Result_FAIL", "FAIL" },
            { "Result_OK", "OK" },
            { "SerialError", "The serial number is not in the workbook" },
            { "User_Break", "Cancelled by user" },
        };

        public FormMain()
        {
            InitializeComponent();
            Ctrl_Profile.ctrl.objectFormMain = this;
            InitSettingOption();

            if (File.Exists(_ini_path))
            {
                foreach (string line in File.ReadAllLines(_ini_path))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0)
                        _ini[line.Substring(0, eq)] = line.Substring(eq + 1);
                }
            }

            // The link settings; parity and stop bits follow the frame type.
            Ctrl_Profile.ctrl.portName = ini_get("portName", Ctrl_Profile.ctrl.portName);
            Ctrl_Profile.ctrl.portRate = int.Parse(ini_get("portRate", Ctrl_Profile.ctrl.portRate.ToString()));
            Ctrl_Profile.ctrl.portDataType = ini_get("portDataType", Ctrl_Profile.ctrl.portDataType);
            int frame = Array.IndexOf(dataTypes, Ctrl_Profile.ctrl.portDataType);
            Ctrl_Profile.ctrl.portParity = dataParity[frame];
            Ctrl_Profile.ctrl.portStopBits = dataStopBits[frame];
            Ctrl_Profile.ctrl.port485 = bool.Parse(ini_get("port485", Ctrl_Profile.ctrl.port485.ToString()));
            Ctrl_Profile.ctrl.unitTargetStationID = byte.Parse(ini_get("station", Ctrl_Profile.ctrl.unitTargetStationID.ToString()));
            plot_start = bool.Parse(ini_get("plotStart", "False"));

            // The Log-tab labels stand where they were left; each keeps _X.._H current.
            for (int i = 0; i < _LabelDisp.Length; i++)
            {
                string[] dim = ini_get("label" + i, "20," + (20 + 80 * i) + ",300,60").Split(',');
                _X[i] = int.Parse(dim[0]);
                _Y[i] = int.Parse(dim[1]);
                _W[i] = int.Parse(dim[2]);
                _H[i] = int.Parse(dim[3]);
                _LabelDisp[i] = new Label();
                _LabelDisp[i].SetBounds(_X[i], _Y[i], _W[i], _H[i]);
                _LabelDisp[i].LocationChanged += new EventHandler(LabelDisp_Changed);
                _LabelDisp[i].SizeChanged += new EventHandler(LabelDisp_Changed);
                tabPageLog.Controls.Add(_LabelDisp[i]);
            }
            DisplayArray = new DisplayArray(tabPageLog, _LabelDisp, DisplayFormat, new string[] { " °C", " %RH", " ppm", " ppb" });

            // A saved factory tab (4 or more) is not there until factory mode is switched on.
            int tab = int.Parse(ini_get("tabPageIndex", "0"));
            if (tab < tabControlMain.TabCount)
                tabControlMain.SelectedIndex = tab;

            this.Shown += new EventHandler(FormMain_Shown);
        }

        private void FormMain_Shown(object sender, EventArgs e)
        {
            // The link is reopened once the window exists, so its dialogs have an owner.
            if (bool.Parse(ini_get("portOpen", "False")))
                openToolStripMenuItem_Click(null, null);
        }

        private void LabelDisp_Changed(object sender, EventArgs e)
        {
            int i = Array.IndexOf(_LabelDisp, sender);
            _X[i] = _LabelDisp[i].Left;
            _Y[i] = _LabelDisp[i].Top;
            _W[i] = _LabelDisp[i].Width;
            _H[i] = _LabelDisp[i].Height;
        }

        public string get_local_string(string key)
        {
            string text;
            if (_local_strings.TryGetValue(key, out text))
                return text;
            return key;
        }

        private void AckAction(string title, string text)
        {
            new UI05.AckBox(title, text).ShowDialog(this);
        }

        private bool QueryAction(string title, string text)
        {
            return MessageBox.Show(text, title, MessageBoxButtons.YesNo) == DialogResult.Yes;
        }

        //  === Settings File ===
        private string ini_get(string key, string defaultValue)
        {
            string value;
            if (_ini.TryGetValue(key, out value))
                return value;
            return defaultValue;
        }

        private void ini_save()
        {
            List<string> lines = new List<string>();
            foreach (KeyValuePair<string, string> item in _ini)
            {
                lines.Add(item.Key + "=" + item.Value);
            }
            File.WriteAllLines(_ini_path, lines);
        }

        private void ini_write_modbus(string key, int value)
        {
            _ini[key] = value.ToString();
            ini_save();
        }

        private void ini_write_modbus(string key, bool value)
        {
            _ini[key] = value.ToString();
            ini_save();
        }

        private void ini_write_modbus_all(bool portOpen)
        {
            _ini["portName"] = Ctrl_Profile.ctrl.portName;
            _ini["portRate"] = Ctrl_Profile.ctrl.portRate.ToString();
            _ini["portDataType"] = Ctrl_Profile.ctrl.portDataType;
            _ini["port485"] = Ctrl_Profile.ctrl.port485.ToString();
            _ini["station"] = Ctrl_Profile.ctrl.unitTargetStationID.ToString();
            _ini["portOpen"] = portOpen.ToString();
            ini_save();
        }

        private void ini_write_label_dim(int i, int x, int y, int w, int h)
        {
            _ini["label" + i] = x + "," + y + "," + w + "," + h;
            ini_save();
        }

        //  === Plot ===
        /// <summary>
        /// Sets up one line a channel, named by its quantity and unit (the log's column header),
        /// and starts a new log. The x axis starts at xStart and moves by xStep a sample; the
        /// chart draws every line in one width, so lineWidth is not used. The y axis starts at
        /// yMin..yMax and plot_add widens it to take in each point.
        /// </summary>
        private void plot_init(string[] names, string[] units, Color[] colors, int xStart, int lineWidth, int xStep, double yMin, double yMax)
        {
            _plot_channel_num = names.Length;
            _plot_ch_name = names;
            _plot_x = xStart;
            _plot_x_step = xStep;
            plot_chart.Series.Clear();
            for (int ch = 0; ch < _plot_channel_num; ch++)
            {
                var series = plot_chart.Series.Add(names[ch] + " (" + units[ch] + ")");
                series.ChartType = System.Windows.Forms.DataVisualization.Charting.SeriesChartType.Line;
                series.Color = colors[ch];
            }
            plot_chart.ChartAreas[0].AxisX.Minimum = xStart;
            plot_chart.ChartAreas[0].AxisX.Maximum = xStart + PLOT_WINDOW * xStep;
            plot_chart.ChartAreas[0].AxisY.Minimum = yMin;
            plot_chart.ChartAreas[0].AxisY.Maximum = yMax;

            _plot_logger_buffer = new double[_plot_channel_num];
            _plot_logger_last_data = new float[_plot_channel_num];
            _record_interval = 0;
            _plot_logger_data_counter = 0;
            plot_log_close();
            record_init();
            _plot_init = true;
        }

        private void plot_add(float[] values)
        {
            for (int ch = 0; ch < _plot_channel_num; ch++)
            {
                plot_chart.Series[ch].Points.AddXY(_plot_x, values[ch]);
                var axisY = plot_chart.ChartAreas[0].AxisY;
                if (values[ch] < axisY.Minimum)
                    axisY.Minimum = values[ch];
                if (values[ch] > axisY.Maximum)
                    axisY.Maximum = values[ch];
                if (plot_chart.Series[ch].Points.Count > PLOT_WINDOW)
                    plot_chart.Series[ch].Points.RemoveAt(0);
            }
            // Freeze Plot keeps the x axis where it is; otherwise it follows the newest point.
            if (!plot_lock_axis_x && _plot_x > plot_chart.ChartAreas[0].AxisX.Maximum)
            {
                plot_chart.ChartAreas[0].AxisX.Maximum = _plot_x;
                plot_chart.ChartAreas[0].AxisX.Minimum = _plot_x - PLOT_WINDOW * _plot_x_step;
            }
            _plot_x += _plot_x_step;
            record_add(values);
        }

        private void plot_ctrl_Visible(bool visible)
        {
            plot_chart.Visible = visible;
            buttonSaveLog.Visible = visible;
        }

        private void plot_log_close()
        {
            if (_record_logger_sw != null)
                _record_logger_sw.Close();
        }

        //  === Factory ===
        private void ModbusEchoTest(bool enable)
        {
            // Nothing starts an echo test, so a call only asks a running one to stop;
            // bModbusTest_STOP stays true.
            if (!enable)
                bModbusTest_RUN = false;
        }

        private void FactoryDacButtonControl(int state)
        {
            // -1 puts the DAC buttons back to the state the FAT tab starts in.
            if (state == -1)
            {
                buttonAnalogOutputCalibPoint.Enabled = true;
                buttonAnalogOutputCalib.Enabled = true;
                buttonAnalogOutputCalib.Text = get_local_string("Fat_Enable");
            }
        }

        private void factory_update_mnf_label()
        {
            ushort done = 0;
            if (Modbus_Poll.modbus.ReadSingleUInt16(Ctrl_Profile.ctrl.unitTargetStationID, (ushort)CTRL_PROFILE_MODBUS.FACTORY_MNF_DONE, ref done))
                labelFat_MNF.Text = (done != 0) ? "MNF Done" : "MNF Not Done";
            else
                labelFat_MNF.Text = "N/A";
        }

        //  === Evaluated Mode (ENG2) ===
        private void buttonENG2_Read_Click(object sender, EventArgs e)
        {
            TextBox[] boxes = { textBoxENG2_Off_0, textBoxENG2_Off_1, textBoxENG2_Off_2, textBoxENG2_Off_3, textBoxENG2_Off_4,
                                textBoxENG2_Off_5, textBoxENG2_Off_6, textBoxENG2_Off_7, textBoxENG2_Off_8, textBoxENG2_Off_9 };
            ushort[] offsets = new ushort[boxes.Length];
            if (Modbus_Poll.modbus.ReadUInt16(Ctrl_Profile.ctrl.unitTargetStationID, (ushort)CTRL_PROFILE_MODBUS.ENG2_OFFSETS, (ushort)offsets.Length, ref offsets))
            {
                for (int i = 0; i < boxes.Length; i++)
                {
                    boxes[i].Text = ushort_to_float_div_100(offsets[i]).ToString("F2");
                }
            }
            ushort value = 0;
            if (Modbus_Poll.modbus.ReadSingleUInt16(Ctrl_Profile.ctrl.unitTargetStationID, (ushort)CTRL_PROFILE_MODBUS.ENG2_CUSTOM_SWITCH, ref value))
            {
                buttonENG2_CustomSW.ActiveState = (value == 0xCACA);
                buttonENG2_CustomSW.SetStateTrust();
            }
            else
            {
                buttonENG2_CustomSW.SetStateUnknown();
            }
            buttonENG2_CustomSW.ReDraw();
        }

        //  === UART Override (ENG3) ===
        private void eng3_Checkvalue()
        {
            Label[] units = { ENG3_TM_Disp, ENG3_RH_Disp, ENG3_CO2_Disp, ENG3_PM25_Disp };
            NumericUpDown[] tolerances = { numericUpDownENG3TM_H, numericUpDownENG3RH_H, numericUpDownENG3CO2_H, numericUpDownENG3PM25_H };
            string[] names = { "TM", "RH", "CO2", "PM2.5" };
            for (int i = 0; i < units.Length; i++)
            {
                // CO2 is not checked while it is switched off ("Use CO2" shows it is off).
                if (i == 2 && ENG3buttonCO2_ONOFF.Text == "Use CO2")
                    continue;
                if (Math.Abs(ValueRecord[2 * i + 1] - ValueRecord[2 * i]) > (double)tolerances[i].Value)
                {
                    units[i].ForeColor = Color.Red;
                    ENG3_ErrorMessage_Disp.Text += names[i] + " out of tolerance\n";
                }
            }
        }
    }
}
