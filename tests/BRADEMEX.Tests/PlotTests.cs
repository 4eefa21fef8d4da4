/*
 * Drives the main form against a simulated Unit on a serial port and checks the plot tab: live
 * readings in labels and chart series, the output quantity and analog-limit controls, the plot
 * menu and the tab-separated log. Each test opens a form with Open or Start, sets controls or
 * clicks menu items, and advances the display by calling Tick instead of waiting for its timer.
 * Register values are set on the unit with strings of address, type and value, and read back with
 * Regs. Forms are closed before the Unit is disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Ctrl_Profile;
using Modbus_Poll;
using Xunit;
using static BRADEMEX.Tests.App;

namespace BRADEMEX.Tests
{
    public class PlotTests
    {
        /// <summary>
        /// Log file read by LogText; the last test deletes it first, then compares its text with
        /// what Save log writes.
        /// </summary>
        static readonly string LogFile = Path.Combine(Path.GetTempPath(), "recode_001.csv");

        /// <summary>
        /// Gathers the chart's series by reading its collection's "list" member through Get; the
        /// tests compare the names and Y values of these series.
        /// </summary>
        static List<Series> AllSeries(FormMain f)
        {
            return Get<List<Series>>(Get<Chart>(f, "plot_chart").Series, "list");
        }

        /// <summary>
        /// Reads the whole log as UTF-16 text; FileShare.ReadWrite lets this open succeed while the
        /// form still holds the file open for writing.
        /// </summary>
        static string LogText()
        {
            using (var s = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var r = new StreamReader(s, Encoding.Unicode))
                return r.ReadToEnd();
        }

        [Fact]
        public void PlotTabShowsOutputsLiveReadsWritesAndSetsLimits()
        {
            using (var unit = new Unit())
            {
                var f = Open(unit.Port);
                try
                {
                    // A default Unit gives 23.5 and 45.0; the labels show one decimal with the
                    // unit attached and no space.
                    Assert.Equal("23.5°C", Get<Label>(f, "labelValue1").Text);
                    Assert.Equal("45.0%RH", Get<Label>(f, "labelValue2").Text);
                    // A new float at register 0 shows up only after the next Tick, which refreshes
                    // the label and appends a chart point.
                    unit.Set("0 float 30.5");
                    Tick(f);
                    Assert.Equal("30.5°C", Get<Label>(f, "labelValue1").Text);
                    var series = AllSeries(f);
                    Assert.Equal(new[] { "Temperature (°C)", "Humidity (%RH)" }, series.Select(s => s.Name));
                    // The Y values come through the point collection's "Y" member; the last one is
                    // the newest point.
                    Assert.Equal(30.5, Get<List<double>>(series[0].Points, "Y").Last());
                    Assert.Equal(45.0, Get<List<double>>(series[1].Points, "Y").Last());

                    // Register 144 holds output 1's quantity; after Read the combo shows index 2
                    // and the first series is renamed to CO2.
                    unit.Set("144 u16 2");
                    Click(f, "buttonOutputRead1");
                    var quantity = Get<ComboBox>(f, "comboBoxQuantity1");
                    Assert.Equal(2, quantity.SelectedIndex);
                    Assert.Equal("CO2 (ppm)", AllSeries(f)[0].Name);
                    // The y axis is rescaled to reach the CO2 reading of a default Unit.
                    Assert.True(Get<Chart>(f, "plot_chart").ChartAreas[0].AxisY.Maximum >= 650);
                    // Choosing an entry writes it to register 144 without a Read; with all
                    // channels present the combo index equals the register value, so 3 gives ppb
                    // and 4 shows ppm after the next Tick.
                    quantity.SelectedIndex = 3;
                    Assert.Equal(3, Regs(144)[0]);
                    Assert.Equal("ppb", Get<Label>(f, "labelQuantity1").Text);
                    quantity.SelectedIndex = 4;
                    Tick(f);
                    Assert.Equal("1.5ppm", Get<Label>(f, "labelValue1").Text);

                    var upper = Get<NumericUpDown>(f, "numericUpDownLevelUpper1");
                    var lower = Get<NumericUpDown>(f, "numericUpDownLevelLower1");
                    var range = Get<ComboBox>(f, "comboBoxAnalogRange1");
                    // In current mode both limits follow the range: 4-20mA gives 4 to 20, and
                    // choosing index 1 (0-20mA) lowers the minimum to 0.
                    Get<RadioButton>(f, "radioButtonCurr1").Checked = true;
                    Assert.Equal(new[] { "4-20mA", "0-20mA" }, range.Items.Cast<string>());
                    Assert.Equal(new[] { 4m, 20m, 4m, 20m }, new[] { upper.Minimum, upper.Maximum, lower.Minimum, lower.Maximum });
                    range.SelectedIndex = 1;
                    Assert.Equal(new[] { 0m, 20m }, new[] { upper.Minimum, upper.Maximum });
                    // In voltage mode the lower limit spans 0 to 5 at first and 1 to 5 once index
                    // 2 is chosen, so the voltage list has at least three entries.
                    Get<RadioButton>(f, "radioButtonVolt1").Checked = true;
                    Assert.Equal(new[] { 0m, 5m }, new[] { lower.Minimum, lower.Maximum });
                    range.SelectedIndex = 2;
                    Assert.Equal(new[] { 1m, 5m }, new[] { lower.Minimum, lower.Maximum });

                    // Enabling the alarm disables only the analog limits; the switch and level
                    // limits stay enabled either way. The expected array follows Analog, Switch,
                    // Level, each Upper1 then Lower1.
                    foreach (bool on in new[] { true, false })
                    {
                        Get<CheckBox>(f, "checkBoxAlarmEnable1").Checked = on;
                        Assert.Equal(new[] { !on, !on, on, on, on, on }, new[] { "Analog", "Switch", "Level" }
                            .SelectMany(n => new[] { "Upper1", "Lower1" }.Select(u => Get<NumericUpDown>(f, "numericUpDown" + n + u).Enabled)));
                    }
                }
                finally { f.Close(); }
            }
        }

        [Fact]
        public void QuantityMappingFollowsChannelMask()
        {
            // Temperature and CO2 (Modbus index 0 and 2) are absent; both outputs name one, so
            // Open replaces them with the 1st and 2nd selectable quantities.
            using (var unit = new Unit("786 u16 5", "144 u16 2", "176 u16 0"))
            {
                var f = Open(unit.Port);
                try
                {
                    // Open rewrote both quantity registers: output 1 from CO2 (2) to Humidity (1),
                    // output 2 from Temperature (0) to VOC (3).
                    Assert.Equal(1, Regs(144)[0]);
                    Assert.Equal(3, Regs(176)[0]);
                    var combo = Get<ComboBox>(f, "comboBoxQuantity1");
                    Assert.Equal(new[] { "Humidity", "VOC", "CO", "HCHO" }, combo.Items.Cast<string>());
                    // With channels missing, combo index and Modbus index differ: entry 2 is CO
                    // and is written as 4, and register value 5 (HCHO) reads back as entry 3.
                    combo.SelectedIndex = 2;
                    Assert.Equal(4, Regs(144)[0]);
                    Assert.Equal("ppm", Get<Label>(f, "labelQuantity1").Text);
                    unit.Set("144 u16 5", "176 u16 1");
                    Click(f, "buttonOutputRead1");
                    Assert.Equal(3, combo.SelectedIndex);
                }
                finally { f.Close(); }
            }
        }

        // Both analog outputs off (RS-485 only): nothing is plotted, and tabs still change.
        [Fact]
        public void BothOutputsOffTabsChange()
        {
            using (var unit = new Unit("784 u16 0x0023"))
            {
                var f = Open(unit.Port);
                try
                {
                    Tab(f, 1);
                    // Returning to the plot tab raises no acknowledgement box and leaves the chart
                    // with no series.
                    Assert.Equal("", Acks(() => Tab(f, 0)));
                    Assert.Empty(AllSeries(f));
                }
                finally { f.Close(); }
            }
        }

        [Fact]
        public void PlotMenuSetsLogIntervalLocksTabAndFreezesAxis()
        {
            using (var unit = new Unit())
            {
                var f = Open(unit.Port);
                try
                {
                    Tab(f, 1);
                    int[] intervals = { 1, 10, 30, 60, 600 };
                    // Clicking in reverse order means each click moves the check away from a
                    // different item; the numbers in the item names are the interval lengths.
                    foreach (int n in intervals.Reverse())
                    {
                        Get<ToolStripMenuItem>(f, "LogIntervalToolStripMenuItem_" + n).PerformClick();
                        Assert.Equal(n, Get<int>(f, "_plot_logger_interval"));
                        // Only the clicked interval is checked and all the others are cleared.
                        Assert.Equal(intervals.Select(i => i == n), intervals.Select(i => Get<ToolStripMenuItem>(f, "LogIntervalToolStripMenuItem_" + i).Checked));
                    }

                    // While the tab lock is on, selecting tab 2 leaves tab 1 shown; a second click
                    // releases the lock.
                    var lockTab = Get<ToolStripMenuItem>(f, "LockTabStripMenuItem");
                    lockTab.PerformClick();
                    Tab(f, 2);
                    Assert.Equal(1, Get<TabControl>(f, "tabControlMain").SelectedIndex);
                    lockTab.PerformClick();
                    Tab(f, 2);
                    Assert.Equal(2, Get<TabControl>(f, "tabControlMain").SelectedIndex);

                    // The x axis spans 300 points; the 301st would move it.
                    var axis = Get<Chart>(f, "plot_chart").ChartAreas[0].AxisX;
                    double max = axis.Maximum;
                    var freeze = Get<ToolStripMenuItem>(f, "FreezePlotStripMenuItem");
                    // While frozen, 301 ticks leave the x maximum in place; after unfreezing, a
                    // single tick moves it beyond the old maximum.
                    freeze.PerformClick();
                    for (int i = 0; i < 301; i++)
                        Tick(f);
                    Assert.Equal(max, axis.Maximum);
                    freeze.PerformClick();
                    Tick(f);
                    Assert.True(axis.Maximum > max);
                }
                finally { f.Close(); }
            }
        }

        [Fact]
        public void PlotLogAveragesEachIntervalSavesAndClosesAtExit()
        {
            using (var unit = new Unit())
            {
                // No plot set up yet, so no log: Save log shows an error box and saves nothing.
                File.Delete(LogFile);
                var f = Start(unit.Port);
                // A fresh GUID directory keeps the saved path unused, so File.Exists proves that
                // Save log wrote nothing.
                string dir = Path.Combine(Path.GetTempPath(), "saved-log-" + Guid.NewGuid()), saved = Path.Combine(dir, "log.csv");
                Assert.Contains("Can not create the file", Dialogs(() => Click(f, "buttonSaveLog"), saved));
                Assert.False(File.Exists(saved));
                f.Close();

                f = Open(unit.Port);
                try
                {
                    Tab(f, 1);
                    // With the display timer stopped, only the manual Ticks take samples, so the
                    // counts below are exact.
                    Get<Timer>(f, "timerDisplay").Stop();
                    Get<ToolStripMenuItem>(f, "LogIntervalToolStripMenuItem_10").PerformClick();
                    // 4 × 23.5, 4 × 25.5, 2 × NaN (counted as the last value, 25.5): average 24.7.
                    foreach (string t in new[] { "23.5", "25.5", "NaN", "20" })
                    {
                        unit.Set("0 float " + t);
                        // Ticks per value are 4, 4, 2 and 10: the first ten close one 10 s
                        // interval (24.7), and the ten at 20 fill the next.
                        for (int i = 0; i < (t == "NaN" ? 2 : t == "20" ? 10 : 4); i++)
                            Tick(f);
                        if (t == "25.5")
                            Assert.Equal(2, LogText().Split('\n').Length);
                    }
                    // 2 samples at 10 s, then 1 s: the next line averages the 3 gathered.
                    Tick(f);
                    Tick(f);
                    // Switching to 1 s makes the third tick close the interval, which gives the
                    // last line: the average of three samples of 20.
                    Get<ToolStripMenuItem>(f, "LogIntervalToolStripMenuItem_1").PerformClick();
                    Tick(f);
                    string log = LogText();
                    string[] lines = log.Split('\n');
                    // The header, the line of the plot set-up (interval 1), then one line an interval.
                    Assert.Equal("Time\tTemperature (°C)\tHumidity (%RH)", lines[0]);
                    Assert.Equal(5, lines.Length);
                    // Averages are written without trailing zeros, so 45.0 appears as 45 and 20.0
                    // as 20.
                    Assert.EndsWith("\t24.7\t45", lines[2]);
                    Assert.EndsWith("\t20\t45", lines[3]);
                    Assert.EndsWith("\t20\t45", lines[4]);

                    Tab(f, 0);
                    // The timer is stopped again so no line is added between reading the log above
                    // and saving it.
                    Get<Timer>(f, "timerDisplay").Stop();
                    int answered = 0;
                    // Exactly one dialog is answered, with the saved path.
                    WithDialog<Form>(() => Click(f, "buttonSaveLog"), d => answered += AnswerFile(d, saved) ? 1 : 0);
                    Assert.Equal(1, answered);
                    Assert.Equal(log, File.ReadAllText(saved, Encoding.Unicode));
                    // Besides the chosen file, the directory also gets a copy under its own name,
                    // recode_001.csv, with the same text.
                    Assert.Equal(log, File.ReadAllText(Path.Combine(dir, "recode_001.csv"), Encoding.Unicode));
                    Directory.Delete(dir, true);
                }
                finally { f.Close(); }
                // Opening with FileShare.None throws if any handle to the log is still open, so
                // success shows the form released the log when it closed.
                using (new FileStream(LogFile, FileMode.Open, FileAccess.Write, FileShare.None)) { }
            }
        }
    }
}
