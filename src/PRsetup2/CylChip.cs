/*
 * Drives a secondary chip over the serial link of the base communication class: opening the port,
 * reading the chip's release and temperature, and reprogramming its flash in 16-word blocks.
 * Failures return false and record the cause in Error, except in ChiudiComunicazione and
 * ReadRelease. WriteProgram erases each block, stages words in FlashData and hands full blocks to
 * WriteFlashBank; erase and write frames go through CylChipCommunication, which appends a
 * checksum. CylChipRelease gates each step: bit 7 must be set for erase and write, and its low 7
 * bits must equal 1 for a temperature read.
 */
using System;
using System.Text;
using PressRightLib;

namespace PRsetup2
{
    public class CylChip : PressRightCommV1
    {
        public enum ErrorType
        {
            NoError, Communication, PreviousFirmware, FirmDisplayOlder, FirmDisplayNewer, CylChipTypeNotKnown,
            CylChipNoBoot, CylChipErasingError, CylChipProgrammingFails, CylChipCommFails
        }

        /// <summary>
        /// Cause of the last failure; no method here resets it to NoError, so it is only meaningful
        /// right after a call returns false.
        /// </summary>
        public ErrorType Error { get; private set; }

        public int Release { get; private set; }

        public event Action StartProgress;
        public event Action<float> Progress;
        public event Action<bool> StopProgress;

        /// <summary>
        /// Opens Port and reads the protocol; an exception from either step becomes Error =
        /// Communication.
        /// </summary>
        public bool ApriComunicazione(string Port)
        {
            try
            {
                this.OpenPort(Port);
                this.ReadProtocol();
            }
            catch (Exception ex)
            {
                Error = ErrorType.Communication;
                return false;
            }
            return true;
        }

        public bool ChiudiComunicazione()
        {
            try
            {
                this.ClosePort();
            }
            catch (Exception ex)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Command buffers reused by every exchange, so commands must not run concurrently; 32
        /// bytes cover the longest frame, 10 bytes plus the checksum.
        /// </summary>
        byte[] buffTX = new byte[32];
        byte[] buffRX = new byte[32];

        /// <summary>
        /// Wraps the base release read, turning any exception into false without setting Error.
        /// </summary>
        public bool ReadRelease()
        {
            try
            {
                base.ReadRelease();
            }
            catch (Exception ex)
            {
                return false;
            }

            return true;
        }


        public bool ReadTemperature(out float temperature)
        {
            temperature = 0;

            if (!((this.CylChipRelease & 0x7F) == 1)) return false;

            buffTX[0] = 36;
            try
            {
                // This command goes straight to CylChipCommand, so no checksum byte is appended;
                // the 3-byte reply carries the raw reading in bytes 1..2.
                this.CylChipCommand(buffTX, 1, buffRX, 3);
            }
            catch (Exception ex)
            {
                Error = ErrorType.CylChipCommFails;
                return false;
            }

            // Host-order read of bytes 1..2, then raw / 64 / 10 - 55, e.g. 64000 -> 1000 -> 100 ->
            // 45.0.
            temperature = BitConverter.ToUInt16(buffRX, 1);

            temperature /= 64;
            temperature /= 10.0f;
            temperature -= 55.0f;

            return true;
        }

        /// <summary>
        /// buffer holds two bytes per word, and start and lenght count words; words are staged into
        /// 32-byte FlashData blocks of 16 words each.
        /// </summary>
        public bool WriteProgram(byte[] buffer, uint start, uint lenght)
        {
            bool ret = true;
            UInt32 Address = 512;
            UInt32 FlashBlockSize = 16;
            UInt32 EraseFlashBlockSize = 16;

            UInt32 seek = 0;

            byte[] FlashData = new byte[FlashBlockSize *2];
            int fD = 0;

            // A start inside a block counts as that many words already staged in it.
            int CurPos = (int)(start & (EraseFlashBlockSize - 1));
            // CurPos tracks the position in the erase block and CurPosDati the position in the
            // write block; they move together because both sizes are 16, which keeps the reset of
            // fD in step with full writes.
            int CurPosDati = CurPos;

            while (seek < lenght)
            {
                Address = seek + start;

                // Each block is erased before its first word is staged. The address is masked down
                // to a 16-word boundary, e.g. 0x213 -> 0x210, and the words of the first block
                // before start are staged as 0xFF.
                if (CurPos == 0 || seek == 0)
                {
                    ret = EraseFlashBank(Address & ~(EraseFlashBlockSize - 1));
                    for (fD = 0; fD < CurPos * 2; fD++) FlashData[fD] = 0xFF;
                }

                if (!ret)
                {
                    break;
                }

                FlashData[fD] = buffer[seek * 2];
                fD++;
                FlashData[fD] = buffer[seek * 2 + 1];
                fD++;
                CurPos++;

                // Wrapping to 0 makes the next word open a new block, which triggers its erase and
                // resets fD.
                if (CurPos == EraseFlashBlockSize) CurPos = 0;

                CurPosDati++;

                // A full block is written at the base of the last staged word, e.g. start 0x213
                // stages 13 words and then writes block 0x210.
                if (CurPosDati == FlashBlockSize)
                {
                    ret = WriteFlashBank(Address & ~(FlashBlockSize - 1), FlashData);
                    CurPosDati = 0;
                }

                if (!ret)
                {
                    break;
                }

                seek++;
                // Reports the fraction of words done, from 1/lenght up to 1.0.
                Progress?.Invoke((float)seek / lenght);
            }

            // A partly filled last block is padded with 0xFF from fD onward and written at its
            // base.
            if (CurPosDati > 0 && ret)
            {
                for (int i = fD; i < FlashBlockSize * 2; i++)
                    FlashData[i] = 0xFF;
                ret = WriteFlashBank(Address & ~(FlashBlockSize - 1), FlashData);
            }

            return ret;
        }

        /// <summary>
        /// Needs bit 7 of CylChipRelease; sends command 33 with the 4 address bytes in host order,
        /// and succeeds only when reply byte 1 is 1.
        /// </summary>
        public bool EraseFlashBank(UInt32 address)
        {
            if ((this.CylChipRelease & 0x80) == 0)
            {
                Error = ErrorType.CylChipNoBoot;
                return false;
            }

            byte[] b = BitConverter.GetBytes(address);

            buffTX[0] = 33;
            buffTX[1] = b[0];
            buffTX[2] = b[1];
            buffTX[3] = b[2];
            buffTX[4] = b[3];

            try
            {
                this.CylChipCommunication(buffTX, 5, buffRX, 2);
            }
            catch (Exception ex)
            {
                Error = ErrorType.CylChipCommFails;
                return false;
            }

            if (buffRX[1] != 1)
            {
                Error = ErrorType.CylChipErasingError;
                return false;
            }

            return true;
        }

        public bool WriteFlashBank(UInt32 address, byte[] flashdata)
        {
            if ((this.CylChipRelease & 0x80) == 0)
            {
                Error = ErrorType.CylChipNoBoot;
                return false;
            }

            // Sends the 32 block bytes as four frames of 8 bytes for i = 0, 4, 8, 12, with byte
            // offset i * 2 = 0, 8, 16, 24 in buffTX[1]; flashdata must hold at least 32 bytes.
            for (int i = 0; i < 16; i += 4)
            {
                buffTX[0] = 34;
                buffTX[1] = (byte)(i * 2);
                buffTX[2] = flashdata[i * 2];
                buffTX[3] = flashdata[i * 2 + 1];
                buffTX[4] = flashdata[i * 2 + 2];
                buffTX[5] = flashdata[i * 2 + 3];
                buffTX[6] = flashdata[i * 2 + 4];
                buffTX[7] = flashdata[i * 2 + 5];
                buffTX[8] = flashdata[i * 2 + 6];
                buffTX[9] = flashdata[i * 2 + 7];

                try
                {
                    this.CylChipCommunication(buffTX, 10, buffRX, 2);
                }
                catch (Exception ex)
                {
                    Error = ErrorType.CylChipCommFails;
                    return false;
                }

                if (buffRX[1] != 1)
                {
                    Error = ErrorType.CylChipProgrammingFails;
                    return false;
                }
            }

            // After the data frames, command 35 with the block address completes the write; its
            // reply byte 1 must also be 1.
            byte[] b = BitConverter.GetBytes(address);

            buffTX[0] = 35;
            buffTX[1] = b[0];
            buffTX[2] = b[1];
            buffTX[3] = b[2];
            buffTX[4] = b[3];

            try
            {
                this.CylChipCommunication(buffTX, 5, buffRX, 2);
            }
            catch (Exception ex)
            {
                Error = ErrorType.CylChipCommFails;
                return false;
            }

            if (buffRX[1] != 1)
            {
                Error = ErrorType.CylChipProgrammingFails;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Appends the 8-bit sum of the first lentx bytes, wrapping at 256, e.g. 33, 0x10, 0x02, 0,
        /// 0 gives 0x33, and then sends lentx + 1 bytes.
        /// </summary>
        void CylChipCommunication(byte[] buffertx, byte lentx, byte[] bufferrx, byte lenrx)
        {
            byte x = 0;
            for (int i = 0; i < lentx; i++)
            {
                x += buffertx[i];
            }
            buffertx[lentx++] = x;

            this.CylChipCommand(buffertx, lentx, bufferrx, lenrx);
        }
    }
}
