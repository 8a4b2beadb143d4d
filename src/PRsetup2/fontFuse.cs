/*
 * Merges two generated font source files into one. Both files are split into FontC blocks, and the
 * fonts are paired by their order in each file; each pair must match in id, height and info. For
 * each code in a Latin font's range, PressRightBasic.DecodeCharacter gives the character to show.
 * When that character falls outside the Latin range, its glyph is copied from the paired Cyrillic
 * font; when it falls inside but differs, the glyph is copied from elsewhere in the Latin font.
 * The Latin file's preamble is then written, followed by the rewritten Latin fonts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PRsetup2
{
    class FontFuse
    {
        #region "Variabili"

        /// <summary>
        /// Paths to the two source files; they are read only when UnisciFont runs.
        /// </summary>
        string fileLatin, fileCiril;

        /// <summary>
        /// Fonts at the same index in these two lists are paired, so both files must list their
        /// fonts in the same order.
        /// </summary>
        List<FontC> fontLatino;
        List<FontC> fontCirillico;


        #endregion

        #region "Costruttori"

        /// <summary>
        /// Only stores the paths; nothing is read or parsed until UnisciFont is called.
        /// </summary>
        public FontFuse(string fileLatin, string fileCiril)
        {
            this.fileLatin = fileLatin;
            this.fileCiril = fileCiril;

            fontLatino = new List<FontC>();
        }

        #endregion

        #region "Funzioni publiche"
        /// <summary>
        /// Reads both files again on every call and returns the merged file's lines; the Cyrillic
        /// file's preamble is discarded.
        /// </summary>
        public string[] UnisciFont()
        {
            List<string> listaLinee = new List<string>();
            string[] lineeFileLatino = File.ReadAllLines(fileLatin);
            string[] lineeFileCirillico = File.ReadAllLines(fileCiril);

            fontLatino = new List<FontC>();
            fontCirillico = new List<FontC>();

            int i = 0;
            string d;
            // Trovo le informazioni
            // Estraggo il codice iniziale
            for (; i < lineeFileLatino.Length; i++)
            {
                d = lineeFileLatino[i];
                if (d.Contains(" * SECTION:  Fonts"))
                {
                    break;
                }
            }
            // The preamble stops before the banner opener that sits one line above " * SECTION:
            // Fonts", because that banner is written again further down.
            string[] iniziale = new string[i - 1];
            Array.Copy(lineeFileLatino, iniziale, iniziale.Length);

            // Estraggo i fonts latini
            for (; i < lineeFileLatino.Length; i++)
            {
                d = lineeFileLatino[i];
                if (d.Contains(" * TTF Font File Structure"))
                {
                    // Each font starts at the banner line just above its " * TTF Font File
                    // Structure" title, which is where FontC expects to begin.
                    FontC nuovoFont = new FontC(lineeFileLatino, i - 1);
                    fontLatino.Add(nuovoFont);
                    // Skips one extra line after the title; the search then continues through the
                    // rest of the file for the next font.
                    i++;
                }
            }

            // Estraggo i fonts cirillici
            i = 0;
            for (; i < lineeFileCirillico.Length; i++)
            {
                d = lineeFileCirillico[i];
                if (d.Contains(" * SECTION:  Fonts"))
                {
                    break;
                }
            }
            for (; i < lineeFileCirillico.Length; i++)
            {
                d = lineeFileCirillico[i];
                if (d.Contains(" * TTF Font File Structure"))
                {
                    FontC nuovoFont = new FontC(lineeFileCirillico, i - 1);
                    fontCirillico.Add(nuovoFont);
                    i++;
                }
            }

            // Controllo struttura font cirillici
            if (fontLatino.Count != fontCirillico.Count)
            {
                throw new Exception("Il numero di font cirillici non è la stessa del numero di font latini");
            }

            // Pairs are compared by position. A mismatch in id, height or info (the exception text
            // calls info bits per pixel) stops the merge before any glyph is copied.
            for (int j = 0; j < fontLatino.Count; j++)
            {
                if (fontLatino[j].id != fontCirillico[j].id)
                {
                    throw new Exception("L'identificativo del font " + fontCirillico[j].nomeFont + " cirillico non è la stessa del font " + fontLatino[j].nomeFont + " latino");
                }
                if (fontLatino[j].height != fontCirillico[j].height)
                {
                    throw new Exception("L'altezza del font " + fontCirillico[j].nomeFont + " cirillico non è la stessa del font " + fontLatino[j].nomeFont + " latino");
                }
                if (fontLatino[j].info != fontCirillico[j].info)
                {
                    throw new Exception("I bit per pixel del font " + fontCirillico[j].nomeFont + " cirillico non è la stessa del font " + fontLatino[j].nomeFont + " latino");
                }
            }

            // Lancio mappa caratteri
            PressRight.PressRightBasic pressRight = new PressRight.PressRightBasic();
            // CreaMappaCaratteri(true) is called once, before any DecodeCharacter call.
            pressRight.CreaMappaCaratteri(true);

            // Controllo se caratteri sono differenti
            for (int j = 0; j < fontLatino.Count; j++)
            {
                // first and last must lie within 0..255, so that each code in the loop can be cast
                // to byte without loss.
                if (fontLatino[j].first < 0 || fontLatino[j].first > 255)
                {
                    throw new Exception("Errore");
                }
                if (fontLatino[j].last < 0 || fontLatino[j].last > 255)
                {
                    throw new Exception("Errore");
                }
                for (char k = (char)fontLatino[j].first; k <= fontLatino[j].last; k++)
                {
                    // carUtf is the character that DecodeCharacter returns for the byte code k; it
                    // may be outside the byte range.
                    char carUtf = pressRight.DecodeCharacter((byte)k);
                    if (carUtf != k)
                    {
                        // Esiste una differenza fra lo standard e PressRight
                        // Controllo se il carattere si trova nel latino o nel cirillico
                        if (carUtf < fontLatino[j].first || carUtf > fontLatino[j].last)
                        {
                            // carUtf is outside the Latin range, so the glyph is taken from the
                            // paired Cyrillic font at carUtf minus that font's first. For example,
                            // carUtf 1040 with a Cyrillic first of 1025 reads index 15.
                            fontLatino[j].CambiaCarattere(k, fontCirillico[j], carUtf);
                        }
                        else
                        {
                            // carUtf is inside the Latin range but differs from k, so the glyph is
                            // copied from another slot of the same Latin font.
                            fontLatino[j].CambiaCarattere(k, fontLatino[j], carUtf);
                        }
                    }
                    else
                    {
                        // Non esiste nessuna differenza fra stadard e
                        // seleziono il criterio per vedere a quale font è situato il carattere
                        if (carUtf < fontLatino[j].first || carUtf > fontLatino[j].last)
                        {
                            // The same code-range test also runs when carUtf equals k; with first
                            // and last checked to 0..255, this branch is reached only when carUtf
                            // equals k.
                            fontLatino[j].CambiaCarattere(k, fontCirillico[j], carUtf);
                        }
                        else
                        {
                            // Si trova nel font latino
                            // Non serve modificare
                        }
                    }
                }
            }

            // Salvo i fonts uniti in un nuovo font
            listaLinee.AddRange(iniziale);
            listaLinee.Add("/*****************************************************************************");
            listaLinee.Add(" * SECTION:  Fonts");
            listaLinee.Add(" *****************************************************************************/");
            listaLinee.Add("");
            // GeneraLinee recomputes each font's offsets, so glyphs with new widths still get a
            // consistent table.
            for (int k = 0; k < fontLatino.Count; k++)
            {
                listaLinee.AddRange(fontLatino[k].GeneraLinee());
            }

            return listaLinee.ToArray();
        }

        #endregion
    }
}
