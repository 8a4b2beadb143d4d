/*
 * Holds the capabilities, memory layout figures and measurement units of one instrument firmware,
 * and converts text between .NET strings and the instrument's single-byte character codes. The
 * constructor builds two dictionaries, char to byte and byte to char, which every encode and
 * decode call reads. EncodeCharacter also checks Release at call time, so the result for '<' and
 * '>' depends on it. Strings are written either as raw bytes or after a length byte, and are read
 * back either length-prefixed or null-terminated, while the Scale properties turn unit and decimal
 * settings into multipliers.
 */
using System;
using System.Collections.Generic;
using static BeldeBex.Fundamental;

namespace PressRightLib
{
    public class PressRightFirmwareInfo
    {
        public int Release { get; internal set; }
        public int Protocol { get; internal set; }
        public int Extensions { get; internal set; }
        public bool ForElectricPress { get; internal set; }
        public bool NoKeyboard { get; internal set; }

        /// <summary>
        /// Numero di canali di cui è dotata la periferica VIO
        /// </summary>
        public int VioLoadCellChannels { get; internal set; }

        /// <summary>
        /// Indica il tipo di periferica HMS di cui è dotato lo strumento
        /// </summary>
        public int HmsType { get; internal set; }

        /// <summary>
        /// Indica il tipo di periferica VIO di cui è dotato lo strumento
        /// </summary>
        public int VioType { get; internal set; }

        public int JobsTableAddress { get; internal set; }
        public int UsersAddress { get; internal set; }
        public int ToolsLifeAddress { get; internal set; }
        public int TesterJobPrefixAddress { get; internal set; }

        public int MaxNumUsers { get; internal set; }
        public int MaxNumChannels { get; internal set; }
        public int DimJobHead { get; internal set; }
        public int DimPhase { get; internal set; }

        public int MeasuredDataSize { get; internal set; }
        public int DimPunto { get; internal set; }
        public int MaxNumOfPhases { get; internal set; }
        public int MaxNumCheckPoint { get; internal set; }
        public int DimCheckPoint { get; internal set; }
        public int MaxPuntiBordo { get; internal set; }
        public int MaxLenDeviceName { get; internal set; }
        public int MaxLenJobName { get; internal set; }
        public int MaxLenJobInfo { get; internal set; }
        public int MaxLenJobCode { get; internal set; }
        public int MaxNumJobCode { get; internal set; }
        public int OffsetJobCodes { get; internal set; }

        public int MaxLenPhaseName { get; internal set; }
        public int MaxLenToolName { get; internal set; }
        public int MaxLenEnableName { get; internal set; }
        public int MaxLenTestName { get; internal set; }
        public int MaxLenSetPointName { get; internal set; }
        public int MaxLenBoxName { get; internal set; }
        public int MaxLenTesterJobPrefix { get; internal set; }
        public int MaxLenPartNumber { get; internal set; }
        public int MaxLenOrderName { get; internal set; }
        public int MaxLenUserName { get; internal set; }


        public int decimaliQuota { get; internal set; }
        public Unit umQuota { get; internal set; }
        public int decimaliForza { get; internal set; }
        public Unit umForza { get; internal set; }
        public int decimaliSuppl { get; internal set; }
        public Unit umSuppl { get; internal set; }


        // Character encoding support

        Dictionary<Char, byte> encodeMap = new Dictionary<char, byte>();
        /// <summary>
        /// Filled together with encodeMap by AddMapping. When two characters share a byte, this map
        /// keeps the one added last.
        /// </summary>
        Dictionary<byte, Char> decodeMap = new Dictionary<byte, char>();

        /// <summary>
        /// Leaves both maps empty. Until CreaMappaCaratteri is called, every character except tab,
        /// newline and the angle brackets encodes to 63, and every byte decodes to '?'.
        /// </summary>
        [Obsolete("Questo metodo è obsoleto. Usa il costruttore con mappa di caratteri.")]
        public PressRightFirmwareInfo()
        {
        }

        public PressRightFirmwareInfo(bool conCirillico)
        {
            CreaMappaDeiCaratteri(conCirillico);
        }

        /// <summary>
        /// Reads no file. It returns fixed values for Release, Protocol, Extensions and the two
        /// maxima, together with the Cyrillic map, and every other property keeps its default. With
        /// Release 402, '&lt;' and '&gt;' go through the map rather than being replaced.
        /// </summary>
        public static PressRightFirmwareInfo CreateFromWinScope6File(bool elettrica)
        {
            PressRightFirmwareInfo dev = new PressRightFirmwareInfo( true );
            dev.Release = 402;
            dev.Protocol = 43;
            dev.Extensions = 84;
            dev.ForElectricPress = elettrica;
            dev.MaxNumUsers = 5;
            dev.MaxNumCheckPoint = 5;
            return dev;
        }

        [Obsolete("Questo metodo è obsoleto. Viene chiamato nel nuovo costruttore.")]
        public void CreaMappaCaratteri(bool conCirillico)
        {
            CreaMappaDeiCaratteri( conCirillico );
        }

        /// <summary>
        /// Order matters because AddMapping overwrites, so the last call for a byte decides what it
        /// decodes to. The first loop maps codes 32 to 255 to themselves, and that is the whole map
        /// when conCirillico is false.
        /// </summary>
        void CreaMappaDeiCaratteri(bool conCirillico)
        {

            // Latin-1 Supplemental
            for (char c = ' '; c <= 255; c++)
            {
                AddMapping(c, c);
            }

            // А..Я take bytes 128..159 and а..я take 160..191, replacing the decode entries for
            // those bytes; for example, 'Б' (U+0411) gives 0x411 - 0x410 + 128 = 129, and 'я'
            // gives 191. Bytes 192..255 still decode to 'À'..'ÿ'. The last four calls move '°' and
            // 'µ' to 91 and 93, so bytes 91, 93, 123 and 125 decode to '°', 'µ', 'Ё' and 'ё',
            // while '[', ']', '{' and '}' still encode to them.
            if (conCirillico)
            {
                // Latin-1, parte occidentale
                for (char c = ' '; c <= '~'; c++)
                {
                    AddMapping(c, c);
                }

                // Cyrillic
                for (char c = 'А'; c <= 'Я'; c++)
                {
                    AddMapping(c, c - 'А' + 128);
                }

                for (char c = 'а'; c <= 'я'; c++)
                {
                    AddMapping(c, c - 'а' + 160);
                }

                // Latin-1 Supplemental
                for (char c = 'À'; c <= 255; c++)
                {
                    AddMapping(c, c);
                }

                // Mappatura di caratteri in CP-1251 alla mappa del VIO210M
                AddMapping('°', 91);
                AddMapping('µ', 93);
                AddMapping('Ё', 123);
                AddMapping('ё', 125);
            }
            else
            {
                // Latin-1 Supplemental
                for (char c = ' '; c <= 255; c++)
                {
                    AddMapping(c, c);
                }

            }
        }

        /// <summary>
        /// Rejects codes outside 32..255 with ArgumentException, so control characters never enter
        /// the maps. A later call for the same character or byte replaces the earlier entry in that
        /// direction only.
        /// </summary>
        private void AddMapping(char c, int b)
        {
            if (b < 32 || b > 255)
            {
                throw new ArgumentException(string.Format("Code {0} for the character {1} is not allowed.", b, c));
            }

            encodeMap[c] = (byte)b;
            decodeMap[(byte)b] = c;
        }


        /// <summary>
        /// Codifica una stringa usando l'encoding ora supportato dal
        /// nuovo software.
        /// (NO carattere di termine sulla passwerd).
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public byte[] EncodeString(string str)
        {
            // Writes one byte per character, with no length byte and no terminator. A null str
            // throws NullReferenceException.
            var buffer = new byte[str.Length];
            for(int i=0; i<str.Length; i++)
            {
                buffer[i] = EncodeCharacter(str[i]);
            }
            return buffer;
        }

        /// <summary>
        /// Writes a length-prefixed string: the length byte at start, then the characters, with no
        /// terminator. For example, text "ABCDEF" with lenmax 4 and start 10 writes 4 at index 10
        /// and "ABCD" at 11..14, so the buffer needs at least 15 bytes or the second check throws.
        /// </summary>
        public void EncodeString(string text, byte[] buffer, int start, int lenmax)
        {
            if (buffer == null || text == null || start < 0 || start >= buffer.Length || lenmax <= 0)
            {
                throw new ArgumentException("Invalid parameters.");
            }

            int len = text.Length;
            if (len > lenmax) len = lenmax;

            if (start + len + 1 > buffer.Length)
            {
                throw new ArgumentException("The buffer is too small to contain the encoded string.");
            }

            buffer[start] = (byte)len;

            for (int i = 0; i < len; ++i)
            {
                buffer[start + 1 + i] = EncodeCharacter(text[i]);
            }
        }

        public byte EncodeCharacter(char c)
        {
            // Tab and newline are below 32 and so cannot be in the map; they are passed through
            // here instead.
            if (c == '\t') // carattere non di stampa per tabulazione
                return (byte)c;

            if (c == '\n') // carattere non di stampa per nuova linea
                return (byte)c;

            // compatibilità con firmware piu vecchi che non permettono di
            // stampare i caratteri < e >
            if (Release < 389)
            {
                if (c == '<') return 91;
                if (c == '>') return 93;
            }

            byte b;
            if (encodeMap.TryGetValue(c, out b)) return b;

            return 63; // Punto interrogativo
        }

        /// <summary>
        /// Bytes with no entry decode to '?', and this includes every code below 32. A tab or
        /// newline written by EncodeCharacter therefore does not read back as itself.
        /// </summary>
        public Char DecodeCharacter(byte b)
        {
            Char c;
            if (decodeMap.TryGetValue(b, out c)) return c;
            return '?';
        }
            
        /// <summary>
        /// Ritorna una stringa generata partendo da una sequenza
        /// di byte di codifica del testo.
        /// </summary>
        /// <param name="start">Indirizzo iniziale del testo, senza la gestione del char di terminazione</param>
        /// <param name="lenmax">lunghezza massima del testo (null char incluso)</param>
        /// <returns></returns>
        public string DecodeStringNullTerminated(byte[] buffer, int start, int lenmax)
        {
            if (buffer == null || buffer.Length == 0 || start < 0 || start >= buffer.Length)
            {
                return string.Empty;
            }
            int size = 0;
            char[] letters;
            // Counts bytes up to the first zero, stopping after lenmax bytes or at the buffer end.
            // For example, bytes 'H','i',0 with lenmax 10 give "Hi", while the same bytes with
            // lenmax 1 give "H". A lenmax of 0 or less gives an empty string.
            for (int k = 0; k < lenmax && start + size < buffer.Length; k++)
            {
                // check null char
                if (buffer[start + size] == 0)
                {
                    break;
                }
                size++;
            }
            if (size > lenmax)
                size = lenmax;
            if (start + size > buffer.Length)
                size = buffer.Length - start;
            letters = new char[size];
            for (int k = 0; k < size; k++)
            {
                letters[k] = DecodeCharacter(buffer[k + start]);
            }
            return new string(letters);
        }

        /// <summary>
        /// Ritorna una stringa generata partendo da una sequenza di byte
        /// di codifica del testo.
        /// </summary>
        /// <param name="start">Indirizzo iniziale del testo, incluso il byte di lunghezza del testo</param>
        /// <param name="lenmax">lunghezza massima del testo (null char incluso)</param>
        public string DecodeString(byte[] buffer, int start, int lenmax)
        {
            if (buffer == null || buffer.Length == 0 || start < 0 || start >= buffer.Length)
            {
                return string.Empty;
            }

            // The first byte is the length, and start then moves past it. The length is capped at
            // lenmax and at the bytes left. For example, a length byte of 5 with lenmax 3 returns
            // 3 characters. If start is the last index, no bytes remain and the result is empty.
            int size = buffer[start++];
            if (size > lenmax) size = lenmax;

            if (start + size > buffer.Length)
                size = buffer.Length - start;

            char[] letters = new char[size];
            for(int k=0; k < size; k++)
            {
                letters[k] = DecodeCharacter(buffer[k + start]);
            }

            return new string(letters);
        }

        public Double ScaleForce
        {
            get
            {
                // Newton multiplies by 10, chiloNewton by 0.01 and any other unit by 1, and the
                // result is then multiplied by 10 to the power decimaliForza. For example, Newton
                // with 2 decimals gives 10 × 100 = 1000, and chiloNewton with 2 decimals gives 1.
                Double factor = 1;
                if (umForza == Unit.Newton) factor = 10;
                if (umForza == Unit.chiloNewton) factor = 0.01;
                return factor * Math.Pow(10, decimaliForza);
            }
        }

        public Double ScalePosition
        {
            get
            {
                // Micrometers add a factor of 10; for example, 3 decimals in micrometers give 10 ×
                // 1000 = 10000.
                Double factor = 1;
                if (umQuota == Unit.micrometers) factor = 10;
                return factor * Math.Pow(10, decimaliQuota);
            }
        }

        public Double ScaleAuxiliary
        {
            get
            {
                // Same rule as ScalePosition, using the auxiliary unit and decimals.
                Double factor = 1;
                if (umSuppl == Unit.micrometers) factor = 10;
                return factor * Math.Pow(10, decimaliSuppl);
            }
        }

        public Double ScaleSpeed
        {
            get
            {
                // Fixed at 10, whatever the units or decimals; ScaleTime below works the same way.
                Double factor = 10;

                return factor;
            }
        }

        public Double ScaleTime
        {
            get
            {
                Double factor = 10;

                return factor;
            }
        }

    }
}
