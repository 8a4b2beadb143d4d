using System.Linq;
using System.Windows.Forms;
using CallaNo;
using Xunit;

namespace PRsetup2.Tests
{
    public class InstrumentPickerTests
    {
        private static string Choose(string tagStart)
        {
            StandIn.PostsToThisThread();
            using (var scelta = new SceltaStrumento { ShowUsb = true, ShowEthernet = true })
            {
                scelta.Show();
                var grid = (DataGridView)scelta.Controls["dataGridViewInstruments"];
                DataGridViewRow riga = null;
                Assert.True(StandIn.PumpUntil(() => (riga = grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => ((string)r.Tag).StartsWith(tagStart))) != null, 30000));
                grid.ClearSelection();
                riga.Selected = true;
                scelta.cmdOK.PerformClick();
                return scelta.Porta;
            }
        }

        [Fact]
        public void ListsTheLanAndUsbInstrumentsAndYieldsTheirPorts()
        {
            using (StandIn.Start())
            {
                Assert.Equal("IP:" + StandIn.Ip, Choose("MAC:"));
                Assert.Equal("USB:" + StandIn.Serial, Choose("USB:"));
            }
        }

        [Fact]
        public void AUsbSerialNumberWrittenToTheEepromIsListedAtTheNextScan()
        {
            using (StandIn.Start())
            {
                var usb = new BeldeBex.UsbPort();
                usb.Open(StandIn.Serial);
                usb.Program_EEPROM("MR6000777", "Press");
                usb.Close();
                try
                {
                    Assert.True(CommLibrary.GenericComm.UsbPortV3.Scan());
                    Assert.Contains("MR6000777", CommLibrary.GenericComm.UsbPortV3.Devices);
                    Assert.DoesNotContain(StandIn.Serial, CommLibrary.GenericComm.UsbPortV3.Devices);
                }
                finally
                {
                    usb.Open("MR6000777");
                    usb.Program_EEPROM(StandIn.Serial, "Press");
                    usb.Close();
                }
            }
        }
    }
}
