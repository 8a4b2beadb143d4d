/*
 * Parses one font block from the lines of a C source file. The block has a comment banner, a
 * header with five byte fields, a table that gives each glyph a width and an offset, and the glyph
 * bitmap rows, all written as "0x.." byte literals. The file-reading constructor cuts out the
 * header text and the data block, then runs EstraiInfoBase, EstraiPuntatori, EstraiCaratteri and
 * ControllaPuntatori in that order, because each step uses the arrays or fields the step before it
 * filled. CambiaCarattere lets glyphs be copied in from another font. GeneraLinee then recomputes
 * every offset and writes the whole block back out as source lines.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace PRsetup2
{
    class FontC
    {
        #region "Variabili pubbliche"

        public string nomeFont;
        /// <summary>
        /// Set from the five header lines: id and info are one byte each, while first, last and
        /// height are two bytes each. The codes first..last form the character range, and height is
        /// the number of bitmap rows in every glyph.
        /// </summary>
        public int id, info;
        public int first, last, height, numeroCaratteri;
        /// <summary>
        /// carattere and puntatori are parallel arrays indexed by code minus first, so index 0
        /// holds the glyph for code first.
        /// </summary>
        public datiCarattere[] carattere;
        public datiPuntatore[] puntatori;
        public string[] testaFont;
        /// <summary>
        /// Holds the data block only while the constructor runs; it is set to null once the glyphs
        /// have been extracted.
        /// </summary>
        string[] lineaC;
        /// <summary>
        /// The header byte lines, kept word for word so that GeneraLinee can write them back
        /// unchanged.
        /// </summary>
        public string[] lineaInfo;

        #endregion

        #region "Costruttori"

        /// <summary>
        /// Sets only the count; every other field and array stays at its default.
        /// </summary>
        public FontC(int numeroCaratteri)
        {
            this.numeroCaratteri = numeroCaratteri;
        }

        /// <summary>
        /// inizioFont must point at the banner line just before the font's first comment line. The
        /// data block ends at the first following line that contains "}".
        /// </summary>
        public FontC(string[] lineeFile, int inizioFont)
        {
            string d;
            int i = inizioFont;
            for (; i < lineeFile.Length; i++)
            {
                d = lineeFile[i];
                if (d.Contains(" * Font header"))
                {
                    break;
                }
            }
            // testaFont takes the lines from inizioFont up to two lines before " * Font header",
            // which leaves out the banner opener and the header title. GeneraLinee writes those
            // two lines again itself. The font name is then read from the third of these lines,
            // starting at character 13.
            testaFont = new string[i - inizioFont - 1];
            Array.Copy(lineeFile, inizioFont, testaFont, 0, testaFont.Length);

            // Estraggo il nome del font
            // " * Font Name:     /OTF/lato20J.ttf"
            nomeFont = testaFont[2].Substring(13).Trim();


            // The data block starts at the banner opener one line above " * Font header", so the
            // searches that follow still find that title.
            int inizioC = i - 1;
            for (; i < lineeFile.Length; i++)
            {
                d = lineeFile[i];
                if (d.Contains("}"))
                {
                    break;
                }
            }
            // The length leaves out the line that contains "}", so lineaC stops just before the
            // closing brace.
            lineaC = new string[i - inizioC];
            Array.Copy(lineeFile, inizioC, lineaC, 0, lineaC.Length);

            // The order matters: EstraiInfoBase sizes the arrays, EstraiPuntatori fills the widths
            // that EstraiCaratteri needs, and ControllaPuntatori reads the extracted glyph rows.
            EstraiInfoBase();
            EstraiPuntatori();
            EstraiCaratteri();
            ControllaPuntatori();
            lineaC = null;
        }


        #endregion

        #region "Funzioni private"

        // Controllo la struttura dei dati
        private void EstraiCaratteri()
        {
            string d;
            int i = 0;
            int j = 0;
            // Non sono sempre in ordine
            for (int m = this.first; m <= this.last; m++)
            {
                // i is never reset, so each search for a glyph header continues from where the
                // previous glyph's rows ended.
                for (; i < lineaC.Length; i++)
                {
                    d = lineaC[i];
                    if (d.Contains(" * Character - "))
                    {
                        // Glyph headers must appear in ascending code order starting at first; any
                        // other code throws.
                        if (int.Parse(d.Substring(14)) != m)
                            throw new Exception(string.Format("La linea {0} dovrebbe essere l'intestazione del carattere {1}", d, m));
                        break;
                    }
                }

                // Skips the header title and its closing banner line to reach the first bitmap
                // row.
                int inizio = i + 2;
                i = inizio;
                // Each row must hold exactly this many bytes. For example, width 5 needs 10 bits,
                // which rounds up to 2 bytes.
                int numeroByte = this.CalculateBytesPerLine(puntatori[j].Width);
                // Devo verificare la corretta terminazione del carattere
                // Non sono sempre delle join linee uguali
                for (; i < lineaC.Length; i++)
                {
                    d = lineaC[i];
                    var b = ExtractBytesFromLine(d);
                    if (numeroByte != b.Length)
                        break;
                }
                // Counts the consecutive rows that have the expected byte count. A count that
                // differs from height is only logged and does not stop parsing.
                int linee = i - inizio;

                if (linee != this.height)
                {
                    Debug.Print(string.Format("Errore nel font {0}: Numero linee del carattere {1} non corretto = {2}", this.nomeFont, m, linee));
                }
                // Exactly height lines are copied, whatever the count above. Copying throws if
                // fewer than height lines remain in the block.
                string[] caratteri = new string[this.height];
                Array.Copy(lineaC, inizio, caratteri, 0, caratteri.Length);
                // Trasformo le linee non corrette in linee stringa vuote
                // I dati sono messi in coda, ed è questo il motivo delle terminazioni differenti
                for (int k = 0; k < caratteri.Length; k++)
                {
                    // Any copied line without the expected byte count, such as a blank separator,
                    // is stored as an empty string and is written back as an empty line.
                    if (numeroByte != ExtractBytesFromLine(caratteri[k]).Length)
                        caratteri[k] = "";
                }
                carattere[j] = new datiCarattere(m, puntatori[j].Width, caratteri);
                j++;
            }
            return;
        }


        /// <summary>
        /// Checks each glyph's first row length and stored offset against a layout rebuilt from
        /// scratch. Offsets that don't match are overwritten and logged.
        /// </summary>
        private bool ControllaPuntatori()
        {
            bool differenza = false;
            // Offsets count 8 header bytes plus 4 table bytes per glyph (1 for width and 3 for
            // offset). With 95 glyphs, the first glyph's data starts at 8 + 380 = 388.
            int offsetAttuale = 8 + puntatori.Length * 4;
            for (int i = 0; i < puntatori.Length; i++)
            {
                // Controllo i bytes 
                byte[] linea = ExtractBytesFromLine(carattere[i].lineaC[0]);
                int numeroByte = CalculateBytesPerLine(puntatori[i].Width);
                if (numeroByte != linea.Length)
                    differenza = true;
                if (puntatori[i].offset != offsetAttuale)
                    differenza = true;
                if (differenza)
                {
                    Debug.Print(string.Format("Errore puntatore font {0} carattere - {1}", nomeFont, i + first));
                    puntatori[i].offset = offsetAttuale;
                }
                // Each glyph takes height × bytes-per-row bytes. For example, height 20 and width
                // 10 (3 bytes per row) move the next offset from 388 to 448.
                offsetAttuale += (height * numeroByte);
            }
            return differenza;
        }

        /// <summary>
        /// Reads two table lines per glyph: a one-byte width, then a three-byte offset with its
        /// least significant byte first.
        /// </summary>
        private void EstraiPuntatori()
        {
            string d;
            int i = 0;
            // Trovo le informazioni
            for (; i < lineaC.Length; i++)
            {
                d = lineaC[i];
                if (d.Contains(" * Font Glyph Table"))
                {
                    break;
                }
            }
            // Skips the table title and its closing banner line.
            int inizioDati = i + 2;
            for (; i < lineaC.Length; i++)
            {
                d = lineaC[i];
                if (d.Contains(" * Font Characters"))
                {
                    break;
                }
            }
            // Leaves out the banner opener that sits just above " * Font Characters".
            string[] puntatoriTxt = new string[i - inizioDati - 1];
            Array.Copy(lineaC, inizioDati, puntatoriTxt, 0, puntatoriTxt.Length);
            // This local shadows the field of the same name and is taken from the array that
            // EstraiInfoBase sized.
            int numeroCaratteri = carattere.Length;

            // Controllo che ci siano i puntatori ai caratteri
            if (puntatoriTxt.Length != numeroCaratteri * 2) // Due righe per carattere
                throw new Exception(string.Format("Il file non contiene {0} puntatori a carattere", numeroCaratteri));

            for (int j = 0; j < puntatori.Length; j++)
            {
                // A width line must hold exactly 1 byte and an offset line exactly 3 bytes, or
                // ExtractIntFromLine throws.
                int width = ExtractIntFromLine(puntatoriTxt[j * 2], 1);
                int offset = ExtractIntFromLine(puntatoriTxt[j * 2 + 1], 3);
                puntatori[j] = new datiPuntatore(width, offset);
            }
        }


        /// <summary>
        /// Reads the five header values and sizes the glyph arrays from first and last.
        /// </summary>
        private void EstraiInfoBase()
        {
            // Trovo le informazioni
            string d;
            int i = 0;
            // Trovo le informazioni
            for (; i < lineaC.Length; i++)
            {
                d = lineaC[i];
                if (d.Contains(" * Font header"))
                {
                    break;
                }
            }

            // inizioInfo points at the header's closing banner line, which is why the copy below
            // starts one line later.
            int inizioInfo = i + 1;
            for (; i < lineaC.Length; i++)
            {
                d = lineaC[i];
                if (d.Contains(" * Font Glyph Table"))
                {
                    break;
                }
            }
            // Takes only the lines between that closing line and the banner opener of " * Font
            // Glyph Table"; there must be exactly five.
            lineaInfo = new string[i - inizioInfo - 2];
            Array.Copy(lineaC, inizioInfo + 1, lineaInfo, 0, lineaInfo.Length);

            // Estrapolazione dati
            if (lineaInfo.Length != 5)
                throw new Exception("Errore file font 0x01");
            // The field widths in bytes (1, 1, 2, 2, 2) are checked by ExtractIntFromLine, which
            // throws on any mismatch.
            id = ExtractIntFromLine(lineaInfo[0], 1);
            info = ExtractIntFromLine(lineaInfo[1], 1);
            first = ExtractIntFromLine(lineaInfo[2], 2);
            last = ExtractIntFromLine(lineaInfo[3], 2);
            height = ExtractIntFromLine(lineaInfo[4], 2);

            // For example, first 32 and last 126 give 95 glyph and pointer slots.
            carattere = new datiCarattere[last - first + 1];
            puntatori = new datiPuntatore[carattere.Length];
        }

        /// <summary>
        /// Requires exactly numeroByte hex values on the line, pads them with zeros to four bytes
        /// and reads an Int32. On a little-endian machine the first byte is the least significant,
        /// so "0x84, 0x01, 0x00" gives 388.
        /// </summary>
        int ExtractIntFromLine(string linea, int numeroByte)
        {
            var bytez = ExtractBytesFromLine(linea);
            if (bytez.Length != numeroByte)
                throw new Exception(string.Format("La linea {0} dovrebbe contenere {1} byte", linea, numeroByte));
            byte[] bytez2 = new byte[4];
            for (int i = 0; i < bytez2.Length; i++)
            {
                if (i < numeroByte)
                    bytez2[i] = bytez[i];
                else
                    bytez2[i] = 0;
            }
            return BitConverter.ToInt32(bytez2, 0);
        }


        /// <summary>
        /// Parses the comma-separated "0x.." tokens that come before any "//" comment. Other tokens
        /// are ignored, and a blank line gives an empty array. For example, "0x1F, 0x00, // x"
        /// gives two bytes.
        /// </summary>
        byte[] ExtractBytesFromLine(string line)
        {
            // Trova l'indice del primo '//'
            int commentIndex = line.IndexOf("//");

            // Se '//' è trovato, tagliare la stringa per rimuovere il commento
            if (commentIndex != -1)
            {
                line = line.Substring(0, commentIndex);
            }

            // Split della stringa dalla virgola
            string[] parts = line.Split(',');

            List<byte> byteList = new List<byte>();

            // Analizzare ogni parte
            foreach (var part in parts)
            {
                // Because tokens are trimmed, spaces and tabs around the values do not matter.
                string trimmedPart = part.Trim();

                // Controllare se la parte è un hex
                if (trimmedPart.StartsWith("0x"))
                {
                    // Rimuovere il prefisso "0x"
                    string hexPart = trimmedPart.Substring(2);

                    // A hex token that cannot be parsed is reported on the console and skipped, so
                    // the returned array is shorter than the token count.
                    try
                    {
                        // Convertire la stringa hex in byte
                        byte b = Convert.ToByte(hexPart, 16);
                        byteList.Add(b);
                    }
                    catch (FormatException)
                    {
                        // Gestire eventuali errori di formattazione
                        Console.WriteLine("Parte non valida trovata: " + trimmedPart);
                    }
                }
            }

            // Convertire la lista in un array di byte
            return byteList.ToArray();
        }

        /// <summary>
        /// Glyph rows use 2 bits per pixel, rounded up to whole bytes. For example, width 16 gives
        /// 32 bits, which is 4 bytes.
        /// </summary>
        private int CalculateBytesPerLine(int width)
        {
            int bitPerLinea = (width * 2); // 2 bit per pixel x 16 pixel = 32 bit
            return (bitPerLinea + 7) / 8; // 4bytes = 32 bit/8 bit
        }

        #endregion

        #region "Funzioni pubbliche"
        /// <summary>
        /// Rebuilds the whole font block as source lines in the order it was read: header text,
        /// header fields, glyph table, glyph rows, then "};".
        /// </summary>
        public string[] GeneraLinee()
        {
            // Offsets are recomputed first, so the table matches any widths that CambiaCarattere
            // has changed.
            List<string> listaLinee = new List<string>();
            // Ricreo offset
            GeneraPuntatori();
            // The banner opener and the header title left out of testaFont are added again right
            // after it.
            listaLinee.AddRange(testaFont);
            listaLinee.Add("/****************************************");
            listaLinee.Add(" * Font header");
            listaLinee.Add(" ****************************************/");
            listaLinee.AddRange(lineaInfo);
            listaLinee.Add("/****************************************");
            listaLinee.Add(" * Font Glyph Table");
            listaLinee.Add(" ****************************************/");
            // Ricreo tabella lunghezza
            for (int i = 0; i < puntatori.Length; i++)
            {
                string riga = CreaLineaLarghezza(puntatori[i].Width);
                listaLinee.Add(riga);
                riga = CreaLineaOffset(puntatori[i].offset, first + i);
                listaLinee.Add(riga);
            }
            // Ricreo tabella dati caratteri
            listaLinee.Add("/***********************************");
            listaLinee.Add(" * Font Characters");
            listaLinee.Add(" ***********************************/");
            for (int i = 0; i < puntatori.Length; i++)
            {
                listaLinee.Add("/***********************************");
                listaLinee.Add(string.Format(" * Character - {0}", first + i));
                listaLinee.Add(" ***********************************/");
                for (int j = 0; j < height; j++)
                {
                    // Writes exactly height rows per glyph; rows emptied during parsing come out
                    // as empty lines.
                    listaLinee.Add(carattere[i].lineaC[j]);
                }
                // Adds an empty line after every glyph, including the last.
                listaLinee.Add("");
            }
            listaLinee.Add("};");
            listaLinee.Add("");

            return listaLinee.ToArray();
        }

        /// <summary>
        /// Writes the offset as three bytes with the least significant byte first. For example, 388
        /// becomes "000184" and is written as 0x84, 0x01, 0x00.
        /// </summary>
        string CreaLineaOffset(int offset, int charNumber)
        {
            string hexOffset = offset.ToString("X6"); // Converti offset in formato esadecimale a 6 cifre
            return $"    0x{hexOffset.Substring(4, 2)}, 0x{hexOffset.Substring(2, 2)}, 0x{hexOffset.Substring(0, 2)},       // Character - {charNumber}, offset (0x{hexOffset})";
        }

        /// <summary>
        /// Width is written as a single two-digit hex byte.
        /// </summary>
        string CreaLineaLarghezza(int width)
        {
            return string.Format("   0x{0:X2},              // width of the glyph", width);
        }

        /// <summary>
        /// Copies one glyph's rows and width from the character codiceNuovo in fontNuovo, which may
        /// be this same font, into the slot for codice. Both fonts must have at least this.height
        /// rows per glyph, and both codes must lie inside their font's range.
        /// </summary>
        public void CambiaCarattere(char codice, FontC fontNuovo, char codiceNuovo)
        {
            int indice = codice - this.first;
            int indiceNuovo = codiceNuovo - fontNuovo.first;
            for (int i = 0; i < this.height; i++)
            {
                this.carattere[indice].lineaC[i] = fontNuovo.carattere[indiceNuovo].lineaC[i];
                this.puntatori[indice].Width = fontNuovo.puntatori[indiceNuovo].Width;
            }
        }

        /// <summary>
        /// Assigns offsets in sequence from the current widths, using the same layout that
        /// ControllaPuntatori checks.
        /// </summary>
        private void GeneraPuntatori()
        {
            int offsetAttuale = 8 + puntatori.Length * 4;
            for (int i = 0; i < puntatori.Length; i++)
            {
                puntatori[i].offset = offsetAttuale;
                int numeroByte = CalculateBytesPerLine(this.puntatori[i].Width);
                offsetAttuale += (this.height * numeroByte);
            }
        }

        #endregion

        #region "Classi"
        /// <summary>
        /// One glyph: its code, its width and its bitmap rows as source text lines.
        /// </summary>
        public class datiCarattere
        {
            public int width, codice;

            public string[] lineaC;

            public datiCarattere(int codice, int width, string[] linee)
            {
                this.width = width;
                this.codice = codice;
                this.lineaC = linee;
            }
        }

        /// <summary>
        /// One glyph table entry. Both fields are public and can be changed, because
        /// CambiaCarattere rewrites Width and GeneraPuntatori rewrites offset.
        /// </summary>
        public class datiPuntatore
        {
            public int Width;
            public int offset;
            public datiPuntatore(int width, int offset)
            {
                this.Width = width;
                this.offset = offset;
            }
        }

        #endregion
    }
}
