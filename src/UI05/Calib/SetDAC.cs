/*
 * Shows one numeric box per DAC calibration point, filled from ctrl.factoryDacPoints. On OK the
 * boxes are copied back into that array and all of them go to the unit's FACTORY_DAC_POINTS
 * registers in one Modbus write. The dialog closes only if that write succeeds; otherwise an
 * AckBox reports the failure and the form stays open.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Ctrl_Profile;
using Modbus_Poll;

namespace UI05.Calib
{
    /// <summary>
    /// Edits the DAC calibration points that ctrl.LoadDACPoints read; OK writes them to the unit.
    /// Closing the form, by OK or Cancel, leaves DAC output mode.
    /// </summary>
    public class SetDAC : Form
    {
        private NumericUpDown[] points = new NumericUpDown[ctrl.FACTORY_DAC_POINT_COUNT];

        public SetDAC()
        {
            Text = "Set DAC Calib Points";
            // The labels follow the point order: OUT1 then OUT2, voltage then current, low then
            // high; names[i] labels points[i].
            string[] names = { "OUT1 V low", "OUT1 V high", "OUT1 I low", "OUT1 I high", "OUT2 V low", "OUT2 V high", "OUT2 I low", "OUT2 I high" };
            for (int i = 0; i < points.Length; i++)
            {
                Controls.Add(new Label { Text = names[i], AutoSize = true, Location = new Point(12, 15 + i * 28) });
                // A Maximum of 65535 and the default minimum of 0 keep every value inside the
                // ushort range, so the cast in buttonOK_Click cannot overflow.
                points[i] = new NumericUpDown { Name = "numericUpDownPoint" + i, Maximum = 65535, Value = ctrl.factoryDacPoints[i], Location = new Point(110, 12 + i * 28) };
                Controls.Add(points[i]);
            }
            // OK has no DialogResult of its own, so pressing it closes the form only when the
            // click handler sets one after a successful write.
            Button buttonOK = new Button { Name = "buttonOK", Text = "OK", Location = new Point(12, 240) };
            Button buttonCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(110, 240) };
            buttonOK.Click += buttonOK_Click;
            Controls.Add(buttonOK);
            Controls.Add(buttonCancel);
            AcceptButton = buttonOK;
            CancelButton = buttonCancel;
            ClientSize = new Size(250, 275);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            FormClosed += (s, e) => ctrl.brademex_factory_dac(0);
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            for (int i = 0; i < points.Length; i++)
            {
                // The shared array is updated before the write, so the new values stay in
                // ctrl.factoryDacPoints even if the write fails.
                ctrl.factoryDacPoints[i] = (ushort)points[i].Value;
            }
            if (modbus.WriteUInt16(ctrl.unitTargetStationID, (ushort)BRADEMEX.CTRL_PROFILE_MODBUS.FACTORY_DAC_POINTS, ctrl.FACTORY_DAC_POINT_COUNT, ctrl.factoryDacPoints))
            {
                DialogResult = DialogResult.OK;
            }
            else
            {
                new AckBox("Modbus Error", "Write DAC Points Failed").ShowDialog(this);
            }
        }
    }
}
