/*
 * Builds a binary UI resource pack from a CSV of localized texts and a list of icon image files.
 * CreaPack drives the whole path. It parses both inputs and sizes the text table from the highest
 * usable index. It then fills per-language EP and OP string matrices with English fallback and
 * serializes the strings and converted icons into one byte blob. Finally it writes a 64-byte
 * header, a language table, a text offset table, an icon table and the blob, each at a 4-byte
 * aligned file offset. The release and language list given to the constructor filter and order
 * every table, and all multi-byte values are little-endian.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using static PressRight.Tools;

namespace PRsetup2
{
    /// <summary>
    /// An instance holds the release and language order used for one pack build; the parsing
    /// helpers are static and can be called without an instance.
    /// </summary>
    public sealed class RisorseUiPack
    {
        private readonly Boolean _ep;
        /// <summary>
        /// Compared against each text's MaxVer: a text is kept only while this release is not
        /// greater than it.
        /// </summary>
        private readonly Int32 _release;
        /// <summary>
        /// The order fixes each language's row index in the text table and its slot in the language
        /// table.
        /// </summary>
        private readonly EnumLang[] _lingue;

        private const UInt32 MAGIC_PRUI = 0x49555250; // 'P' 'R' 'U' 'I' little-endian
        private const UInt32 VERSION = 1;

        /// <summary>
        /// WriteHeader fills 48 bytes of fields and zero-pads the rest to this length, and the
        /// language table starts right after it.
        /// </summary>
        private const Int32 HEADER_SIZE = 64;

        private const UInt32 MAGIC_PRIM = 0x4D495250; // 'P' 'R' 'I' 'M' little-endian
        private const Byte ICON_FMT_RGB565 = 0;
        private const Byte ICON_FMT_ARGB8565 = 1;

        /// <summary>
        /// One icon-table record. Offset is first relative to the icon blob, then rebased in
        /// CreaPack to the start of the combined blob. Size is the unpadded length of the converted
        /// image, including its 16-byte image header.
        /// </summary>
        private struct IconEntry
        {
            public UInt32 Offset;
            public UInt32 Size;
        }

        /// <summary>
        /// Blob-relative offsets of the EP and OP variants for one language and text index; both
        /// can point to the same bytes, because AppendString stores equal strings once.
        /// </summary>
        private struct TextOffsetEntry
        {
            public UInt32 OffsetEP;
            public UInt32 OffsetOP;
        }

        public RisorseUiPack(Boolean ep, Int32 release, EnumLang[] lingue)
        {
            // An empty language list is rejected because every table is sized and ordered by it.
            if (lingue == null || lingue.Length == 0)
                throw new Exception("Nessuna lingua.");

            _ep = ep;
            _release = release;
            _lingue = lingue;
        }

        // ---------------------------
        // Costruzione file RISORSE
        // ---------------------------
        public void CreaPack(String fileTesti,
                             String fileListaIcone,
                             String outputPackFile,
                             IStepReporter<Info> status = null,
                             IProgress<Single> progress = null)
        {
            status?.Report(Info.FileLoading);
            progress?.Report(5);

            List<TextData> lista = ReadTextFile(fileTesti);
            progress?.Report(20);

            List<IconData> listaIcone = ReadIconsList(fileListaIcone);
            progress?.Report(30);

            // numText dinamico: max Index + 1 tra i testi validi
            Int32 numText = CalcolaNumeroTesti(lista);
            // Zero happens when no text passes the release and type filter; one entry keeps the
            // text table non-empty.
            if (numText <= 0)
                numText = 1;

            // Matrici [Lang][Index] per OP e EP
            String[][] matEp;
            String[][] matOp;
            // Each matrix is built in layers: default labels, then English copied to every
            // language, then each language's own texts.
            BuildTestMatrices(lista, numText, out matEp, out matOp);
            progress?.Report(50);

            TextOffsetEntry[] offsetsText;
            List<Byte> textBlob;
            // Text offsets are relative to the start of textBlob, which also starts the combined
            // blob, so unlike icon offsets they need no rebasing.
            BuildTextSection(matEp, matOp, _lingue.Length, numText, out offsetsText, out textBlob);
            progress?.Report(70);

            // Icone: ARGB8565
            List<IconEntry> iconEntries;
            List<Byte> iconBlob;
            BuildIconSection_ARGB8565(listaIcone, fileListaIcone, out iconEntries, out iconBlob);
            progress?.Report(85);

            // Offsets definitivi per lingue, testi, icone, blob
            UInt32 numLang = (UInt32)_lingue.Length;
            UInt32 numIcon = (UInt32)listaIcone.Count;

            // Every table record is 8 bytes (two UInt32). Example: 2 languages, 3 texts and 1 icon
            // give 16, 48 and 8 bytes.
            Int32 sizeTabLang = (Int32)numLang * 8;               // [numLang]
            Int32 sizeTabText = (Int32)(numLang * numText) * 8;   // [numLang * numText]
            Int32 sizeTabIcon = (Int32)numIcon * 8;               // [numIcon]

            // Continuing the example: offLangs 64, offText 80, offIcons 128, offBlob 136; since
            // records are 8 bytes, Align4 adds no gaps between tables here.
            UInt32 offLangs = (UInt32)Align4(HEADER_SIZE);
            UInt32 offText = (UInt32)Align4((Int32)offLangs + sizeTabLang);
            UInt32 offIcons = (UInt32)Align4((Int32)offText + sizeTabText);
            UInt32 offBlob = (UInt32)Align4((Int32)offIcons + sizeTabIcon);

            // I bitmap vanno messi NEL BLOB:
            // in fondo al blob, preceduti dal testo già esistente se c'è;
            // poi aggiorno gli offset delle icone per riferirsi a questo blob finale.
            UInt32 iconPayloadBase = (UInt32)Align4(textBlob.Count);

            // Icons follow the padded text bytes, so each icon offset is shifted by that length;
            // with 40 text bytes, an icon at 0 in iconBlob becomes 40.
            for (Int32 i = 0; i < iconEntries.Count; i++)
            {
                // IconEntry is a struct, so the list element is copied out, changed and stored
                // back; assigning iconEntries[i].Offset directly would not compile.
                IconEntry tmp = iconEntries[i];
                tmp.Offset = tmp.Offset + iconPayloadBase; // offset relativo all'inizio del blob finale
                iconEntries[i] = tmp;
            }

            List<Byte> blobAll = new List<Byte>(Align4(textBlob.Count) + Align4(iconBlob.Count));
            blobAll.AddRange(textBlob);
            // Padding to a multiple of 4 makes the icon bytes begin exactly at iconPayloadBase,
            // which the shifted offsets rely on.
            PadTo4(blobAll, 0xFF);      // padding testi
            blobAll.AddRange(iconBlob);
            PadTo4(blobAll, 0xFF);      // padding icone

            // -------------------------
            // Scrittura file risorse
            // -------------------------
            try
            {
                // FileMode.Create truncates any existing file. Each section is written after
                // seeking to its computed offset, so the layout follows the header values rather
                // than the order of the writes.
                using (FileStream fs = new FileStream(outputPackFile, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                using (BinaryWriter bw = new BinaryWriter(fs))
                {
                    // The CRC field, at byte 44 of the header, is written as 0.
                    WriteHeader(bw,
                                numLang,
                                (UInt32)numText,
                                numIcon,
                                offLangs,
                                offText,
                                offIcons,
                                offBlob,
                                0); // CRC32 placeholder

                    // Tabella lingue [numLang]
                    fs.Position = offLangs;
                    WriteLangTable(bw, _lingue);

                    // Tabella testi [numLang][numText] -> offset EP/OP dentro al blob
                    fs.Position = offText;
                    WriteTextTable(bw, offsetsText);

                    // Tabella icone [numIcon] -> offset/size icone nel blob
                    fs.Position = offIcons;
                    WriteIconTable(bw, iconEntries);

                    // Blob testi + icone
                    fs.Position = offBlob;
                    // A string's file position is offBlob plus its text-table offset; an icon's is
                    // offBlob plus its icon-table offset.
                    bw.Write(blobAll.ToArray());

                    bw.Flush();
                    fs.Flush();
                }
                progress?.Report(100);
                status?.Report(Info.FileLoaded);
            }
            catch (Exception ex)
            {
                // The error is shown to the user and then rethrown, so the caller still receives
                // the exception.
                MessageBox.Show("Errore creando il file risorse:\r\n\r\n" + ex.ToString(), "Errore", MessageBoxButtons.OK, MessageBoxIcon.Error);
                throw;
            }
        }

        // ---------------------------
        // Costruzione Text / Icons
        // ---------------------------
        private Int32 CalcolaNumeroTesti(List<TextData> lista)
        {
            // Counts only texts usable as EP or OP for this release, so filtered-out rows do not
            // enlarge the table. Example: usable indexes 0, 5 and 2 give maxIndex 5 and a result
            // of 6; an empty or fully filtered list gives 0.
            Int32 maxIndex = -1;
            Int32 i;
            for (i = 0; i < lista.Count; i++)
            {
                TextData t = lista[i];
                if (!TestoCompatibile(t, true) && !TestoCompatibile(t, false))
                    continue;

                if (t.Index > maxIndex)
                    maxIndex = t.Index;
            }
            return (maxIndex + 1);
        }

        /// <summary>
        /// Each layer overwrites the previous one. Entries whose Index is outside 0..numText-1 are
        /// ignored. When several rows share language, index and variant, the last one in the file
        /// wins.
        /// </summary>
        private void BuildTestMatrices(List<TextData> lista, Int32 numText,
                                       out String[][] matEp, out String[][] matOp)
        {
            Int32 numLang = _lingue.Length;

            matEp = BuildDefaultMatrix(numText);
            matOp = BuildDefaultMatrix(numText);

            FillEnglishFallback(lista, numText, matEp, true);
            FillEnglishFallback(lista, numText, matOp, false);

            for (Int32 lng = 0; lng < numLang; lng++)
            {
                EnumLang currentLang = _lingue[lng];

                for (Int32 i = 0; i < lista.Count; i++)
                {
                    TextData text = lista[i];
                    if (text.Lang != currentLang)
                        continue;
                    if ((text.Index < 0) || (text.Index >= numText))
                        continue;

                    // An EPOP text fills both matrices; an EP or OP text fills only one, so the
                    // other keeps its fallback for that index.
                    if (TestoCompatibile(text, true))
                        matEp[lng][text.Index] = text.Text;

                    if (TestoCompatibile(text, false))
                        matOp[lng][text.Index] = text.Text;
                }
            }
        }

        /// <summary>
        /// Example: numText 3 gives Txt0, Txt1 and Txt2 for every language; these remain in the
        /// pack when neither the language nor English defines that index.
        /// </summary>
        private String[][] BuildDefaultMatrix(Int32 numText)
        {
            Int32 numLang = _lingue.Length;
            String[][] mat = new String[numLang][];

            Int32 lng;
            for (lng = 0; lng < numLang; lng++)
            {
                mat[lng] = new String[numText];

                Int32 k;
                for (k = 0; k < numText; k++)
                    mat[lng][k] = "Txt" + k.ToString();
            }
            return mat;
        }

        // Fallback: prima inglese, poi per ogni altra lingua copia del riferimento inglese.
        private void FillEnglishFallback(List<TextData> lista, Int32 numText,
                                         String[][] mat, Boolean ep)
        {
            // If EN is not among the selected languages, no fallback is applied and the default
            // labels stay. Otherwise the EN row is filled first and then copied over every other
            // row.
            Int32 enIdx = IndexOfLang(EnumLang.EN);
            if (enIdx < 0)
                return;

            Int32 i;
            for (i = 0; i < lista.Count; i++)
            {
                TextData t = lista[i];
                if (!TestoCompatibile(t, ep))
                    continue;
                if (t.Lang != EnumLang.EN)
                    continue;
                if ((t.Index < 0) || (t.Index >= numText))
                    continue;

                mat[enIdx][t.Index] = t.Text;
            }

            Int32 lng;
            for (lng = 0; lng < _lingue.Length; lng++)
            {
                if (lng == enIdx)
                    continue;

                // Array.Copy copies string references into each existing row; the later
                // per-language pass replaces single elements, so rows never share an array.
                Array.Copy(mat[enIdx], mat[lng], numText);
            }
        }

        /// <summary>
        /// Linear search returning the position in the configured language order, or -1 when the
        /// language is absent.
        /// </summary>
        private Int32 IndexOfLang(EnumLang lang)
        {
            Int32 i;
            for (i = 0; i < _lingue.Length; i++)
            {
                if (_lingue[i] == lang)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Null texts and texts whose MaxVer is below the current release are rejected. EPOP suits
        /// both variants; EP and OP suit only their own. Example: release 3 rejects MaxVer 2 and
        /// accepts MaxVer 3.
        /// </summary>
        private Boolean TestoCompatibile(TextData text, Boolean ep)
        {
            if (text == null)
                return false;

            if (_release > text.MaxVer)
                return false;

            if (text.Type == TypeInstrument.EPOP)
                return true;

            if (ep)
                return (text.Type == TypeInstrument.EP);
            else
                return (text.Type == TypeInstrument.OP);
        }

        /// <summary>
        /// Row-major layout: language lng, text k sits at lng * numText + k, so with numText 3,
        /// language 1 text 2 is entry 5. WriteTextTable writes the array in this same order.
        /// </summary>
        private static void BuildTextSection(String[][] testiEp, String[][] testiOp,
                                             Int32 numLang, Int32 numText,
                                             out TextOffsetEntry[] offsets,
                                             out List<Byte> blob)
        {
            offsets = new TextOffsetEntry[numLang * numText];
            blob = new List<Byte>(numLang * numText * 12); // stima

            // Shared across all languages and both variants, so each distinct string is stored
            // once; ordinal comparison keeps strings that differ only in case separate.
            Dictionary<String, UInt32> offsetMap = new Dictionary<String, UInt32>(StringComparer.Ordinal);

            Int32 lng;
            for (lng = 0; lng < numLang; lng++)
            {
                Int32 k;
                for (k = 0; k < numText; k++)
                {
                    Int32 idx = lng * numText + k;

                    offsets[idx].OffsetEP = AppendString(testiEp[lng][k], blob, offsetMap);
                    offsets[idx].OffsetOP = AppendString(testiOp[lng][k], blob, offsetMap);
                }
            }
        }

        /// <summary>
        /// Returns the blob offset of s, appending it only if not seen before as UTF-8 bytes, a
        /// zero terminator and 0xFF padding to 4 bytes. Example: "Hi" takes 2 bytes, 1 terminator
        /// and 1 pad byte. Null is stored as the empty string: 1 zero byte and 3 pad bytes.
        /// </summary>
        private static UInt32 AppendString(String s,
                                           List<Byte> blob,
                                           Dictionary<String, UInt32> offsetMap)
        {
            if (s == null)
                s = "";

            UInt32 existing;
            if (offsetMap.TryGetValue(s, out existing))
                return existing;

            // The offset is taken before appending, so it points at the first byte of the string
            // and stays 4-aligned.
            UInt32 offset = (UInt32)blob.Count;

            Byte[] bytes = Encoding.UTF8.GetBytes(s);
            blob.AddRange(bytes);
            blob.Add(0);
            PadTo4(blob, 0xFF);

            offsetMap[s] = offset;
            return offset;
        }

        // Icone convertite in formato ARGB8565, con intestazione
        private static void BuildIconSection_ARGB8565(List<IconData> listaIcone, String fileListaIcone,
                                              out List<IconEntry> entries, out List<Byte> blob)
        {
            // Icons keep the order of the list file, which sets their index in the icon table.
            // Relative names are resolved against the list file's folder, while rooted paths are
            // used as given.
            entries = new List<IconEntry>(listaIcone.Count);
            blob = new List<Byte>(listaIcone.Count * 4096);

            String folderList = Path.GetDirectoryName(fileListaIcone);

            Int32 i;
            for (i = 0; i < listaIcone.Count; i++)
            {
                String fileName = listaIcone[i].FileName;
                String path = fileName;

                if (!Path.IsPathRooted(path))
                    path = Path.Combine(folderList, fileName);

                Byte[] imgData = ConvertTo_ARGB8565_WithHeader(path);

                // Offsets here are relative to iconBlob and are rebased in CreaPack; Size excludes
                // the 0xFF padding.
                UInt32 offset = (UInt32)blob.Count;
                blob.AddRange(imgData);
                PadTo4(blob, 0xFF);

                IconEntry e;
                e.Offset = offset;
                e.Size = (UInt32)imgData.Length;
                entries.Add(e);
            }
        }

        private static Byte[] ConvertTo_ARGB8565_WithHeader(String imagePath)
        {
            // The source is redrawn onto a 32bpp ARGB bitmap, so LockBits yields the same
            // 4-bytes-per-pixel layout whatever the file's own pixel format.
            using (Bitmap original = new Bitmap(imagePath))
            using (Bitmap bitmap = new Bitmap(original.Width, original.Height, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    g.DrawImage(original, 0, 0, original.Width, original.Height);
                }

                Int32 width = bitmap.Width;
                Int32 height = bitmap.Height;
                Int32 pixelCount = width * height;

                // ARGB8565: 3 byte per pixel (1 byte alpha + 2 byte colore 565)
                Int32 imageDataSize = pixelCount * 3;
                // The 16-byte image header holds the magic at 0, width at 4, height at 6, a format
                // byte at 8, three zero bytes, and the data size at 12. Example: a 32x32 icon has
                // 3072 data bytes, 3088 in total.
                Int32 headerSize = 16;

                Byte[] data = new Byte[headerSize + imageDataSize];

                WriteU32(data, 0, MAGIC_PRIM);
                WriteU16(data, 4, (UInt16)width);
                WriteU16(data, 6, (UInt16)height);

                data[8] = ICON_FMT_ARGB8565;
                data[9] = 0;
                data[10] = 0;
                data[11] = 0;

                WriteU32(data, 12, (UInt32)imageDataSize);

                Rectangle rect = new Rectangle(0, 0, width, height);
                BitmapData bmpData = bitmap.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);

                try
                {
                    Int32 stride = bmpData.Stride;
                    // Stride can include row padding, so rows are addressed through it rather than
                    // through width * 4.
                    Int32 bytesTotal = Math.Abs(stride) * height;

                    Byte[] pixels = new Byte[bytesTotal];
                    // Copies the locked pixel memory into a managed array so it can be indexed
                    // directly.
                    Marshal.Copy(bmpData.Scan0, pixels, 0, bytesTotal);

                    Int32 p = headerSize;

                    Int32 y;
                    for (y = 0; y < height; y++)
                    {
                        Int32 row = y * stride;

                        Int32 x;
                        for (x = 0; x < width; x++)
                        {
                            // In memory a Format32bppArgb pixel is stored as B, G, R, A.
                            Int32 o = row + (x * 4);
                            Byte b = pixels[o + 0];
                            Byte gC = pixels[o + 1];
                            Byte r = pixels[o + 2];
                            Byte a = pixels[o + 3];

                            // Keeps the top 5, 6 and 5 bits of red, green and blue. Example: r
                            // 255, g 128, b 64 give 0xF800 | 0x0400 | 0x0008 = 0xFC08, stored as
                            // alpha, 0x08, 0xFC.
                            UInt16 rgb565 = (UInt16)(((r & 0xF8) << 8) | ((gC & 0xFC) << 3) | (b >> 3));
                            // primo byte = alpha, poi colore 565.
                            data[p++] = a;                             // Alpha
                            data[p++] = (Byte)(rgb565 & 0xFF);         // R5G6B5 LSB
                            data[p++] = (Byte)((rgb565 >> 8) & 0xFF);  // R5G6B5 MSB
                        }
                    }
                }
                finally
                {
                    // Unlocking in finally releases the bitmap even if the copy or the conversion
                    // throws.
                    bitmap.UnlockBits(bmpData);
                }

                return data;
            }
        }


        /// <summary>
        /// Writes twelve UInt32 fields (48 bytes) in this order: magic, version, header size,
        /// flags, the language, text and icon counts, the four section offsets, and the CRC at byte
        /// 44. Then 16 zero bytes complete the header. It seeks to 0 itself, so call order with the
        /// other writers does not matter.
        /// </summary>
        private static void WriteHeader(BinaryWriter bw,
                                UInt32 numLang,
                                UInt32 numText,
                                UInt32 numIcon,
                                UInt32 offLangs,
                                UInt32 offText,
                                UInt32 offIcons,
                                UInt32 offBlob,
                                UInt32 crc32)
        {
            bw.BaseStream.Position = 0;
            bw.Write(MAGIC_PRUI);
            bw.Write(VERSION);
            bw.Write((UInt32)HEADER_SIZE);  // HeaderSize
            bw.Write((UInt32)0);            // Flags

            bw.Write(numLang);
            bw.Write(numText);
            bw.Write(numIcon);

            bw.Write(offLangs);
            bw.Write(offText);
            bw.Write(offIcons);
            bw.Write(offBlob);

            bw.Write(crc32);

            // Reserved fino a 64 byte totali (48 già scritti)
            Int32 reservedSize = HEADER_SIZE - 48; // 12 * 4
            Int32 r;
            for (r = 0; r < reservedSize; r++)
                bw.Write((Byte)0);
        }

        /// <summary>
        /// Each language takes 8 bytes, in the constructor's order: its four-character tag from
        /// LangToU32 and a zero flags word.
        /// </summary>
        private static void WriteLangTable(BinaryWriter bw, EnumLang[] lingue)
        {
            Int32 i;
            for (i = 0; i < lingue.Length; i++)
            {
                UInt32 tag = LangToU32(lingue[i]);
                bw.Write(tag);
                bw.Write((UInt32)0); // Flags
            }
        }

        /// <summary>
        /// 8 bytes per entry, EP offset then OP offset, in the row-major order built by
        /// BuildTextSection.
        /// </summary>
        private static void WriteTextTable(BinaryWriter bw, TextOffsetEntry[] offsets)
        {
            Int32 i;
            for (i = 0; i < offsets.Length; i++)
            {
                bw.Write(offsets[i].OffsetEP);
                bw.Write(offsets[i].OffsetOP);
            }
        }

        /// <summary>
        /// 8 bytes per icon: its offset from the start of the combined blob, then its unpadded
        /// size.
        /// </summary>
        private static void WriteIconTable(BinaryWriter bw, List<IconEntry> entries)
        {
            Int32 i;
            for (i = 0; i < entries.Count; i++)
            {
                bw.Write(entries[i].Offset);
                bw.Write(entries[i].Size);
            }
        }


        // ---------------------------
        // Utility
        // ---------------------------
        private static Int32 Align4(Int32 x)
        {
            // (x + 3) & ~3
            return (x + 3) & ~3;
        }
        
        /// <summary>
        /// Example: a 6-byte list gets two pad bytes to reach 8; an already aligned list is
        /// unchanged.
        /// </summary>
        private static void PadTo4(List<Byte> list, Byte pad)
        {
            while ((list.Count & 3) != 0)
                list.Add(pad);
        }

        /// <summary>
        /// The uppercased enum name is padded with spaces or cut to 4 characters, then packed with
        /// the first character in the lowest byte. Example: IT becomes "IT  ", so the file holds I,
        /// T, space, space.
        /// </summary>
        private static UInt32 LangToU32(EnumLang lang)
        {
            String tag = lang.ToString().ToUpperInvariant();
            if (tag.Length == 2)      // "IT"
                tag += "  ";           // diventa "IT  "
            else if (tag.Length == 3) // "FRA"
                tag += " ";            // diventa "FRA "
            else if (tag.Length > 4)
                tag = tag.Substring(0, 4);

            // Se per qualche motivo torna vuoto / più corto, pad a 4
            if (tag.Length < 4)
                tag = tag.PadRight(4, ' ');

            Byte[] bytes = Encoding.ASCII.GetBytes(tag);

            return (UInt32)(bytes[0] | (bytes[1] << 8) | (bytes[2] << 16) | (bytes[3] << 24));
        }

        /// <summary>
        /// Little-endian: the low byte goes at off.
        /// </summary>
        private static void WriteU16(Byte[] b, Int32 off, UInt16 v)
        {
            b[off] = (Byte)(v & 0xFF);
            b[off + 1] = (Byte)((v >> 8) & 0xFF);
        }

        /// <summary>
        /// Little-endian: the lowest byte goes at off, the highest at off + 3.
        /// </summary>
        private static void WriteU32(Byte[] b, Int32 off, UInt32 v)
        {
            b[off] = (Byte)(v & 0xFF);
            b[off + 1] = (Byte)((v >> 8) & 0xFF);
            b[off + 2] = (Byte)((v >> 16) & 0xFF);
            b[off + 3] = (Byte)((v >> 24) & 0xFF);
        }

        /// <summary>
        /// Built on first use by GetCrc32Table and reused afterwards.
        /// </summary>
        private static UInt32[] _crcTable;

        /// <summary>
        /// Standard reflected CRC-32 table: each entry is its byte value shifted right through 8
        /// steps, XORing the polynomial whenever the low bit is set.
        /// </summary>
        private static UInt32[] GetCrc32Table()
        {
            if (_crcTable != null)
                return _crcTable;

            UInt32[] table = new UInt32[256];
            UInt32 poly = 0xEDB88320;

            UInt32 n;
            for (n = 0; n < 256; n++)
            {
                UInt32 c = n;
                Int32 k;
                for (k = 0; k < 8; k++)
                {
                    if ((c & 1) != 0)
                        c = poly ^ (c >> 1);
                    else
                        c = c >> 1;
                }
                table[n] = c;
            }

            _crcTable = table;
            return _crcTable;
        }

        // Calcola il CRC32 del file, considerando il campo Crc32 come 0 durante il calcolo.
        private static UInt32 Crc32File(String file, Int32 crcFieldOffset)
        {
            // Processes the file byte by byte through the table, starting from 0xFFFFFFFF and
            // inverting at the end; for this pack's header the CRC field is at offset 44.
            UInt32[] table = GetCrc32Table();
            UInt32 crc = 0xFFFFFFFF;

            using (FileStream fs = File.OpenRead(file))
            {
                Int64 pos = 0;
                Int32 b;
                while ((b = fs.ReadByte()) >= 0)
                {
                    Byte bb = (Byte)b;
                    if (pos >= crcFieldOffset && pos < crcFieldOffset + 4)
                        bb = 0;

                    crc = (crc >> 8) ^ table[(crc ^ bb) & 0xFF];
                    pos++;
                }
            }

            return ~crc;
        }



        // ---------------------------
        // Parsing Text.csv
        // ---------------------------
        public static List<TextData> ReadTextFile(String fileName)
        {
            // One record per line. A line is skipped when it has no opening quote at position 6 or
            // later, has a ';' before that quote, or lacks exactly four comma-separated fields
            // before the text. It is also skipped for a non-numeric index or an unknown language
            // or type.
            List<TextData> lista = new List<TextData>();

            String[] lines = File.ReadAllLines(fileName);

            Int32 i;
            for (i = 0; i < lines.Length; i++)
            {
                String line = lines[i];
                
                if (line == null)
                    continue;

                // formato atteso: 0,EN,0,EP,"Text"
                Int32 quote1 = line.IndexOf('"');
                // A shorter prefix cannot hold the four fields; a line without any quote gives -1
                // and is skipped as well.
                if (quote1 < 6)
                    continue;

                Int32 quote2 = line.IndexOf('"', quote1 + 1);
                // Without a closing quote the text runs to the end of the line.
                if (quote2 < 0)
                    quote2 = line.Length;
                
                Int32 cmt = line.IndexOf(';');
                if (cmt >= 0)
                {
                    if (cmt < quote1)
                        continue; // record commentato: non fare il parsing
                    // A ';' after the closing quote starts a trailing comment, which is cut off; a
                    // ';' inside the quotes stays part of the text.
                    if (cmt > quote2)
                        line = line.Substring(0, cmt);
                }

                if (quote2 < quote1)
                    continue;

                String testo = line.Substring(quote1 + 1, quote2 - quote1 - 1);
                // Taking quote1 - 1 characters drops the one before the quote, the comma in the
                // expected format, so "0,EN,0,EP," splits into exactly 0, EN, 0 and EP.
                String prefix = line.Substring(0, quote1 - 1);

                String[] parts = prefix.Split(',');
                if (parts.Length != 4)
                    continue;

                Int32 index;
                if (!Int32.TryParse(parts[0], out index))
                    continue;
                                
                TextData td = new TextData();
                td.Index = index;
                td.Lang = ParseLang(parts[1]);
                // A MaxVer that does not parse becomes 0, which TestoCompatibile rejects for any
                // release above 0.
                td.MaxVer = ParseIntSafe(parts[2], 0);
                td.MinVer = 0;
                td.Type = ParseType(parts[3]);
                td.Text = testo;
                if (td.Type != TypeInstrument.UNKNOW && td.Lang != EnumLang.UNKNOW)
                    lista.Add(td);

            }

            return lista;
        }

        public static List<IconData> ReadIconsList(String fileName)
        {
            // After trimming, each non-blank line not starting with ';' is one icon file name, and
            // its position in the file is its icon index.
            List<IconData> icons = new List<IconData>();

            String[] lines = File.ReadAllLines(fileName);

            Int32 i;
            for (i = 0; i < lines.Length; i++)
            {
                String line = lines[i];
                if (line == null)
                    continue;

                line = line.Trim();
                if (line.Length == 0)
                    continue;
                if (line.StartsWith(";"))
                    continue;

                IconData icon = new IconData();
                icon.FileName = line;

                icons.Add(icon);
            }

            return icons;
        }

        private static Int32 ParseIntSafe(String s, Int32 def)
        {
            Int32 v;
            if (Int32.TryParse(s, out v))
                return v;
            return def;
        }

        /// <summary>
        /// Case-insensitive match of the six known codes; anything else, including codes with
        /// surrounding spaces, gives UNKNOW and the record is dropped.
        /// </summary>
        private static EnumLang ParseLang(String s)
        {
            if (s == null)
                return EnumLang.UNKNOW;

            if (String.Equals(s, "IT", StringComparison.OrdinalIgnoreCase))
                return EnumLang.IT;
            if (String.Equals(s, "EN", StringComparison.OrdinalIgnoreCase))
                return EnumLang.EN;
            if (String.Equals(s, "FR", StringComparison.OrdinalIgnoreCase))
                return EnumLang.FR;
            if (String.Equals(s, "ES", StringComparison.OrdinalIgnoreCase))
                return EnumLang.ES;
            if (String.Equals(s, "DE", StringComparison.OrdinalIgnoreCase))
                return EnumLang.DE;
            if (String.Equals(s, "RU", StringComparison.OrdinalIgnoreCase))
                return EnumLang.RU;
            
            return EnumLang.UNKNOW;
        }

        /// <summary>
        /// OPEP is accepted as another spelling of EPOP; matching is case-insensitive and anything
        /// else gives UNKNOW.
        /// </summary>
        private static TypeInstrument ParseType(String s)
        {
            if (s == null)
                return TypeInstrument.UNKNOW;

            if (String.Equals(s, "EPOP", StringComparison.OrdinalIgnoreCase))
                return TypeInstrument.EPOP;
            if (String.Equals(s, "OPEP", StringComparison.OrdinalIgnoreCase))
                return TypeInstrument.EPOP;
            if (String.Equals(s, "OP", StringComparison.OrdinalIgnoreCase))
                return TypeInstrument.OP;
            if (String.Equals(s, "EP", StringComparison.OrdinalIgnoreCase))
                return TypeInstrument.EP;

            return TypeInstrument.UNKNOW;
        }
    }


    /// <summary>
    /// One parsed CSV record: the text index, language, highest release it applies to, variant type
    /// and text.
    /// </summary>
    public sealed class TextData
    {
        public Int32 Index;
        public EnumLang Lang;
        /// <summary>
        /// Highest release the text is kept for, as checked in TestoCompatibile.
        /// </summary>
        public Int32 MaxVer;
        public Int32 MinVer; // quando si hanno versioni EP con la stessa release di quelle OP, non si distinguono. quindi per ora non lo usiamo 
        public TypeInstrument Type;
        public String Text;
    }

    /// <summary>
    /// One entry of the icon list; FileName may be relative to the list file's folder.
    /// </summary>
    public sealed class IconData
    {
        public String FileName;
    }
}
