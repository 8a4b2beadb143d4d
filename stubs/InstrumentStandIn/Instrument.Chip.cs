// A plain stand-in for the instrument (a device, not rebuilt): the cylinder chip behind the 0x2B
// tunnel (sub 0x11, as PRsetup2.CylChip sends it). Command 0x0C reports its release and protocol,
// both with bit 7 set while its bootloader runs (ChipUpdateMode); then it takes erase 0x21, load
// 0x22 and program 0x23 into ChipFlash. 0x24 reads its temperature.
using System;
using System.Linq;

namespace InstrumentStandIn
{
    public partial class Instrument
    {
        /// <summary>
        /// The chip's bootloader runs: bit 7 of its release and protocol, and flash writes allowed.
        /// </summary>
        public bool ChipUpdateMode;

        public double ChipTemperature = 25.0;

        /// <summary>
        /// The chip's program memory, 2048 words of two bytes (low byte first) at word address × 2.
        /// </summary>
        public readonly byte[] ChipFlash = Enumerable.Repeat((byte)0xFF, 4096).ToArray();

        // The 16 words that load (0x22) fills 8 bytes at a time and program (0x23) writes.
        private readonly byte[] chipLatch = new byte[32];

        private byte ChipByte(byte value)
        {
            return ChipUpdateMode ? (byte)(value | 0x80) : value;
        }

        /// <summary>
        /// One chip command: d0 = code, arguments, and for 21/22/23 an 8-bit sum of the bytes
        /// before it. The answer repeats the code, then the value (24) or 1 = done, 0 = refused.
        /// </summary>
        private byte[] ChipCommand(byte[] d)
        {
            if (d[0] == 0x24)
            {
                int v = (int)Math.Round((ChipTemperature + 55) * 640);
                return ChipAnswer(0x24, (byte)v, (byte)(v >> 8));
            }
            if (d[0] < 0x21 || d[0] > 0x23) return null;
            bool done = ChipUpdateMode && d[d.Length - 1] == (byte)d.Take(d.Length - 1).Sum(b => b);
            int address = d.Length < 6 ? 0 : BitConverter.ToInt32(d, 1) * 2;
            if (d[0] == 0x22)
                done = done && d.Length == 11 && d[1] <= 24;
            else
                done = done && d.Length == 6 && address >= 0 && address + 32 <= ChipFlash.Length;
            if (done && d[0] == 0x21)
                for (int i = 0; i < 32; i++) ChipFlash[address + i] = 0xFF;
            if (done && d[0] == 0x22) Array.Copy(d, 2, chipLatch, d[1], 8);
            if (done && d[0] == 0x23) Array.Copy(chipLatch, 0, ChipFlash, address, 32);
            return ChipAnswer(d[0], done ? (byte)1 : (byte)0);
        }

        /// <summary>
        /// The fetch answer: the host skips two bytes and reads the chip's data from [3].
        /// </summary>
        private static byte[] ChipAnswer(params byte[] data)
        {
            return new byte[] { 0, 0 }.Concat(data).ToArray();
        }
    }
}
