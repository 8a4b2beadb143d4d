using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using PressRight;
using Xunit;
using static PressRight.Tools;

namespace PRsetup2.Tests
{
    /// <summary>
    /// The instrument's UI resources, from the test data (Data/): texts in IT and EN (one line in
    /// an unknown language, one valid only up to release 150) and three small icons.
    /// </summary>
    public class ResourcesTests
    {
        private static readonly string Data = Path.Combine(Path.GetDirectoryName(new Uri(typeof(ResourcesTests).Assembly.CodeBase).LocalPath), "Data");
        private static readonly string Texts = Path.Combine(Data, "Texts.csv");
        private static readonly string Icons = Path.Combine(Data, "Icons.txt");

        private static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "prsetup2-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static string CString(byte[] b, long start)
        {
            return Encoding.UTF8.GetString(b, (int)start, Array.IndexOf(b, (byte)0, (int)start) - (int)start);
        }

        [Fact]
        public void PackFileHasHeaderTablesAndStringsWhereRisorseUiPackSays()
        {
            string pack = Path.Combine(NewFolder(), "Pack.bin");
            new RisorseUiPack(true, 220, new[] { EnumLang.IT, EnumLang.EN }).CreaPack(Texts, Icons, pack);

            byte[] b = File.ReadAllBytes(pack);
            Func<int, uint> u32 = o => BitConverter.ToUInt32(b, o);
            Assert.Equal("PRUI", Encoding.ASCII.GetString(b, 0, 4));
            // Version, header size, flags, 2 languages, 3 texts (index 3 ends at release 150, the
            // XX line is skipped), 3 icons, then the offsets of the tables and of the blob.
            Assert.Equal(new uint[] { 1, 64, 0, 2, 3, 3, 64, 80, 128, 152 }, Enumerable.Range(1, 10).Select(i => u32(i * 4)).ToArray());
            Assert.Equal("IT  ", Encoding.ASCII.GetString(b, 64, 4));
            Assert.Equal("EN  ", Encoding.ASCII.GetString(b, 72, 4));
            // Text k of language l: EP and OP offsets at 80 + (l * 3 + k) * 8, into the blob.
            Assert.Equal("Forza massima", CString(b, 152 + u32(80 + 2 * 8)));
            Assert.Equal("Pressione massima", CString(b, 152 + u32(80 + 2 * 8 + 4)));
            Assert.Equal("Maximum force", CString(b, 152 + u32(80 + 5 * 8 + 4)));
            // Icon 3 (6 x 4, half transparent): offset and size, then "PRIM", size, ARGB8565 pixels.
            long icon = 152 + u32(128 + 2 * 8);
            Assert.Equal(16u + 6 * 4 * 3, u32(128 + 2 * 8 + 4));
            Assert.Equal("PRIM", Encoding.ASCII.GetString(b, (int)icon, 4));
            Assert.Equal(new byte[] { 6, 0, 4, 0, 1 }, b.Skip((int)icon + 4).Take(5).ToArray());
            Assert.InRange(b[icon + 16], 120, 135);
        }

        [Fact]
        public void TextFileIsNormalisedAndSkippedLinesAreDropped()
        {
            string file = Path.Combine(NewFolder(), "Texts.csv");
            File.Copy(Texts, file);
            Tools.SistemaFileRisorse(file);
            Assert.Equal(new[] {
                "0,IT,10000,EPOP,\"Lingua [*L1*]\"", "0,EN,10000,EPOP,\"Language [*L2*]\"", "",
                "1,IT,10000,EPOP,\"Pressa pronta\"", "1,EN,10000,EPOP,\"Press ready\"", "",
                "2,IT,10000,EP,\"Forza massima\"", "", "2,IT,10000,OP,\"Pressione massima\"", "",
                "2,EN,10000,EPOP,\"Maximum force\"", "", "3,EN,150,EPOP,\"Old text\"" }, File.ReadAllLines(file));
        }

        [Fact]
        public void IconsOfAFolderConvertToBitmapsAndTheirList()
        {
            string source = NewFolder(), dest = NewFolder();
            string names = "pr_1_01_prevpage.bmp pr_1_02_nextpage.bmp pr_1_03_back.png pr_1_04_clessidra.bmp pr_1_05_comm.bmp pr_1_06_kMenu.bmp " +
                "pr_1_07_kDot.bmp pr_1_08_kSx.bmp pr_1_09_kDx.bmp pr_1_10_kUp.bmp pr_1_11_kDw.bmp pr_1_12_k0.bmp pr_1_13_k1.bmp pr_1_14_k3.bmp " +
                "pr_1_15_commerror.bmp pr_1_16_kC.bmp pr_2_17_sd.bmp pr_2_18_sderror.bmp pr_2_19_sdwrite.bmp pr_1_20_delete.png pr_1_21_menu.png " +
                "pr_1_22_search.png pr_1_23_cancel.png pr_1_24_delete.bmp pr_1_25_return.bmp pr_1_26_shift_off.bmp pr_1_27_shift_temp.bmp " +
                "pr_1_28_shift_on.bmp pr_1_29_hide_menu.bmp pr_1_30_opt_off.bmp pr_1_31_opt_on.bmp pr_1_32_check_off.bmp pr_1_33_check_on.bmp " +
                "pr_1_34_user.bmp pr_1_35_confirm.bmp pr_1_36_edit.png pr_1_37_menu.png pr_1_38_user_unknow.png";
            foreach (string name in names.Split(' '))
                File.Copy(Path.Combine(Data, name.EndsWith(".png") ? "Icon3.png" : "Icon1.bmp"), Path.Combine(source, name));

            Assert.True(Tools.ConvertiIcone(source, dest, "List.txt"));
            Assert.Equal(Enumerable.Range(1, 38).Select(i => "Icon" + i.ToString("00") + ".bmp"), File.ReadAllLines(Path.Combine(dest, "List.txt")));
            Assert.Equal("BM", Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(dest, "Icon03.bmp")), 0, 2));
            using (var icon = new Bitmap(Path.Combine(dest, "Icon03.bmp")))
                Assert.Equal(new Size(6, 4), icon.Size);
        }

        [Fact]
        public async System.Threading.Tasks.Task FourLanguageImageBuildsTwiceAndGoesToTheInstrument()
        {
            // A culture whose short date is not the Italian one: year first.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("ja-JP");
            DateTime ora = DateTime.Now;
            string image = Path.Combine(NewFolder(), "All_data.bin");
            using (var i = StandIn.Start())
            {
                var instrument = new PressRightTools();
                Assert.True(instrument.ApriComunicazioneConNome("IP:" + StandIn.Ip));
                Assert.Equal(ErrorType.NoError, await WriteResourcesAsync(Texts, Icons, instrument, EnumLang.IT, EnumLang.EN, EnumLang.UNKNOW, EnumLang.UNKNOW, image));
                Assert.Equal(ErrorType.NoError, await WriteResourcesAsync(Texts, Icons, instrument, EnumLang.IT, EnumLang.EN, EnumLang.UNKNOW, EnumLang.UNKNOW, image));

                byte[] b = File.ReadAllBytes(image);
                // The date (day, month, low byte of the year), the units table (34 slots of 3 from
                // 1537), and the checksum of 10..1535 at 8, high byte first.
                Assert.Equal(new[] { (byte)ora.Day, (byte)ora.Month, (byte)ora.Year }, b.Skip(11).Take(3).ToArray());
                Assert.Equal(34, b[1536]);
                Assert.Equal("kN ", Encoding.ASCII.GetString(b, 1546, 3));
                Assert.Equal(b.Skip(10).Take(1526).Sum(x => (int)x) & 0xFFFF, b[8] << 8 | b[9]);
                // L1 (IT, 4 texts) after the configuration, at 1792: records of 104 bytes from 1795,
                // text, medium pointer, index; its medium texts from 3824 in slots of 21. L2 (EN,
                // 4 texts) at 4352.
                Assert.Equal(new byte[] { 29, 0, 4 }, b.Skip(1792).Take(3).ToArray());
                Assert.Equal("Lingua [*L1*]", CString(b, 1795));
                Assert.Equal("Pressa pronta", CString(b, 1795 + 104));
                Assert.Equal(new byte[] { 0x05, 0x0F, 1, 0 }, b.Skip(1795 + 104 + 100).Take(4).ToArray());
                Assert.Equal("Lingua [*L1*]", CString(b, 3824));
                Assert.Equal(new byte[] { 29, 0, 4 }, b.Skip(4352).Take(3).ToArray());
                Assert.Equal("Old text", CString(b, 4355 + 3 * 104));
                // Total size (1024 + the configuration), then the configuration copy's length.
                Assert.Equal(new byte[] { 0x0B, 0x00 }, b.Skip(0xA1).Take(2).ToArray());
                Assert.Equal(new byte[] { 0x07, 0x00 }, b.Skip(12032).Take(2).ToArray());

                // The configuration goes back with the first client address and the slot set, and
                // L1 after it.
                Assert.Equal(ErrorType.NoError, await WriteConfigurazione(instrument));
                Assert.Equal("PR STAND-IN", i.DeviceName);
                Assert.Equal(new byte[] { 254, 1, 5, 10 }, i.Nvram.Skip(0x246 - 16).Take(4).ToArray());
                Assert.Equal(2, i.Nvram[0x246]);
                Assert.Equal("Lingua [*L1*]", CString(i.Nvram, 1795));
                Assert.Equal("Pressione massima", CString(i.Nvram, 1795 + 3 * 104));
                instrument.ChiudiComunicazione();
            }
            Thread.CurrentThread.CurrentCulture = culture;
        }

        [Theory]
        [InlineData("USB:" + StandIn.Serial, false)]
        [InlineData("IP:" + StandIn.Ip, true)]
        public async System.Threading.Tasks.Task TextsAndIconsWrittenToTheInstrumentReadBack(string port, bool textsToBridge)
        {
            using (var i = StandIn.Start())
            {
                var instrument = new PressRightTools();
                Assert.True(await new Tools().WriteResourcesAsync2(port, instrument, Texts, Icons, EnumLang.IT, EnumLang.EN, EnumLang.UNKNOW, EnumLang.UNKNOW,
                    textsToBridge, true, null, null, CancellationToken.None));

                // The display holds the 3 icons; the texts (0..2 a language, the EP ones for this
                // electric press) are on the display or the bridge.
                Assert.Equal(3, i.DisplayFlash[0]);
                Assert.True(instrument.ApriComunicazione(port));
                string text;
                Assert.True(instrument.ReadTextFromDisplayFlash(5, out text));
                Assert.Equal(textsToBridge ? "" : "Maximum force", text);
                Assert.True(instrument.ReadTextFromDisplayFlash(2, out text));
                Assert.Equal(textsToBridge ? "" : "Forza massima", text);
                Assert.Equal(textsToBridge, Encoding.ASCII.GetString(i.BridgeFlash, 0, 4096).Contains("Maximum force\0"));
                instrument.ChiudiComunicazione();
            }
        }

        [Theory]
        [InlineData(PressRightTools.ResorcesLocation.Display)]
        [InlineData(PressRightTools.ResorcesLocation.Bridge)]
        public void AChunkThatCannotBeWrittenFailsTheWrite(PressRightTools.ResorcesLocation destination)
        {
            // A worn cell in the third of five 12-byte chunks: the later chunks are written.
            using (StandIn.Start(i => i.WornFlashCell = 30))
            {
                var instrument = new PressRightTools();
                Assert.True(instrument.ApriComunicazione("IP:" + StandIn.Ip));
                Assert.False(instrument.WriteResources(destination, 0, new string[0], new[] { "Forza massima", "Pressione massima", "Maximum force" }, null, null));
                instrument.ChiudiComunicazione();
            }
        }
    }
}
