/*
 * Converts resource texts and icons for an instrument display, builds a binary resource image from
 * them, and writes configuration blocks back to the instrument. Text files hold lines such as
 * `index,LANG,maxver,TYPE,"text"`: ReadTextFile parses them into TextData, WriteTextFile writes
 * them back, and CorreggiVersioniPrecedenti rebuilds older "index "text"" dictionaries into
 * versioned entries for each instrument type. WriteResourcesAsync fills the shared static memory
 * buffer with a units table, four language tables, a timestamp, the tag lengths, a configuration
 * copy, a total size and a checksum, then saves the whole buffer to disk. WriteConfigurazione
 * reads the configuration through the instrument, patches fixed bytes in the same buffer and sends
 * it back in 128-byte blocks. Because memory is shared, the order of these calls decides what each
 * one reads and writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Diagnostics;
using static DaldeTro.BasicFunctions;
using JalriNo;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Resources;
using System.Drawing;
using System.Drawing.Imaging;
using static PRsetup2.Setup;

namespace PressRight
{
    public partial class Tools
    {
        /// <summary>
        /// UNKNOW is what ReadTextFile assigns to a code it does not recognise, and lines left at
        /// UNKNOW are not kept.
        /// </summary>
        public enum EnumLang { IT, EN, FR, ES, DE, RU, UNKNOW };
        /// <summary>
        /// EPOP marks an entry valid for both instrument types; ReadTextFile maps both "EPOP" and
        /// "OPEP" to it, and UNKNOW entries are dropped the same way as unknown languages.
        /// </summary>
        public enum TypeInstrument { EPOP, EP, OP, UNKNOW };

        /// <summary>
        /// Upper version bound used as "every version" when an entry is created with MaxVer =
        /// VALMAX.
        /// </summary>
        private const int VALMAX = 10000;

        /// <summary>
        /// One 524288-byte (512 KiB) image shared by every method here; WriteResourcesAsync zeroes
        /// it first and saves all of it, and WriteConfigurazione sends part of whatever it holds at
        /// that moment.
        /// </summary>
        internal static byte[] memory = new byte[524288];
        /// <summary>
        /// Taken from SizeOfConfig once, when the type is initialised; WriteResourcesAsync stores
        /// it high byte first at ConfigPtr and uses it as the length of the configuration copy.
        /// </summary>
        private static uint ConfigSize = SizeOfConfig;

        public enum ErrorType { NoError, InstrumentVer, GenericComm, DisplayComm, DisplayVer, BridgeResourcesNotSupported, PreviousFirmware, FirmDisplayOlder, FirmDisplayNewer, CharNonAllowed, Communication, ResourcesFileWrong, ResourcesCharWrong, Duplicate, Cancellated };
        /// <summary>
        /// In the code shown, these four are set only by ReadAllLines when an index repeats, and
        /// nothing clears them afterwards, so they keep the last duplicate found.
        /// </summary>
        public static ErrorType Error { get; private set; }
        public static int IndexError { get; private set; }
        public static string TextError { get; private set; }
        public static string FileError { get; private set; }

        /// <summary>
        /// One display text. Its valid versions run from MinVer to MaxVer, but only MaxVer is
        /// written to and read from text files, and ReadTextFile always sets MinVer to 0.
        /// </summary>
        public struct TextData
        {
            public int Index;
            public string Text;
            public EnumLang Lang;
            public int MinVer;
            public int MaxVer;
            public TypeInstrument Type;
        }

        public struct IconData
        {
            public string FileName;
        }

        /// <summary>
        /// Normalises a resource file in place by parsing it and rewriting what was parsed, so
        /// commented, malformed or unknown-language and unknown-type lines are gone afterwards and
        /// groups are separated by blank lines.
        /// </summary>
        public static void SistemaFileRisorse(string FileName)
        {
            List<TextData> NewText = ReadTextFile(FileName);
            WriteTextFile(FileName, NewText);
        }

        /// <summary>
        /// Converts a fixed set of 38 source images, a mix of .bmp and .png, into Icon01.bmp to
        /// Icon38.bmp in FolderNewFile, then writes their names one per line to FileName there. If
        /// any source is missing, the Bitmap constructor throws before the list is written;
        /// otherwise the result is true.
        /// </summary>
        public static bool ConvertiIcone(string FolderBitmaps, string FolderNewFile, string FileName)
        {
            string destFile = Path.Combine(FolderNewFile, FileName);
            List<string> Lista = new List<string>();
            
            Lista.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_01_prevpage.bmp"), FolderNewFile, "Icon01"));
            Lista.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_02_nextpage.bmp"), FolderNewFile, "Icon02"));
            Lista.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_03_back.png"), FolderNewFile, "Icon03"));
            Lista.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_04_clessidra.bmp"), FolderNewFile, "Icon04"));
            Lista.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_05_comm.bmp"), FolderNewFile, "Icon05"));
            Lista.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_06_kMenu.bmp"), FolderNewFile, "Icon06"));
            Lista.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_07_kDot.bmp"), FolderNewFile, "Icon07"));
            Lista.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_08_kSx.bmp"), FolderNewFile, "Icon08"));
            Lista.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_09_kDx.bmp"), FolderNewFile, "Icon09"));
            Lista.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_10_kUp.bmp"), FolderNewFile, "Icon10"));
            Lista.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_11_kDw.bmp"), FolderNewFile, "Icon11"));
            Lista.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_12_k0.bmp"), FolderNewFile, "Icon12"));
            Lista.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_13_k1.bmp"), FolderNewFile, "Icon13"));
            Lista.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_14_k3.bmp"), FolderNewFile, "Icon14"));
            Lista.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_15_commerror.bmp"), FolderNewFile, "Icon15"));
            Lista.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_16_kC.bmp"), FolderNewFile, "Icon16"));
            Lista.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_2_17_sd.bmp"), FolderNewFile, "Icon17"));
            Lista.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_2_18_sderror.bmp"), FolderNewFile, "Icon18"));
            Lista.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_2_19_sdwrite.bmp"), FolderNewFile, "Icon19"));
            Lista.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_20_delete.png"), FolderNewFile, "Icon20"));
            Lista.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_21_menu.png"), FolderNewFile, "Icon21"));
            Lista.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_22_search.png"), FolderNewFile, "Icon22"));
            Lista.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_23_cancel.png"), FolderNewFile, "Icon23"));
            Lista.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_24_delete.bmp"), FolderNewFile, "Icon24"));
            Lista.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_25_return.bmp"), FolderNewFile, "Icon25"));
            Lista.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_26_shift_off.bmp"), FolderNewFile, "Icon26"));
            Lista.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_27_shift_temp.bmp"), FolderNewFile, "Icon27"));
            Lista.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_28_shift_on.bmp"), FolderNewFile, "Icon28"));
            Lista.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_29_hide_menu.bmp"), FolderNewFile, "Icon29"));
            Lista.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_30_opt_off.bmp"), FolderNewFile, "Icon30"));
            Lista.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_31_opt_on.bmp"), FolderNewFile, "Icon31"));
            Lista.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_32_check_off.bmp"), FolderNewFile, "Icon32"));
            Lista.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_33_check_on.bmp"), FolderNewFile, "Icon33"));
            Lista.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_34_user.bmp"), FolderNewFile, "Icon34"));
            Lista.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_35_confirm.bmp"), FolderNewFile, "Icon35"));
            Lista.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_36_edit.png"), FolderNewFile, "Icon36"));
            Lista.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_37_menu.png"), FolderNewFile, "Icon37"));
            Lista.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_38_user_unknow.png"), FolderNewFile, "Icon38"));
            // Line n of the list holds IconNN.bmp, in call order, and an existing list file is
            // overwritten.
            File.WriteAllLines(destFile, Lista.ToArray());
            return true;
        }

        /// <summary>
        /// Loads one image and saves it as a BMP named IconName.bmp in DestFolder, replacing any
        /// file with that name. The returned value is only the file name, without a folder, so the
        /// list holds names relative to the destination folder.
        /// </summary>
        private static string ConvertIcon(string Source, string DestFolder, string IconName)
        {
            Bitmap newBitmap;
            string extension = Path.GetExtension(Source);

            // An .ico file is opened through Icon at 32x32 and turned into a bitmap, while every
            // other extension is decoded straight by Bitmap.
            if (extension.Equals(".ico", StringComparison.OrdinalIgnoreCase))
            {
                Icon icon = new Icon(Source, 32, 32);
                Image img = Image.FromFile(Source);
                newBitmap = icon.ToBitmap();

            }
            else
            {
                newBitmap = new Bitmap(Source);
            }
            // The format is always BMP whatever the source format was, and the bitmap is disposed
            // right after saving so its source file is released.
            newBitmap.Save(Path.Combine(DestFolder, IconName+ ".bmp"), ImageFormat.Bmp);
            newBitmap.Dispose();
            return IconName + ".bmp";
        }

        /// <summary>
        /// Reads the older format, where each line is an integer key followed by quoted text. Keys
        /// may be negative, and CorreggiVersioniPrecedenti uses them as extra alternative texts.
        /// For example, `\t-101 "Hello"` becomes `-101 "Hello"`, pos1 is 5, "-101 " parses as -101
        /// because int.TryParse allows surrounding spaces, and the value is Hello.
        /// </summary>
        private static Dictionary<int, string> ReadAllLines(string FileName)
        {
            // The file is decoded as UTF-7, where '+' opens an encoded run, so a literal plus sign
            // must appear as "+-".
            string[] lines = File.ReadAllLines(FileName, System.Text.Encoding.UTF7);
            Dictionary<int, string> Text = new Dictionary<int, string>();
            for (int i = 0; i < lines.Count(); i++)
            {
                // Tabs become spaces across the whole line, including inside the quoted text.
                lines[i] = lines[i].Replace('\t', ' ');
                lines[i] = lines[i].TrimStart();
                
                int index;
                string val;
                int pos1 = lines[i].IndexOf('\"');
                int pos2 = lines[i].LastIndexOf('\"');
                // The text runs from the first quote to the last, so inner quotes stay in the
                // value. Lines with fewer than two quotes, or with a prefix that is not a number,
                // are skipped silently.
                if (pos1 >= 0 && pos2 > pos1)
                {
                    val = lines[i].Substring(0, pos1);
                    if (int.TryParse(val, out index))
                    {
                        val = lines[i].Substring(pos1 + 1, pos2 - pos1 - 1);
                        // The Error fields are filled before Add, so when Add throws on the
                        // repeated key they already name the file, the key and the text.
                        if (Text.ContainsKey(index))
                        {
                            Error = ErrorType.Duplicate;
                            FileError = FileName;
                            TextError = val;
                            IndexError = index;
                        }
                        Text.Add(index, val);
                    }
                }
            }
            return Text;
        }

        private static List<TextData> AggiungiNuoveVoci(List<TextData> Elenco)
        {
            TextData temp;
            temp.Lang = EnumLang.IT;
            temp.MinVer = 189;
            temp.MinVer = VALMAX;
            temp.Type = TypeInstrument.EPOP;
            
            temp.Text = "Utilizza il tasto +/- per sommare o sottrarre due valori";
            
            return Elenco;
        }
        
        /// <summary>
        /// Turns one language's old dictionary into TextData. Every non-negative key becomes an
        /// EPOP entry for versions 0 to VALMAX, and negative keys only supply texts for the calls
        /// below. Each VecchioTipo[...] lookup throws KeyNotFoundException if the key is missing,
        /// so the old file must contain every key referenced here. All lookups read the unchanged
        /// dictionary, so the order of the calls matters only through the list changes they make.
        /// </summary>
        private static List<TextData> CorreggiVersioniPrecedenti(Dictionary<int, string> VecchioTipo, EnumLang Lang)
        {
            TextData temp;

            List<TextData> Nuovo = new List<TextData>();
            foreach (KeyValuePair<int, string> item in VecchioTipo)
            {
                if (item.Key < 0) continue;
                temp.Lang = Lang;
                temp.MinVer = 0;
                temp.MaxVer = VALMAX;
                temp.Index = item.Key;
                temp.Type = TypeInstrument.EPOP;
                temp.Text = item.Value;
                Nuovo.Add(temp);
            }
            // Each call retags every existing entry of the index as EP and adds an OP entry with
            // the old text. This is why the later AddOldText calls that pass OP or EP still find
            // entries to split: 564, 573 and 574 are EP by then.
            AddTypeOP(Nuovo, 555, VecchioTipo[-101], Lang);
            AddTypeOP(Nuovo, 548, VecchioTipo[-98], Lang);
            AddTypeOP(Nuovo, 562, VecchioTipo[-97], Lang);
            AddTypeOP(Nuovo, 563, VecchioTipo[-96], Lang);
            AddTypeOP(Nuovo, 577, VecchioTipo[-95], Lang);
            AddTypeOP(Nuovo, 576, VecchioTipo[-94], Lang);
            AddTypeOP(Nuovo, 575, VecchioTipo[-93], Lang);
            AddTypeOP(Nuovo, 571, VecchioTipo[-89], Lang);
            AddTypeOP(Nuovo, 174, VecchioTipo[-88], Lang);
            AddTypeOP(Nuovo, 542, VecchioTipo[-87], Lang);
            AddTypeOP(Nuovo, 541, VecchioTipo[-86], Lang);
            AddTypeOP(Nuovo, 536, VecchioTipo[-85], Lang);
            AddTypeOP(Nuovo, 519, VecchioTipo[-84], Lang);
            AddTypeOP(Nuovo, 533, VecchioTipo[-82], Lang);
            AddTypeOP(Nuovo, 522, VecchioTipo[-79], Lang);
            AddTypeOP(Nuovo, 529, VecchioTipo[-78], Lang);
            AddTypeOP(Nuovo, 539, VecchioTipo[-100], Lang);
            AddTypeOP(Nuovo, 544, VecchioTipo[-83], Lang);
            AddTypeOP(Nuovo, 518, VecchioTipo[-76], Lang);
            AddTypeOP(Nuovo, 535, VecchioTipo[535], Lang);
            AddTypeOP(Nuovo, 530, VecchioTipo[530], Lang);
            AddTypeOP(Nuovo, 531, VecchioTipo[531], Lang);
            AddTypeOP(Nuovo, 564, VecchioTipo[-105], Lang);
            AddTypeOP(Nuovo, 574, VecchioTipo[-92], Lang);
            AddTypeOP(Nuovo, 573, VecchioTipo[-91], Lang);
            
            AddOldText(Nuovo, 535, 117, VecchioTipo[-83], Lang, TypeInstrument.OP);
            AddOldText(Nuovo, 544, 117, VecchioTipo[-77], Lang, TypeInstrument.OP);
            AddOldText(Nuovo, 530, 181, VecchioTipo[-81], Lang, TypeInstrument.OP);
            AddOldText(Nuovo, 531, 181, VecchioTipo[-80], Lang, TypeInstrument.OP);
            AddOldText(Nuovo, 526, 117, VecchioTipo[-104], Lang);
            AddOldText(Nuovo, 527, 117, VecchioTipo[-103], Lang);
            AddOldText(Nuovo, 564, 999, VecchioTipo[-100], Lang, TypeInstrument.EP);
            AddOldText(Nuovo, 573, 999, VecchioTipo[-100], Lang, TypeInstrument.EP);
            AddOldText(Nuovo, 574, 999, VecchioTipo[-100], Lang, TypeInstrument.EP);

            // With the default EPOP type, index 317 keeps its own text from version 147 onward,
            // and up to version 146 it shows the text that old key 319 held; 318 to 322 follow the
            // same two-key shift.
            AddOldText(Nuovo, 317, 146, VecchioTipo[319], Lang);
            AddOldText(Nuovo, 318, 146, VecchioTipo[320], Lang);
            AddOldText(Nuovo, 319, 146, VecchioTipo[321], Lang);
            AddOldText(Nuovo, 320, 146, VecchioTipo[322], Lang);
            AddOldText(Nuovo, 321, 146, VecchioTipo[323], Lang);
            AddOldText(Nuovo, 322, 146, VecchioTipo[324], Lang);

            AddOldText(Nuovo, 598, 148, VecchioTipo[-110], Lang);
            AddOldText(Nuovo, 599, 148, VecchioTipo[-109], Lang);

            AddOldText(Nuovo, 257, 177, VecchioTipo[454], Lang);
            AddOldText(Nuovo, 258, 177, VecchioTipo[455], Lang);

            AddOldText(Nuovo, 175, 181, VecchioTipo[-113], Lang);
            AddOldText(Nuovo, 176, 181, VecchioTipo[-112], Lang);
            AddOldText(Nuovo, 177, 181, VecchioTipo[-111], Lang);

            AddOldText(Nuovo, 219, 181, VecchioTipo[-114], Lang);
            AddOldText(Nuovo, 224, 181, VecchioTipo[-115], Lang);
            AddOldText(Nuovo, 131, 181, VecchioTipo[-116], Lang);
            AddOldText(Nuovo, 130, 181, VecchioTipo[-117], Lang);
            AddOldText(Nuovo, 181, 181, VecchioTipo[-118], Lang);
            AddOldText(Nuovo, 402, 181, VecchioTipo[-120], Lang);
            AddOldText(Nuovo, 401, 181, VecchioTipo[-121], Lang);
            AddOldText(Nuovo, 400, 181, VecchioTipo[-122], Lang);
            AddOldText(Nuovo, 412, 181, VecchioTipo[-123], Lang);
            AddOldText(Nuovo, 411, 181, VecchioTipo[-124], Lang);
            AddOldText(Nuovo, 426, 181, VecchioTipo[-125], Lang);
            AddOldText(Nuovo, 425, 181, VecchioTipo[-126], Lang);
            AddOldText(Nuovo, 424, 181, VecchioTipo[-127], Lang);
            AddOldText(Nuovo, 436, 181, VecchioTipo[-128], Lang);
            AddOldText(Nuovo, 435, 181, VecchioTipo[-129], Lang);
            AddOldText(Nuovo, 511, 181, VecchioTipo[-130], Lang);

            AddOldText(Nuovo, 572, 181, VecchioTipo[-90], Lang);
            AddOldText(Nuovo, 472, 181, VecchioTipo[-136], Lang);
            AddOldText(Nuovo, 473, 181, VecchioTipo[-135], Lang);
            AddOldText(Nuovo, 474, 181, VecchioTipo[-134], Lang);
            AddOldText(Nuovo, 475, 181, VecchioTipo[-133], Lang);
            AddOldText(Nuovo, 476, 181, VecchioTipo[-132], Lang);
            AddOldText(Nuovo, 477, 181, VecchioTipo[-131], Lang);
            return Nuovo;
        }

        /// <summary>
        /// Splits the range of one index at UntilVer. Existing entries of the same Index and type
        /// start at UntilVer+1, and a new entry for versions 0 to UntilVer carries Text. Entries of
        /// other types are left alone, and if none match, the new entry is simply added. Language
        /// is not compared.
        /// </summary>
        private static void AddOldText(List<TextData> Elenco, int Index, int UntilVer, string Text, EnumLang Lang, TypeInstrument NewType = TypeInstrument.EPOP)
        {
            ChangeFromVer(Elenco, Index, UntilVer + 1, NewType);
            TextData temp;
            temp.MinVer = 0;
            temp.MaxVer = UntilVer;
            temp.Index = Index;
            temp.Lang = Lang;
            temp.Type = NewType;
            temp.Text = Text;
            Elenco.Add(temp);
        }

        /// <summary>
        /// Sets MinVer to FromVer on each matching entry. A changed item is removed and added again
        /// at the end, so list order changes, and i1 = -1 restarts the scan at 0 after the
        /// increment. The scan ends because a changed item no longer meets MinVer &lt; FromVer.
        /// MaxVer is kept.
        /// </summary>
        private static void ChangeFromVer(List<TextData> Elenco, int Index, int FromVer, TypeInstrument Type = TypeInstrument.EPOP)
        {
            for (int i1 = 0; i1 < Elenco.Count; i1++)
            {
                TextData temp = Elenco[i1];
                if (temp.Index == Index && temp.MinVer < FromVer && temp.Type == Type)
                {
                    Elenco.RemoveAt(i1);
                    temp.MinVer = FromVer;
                    Elenco.Add(temp);
                    i1 = -1;
                }
            }
        }

        /// <summary>
        /// Gives an index separate texts per type: entries already present become EP, and a new OP
        /// entry with Text covers all versions.
        /// </summary>
        private static void AddTypeOP(List<TextData> Elenco, int Index, string Text, EnumLang Lang)
        {
            ChangeType(Elenco, Index, TypeInstrument.EP);
            TextData temp;
            temp.Lang = Lang;
            temp.MinVer = 0;
            temp.MaxVer = VALMAX;
            temp.Index = Index;
            temp.Type = TypeInstrument.OP;
            temp.Text = Text;
            Elenco.Add(temp);
        }

        /// <summary>
        /// Same remove, append and restart pattern as ChangeFromVer. An item moved to NewType stops
        /// matching, so each item is changed at most once, whatever type it had before.
        /// </summary>
        private static void ChangeType(List<TextData> Elenco, int Index, TypeInstrument NewType)
        {
            for (int i1 = 0; i1 < Elenco.Count; i1++)
            {
                TextData temp = Elenco[i1];
                if (temp.Index == Index && temp.Type != NewType)
                {
                    Elenco.RemoveAt(i1);
                    temp.Type = NewType;
                    Elenco.Add(temp);
                    i1 = -1;
                }
            }
        }

        /// <summary>
        /// Writes entries in list order, with a blank line before every entry whose index or type
        /// differs from the entry before it. The first entry gets one too unless it is index 0
        /// EPOP. Items that the change helpers moved to the end therefore form later groups. MinVer
        /// is not written, enums are written by name, and the text is wrapped in quotes without
        /// escaping.
        /// </summary>
        private static bool WriteTextFile(string FileName, List<TextData> Text)
        {
            List<string> Lista = new List<string>();
            int LastIndex = 0;
            TypeInstrument LastType = TypeInstrument.EPOP;
            for (int i1 = 0; i1 < Text.Count; i1++)
            {
                string item = "";
                if (Text[i1].Index != LastIndex || Text[i1].Type != LastType)
                {
                    Lista.Add(item);
                    LastIndex = Text[i1].Index;
                    LastType = Text[i1].Type;
                }
                //Esempio di riga corretta: 531,EN,9999,EPOP,"Use of external analogue output"
                item += Text[i1].Index + ",";
                item += Text[i1].Lang + ",";
                item += Text[i1].MaxVer + ",";
                item += Text[i1].Type + ",";
                item += "\"" + Text[i1].Text + "\"";
                Lista.Add(item);
            }
            File.WriteAllLines(FileName, Lista.ToArray());
            return true;
        }

        /// <summary>
        /// Parses `index,LANG,maxver,TYPE,"text"` lines, optionally followed by a ';' comment, into
        /// TextData with MinVer 0. For "531,EN,9999,EPOP,\"Use of external analogue output\"", the
        /// opening quote is at 17, the text ends at the next quote, and the part before the quote
        /// splits into four fields.
        /// </summary>
        public static List<TextData> ReadTextFile(string FileName)
        {
            List<TextData> Dati = new List<TextData>();
            string[] lines = File.ReadAllLines(FileName);
            foreach (string item in lines)
            {
                Debug.Print(item);
                string CommentedItem = item;
                int PosIniText = item.IndexOf('\"');
                // Lines without a quote (IndexOf gives -1) or with a quote within the first six
                // characters, too early for four fields, are skipped.
                if (PosIniText < 6) continue;
                int PosEndText = item.IndexOf('\"', PosIniText + 1);
                // With no closing quote, the text runs to the end of the line.
                if (PosEndText < 0) PosEndText = item.Length; // in caso lunfa stringa è privo di "
                int PosComment = item.IndexOf(';');
                // A ';' before the opening quote comments out the whole line. A ';' after the
                // closing quote cuts off a trailing comment. A ';' inside the text is kept as
                // text.
                if (PosComment >= 0)
                {
                    if (PosComment < PosIniText)
                    {
                        CommentedItem = item.Substring(0, PosComment);
                        PosIniText = -1;
                        PosEndText = -1;
                        continue; // in questo caso abbiamo il ; prima del testo e lo interpretiamo come stringa commentata
                    }
                    else if (PosComment > PosEndText)
                    {
                        CommentedItem = item.Substring(0, PosComment);
                    }
                }
                if (PosEndText < PosIniText) continue; //in questo caso non va bene c'è qualche anomalia, ignora la stringa
                string msg = CommentedItem.Substring(PosIniText + 1, PosEndText - PosIniText - 1);
                // PosIniText - 1 drops the character just before the quote, which is expected to
                // be the last comma. With a space before the quote the comma stays, the split
                // gives five fields and the line is rejected.
                string otherdata = CommentedItem.Substring(0, PosIniText - 1);
                string[] split = otherdata.Split(',');
                if (split.Count() != 4) continue;
                int val;
                if (int.TryParse(split[0], out val))
                {
                    TextData elem;
                    elem.Index = val;
                    elem.Lang = EnumLang.UNKNOW;
                    if (split[1].Equals("IT", StringComparison.OrdinalIgnoreCase)) elem.Lang = EnumLang.IT;
                    if (split[1].Equals("EN", StringComparison.OrdinalIgnoreCase)) elem.Lang = EnumLang.EN;
                    if (split[1].Equals("FR", StringComparison.OrdinalIgnoreCase)) elem.Lang = EnumLang.FR;
                    if (split[1].Equals("ES", StringComparison.OrdinalIgnoreCase)) elem.Lang = EnumLang.ES;
                    if (split[1].Equals("DE", StringComparison.OrdinalIgnoreCase)) elem.Lang = EnumLang.DE;
                    if (split[1].Equals("RU", StringComparison.OrdinalIgnoreCase)) elem.Lang = EnumLang.RU;
                    // A version field that is not an integer makes int.Parse throw, which ends the
                    // whole read instead of skipping the line.
                    elem.MaxVer = int.Parse(split[2]);
                    elem.MinVer = 0;
                    elem.Type = TypeInstrument.UNKNOW;
                    if (split[3].Equals("EPOP", StringComparison.OrdinalIgnoreCase)) elem.Type = TypeInstrument.EPOP;
                    if (split[3].Equals("OPEP", StringComparison.OrdinalIgnoreCase)) elem.Type = TypeInstrument.EPOP;
                    if (split[3].Equals("OP", StringComparison.OrdinalIgnoreCase)) elem.Type = TypeInstrument.OP;
                    if (split[3].Equals("EP", StringComparison.OrdinalIgnoreCase)) elem.Type = TypeInstrument.EP;
                    // Only entries whose language and type were both recognised are kept.
                    if (elem.Type != TypeInstrument.UNKNOW && elem.Lang != EnumLang.UNKNOW)
                    {
                        elem.Text = msg;
                        Dati.Add(elem);
                    }
                    else
                    {
                        elem.Text = msg;
                    }
                }
            }
            return Dati;
        }

        /// <summary>
        /// Turns each line of the icon list into one IconData without checking it, so blank lines
        /// become entries with an empty name.
        /// </summary>
        public static List<IconData> ReadIconsList(string FileName)
        {
            List<IconData> Dati = new List<IconData>();
            string DirectoryBitmaps = Path.GetDirectoryName(FileName);
            string[] lines = File.ReadAllLines(FileName);
            foreach (string item in lines)
            {
                IconData elem;
                elem.FileName = item;
                Dati.Add(elem);
            }
            return Dati;
        }

        public async Task<bool> WriteResourcesAsync2(string commPort, PressRightTools instrument, string FileText, string FileIcons, EnumLang L1, EnumLang L2, EnumLang L3, EnumLang L4,
            bool sendTextsToBridge, bool sendIconsToDisplay,
            PRsetup2.IStepReporter<PRsetup2.Info> status,
            IProgress<float> progress, System.Threading.CancellationToken token)
        {
            // Runs WriteResources on the thread pool and returns its bool; the token is passed to
            // WriteResources, not to Task.Run.
            return await Task.Run(() => WriteResources(commPort, FileText, FileIcons, instrument, L1, L2, L3, L4, sendTextsToBridge, sendIconsToDisplay, status, progress, token));
        }

        /// <summary>
        /// Maps the 0–100 progress of one sub-step onto the range [start, start+length] of a parent
        /// progress. For example, start 20 and length 30 turn Report(50) into 20 + 50·30/100 = 35.
        /// </summary>
        private sealed class ProgressRange : IProgress<float>
        {
            private readonly IProgress<float> parent;
            private readonly float start, length;
            private float lastValue;

            public ProgressRange(IProgress<float> parent, float start, float length)
            {
                this.parent = parent;
                this.start = start;
                this.length = length;
                this.lastValue = start;
            }

            /// <summary>
            /// The value is clamped to 0–100, and lastValue only grows, so after 35 a Report(10),
            /// which maps to 23, reports 35 again. A null parent makes reports no-ops.
            /// </summary>
            public void Report(float value)
            {
                value = Math.Max(0, Math.Min(100, value));
                float newVal = start + value * length / 100;
                lastValue = Math.Max(lastValue, newVal);
                parent?.Report(lastValue);
            }
        }

        /// <summary>
        /// Builds the resource image from the text and icon lists and saves it to FileBin. It
        /// contains no await, so it runs to completion on the caller's thread before the task is
        /// returned.
        /// </summary>
        public static async Task<ErrorType> WriteResourcesAsync(string FileText, string FileIcons, PressRightTools Instrument, EnumLang L1, EnumLang L2, EnumLang L3, EnumLang L4, string FileBin)
        {
            // i1 and i2 are search positions shared by every language for the "[*L1*]" and
            // "[*L2*]" tags, so the search state carries over from one text to the next.
            int i1 = -1, i2 = -1;
            // Tag codes and lengths are reset on each run, so a tag found in an earlier run is not
            // counted again.
            TagCode1 = TagCode2 = TagCode3 = TagCode4 = TagCode5 = TagCode6 = TagCode7 = TagCode8 = "";
            ddL1 = ddL2 = ddL3 = ddL4 = ddL5 = ddL6 = ddL7 = ddL8 = 0;
            List<TextData> Text = ReadTextFile(FileText);
            List<IconData> Icons = ReadIconsList(FileIcons);
            // Because ddL1 and ddL2 are shared and ReplaceTag stops once a length is set, only the
            // first text, in file order, that holds each tag sets a code. That code goes into the
            // slot for its language (1/3/5/7 for "[*L1*]", 2/4/6/8 for "[*L2*]"), and ddL1 or ddL2
            // becomes 6, the tag's length.
            foreach (TextData item in Text)
            {
                if (item.Lang == L1)
                {
                    ReplaceTag(item.Text, "[*L1*]", "[L1]", ref TagCode1, ref i1, ref ddL1);
                    ReplaceTag(item.Text, "[*L2*]", "[L2]", ref TagCode2, ref i2, ref ddL2);
                }
                if (item.Lang == L2)
                {
                    ReplaceTag(item.Text, "[*L1*]", "[L1]", ref TagCode3, ref i1, ref ddL1);
                    ReplaceTag(item.Text, "[*L2*]", "[L2]", ref TagCode4, ref i2, ref ddL2);
                }
                if (item.Lang == L3)
                {
                    ReplaceTag(item.Text, "[*L1*]", "[L1]", ref TagCode5, ref i1, ref ddL1);
                    ReplaceTag(item.Text, "[*L2*]", "[L2]", ref TagCode6, ref i2, ref ddL2);
                }
                if (item.Lang == L4)
                {
                    ReplaceTag(item.Text, "[*L1*]", "[L1]", ref TagCode7, ref i1, ref ddL1);
                    ReplaceTag(item.Text, "[*L2*]", "[L2]", ref TagCode8, ref i2, ref ddL2);
                }
            }
            // Each slot still empty gets "0000" ("0001" for slot 2) and length 4. Only ddL1 and
            // ddL2 are ever set by the search, so ddL3 to ddL8 stay 0 for a slot that was found.
            int NumLangTrovate = 0;
            if (TagCode2.Length == 0) 
            {
                TagCode2 = "0001";
                ddL2 = 4;
            }
            else
            {
                NumLangTrovate++;
            }
            if (TagCode1.Length == 0)
            {
                TagCode1 = "0000";
                ddL1 = 4;
            } 
            else
            {
                NumLangTrovate++;
            }
            if (TagCode3.Length == 0)
            {
                TagCode3 = "0000";
                ddL3 = 4;
            }
            else
            {
                NumLangTrovate++;
            }
            if (TagCode4.Length == 0)
            {
                TagCode4 = "0000";
                ddL4 = 4;
            }
            else
            {
                NumLangTrovate++;
            }
            if (TagCode5.Length == 0)
            {
                TagCode5 = "0000";
                ddL5 = 4;
            }
            else
            {
                NumLangTrovate++;
            }
            if (TagCode6.Length == 0)
            {
                TagCode6 = "0000";
                ddL6 = 4;
            }
            else
            {
                NumLangTrovate++;
            }
            if (TagCode7.Length == 0)
            {
                TagCode7 = "0000";
                ddL7 = 4;
            }
            else
            {
                NumLangTrovate++;
            }
            if (TagCode8.Length == 0)
            {
                TagCode8 = "0000";
                ddL8 = 4;
            }
            else
            {
                NumLangTrovate++;
            }
            TagCode8 = TagCode7;
            // At most one "[*L1*]" slot and one "[*L2*]" slot can be filled, so a count of 2 means
            // both tags were found. Otherwise the method returns before the buffer is cleared,
            // which leaves memory as it was.
            if (NumLangTrovate != 2) return ErrorType.ResourcesFileWrong;
            // The buffer is zeroed first, so unused text bytes, padding and terminators below are
            // all 0, and the units table is written before the language tables.
            ClearMemoryBuffer();
            CreaNomiUM(Instrument);

            long ptr_Text;
            long ptr_Medium;
            long ptr_Long;
            List<TextData> langTexts;
            
            // L1 layout, after the configuration block and its units table: a byte 29 at
            // PtrLowerLang1, the big-endian text count in the next two bytes, and 104-byte records
            // from PtrLowerLang1 + 3. Each record holds 100 bytes of text, a 2-byte pointer into the
            // medium area and a 2-byte index. The medium area starts 2029 bytes after the records.
            ptr_Text = ptr_Primary + PtrLowerLang1;

            // Texts of one language are taken in file order, and a record's place matches its
            // order here, not its Index.
            langTexts = Text.Where(word => word.Lang == L1).ToList();
            Scrivi1byte(Primary + PtrLowerLang1, 29);
            ptr_Long = ptr_Text + 1;
            ptr_Text = ptr_Primary + PtrLowerLang1 + 3;
            ptr_Medium = ptr_Text + 2029;
            long ptr_CountText = 0;
            for (int i4 = 0; i4 < langTexts.Count; i4++)
            {
                string msg = langTexts[i4].Text;
                // An empty text is stored as one space, and a text over 100 characters keeps its
                // first 99, so every record holds between 1 and 100 bytes of text.
                if (msg == "") msg = " ";
                if (msg.Length > 100) msg = msg.Substring(0, 99);
                long posUtf7 = -1;
                int testSP1 = PressRightTools.getSpecialChars(msg);
                if (testSP1 >= 0 && toUTF7(msg, ref posUtf7)) ConvertError(testSP1, langTexts[i4].Index);
                for (int ii = 0; ii < msg.Length; ii++)
                {
                    // Each char keeps only its low 8 bits, so 'é' (233) is stored as 233, and
                    // characters above 255 do not survive intact.
                    memory[ptr_Text + ii] = (byte)(msg[ii]);
                }
                ptr_Long += 2;
                ptr_Text += 100;
                // Scrivi2byte writes low byte first on little-endian Windows, while the counts after
                // the marker are written high byte first.
                Scrivi2byte(ptr_Text, ptr_Primary + MediumPtrStr + ptr_CountText);
                Scrivi2byte(ptr_Text + 2, langTexts[i4].Index);
                ptr_Text += 4;
                // Each medium entry takes CharSize1 + 1 bytes. A short text is followed by the
                // zero bytes left by ClearMemoryBuffer, while a longer one is cut to CharSize1
                // characters and followed by 255.
                if (msg.Length <= CharSize1)
                {
                    for (int ii = 0; ii < msg.Length; ii++)
                    {
                        memory[ptr_Medium + ii] = (byte)(msg[ii]);
                    }
                    ptr_Medium += CharSize1 + 1;
                    ptr_CountText += CharSize1 + 1;
                }
                else
                {
                    for (int ii = 0; ii < CharSize1; ii++)
                    {
                        memory[ptr_Medium + ii] = (byte)(msg[ii]);
                    }
                    memory[ptr_Medium + CharSize1] = 255;
                    ptr_Medium += CharSize1 + 1;
                    ptr_CountText += CharSize1 + 1;
                }
            }

            // For example, 300 texts give 0x01 at +1 and 0x2C at +2.
            Scrivi1byte(Primary + PtrLowerLang1 + 1, langTexts.Count >> 8);
            Scrivi1byte(Primary + PtrLowerLang1 + 2, langTexts.Count & 0xFF); //numberofstrings L1

            // Same record layout as L1, but both the medium writes and the stored pointers start
            // at PtrMediumLang2, and the offset restarts at 0 for this language.
            langTexts = Text.Where(word => word.Lang == L2).ToList();
            Scrivi1byte(Primary + PtrLowerLang2, 29);
            ptr_Long = ptr_Primary + PtrLowerLang2 + 1;
            ptr_Text = ptr_Primary + PtrLowerLang2 + 3 ;
            ptr_Medium = ptr_Primary + PtrMediumLang2;
            ptr_CountText = 0;
            for (int i4 = 0; i4 < langTexts.Count; i4++)
            {
                string msg = langTexts[i4].Text;
                if (msg == "") msg = " ";
                if (msg.Length > 100) msg = msg.Substring(0, 99);
                long posUtf7 = -1;
                int testSP1 = PressRightTools.getSpecialChars(msg);
                if (testSP1 >= 0 && toUTF7(msg, ref posUtf7)) ConvertError(testSP1, langTexts[i4].Index);
                for (int ii = 0; ii < msg.Length; ii++)
                {
                    memory[ptr_Text + ii] = (byte)(msg[ii]);
                }
                ptr_Long += 2;
                ptr_Text += 100;
                Scrivi2byte(ptr_Text, ptr_Primary + PtrMediumLang2 + ptr_CountText);
                Scrivi2byte(ptr_Text + 2, langTexts[i4].Index);
                ptr_Text += 4;
                if (msg.Length <= CharSize1)
                {
                    for (int ii = 0; ii < msg.Length; ii++)
                    {
                        memory[ptr_Medium + ii] = (byte)(msg[ii]);
                    }
                    ptr_Medium += CharSize1 + 1;
                    ptr_CountText += CharSize1 + 1;
                }
                else
                {
                    for (int ii = 0; ii < CharSize1; ii++)
                    {
                        memory[ptr_Medium + ii] = (byte)(msg[ii]);
                    }
                    memory[ptr_Medium + CharSize1] = 255;
                    ptr_Medium += CharSize1 + 1;
                    ptr_CountText += CharSize1 + 1;
                }
            }

            Scrivi1byte(Primary + PtrLowerLang2 + 1, langTexts.Count >> 8);
            Scrivi1byte(Primary + PtrLowerLang2 + 2, langTexts.Count & 0xFF); //numberofstrings L2

            // Third language, built like L2 from PtrLowerLang3 and PtrMediumLang3; the Debug.Print
            // lines only trace addresses.
            langTexts = Text.Where(word => word.Lang == L3).ToList();
            Scrivi1byte(Primary + PtrLowerLang3, 29);
            ptr_Long = ptr_Primary + PtrLowerLang3 + 1;
            ptr_Text = ptr_Primary + PtrLowerLang3 + 3;
            ptr_Medium = ptr_Primary + PtrMediumLang3;
            ptr_CountText = 0;

            Debug.Print("Start Lang3 1024bytes:" + ptr_Long.ToString("X4"));
            for (int i4 = 0; i4 < langTexts.Count; i4++)
            {
                string msg = langTexts[i4].Text;
                if (msg == "") msg = " ";
                if (msg.Length > 100) msg = msg.Substring(0, 99);
                long posUtf7 = -1;
                int testSP1 = PressRightTools.getSpecialChars(msg);
                if (testSP1 >= 0 && toUTF7(msg, ref posUtf7)) ConvertError(testSP1, langTexts[i4].Index);
                for (int ii = 0; ii < msg.Length; ii++)
                {
                    memory[ptr_Text + ii] = (byte)(msg[ii]);
                }
                Debug.Print("LongString Lang3" + ptr_Long.ToString("X4") + "  " + ptr_Text.ToString("X4"));
                ptr_Long += 2;
                ptr_Text += 100;
                Scrivi2byte(ptr_Text, ptr_Primary + PtrMediumLang3 + ptr_CountText);
                Scrivi2byte(ptr_Text + 2, langTexts[i4].Index);
                ptr_Text += 4;
                if (msg.Length <= CharSize1)
                {
                    for (int ii = 0; ii < msg.Length; ii++)
                    {
                        memory[ptr_Medium + ii] = (byte)(msg[ii]);
                    }
                    ptr_Medium += CharSize1 + 1;
                    ptr_CountText += CharSize1 + 1;
                }
                else
                {
                    for (int ii = 0; ii < CharSize1; ii++)
                    {
                        memory[ptr_Medium + ii] = (byte)(msg[ii]);
                    }
                    memory[ptr_Medium + CharSize1] = 255;
                    ptr_Medium += CharSize1 + 1;
                    ptr_CountText += CharSize1 + 1;
                }
            }
            Scrivi1byte(Primary + PtrLowerLang3 + 1, langTexts.Count >> 8);
            Scrivi1byte(Primary + PtrLowerLang3 + 2, langTexts.Count & 0xFF);//numberofstrings L3

            // Fourth language, built like L2 from PtrLowerLang4 and PtrMediumLang4.
            langTexts = Text.Where(word => word.Lang == L4).ToList();
            Scrivi1byte(Primary + PtrLowerLang4, 29);
            ptr_Long = ptr_Primary + PtrLowerLang4 + 1;
            ptr_Text = ptr_Primary + PtrLowerLang4 + 3;
            ptr_Medium = ptr_Primary + PtrMediumLang4;
            ptr_CountText = 0;
            for (int i4 = 0; i4 < langTexts.Count; i4++)
            {
                string msg = langTexts[i4].Text;
                if (msg == "") msg = " ";
                if (msg.Length > 100) msg = msg.Substring(0, 99);
                long posUtf7 = -1;
                int testSP1 = PressRightTools.getSpecialChars(msg);
                if (testSP1 >= 0 && toUTF7(msg, ref posUtf7)) ConvertError(testSP1, langTexts[i4].Index);
                for (int ii = 0; ii < msg.Length; ii++)
                {
                    memory[ptr_Text + ii] = (byte)(msg[ii]);
                }
                ptr_Long += 2;
                ptr_Text += 100;
                Scrivi2byte(ptr_Text, ptr_Primary + PtrMediumLang4 + ptr_CountText);
                Scrivi2byte(ptr_Text + 2, langTexts[i4].Index);
                ptr_Text += 4;
                if (msg.Length <= CharSize1)
                {
                    for (int ii = 0; ii < msg.Length; ii++)
                    {
                        memory[ptr_Medium + ii] = (byte)(msg[ii]);
                    }
                    ptr_Medium += CharSize1 + 1;
                    ptr_CountText += CharSize1 + 1;
                }
                else
                {
                    for (int ii = 0; ii < CharSize1; ii++)
                    {
                        memory[ptr_Medium + ii] = (byte)(msg[ii]);
                    }
                    memory[ptr_Medium + CharSize1] = 255;
                    ptr_Medium += CharSize1 + 1;
                    ptr_CountText += CharSize1 + 1;
                }
            }
            Scrivi1byte(Primary + PtrLowerLang4 + 1, langTexts.Count >> 8);
            Scrivi1byte(Primary + PtrLowerLang4 + 2, langTexts.Count & 0xFF);//numberofstrings L4
            DateTime ora = DateTime.Now;
            string Str_Date, Str_Time;
            // Written as dd.MM.yyyy whatever the current culture, so the substrings below find a
            // two-digit day at 0, a two-digit month at 3 and the year from 6.
            Str_Date = ora.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture);
            // Hours are read at 0, minutes at 3 and seconds at 6.
            Str_Time = ora.ToString("HH:mm:ss");

            // Absolute bytes 11 to 16 hold day, month, year, seconds, minutes and hours. The
            // four-digit year goes through Scrivi1byte, which keeps only its low byte.
            Scrivi1byte(14, int.Parse(Str_Time.Substring(6, 2)));
            Scrivi1byte(15, int.Parse(Str_Time.Substring(3, 2)));
            Scrivi1byte(16, int.Parse(Str_Time.Substring(0, 2)));

            Scrivi1byte(11, int.Parse(Str_Date.Substring(0, 2)));
            Scrivi1byte(12, int.Parse(Str_Date.Substring(3, 2)));
            Scrivi1byte(13, int.Parse(Str_Date.Substring(6)));

            // Bytes 17 to 24 hold the eight tag lengths in slot order, for example 6 for a found
            // "[*L1*]" and 4 for a defaulted slot.
            Scrivi1byte(17, ddL1);
            Scrivi1byte(18, ddL2);
            Scrivi1byte(19, ddL3);
            Scrivi1byte(20, ddL4);
            Scrivi1byte(21, ddL5);
            Scrivi1byte(22, ddL6);
            Scrivi1byte(23, ddL7);
            Scrivi1byte(24, ddL8);
            Scrivi1byte(25, 0);
            Scrivi1byte(26, 0);
            Scrivi1byte(27, 100);
            Scrivi1byte(28, 129);

            // The configuration length is stored high byte first, and then bytes 0 to ConfigSize-1
            // are copied after it. The copy reflects memory at this point, after the date and tag
            // bytes and before the total size and checksum below.
            memory[ConfigPtr+0] =(byte)(ConfigSize>>8) ;
            memory[ConfigPtr + 1] = (byte)(ConfigSize);
            for (int i7 = 0; i7 < ConfigSize; i7++)
            { 
                memory[i7 + ConfigPtr + 2] = memory[i7];
            }

            // The total is 1024 + ConfigSize, plus 1024 each when the third or fourth language has
            // texts; with both present it is ConfigSize + 3072. Only the low byte of each count is
            // tested, so a count that is a multiple of 256 adds nothing.
            int totalSize = 1024 + (int)ConfigSize;
            if (memory[Primary+PtrLowerLang3+2] != 0) totalSize += 1024;   //+1024 se c'è la lingua 3
            if (memory[Primary+PtrLowerLang4+2] != 0) totalSize += 1024;   //+1024 se c'è la lingua 4
            memory[Primary + 0xA1] = (byte)(totalSize >> 8); //Total size
            memory[Primary + 0xA2] = (byte)(totalSize & 0xFF);
            // Sums the bytes from Primary + 10 up to Primary + 1535, once the header fields and the
            // total size in them are written, and stores only the low 16 bits, high byte first at
            // Primary + 8, just before them. A sum of 70000 (0x11170) is stored as 0x1170.
            int Check = 0;
            for (int ii = (int)Primary + 10; ii < Primary + 1536; ii++) Check += memory[ii];
            Scrivi1byte(Primary + 8, (Check >> 8) & 0xFF);
            Scrivi1byte(Primary + 9, Check & 0xFF);
            // The whole 524288-byte buffer is saved, whatever totalSize is.
            File.WriteAllBytes(FileBin, memory);
            
            return ErrorType.NoError;
        }

        /// <summary>
        /// Orders the counts by char code, using the ordinal comparison of the default char
        /// comparer.
        /// </summary>
        public static SortedDictionary<char, int> SortByCharacterCode(Dictionary<char, int> charCount)
        {
            // Ordina il dizionario per codice carattere
            return new SortedDictionary<char, int>(charCount);
        }

        /// <summary>
        /// Overwrites filename with one line per character, giving the char, its code and its
        /// count. Encoding.UTF8 makes StreamWriter write a byte-order mark first.
        /// </summary>
        public static void WriteToFile(string filename, SortedDictionary<char, int> sortedOccurrences)
        {
            using (StreamWriter sw = new StreamWriter(filename, false, Encoding.UTF8))
            {
                sw.WriteLine("Occorrenze dei caratteri nella stringa, ordinate per codice carattere:");
                foreach (var entry in sortedOccurrences)
                {
                    sw.WriteLine($"Carattere: '{entry.Key}' (Codice: {(int)entry.Key}), Occorrenze: {entry.Value}");
                }
            }
        }

        /// <summary>
        /// Display name of a language in that language, with "Not found" for UNKNOW.
        /// </summary>
        private static string NomeLingua(EnumLang lingua)
        {
            switch (lingua)
            {
                case EnumLang.IT: return "Italiano";
                case EnumLang.EN: return "English";
                case EnumLang.FR: return "Français";
                case EnumLang.ES: return "Español";
                case EnumLang.DE: return "Deutsch";
                case EnumLang.RU: return "Русский";
                default: return "Not found";
            }
        }

        /// <summary>
        /// Records which tag was found and never changes text. It searches only while lenTag is 0.
        /// A miss sets posTag to -1, so the next call starts at 0, and a hit stores codice and the
        /// tag's length, which stops later searches. For "Press [*L1*] key", a search from 0 finds
        /// 6, so TagCode is "[L1]" and lenTag is 6.
        /// </summary>
        private static void ReplaceTag(string text, string nome, string codice, ref string TagCode, ref int posTag, ref int lenTag)
        {
            if (lenTag == 0)
            {
                posTag = text.IndexOf(nome, posTag + 1);
                if (posTag >= 0)
                {
                    TagCode = codice;
                    lenTag = nome.Length;
                }
            }
        }

        /// <summary>
        /// Writes the unit count, 34, at byte 1536 and gives each unit a 3-byte slot from 1537, so
        /// the last slot starts at 1636. The result is always true.
        /// </summary>
        private static bool CreaNomiUM(PressRightTools Strumento)
        {
            string[] UnitaMisura = { "", "N", "daN", "kN", "lb", "m", "mm", "µm", "in", "°C", "°F", "Bar", "sec", "W", "V", "mV", "A", "µA", "mA", "ohm", "Oz", "kg", "t", "Yd", "ft", "l", "gal", "m/s", "ips", "Pa", "CV", "°", "rad", "%" };
            Scrivi1byte(1536, UnitaMisura.Length);
            for (int i1 = 0; i1 < UnitaMisura.Length; i1++)
            {
                ScriviUMInBuffer(1537 + 3 * i1, UnitaMisura[i1], Strumento);
            }
            return true;
        }

        /// <summary>
        /// Zeroes all 524288 bytes, because later writes rely on untouched bytes being 0.
        /// </summary>
        private static void ClearMemoryBuffer()
        {
            for (int i1 = 0; i1 < memory.Length; i1++) memory[i1] = 0;
        }

        /// <summary>
        /// Stores only the lowest byte of value: 29 stays 29 and 256 becomes 0.
        /// </summary>
        private static void Scrivi1byte(long addr, int value)
        {
            byte[] bytes = BitConverter.GetBytes(value);
            memory[addr] = bytes[0];
        }

        /// <summary>
        /// Stores the low 16 bits, low byte first: 0x1234 becomes 0x34 at addr and 0x12 at addr+1.
        /// </summary>
        private static void Scrivi2byte(long addr, long value)
        {
            byte[] bytes = BitConverter.GetBytes(value);
            memory[addr] = bytes[0];
            memory[addr + 1] = bytes[1];
        }

        /// <summary>
        /// Stores the low 24 bits, low byte first: 0x0A0B0C becomes 0C, 0B, 0A.
        /// </summary>
        private static void Scrivi3byte(long addr, long value)
        {
            byte[] bytes = BitConverter.GetBytes(value);
            memory[addr] = bytes[0];
            memory[addr + 1] = bytes[1];
            memory[addr + 2] = bytes[2];
        }

        /// <summary>
        /// Reads the configuration block through the instrument, patches fixed bytes of memory,
        /// copies bytes 0 to SizeOfConfig-1 to ConfigPtr + 2, and writes memory from address 0 back
        /// in 128-byte blocks. The size bytes at ConfigPtr are not rewritten here, so they keep
        /// what the buffer already held.
        /// </summary>
        public static async Task<ErrorType> WriteConfigurazione(PressRightTools Instrument)
        {
            long sizeStruct = 0;
            sizeStruct = Instrument.ReadInt((int)Primary + (int)PtrSizeStruct);
            
            // Any exception from the read is reported as Cancellated, and nothing is written in
            // that case.
            try
            {
                await Instrument.ReadBlockByte((int)Primary, (int)SizeOfConfig);
            }
            catch
            {
                return ErrorType.Cancellated;
            }

            await Task.Delay(10);
            
            memory[Primary + SizeOfConfig - 1] = 0;
            memory[Primary + SizeOfConfig - 8] = 0;

            memory[Primary + PtrIpC1] = 254;
            memory[Primary + PtrIpC1 + 1] = 1;
            memory[Primary + PtrIpC1 + 2] = 5;
            memory[Primary + PtrIpC1 + 3] = 10;

            memory[Primary + PtrIpC2] = 254;
            memory[Primary + PtrIpC2 + 1] = 1;
            memory[Primary + PtrIpC2 + 2] = 5;
            memory[Primary + PtrIpC2 + 3] = 91;

            memory[Primary + PtrIpC3] = 254;
            memory[Primary + PtrIpC3 + 1] = 1;
            memory[Primary + PtrIpC3 + 2] = 5;
            memory[Primary + PtrIpC3 + 3] = 92;

            memory[Primary + PtrIpC4] = 254;
            memory[Primary + PtrIpC4 + 1] = 1;
            memory[Primary + PtrIpC4 + 2] = 5;
            memory[Primary + PtrIpC4 + 3] = 93;

            memory[Primary + 0x246 + 0] = 0x02;//Slot 1
            
            for (int i2 = 0; i2 < SizeOfConfig; i2++)
            {
                memory[i2 + ConfigPtr + 2] = memory[i2];
            }

            // The total is computed as in WriteResourcesAsync, from the third and fourth language
            // counts now in memory. On a buffer that is still zeroed it is 1024 + SizeOfConfig.
            int totalSize = 1024 + (int)SizeOfConfig;
            if (memory[Primary + PtrLowerLang3 + 2] != 0) totalSize += 1024;   //+1024 se c'è la lingua 3
            if (memory[Primary + PtrLowerLang4 + 2] != 0) totalSize += 1024;   //+1024 se c'è la lingua 4
            memory[Primary + 0xA1] = (byte)(totalSize >> 8); //Total size
            memory[Primary + 0xA2] = (byte)(totalSize & 0xFF);

            
            // Sends blocks as (start, start + size) with a 10 ms pause after each. The last block
            // may be short: a total of 1300 ends with a 20-byte block at 1280. Exceptions from
            // WriteBlockByte are not caught here.
            for (int i2 = 0; i2 < totalSize;i2 += 128)
            {
                int size = totalSize - i2;
                if (size > 128) size = 128;
                await Instrument.WriteBlockByte(i2, i2 + size, memory);
                await Task.Delay(10);
                Debug.Print(i2.ToString());
            }
            return ErrorType.NoError;
        }
    }
}
