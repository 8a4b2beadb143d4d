using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PRsetup;
using Xunit;

namespace PRsetup2.Tests
{
    public class ChipTests
    {
        static string Dati(string nome) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", nome);

        [Theory]
        [InlineData("")]
        // An empty last line holds no field: it reaches no word.
        [InlineData("\r\n")]
        public void UpdateOfAChipInUpdateModeWritesTheProgram(string fine)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, File.ReadAllText(Dati("CylChip.txt")) + fine);
            StandIn.Ui(() =>
            {
                // The chip already runs its bootloader (protocol bit 7): no password is asked.
                using (var instrument = StandIn.Start(i => i.ChipUpdateMode = true))
                {
                    var interop = new CylChipInterop(new CylChip());
                    int totale = 0, trasferiti = 0;
                    bool? eseguito = null;
                    interop.StartTransfer += size => totale = size;
                    interop.UpdateTransfer += (int t, ref bool annulla) => trasferiti = t;
                    interop.EndTransfer += esito => eseguito = esito;
                    using (var chiudi = new Timer { Interval = 200 })
                    {
                        // The code ends with its own modal message box: close it.
                        chiudi.Tick += (s, e) => Application.OpenForms.Cast<Form>().ToList().ForEach(f => f.Close());
                        chiudi.Start();
                        Assert.True(interop.ScriviFirmwareCPU("USB:" + StandIn.Serial, file));
                    }
                    Assert.True(eseguito);
                    Assert.True(totale > 0);
                    Assert.Equal(totale, trasferiti);
                    // Words 512..551 hold the file's words (low k·6, high 255 − k); the rest of the
                    // last 16-word block is FF, and the line below the bootloader's end is dropped.
                    for (int k = 0; k < 40; k++)
                        Assert.Equal(new[] { (byte)(k * 6), (byte)(255 - k) }, instrument.ChipFlash.Skip(1024 + 2 * k).Take(2));
                    Assert.All(instrument.ChipFlash.Skip(1104).Take(16).Concat(instrument.ChipFlash.Take(1024)), b => Assert.Equal(0xFF, b));
                }
            });
            File.Delete(file);
        }

        [Fact]
        public void ProgramStartingInsideABlockLandsOnItsOwnWords()
        {
            using (var instrument = StandIn.Start(i => i.ChipUpdateMode = true))
            {
                var chip = new CylChip();
                Assert.True(chip.ApriComunicazione("IP:" + StandIn.Ip));
                Assert.True(chip.ReadRelease());
                byte[] programma = Enumerable.Range(1, 40).Select(b => (byte)b).ToArray();
                Assert.True(chip.WriteProgram(programma, 515, 20));
                chip.ChiudiComunicazione();
                // Words 515..534 hold the 20 words; the rest of the blocks at 512 and 528 is FF.
                Assert.Equal(programma, instrument.ChipFlash.Skip(1030).Take(40));
                Assert.All(instrument.ChipFlash.Skip(1024).Take(6).Concat(instrument.ChipFlash.Skip(1070).Take(18)), b => Assert.Equal(0xFF, b));
            }
        }

        [Fact]
        public void ReadsReleaseAndTemperature()
        {
            using (StandIn.Start(i => i.ChipTemperature = 31.5))
            {
                var chip = new CylChip();
                Assert.True(chip.ApriComunicazione("IP:" + StandIn.Ip));
                Assert.True(chip.ReadRelease());
                Assert.Equal(1, chip.CylChipRelease);
                Assert.True(chip.ReadTemperature(out float temperatura));
                Assert.Equal(31.5f, temperatura);
                chip.ChiudiComunicazione();
            }
        }
    }
}
