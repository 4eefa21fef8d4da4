/*
 * Exercises opening and closing the serial link from the main menu, both directly and through the
 * configuration dialog. Dialog clicks a menu item and hands the modal FormInterface to a callback
 * once, from the harness's timer on the UI thread, and Press clicks a named button and pumps
 * events. The asserts check the shared static state in ctrl and modbus, the menu text and the
 * saved ini file. Static flags changed here are reset before the test ends because later tests in
 * the run share them.
 */
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;
using Ctrl_Profile;
using Modbus_Poll;
using Xunit;
using static BRADEMEX.Tests.App;

namespace BRADEMEX.Tests
{
    public class LinkTests
    {
        [Fact]
        public void ConfigDialogScansOpensAndCancelKeepsLink()
        {
            using (var unit = new Unit("128 u16 3"))
            {
                // The ini names a port that does not exist, so the window starts with the link
                // closed and only the config dialog can open it.
                var f = Start("/dev/no-such-port");
                var menu = Get<ToolStripMenuItem>(f, "openToolStripMenuItem");
                var config = Get<ToolStripMenuItem>(f, "configToolStripMenuItem");
                string found = null;
                int seen = Dialog(config, d =>
                {
                    Get<ComboBox>(d, "comboBoxPort").Text = unit.Port;
                    Press(d, "buttonScan");
                    found = Get<Label>(d, "labelStatus").Text;
                    Assert.Equal(3m, Get<NumericUpDown>(d, "numericUpDownStationID").Value);
                    Assert.Equal("9600", Get<ComboBox>(d, "comboBoxBaudRate").Text);
                    Get<ComboBox>(d, "comboBoxFrameType").SelectedIndex = 2;   // 8-E-1
                    Get<CheckBox>(d, "checkBox485").Checked = true;
                    // OK applies the dialog: the link opens at the scanned settings with even
                    // parity, and the 485 box turns on the station-ID check.
                    Press(d, "buttonOK");
                });
                Assert.Equal(1, seen);
                Assert.Equal("Found 9600 8-N-1 ID 3", found);
                Assert.True(modbus.IsOpen());
                Assert.True(ctrl.portOpen);
                Assert.Equal("Close", menu.Text);
                Assert.Equal(unit.Port, ctrl.portName);
                Assert.Equal(3, ctrl.unitTargetStationID);
                Assert.Equal(Parity.Even, ctrl.portParity);
                Assert.True(modbus.CheckStationID);
                Assert.Contains("station=3", File.ReadAllLines(Ini));

                // Scan on a port that does not exist puts the open link back, with no error box;
                // Cancel: what was typed is dropped, the link stays as it is.
                Assert.Equal("", Acks(() => Dialog(config, d =>
                {
                    // Station 5 and a bogus port are typed only to show that Cancel throws them
                    // away.
                    Get<NumericUpDown>(d, "numericUpDownStationID").Value = 5;
                    Get<ComboBox>(d, "comboBoxPort").Text = "/dev/other";
                    Press(d, "buttonScan");
                    Assert.Equal("Not found", Get<Label>(d, "labelStatus").Text);
                    Press(d, "buttonCancel");
                })));
                // After the failed scan and Cancel, station, port and the open link must be the
                // ones set by the first OK.
                Assert.Equal(3, ctrl.unitTargetStationID);
                Assert.Equal(unit.Port, ctrl.portName);
                Assert.True(modbus.IsOpen());
                Assert.Equal("Close", menu.Text);
                // CheckStationID is a static of modbus; it is cleared so later tests do not reject
                // replies by station.
                modbus.CheckStationID = false;
                f.Close();
            }
        }

        [Fact]
        public void OpenReadsUnitCloseAndSilentUnitGivesBox()
        {
            // CO2 absent (channel bit 2), output mask 0x0002: °F (bit 0x20 clear), firmware 2.3.4.
            using (var unit = new Unit("96 str 2.3.4", "784 u16 0x0002", "786 u16 0x0004"))
            {
                // Open performs File > Open and asserts the link is up, so the factory values
                // below are already read from the unit.
                var f = Open(unit.Port);
                var menu = Get<ToolStripMenuItem>(f, "openToolStripMenuItem");
                Assert.Equal("2.3.4", ctrl.factoryFwVersion);
                Assert.Equal(0x0002, ctrl.factoryOutputMask);
                Assert.Equal(4u, ctrl.factoryChannelMask);
                // With the CO2 channel bit set in the channel mask, CO2 is missing from the
                // quantity list.
                Assert.Equal(new[] { "Temperature", "Humidity", "VOC", "CO", "HCHO" },
                    Get<ComboBox>(f, "comboBoxQuantity1").Items.Cast<string>());
                Assert.True(Get<CheckBox>(f, "checkBoxDegreeFahrenheit").Checked);
                Assert.Equal("Close", menu.Text);

                // The same menu item toggles: with the link open its text is Close and clicking it
                // closes the link.
                menu.PerformClick();
                Assert.False(modbus.IsOpen());
                Assert.False(ctrl.portOpen);
                Assert.Equal("Open", menu.Text);

                // A unit in evaluation mode is set to °C.
                unit.Set("1040 u16 1");
                // Reopening reads the evaluation-mode flag, so the program writes a command to
                // 1024..1025 and clears the °F box.
                menu.PerformClick();
                Assert.Equal(new ushort[] { 0x0201, 0 }, Regs(1024, 2));
                Assert.False(Get<CheckBox>(f, "checkBoxDegreeFahrenheit").Checked);
                menu.PerformClick();
                f.Close();

                // Nobody answers at station 9.
                f = Start(unit.Port, "portName=" + unit.Port + "\nportRate=9600\nportDataType=8-N-1\nstation=9\n");
                menu = Get<ToolStripMenuItem>(f, "openToolStripMenuItem");
                string acks = Acks(() => menu.PerformClick());
                Assert.Contains("Can not connect", acks);
                Assert.False(modbus.IsOpen());
                Assert.False(ctrl.portOpen);
                Assert.Equal("Open", menu.Text);
                // The failed open is written back to the ini with portOpen=False.
                Assert.Contains("portOpen=False", File.ReadAllLines(Ini));
                f.Close();
            }
        }

        /// <summary>Clicks the menu item; the FormInterface it opens is handed to answer once.</summary>
        private static int Dialog(ToolStripMenuItem item, System.Action<FormInterface> answer)
        {
            // The harness timer keeps firing while answer pumps events inside the dialog; busy
            // keeps answer from running again for the same dialog.
            bool busy = false;
            System.Exception err = null;
            int seen = WithDialog<FormInterface>(() => item.PerformClick(), d =>
            {
                if (busy)
                    return;
                busy = true;
                // An assertion failing inside the timer tick would leave the modal dialog open; it
                // is caught, the dialog closed so PerformClick returns, and rethrown below on the
                // test's own path.
                try { answer(d); }
                catch (System.Exception e) { err = e; d.Close(); }
            });
            if (err != null)
                throw err;
            return seen;
        }

        /// <summary>
        /// Only top-level controls of d are searched by name, so the button must sit directly on
        /// the form.
        /// </summary>
        private static void Press(Form d, string name)
        {
            ((Button)d.Controls[name]).PerformClick();
            Application.DoEvents();
        }
    }
}
