using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace PressRight
{
    public partial class Tools
    {
        // Language tags found in the texts ("[L1]", "[L2]") and their lengths, per language
        // and tag; WriteResourcesAsync fills the missing ones with defaults.
        public static string TagCode1 = "", TagCode2 = "", TagCode3 = "", TagCode4 = "";
        public static string TagCode5 = "", TagCode6 = "", TagCode7 = "", TagCode8 = "";
        public static int ddL1, ddL2, ddL3, ddL4, ddL5, ddL6, ddL7, ddL8;

        /// <summary>
        /// Records that the text of index textIndex holds, at charIndex, a character the
        /// instrument can't show.
        /// </summary>
        private static void ConvertError(int charIndex, int textIndex)
        {
            Debug.Print("Carattere non ammesso: testo " + textIndex + ", posizione " + charIndex);
            Error = ErrorType.ResourcesCharWrong;
            IndexError = textIndex;
        }

        /// <summary>
        /// A unit name in its 3-byte slot, space padded and in the instrument's characters, as
        /// Tools2.ScriviUMInBuffer does.
        /// </summary>
        private static void ScriviUMInBuffer(long addr, string UM, PressRightTools Strumento)
        {
            byte[] bytes = Strumento.EncodeStringAsNullTerminated(UM.PadRight(3));
            for (int i = 0; i < bytes.Length; i++) Scrivi1byte(addr + i, bytes[i]);
        }

        /// <summary>
        /// Opens commPort and writes the texts of L1..L4 and the icons through
        /// PressRightTools.WriteResources: the icons to the display, the texts to the bridge or
        /// else to the display. Each language gives one text per index 0..highest index, the last
        /// line that fits the instrument's type and release (empty when none), language after
        /// language; memType holds the four languages, a nibble each from L1.
        /// </summary>
        private static bool WriteResources(string commPort, string FileText, string FileIcons, PressRightTools instrument,
            EnumLang L1, EnumLang L2, EnumLang L3, EnumLang L4, bool sendTextsToBridge, bool sendIconsToDisplay,
            PRsetup2.IStepReporter<PRsetup2.Info> status, IProgress<float> progress, System.Threading.CancellationToken token)
        {
            status?.Report(PRsetup2.Info.FileLoading);
            List<TextData> Text = ReadTextFile(FileText);
            string[] icons = ReadIconsList(FileIcons).Where(i => i.FileName != "")
                .Select(i => Path.Combine(Path.GetDirectoryName(FileIcons), i.FileName)).ToArray();
            status?.Report(PRsetup2.Info.FileLoaded);

            status?.Report(PRsetup2.Info.TryConnectCpu);
            if (!instrument.ApriComunicazioneConNome(commPort))
            {
                status?.Report(PRsetup2.Info.NoInstrumentComm);
                return false;
            }
            try
            {
                EnumLang[] lingue = { L1, L2, L3, L4 };
                TypeInstrument tipo = instrument.PressaElettrica ? TypeInstrument.EP : TypeInstrument.OP;
                List<TextData> validi = Text.Where(t => (t.Type == TypeInstrument.EPOP || t.Type == tipo) && t.MaxVer >= instrument.Release).ToList();
                int numText = validi.Count == 0 ? 0 : validi.Max(t => t.Index) + 1;
                string[] testi = new string[lingue.Length * numText];
                for (int l = 0; l < lingue.Length; l++)
                    for (int k = 0; k < numText; k++)
                        testi[l * numText + k] = validi.LastOrDefault(t => t.Lang == lingue[l] && t.Index == k).Text ?? "";
                ushort memType = (ushort)((int)L1 | (int)L2 << 4 | (int)L3 << 8 | (int)L4 << 12);
                string[] nessuno = new string[0];

                status?.Report(PRsetup2.Info.MemoryWriting);
                bool ret = true;
                if (sendIconsToDisplay || !sendTextsToBridge)
                    ret = instrument.WriteResources(PressRightTools.ResorcesLocation.Display, memType, sendIconsToDisplay ? icons : nessuno, sendTextsToBridge ? nessuno : testi, progress, token);
                if (ret && sendTextsToBridge)
                    ret = instrument.WriteResources(PressRightTools.ResorcesLocation.Bridge, memType, nessuno, testi, progress, token);
                if (ret) status?.Report(PRsetup2.Info.UpdateCompleted);
                return ret;
            }
            finally
            {
                instrument.ChiudiComunicazione();
            }
        }
    }
}
