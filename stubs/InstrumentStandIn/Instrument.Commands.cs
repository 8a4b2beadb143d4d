// A plain stand-in for the instrument (a device, not rebuilt): the CPU's framed commands (as
// PressRight.PressRightBasic and PressRightTools send them), answered from the state in
// Instrument.cs.
using System;

namespace InstrumentStandIn
{
    public partial class Instrument
    {
        // Memory layout the identification commands report.
        public int JobsTableAddress = 2000;
        public int MaxJobs = 250;
        public int UsersAddress = 1087;
        public int ToolsLifeAddress = 1800;
        public byte Channels = 4;
        public string PartNumber = "";

        private static readonly byte[] Ack = { 1 };

        /// <summary>
        /// The flash the old driver (PRsetup.PressRightVB) programs: 0E a3 erases its 1024-byte
        /// bank, 0F a3 v loads a byte of a 64-byte row, 10 a3 writes the row, 0D a3 reads a byte,
        /// which comes out XORed with B3.
        /// </summary>
        public readonly byte[] Flash = new byte[64 * 1024];
        private readonly byte[] flashRow = new byte[64];

        /// <summary>
        /// The reply data to one framed command, or null to send no reply. trailer, when set, is
        /// sent after the reply frame.
        /// </summary>
        private byte[] Dispatch(byte cmd, byte[] p, ref byte[] trailer)
        {
            switch (cmd)
            {
                case 0x01: return new[] { Extension, Protocol };
                case 0x0C:
                    return new byte[] { (byte)Release, (byte)(Release >> 8), VioRelease, DisplayRelease, (byte)DisplayProtocol, (byte)(DisplayProtocol >> 8),
                                        BridgeRelease, BridgeProtocol, ChipByte(ChipRelease), ChipByte(ChipProtocol) };
                case 0x1F:
                    if (Extension < 73) goto case 0x0C;   // older firmware answers 1F with the release data
                    return new byte[] { 8, 0, JobHead, 0, (byte)JobsTableAddress, (byte)(JobsTableAddress >> 8), (byte)MaxJobs, (byte)(MaxJobs >> 8), 3, 3 };
                case 0x1E:
                    {
                        int jobs = JobsTableAddress + 3 + 3 * MaxJobs;
                        var reply = new byte[] { (byte)jobs, (byte)(jobs >> 8), (byte)UsersAddress, (byte)(UsersAddress >> 8),
                                                 (byte)ToolsLifeAddress, (byte)(ToolsLifeAddress >> 8), 0x98, 0x3A, 0, (byte)jobs, (byte)(jobs >> 8) };
                        return Extension >= 79 ? reply : Slice(reply, 0, 9);
                    }
                case 0x27:
                    // Checkpoint size, phase head, edge points, checkpoints, curve head, flags, extra,
                    // -, inputs, outputs, -, NVRAM size (3), code length, part offset, fieldbus (2),
                    // buffer (2), phases.
                    return new byte[] { 7, 20, 5, 10, 16, 0x08, 0, 0, 10, 8, 0, 0x00, 0x00, 0x08, 13, 44, 0, 1, 0, 2, 4 };
                case 0x31: return new byte[] { 13, 1, 1, 0, 0 };
                case 0x04: return new byte[] { 0, 0, Channels, 10, 1 };
                case 0x05:
                    {
                        byte[] text = System.Text.Encoding.ASCII.GetBytes(PartNumber);
                        var reply = new byte[text.Length + 1];
                        reply[0] = (byte)text.Length;
                        text.CopyTo(reply, 1);
                        return reply;
                    }
                case 0x29: return Slice(Nvram, Address(p, 0), 30);
                case 0x28:
                    Array.Copy(p, 3, Nvram, Address(p, 0), p.Length - 3);
                    return Ack;
                case 0x0E:
                    if (p.Length == 3)   // the old driver's bank erase
                    {
                        for (int i = 0; i < 1024; i++) Flash[(Address(p, 0) & ~1023) + i] = 0xFF;
                        return Ack;
                    }
                    Nvram[Address(p, 0)] = p[3];
                    return Ack;
                case 0x0F:
                    if (p.Length == 3) return new[] { Nvram[Address(p, 0)] };   // the old driver's 1-byte read
                    flashRow[Address(p, 0) & 63] = p[3];
                    return Ack;
                case 0x10:
                    Array.Copy(flashRow, 0, Flash, Address(p, 0) & ~63, 64);
                    return Ack;
                case 0x0D: return new[] { (byte)(Flash[Address(p, 0)] ^ 0xB3) };
                case 0x2C:
                    {
                        int address = p[1] | p[2] << 8;
                        if (p[0] == 1) return new[] { Fsr[address] };
                        Fsr[address] = p[p.Length - 1];
                        return Ack;
                    }
                case 0x1C:
                    Clock = new DateTime(2000 + Bcd(p[6]), Bcd(p[5]), Bcd(p[3]), Bcd(p[2]), Bcd(p[1]), Bcd(p[0]));
                    return Ack;
                case 0x13:
                    Resets++;
                    Boot8Mode |= p[0] == 0x80;   // the panic restart leaves the CPU in its bootloader
                    return Ack;
                case 0x2B: return Tunnel(p);
                case 0x09: return Status();
                case 0x07: return ResetFlags(0x04);
                case 0x08: return ResetFlags(0x01);
                case 0x14: return Ack;
                case 0x0B: return Ack;
                case 0x0A: return Stream(p, ref trailer);
            }
            return null;
        }

        private static int Address(byte[] p, int start)
        {
            return p[start] | p[start + 1] << 8 | p[start + 2] << 16;
        }

        private static int Bcd(byte b)
        {
            return (b >> 4) * 10 + (b & 0x0F);
        }

        private static byte[] Slice(byte[] data, int start, int count)
        {
            byte[] part = new byte[count];
            Array.Copy(data, start, part, 0, count);
            return part;
        }
    }
}
