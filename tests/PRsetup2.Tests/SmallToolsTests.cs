/*
 * Checks the small tools, each test independent of the others and reading its fixture files from
 * the Data folder through Dati. Lubrication hours are computed from two numbers and rejected with
 * an exact message outside the supported diameters. A Latin and a Cyrillic C font are merged and
 * the result is parsed back to compare glyphs and pointer tables, and a font list XML is filtered
 * into Cyrillic entries. Job and curve binary headers are decoded from offset 0. The settings test
 * runs on the shared UI thread through StandIn.Ui, with the configuration folder redirected and
 * restored around it.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using BeldeBex;
using PressRightLib;
using Xunit;

namespace PRsetup2.Tests
{
    /// <summary>
    /// The small tools of the Tools menu, on the files in Data/.
    /// </summary>
    public class SmallToolsTests
    {
        /// <summary>
        /// Resolved against the application base directory, so the Data files must be copied next
        /// to the test assembly.
        /// </summary>
        static string Dati(string nome) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", nome);

        [Fact]
        public void LubricationInterval()
        {
            // The third argument makes xUnit round both values to one decimal before comparing, so
            // 681.46 would also pass.
            Assert.Equal(681.5, LubricationHelper.CalcolaOreLubrificazione(1000, 50), 1);
        }

        [Fact]
        public void DiameterOutsideTheTableGivesTheMessage()
        {
            // The exact message text is asserted, so rewording it in LubricationHelper breaks this
            // test.
            var ex = Assert.Throws<ArgumentException>(() => LubricationHelper.CalcolaOreLubrificazione(1000, 55));
            Assert.Equal("Diametro non gestito in questa funzione.", ex.Message);
        }

        [Fact]
        public void MergesTheCyrillicGlyphsIntoTheLatinFont()
        {
            string[] linee = new FontFuse(Dati("latin.c"), Dati("cyrillic.c")).UnisciFont();
            // The character map comes from a PressRightBasic that never opens a port: its
            // finalizer must not bring the program down.
            GC.Collect();
            GC.WaitForPendingFinalizers();

            string[] cirillico = File.ReadAllLines(Dati("cyrillic.c"));
            // The start index handed to FontC is the line just before the " * TTF Font File
            // Structure" marker, found separately in each file.
            var fuso = new FontC(linee, Array.FindIndex(linee, l => l.Contains(" * TTF Font File Structure")) - 1);
            var cir = new FontC(cirillico, Array.FindIndex(cirillico, l => l.Contains(" * TTF Font File Structure")) - 1);
            // Merged glyph 0 is a fixed three-line glyph; glyphs 1 and 2 must equal the Cyrillic
            // file's glyphs 0 and 1.
            Assert.Equal(new[] { "    0x55,", "    0xAA,", "    0x55," }, fuso.carattere[0].lineaC);
            Assert.Equal(cir.carattere[0].lineaC, fuso.carattere[1].lineaC);
            Assert.Equal(cir.carattere[1].lineaC, fuso.carattere[2].lineaC);
            Assert.Equal(new[] { 4, 5, 5 }, fuso.puntatori.Select(p => p.Width));
            Assert.Equal(new[] { 20, 23, 29 }, fuso.puntatori.Select(p => p.offset));
            Assert.Equal("/* Display fonts */", linee[0]);
        }

        [Fact]
        public void MakesTheCyrillicFontList()
        {
            string cirillici = Path.GetTempFileName();
            try
            {
                // Output goes to a temporary file that the finally block deletes even when an
                // assertion fails.
                new FontListGenerator().CreaXmlPerCirillici(Dati("fontlist.xml"), cirillici);
                var fonts = XDocument.Load(cirillici).Descendants("Font_File_Resource").ToList();
                Assert.Equal(new[] { "Font0", "Font1" }, fonts.Select(f => (string)f.Element("name")));
                // Every font element must carry the same bounds, 1025 to 1105.
                Assert.All(fonts, f => Assert.Equal("1025", (string)f.Element("first_character")));
                Assert.All(fonts, f => Assert.Equal("1105", (string)f.Element("last_character")));
            }
            finally
            {
                File.Delete(cirillici);
            }
        }

        [Fact]
        public void ReadsTheJobAndCurveFileHeaders()
        {
            var lavoro = new JobBinaryFileInfo(File.ReadAllBytes(Dati("job.bin")), 0);
            Assert.Equal(43, lavoro.Size);
            Assert.Equal("PRESS 7", lavoro.DeviceName);
            Assert.Equal(new DateTime(2024, 5, 17, 10, 30, 0), lavoro.FileDate);
            Assert.Equal(8, lavoro.basicInfo.MaxNumOfPhases);

            var curva = new CurveBinaryFileInfo(File.ReadAllBytes(Dati("curve.bin")), 0);
            Assert.Equal(75, curva.Size);
            Assert.Equal("PRESS 7", curva.DeviceName);
            Assert.Equal("JOB A", curva.JobName);
            Assert.Equal("SN0042", curva.Serialnumber);
            Assert.Equal(3, curva.FaseSingola);
            Assert.Equal(0x1F, curva.maskFasiAbilitate);

            // A phase header after the curve header: phase 2, 3 repetitions, head 16, 1 channel,
            // 1000 Hz, 250 ms; 9 bytes.
            byte[] file = File.ReadAllBytes(Dati("curve.bin"));
            // Written at curva.Size (75), right after the curve header; 0xE8,3 and 250,0 are
            // little-endian 1000 and 250, and the decoded size must be 9, the bytes written.
            new byte[] { 2, 3, 16, 0, 1, 0xE8, 3, 250, 0 }.CopyTo(file, curva.Size);
            InfoSingolaCurva fase = curva.ReadInfoFaseCurveFromFile(file, curva.Size);
            Assert.Equal(new[] { 2, 3, 16, 1, 1000, 250, 9 }, new[] { fase.phaseNumber, fase.repetitionsCount, fase.DimCurveHead, fase.numMaxCanaliOn, fase.freqAcquire, fase.timeAcquire, fase.size });
        }

        [Fact]
        public void SettingsFileSurvivesARestart()
        {
            StandIn.Ui(() =>
            {
                // Mono puts %APPDATA% in XDG_CONFIG_HOME: a folder of the test's own, not the user's.
                string prima = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
                string cartella = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", cartella);
                // The finally block restores the earlier value, null included, so later tests see
                // the environment unchanged.
                try
                {
                    var config = Config.Load();
                    config.RecentFiles.Add(Dati("job.bin"));
                    config.Devices["PRESS 7"] = "IP:" + StandIn.Ip;
                    config.Save();
                    // The window is shown and closed between saving and reloading, so its open and
                    // close must leave the saved recent files and devices intact.
                    using (var window = new Setup())
                    {
                        window.Show();
                        window.Close();
                    }
                    Assert.True(File.Exists(Path.Combine(cartella, "Lanvotro", "ImpostazioniComuni", "config.xml")));
                    var letto = Config.Load();
                    Assert.Equal(new[] { Dati("job.bin") }, letto.RecentFiles);
                    Assert.Equal("IP:" + StandIn.Ip, letto.Devices["PRESS 7"]);
                }
                finally
                {
                    Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", prima);
                    if (Directory.Exists(cartella))
                        Directory.Delete(cartella, true);
                }
            });
        }
    }
}
