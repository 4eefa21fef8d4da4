/*
 * Builds a message dialog in code whose OK button closes it with DialogResult.OK and is also the
 * Enter key. The label wraps at 400 pixels, OK sits 12 pixels below the label's bottom, and
 * AutoSize with GrowAndShrink plus the right and bottom padding fits the form around both.
 */
using System.Drawing;
using System.Windows.Forms;

namespace UI05
{
    /// <summary>A message box with a title, a text and OK.</summary>
    public class AckBox : Form
    {
        public AckBox(string title, string text)
        {
            Text = title;
            Label label = new Label { Text = text, AutoSize = true, MaximumSize = new Size(400, 0), Location = new Point(12, 12) };
            Button buttonOK = new Button { Name = "buttonOK", Text = "OK", DialogResult = DialogResult.OK, Location = new Point(12, label.Bottom + 12) };
            Controls.Add(label);
            Controls.Add(buttonOK);
            AcceptButton = buttonOK;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(0, 0, 12, 12);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
        }
    }
}
