/*
 * Gathers three groups of tools: image conversion into numbered BMP files with a list file,
 * handling of the multi-language text resource file, and building of an instrument configuration
 * image in a byte buffer. The resource data moves as TextData entries: ReadTextFile parses lines
 * into a list, WriteTextFile writes them back, and the old format is read by ReadAllLines into an
 * index-to-text dictionary that CorreggiVersioniPrecedenti expands. That expansion then splits
 * entries by instrument type and version through AddTypeOP and AddOldText. The configuration path
 * is instance-based: CreaConfigurazione clears the shared memory array, writes fields at fixed
 * offsets through the Scrivi helpers, then calls CreaNomiUM and CreaPuntatori, which also set
 * ConfigSize. The static error properties are the only state shared by the static methods.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Linq;
using PRsetup2;

namespace PressRight
{
    public class Tools2
    {
		/// <summary>
		/// ReadTextFile matches these member names case-insensitively and WriteTextFile writes them
		/// with ToString, so the names form part of the file format; UNKNOW marks a line whose
		/// language was not recognised, and such a line is dropped.
		/// </summary>
		public enum EnumLang
		{
			IT,
			EN,
			FR,
			ES,
			DE,
			RU,
			UNKNOW				// Ver 342 - Personalizzazioni per la lingua
		}
		/// <summary>
		/// Within this class only Duplicate is ever assigned, by ReadAllLines.
		/// </summary>
		public enum ErrorType		// Ver 342
        {
			NoError = 0,
			InstrumentVer = 1,		// Versione LIN non valida
			GenericComm = 2,		// Errore di comunicazione generico con lo strumento
			DisplayComm = 3,		// Errore di comunicazione con LIN
			DisplayVer = 4,			// Errore di Firmware del LIN non compatibile con questo setup
			PreviousFirmware = 5,	// Firmware troppo vecchio, devo mandare altro file prima
			ResourcesFileWrong = 6, // il file delle risorse non è in formato XML
			ResourcesCharWrong = 7,	// nel file delle risorse ho qualche carattere non riconosciuto
			Duplicate = 8,			// nel file delle risorse due id identici
			Cancellated = 9,		// cancellato dall'utente, cosi non mi sconvolge tipo UNKNOW
		}
		/// <summary>
		/// These four properties have private setters, and in this class only ReadAllLines sets
		/// them, when it meets a repeated index; nothing here resets them, so they keep describing
		/// the last duplicate found.
		/// </summary>
		public static ErrorType Error { get; private set; }	// Ver 342
		public static int IndexError { get; private set; }	// Ver 342
		public static string TextError { get; private set; } // Ver 342
		public static string FileError { get; private set; }	// Ver 342


        /// <summary>
        /// Used as the open upper bound of a version range, meaning the entry stays valid for every
        /// later version.
        /// </summary>
        private const int VALMAX = 10000;       //valore massimo per le ver

		/// <summary>
		/// Holds one line of the list file that ConvertiIcone writes and ReadIconsList reads back.
		/// </summary>
		public struct IconData
		{
			public string FileName;
		}
		/// <summary>
		/// Rewrites a resource file in place in normalised form: comment lines, malformed lines and
		/// lines with an unknown language or type disappear, OPEP becomes EPOP, and a blank line is
		/// inserted between groups; entries keep the order in which they were read.
		/// </summary>
		public static void SistemaFileRisorse(string FileName)
        {
			List<TextData> Elenco = ReadTextFile(FileName);
			WriteTextFile(FileName, Elenco);
		}

		/// <summary>
		/// Converts a fixed set of images into Icon01.bmp to Icon38.bmp inside FolderNewFile, then
		/// writes FileName in the same folder with one generated file name per line, in the format
		/// that ReadIconsList reads.
		/// </summary>
		public static bool ConvertiIcone(string FolderBitmaps, string FolderNewFile, string FileName)
        {
			string Out = Path.Combine(FolderNewFile, FileName);

			List<string> Res = new List<string>();
			// The order of these calls fixes both the numbering and the line order in the list
			// file, so inserting an entry in the middle renumbers every icon after it.
			Res.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_01_prevpage.bmp"), FolderNewFile, "Icon01"));
			Res.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_02_nextpage.bmp"), FolderNewFile, "Icon02"));
			Res.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_03_back.png"), FolderNewFile, "Icon03"));
			Res.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_04_clessidra.bmp"), FolderNewFile, "Icon04"));
			Res.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_05_comm.bmp"), FolderNewFile, "Icon05"));
			Res.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_06_kMenu.bmp"), FolderNewFile, "Icon06"));
			Res.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_07_kDot.bmp"), FolderNewFile, "Icon07"));
			Res.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_08_kSx.bmp"), FolderNewFile, "Icon08"));
			Res.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_09_kDx.bmp"), FolderNewFile, "Icon09"));
			Res.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_10_kUp.bmp"), FolderNewFile, "Icon10"));
			Res.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_11_kDw.bmp"), FolderNewFile, "Icon11"));
			Res.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_12_k0.bmp"), FolderNewFile, "Icon12"));
			Res.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_13_k1.bmp"), FolderNewFile, "Icon13"));
			Res.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_14_k3.bmp"), FolderNewFile, "Icon14"));
			Res.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_15_commerror.bmp"), FolderNewFile, "Icon15"));
			Res.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_16_kC.bmp"), FolderNewFile, "Icon16"));
			Res.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_2_17_sd.bmp"), FolderNewFile, "Icon17"));
			Res.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_2_18_sderror.bmp"), FolderNewFile, "Icon18"));
			Res.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_2_19_sdwrite.bmp"), FolderNewFile, "Icon19"));
			Res.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_20_delete.png"), FolderNewFile, "Icon20"));
			Res.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_21_menu.png"), FolderNewFile, "Icon21"));
			Res.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_22_search.png"), FolderNewFile, "Icon22"));
			Res.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_23_cancel.png"), FolderNewFile, "Icon23"));
			Res.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_24_delete.bmp"), FolderNewFile, "Icon24"));
			Res.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_25_return.bmp"), FolderNewFile, "Icon25"));
			Res.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_26_shift_off.bmp"), FolderNewFile, "Icon26"));
			Res.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_27_shift_temp.bmp"), FolderNewFile, "Icon27"));
			Res.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_28_shift_on.bmp"), FolderNewFile, "Icon28"));
			Res.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_29_hide_menu.bmp"), FolderNewFile, "Icon29"));
			Res.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_30_opt_off.bmp"), FolderNewFile, "Icon30"));
			Res.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_31_opt_on.bmp"), FolderNewFile, "Icon31"));
			Res.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_32_check_off.bmp"), FolderNewFile, "Icon32"));
			Res.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_33_check_on.bmp"), FolderNewFile, "Icon33"));
			Res.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_34_user.bmp"), FolderNewFile, "Icon34"));
			Res.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_35_confirm.bmp"), FolderNewFile, "Icon35"));
			Res.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_36_edit.png"), FolderNewFile, "Icon36"));
			Res.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_37_menu.png"), FolderNewFile, "Icon37"));
			Res.Add(ConvertIcon(Path.Combine(FolderBitmaps, "pr_1_38_user_unknow.png"), FolderNewFile, "Icon38"));




			// Runs only after every conversion has succeeded, because a source file that cannot be
			// opened throws out of ConvertIcon first; the list holds bare file names with no
			// folder, and the method returns true whenever it gets this far.
			File.WriteAllLines(Out, Res.ToArray());
			return true;
        }

		/// <summary>
		/// Produces a BMP copy of one image and returns only its file name, IconName plus ".bmp",
		/// which is what the caller stores in the list file.
		/// </summary>
		static string ConvertIcon(string Source, string DestFolder, string IconName)
        {
			string Ext = Path.GetExtension(Source);
			Bitmap Bmp;
			// The extension test ignores case; only .ico files go through Icon, requesting the
			// 32×32 image, and every other format is opened directly as a Bitmap.
			if (Ext.Equals(".ico", StringComparison.OrdinalIgnoreCase))
            {
				Icon ICon = new Icon(Source, 32, 32);

				Image image = Image.FromFile(Source);

				Bmp = ICon.ToBitmap();
            }
			else
            {
				Bmp = new Bitmap(Source);
            }
			// The output is always BMP-encoded, so PNG sources are converted too; disposing right
			// after saving releases the bitmap, which GDI+ keeps bound to its source file while it
			// is alive.
			Bmp.Save(Path.Combine(DestFolder, IconName + ".bmp"), System.Drawing.Imaging.ImageFormat.Bmp);
			Bmp.Dispose();
			return IconName + ".bmp";
		}



        #region --- Gestione del vecchio file di risorse ---
		// L'idea di base è di fondere i due file, creando delle subroutine che selezionano le risorse in base alla versione, sia per OP che per EP
		// dovrò fare un Excel e analizzarle poi a mano, ma penso che più di 100 subroutine non ci siano.



		static Dictionary<int, string> ReadAllLines(string FileName)
        {
			// Reads the old resource format, where each line holds an integer key followed by
			// quoted text, decoding the file as UTF-7.
			string[] linee = File.ReadAllLines(FileName, Encoding.UTF7); //UTF-7
			Dictionary<int, string> Elenco = new Dictionary<int, string>();

			for (int i = 0; i < linee.Count(); i++)
			{
				// Tabs become spaces and leading blanks are removed, so that the key starts the
				// line and the text up to the first quote can be parsed as a number.
				linee[i] = linee[i].Replace('\t', ' ').TrimStart();

				int Index;
				string Val;

				int primaVirgoletta, ultimaVirgoletta;
				primaVirgoletta = linee[i].IndexOf('\"');
				ultimaVirgoletta = linee[i].LastIndexOf('\"');
				// A line needs at least two quotes; the value is everything between the first and
				// the last quote. For example, -101 "MATERIAL" yields key -101 and value MATERIAL,
				// because TryParse accepts the trailing space after the number. Lines without
				// quotes or with a non-numeric prefix are skipped silently.
				if (primaVirgoletta >= 0 && ultimaVirgoletta > primaVirgoletta)
				{
					Val = linee[i].Substring(0, primaVirgoletta);
					if (Int32.TryParse(Val, out Index))
					{
						Val = linee[i].Substring(primaVirgoletta + 1, ultimaVirgoletta - primaVirgoletta - 1);
						// Dictionary.Add throws on a key that is already present, so the error
						// properties are filled first; that way they name the file, the index and
						// the text of the repeated entry.
						if (Elenco.ContainsKey(Index))
                        {
							Error = ErrorType.Duplicate;
							FileError = FileName;
							TextError = Val;
							IndexError = Index;
                        }
						Elenco.Add(Index, Val);
					}
				}
			}
			return Elenco;
		}
		static List<TextData> AggiungiNuoveVoci(List<TextData> Elenco)
        {
			TextData Dat;
			Dat.Lang = EnumLang.IT;
			Dat.MinVer = 189;
			Dat.MinVer = VALMAX;
			Dat.Type = TypeInstrument.EPOP;
			Dat.Text = "Utilizza il tasto +/- per sommare o sottrarre due valori";

			return Elenco;
        }
		/// <summary>
		/// Converts the old dictionary into TextData for one language. Keys of zero or more become
		/// EPOP entries valid from version 0 to VALMAX. Negative keys hold alternative texts that
		/// are not copied directly; the explicit calls below attach them to real indexes. Every key
		/// looked up below must exist in the old file, otherwise the dictionary indexer throws
		/// KeyNotFoundException.
		/// </summary>
		static List<TextData> CorreggiVersioniPrecedenti(Dictionary<int, string> VecchioTipo, EnumLang Lang)
        {
			TextData Dat;
			List<TextData> Elenco = new List<TextData>();

			foreach (var item in VecchioTipo)
			{
				if (item.Key < 0)
				{
					// Non lo trascrivo perchè lo tratterò a mano
				}
				else
				{
					Dat.Lang = Lang;
					Dat.MinVer = 0;
					Dat.MaxVer = VALMAX;
					Dat.Index = item.Key;
					Dat.Type = TypeInstrument.EPOP;
					Dat.Text = item.Value;

					Elenco.Add(Dat);
				}
			}

			// Each AddTypeOP call retypes the existing entries of the index as EP and adds an OP
			// entry carrying the text of the given old key. For example, index 555 keeps its own
			// text for EP and takes the text of key -101 for OP.
			AddTypeOP(Elenco, 555, VecchioTipo[-101], Lang);        // MATERIAL PANEL
			AddTypeOP(Elenco, 548, VecchioTipo[-98], Lang);         // Tab - cancella nome singola 
			AddTypeOP(Elenco, 562, VecchioTipo[-97], Lang);         // Stazioni centraline
			AddTypeOP(Elenco, 563, VecchioTipo[-96], Lang);         // Stazioni centraline
			AddTypeOP(Elenco, 577, VecchioTipo[-95], Lang);         // Sicurezze
			AddTypeOP(Elenco, 576, VecchioTipo[-94], Lang);         // Sicurezze
			AddTypeOP(Elenco, 575, VecchioTipo[-93], Lang);         // Sicurezze
			AddTypeOP(Elenco, 571, VecchioTipo[-89], Lang);         // Signal tower
			AddTypeOP(Elenco, 174, VecchioTipo[-88], Lang);         // Quantit
			AddTypeOP(Elenco, 542, VecchioTipo[-87], Lang);         // Menù di servizio
			AddTypeOP(Elenco, 541, VecchioTipo[-86], Lang);         // Conversione dati analogici
			AddTypeOP(Elenco, 536, VecchioTipo[-85], Lang);         // Inizializzazione C-Platform
			AddTypeOP(Elenco, 519, VecchioTipo[-84], Lang);         // Tab E-Platform setup
			AddTypeOP(Elenco, 533, VecchioTipo[-82], Lang);         // Tipo programma {AS/PL/CyFAll}.
			AddTypeOP(Elenco, 522, VecchioTipo[-79], Lang);         // Confronto trigger movimentazioni e Potenza
			AddTypeOP(Elenco, 529, VecchioTipo[-78], Lang);         // Tipo di segnali in uscita (Relè/WIO)
			AddTypeOP(Elenco, 539, VecchioTipo[-100], Lang);        // Segnali data acquisition
			AddTypeOP(Elenco, 544, VecchioTipo[-83], Lang);         // Descrizione "Alert and Reset at next cycle"
			AddTypeOP(Elenco, 518, VecchioTipo[-76], Lang);         // Descrizioni dei sensori della E-Platform
			// Here the old key equals the index, so EP and OP end up with the same text; the
			// AddOldText calls with type OP below then narrow the OP copy by version.
			AddTypeOP(Elenco, 535, VecchioTipo[535], Lang);         // Azione del pedale in discesa (Cy-Open, Cy-StopStart)
			AddTypeOP(Elenco, 530, VecchioTipo[530], Lang);         // Azione del pedale in modo jog (Cy-Open, Cy-StopStart)
			AddTypeOP(Elenco, 531, VecchioTipo[531], Lang);         // Azione del pedale in modo jog (Cy-Open, Cy-StopStart)
			AddTypeOP(Elenco, 564, VecchioTipo[-105], Lang);        // Piano lavoro alghoritm
			AddTypeOP(Elenco, 574, VecchioTipo[-92], Lang);         // Sicurezze
			AddTypeOP(Elenco, 573, VecchioTipo[-91], Lang);         // Sicurezze

			// Order matters here. Index 535 first became an EPOP entry in the loop, AddTypeOP then
			// split it into EP and OP, and this call moves the OP entry to start at version 118
			// and adds an OP entry for versions 0 to 117 that holds the text of key -83.
			AddOldText(Elenco, 535, 117, VecchioTipo[-83], Lang, TypeInstrument.OP);
			AddOldText(Elenco, 544, 117, VecchioTipo[-77], Lang, TypeInstrument.OP);   // con limite su VER 246
			AddOldText(Elenco, 530, 181, VecchioTipo[-81], Lang, TypeInstrument.OP);   // con limite su VER 432
			AddOldText(Elenco, 531, 181, VecchioTipo[-80], Lang, TypeInstrument.OP);   // con limite su VER 432
			// Without a type argument the type is EPOP, so only EPOP entries of that index are
			// shifted; an index already split by AddTypeOP would not be narrowed by such a call.
			AddOldText(Elenco, 526, 117, VecchioTipo[-104], Lang);  // con limite su VER 356
			AddOldText(Elenco, 527, 117, VecchioTipo[-103], Lang);  // con limite su VER 356
			// Indexes 564, 573 and 574 were turned into EP by AddTypeOP above, so their EP entries
			// now start at version 1000, and versions 0 to 999 show the text of key -100.
			AddOldText(Elenco, 564, 999, VecchioTipo[-100], Lang, TypeInstrument.EP);
			AddOldText(Elenco, 573, 999, VecchioTipo[-100], Lang, TypeInstrument.EP);
			AddOldText(Elenco, 574, 999, VecchioTipo[-100], Lang, TypeInstrument.EP);
			// Shifted numbering: for versions up to 146, index 317 uses the old text of key 319,
			// and so on up to index 322, which uses key 324.
			AddOldText(Elenco, 317, 146, VecchioTipo[319], Lang);       // Diametro Palla
			AddOldText(Elenco, 318, 146, VecchioTipo[320], Lang);       // Profondità cavità
			AddOldText(Elenco, 319, 146, VecchioTipo[321], Lang);       // Diametro cavità
			AddOldText(Elenco, 320, 146, VecchioTipo[322], Lang);       // Materiale
			AddOldText(Elenco, 321, 146, VecchioTipo[323], Lang);       // Cantiere
			AddOldText(Elenco, 322, 146, VecchioTipo[324], Lang);       // Diametro Cavità
			AddOldText(Elenco, 598, 148, VecchioTipo[-110], Lang);      // Accendi Offset analogico
			AddOldText(Elenco, 599, 148, VecchioTipo[-109], Lang);      // Accendi Scala analogica
			AddOldText(Elenco, 257, 177, VecchioTipo[454], Lang);       // MBCenter credenziali 
			AddOldText(Elenco, 258, 177, VecchioTipo[455], Lang);       // MBCenter credenziali 
			AddOldText(Elenco, 175, 181, VecchioTipo[-113], Lang);      // Credenziali and partnumber
			AddOldText(Elenco, 176, 181, VecchioTipo[-112], Lang);      // Credenziali and partnumber
			AddOldText(Elenco, 177, 181, VecchioTipo[-111], Lang);      // Credenziali and partnumber
			AddOldText(Elenco, 219, 181, VecchioTipo[-114], Lang);      // Credenziali and partnumber
			AddOldText(Elenco, 224, 181, VecchioTipo[-115], Lang);      // Credenziali and partnumber
			AddOldText(Elenco, 131, 181, VecchioTipo[-116], Lang);      // Credenziali and partnumber
			AddOldText(Elenco, 130, 181, VecchioTipo[-117], Lang);      // Credenziali and partnumber
			AddOldText(Elenco, 181, 181, VecchioTipo[-118], Lang);      // Credenziali and partnumber
			AddOldText(Elenco, 402, 181, VecchioTipo[-120], Lang);      // Credenziali and partnumber
			AddOldText(Elenco, 401, 181, VecchioTipo[-121], Lang);      // Credenziali and partnumber
			AddOldText(Elenco, 400, 181, VecchioTipo[-122], Lang);      // Credenziali and partnumber
			AddOldText(Elenco, 412, 181, VecchioTipo[-123], Lang);      // Credenziali and partnumber
			AddOldText(Elenco, 411, 181, VecchioTipo[-124], Lang);      // Credenziali and partnumber
			AddOldText(Elenco, 426, 181, VecchioTipo[-125], Lang);      // Credenziali and partnumber
			AddOldText(Elenco, 425, 181, VecchioTipo[-126], Lang);      // Credenziali and partnumber
			AddOldText(Elenco, 424, 181, VecchioTipo[-127], Lang);      // Credenziali and partnumber
			AddOldText(Elenco, 436, 181, VecchioTipo[-128], Lang);      // Credenziali and partnumber
			AddOldText(Elenco, 435, 181, VecchioTipo[-129], Lang);      // Credenziali and partnumber
			AddOldText(Elenco, 511, 181, VecchioTipo[-130], Lang);      // Credenziali and partnumber
			AddOldText(Elenco, 572, 181, VecchioTipo[-90], Lang);       // Adapter Trailer (per C-Platform)

			AddOldText(Elenco, 472, 181, VecchioTipo[-136], Lang);      // setup creatività
			AddOldText(Elenco, 473, 181, VecchioTipo[-135], Lang);      // setup creatività
			AddOldText(Elenco, 474, 181, VecchioTipo[-134], Lang);      // setup creatività
			AddOldText(Elenco, 475, 181, VecchioTipo[-133], Lang);      // setup creatività
			AddOldText(Elenco, 476, 181, VecchioTipo[-132], Lang);      // setup creatività
			AddOldText(Elenco, 477, 181, VecchioTipo[-131], Lang);      // setup creatività


			return Elenco;
        }

		/// <summary>
		/// Splits the version range of one index and type. Existing entries matching both are moved
		/// to start at UntilVer + 1, and a new entry covering 0 to UntilVer with the given text is
		/// appended. Ranges are inclusive, so UntilVer 146 gives 0–146 and 147 onwards.
		/// </summary>
		static void AddOldText(List<TextData> Elenco, int Index, int UntilVer, string Text, EnumLang Lang, TypeInstrument NewType = TypeInstrument.EPOP)
        {
			// Has to run before the new entry is appended; otherwise the new entry, whose MinVer 0
			// is below UntilVer + 1, would itself be shifted.
			ChangeFromVer(Elenco, Index, UntilVer + 1, NewType);

			TextData Dat;
			Dat.MinVer = 0;
			Dat.MaxVer = UntilVer;
			Dat.Index = Index;
			Dat.Lang = Lang;
			Dat.Type = NewType;
			Dat.Text = Text;
			Elenco.Add(Dat);
		}
		/// <summary>
		/// Moves every entry with this index and type whose MinVer is below FromVer so that it
		/// starts at FromVer; MaxVer stays unchanged.
		/// </summary>
		static void ChangeFromVer(List<TextData> Elenco, int Index, int FromVer, TypeInstrument Type = TypeInstrument.EPOP)
        {
			for (int i = 0; i < Elenco.Count; i++)
            {
				TextData Dat = Elenco[i];
				// Dat is a copy of the struct, so a changed entry has to be removed and added
				// again for the change to stay in the list.
				if (Dat.Index == Index && Dat.MinVer < FromVer && Dat.Type == Type)
                {
					Elenco.RemoveAt(i);
					Dat.MinVer = FromVer;
					Elenco.Add(Dat);
					// The scan restarts from the beginning because RemoveAt shifts the later
					// items. The loop ends because a moved entry now has MinVer equal to FromVer
					// and no longer matches. Moved entries end up at the tail of the list, which
					// changes how WriteTextFile groups them.
					i = -1;
				}
            }
        }
		/// <summary>
		/// Reserves the index for the EP type by retyping all its current entries, then appends an
		/// OP entry valid for every version with the given text.
		/// </summary>
		static void AddTypeOP(List<TextData> Elenco, int Index, string Text, EnumLang Lang)
        {
			ChangeType(Elenco, Index, TypeInstrument.EP);

			TextData Dat;
			Dat.Lang = Lang;
			Dat.MinVer = 0;
			Dat.MaxVer = VALMAX;
			Dat.Index = Index;
			Dat.Type = TypeInstrument.OP;
			Dat.Text = Text;
			Elenco.Add(Dat);
		}
		/// <summary>
		/// Gives NewType to every entry of the index that does not have it yet, appending each
		/// changed entry at the end of the list. The restart at -1 ends because a changed entry no
		/// longer differs from NewType.
		/// </summary>
		static void ChangeType(List<TextData> Elenco, int Index, TypeInstrument NewType)
        {
			for (int i = 0; i < Elenco.Count; i++)
			{
				TextData Dat = Elenco[i];
				if (Dat.Index == Index && Dat.Type != NewType)
				{
					Elenco.RemoveAt(i);
					Dat.Type = NewType;
					Elenco.Add(Dat);
					i = -1;
				}
			}
		}

		/// <summary>
		/// Writes one line per entry in the form index,language,maxversion,type,"text", for example
		/// 555,IT,10000,OP,"text", which is the layout ReadTextFile accepts.
		/// </summary>
		static bool WriteTextFile(string FileName, List<TextData> Text)
        {
			List<string> Linee = new List<string>();

			int Index = 0;
			TypeInstrument Type = TypeInstrument.EPOP;

			for (int i = 0; i < Text.Count; i++)
			{
				string Ris = "";
				// A blank line is written whenever the index or the type differs from the previous
				// entry. Tracking starts at index 0 with EPOP, so the file begins with a blank
				// line unless the first entry is 0/EPOP; entries of one index separated by other
				// entries form separate groups.
				if (Text[i].Index != Index || Text[i].Type != Type)
                {
					Linee.Add(Ris); // spazio fra gruppi di righe
					Index = Text[i].Index;
					Type = Text[i].Type;
				}
				// MinVer is not part of the line, and ReadTextFile restores it as 0.
				Ris += Text[i].Index + ",";
				Ris += Text[i].Lang.ToString() + ",";
				Ris += Text[i].MaxVer.ToString() + ",";
				Ris += Text[i].Type.ToString() + ",";
				// The text is written between quotes exactly as it is; when the file is read back,
				// the text ends at the first quote after the opening one.
				Ris += ("\"" + Text[i].Text + "\"");
				Linee.Add(Ris);
			}

			File.WriteAllLines(FileName, Linee.ToArray());
			return true;
		}

		/// <summary>
		/// Parses the format written by WriteTextFile and returns the entries in file order.
		/// Comment lines, malformed lines and lines with an unrecognised language or type are
		/// skipped, and MinVer is always 0.
		/// </summary>
		public static List<TextData> ReadTextFile(string FileName)
        {
			List<TextData> Text = new List<TextData>();
			string[] righe = File.ReadAllLines(FileName);
			foreach (string item in righe)
			{
				// Echoes each raw line to the debug output; this only has an effect in builds that
				// define DEBUG.
				Debug.Print(item);
				string linea = item;
				int p1 = item.IndexOf('\"');
				// Skips lines that have no quote (p1 is -1) and lines whose quote falls within the
				// first six characters, which is too early for four fields to precede it.
				if (p1 < 6) continue;   // non y riga valida

				int p2 = item.IndexOf('\"', p1 + 1);
				// Without a closing quote, the text runs to the end of the line.
				if (p2 < 0) p2 = item.Length;       // terminatore non trovato
													// Attenzione! Il simbolo ; viene anche mandato a LIN perchè serve per descrivere le righe!!

				int p3 = item.IndexOf(';');
				// A semicolon ahead of the opening quote makes the whole line a comment. One after
				// the closing quote cuts off the rest of the line. One inside the quotes belongs
				// to the text.
				if (p3 >= 0)
				{
					if (p3 < p1)
					{
						// è prima delle virgolette quindi è un commento
						linea = item.Substring(0, p3);
						// The assignments to linea and to the quote positions are discarded,
						// because continue skips to the next line.
						p1 = -1; p2 = -1;
						continue;
					}
					else if (p3 > p2)
					{
						// è dopo le virgolette di chiusura quindi le resetto in quando il punto e virgola spezza la linea
						linea = item.Substring(0, p3);
					}
					else
					{
						// comprende la descrizione da mandare ad LIN quindi continuo normalmente
					}
				}

				if (p2 < p1) continue;

				// For 12,IT,100,EPOP,"Hello" the quote is at 15, so Descr is Hello and Campi is
				// the first 14 characters, "12,IT,100,EPOP"; the character just before the quote,
				// normally the comma, is dropped.
				string Descr = linea.Substring(p1 + 1, p2 - p1 - 1);
				string Campi = linea.Substring(0, p1 - 1);

				string[] Valori = Campi.Split(',');
				// Exactly four fields are required; commas inside the text do not count, because
				// only the part before the quote is split.
				if (Valori.Count() != 4) continue;

				int Index;
				// Lines whose index is not an integer are skipped.
				if (Int32.TryParse(Valori[0], out Index))
				{
					TextData Dat;
					Dat = new TextData();
					Dat.Index = Index;

					Dat.Lang = EnumLang.UNKNOW;
					if (Valori[1].Equals("IT", StringComparison.OrdinalIgnoreCase)) Dat.Lang = EnumLang.IT;
					if (Valori[1].Equals("EN", StringComparison.OrdinalIgnoreCase)) Dat.Lang = EnumLang.EN;
					if (Valori[1].Equals("FR", StringComparison.OrdinalIgnoreCase)) Dat.Lang = EnumLang.FR;
					if (Valori[1].Equals("ES", StringComparison.OrdinalIgnoreCase)) Dat.Lang = EnumLang.ES;
					if (Valori[1].Equals("DE", StringComparison.OrdinalIgnoreCase)) Dat.Lang = EnumLang.DE;
					if (Valori[1].Equals("RU", StringComparison.OrdinalIgnoreCase)) Dat.Lang = EnumLang.RU;

					// Unlike the index, the version is parsed with Int32.Parse, so a non-numeric
					// version field throws out of the whole read.
					Dat.MaxVer = Int32.Parse(Valori[2]);
					Dat.MinVer = 0;

					Dat.Type = TypeInstrument.UNKNOW;
					if (Valori[3].Equals("EPOP", StringComparison.OrdinalIgnoreCase)) Dat.Type = TypeInstrument.EPOP;
					// OPEP is accepted as another spelling of EPOP and is written back as EPOP.
					if (Valori[3].Equals("OPEP", StringComparison.OrdinalIgnoreCase)) Dat.Type = TypeInstrument.EPOP;
					if (Valori[3].Equals("OP", StringComparison.OrdinalIgnoreCase)) Dat.Type = TypeInstrument.OP;
					if (Valori[3].Equals("EP", StringComparison.OrdinalIgnoreCase)) Dat.Type = TypeInstrument.EP;

					// Only entries with both a known type and a known language are kept; the text
					// assigned in the else branch is discarded.
					if (Dat.Type != TypeInstrument.UNKNOW && Dat.Lang != EnumLang.UNKNOW)
					{
						Dat.Text = Descr;
						Text.Add(Dat);
					}
					else
					{
						Dat.Text = Descr;
					}
				}
			}
			return Text;
		}

		/// <summary>
		/// Returns one IconData per line of the list file, in file order and with no checks, so
		/// blank lines become entries with an empty file name.
		/// </summary>
		public static List<IconData> ReadIconsList(string FileName)
		{
			List<IconData> Text = new List<IconData>();
			 
			string Path = System.IO.Path.GetDirectoryName(FileName);

			string[] righe = File.ReadAllLines(FileName);
			foreach (string item in righe)
			{
				IconData Dat;
				Dat = new IconData();
				Dat.FileName = item;
				Text.Add(Dat);
			}
			return Text;
		}

		/// <summary>
		/// EPOP marks a text shared by both instrument types; once an index needs different texts,
		/// ChangeType and AddTypeOP split it into EP and OP entries.
		/// </summary>
		public enum TypeInstrument
		{
			EPOP,
			EP,
			OP,
			UNKNOW,
		}

		/// <summary>
		/// One text variant: the same Index can appear several times, distinguished by Lang, Type
		/// and the inclusive range MinVer to MaxVer.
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
#endregion

		/// <summary>
		/// The default char comparer orders keys by their UTF-16 code value.
		/// </summary>
		public static SortedDictionary<char, int> xxSortByCharacterCode(Dictionary<char, int> charCount)
		{


			return new SortedDictionary<char, int>(charCount);
		}

		/// <summary>
		/// Overwrites the file with UTF-8 text: a heading line, then one line per character giving
		/// the character, its numeric code and its count.
		/// </summary>
		public static void xxWriteToFile(string filename, SortedDictionary<char, int> sortedOccurrences)
		{
			using (StreamWriter writer = new StreamWriter(filename, false, Encoding.UTF8)) // false per sovrascrivere il file esistente
			{
				writer.WriteLine("Occorrenze dei caratteri nella stringa, ordinate per codice carattere:");
				foreach (var kvp in sortedOccurrences)
				{
					writer.WriteLine($"Carattere: '{kvp.Key}' (Codice: {(int)kvp.Key}), Occorrenze: {kvp.Value}");
				}
			}
		}


		#region Traduzioni
		/// <summary>
		/// Restituisce la lingua in chiaro
		/// </summary>
		/// <param name="lingua"></param>
		/// <returns></returns>
		private static string NomeLingua(EnumLang lingua)
		{
			// Gives the language name written in that language; UNKNOW, and any value not listed,
			// yields "Not found".
			switch (lingua)
			{
				case EnumLang.IT: return "Italiano";
				case EnumLang.EN: return "English";
				case EnumLang.FR: return "Français";
				case EnumLang.ES: return "Español";
				case EnumLang.DE: return "Deutsch";
				case EnumLang.RU: return "Русский";
			}
			return "Not found";
		}
		/// <summary>
		/// Looks for nome only while no tag has been found yet (lenTag is 0), starting just after
		/// posTag. On a match it records the code and the tag length; without a match posTag
		/// becomes -1 and TagCode is left as it was.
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
		#endregion

		#region via USB manual upgrade
		/// <summary>
		/// Fills memory with a configuration image for one instrument and profile. Each field goes
		/// to a fixed byte offset, partly taken from the profile through the converter and partly
		/// fixed defaults, and the layout differs between protocol 41 and 42. The method returns
		/// false without touching memory when the protocol or extension is out of range.
		/// </summary>
		public bool CreaConfigurazione(IPressRight Strumento, PressRightProfile Profilo)
        {
			PressRightProfileConverter Converter = new PressRightProfileConverter(Strumento.Protocol, Strumento.Extension, Profilo);

			bool PressaElettrica = Strumento.PressaElettrica;
			int Protocol = Strumento.Protocol;
			int Extension = Strumento.Extension;
			int NumPhases = Strumento.MaxNumPhases;

			bool Res = false;
			bool Ac;
			ushort TouchLeftUp, TouchLeftDw, TouchRightUp, TouchRightDw;
			Ac = Strumento.ReadTouchCalibrationValue(out TouchLeftUp, out TouchLeftDw, out TouchRightUp, out TouchRightDw);
			// Only protocol 41 or 42 with extension 76 to 81 is accepted; any other combination
			// returns before the buffer is cleared, so memory keeps its previous contents.
			if (Protocol >= 41 && Protocol <= 42 && Extension >= 76 && Extension <= 81) Res = true;
			if (!Res) return false;
			// Clearing first makes every offset not written below, such as the gap from 72 to 92,
			// read as zero.
			ClearMemoryBuffer();

			// Protocol 42 places the hidden-item options at 43–45 and leaves 56–57 at zero for
			// users; protocol 41 stores only the L and H bytes, at 56–57.
			if (Protocol >= 42)
			{
				Scrivi1byte(43, Converter.OpzioniVociNascosteL());
				Scrivi1byte(44, Converter.OpzioniVociNascosteH());
				Scrivi1byte(45, Converter.OpzioniVociNascosteU());
			}
			Scrivi1byte(46, NumPhases);
			Scrivi1byte(48, Converter.VociConPasswordL());
			Scrivi1byte(49, Converter.VociConPasswordH());
			Scrivi1byte(50, 0);       // bEco
			Scrivi1byte(51, 0);       // sEco
			Scrivi1byte(52, 5);       // bLcdContrast
			Scrivi1byte(53, Converter.WaitReturn());
			Scrivi1byte(54, 0);       // arrendamento
			Scrivi1byte(55, 0);       // macchina_demo
			if (Protocol >= 42)
			{
				Scrivi1byte(56, 0);			   // Users 
				Scrivi1byte(57, 0);			   // Users 
			}
			else
			{
				Scrivi1byte(56, Converter.OpzioniVociNascosteL());
				Scrivi1byte(57, Converter.OpzioniVociNascosteH());
			}
			Scrivi1byte(58, Profilo.decimaliForza);
			// The kilonewton flag is stored as 1 or 0.
			if (Profilo.ForzaInChilonewton) Scrivi1byte(59, 1); else Scrivi1byte(59, 0);
			Scrivi2byte(60, 1000);  // NminAd
			Scrivi2byte(62, 0);     // BminAD
			Scrivi1byte(64, 2);     // FiltroForzaOpt
			Scrivi1byte(65, 0);     // Never used
			Scrivi2byte(66, 1000);  // CorrAdWorkN
			Scrivi2byte(68, 0);     // CorrAdWorkN
			Scrivi1byte(70, 3);     // Nvalori_medi
			Scrivi1byte(71, 6);     // Ora solare o legale



			// Under protocol 41 the text takes a length byte plus 6 bytes, covering 93 to 99, just
			// before the options at 100.
			if (Protocol < 42) ScriviTestoInBuffer(93, "PASSW0", 6, Strumento);        // Password per autorizzare modifiche alla ver software


			Scrivi1byte(100, Converter.OpzioniStrumentoL());
			Scrivi1byte(101, Converter.OpzioniStrumentoH());
			Scrivi1byte(102, 0);            // config.SetPal
			Scrivi1byte(103, 6);            // config.Indirizzo
			Scrivi1byte(104, Converter.OpzioniStrumentoW());
			Scrivi1byte(105, 0);            // bRelEn
			// The field length comes from the instrument; the next field starts at 132.
			ScriviTestoInBuffer(106, Profilo.NomeStrumento, Strumento.DimNomeStrumento, Strumento);       // NomeProgramma (lungh 20+1 - 106)

			// Two-byte fields take consecutive even offsets, each stored low byte first.
			Scrivi2byte(132, 1);            // xSetup
			Scrivi2byte(134, 90);           // xPhase
			Scrivi2byte(136, 91);           // xStats
			Scrivi2byte(138, 3);            // xScanUser
			Scrivi2byte(140, 7);            // xOlio
			Scrivi2byte(142, 2000);         // xSicMan
			Scrivi2byte(144, 2001);         // xSicHW
			Scrivi2byte(146, 2002);         // xSicSW
			Scrivi2byte(148, 2008);         // xSicREg
			Scrivi2byte(150, 2014);         // xSicTeleSW
			Scrivi2byte(152, 2015);         // xSicTeleHW
			Scrivi2byte(154, 2017);         // xSicTestLoad
			Scrivi2byte(156, 24);          // xJogPPR
			Scrivi2byte(158, 90);           // xSingleGeo
			Scrivi2byte(160, 91);           // xPhaseGeo
			Scrivi2byte(162, 32);          // xGeoPlatform
			Scrivi2byte(164, 33);           // xGeoCupola
			Scrivi2byte(166, 0);            // xAllPhase
			Scrivi2byte(168, 0);            // xCodice
			Scrivi2byte(170, 0);            // xBackToWork
			Scrivi2byte(172, 0);            // xParamC
			Scrivi2byte(174, 0);            // xParamA
			Scrivi2byte(176, 0);            // xParamAcc
			Scrivi2byte(178, 0);            // xCondizMan
			Scrivi1byte(180, 0);            // bCodice
			Scrivi1byte(181, 0);            // bRotaz
			Scrivi1byte(192, 0);            // IniziaEco
			Scrivi1byte(193, 0);            // Isteresi LCD
			Scrivi1byte(201, 0);            // JobUsed
			Scrivi1byte(202, 1);            // Unused
			Scrivi2byte(203, 0);            // Unused
			Scrivi2byte(205, 0);            // Unused
			Scrivi1byte(207, 1);            // Unused
			Scrivi1byte(208, Converter.OpzioniStrumentoU());
			Scrivi1byte(209, 5);            // Reserved
			Scrivi1byte(210, 6);            // Reserved
			Scrivi1byte(211, 7);            // Reserved
			Scrivi2byte(216, 1000);         // Gradini
			Scrivi2byte(218, 0);            // Gradini
			Scrivi2byte(220, 1000);         // Gradini
			Scrivi2byte(222, 0);            // Gradini
			Scrivi2byte(224, 1000);         // Gradini
			Scrivi2byte(226, 0);            // Gradini
			Scrivi2byte(228, 1000);         // Gradini
			Scrivi2byte(230, 0);            // Gradini
			Scrivi2byte(232, 1000);         // Gradini
			Scrivi2byte(234, 0);            // Gradini
			Scrivi2byte(236, 1000);         // Gradini
			Scrivi2byte(238, 0);            // Gradini
			Scrivi1byte(240, 0);            // Unused, lcdContrast nella doc
			Scrivi1byte(242, Converter.OpzioniStrumentoW());
			Scrivi1byte(243, 0);            // Unused
			Scrivi1byte(244, Converter.OpzioniFasiH());
			Scrivi1byte(245, 0);            // Unused
			Scrivi1byte(246, 0);            // Lingua
			Scrivi2byte(247, 0);            // Unused
			Scrivi1byte(249, 0);            // Unused
			// The force threshold is stored in tens and truncated: 125 becomes 12.5, which is
			// stored as 12.
			Scrivi2byte(250, (int)(Profilo.BassaForzaN / 10f));       // Soglia di forza vicino allo zero
			if (Protocol < 42) 
            {
				// Under protocol 41 this 13-byte text uses 255 to 268, ending right before the
				// block at 269.
				ScriviTestoInBuffer(255, "SetPointName", 13, Strumento);
			}

			Scrivi1byte(269, 0);            // ModalitaHMI
			Scrivi1byte(270, 0);            // ModalitaHMI
			Scrivi1byte(271, 0);            // ModalitaHMI
			Scrivi1byte(272, 0);            // ModalitaHMI
			Scrivi1byte(273, 0);            // ModalitaHMI
			Scrivi1byte(274, 0);            // ModalitaHMI
			Scrivi1byte(275, 0);            // ModalitaHMI
			Scrivi1byte(276, 0);            // ModalitaHMI
			Scrivi1byte(277, 0);            // ModalitaHMI
			Scrivi1byte(278, 0);            // ModalitaHMI
			Scrivi1byte(279, 0);            // ModalitaHMI
			Scrivi1byte(280, 0);            // ModalitaHMI
			Scrivi1byte(281, 0);            // ModalitaHMI
			Scrivi1byte(282, 0);            // ModalitaHMI
			Scrivi1byte(283, 0);            // ModalitaHMI

			Scrivi2byte(284, Converter.ForzaDiInizio());    // sogliaForza
			Scrivi2byte(286, 74);           // PosAds_1ON 
			Scrivi2byte(288, 970);          // PosAds_1OFF
			Scrivi2byte(290, 106);          // PosAds_2ON 
			Scrivi2byte(292, 924);          // PosAds_2OFF

			Scrivi1byte(302, 0);            // Unused
			Scrivi1byte(303, 0);            // Unused
			Scrivi1byte(304, 0);            // Unused
			Scrivi1byte(305, 0);            // Unused
			Scrivi1byte(306, 0);            // Unused
			Scrivi1byte(307, 0);            // Unused
			Scrivi1byte(308, 0);            // Unused
			Scrivi1byte(309, 0);            // Unused
			Scrivi1byte(310, 0);            // Unused
			Scrivi1byte(311, 0);            // Unused
			Scrivi1byte(312, 0);            // Unused
			Scrivi1byte(313, 0);            // Unused
			ScriviTestoInBuffer(314, Converter.NomeIngressoTest(1), 13, Strumento);    // NomeInCone1
			ScriviTestoInBuffer(328, Converter.NomeIngressoTest(2), 13, Strumento);    // NomeInCone2
			ScriviTestoInBuffer(342, Converter.NomeIngressoTest(3), 13, Strumento);    // NomeInCone3

			// Output names are 14-byte slots spaced 14 apart. Protocol 42 has four names starting
			// at 384, while protocol 41 has three starting at 398 and writes nothing at 384.
			if (Protocol >= 42)
            {
				// 40300 fits in two bytes and is stored as 0x6C, 0x9D.
				Scrivi2byte(381, 40300); // 40300 HL UsConfigOutputsCyHMIDelay
				Scrivi1byte(383, 8);     // 8 UbInitSequence
				ScriviTestoInBuffer(384, "OUTPUT 1", 13, Strumento);
				ScriviTestoInBuffer(398, "OUTPUT 2", 13, Strumento);
				ScriviTestoInBuffer(412, "OUTPUT 3", 13, Strumento);
				ScriviTestoInBuffer(426, "OUTPUT 4", 13, Strumento);
			}
			else
            {
				ScriviTestoInBuffer(398, "OUTPUT 1", 13, Strumento);
				ScriviTestoInBuffer(412, "OUTPUT 2", 13, Strumento);
				ScriviTestoInBuffer(426, "OUTPUT 3", 13, Strumento);
			}
			#region NomiOut
			Scrivi1byte(440, 0);            // NomeUscite
			Scrivi1byte(441, 0);            // NomeUscite
			Scrivi1byte(442, 0);            // NomeUscite
			Scrivi1byte(443, 0);            // NomeUscite
			Scrivi1byte(444, 0);            // NomeUscite
			Scrivi1byte(445, 0);            // NomeUscite

			// Only protocol 41 writes 446 and 447, where 447 holds 2 for an electric press and 1
			// otherwise.
			if (Protocol < 42)
            {
				// Ver 352 bBypassMarcoPressioneElettrica e NomeBypassMarcoElettrico
				Scrivi1byte(446, 0);      // MarcoElettricoWithInput[e]


				if (PressaElettrica) Scrivi1byte(447, 2);      // MarcoElettricoWithInput[e]
				else Scrivi1byte(447, 1);      // MarcoElettricoWithInput[e]
			}

			
			#endregion


			// Sixteen input codes go to 448–463 and sixteen output codes to 464–479, one byte
			// each, keeping only the low byte of each value.
			for (int i = 0; i < 16; i++)
            {
				Scrivi1byte(448 + i, Converter.CodiceInput(i));
			}
			for (int i = 0; i < 16; i++)
			{
				Scrivi1byte(464 + i, Converter.CodiceOutput(i));
			}

			Scrivi2byte(480, Converter.ForzaJog());      // ForzaRitornoContrasto (N)
			Scrivi1byte(484, Converter.Accelerazione());      // VelRitorno
			Scrivi1byte(485, Converter.Decelerazione());      // AccRitorno
			Scrivi1byte(486, Profilo.GEARdenom5);      // AccRitorno
			Scrivi1byte(488, Converter.ForzaDiscesaToccare());         // ForzaDiscesaToccare (N)
			Scrivi1byte(489, 10);       // MaxForzaRunDown (N)
			Scrivi1byte(490, Profilo.HiPrecisionInPos);       // HiPrecisionInPos A in centesimi
			Scrivi1byte(491, Profilo.LowPrecisionInPos/10);       // PosizioneStazionamento A in centesimi
			Scrivi2byte(492, 250);      // CorsaFinePress (N)
			Scrivi2byte(494, 5);        // TimerInPos (t/10)
			// The scaled values are truncated toward zero when cast, so a QuotaIngrassaggio of 1.5
			// is stored as 150.
			Scrivi2byte(496, (long)(Profilo.QuotaIngrassaggio * 100f));   // QuotaIngrassaggio in 0.00001mm
			Scrivi2byte(498, (long)(Profilo.SpeedMaxMMSEC * 10f));        // VelCorsaLavoroMassima in 0.00001mm/s
			Scrivi2byte(502, Profilo.CorsaUtile*100);      // CorsaUtile
			Scrivi2byte(504, Converter.ForzaMassima());     // ForzaMassima
			Scrivi2byte(506, Converter.ForzaCollisione());      // ForzaCollisione
			Scrivi1byte(508, 1);      // FiltroForza (valore di default)
			Scrivi1byte(509, 10);     // TempoLetturaAds (valore di default)
			Scrivi1byte(510, Profilo.CorrenteMotoreA);     // CorrenteMaxMotore (valore di default)
			Scrivi1byte(511, Converter.OpzioniConfigCilindro());      // RidimensionaCil+DisabilitaSicurezze+Modalita avanzaggio

			// Each 16-byte text occupies 17 bytes including its length byte, so these fields sit
			// 17 apart.
			ScriviTestoInBuffer(768, "HOST0", 16, Strumento);         // IP_port (valore di default)
			ScriviTestoInBuffer(785, "USER0", 16, Strumento);         // IP_port
			ScriviTestoInBuffer(802, "PASSW0", 16, Strumento);        // IP_port

			ScriviTestoInBuffer(819, "Tool A", 10, Strumento);        // ToolNameA
			ScriviTestoInBuffer(830, "Tool B", 10, Strumento);        // ToolNameB
			ScriviTestoInBuffer(841, "Tool C", 10, Strumento);        // ToolNameC

			ScriviTestoInBuffer(852, "", 28, Strumento);              // Unused

			ScriviTestoInBuffer(881, "BOX 1", 14, Strumento);         // BoxName
			ScriviTestoInBuffer(896, "BOX 2", 14, Strumento);         // BoxName
			ScriviTestoInBuffer(911, "BOX 3", 14, Strumento);         // BoxName
			ScriviTestoInBuffer(926, "BOX 4", 14, Strumento);         // BoxName
			ScriviTestoInBuffer(941, "BOX 5", 14, Strumento);         // BoxName
			ScriviTestoInBuffer(956, "BOX 6", 14, Strumento);         // BoxName
			ScriviTestoInBuffer(971, "BOX 7", 14, Strumento);         // BoxName
			ScriviTestoInBuffer(986, "BOX 8", 14, Strumento);         // BoxName

			// Bytes 1017 to 1020 hold 192, 168, 1, 1 in that order; port 1003 is stored as 0xEB,
			// 0x03.
			Scrivi1byte(1016, 0);           // IP_use_dhcp
			Scrivi1byte(1017, 192);         // IP_address, IP_gateway
			Scrivi1byte(1018, 168);
			Scrivi1byte(1019, 1);
			Scrivi1byte(1020, 1);
			Scrivi2byte(1021, 1003);     // IP_Port

			ScriviTestoInBuffer(1024, Converter.NomeIngressoEnable(1), 20, Strumento);
			ScriviTestoInBuffer(1045, Converter.NomeIngressoEnable(2), 20, Strumento);
			ScriviTestoInBuffer(1066, Converter.NomeIngressoEnable(3), 20, Strumento);  // Usato per vedere se il tester 3 fasi è installato
			ScriviTestoInBuffer(1386, "TEST_JOB", 10, Strumento);        // test_job_name

			// Res is already true at this point, because of the early return; CreaPuntatori runs
			// only if CreaNomiUM succeeds.
			if (Res) Res = CreaNomiUM(Strumento);
			if (Res) Res = CreaPuntatori(Strumento);

			return Res;
		}

		/// <summary>
		/// Crea la tabella dei nomi della unità di misura
		/// </summary>
		/// <returns></returns>
		bool CreaNomiUM(IPressRight Strumento)
		{
			// The count matches the slots written below: 1537 to 1636 in steps of 3 makes 34
			// entries.
			Scrivi1byte(1536, 34);       // ByNumUnitaMisura SIZE

			// The first slot is an empty unit name, padded to three spaces.
			ScriviUMInBuffer(1537, "", Strumento);
			ScriviUMInBuffer(1540, "N", Strumento);
			ScriviUMInBuffer(1543, "daN", Strumento);
			ScriviUMInBuffer(1546, "kN", Strumento);
			ScriviUMInBuffer(1549, "lb", Strumento);

			ScriviUMInBuffer(1552, "m", Strumento);
			ScriviUMInBuffer(1555, "mm", Strumento);
			// How µ and ° are stored depends on Strumento.EncodeString; the slots assume three
			// bytes per unit.
			ScriviUMInBuffer(1558, "µm", Strumento);
			ScriviUMInBuffer(1561, "in", Strumento);

			ScriviUMInBuffer(1564, "°C", Strumento);
			ScriviUMInBuffer(1567, "°F", Strumento);

			ScriviUMInBuffer(1570, "Bar", Strumento);
			ScriviUMInBuffer(1573, "sec", Strumento);

			ScriviUMInBuffer(1576, "W", Strumento);
			ScriviUMInBuffer(1579, "V", Strumento);
			ScriviUMInBuffer(1582, "mV", Strumento);
			ScriviUMInBuffer(1585, "A", Strumento);
			ScriviUMInBuffer(1588, "µA", Strumento);
			ScriviUMInBuffer(1591, "mA", Strumento);
			ScriviUMInBuffer(1594, "ohm", Strumento);

			ScriviUMInBuffer(1597, "Oz", Strumento);
			ScriviUMInBuffer(1600, "kg", Strumento);
			ScriviUMInBuffer(1603, "t", Strumento);

			ScriviUMInBuffer(1606, "Yd", Strumento);
			ScriviUMInBuffer(1609, "ft", Strumento);

			ScriviUMInBuffer(1612, "l", Strumento);
			ScriviUMInBuffer(1615, "gal", Strumento);

			ScriviUMInBuffer(1618, "m/s", Strumento);
			ScriviUMInBuffer(1621, "ips", Strumento);

			ScriviUMInBuffer(1624, "Pa", Strumento);
			ScriviUMInBuffer(1627, "CV", Strumento);

			ScriviUMInBuffer(1630, "°", Strumento);             // 180
			ScriviUMInBuffer(1633, "rad", Strumento);

			ScriviUMInBuffer(1636, "%", Strumento);             // 182

			return true;
		}
		/// <summary>
		/// Crea le variabili puntatori
		/// </summary>
		/// <returns></returns>
		bool CreaPuntatori(IPressRight Strumento)
        {
			// ConfigSize is set here and used only in the older format branch, as the size written
			// at Setup.PtrSizeStruct.
			ConfigSize = Setup.SizeOfConfig;
			// Formats above 29 carry only a four-character signature at 7–10 and the format number
			// at 11. Older formats use a different signature and also get the memory pointers
			// computed below.
			if (Strumento.FormatoNVRAM > 29)
            {
				Scrivi1byte(7, 'P');
				Scrivi1byte(8, 'R');
				Scrivi1byte(9, 'E');
				Scrivi1byte(10, '1');
				Scrivi1byte(11, Strumento.FormatoNVRAM);
			} else
            {
				// The pointers are carved downward from the top of NVRAM. With NVRamSize 524288,
				// FieldBusMemorySize 1000 and MyBufferSize 2000, TestResultBase is 524062,
				// MemoryBase is 523062 and BufferData is 521062.
				uint InitData = ConfigSize; // ho finito i dati normali
				uint NVramSize = Strumento.NVRamSize;
				uint TestResultBase = NVramSize - 226;
				uint MemoryBase = (uint)(TestResultBase - Strumento.FieldBusMemorySize);
				uint MyBufferBase = (uint)(MemoryBase - Strumento.MyBufferSize);
				uint BufferData = MyBufferBase;    // rimango a decidere se devo salvarmi i dati precedenti o lavorare su un buffer
												// scrivo i puntatori
				Scrivi1byte(7, 'C');
				Scrivi1byte(8, 'S');
				Scrivi1byte(9, 'Q');
				Scrivi1byte(10, 'V');
				Scrivi1byte(11, Strumento.FormatoNVRAM);
				// Each pointer takes three bytes, low byte first, at 32, 38 and 41.
				Scrivi3byte(32, MemoryBase);
				Scrivi3byte(38, TestResultBase);
				Scrivi3byte(41, BufferData);
				Scrivi2byte(Setup.PtrSizeStruct, InitData);
			} 

			return true;
        }

		/// <summary>
		/// Zeroes the whole buffer so that a fresh configuration carries no bytes from an earlier
		/// one.
		/// </summary>
		void ClearMemoryBuffer()
		{
			for (uint i = 0; i < memory.Length; i++)
			{
				memory[i] = 0;
			}
		}
		/// <summary>
		/// BitConverter.GetBytes uses host byte order; on little-endian hosts data[0] is the low
		/// byte, so 300 is stored as 44. An address beyond the buffer throws
		/// IndexOutOfRangeException.
		/// </summary>
		void Scrivi1byte(long addr, int value)
		{
			byte[] data = BitConverter.GetBytes(value);
			memory[addr] = data[0];
		}
		/// <summary>
		/// The long overload yields 8 bytes, of which only the lowest two are kept, low first: 1000
		/// becomes 0xE8, 0x03, and bits above 16 are dropped.
		/// </summary>
		void Scrivi2byte(long addr, long value)
		{
			byte[] data = BitConverter.GetBytes(value);
			memory[addr + 0] = data[0];
			memory[addr + 1] = data[1];
		}
		/// <summary>
		/// Keeps three bytes, enough for values up to 16777215, which covers every address in the
		/// 0x80000-byte buffer.
		/// </summary>
		void Scrivi3byte(long addr, long value)
		{
			byte[] data = BitConverter.GetBytes(value);
			memory[addr + 0] = data[0];
			memory[addr + 1] = data[1];
			memory[addr + 2] = data[2];
		}
		/// <summary>
		/// Writes a unit name padded to three characters, without a length byte; the slots are 3
		/// bytes apart, so a name that encodes to more than three bytes runs into the next slot.
		/// </summary>
		void ScriviUMInBuffer(long addr, string UM, IPressRight Strumento)
		{
			UM = UM.PadRight(3);
			byte[] bytes = Strumento.EncodeString(UM);
			for (int i = 0; i < bytes.Length; i++)
			{
				Scrivi1byte(addr + i, bytes[i]);
			}
		}
		/// <summary>
		/// Writes a length-prefixed text. The byte at addr holds the encoded length, capped at Len,
		/// and the next Len bytes hold the text followed by zeros, Len + 1 bytes in all. For
		/// example, "Tool A" with Len 10 at 819 puts 6 at 819, the text at 820–825, and zeros at
		/// 826–829.
		/// </summary>
		void ScriviTestoInBuffer(long addr, string text, int Len, IPressRight Strumento)
		{
			byte[] bytes = Strumento.EncodeString(text);
			if (bytes.Length > Len) Array.Resize(ref bytes, Len);
			Scrivi1byte(addr, bytes.Length);
			for (int i = 0; i < Len; i++)
			{
				if (i < bytes.Length) Scrivi1byte(addr + i + 1, bytes[i]);
				else
					Scrivi1byte(addr + i + 1, 0);
			}
		}

		/// <summary>
		/// The configuration image is 0x80000 bytes (524288); all Scrivi helpers index it directly
		/// by address.
		/// </summary>
		public byte[] memory = new byte[0x80000];
		/// <summary>
		/// Set by CreaPuntatori from Setup.SizeOfConfig.
		/// </summary>
		public uint ConfigSize = 0;
		#endregion

	}
}
