using System.Windows.Forms;

namespace BRADEMEX
{
    /// <summary>
    /// A small display of one value on the FAT tab.
    /// </summary>
    public class DPM : Label
    {
        public string Value
        {
            get { return Text; }
            set { Text = value; }
        }
    }
}
