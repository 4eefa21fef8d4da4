using System;
using System.Drawing;
using System.Windows.Forms;

namespace BRADEMEX
{
    /// <summary>
    /// A button that holds an on/off state. A click flips the state before the Click handlers run.
    /// The colour shows it: green active, default inactive, gray when the unit's state is unknown.
    /// </summary>
    public class ToggleButton : Button
    {
        public bool ActiveState;
        private bool _trusted;

        protected override void OnClick(EventArgs e)
        {
            ActiveState = !ActiveState;
            base.OnClick(e);
            ReDraw();
        }

        public void SetStateTrust()
        {
            _trusted = true;
        }

        public void SetStateUnknown()
        {
            _trusted = false;
        }

        public void ReDraw()
        {
            if (!_trusted)
                BackColor = Color.Gray;
            else if (ActiveState)
                BackColor = Color.LightGreen;
            else
                BackColor = SystemColors.Control;
        }
    }
}
