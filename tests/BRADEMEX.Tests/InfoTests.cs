using System.Linq;
using System.Windows.Forms;
using Xunit;
using static BRADEMEX.Tests.App;

namespace BRADEMEX.Tests
{
    public class InfoTests
    {
        /// <summary>
        /// Each name is looked up as the form field "labelInfo_" + name, so a renamed label makes
        /// Get throw rather than return empty text.
        /// </summary>
        static string Texts(FormMain f, params string[] labels)
        {
            return string.Join("|", labels.Select(l => Get<Control>(f, "labelInfo_" + l).Text));
        }

        [Fact]
        public void InformationTabShowsTheUnit()
        {
            using (var unit = new Unit())
            {
                var f = Open(unit.Port);
                // Tab index 3 is the information tab; selecting it and pumping events lets the
                // form fill the labels.
                Tab(f, 3);
                Assert.Equal("SENSOR-01|1.0.0|SN0000000012|BEEF|OUT1 (VOLT)|OUT2 (VOLT)|Enabled|SenseAir (ABC ON)|2024-03-15|SHT21",
                    Texts(f, "ModelName", "FwVer", "SerialNo", "FwChkSum", "OUT1Label", "OUT2Label", "485", "CO2Module", "RHCalDate", "SensorIC"));
                Assert.Equal("Temperature (°C)|-40~125, Calib Offset: 0.50|0~100, Calib Offset: 0.50|0~5000, Calib Offset: 20 (3)|0~1000, Calib Points: 2.5",
                    Texts(f, "TMLabel", "TM", "RH", "CO2", "CO"));
                Assert.True(Get<Button>(f, "buttonInfo_Write").Enabled);
                f.Close();
            }
        }

        // Output labels by the output mask, the °F offset, absent channels, the CO2 module names,
        // the sensor IC, and a calibration date that is no date (Write/Open go off).
        [Fact]
        public void Info_MaskBranchesAndBadDate()
        {
            // Register 784 is the output mask and 786 the channel mask, as LinkTests shows; the
            // extra lines override the stock register file because a later line wins.
            using (var unit = new Unit("784 u16 0x8006", "786 u16 0x00CA", "792 u16 1"))
            {
                var f = Open(unit.Port);
                Tab(f, 3);
                Assert.Equal("OUT1 (CURR)|OUT2 (OFF)|Disabled|Temperature (°F)|-40~125, Calib Offset: 0.90|Disabled|ORISYS-TECH (ADC OFF)|HTU21D|0~1000, Calib Points: 2.5",
                    Texts(f, "OUT1Label", "OUT2Label", "485", "TMLabel", "TM", "RH", "CO2Module", "SensorIC", "CO"));
                Assert.True(Get<Button>(f, "buttonInfo_Write").Enabled);

                // Set only appends and bumps the file time; the window sees the new values only
                // once the info tab is shown again.
                unit.Set("786 u16 0x011B", "953 u16 0x0D01");
                Tab(f, 1);
                // Leaving for tab 1 and coming back to tab 3 shows the info tab anew with the
                // changed registers.
                Tab(f, 3);
                Assert.Equal("Honeywell (ABC ON)|NA|Disabled|Disabled|2024-13-1", Texts(f, "CO2Module", "SensorIC", "TM", "CO", "RHCalDate"));
                // The calibration date reads as month 13, which is no date, and with it the Write
                // button goes off.
                Assert.False(Get<Button>(f, "buttonInfo_Write").Enabled);
                f.Close();
            }
        }
    }
}
