using System.Drawing;
using System.Windows.Forms;

namespace BRADEMEX
{
    partial class FormMain
    {
        private MenuStrip menuStripMain;
        private ToolStripMenuItem fileToolStripMenuItem, configToolStripMenuItem, openToolStripMenuItem, backgroundImageToolStripMenuItem, exitToolStripMenuItem,
            LogIntervalToolStripMenuItem_1, LogIntervalToolStripMenuItem_10, LogIntervalToolStripMenuItem_30, LogIntervalToolStripMenuItem_60,
            LogIntervalToolStripMenuItem_600, LockTabStripMenuItem, FreezePlotStripMenuItem, aboutToolStripMenuItem;
        private ToolStripStatusLabel toolStripStatusLabelCtrl, toolStripStatusLabelMb;
        private System.Windows.Forms.Timer timerDisplay;
        private TabControl tabControlMain;
        private TabPage tabPageLog, tabPageFactory, tabPageENG_1, tabPageENG_2, tabPageENG_3, tabPageENG_4, tabPageENG_5;
        // Plot
        private GroupBox groupBoxOut1, groupBoxOut2;
        private Label labelValue1, labelValue2, labelQuantity1, labelQuantity2;
        private ComboBox comboBoxQuantity1, comboBoxQuantity2, comboBoxAnalogRange1, comboBoxAnalogRange2;
        private Button buttonOutputRead1, buttonOutputRead2, buttonSaveLog;
        private RadioButton radioButtonVolt1, radioButtonVolt2, radioButtonCurr1, radioButtonCurr2;
        private CheckBox checkBoxAlarmEnable1, checkBoxAlarmEnable2;
        private NumericUpDown numericUpDownAnalogUpper1, numericUpDownAnalogLower1, numericUpDownSwitchUpper1, numericUpDownSwitchLower1,
            numericUpDownLevelUpper1, numericUpDownLevelLower1, numericUpDownAnalogUpper2, numericUpDownAnalogLower2,
            numericUpDownSwitchUpper2, numericUpDownSwitchLower2, numericUpDownLevelUpper2, numericUpDownLevelLower2;
        private System.Windows.Forms.DataVisualization.Charting.Chart plot_chart;
        // Setting
        private NumericUpDown numericUpDownResponseTime, numericUpDownAirPressure, numericUpDownDeviceID;
        private ComboBox comboBoxDeviceBaudRate, comboBoxDeviceFrameType;
        private Button buttonSettingRead, buttonSettingApply;
        private ToggleButton buttonSettingCO2_ADC;
        // Information
        private Label labelInfo_ModelName, labelInfo_FwVer, labelInfo_SerialNo, labelInfo_FwChkSum, labelInfo_OUT1Label, labelInfo_OUT2Label,
            labelInfo_485, labelInfo_CO2ModuleLabel, labelInfo_CO2Module, labelInfo_RHCalDate, labelInfo_SensorICLabel, labelInfo_SensorIC,
            labelInfo_TMLabel, labelInfo_TM, labelInfo_RH, labelInfo_CO2, labelInfo_CO;
        private Button buttonInfo_Write, buttonInfo_Open;
        // FAT
        private DPM[] DPMs;
        private CheckBox checkBoxRawADC, checkBoxDegreeFahrenheit;
        private Label labelFat_T, labelFat_RH, labelFat_CO2, labelFat_VOC, labelFat_CO, labelFat_HCHO, labelFat_MNF;
        private Button buttonFatTM_Offset, buttonFatRH_Offset, buttonFatCO2_Offset, buttonFatVOC_Offset, buttonFatCO_Offset, buttonFatCO_H,
            buttonFatCO_L, buttonFatHCHO_Offset, buttonFatHCHO_H, buttonFatHCHO_L, buttonAnalogOutputCalibPoint, buttonAnalogOutputCalib;
        private ToggleButton buttonFatCO2_ADC, buttonFat_FrontEndFilter;
        // Status
        private GroupBox groupBoxENG1_CO2_S8, groupBoxENG1_CO2_S8_Calib, groupBoxENG1_CO2_OGM;
        // Evaluated Mode
        private TextBox textBoxENG2_Off_0, textBoxENG2_Off_1, textBoxENG2_Off_2, textBoxENG2_Off_3, textBoxENG2_Off_4,
            textBoxENG2_Off_5, textBoxENG2_Off_6, textBoxENG2_Off_7, textBoxENG2_Off_8, textBoxENG2_Off_9;
        private ToggleButton buttonENG2_CustomSW;
        private Button buttonENG2_Read;
        // UART Override
        private Label ENG3_CO2, ENG3_TM_Disp, ENG3_RH_Disp, ENG3_CO2_Disp, ENG3_PM25_Disp, ENG3_ReferTM_Disp, ENG3_ReferRH_Disp,
            ENG3_ReferCO2_Disp, ENG3_ReferPM25_Disp, ENG3_FileName_Disp, ENG3_NGFAIL, ENG3_ErrorMessage_Disp;
        private NumericUpDown numericUpDownENG3SlaveID, numericUpDownENG3TM_H, numericUpDownENG3RH_H, numericUpDownENG3CO2_H, numericUpDownENG3PM25_H;
        private TextBox textBoxENG3_Inputname;
        private Button ENG3buttonSave_path, ENG3buttonInputname, ENG3buttonStart, ENG3buttonCO2_ONOFF, ENG3buttonMNF_Done;

        /// <summary>
        /// Places c on parent at (x, y) with width w; text and height are set when given.
        /// </summary>
        private static T Add<T>(Control parent, T c, int x, int y, int w, string text = null, int h = 0) where T : Control
        {
            c.Location = new Point(x, y);
            c.Width = w;
            if (h > 0)
                c.Height = h;
            if (text != null)
                c.Text = text;
            parent.Controls.Add(c);
            return c;
        }

        /// <summary>
        /// A caption label at (x, y) and c to its right.
        /// </summary>
        private static T Row<T>(Control parent, int x, int y, string caption, T c, int w) where T : Control
        {
            Add(parent, new Label(), x, y + 3, 140, caption);
            return Add(parent, c, x + 150, y, w);
        }

        private static NumericUpDown Num(decimal min, decimal max, int places = 0)
        {
            return new NumericUpDown { Minimum = min, Maximum = max, DecimalPlaces = places };
        }

        private static ComboBox List()
        {
            return new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        }

        private void InitializeComponent()
        {
            // === Menus and status bar ===
            configToolStripMenuItem = new ToolStripMenuItem("Config", null, configToolStripMenuItem_Click);
            openToolStripMenuItem = new ToolStripMenuItem("Open", null, openToolStripMenuItem_Click);
            backgroundImageToolStripMenuItem = new ToolStripMenuItem("Background Image", null, backgroundImageToolStripMenuItem_Click);
            exitToolStripMenuItem = new ToolStripMenuItem("Exit", null, exitToolStripMenuItem_Click);
            fileToolStripMenuItem = new ToolStripMenuItem("File", null, configToolStripMenuItem, openToolStripMenuItem, backgroundImageToolStripMenuItem, exitToolStripMenuItem);
            LogIntervalToolStripMenuItem_1 = new ToolStripMenuItem("1 s", null, LogIntervalToolStripMenuItem_1_Click) { Checked = true };
            LogIntervalToolStripMenuItem_10 = new ToolStripMenuItem("10 s", null, LogIntervalToolStripMenuItem_10_Click);
            LogIntervalToolStripMenuItem_30 = new ToolStripMenuItem("30 s", null, LogIntervalToolStripMenuItem_30_Click);
            LogIntervalToolStripMenuItem_60 = new ToolStripMenuItem("60 s", null, LogIntervalToolStripMenuItem_60_Click);
            LogIntervalToolStripMenuItem_600 = new ToolStripMenuItem("600 s", null, LogIntervalToolStripMenuItem_600_Click);
            LockTabStripMenuItem = new ToolStripMenuItem("Lock Tab") { CheckOnClick = true };
            LockTabStripMenuItem.CheckStateChanged += LockTabStripMenuItem_CheckStateChanged;
            FreezePlotStripMenuItem = new ToolStripMenuItem("Freeze Plot") { CheckOnClick = true };
            FreezePlotStripMenuItem.CheckStateChanged += FreezePlotStripMenuItem_CheckStateChanged;
            aboutToolStripMenuItem = new ToolStripMenuItem("About", null, aboutToolStripMenuItem_Click);
            menuStripMain = new MenuStrip();
            menuStripMain.Items.Add(fileToolStripMenuItem);
            menuStripMain.Items.Add(new ToolStripMenuItem("Plot", null,
                new ToolStripMenuItem("Log Interval", null, LogIntervalToolStripMenuItem_1, LogIntervalToolStripMenuItem_10,
                    LogIntervalToolStripMenuItem_30, LogIntervalToolStripMenuItem_60, LogIntervalToolStripMenuItem_600),
                LockTabStripMenuItem, FreezePlotStripMenuItem));
            menuStripMain.Items.Add(new ToolStripMenuItem("Help", null, aboutToolStripMenuItem));
            toolStripStatusLabelCtrl = new ToolStripStatusLabel();
            toolStripStatusLabelMb = new ToolStripStatusLabel();
            StatusStrip statusStrip = new StatusStrip();
            statusStrip.Items.Add(toolStripStatusLabelCtrl);
            statusStrip.Items.Add(toolStripStatusLabelMb);
            timerDisplay = new System.Windows.Forms.Timer { Interval = 1000 };
            timerDisplay.Tick += timerDisplay_Tick;

            // === Tabs ===
            tabControlMain = new TabControl { Location = new Point(0, 24), Size = new Size(900, 574) };
            TabPage tabPagePlot = new TabPage("Plot"), tabPageSetting = new TabPage("Setting"), tabPageInfo = new TabPage("Information");
            tabPageLog = new TabPage("Log");
            tabPageFactory = new TabPage("FAT");
            tabPageENG_1 = new TabPage("Status");
            tabPageENG_2 = new TabPage("Evaluated Mode");
            tabPageENG_3 = new TabPage("UART Override");
            tabPageENG_4 = new TabPage("Modbus Function");
            tabPageENG_5 = new TabPage("Trace");
            tabControlMain.Controls.AddRange(new Control[] { tabPagePlot, tabPageLog, tabPageSetting, tabPageInfo });

            // === Plot ===
            TabPage p = tabPagePlot;
            GroupBox g = groupBoxOut1 = Add(p, new GroupBox(), 8, 8, 436, "OUT1", 240);
            labelValue1 = Add(g, new Label(), 10, 22, 200, "");
            labelQuantity1 = Add(g, new Label(), 220, 22, 80, "");
            comboBoxQuantity1 = Add(g, List(), 10, 50, 150);
            buttonOutputRead1 = Add(g, new Button(), 170, 49, 75, "Read");
            radioButtonVolt1 = Add(g, new RadioButton(), 10, 80, 60, "Volt");
            radioButtonCurr1 = Add(g, new RadioButton(), 75, 80, 60, "Curr");
            comboBoxAnalogRange1 = Add(g, List(), 170, 80, 150);
            checkBoxAlarmEnable1 = Add(g, new CheckBox(), 10, 110, 120, "Alarm");
            Add(g, new Label(), 160, 133, 80, "Lower");
            Add(g, new Label(), 250, 133, 80, "Upper");
            numericUpDownAnalogLower1 = Row(g, 10, 158, "Analog", Num(-32768, 32767), 80);
            numericUpDownAnalogUpper1 = Add(g, Num(-32768, 32767), 250, 158, 80);
            numericUpDownSwitchLower1 = Row(g, 10, 183, "Switch", Num(-32768, 32767), 80);
            numericUpDownSwitchUpper1 = Add(g, Num(-32768, 32767), 250, 183, 80);
            numericUpDownLevelLower1 = Row(g, 10, 208, "Level", Num(-32768, 32767), 80);
            numericUpDownLevelUpper1 = Add(g, Num(-32768, 32767), 250, 208, 80);
            g = groupBoxOut2 = Add(p, new GroupBox(), 452, 8, 436, "OUT2", 240);
            labelValue2 = Add(g, new Label(), 10, 22, 200, "");
            labelQuantity2 = Add(g, new Label(), 220, 22, 80, "");
            comboBoxQuantity2 = Add(g, List(), 10, 50, 150);
            buttonOutputRead2 = Add(g, new Button(), 170, 49, 75, "Read");
            radioButtonVolt2 = Add(g, new RadioButton(), 10, 80, 60, "Volt");
            radioButtonCurr2 = Add(g, new RadioButton(), 75, 80, 60, "Curr");
            comboBoxAnalogRange2 = Add(g, List(), 170, 80, 150);
            checkBoxAlarmEnable2 = Add(g, new CheckBox(), 10, 110, 120, "Alarm");
            Add(g, new Label(), 160, 133, 80, "Lower");
            Add(g, new Label(), 250, 133, 80, "Upper");
            numericUpDownAnalogLower2 = Row(g, 10, 158, "Analog", Num(-32768, 32767), 80);
            numericUpDownAnalogUpper2 = Add(g, Num(-32768, 32767), 250, 158, 80);
            numericUpDownSwitchLower2 = Row(g, 10, 183, "Switch", Num(-32768, 32767), 80);
            numericUpDownSwitchUpper2 = Add(g, Num(-32768, 32767), 250, 183, 80);
            numericUpDownLevelLower2 = Row(g, 10, 208, "Level", Num(-32768, 32767), 80);
            numericUpDownLevelUpper2 = Add(g, Num(-32768, 32767), 250, 208, 80);
            // The alarm boxes start unchecked, so only the analog limits are editable.
            numericUpDownSwitchUpper1.Enabled = numericUpDownSwitchLower1.Enabled = numericUpDownLevelUpper1.Enabled = numericUpDownLevelLower1.Enabled = false;
            numericUpDownSwitchUpper2.Enabled = numericUpDownSwitchLower2.Enabled = numericUpDownLevelUpper2.Enabled = numericUpDownLevelLower2.Enabled = false;
            plot_chart = Add(p, new System.Windows.Forms.DataVisualization.Charting.Chart(), 8, 256, 880, null, 250);
            plot_chart.ChartAreas.Add(new System.Windows.Forms.DataVisualization.Charting.ChartArea());
            buttonSaveLog = Add(p, new Button(), 8, 512, 100, "Save log");

            // === Setting ===
            p = tabPageSetting;
            numericUpDownResponseTime = Row(p, 10, 10, "Response Time (ms)", Num(0, 65535), 100);
            numericUpDownAirPressure = Row(p, 10, 40, "Air Pressure (hPa)", Num(300, 1100, 2), 100);
            numericUpDownAirPressure.Value = 1013.25m;
            numericUpDownDeviceID = Row(p, 10, 70, "Device ID", Num(0, 255), 100);
            comboBoxDeviceBaudRate = Row(p, 10, 100, "Baud Rate", List(), 100);
            comboBoxDeviceFrameType = Row(p, 10, 130, "Frame Type", List(), 100);
            buttonSettingRead = Add(p, new Button(), 160, 170, 75, "Read");
            buttonSettingApply = Add(p, new Button(), 245, 170, 75, "Apply");
            buttonSettingCO2_ADC = Add(p, new ToggleButton(), 10, 210, 200, "Auto Baseline Correction");

            // === Information ===
            p = tabPageInfo;
            labelInfo_ModelName = Row(p, 10, 10, "Model Name", new Label(), 500);
            labelInfo_FwVer = Row(p, 10, 35, "Firmware", new Label(), 500);
            labelInfo_SerialNo = Row(p, 10, 60, "Serial No", new Label(), 500);
            labelInfo_FwChkSum = Row(p, 10, 85, "Checksum", new Label(), 500);
            labelInfo_OUT1Label = Add(p, new Label(), 10, 113, 200, "OUT1");
            labelInfo_OUT2Label = Add(p, new Label(), 10, 138, 200, "OUT2");
            labelInfo_485 = Row(p, 10, 160, "RS-485", new Label(), 500);
            labelInfo_CO2ModuleLabel = Add(p, new Label(), 10, 188, 140, "CO2 Module");
            labelInfo_CO2Module = Add(p, new Label(), 160, 188, 500, "");
            labelInfo_RHCalDate = Row(p, 10, 210, "Calibration Date", new Label(), 500);
            labelInfo_SensorICLabel = Add(p, new Label(), 10, 238, 140, "Sensor IC");
            labelInfo_SensorIC = Add(p, new Label(), 160, 238, 500, "");
            labelInfo_TMLabel = Add(p, new Label(), 10, 263, 140, "Temperature (°C)");
            labelInfo_TM = Add(p, new Label(), 160, 263, 500, "");
            labelInfo_RH = Row(p, 10, 285, "Humidity", new Label(), 500);
            labelInfo_CO2 = Row(p, 10, 310, "CO2", new Label(), 500);
            labelInfo_CO = Row(p, 10, 335, "CO", new Label(), 500);
            buttonInfo_Write = Add(p, new Button(), 160, 370, 75, "Write");
            buttonInfo_Open = Add(p, new Button(), 245, 370, 75, "Open");
            // Shown by enable_factory_ui.
            labelInfo_SensorICLabel.Visible = labelInfo_SensorIC.Visible = labelInfo_CO2ModuleLabel.Visible = labelInfo_CO2Module.Visible = false;
            buttonInfo_Write.Visible = buttonInfo_Open.Visible = false;

            // === FAT ===
            p = tabPageFactory;
            DPMs = new DPM[7];
            for (int i = 0; i < DPMs.Length; i++)
            {
                DPMs[i] = Add(p, new DPM(), 130, 13 + 30 * i, 100, "");
            }
            Add(p, new Label(), 10, 13, 110, "Reg 24");
            labelFat_T = Add(p, new Label(), 10, 43, 110, "Temperature");
            labelFat_RH = Add(p, new Label(), 10, 73, 110, "Humidity");
            labelFat_CO2 = Add(p, new Label(), 10, 103, 110, "CO2");
            labelFat_VOC = Add(p, new Label(), 10, 133, 110, "VOC");
            labelFat_CO = Add(p, new Label(), 10, 163, 110, "CO");
            labelFat_HCHO = Add(p, new Label(), 10, 193, 110, "HCHO");
            buttonFatTM_Offset = Add(p, new Button(), 240, 40, 75, "Offset");
            buttonFatRH_Offset = Add(p, new Button(), 240, 70, 75, "Offset");
            buttonFatCO2_Offset = Add(p, new Button(), 240, 100, 75, "Offset");
            buttonFatVOC_Offset = Add(p, new Button(), 240, 130, 75, "Offset");
            buttonFatCO_Offset = Add(p, new Button(), 240, 160, 75, "Offset");
            buttonFatCO_H = Add(p, new Button(), 320, 160, 40, "H");
            buttonFatCO_L = Add(p, new Button(), 365, 160, 40, "L");
            buttonFatHCHO_Offset = Add(p, new Button(), 240, 190, 75, "Offset");
            buttonFatHCHO_H = Add(p, new Button(), 320, 190, 40, "H");
            buttonFatHCHO_L = Add(p, new Button(), 365, 190, 40, "L");
            checkBoxRawADC = Add(p, new CheckBox(), 450, 10, 200, "Raw ADC");
            checkBoxDegreeFahrenheit = Add(p, new CheckBox(), 450, 40, 200, "°F");
            buttonFatCO2_ADC = Add(p, new ToggleButton(), 450, 70, 200, "Auto Baseline Correction");
            buttonFat_FrontEndFilter = Add(p, new ToggleButton(), 450, 100, 200, "Front-End Filter");
            buttonAnalogOutputCalibPoint = Add(p, new Button(), 450, 130, 200, "DAC Calib Points");
            buttonAnalogOutputCalib = Add(p, new Button(), 450, 160, 200, "Enable");
            labelFat_MNF = Add(p, new Label(), 450, 195, 300, "");

            // === Status ===
            groupBoxENG1_CO2_S8 = Add(tabPageENG_1, new GroupBox(), 8, 8, 280, "CO2 (S8)", 100);
            groupBoxENG1_CO2_S8_Calib = Add(tabPageENG_1, new GroupBox(), 296, 8, 280, "CO2 (S8) Calibration", 100);
            groupBoxENG1_CO2_OGM = Add(tabPageENG_1, new GroupBox(), 584, 8, 280, "CO2 (OGM)", 100);

            // === Evaluated Mode ===
            p = tabPageENG_2;
            textBoxENG2_Off_0 = Row(p, 10, 10, "Offset 0", new TextBox(), 100);
            textBoxENG2_Off_1 = Row(p, 10, 40, "Offset 1", new TextBox(), 100);
            textBoxENG2_Off_2 = Row(p, 10, 70, "Offset 2", new TextBox(), 100);
            textBoxENG2_Off_3 = Row(p, 10, 100, "Offset 3", new TextBox(), 100);
            textBoxENG2_Off_4 = Row(p, 10, 130, "Offset 4", new TextBox(), 100);
            textBoxENG2_Off_5 = Row(p, 10, 160, "Offset 5", new TextBox(), 100);
            textBoxENG2_Off_6 = Row(p, 10, 190, "Offset 6", new TextBox(), 100);
            textBoxENG2_Off_7 = Row(p, 10, 220, "Offset 7", new TextBox(), 100);
            textBoxENG2_Off_8 = Row(p, 10, 250, "Offset 8", new TextBox(), 100);
            textBoxENG2_Off_9 = Row(p, 10, 280, "Offset 9", new TextBox(), 100);
            buttonENG2_Read = Add(p, new Button(), 160, 320, 100, "Read");
            buttonENG2_CustomSW = Add(p, new ToggleButton(), 270, 320, 150, "Custom Switch");

            // === UART Override ===
            p = tabPageENG_3;
            Add(p, new Label(), 160, 10, 100, "Unit");
            Add(p, new Label(), 270, 10, 100, "Reference");
            Add(p, new Label(), 380, 10, 100, "Tolerance");
            ENG3_TM_Disp = Row(p, 10, 35, "TM", new Label(), 100);
            ENG3_RH_Disp = Row(p, 10, 65, "RH", new Label(), 100);
            ENG3_CO2 = Add(p, new Label(), 10, 98, 140, "CO2");
            ENG3_CO2_Disp = Add(p, new Label(), 160, 95, 100);
            ENG3_PM25_Disp = Row(p, 10, 125, "PM2.5", new Label(), 100);
            ENG3_ReferTM_Disp = Add(p, new Label(), 270, 35, 100);
            ENG3_ReferRH_Disp = Add(p, new Label(), 270, 65, 100);
            ENG3_ReferCO2_Disp = Add(p, new Label(), 270, 95, 100);
            ENG3_ReferPM25_Disp = Add(p, new Label(), 270, 125, 100);
            ENG3_TM_Disp.Text = ENG3_RH_Disp.Text = ENG3_CO2_Disp.Text = ENG3_PM25_Disp.Text = "0";
            ENG3_ReferTM_Disp.Text = ENG3_ReferRH_Disp.Text = ENG3_ReferCO2_Disp.Text = ENG3_ReferPM25_Disp.Text = "0";
            numericUpDownENG3TM_H = Add(p, Num(0, 10000, 2), 380, 35, 100);
            numericUpDownENG3RH_H = Add(p, Num(0, 10000, 2), 380, 65, 100);
            numericUpDownENG3CO2_H = Add(p, Num(0, 10000, 2), 380, 95, 100);
            numericUpDownENG3PM25_H = Add(p, Num(0, 10000, 2), 380, 125, 100);
            numericUpDownENG3SlaveID = Row(p, 10, 165, "Reference Slave ID", Num(1, 247), 100);
            ENG3buttonSave_path = Add(p, new Button(), 10, 200, 140, "Open Workbook");
            ENG3_FileName_Disp = Add(p, new Label(), 160, 203, 400, "FileName:");
            textBoxENG3_Inputname = Add(p, new TextBox(), 10, 235, 140, "Please Enter Your Name");
            ENG3buttonInputname = Add(p, new Button(), 160, 233, 100, "Enter Name");
            ENG3buttonStart = Add(p, new Button(), 10, 270, 100, "Start");
            ENG3buttonCO2_ONOFF = Add(p, new Button(), 120, 270, 100, "Not Use CO2");
            ENG3buttonMNF_Done = Add(p, new Button(), 230, 270, 100, "MNF Done");
            ENG3_NGFAIL = Add(p, new Label(), 10, 305, 200, "");
            ENG3_ErrorMessage_Disp = Add(p, new Label(), 10, 330, 500, "", 150);
            // ENG3buttonSave_path enables the operator name and slave ID; the name enables the rest.
            numericUpDownENG3SlaveID.Enabled = textBoxENG3_Inputname.Enabled = ENG3buttonInputname.Enabled = false;
            ENG3buttonStart.Enabled = ENG3buttonCO2_ONOFF.Enabled = ENG3buttonMNF_Done.Enabled = false;

            // === Handlers ===
            buttonOutputRead1.Click += buttonOutputRead1_Click;
            buttonOutputRead2.Click += buttonOutputRead2_Click;
            comboBoxQuantity1.SelectedIndexChanged += comboBoxQuantity1_SelectedIndexChanged_1;
            comboBoxQuantity2.SelectedIndexChanged += comboBoxQuantity2_SelectedIndexChanged_1;
            comboBoxAnalogRange1.SelectedIndexChanged += comboBoxAnalogRange1_SelectedIndexChanged;
            comboBoxAnalogRange2.SelectedIndexChanged += comboBoxAnalogRange2_SelectedIndexChanged;
            radioButtonVolt1.CheckedChanged += radioButtonVolt1_CheckedChanged;
            radioButtonVolt2.CheckedChanged += radioButtonVolt2_CheckedChanged;
            radioButtonCurr1.CheckedChanged += radioButtonCurr1_CheckedChanged;
            radioButtonCurr2.CheckedChanged += radioButtonCurr2_CheckedChanged;
            checkBoxAlarmEnable1.CheckedChanged += checkBoxAlarmEnable1_CheckedChanged;
            checkBoxAlarmEnable2.CheckedChanged += checkBoxAlarmEnable2_CheckedChanged;
            buttonSaveLog.Click += buttonSaveLog_Click;
            buttonSettingRead.Click += buttonSettingRead_Click;
            buttonSettingApply.Click += buttonSettingApply_Click;
            buttonSettingCO2_ADC.Click += buttonSettingCO2_ADC_Click;
            buttonENG2_Read.Click += buttonENG2_Read_Click;
            buttonENG2_CustomSW.Click += buttonENG2_CustomSW_Click;
            ENG3buttonSave_path.Click += ENG3buttonSave_path_Click;
            ENG3buttonInputname.Click += ENG3buttonInputname_Click;
            ENG3buttonStart.Click += ENG3buttonStart_Click;
            ENG3buttonCO2_ONOFF.Click += ENG3buttonCO2_ONOFF_Click;
            ENG3buttonMNF_Done.Click += ENG3buttonMNF_Done_Click;
            tabControlMain.Selecting += tabControlMain_Selecting;
            tabControlMain.Selected += tabControlMain_Selected;
            tabControlMain.Deselected += tabControlMain_Deselected;
            // Checking Volt fills the range lists through their handlers.
            radioButtonVolt1.Checked = radioButtonVolt2.Checked = true;

            // === Form ===
            Text = "";
            ClientSize = new Size(900, 620);
            Controls.Add(tabControlMain);
            Controls.Add(statusStrip);
            Controls.Add(menuStripMain);
            MainMenuStrip = menuStripMain;
            Load += FormMain_Load;
            FormClosed += Main_FormClosed;
        }
    }
}
