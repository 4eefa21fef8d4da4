/*
 * Builds the serial-link dialog from the shared ctrl settings and from FormMain's baud-rate and
 * frame-type tables, and on OK writes the edited values back into ctrl before reopening the static
 * modbus link. A chosen frame index picks the data type, parity and stop bits from three parallel
 * FormMain arrays, so those arrays must stay the same length and order. Scan changes only the
 * dialog fields; ctrl is updated only when OK is pressed.
 */
using System;
using System.Drawing;
using System.IO.Ports;
using System.Windows.Forms;
using Ctrl_Profile;
using Modbus_Poll;

namespace BRADEMEX
{
    /// <summary>
    /// The link dialog of File > Config. OK closes an open link, stores the settings in ctrl and
    /// opens the link with them; Cancel (or closing the window) sets ctrl.configCancelled and
    /// changes nothing. Scan probes the typed port for a unit and fills in what it finds.
    /// </summary>
    public class FormInterface : Form
    {
        private ComboBox comboBoxPort = new ComboBox { Name = "comboBoxPort" };
        private ComboBox comboBoxBaudRate = new ComboBox { Name = "comboBoxBaudRate", DropDownStyle = ComboBoxStyle.DropDownList };
        private ComboBox comboBoxFrameType = new ComboBox { Name = "comboBoxFrameType", DropDownStyle = ComboBoxStyle.DropDownList };
        private NumericUpDown numericUpDownStationID = new NumericUpDown { Name = "numericUpDownStationID", Minimum = 1, Maximum = 247 };
        private CheckBox checkBox485 = new CheckBox { Name = "checkBox485", Text = "RS-485" };
        private Label labelStatus = new Label { Name = "labelStatus", AutoSize = true, Location = new Point(12, 200) };

        public FormInterface()
        {
            Text = "Config";
            comboBoxPort.Items.AddRange(SerialPort.GetPortNames());
            comboBoxPort.Text = ctrl.portName;
            foreach (int item in FormMain.baudrates)
            {
                comboBoxBaudRate.Items.Add(item.ToString());
            }
            // The list holds baudrates in table order, so a list index maps straight back to the
            // table entry, both here and in buttonOK_Click.
            comboBoxBaudRate.SelectedIndex = Array.IndexOf(FormMain.baudrates, ctrl.portRate);
            comboBoxFrameType.Items.AddRange(FormMain.dataTypes);
            comboBoxFrameType.SelectedIndex = Array.IndexOf(FormMain.dataTypes, ctrl.portDataType);
            numericUpDownStationID.Value = ctrl.unitTargetStationID;
            checkBox485.Checked = ctrl.port485;

            string[] names = { "Port", "Baud rate", "Frame type", "Station ID" };
            // There are five fields but four captions, because checkBox485 shows its own text. The
            // caption label is therefore added only for the first four fields. Every field sits on
            // a 30-pixel row; for example, i = 4 places the check box at y = 132.
            Control[] fields = { comboBoxPort, comboBoxBaudRate, comboBoxFrameType, numericUpDownStationID, checkBox485 };
            for (int i = 0; i < fields.Length; i++)
            {
                if (i < names.Length)
                    Controls.Add(new Label { Text = names[i], AutoSize = true, Location = new Point(12, 15 + i * 30) });
                fields[i].Location = new Point(100, 12 + i * 30);
                Controls.Add(fields[i]);
            }
            Button buttonScan = new Button { Name = "buttonScan", Text = "Scan", Location = new Point(12, 165) };
            Button buttonOK = new Button { Name = "buttonOK", Text = "OK", Location = new Point(100, 165) };
            Button buttonCancel = new Button { Name = "buttonCancel", Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(185, 165) };
            buttonScan.Click += buttonScan_Click;
            buttonOK.Click += buttonOK_Click;
            Controls.AddRange(new Control[] { buttonScan, buttonOK, buttonCancel, labelStatus });
            AcceptButton = buttonOK;
            CancelButton = buttonCancel;
            ClientSize = new Size(275, 230);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            // Only buttonOK_Click sets DialogResult to OK. The Cancel button, Escape and the
            // title-bar close all reach this handler with another result, so each of them flags
            // configCancelled.
            FormClosed += (s, e) =>
            {
                if (DialogResult != DialogResult.OK)
                    ctrl.configCancelled = true;
            };
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            // The open link is closed first so that modbus.Open below can reopen the port with the
            // new settings.
            if (modbus.IsOpen())
                modbus.Close();
            // One index selects three values. Frame index f gives dataTypes[f], dataParity[f] and
            // dataStopBits[f].
            int frame = comboBoxFrameType.SelectedIndex;
            ctrl.portName = comboBoxPort.Text;
            ctrl.portRate = FormMain.baudrates[comboBoxBaudRate.SelectedIndex];
            ctrl.portDataType = FormMain.dataTypes[frame];
            ctrl.portParity = FormMain.dataParity[frame];
            ctrl.portStopBits = FormMain.dataStopBits[frame];
            ctrl.unitTargetStationID = (byte)numericUpDownStationID.Value;
            ctrl.port485 = checkBox485.Checked;
            // Data bits are fixed at 8. CheckStationID is set from the RS-485 box only when the
            // open succeeds.
            if (modbus.Open(ctrl.portName, ctrl.portRate, 8, ctrl.portParity, ctrl.portStopBits, ctrl.portReadTimeout, ctrl.portWriteTimeout, ctrl.portMaxTrial, ctrl.port485))
            {
                modbus.CheckStationID = ctrl.port485;
            }
            // portOpen is read back from the link rather than assumed. After a failed open it
            // stays false, and the menu item offers MB_Open.
            ctrl.portOpen = modbus.IsOpen();
            ((ToolStripMenuItem)ctrl.objectOpenMenuItem).Text = ((FormMain)ctrl.objectFormMain).get_local_string(ctrl.portOpen ? "MB_Close" : "MB_Open");
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Probes every baud rate, frame type and station with one register read, 9600 8-N-1
        /// station 1 first, and stops at the first reply. TryClose leaves the link as it was.
        /// </summary>
        private void buttonScan_Click(object sender, EventArgs e)
        {
            bool found = false;
            // Disabling the whole form stops a second Scan or an OK while DoEvents pumps messages
            // inside the loop.
            Enabled = false;
            if (modbus.TryOpen(comboBoxPort.Text))
            {
                // The loops pass table indices, not values, to TryReadFc3. Every loop also tests
                // !found, so a hit ends all three loops at once. The worst case is
                // baudrates.Length × dataTypes.Length × 247 reads.
                for (int b = 0; b < FormMain.baudrates.Length && !found; b++)
                {
                    for (int f = 0; f < FormMain.dataTypes.Length && !found; f++)
                    {
                        for (int id = 1; id <= 247 && !found; id++)
                        {
                            labelStatus.Text = "Scanning " + FormMain.baudrates[b] + " " + FormMain.dataTypes[f] + " ID " + id;
                            // Lets the status label repaint between probes.
                            Application.DoEvents();
                            // Each probe reads one register at address 0.
                            if (modbus.TryReadFc3(b, 50, f, (byte)id, 0, 1))
                            {
                                found = true;
                                comboBoxBaudRate.SelectedIndex = b;
                                comboBoxFrameType.SelectedIndex = f;
                                numericUpDownStationID.Value = id;
                            }
                        }
                    }
                }
            }
            // TryClose is called even when TryOpen failed.
            modbus.TryClose();
            // The success text reads back the controls that the hit just set.
            labelStatus.Text = found ? "Found " + comboBoxBaudRate.Text + " " + comboBoxFrameType.Text + " ID " + numericUpDownStationID.Value : "Not found";
            Enabled = true;
        }
    }
}
