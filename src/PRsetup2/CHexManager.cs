/*
 * Decodes the colon-prefixed lines of an Intel HEX file and replays them into a 5 MB in-memory
 * flash image that starts filled with 0xFF. It then reports the aligned start address, the length
 * and a 16-bit CRC of the programmed range. LoadFile reads all lines and resets the line pointer
 * HexCurrLineNo; the record readers advance that pointer, and VerifyFlash and VerifyFlash1 reset
 * it to zero, so LoadFile must run before either verify. Each verify keeps running
 * extended-address and min/max state in one T_HEX_RECORD while it walks the records, then
 * CalculateCrc reads back the image slice between the rounded bounds.
 */
using System;
using System.Linq;

namespace PRsetup2
{
    public class CHexManager
    {
        const uint KB = 1024;
        const uint MB = 1048576;

        /// <summary>
        /// Static scratch buffer shared by all instances for GetNextHexRecord1; a line longer than
        /// 1000 characters makes its Array.Copy throw.
        /// </summary>
        static char[] Ascii = new char[1000];

        const UInt32 BOOT_SECTOR_BEGIN = 0x9fc00000;

        const UInt32 APPLICATION_START = 0x9d000000;

        /// <summary>
        /// Image of program flash indexed by PA_TO_VFA offsets, so it covers the 5 MB from
        /// APPLICATION_START upward; a data record landing past its end makes the copy in
        /// VerifyFlash throw.
        /// </summary>
        byte[] VirtualFlash = new byte[5 * MB];

        const byte DATA_RECORD = 0;
        const byte END_OF_FILE_RECORD = 1;
        const byte EXT_SEG_ADRS_RECORD = 2;
        const byte EXT_LIN_ADRS_RECORD = 4;

        /// <summary>
        /// Parse state for one verify pass: the fields of the current record, plus the extended
        /// address and min/max bounds that carry over from record to record.
        /// </summary>
        private struct T_HEX_RECORD
        {
            public byte RecDataLen;
            public UInt32 Address;
            public UInt32 MaxAddress;
            public UInt32 MinAddress;
            public byte RecType;
            public byte[] Data;
            public byte CheckSum;
            public UInt32 ExtSegAddress;
            public UInt32 ExtLinAddress;
        }

        string HexFilePath;

        public uint HexTotalLines;
        public uint HexCurrLineNo;

        /// <summary>
        /// Lines of the loaded file; until LoadFile runs this is empty, which makes Completato true
        /// and ResetHexFilePointer return false.
        /// </summary>
        string[] linee = new string[0];

        public void LoadFile(string filePath)
        {
            HexCurrLineNo = 0;
            linee = System.IO.File.ReadAllLines(filePath);
            this.HexTotalLines = (uint)linee.Length;
        }

        /// <summary>
        /// Rewinds to the first line; returns false and leaves the pointer alone when no lines are
        /// loaded.
        /// </summary>
        public bool ResetHexFilePointer()
        {
            if (linee.Count() == 0) return false;
            this.HexCurrLineNo = 0;
            return true;
        }

        public bool Completato
        {
            get
            {
                return HexCurrLineNo >= linee.Count();
            }
        }

        /// <summary>
        /// Decodes the current line into HexRec from index start and advances one line. Returns 0
        /// at the end of the lines, or without advancing on an empty line or one not starting with
        /// ':', which is what ends the loops in VerifyFlash and VerifyFlash1.
        /// </summary>
        public ushort GetNextHexRecord(ref byte[] HexRec, int start, int maxBuffLen)
        {
            ushort BytesLetti = 0;

            if (HexCurrLineNo < linee.Count())
            {
                string VdAscii = linee[HexCurrLineNo];
                if (VdAscii.Length == 0 || VdAscii[0] != ':') return 0;
                // The count is the number of hex pairs after the ':' even when maxBuffLen cut some
                // off, e.g. ':10000000' plus 32 data and 2 checksum characters gives 4 + 16 + 1 =
                // 21.
                BytesLetti = (ushort)ConvertAsciiToHex(VdAscii.Substring(1), ref HexRec, start, maxBuffLen);
                HexCurrLineNo++;
            }
            return BytesLetti;
        }

        /// <summary>
        /// Same decoding as GetNextHexRecord, but it always writes from index 0 and advances the
        /// line before checking the ':' prefix, so a bad line is skipped rather than stopping the
        /// reader.
        /// </summary>
        public ushort GetNextHexRecord1(byte[] HexRec, uint BuffLen)
        {
            if (HexCurrLineNo >= linee.Length) return (0);

            string VdAscii = linee[HexCurrLineNo];
            HexCurrLineNo++;
            if (VdAscii.Length == 0 || VdAscii[0] != ':') return 0;

            Array.Copy(VdAscii.ToCharArray(), Ascii, VdAscii.Length);

            // Only the first VdAscii.Length characters of the shared buffer belong to this line;
            // Skip(1) drops the ':' and Take keeps the rest.
            return ConvertAsciiToHex1(Ascii.Skip(1).Take(VdAscii.Length - 1).ToArray(), HexRec);
        }

        /// <summary>
        /// Turns each pair of hex characters into one byte at hex[i]; an odd trailing character is
        /// ignored, and a non-hex pair makes Convert.ToByte throw FormatException.
        /// </summary>
        ushort ConvertAsciiToHex1(char[] ascii, byte[] hex)
        {
            ushort BytesLetti = 0;
            for (int i = 0; i < ascii.Length / 2; i++)
            {
                string a = new string(ascii.Skip(i * 2).Take(2).ToArray());
                hex[i] = Convert.ToByte(a, 16);
                BytesLetti++;
            }
            return BytesLetti;
        }

        /// <summary>
        /// Writes byte i at HexRec[start + i] and stops storing once maxBuffLen is reached, but
        /// still reports the full pair count.
        /// </summary>
        private int ConvertAsciiToHex(string VdAscii, ref byte[] HexRec, int start, int maxBuffLen)
        {
            int NumBytes = VdAscii.Length / 2;

            for (int i = 0; i < NumBytes; i++)
            {
                if (start + i >= maxBuffLen) break;
                string a = VdAscii.Substring(i * 2, 2);
                HexRec[start + i] = Convert.ToByte(a, 16);
            }
            return NumBytes;
        }

        /// <summary>
        /// Offset into VirtualFlash of an address from PA_TO_KVA0, e.g. 0x9D000010 -&gt; 0x10.
        /// </summary>
        UInt32 PA_TO_VFA(UInt32 x)
        {
            return x - APPLICATION_START;
        }

        /// <summary>
        /// Sets the top bit, e.g. 0x1D000010 -&gt; 0x9D000010; an address that already has it is
        /// unchanged.
        /// </summary>
        UInt32 PA_TO_KVA0(UInt32 x)
        {
            return x | 0x80000000;
        }

        /// <summary>
        /// Rebuilds the image from the loaded lines and outputs the lowest stored address rounded
        /// down to 4, the length up to the highest end rounded up to 4, and the CRC of that image
        /// range.
        /// </summary>
        public void VerifyFlash(out UInt32 StartAddress, out UInt32 ProgLen, out UInt16 crc)
        {
            ushort BytesLetti;
            byte[] HexRec = new byte[255];
            T_HEX_RECORD hr = new T_HEX_RECORD();
            UInt32 VirtualFLashAddress;

            StartAddress = 0;

            // Unwritten bytes stay 0xFF, so gaps between records enter the CRC as 0xFF.
            for (int i = 0; i < VirtualFlash.Length; i++) VirtualFlash[i] = 0xff;
            this.HexCurrLineNo = 0;

            hr.MaxAddress = 0;
            hr.MinAddress = UInt32.MaxValue;

            // In each decoded record, index 0 is the data length, 1..2 the address, 3 the type,
            // and 4 onward the data followed by the checksum.
            while ((BytesLetti = GetNextHexRecord(ref HexRec, 0, 255)) != 0)
            {
                hr.RecDataLen = HexRec[0];
                hr.RecType = HexRec[3];
                // BytesLetti - 4 counts the data plus the checksum byte, so Data is one longer
                // than RecDataLen; only RecDataLen bytes go into the image.
                hr.Data = new byte[BytesLetti - 4];
                Array.Copy(HexRec, 4, hr.Data, 0, hr.Data.Length);

                switch (hr.RecType)
                {
                    case DATA_RECORD:
                        hr.Address = ((((UInt32)(HexRec[1] << 8)) & 0xff00) | (((UInt32)HexRec[2]) & 0xff)) & 0xFFFF;
                        // The 16-bit offset is added to the current extended address, e.g.
                        // extended linear 0x1D000000 plus offset 0x0010 gives 0x1D000010.
                        hr.Address = hr.Address + (hr.ExtLinAddress) + (hr.ExtSegAddress);
                        UInt32 VirtualKernel0Address = PA_TO_KVA0(hr.Address);


                        // Only records below BOOT_SECTOR_BEGIN update the bounds and the image;
                        // boot-sector records are read but dropped.
                        if (VirtualKernel0Address < BOOT_SECTOR_BEGIN)
                        {
                            // MaxAddress is one past the last byte, e.g. 16 bytes at 0x9D000010
                            // give 0x9D000020.
                            if (hr.MaxAddress < (VirtualKernel0Address + hr.RecDataLen))
                                hr.MaxAddress = VirtualKernel0Address + hr.RecDataLen;
                            if (hr.MinAddress > VirtualKernel0Address)
                                hr.MinAddress = VirtualKernel0Address;
                            VirtualFLashAddress = PA_TO_VFA(VirtualKernel0Address);
                            Array.Copy(hr.Data, 0, VirtualFlash, VirtualFLashAddress, hr.RecDataLen);
                        }
                        break;
                    case EXT_SEG_ADRS_RECORD:
                        hr.ExtSegAddress = ((UInt32)(hr.Data[0] & 0xff) << 16) & 0xff0000;
                        hr.ExtSegAddress |= ((UInt32)(hr.Data[1] & 0xff) << 8) & 0x00FF00;
                        // Each extended record clears the other kind, so only the latest one is
                        // added to later data addresses.
                        hr.ExtLinAddress = 0;
                        break;
                    // Data bytes 0x1D, 0x00 give 0x1D000000 as the upper half of later data
                    // addresses.
                    case EXT_LIN_ADRS_RECORD:
                        hr.ExtLinAddress = ((UInt32)(hr.Data[0] & 0xff) << 24) & 0xff000000;
                        hr.ExtLinAddress |= (UInt32)(((hr.Data[1] & 0xff) << 16) & 0x00FF0000);
                        hr.ExtSegAddress = 0;
                        break;
                    // Any other type, including the end-of-file record, clears both extended
                    // addresses; reading still goes on until a line fails the ':' check or the
                    // lines run out.
                    default:
                        hr.ExtSegAddress = 0;
                        hr.ExtLinAddress = 0;
                        break;
                }
            }

            // Rounds the start down to a multiple of 4, e.g. 0x9D000006 -> 0x9D000004, so the CRC
            // range spans whole 4-byte words of the image.
            hr.MinAddress = hr.MinAddress - (hr.MinAddress % 4);
            // Rounds up to a multiple of 4, e.g. 0x9d000007 -> 0x9d000008.
            hr.MaxAddress = hr.MaxAddress + (4 - hr.MaxAddress % 4) % 4;

            ProgLen = hr.MaxAddress - hr.MinAddress;
            StartAddress = hr.MinAddress;

            VirtualFLashAddress = PA_TO_VFA(hr.MinAddress);
            // The CRC covers ProgLen bytes from the rounded start, so padding and gaps read as
            // 0xFF are included.
            crc = CalculateCrc(VirtualFlash, VirtualFLashAddress, ProgLen);
        }

        /// <summary>
        /// Same pass as VerifyFlash, but the address bytes are assembled with BitConverter, so
        /// matching results rely on a little-endian host.
        /// </summary>
        public void VerifyFlash1(out UInt32 StartAdress, out UInt32 ProgLen, out UInt16 crc)
        {
            T_HEX_RECORD hr = new T_HEX_RECORD();
            int BytesLetti;
            byte[] HexRec = new byte[256];
            UInt32 VirtualFLashAddress;

            hr.ExtLinAddress = 0;
            hr.ExtSegAddress = 0;
            StartAdress = 0;
            ProgLen = 0;
            crc = 0;

            for (int i = 0; i < VirtualFlash.Length; i++) VirtualFlash[i] = 0xff;
            this.HexCurrLineNo = 0;

            hr.MaxAddress = 0;
            hr.MinAddress = UInt32.MaxValue;

            while ((BytesLetti = GetNextHexRecord(ref HexRec, 0, 255)) != 0)
            {
                hr.RecDataLen = HexRec[0];
                hr.RecType = HexRec[3];
                // Data is always 252 bytes taken from the whole buffer, so bytes past this
                // record's checksum may be left over from a longer earlier record; only the first
                // RecDataLen are used.
                hr.Data = new byte[HexRec.Length - 4];
                for (int i = 0; i < hr.Data.Length; i++)
                {
                    hr.Data[i] = HexRec[i + 4];
                }

                switch (hr.RecType)
                {
                    case DATA_RECORD:
                        // On a little-endian host this reads as HexRec[1] * 256 + HexRec[2], the
                        // same record address as VerifyFlash.
                        byte[] b = new byte[4] { HexRec[2], HexRec[1], 0, 0 };
                        hr.Address = BitConverter.ToUInt16(b, 0);

                        hr.Address = hr.Address + (hr.ExtLinAddress) + (hr.ExtSegAddress);
                        UInt32 VirtualKernel0Address = PA_TO_KVA0(hr.Address);


                        if (VirtualKernel0Address < BOOT_SECTOR_BEGIN)
                        {
                            if (hr.MaxAddress < (VirtualKernel0Address + hr.RecDataLen))
                                hr.MaxAddress = VirtualKernel0Address + hr.RecDataLen;
                            if (hr.MinAddress > VirtualKernel0Address)
                                hr.MinAddress = VirtualKernel0Address;
                            VirtualFLashAddress = PA_TO_VFA(VirtualKernel0Address);
                            for (int i = 0; i < hr.RecDataLen; i++) VirtualFlash[VirtualFLashAddress + i] = hr.Data[i];
                        }
                        break;
                    case EXT_SEG_ADRS_RECORD:
                        byte[] bwseg = new byte[4] { 0x00, hr.Data[1], hr.Data[0], 0x00 };
                        hr.ExtSegAddress = BitConverter.ToUInt32(bwseg, 0);
                        hr.ExtLinAddress = 0;
                        break;
                    case EXT_LIN_ADRS_RECORD:
                        // On a little-endian host this yields Data[0] << 24 | Data[1] << 16,
                        // matching VerifyFlash.
                        byte[] bwlin = new byte[4] { 0x00, 0x00, hr.Data[1], hr.Data[0] };
                        hr.ExtLinAddress = BitConverter.ToUInt32(bwlin, 0);
                        hr.ExtSegAddress = 0;
                        break;
                    default:
                        hr.ExtSegAddress = 0;
                        hr.ExtLinAddress = 0;
                        break;
                }
            }

            hr.MinAddress = hr.MinAddress - (hr.MinAddress % 4);
            hr.MaxAddress = hr.MaxAddress + (4 - hr.MaxAddress % 4) % 4;

            ProgLen = hr.MaxAddress - hr.MinAddress;
            StartAdress = hr.MinAddress;

            VirtualFLashAddress = PA_TO_VFA(hr.MinAddress);
            crc = CalculateCrc(VirtualFlash, VirtualFLashAddress, ProgLen);
        }

        ushort[] crc_table = new ushort[16] { 0x0000, 0x1021, 0x2042, 0x3063, 0x4084, 0x50a5, 0x60c6, 0x70e7,
                                         0x8108, 0x9129, 0xa14a, 0xb16b, 0xc18c, 0xd1ad, 0xe1ce, 0xf1ef };

        /// <summary>
        /// Processes each byte as its high nibble and then its low nibble, starting from 0; len 0
        /// returns 0, and a single byte 0x01 gives 0x1021 (the first nibble leaves 0, the second
        /// selects entry 1).
        /// </summary>
        ushort CalculateCrc(byte[] data, uint start, uint len)
        {
            int tmp;
            UInt16 crc = 0x0000;
            for (int i = 0; i < len; i++)
            {
                // The top nibble of the running CRC is XORed with the data nibble to pick a table
                // entry, and that entry is XORed into the CRC shifted left 4 bits.
                tmp = (crc >> 12) ^ (data[start + i] >> 4);
                crc = (UInt16)(crc_table[tmp & 0x0F] ^ (crc << 4));
                tmp = (crc >> 12) ^ (data[start + i] & 0x0F);
                crc = (UInt16)(crc_table[tmp & 0x0F] ^ (crc << 4));
            }
            return (crc);
        }

    }
}
