using System;
using System.Drawing;
using System.Windows.Forms;

namespace BRADEMEX
{
    /// <summary>
    /// The measurement labels of the Log tab: label i shows value i in format i with unit i.
    /// The formats array is shared with the caller, so its later changes show.
    /// </summary>
    public class DisplayArray
    {
        private Control _parent;
        private Label[] _labels;
        private string[] _formats;
        private string[] _units;

        public DisplayArray(Control parent, Label[] labels, string[] formats, string[] units)
        {
            _parent = parent;
            _labels = labels;
            _formats = formats;
            _units = units;
        }

        public void Refresh(float[] values)
        {
            for (int i = 0; i < _labels.Length; i++)
            {
                if (!Single.IsNaN(values[i]))
                    _labels[i].Text = values[i].ToString(_formats[i]) + _units[i];
                else
                    _labels[i].Text = "N/A";
            }
        }

        /// <summary>Bit i set hides label i (the quantity is absent).</summary>
        public void SetMask(uint mask)
        {
            for (int i = 0; i < _labels.Length; i++)
            {
                _labels[i].Visible = ((mask & (1u << i)) == 0);
            }
        }

        public void ResetUnit(int idx, string unit)
        {
            _units[idx] = unit;
        }

        public bool SetBackImage(string file)
        {
            try
            {
                _parent.BackgroundImage = Image.FromFile(file);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
