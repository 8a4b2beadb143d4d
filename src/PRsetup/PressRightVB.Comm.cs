using System;

namespace PRsetup
{
    public partial class PressRightVB
    {
        /// <summary>
        /// Command 19 through Invia, as CBootloader8.ResetCPU: 0x01 resets the CPU only, 0x00 the
        /// bridge too. The reply must come back like any other frame.
        /// </summary>
        public bool ResetCPU(bool AlsoBridge)
        {
            buffTX[0] = 0x02;
            buffTX[1] = cmd19;
            if (AlsoBridge)
                buffTX[2] = 0x00;    // resetta anche bridge
            else
                buffTX[2] = 0x01;    // resetta solo la CPU
            return Invia();
        }
        /// <summary>
        /// Sends buffTX, whose byte 0 holds the index of its last byte, finished by
        /// PreparaMessaggio, one byte at a time with its echo, then reads the reply frame as
        /// CBootloader8.Invia does: afterwards buffRX[0] is the data count and the data start at
        /// buffRX[1]. A missing or wrong echo, a timeout, a reply too long for buffRX or a wrong
        /// checksum give false.
        /// </summary>
        private bool Invia()
        {
            bool Result = true;
            PreparaMessaggio();
            for (int i = 0; i <= buffTX[0]; i++)
            {
                if (Result) Result = TxByte(buffTX[i]);
            }
            if (Result) Result = RxByte(ref buffRX[0]);
            if (Result) Result = buffRX[0] < buffRX.Length;
            if (Result)
            {
                try
                {
                    byte[] ans = new byte[buffRX[0]];
                    Comm1.ReadBytes(ans, buffRX[0]);
                    for (int i = 0; i < buffRX[0] - 1; i++) buffRX[i + 1] = ans[i];
                    // La somma della risposta comprende la lunghezza (che conta anche il check sum)
                    Int64 Lrc = 0;
                    for (int i = 0; i < buffRX[0]; i++) Lrc += buffRX[i];
                    Lrc &= 0xFF;
                    if (Lrc == 0) Lrc = 1;
                    buffRX[0] -= 1;
                    Result = ans[buffRX[0]] == Lrc;
                    // Dropping the rest of a broken frame lets the next exchange start on a
                    // length byte.
                    if (!Result) Comm1.DiscardInBuffer();
                }
                catch (Exception e)
                {
                    Result = false;
                }
            }
            return Result;
        }
    }
}
