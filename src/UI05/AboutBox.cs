/*
 * Builds the About dialog in code: a version label, a factory-mode check box and OK. The check box
 * starts from ctrl.factoryModeEnabled and writes each change straight back to it, so the mode is
 * switched when the box is toggled, before OK is pressed; OK only closes the dialog with
 * DialogResult.OK.
 */
using System.Drawing;
using System.Windows.Forms;
using Ctrl_Profile;

namespace UI05
{
    /// <summary>The program's name and version; the check box switches factory mode on.</summary>
    public class AboutBox : Form
    {
        public AboutBox()
        {
            Text = "About";
            Label label = new Label { Text = "renleTo-TGP03,THP03-UI-20190508-0.0.6", AutoSize = true, Location = new Point(12, 12) };
            CheckBox checkBoxFactoryMode = new CheckBox { Name = "checkBoxFactoryMode", Text = "Factory mode", AutoSize = true, Location = new Point(12, 40), Checked = ctrl.factoryModeEnabled };
            checkBoxFactoryMode.CheckedChanged += (s, e) => ctrl.factoryModeEnabled = checkBoxFactoryMode.Checked;
            Button buttonOK = new Button { Name = "buttonOK", Text = "OK", DialogResult = DialogResult.OK, Location = new Point(12, 70) };
            Controls.AddRange(new Control[] { label, checkBoxFactoryMode, buttonOK });
            AcceptButton = buttonOK;
            ClientSize = new Size(280, 105);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
        }
    }
}
