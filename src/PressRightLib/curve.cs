using System;

namespace PressRightLib
{
    /// <summary>
    /// informazioni che compaiono nella intestazione delle singole curve
    /// </summary>
    public class InfoSingolaCurva
    {
        /// <summary>
        /// numero della fase
        /// </summary>
        public int phaseNumber;
        /// <summary>
        /// numero dei cicli ripetuti
        /// </summary>
        public int repetitionsCount;
        /// <summary>
        /// lunghezza dell'intestazione della curva
        /// </summary>
        public int DimCurveHead;
        /// <summary>
        /// numero di canali attivati
        /// </summary>
        public int numMaxCanaliOn;
        /// <summary>
        /// frequenza di campionamento
        /// </summary>
        public int freqAcquire;
        /// <summary>
        /// tempo di campionamento totale
        /// </summary>
        public int timeAcquire;
        /// <summary>
        /// dimensione delle intestazione della curva
        /// </summary>
        public int size;

        /// <summary>
        /// legge l'intestazione della curva
        /// </summary>
        /// <param name="buffer">buffer di lettura</param>
        /// <param name="start">indice di partenza a partire dal quale leggere</param>
        /// <returns>ritorna una nuova instanza della classe</returns>
        private InfoSingolaCurva ReadInfoFaseCurveFromFile(byte[] buffer, int start)
        {
            // Reads a 9-byte phase header: byte 0 is the phase, byte 1 the repetitions, bytes 2-3
            // the header size, byte 4 the channel count, bytes 5-6 the frequency and bytes 7-8 the
            // time. The 16-bit values are read in machine byte order, and the buffer must hold at
            // least start + 9 bytes or BitConverter throws.
            InfoSingolaCurva info = new InfoSingolaCurva();

            info.phaseNumber = buffer[start + 0];
            info.repetitionsCount = buffer[start + 1];
            // Dimensione dell'intestazione della curva
            info.DimCurveHead = BitConverter.ToUInt16(buffer, start + 2);
            info.numMaxCanaliOn = buffer[start + 4];
            info.freqAcquire = BitConverter.ToUInt16(buffer, start + 5);
            info.timeAcquire = BitConverter.ToUInt16(buffer, start + 7);

            // This is the sum of the field widths read above: 1 + 1 + 2 + 1 + 2 + 2 = 9.
            info.size                   = 9;

            return info;
        }
    }

    /// <summary>
    /// Classe per la gestione delle informazioni di una curva all'interno del file binario
    /// </summary>
    public class CurveBinaryFileInfo
    {
        /// <summary>
        /// Dimensione dell'intestazione della curva
        /// </summary>
        public int Size
        {
            get; internal set;
        }
        /// <summary>
        /// Nome del job
        /// </summary>
        public string JobName
        {
            get; internal set;
        }
        /// <summary>
        /// Nome della pressa
        /// </summary>
        public string DeviceName
        {
            get; internal set;
        }
        /// <summary>
        /// Seriale
        /// </summary>
        public string Serialnumber
        {
            get; internal set;
        }
        /// <summary>
        /// Il numero di fasi misurate nella curva
        /// </summary>
        public int FaseSingola
        {
            get; internal set;
        }
        /// <summary>
        /// le maschere delle fasi abilitati
        /// </summary>
        public ushort maskFasiAbilitate
        {
            get; internal set;
        }

        public PressRightFirmwareInfo basicInfo
        {
            get; internal set;
        }
        /// <summary>
        /// Carica le infomazioni dell'intestazione della curva
        /// </summary>
        /// <param name="buffer">buffer da leggere</param>
        /// <param name="start">indirizzo di partenza nel buffer</param>
        public CurveBinaryFileInfo(byte[] buffer, int start)
        {
            int protocolVersion = 1;
            // When the tag is not recognised the constructor returns early, so Size stays 0 and
            // the string properties stay null; Size == 0 identifies an unknown curve type.
            Size = 0;
            int idx = start;

            // Tag = 7 --> Electric Press
            // Tag = 9 --> Electric Press Long Story
            // Tag = 11 --> Quality Control Release 2
            // Tag = 12 --> Quality Control Release 2  Fasi Abilitate        
            byte tag = buffer[idx++];
            // The low six bits hold the curve type, bit 6 selects long job names and bit 7 marks
            // an electric press. For example, tag 0xC7 gives type 7 with a long job name on an
            // electric press.
            int tagName = tag & 0x3f;
            // Type 20 is parsed exactly like Quality Control Release 2.
            if (tagName == 20)
                tagName = RightCurve.TAG_QUALITY_CONTROL_2;

            switch (tagName)
            {
                case RightCurve.TAG_ELECTRIC_PRESS:
                case RightCurve.TAG_ELECTRIC_PRESS_LONG_PHASE:
                case RightCurve.TAG_QUALITY_CONTROL_2:
                case RightCurve.TAG_QUALITY_CONTROL_2_PHASE_MASK:
                    break;
                default:
                    // tipo di curva non riconosciuto
                    return;
            }

            if (tagName != RightCurve.TAG_QUALITY_CONTROL_2)
            {
                protocolVersion = 2;
            }

            bool singlePhaseCurve = (buffer[idx] & 0x01) != 0;
            // The high nibble of this byte is the phase count, so 0x31 gives FaseSingola = 3.
            FaseSingola = (buffer[idx++] >> 4);
            if (FaseSingola > 0)
            {
                protocolVersion = 2;
            }

            bool isLongJobName = (tag & 0x40) != 0;

            this.basicInfo = new PressRightFirmwareInfo(isLongJobName);
            this.basicInfo.ForElectricPress = (tag & 0x80) != 0;
            this.basicInfo.Protocol = buffer[idx++];
            this.basicInfo.Extensions = buffer[idx++];
            if (this.basicInfo.Protocol != 0x2a)
            {
                protocolVersion = 2;
            }

            if (this.basicInfo.Extensions != 0x51)
            {
                protocolVersion = 2;
            }

            // Each string is a length byte followed by length + 1 bytes for the text and its
            // terminator. idx skips the whole field wherever the terminator falls, so a length of
            // 20 advances idx by 21.
            this.basicInfo.MaxLenDeviceName = buffer[idx++];
            DeviceName = this.basicInfo.DecodeStringNullTerminated(buffer, idx, this.basicInfo.MaxLenDeviceName);
            idx += this.basicInfo.MaxLenDeviceName + 1;

            this.basicInfo.MaxLenJobName = buffer[idx++];
            JobName = this.basicInfo.DecodeStringNullTerminated(buffer, idx, this.basicInfo.MaxLenJobName);
            idx += this.basicInfo.MaxLenJobName + 1;

            // Recupera la dimensione dell'intestazione della curva
            // Per ora non viene usata perche la dimensione può cambiare
            // tra le varie versioni del JOB, protocole o tipo di pressa.
            // Useremo il metodo di recuperare la dimensione in modo manuale
            // in base al TAG del file, alla versione di protocollo e il
            // tipo di pressa
            idx += 2;
            
            // Only quality-control curves carry the order-name and user-name length bytes. Reading
            // them for other types would shift every following field.
            if (tagName >= RightCurve.TAG_QUALITY_CONTROL_2)
            {
                this.basicInfo.MaxLenOrderName = buffer[idx++];
                this.basicInfo.MaxLenUserName = buffer[idx++];

                if (tagName < RightCurve.TAG_QUALITY_CONTROL_2_PHASE_MASK)
                    this.basicInfo.MaxLenUserName = 28; // forza la lunghezza dell'utente a 28 caratteri
            }

            this.basicInfo.MaxLenPartNumber = buffer[idx++];
            Serialnumber = this.basicInfo.DecodeStringNullTerminated(buffer, idx, this.basicInfo.MaxLenPartNumber);
            if (Serialnumber != "")
            {
                protocolVersion = 2;
            }

            idx += this.basicInfo.MaxLenPartNumber + 1;

            // This byte has to be consumed to keep idx aligned with the phase fields that follow.
            int deltaLenInfoNextPt = buffer[idx++];

            // Punta a fasi abilitate
            if (tagName >= RightCurve.TAG_QUALITY_CONTROL_2_PHASE_MASK)
            {
                // Phase-mask curves store a 16-bit mask; older types use the single byte read in
                // the else branch. The mask is then cut to MaxNumOfPhases bits. For example, 5
                // phases give (1 << 5) - 1 = 0x1F, so 0x00FF becomes 0x1F, and 0 phases clear the
                // mask.
                this.maskFasiAbilitate = BitConverter.ToUInt16(buffer, idx);
                idx += 2;
                this.basicInfo.MaxNumOfPhases = buffer[idx++];

                // ottiene la maschera sulla base del numero di fasi possibili
                UInt16 maskUsr = (UInt16)((1 << this.basicInfo.MaxNumOfPhases) - 1);
                this.maskFasiAbilitate &= maskUsr;
            }
            else
            {
                this.maskFasiAbilitate = buffer[idx++];
                this.basicInfo.MaxNumOfPhases = buffer[idx++];

                // ottiene la maschera sulla base del numero di fasi possibili
                UInt16 maskUsr = (UInt16)((1 << this.basicInfo.MaxNumOfPhases) - 1);
                this.maskFasiAbilitate &= maskUsr;
            }
            
            // Punta a numero max di canali attivi
            int[] numMaxCanali = new int[this.basicInfo.MaxNumOfPhases];
            byte[] numRipetMax = new byte[this.basicInfo.MaxNumOfPhases];

            // Controllo se il flag di visulizzazione delle ripetizioni è abilitato
            for (int i = 0; i < this.basicInfo.MaxNumOfPhases; ++i)
            {
                // Salva il numero di max di canale abitali prima di un eventuale incremento
                numMaxCanali[i] = buffer[idx++];

                // Long-phase and later types add a repetition byte to each phase. Four phases then
                // take 8 bytes instead of 4.
                if (tagName >= RightCurve.TAG_ELECTRIC_PRESS_LONG_PHASE)
                    numRipetMax[i] = buffer[idx++];
                else
                    numRipetMax[i] = 1;
            }

            // Size counts the bytes consumed, so start + Size is the first byte after the header.
            // For example, start 10 and idx 58 give Size 48.
            Size = idx - start;
        }


        /// <summary>
        /// Legge l'intestazione della fase della curva dal buffer
        /// </summary>
        /// <param name="buffer">buffer di lettura</param>
        /// <param name="start">indice di partenza</param>
        /// <returns>l'intestazione letta</returns>
        public InfoSingolaCurva ReadInfoFaseCurveFromFile(byte[] buffer, int start)
        {

            InfoSingolaCurva info = new InfoSingolaCurva();

            // This uses the same 9-byte phase header layout as InfoSingolaCurva.
            info.phaseNumber = buffer[start + 0];
            info.repetitionsCount = buffer[start + 1];
            // Dimensione dell'intestazione della curva
            info.DimCurveHead = BitConverter.ToUInt16(buffer, start + 2);
            info.numMaxCanaliOn = buffer[start + 4];
            info.freqAcquire = BitConverter.ToUInt16(buffer, start + 5);
            info.timeAcquire = BitConverter.ToUInt16(buffer, start + 7);

            info.size = 9;

            return info;
        }
    }


}
