/*
 * Starts the form from INI text and checks that the four tab pages appear and that the saved tab,
 * link settings and label bounds are restored.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Ctrl_Profile;
using Xunit;
using static BRADEMEX.Tests.App;

namespace BRADEMEX.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartShowsTabsAndRestoresSavedSettings()
        {
            using (var unit = new Unit())
            {
                // label2 gives the x, y, width and height of label 2, and 8-E-1 sets even parity
                // on the link.
                var f = Start(unit.Port, "portName=" + unit.Port + "\nportRate=9600\nportDataType=8-E-1\nstation=1\nport485=True\n" +
                    "tabPageIndex=1\nplotStart=True\nlabel2=40,50,200,30\nportOpen=True\n");
                var tabs = Get<TabControl>(f, "tabControlMain");
                Assert.Equal(new[] { "Plot", "Log", "Setting", "Information" }, tabs.TabPages.Cast<TabPage>().Select(p => p.Text));
                Assert.Equal(1, tabs.SelectedIndex);
                Assert.Equal(System.IO.Ports.Parity.Even, ctrl.portParity);
                Assert.True(ctrl.port485);
                Assert.True(ctrl.portOpen);
                Assert.Equal(new System.Drawing.Rectangle(40, 50, 200, 30), Get<Label[]>(f, "_LabelDisp")[2].Bounds);
                f.Close();
            }
        }
    }
}
