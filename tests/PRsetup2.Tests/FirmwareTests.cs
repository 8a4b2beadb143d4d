using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace PRsetup2.Tests
{
    /// <summary>
    /// Firmware updates as the main window's items run them, with the files in Data/.
    /// </summary>
    public class FirmwareTests
    {
        static string Dati(string nome) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", nome);

        /// <summary>
        /// Runs an update item of the main window on a port of the stand-in and gives back the
        /// progress window's status and bar once it is over.
        /// </summary>
        internal static string Aggiorna(string porta, Func<Setup, Task<bool>> voce, out int barra)
        {
            Properties.Settings.Default.CommPort = porta;
            using (var setup = new Setup())
            {
                setup.Show();
                Task<bool> lavoro = voce(setup);
                Form finestra = setup.OwnedForms.Single();
                Assert.True(StandIn.PumpUntil(() => lavoro.IsCompleted && finestra.Controls["btnAnnulla"].Text == "Close", 60000));
                string stato = finestra.Controls["lblStato"].Text;
                barra = ((ProgressBar)finestra.Controls["barra"]).Value;
                finestra.Close();
                return stato;
            }
        }

        [Fact]
        public void CpuFirmwareUpdateWritesEveryBlockThroughTheBootloader()
        {
            StandIn.Ui(() =>
            {
                using (var i = StandIn.Start())
                {
                    int barra;
                    Assert.Equal("Update completed." + Environment.NewLine + "CpuFirmwareUpdate: 42 of 42", Aggiorna("USB:" + StandIn.Serial, s => s.AggiornaCpu(Dati("cpu.txt")), out barra));
                    Assert.Equal(100, barra);
                    // The panic restart took the CPU into its bootloader; 32 words from 2048, then 10
                    // from 2112 filled up with FF, went there as two blocks; 0C took it back out.
                    Assert.Equal(1, i.Resets);
                    Assert.Equal(new[] { 2048, 2112 }, i.Boot8Blocks.Keys.OrderBy(k => k));
                    Assert.False(i.Boot8Mode);
                }
                using (var i = StandIn.Start())
                {
                    // 7 words from 2048, then the 10 from 2112: the last pass writes the block at
                    // 2048, whose lines come before lines it does not take, and fills it up with FF.
                    int barra;
                    Assert.Equal("Update completed." + Environment.NewLine + "CpuFirmwareUpdate: 17 of 17", Aggiorna("USB:" + StandIn.Serial, s => s.AggiornaCpu(Dati("cpu-partial.txt")), out barra));
                    Assert.Equal(new[] { 2048, 2112 }, i.Boot8Blocks.Keys.OrderBy(k => k));
                }
            });
        }

        [Fact]
        public void MissingCpuFirmwareFileReportsOpenFileErrorAndTouchesNoPort()
        {
            StandIn.Ui(() =>
            {
                using (var i = StandIn.Start())
                {
                    int barra;
                    Assert.Equal("Update failed." + Environment.NewLine + "CpuFirmwareUpdate: OpenFileError", Aggiorna("USB:" + StandIn.Serial, s => s.AggiornaCpu(Dati("missing.txt")), out barra));
                    Assert.Equal(0, barra);
                    Assert.Equal(0, i.Resets);
                }
            });
        }

        [Fact]
        public void BridgeFirmwareUpdateProgramsVerifiesAndStartsTheProgram()
        {
            StandIn.Ui(() =>
            {
                using (var i = StandIn.Start())
                {
                    int barra;
                    Assert.StartsWith("Update completed.", Aggiorna("IP:" + StandIn.Ip, s => s.AggiornaBridge(Dati("display.hex")), out barra));
                    Assert.Equal(100, barra);
                    // The bridge was reset (13 00), then the bootloader at the instrument's address got
                    // the file (its CRC checked) and started the program.
                    Assert.Equal(1, i.Resets);
                    Assert.Equal(Enumerable.Range(0x10, 16).Select(b => (byte)b).Concat(System.Text.Encoding.ASCII.GetBytes("PR2-VGA")).Concat(new byte[] { 0xFF }), i.Flash32.Take(24));
                    Assert.Equal(1, i.Boot32Jumps);
                }
            });
        }

        [Fact]
        public void HexFileImageSpanAndCrcFollowTheExtendedAddressAndABadLineIsRefused()
        {
            var hex = new CHexManager();
            hex.LoadFile(Dati("display.hex"));
            uint inizio, lunghezza;
            ushort crc;
            hex.VerifyFlash(out inizio, out lunghezza, out crc);
            // Base 1D00: 23 bytes from 9D000000, the span rounded up to 24 bytes; the record at
            // 1FC02FF0 (boot sector) is left out. CRC-16 (0x1021, from 0) of the span.
            Assert.Equal(new uint[] { 0x9D000000, 24 }, new[] { inizio, lunghezza });
            Assert.Equal(0xF528, crc);
            // VerifyFlash1 reads the same file to the same image, span and CRC.
            hex.VerifyFlash1(out inizio, out lunghezza, out crc);
            Assert.Equal(new uint[] { 0x9D000000, 24 }, new[] { inizio, lunghezza });
            Assert.Equal(0xF528, crc);
            Assert.False(new CBootloader32().LoadFile(Dati("display-bad.hex")));
        }
    }
}
