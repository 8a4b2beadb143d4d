/*
 * Drives the instrument started by StandIn.Start through three readers and one window, each test
 * opening its own instrument in a using block so that it is shut when the test ends. The interop
 * reader and DeviceExplorer are checked against values set in the start delegate or reported by an
 * instrument started without one. The fallback test makes the full read fail, so the bootloader
 * probe answers instead. The field bus window is built on an open PressRightTools connection,
 * which is opened before the window and closed after it.
 */
using System.Linq;
using System.Windows.Forms;
using PressRight;
using Xunit;

namespace PRsetup2.Tests
{
    public class InstrumentInfoTests
    {
        [Theory]
        [InlineData("IP:" + StandIn.Ip)]
        [InlineData("USB:" + StandIn.Serial)]
        public void OldFirmwareOpensAndClosesThroughPRconfig(string port)
        {
            // The start delegate sets Extension to 70 before the port opens, so the 70 read back
            // comes from the instrument and not from a default.
            using (StandIn.Start(i => i.Extension = 70))
            {
                var interop = new PressRightInterop();
                Assert.True(interop.ApriComunicazione(port));
                // The test sets no firmware, so an instrument started this way counts as old
                // firmware for the interop reader.
                Assert.True(interop.OldRelease);
                Assert.Equal(70, interop.Extension);
                Assert.True(interop.ChiudiComunicazione());
            }
        }

        [Fact]
        public void DeviceExplorerReadsTheInstrument()
        {
            using (StandIn.Start())
            {
                var explorer = new DeviceExplorer();
                Assert.True(explorer.LeggiTutteLeInfo("IP:" + StandIn.Ip));
                Assert.True(explorer.CommunicationOk);
                Assert.True(explorer.MemoryConfigurated);
                Assert.False(explorer.CpuBootMode);
                // This test sets neither 220 nor 21; both come from an instrument started with no
                // delegate.
                Assert.Equal(220, explorer.Release);
                Assert.Equal(21, explorer.DisplayRelease);
            }
        }

        [Fact]
        public void DeviceExplorerFallsBackToTheBootloaderProbe()
        {
            // Protocol 41 is refused by the full read; the application echoes the raw 0A probe.
            using (var instrument = StandIn.Start(i => i.Protocol = 41))
            {
                // This byte is cleared before the explorer reads, so the read sees the zero and
                // MemoryConfigurated is expected false.
                instrument.Nvram[7] = 0;
                var explorer = new DeviceExplorer();
                Assert.True(explorer.LeggiTutteLeInfo("USB:" + StandIn.Serial));
                Assert.True(explorer.CommunicationOk);
                Assert.False(explorer.CpuBootMode);
                // The echoed probe byte 0x0A is what the explorer reports as the bootloader
                // release.
                Assert.Equal(0x0A, explorer.CpuBootloaderRelease);
                Assert.False(explorer.MemoryConfigurated);
            }
        }

        [Fact]
        public void FieldBusHistoryListsTheFifoAndClears()
        {
            StandIn.Ui(() =>
            {
                using (var instrument = StandIn.Start())
                {
                    // Newest first: 10 start, then 1 fault reset; the counter says 2.
                    instrument.Fsr[1392] = 10;
                    // The list shows the oldest entry first: slot 1393 holds 1 and slot 1392 holds
                    // 10, so the rows read "1" and then "10".
                    instrument.Fsr[1393] = 1;
                    instrument.Fsr[1401] = 2;
                    var tools = new PressRightTools();
                    Assert.True(tools.ApriComunicazione("IP:" + StandIn.Ip));
                    using (var finestra = new FFiledBusDiagn(tools))
                    {
                        finestra.Show();
                        var lista = (ListView)finestra.Controls["listView1"];
                        Assert.Equal(new[] { "1", "10" }, lista.Items.Cast<ListViewItem>().Select(r => r.SubItems[1].Text));

                        // A new command pushed into the FIFO shows up at the next poll.
                        instrument.Fsr[1394] = 1;
                        // Each slot moves down one place, 19 enters at 1392 and the counter rises
                        // to 3, so the new entry is appended as the third row.
                        instrument.Fsr[1393] = 10;
                        instrument.Fsr[1392] = 19;
                        instrument.Fsr[1401] = 3;
                        // The window reads the FIFO on its own poll, so the test pumps messages
                        // for up to 5 seconds until the third row appears.
                        Assert.True(StandIn.PumpUntil(() => lista.Items.Count == 3, 5000));
                        Assert.Equal("19", lista.Items[2].SubItems[1].Text);

                        ((Button)finestra.Controls["btnPulisci"]).PerformClick();
                        // The click empties the list at once, with no poll needed.
                        Assert.Empty(lista.Items);
                        finestra.Close();
                    }
                    // The connection is closed only after the window is disposed, because the
                    // window was built on it.
                    tools.ChiudiComunicazione();
                }
            });
        }
    }
}
