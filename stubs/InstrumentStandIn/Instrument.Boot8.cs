// A plain stand-in for the instrument (a device, not rebuilt): the CPU's 8-bit bootloader of
// PRsetup2.CBootloader8, raw bytes with no frame and no echo, on the same links as the framed
// protocol. The panic restart (13 80) enters it and 0C leaves it. It keeps the blocks it is sent,
// as they came, by address; erase, write and check blocks are all BootBlock bytes (the families
// whose sizes are all 64).
using System.Collections.Generic;

namespace InstrumentStandIn
{
    public partial class Instrument
    {
        /// <summary>
        /// The CPU is in its bootloader: the links carry raw bootloader bytes.
        /// </summary>
        public volatile bool Boot8Mode;

        /// <summary>
        /// The answer to 0A: bit 7 (ready for the PC) and the family code.
        /// </summary>
        public byte Boot8Code = 0x86;

        public int BootBlock = 64;

        /// <summary>
        /// The blocks written, as received, by address.
        /// </summary>
        public readonly Dictionary<int, byte[]> Boot8Blocks = new Dictionary<int, byte[]>();

        /// <summary>
        /// Takes one byte of a raw command ("cmd a3", then for 10 the block's bytes) and gives
        /// back the bootloader's answer, when the command is complete.
        /// </summary>
        private byte[] Boot8(List<byte> command, byte b)
        {
            command.Add(b);
            byte cmd = command[0];
            if (cmd == 0x0A || cmd == 0x0C)
            {
                command.Clear();
                Boot8Mode = cmd == 0x0A;
                return cmd == 0x0A ? new[] { Boot8Code } : Ack;
            }
            if (cmd != 0x0E && cmd != 0x10 && cmd != 0x12)
            {
                command.Clear();
                return new byte[0];
            }
            if (command.Count < 4) return new byte[0];
            int address = command[1] | command[2] << 8 | command[3] << 16;
            if (cmd == 0x10 && command.Count == 4) return Ack;
            if (cmd == 0x10 && command.Count < 4 + BootBlock) return new byte[0];
            byte[] received = command.ToArray();
            command.Clear();
            switch (cmd)
            {
                case 0x0E:
                    Boot8Blocks.Remove(address);
                    return new byte[] { 1, 1 };
                case 0x10:
                    Boot8Blocks[address] = Slice(received, 4, BootBlock);
                    return Ack;
            }
            // 12: the checksum the host computes over the block: the sum of rotate-left(v) ^ 20
            // of the values v the bytes carry (each byte is v ^ 40 at positions 0 and 3 of four,
            // rotated right, ^ 04); an erased block sums FF bytes.
            int sum = 0;
            byte[] block;
            if (!Boot8Blocks.TryGetValue(address, out block)) sum = BootBlock * 0xFF;
            else
                for (int i = 0; i < block.Length; i++)
                    sum += RotateLeft(RotateLeft(block[i] ^ 0x04) ^ ((8 - i & 2) == 0 ? 0x40 : 0)) ^ 0x20;
            return new byte[] { 1, (byte)sum };
        }

        private static int RotateLeft(int v)
        {
            return (v << 1 | v >> 7) & 0xFF;
        }
    }
}
