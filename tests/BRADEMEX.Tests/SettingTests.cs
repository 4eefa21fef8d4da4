/*
 * Checks the log and setting tabs of the main form against a simulated Unit: labels with units and
 * hidden channels, dragging and resizing labels and restoring them from the saved INI, a bad
 * background image, and reading and applying device settings, CO2 correction and the Modbus ID.
 * Dialogs are handled by Answer and Press, which answer each modal form once and click buttons by
 * caption, while acknowledgement boxes are collected through Acks. Mouse events are raised by
 * calling the labels' handlers directly through Mouse.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Ctrl_Profile;
using Modbus_Poll;
using Xunit;
using static BRADEMEX.Tests.App;

namespace BRADEMEX.Tests
{
    public class SettingTests
    {
        /// <summary>Runs action, answering each modal dialog but AckBoxes once; returns how many.</summary>
        static int Answer(Action action, Action<Form> answer)
        {
            // The set stops a dialog the callback sees again from being answered twice, because
            // Add returns false for one already handled.
            var done = new System.Collections.Generic.HashSet<Form>();
            WithDialog<Form>(action, d =>
            {
                if (!(d is UI05.AckBox) && done.Add(d))
                    answer(d);
            });
            return done.Count;
        }

        /// <summary>
        /// Captions are compared with '&amp;' removed, so "&amp;Yes" matches "Yes"; First throws if
        /// no button matches.
        /// </summary>
        static void Press(Form d, string button)
        {
            d.Controls.OfType<Button>().First(b => b.Text.Replace("&", "") == button).PerformClick();
        }

        /// <summary>
        /// Calls the named mouse handler with a single left-button click at (x, y) in the control's
        /// own coordinates.
        /// </summary>
        static void Mouse(Control c, string method, int x, int y)
        {
            Call(c, method, new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
        }

        [Fact]
        public void LogTabShowsUnitsHidesAbsentChannelsAndKeepsLabelPlaces()
        {
            using (var unit = new Unit())
            {
                var f = Open(unit.Port);
                try
                {
                    Tab(f, 1);
                    Tick(f);
                    var labels = Get<Label[]>(f, "_LabelDisp");
                    // A default Unit gives these four readings, each with a space before its unit
                    // and all labels shown.
                    Assert.Equal(new[] { "23.5 °C", "45.0 %RH", "650 ppm", "120 ppb" }, labels.Select(l => l.Text));
                    Assert.True(labels.All(l => l.Visible));

                    // °F (bit 0x20 clear) and no VOC (channel bit 3), seen at the next File > Open.
                    unit.Set("784 u16 0", "786 u16 8");
                    // After both clicks, the next Tick shows °F on label 0 and hides the VOC
                    // label.
                    Get<ToolStripMenuItem>(f, "openToolStripMenuItem").PerformClick();
                    Get<ToolStripMenuItem>(f, "openToolStripMenuItem").PerformClick();
                    Tick(f);
                    Assert.Equal("23.5 °F", labels[0].Text);
                    Assert.Equal(new[] { true, true, true, false }, labels.Select(l => l.Visible));

                    // Drag label 2 by (40, 30) and the right edge of label 1 by 50.
                    Rectangle r2 = labels[2].Bounds, r1 = labels[1].Bounds;
                    // Pressing at (5, 5) and moving to (45, 35) shifts label 2 by (40, 30);
                    // pressing 2 px inside label 1's right edge and moving 50 px right widens it
                    // by 50.
                    Mouse(labels[2], "OnMouseDown", 5, 5);
                    Mouse(labels[2], "OnMouseMove", 45, 35);
                    Mouse(labels[1], "OnMouseDown", r1.Width - 2, 5);
                    Mouse(labels[1], "OnMouseMove", r1.Width + 48, 5);
                    // Rectangle is a struct, so places holds copies, and editing them leaves r1
                    // and r2 at the old bounds.
                    var places = new[] { r1, r2 };
                    places[0].Width += 50;
                    places[1].Offset(40, 30);
                    Assert.Equal(places, new[] { labels[1].Bounds, labels[2].Bounds });
                    f.Close();
                    // Restarting from the INI written by the closed form restores labels 1 and 2
                    // to their dragged bounds.
                    f = Start(unit.Port, File.ReadAllText(Ini));
                    Assert.Equal(places, Get<Label[]>(f, "_LabelDisp").Skip(1).Take(2).Select(l => l.Bounds));

                    string bad = Path.Combine(Path.GetTempPath(), "bad-image-" + Guid.NewGuid() + ".png");
                    // Text saved under a .png name can't be loaded as an image; one file dialog is
                    // answered with it and the failure shows in an acknowledgement box.
                    File.WriteAllText(bad, "not an image");
                    string acks = Acks(() => Assert.Equal(1, Answer(() => Get<ToolStripMenuItem>(f, "backgroundImageToolStripMenuItem").PerformClick(), d => AnswerFile(d, bad))));
                    File.Delete(bad);
                    Assert.Contains("Open Image File \"" + bad + "\" Failed", acks);
                }
                finally { f.Close(); }
            }
        }

        [Fact]
        public void SettingTabReadsAppliesAndTogglesCO2Correction()
        {
            // The seeded response time, air pressure and frame registers are shown on the setting
            // tab when it opens.
            using (var unit = new Unit("1363 u16 120", "131 float 1000.5", "130 u16 2"))
            {
                var f = Open(unit.Port);
                try
                {
                    Tab(f, 2);
                    Assert.Equal(120m, Get<NumericUpDown>(f, "numericUpDownResponseTime").Value);
                    Assert.Equal(1000.5m, Get<NumericUpDown>(f, "numericUpDownAirPressure").Value);
                    var id = Get<NumericUpDown>(f, "numericUpDownDeviceID");
                    Assert.Equal(1m, id.Value);
                    Assert.Equal("9600", Get<ComboBox>(f, "comboBoxDeviceBaudRate").Text);
                    Assert.Equal("8-E-1", Get<ComboBox>(f, "comboBoxDeviceFrameType").Text);

                    // CO2 correction starts on; each click flips it and writes 1 or 0 to register
                    // 1044, read at station 1.
                    var co2 = Get<ToggleButton>(f, "buttonSettingCO2_ADC");
                    Assert.True(co2.ActiveState);
                    foreach (bool on in new[] { false, true })
                    {
                        Click(f, "buttonSettingCO2_ADC");
                        Assert.Equal(on, co2.ActiveState);
                        Assert.Equal(on ? 1 : 0, Regs(1044, 1, 1)[0]);
                    }

                    // The unit's frame (8-E-1) differs from the link's (8-N-1): Apply reopens the link.
                    Click(f, "buttonSettingApply");
                    Assert.Equal("8-E-1", ctrl.portDataType);
                    Assert.Equal(System.IO.Ports.Parity.Even, ctrl.portParity);
                    Assert.True(ctrl.portOpen && modbus.IsOpen());

                    // A new ID on a unit not marked done (790 = 0) asks first.
                    Get<Timer>(f, "timerDisplay").Stop();
                    id.Value = 5;
                    // No keeps the ID at 1 in both the unit and the link; Yes writes 5, which is
                    // read back at station 5.
                    Assert.Equal(1, Answer(() => Click(f, "buttonSettingApply"), d => Press(d, "No")));
                    Assert.Equal(1, Regs(128, 1, 1)[0]);
                    Assert.Equal(1, ctrl.unitTargetStationID);
                    Assert.Equal(1, Answer(() => Click(f, "buttonSettingApply"), d => Press(d, "Yes")));
                    Assert.Equal(5, Regs(128, 1, 5)[0]);
                }
                finally { f.Close(); }
            }
        }

        [Fact]
        public void ApplyAcceptsIds1To247Only()
        {
            // 790 = 1 marks the unit done, so Apply changes the ID without a confirmation dialog.
            using (var unit = new Unit("790 u16 1"))
            {
                var f = Open(unit.Port);
                try
                {
                    Tab(f, 2);
                    var id = Get<NumericUpDown>(f, "numericUpDownDeviceID");
                    // Invalid IDs come first, so they are checked against the starting ID: 0 and
                    // 248 raise the ack and leave the ID unchanged, while 247 and 1 are applied.
                    foreach (int n in new[] { 0, 248, 247, 1 })
                    {
                        byte before = ctrl.unitTargetStationID;
                        id.Value = n;
                        bool valid = n >= 1 && n <= 247;
                        Assert.Equal(valid ? "" : "INVALID MODBUS ID\n", Acks(() => Click(f, "buttonSettingApply")));
                        Assert.Equal(valid ? n : before, ctrl.unitTargetStationID);
                        // Register 128, read at the current target station, holds that station's
                        // ID after every click.
                        Assert.Equal(ctrl.unitTargetStationID, Regs(128, 1, ctrl.unitTargetStationID)[0]);
                    }
                }
                finally { f.Close(); }
            }
        }
    }
}
