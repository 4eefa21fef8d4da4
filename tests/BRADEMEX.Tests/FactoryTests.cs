/*
 * Drives FormMain against a simulated Modbus unit to check the factory-only features: the About
 * box's factory switch, the FAT, Status, Evaluated Mode and UART Override tabs, the DAC
 * calibration dialog, and MNF Done. Most tests build a unit from lines in its register-file
 * format, open the form on its port, switch factory mode on, and move between tabs by index. They
 * then check the form's controls, reached by name, and the unit's registers, read back with Regs.
 * Unit.Set changes registers mid-test, and leaving a tab and entering it again makes the form act
 * on the new values.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ClosedXML.Excel;
using Ctrl_Profile;
using Modbus_Poll;
using Xunit;
using static BRADEMEX.Tests.App;

namespace BRADEMEX.Tests
{
    public class FactoryTests
    {
        /// <summary>
        /// Opens the About box from its menu item, sets the factory check box to the wanted state
        /// and presses OK; the mode itself changes as soon as the check box does.
        /// </summary>
        static void About(FormMain f, bool factory)
        {
            WithDialog<UI05.AboutBox>(() => Get<ToolStripMenuItem>(f, "aboutToolStripMenuItem").PerformClick(), d =>
            {
                ((CheckBox)d.Controls.Find("checkBoxFactoryMode", false)[0]).Checked = factory;
                ((Button)d.Controls.Find("buttonOK", false)[0]).PerformClick();
            });
        }

        /// <summary>
        /// Most tests start here, with factory mode on before any tab is visited.
        /// </summary>
        static FormMain Factory(Unit unit)
        {
            var f = Open(unit.Port);
            About(f, true);
            return f;
        }

        /// <summary>
        /// Null when the File menu has no Set DAC Calib Points item, which is how the tests tell
        /// that factory mode is off.
        /// </summary>
        static ToolStripItem DacItem(FormMain f)
        {
            return Get<ToolStripMenuItem>(f, "fileToolStripMenuItem").DropDownItems.Cast<ToolStripItem>().FirstOrDefault(i => i.Text == "Set DAC Calib Points");
        }

        /// <summary>
        /// Joins, with |, the Text of each control named by format filled with one of names; for
        /// example, format ENG3_{0}_Disp with TM and RH gives the texts of ENG3_TM_Disp and
        /// ENG3_RH_Disp.
        /// </summary>
        static string Texts(FormMain f, string format, params string[] names)
        {
            return string.Join("|", names.Select(n => Get<Control>(f, string.Format(format, n)).Text));
        }

        [Fact]
        public void AboutBoxSwitchesFactoryModeOn_ModbusFunctionAndTraceTabsPoll()
        {
            using (var unit = new Unit())
            {
                var f = Open(unit.Port);
                var tabs = Get<TabControl>(f, "tabControlMain").TabPages;
                About(f, false);
                // Without factory mode only four tab pages exist and the DAC menu item is absent.
                Assert.Equal(4, tabs.Count);
                Assert.Null(DacItem(f));

                About(f, true);
                // With factory mode on there are ten pages in this order, and their positions are
                // the indexes Tab uses: 1 Log, 4 FAT, 5 Status, 6 Evaluated Mode, 7 UART Override,
                // 8 Modbus Function, 9 Trace.
                Assert.Equal("Plot Log Setting Information FAT Status Evaluated Mode UART Override Modbus Function Trace",
                    string.Join(" ", tabs.Cast<TabPage>().Select(p => p.Text)));
                Assert.NotNull(DacItem(f));
                var timer = Get<Timer>(f, "timerDisplay");
                // For each polling tab the timer is stopped and the title cleared first, so the
                // assertions show that entering the tab itself restarts the display timer and puts
                // the station into the title.
                foreach (int tab in new[] { 8, 9 })
                {
                    timer.Stop();
                    f.Text = "";
                    Tab(f, tab);
                    Assert.True(timer.Enabled);
                    Assert.Contains("Station 1", f.Text);
                }
                f.Close();
            }
        }

        [Fact]
        public void FatTabShowsChannelsStatesAndDisplays_LeavingLeavesDacMode()
        {
            using (var unit = new Unit("784 u16 0x0000"))   // °F
            {
                var f = Factory(unit);
                Get<CheckBox>(f, "checkBoxDegreeFahrenheit").Checked = false;   // Open set it already
                Tab(f, 4);
                Assert.True(Get<Control>(f, "labelFat_T").Enabled && Get<Control>(f, "buttonFatCO2_Offset").Enabled);
                Assert.False(Get<Control>(f, "labelFat_CO").Enabled);
                Assert.True(Get<ToggleButton>(f, "buttonFat_FrontEndFilter").ActiveState);
                Assert.True(Get<ToggleButton>(f, "buttonFatCO2_ADC").ActiveState);
                // Checked again after being cleared above, so entering the FAT tab sets the box
                // from the unit's setting.
                Assert.True(Get<CheckBox>(f, "checkBoxDegreeFahrenheit").Checked);
                Assert.Equal("MNF Not Done", Get<Label>(f, "labelFat_MNF").Text);

                // DPMs holds the seven FAT displays; one Tick shows engineering values, and with
                // Raw ADC checked the next Tick shows raw counts for the first five while the last
                // two stay at 1.50 and 30.
                var dpms = Get<DPM[]>(f, "DPMs");
                Tick(f);
                Assert.Equal("0.50 23.5 45.0 650 120 1.50 30", string.Join(" ", dpms.Select(d => d.Value)));
                Get<CheckBox>(f, "checkBoxRawADC").Checked = true;
                Tick(f);
                Assert.Equal("1200 2300 3400 450 560 1.50 30", string.Join(" ", dpms.Select(d => d.Value)));

                // Leaving FAT for the Log tab while in DAC mode must clear the flag and write
                // 0x0400 and 0 to registers 1024 and 1025, the same pair the DAC dialog writes
                // when it closes.
                unit.Set("1024 u16 0x0400", "1025 u16 1");   // in DAC output mode
                ctrl.factoryCalibDacEnabled = true;
                Tab(f, 1);
                Assert.False(ctrl.factoryCalibDacEnabled);
                Assert.Equal(new ushort[] { 0x0400, 0 }, Regs(1024, 2));
                f.Close();
            }
        }

        // CO2 absent (controls off, correction state unknown), filter off, MNF done.
        [Fact]
        public void Fat_Co2AbsentFilterOffMnfDone()
        {
            using (var unit = new Unit("786 u16 0x0044", "1360 u16 0", "790 u16 1"))
            {
                var f = Factory(unit);
                Tab(f, 4);
                var co2 = Get<ToggleButton>(f, "buttonFatCO2_ADC");
                Assert.True(Get<Control>(f, "labelFat_T").Enabled);
                Assert.False(Get<Control>(f, "labelFat_CO2").Enabled || Get<Control>(f, "buttonFatCO2_Offset").Enabled || co2.Enabled);
                // Gray is the colour the test expects for the unknown correction state of a
                // disabled CO2 toggle.
                Assert.Equal(Color.Gray, co2.BackColor);
                Assert.False(Get<ToggleButton>(f, "buttonFat_FrontEndFilter").ActiveState);
                Assert.Equal("MNF Done", Get<Label>(f, "labelFat_MNF").Text);
                f.Close();
            }
        }

        [Fact]
        public void SetDacCalibPointsShowsAndWritesThePoints()
        {
            using (var unit = new Unit())
            {
                var f = Factory(unit);
                string shown = null;
                // WithDialog returns the dialog's result, and 1 is DialogResult.OK, which SetDAC
                // sets only after a successful write.
                Assert.Equal(1, WithDialog<UI05.Calib.SetDAC>(() => DacItem(f).PerformClick(), d =>
                {
                    var points = Enumerable.Range(0, 8).Select(i => (NumericUpDown)d.Controls.Find("numericUpDownPoint" + i, false)[0]).ToArray();
                    // Captured while the dialog is open: factory DAC mode is already on, and the
                    // eight boxes hold the points read from the unit.
                    shown = ctrl.factoryCalibDacEnabled + " " + string.Join(" ", points.Select(p => p.Value));
                    points[2].Value = 810;
                    ((Button)d.Controls.Find("buttonOK", false)[0]).PerformClick();
                }));
                Assert.Equal("True 0 4095 800 4000 0 4095 800 4000", shown);
                // Only the third point changed, from 800 to 810, yet all eight are written to
                // registers 1100 to 1107; closing the dialog then leaves DAC mode as in the FAT
                // test.
                Assert.Equal(new ushort[] { 0, 4095, 810, 4000, 0, 4095, 800, 4000 }, Regs(1100, 8));
                Assert.False(ctrl.factoryCalibDacEnabled);
                Assert.Equal(new ushort[] { 0x0400, 0 }, Regs(1024, 2));
                f.Close();
            }
        }

        // Factory status never ready: Set DAC Calib Points stops with a box, leaving the FAT tab
        // still drops DAC mode, MNF Done fails without marking the unit.
        [Fact]
        public void Factory_CommandNeverReady()
        {
            using (var unit = new Unit())
            {
                var f = Factory(unit);
                Tab(f, 4);
                // Set after FAT has been entered, so only the commands that follow meet the status
                // that never becomes ready.
                unit.Set("1026 u16 0xFF");
                Assert.Equal("AckBox: Enable Factory Mode Failed\n", Dialogs(() => DacItem(f).PerformClick()));

                ctrl.factoryCalibDacEnabled = true;
                // Leaving for UART Override with the flag raised still clears it, even though the
                // exit command reports an error.
                Tab(f, 7);
                Assert.False(ctrl.factoryCalibDacEnabled);
                Assert.Equal("Exit DAC Mode Error", ctrl.ctrlStatus);

                // The button is enabled by hand; register 790 staying 0 shows the unit was not
                // marked.
                Get<Button>(f, "ENG3buttonMNF_Done").Enabled = true;
                Click(f, "ENG3buttonMNF_Done");
                Assert.Equal("MNF Done FAIL", ctrl.ctrlStatus);
                Assert.Equal(new ushort[] { 0 }, Regs(790, 1));
                f.Close();
            }
        }

        [Fact]
        public void StatusTabEnablesCo2GroupsByMask()
        {
            using (var unit = new Unit())
            {
                var f = Factory(unit);
                // Each entry is a register 786 value followed by the CO2 groups expected to be
                // enabled for it. The loop appends the enabled group names to the value and
                // compares, so 0x0000 expects S8 and S8_Calib, and 0x0004 expects none.
                foreach (string e in new[] { "0x0000 S8 S8_Calib", "0x0100 S8", "0x0040 OGM", "0x0004" })
                {
                    string on = e.Substring(0, 6);
                    unit.Set("786 u16 " + on);
                    // Going to Log and back to Status makes the Status tab be entered again after
                    // the register has changed.
                    Tab(f, 1);
                    Tab(f, 5);
                    foreach (string g in new[] { "S8", "S8_Calib", "OGM" })
                        on += Get<GroupBox>(f, "groupBoxENG1_CO2_" + g).Enabled ? " " + g : "";
                    Assert.Equal(e, on);
                }
                f.Close();
            }
        }

        static string Marked(FormMain f)
        {
            // The indexes, joined by commas, of the ten offset boxes painted GreenYellow, the
            // colour that marks the pair in use.
            return string.Join(",", Enumerable.Range(0, 10).Where(i => Get<TextBox>(f, "textBoxENG2_Off_" + i).BackColor == Color.GreenYellow));
        }

        [Fact]
        public void EvaluatedModeReadsOffsetsAndSwitchWritesTheUnit()
        {
            // With 0xCACA in register 40986 the custom switch reads as active; the first click
            // writes 0xFFFF and marks pair 4,5, and the second writes 0xCACA back and marks 8,9.
            using (var unit = new Unit("40986 u16 0xCACA"))
            {
                var f = Factory(unit);
                Tab(f, 6);
                // The ten offsets, boxes 0 to 9, each shown with two decimals.
                Assert.Equal("0.10|-0.10|0.25|-0.25|0.00|0.50|-0.50|1.00|-1.00|0.05", Texts(f, "textBoxENG2_Off_{0}", "0123456789".Select(c => c.ToString()).ToArray()));
                Assert.True(Get<ToggleButton>(f, "buttonENG2_CustomSW").ActiveState);

                Click(f, "buttonENG2_CustomSW");
                Assert.Equal(new ushort[] { 0xFFFF }, Regs(40986, 1));
                Assert.Equal("4,5", Marked(f));
                Click(f, "buttonENG2_CustomSW");
                Assert.Equal(new ushort[] { 0xCACA }, Regs(40986, 1));
                Assert.Equal("8,9", Marked(f));
                f.Close();
            }
        }

        // Switch off: the pair in use follows the CO2 channel and the output types.
        [Fact]
        public void Eng2_OffsetPairRule()
        {
            using (var unit = new Unit("40986 u16 0xCACA"))
            {
                var f = Factory(unit);
                // channel mask, output mask (0x20 = °C; 0x0C = both current, 0x02 = OUT2 off), pair
                foreach (string c in new[] { "0x0000 0x002C 6,7", "0x0004 0x0020 0,1", "0x0004 0x002C 2,3", "0x0004 0x0028 ", "0x0000 0x0022 ", "0x0003 0x0020 " })
                {
                    unit.Set("786 u16 " + c.Substring(0, 6), "784 u16 " + c.Substring(7, 6));   // the reload also makes the switch active again
                    Tab(f, 1);
                    Tab(f, 6);
                    // The switch is active after each reload, so one click turns it off and the
                    // pair rule applies.
                    Click(f, "buttonENG2_CustomSW");
                    // The part after the two masks is the expected pair; it is empty, meaning no
                    // box is marked, for output 0x0028, for output 0x0022 and for channel mask
                    // 0x0003.
                    Assert.Equal(c, c.Substring(0, 14) + Marked(f));
                }
                f.Close();
            }
        }

        [Fact]
        public void UartOverrideWorkbookOperatorLiveValuesCo2AndMnfDone()
        {
            // Choosing slave ID 2 below makes the reference readings come from this station, whose
            // floats 24.0, 50.0, 700 and 3 appear as the Refer displays.
            using (var unit = new Unit("station 2", "0 float 24.0", "2 float 50.0", "4 float 700", "6 float 3"))   // the reference meter
            {
                string book = Path.Combine(Path.GetTempPath(), "eng3_" + Guid.NewGuid().ToString("N") + ".xlsx"), bad = book + ".bad.xlsx";
                // The bad copy is saved before B1 and the tolerances are filled, so it holds only
                // the Operator label and the text abc in B2; the good copy adds Bob in B1 and
                // tolerances 0.5, 1.5, 30 and 2 in B2 to E2.
                using (var wb = new XLWorkbook())
                {
                    var s = wb.AddWorksheet("Sheet1");
                    s.Cell("A1").Value = "Operator";
                    s.Cell("B2").Value = "abc";
                    wb.SaveAs(bad);
                    s.Cell("B1").Value = "Bob";
                    double[] tolerance = { 0.5, 1.5, 30, 2 };
                    for (int i = 0; i < 4; i++)
                        s.Cell(2, 2 + i).Value = tolerance[i];
                    wb.SaveAs(book);
                }
                var f = Factory(unit);
                try
                {
                    Tab(f, 7);
                    // No name and a tolerance that is no number: an empty name, an error box, and
                    // Open Workbook can be used again.
                    Record.Exception(() => Dialogs(() => Click(f, "ENG3buttonSave_path"), bad));
                    Assert.Equal("|True", Get<TextBox>(f, "textBoxENG3_Inputname").Text + "|" + Get<Button>(f, "ENG3buttonSave_path").Enabled);
                    // Mono refuses ReleaseComObject on the Excel stand-in after the read (README), so
                    // the handler stops there; the test enables what its last lines would.
                    Record.Exception(() => Dialogs(() => Click(f, "ENG3buttonSave_path"), book));
                    Assert.Equal("FileName:" + Path.GetFileNameWithoutExtension(book) + "|Bob", Texts(f, "{0}", "ENG3_FileName_Disp", "textBoxENG3_Inputname"));
                    // The tolerances from row 2 become the high limits for TM, RH, CO2 and PM25,
                    // in that order.
                    Assert.Equal("0.50|1.50|30.00|2.00", Texts(f, "numericUpDownENG3{0}_H", "TM", "RH", "CO2", "PM25"));
                    Get<Button>(f, "ENG3buttonInputname").Enabled = Get<TextBox>(f, "textBoxENG3_Inputname").Enabled = true;

                    Get<TextBox>(f, "textBoxENG3_Inputname").Text = "";
                    // An empty name is refused with a message and ENG3_Ready stays false; Alice
                    // with slave ID 2 is accepted, enables Start and is written into cell B1 of
                    // the workbook.
                    Assert.Contains("Please enter your name", Dialogs(() => Click(f, "ENG3buttonInputname")));
                    Assert.False(Get<bool>(f, "ENG3_Ready"));
                    Get<TextBox>(f, "textBoxENG3_Inputname").Text = "Alice";
                    Get<NumericUpDown>(f, "numericUpDownENG3SlaveID").Value = 2;
                    Dialogs(() => Click(f, "ENG3buttonInputname"));
                    Assert.True(Get<bool>(f, "ENG3_Ready") && Get<Button>(f, "ENG3buttonStart").Enabled);
                    using (var wb = new XLWorkbook(book))
                        Assert.Equal("Alice", wb.Worksheet("Sheet1").Cell("B1").GetString());

                    Tick(f);
                    // One Tick shows the unit's live values, followed by station 2's values as the
                    // reference.
                    Assert.Equal("23.5|45.0|650|120|24.0|50.0|700|3", Texts(f, "ENG3_{0}_Disp", "TM", "RH", "CO2", "PM25", "ReferTM", "ReferRH", "ReferCO2", "ReferPM25"));

                    Click(f, "ENG3buttonCO2_ONOFF");
                    // The caption names what the next click will do: after switching CO2 off it
                    // reads Use CO2 and the CO2 display is hidden, and the second click restores
                    // both.
                    Assert.Equal("Use CO2 False", Get<Button>(f, "ENG3buttonCO2_ONOFF").Text + " " + Get<Label>(f, "ENG3_CO2_Disp").Visible);
                    Click(f, "ENG3buttonCO2_ONOFF");
                    Assert.Equal("Not Use CO2 True", Get<Button>(f, "ENG3buttonCO2_ONOFF").Text + " " + Get<Label>(f, "ENG3_CO2_Disp").Visible);

                    // Start cannot succeed under Mono (same cause), so MNF Done is enabled as it would.
                    Get<Button>(f, "ENG3buttonMNF_Done").Enabled = true;
                    Click(f, "ENG3buttonMNF_Done");
                    // MNF Done writes 0x0301 and 0x0E5F to registers 1024 and 1025 and 1 to
                    // register 790, reports OK in ctrl.ctrlStatus and on the FAT label, and
                    // disables itself.
                    Assert.Equal(new ushort[] { 0x0301, 0x0E5F }, Regs(1024, 2));
                    Assert.Equal(new ushort[] { 1 }, Regs(790, 1));
                    Assert.Equal("MNF Done OK|MNF Done", ctrl.ctrlStatus + "|" + Get<Label>(f, "labelFat_MNF").Text);
                    Assert.False(Get<Button>(f, "ENG3buttonMNF_Done").Enabled);
                    f.Close();
                }
                finally { File.Delete(book); File.Delete(bad); }
            }
        }

        // A channel off its reference by more than its tolerance turns red with a message;
        // exactly the tolerance passes; CO2 is skipped while switched off.
        [Fact]
        public void Eng3_ToleranceRule()
        {
            // Opened on /dev/null, so no unit answers; the check runs by filling ValueRecord and
            // calling the form's own init and check methods.
            var f = Start("/dev/null");
            About(f, true);
            Tab(f, 7);
            var message = Get<Label>(f, "ENG3_ErrorMessage_Disp");
            // Every tolerance is set to 1, so a difference of exactly 1 is the largest that
            // passes.
            foreach (var q in new[] { "TM", "RH", "CO2", "PM25" })
                Get<NumericUpDown>(f, "numericUpDownENG3" + q + "_H").Value = 1;
            Func<double[], string> check = v =>
            {
                // The values come in pairs, each channel and then its reference, for TM, RH, CO2
                // and PM25; the result is the error text followed by the TM and CO2 colour names.
                v.CopyTo(Get<double[]>(f, "ValueRecord"), 0);
                Call(f, "eng3_factory_init");
                Call(f, "eng3_Checkvalue");
                return message.Text + Get<Label>(f, "ENG3_TM_Disp").ForeColor.Name + " " + Get<Label>(f, "ENG3_CO2_Disp").ForeColor.Name;
            };
            // RH differs by exactly 1 and passes, TM and PM25 by 0.5, and CO2 not at all, so there
            // is no message and both labels stay black.
            Assert.Equal("Black Black", check(new double[] { 20, 20.5, 50, 51, 400, 400, 3, 3.5 }));
            // TM off by 1.5 and CO2 off by 2 both exceed 1, and each adds a line to the message.
            Assert.Equal("TM out of tolerance\nCO2 out of tolerance\nRed Red", check(new double[] { 20, 21.5, 50, 50, 400, 402, 3, 3 }));
            Get<Button>(f, "ENG3buttonCO2_ONOFF").Enabled = true;
            Click(f, "ENG3buttonCO2_ONOFF");
            // With CO2 switched off, its difference of 2 is ignored, and PM25, off by exactly 1,
            // passes.
            Assert.Equal("Black Black", check(new double[] { 20, 20, 50, 50, 400, 402, 3, 2 }));
            f.Close();
        }
    }
}
