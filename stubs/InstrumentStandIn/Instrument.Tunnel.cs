// A plain stand-in for the instrument (a device, not rebuilt): the 0x2B tunnel to the
// sub-controllers (as PressRight.PressRightBasic sends it). "2B sub lentx lenrx data" is acked and
// answered at once by the method of its sub-controller; the poll "2B 00" then gives status 2
// (ready) and the fetch "2B 02" the answer. The display and bridge flash memories are kept here, so
// what is written reads back.
using System;

namespace InstrumentStandIn
{
    public partial class Instrument
    {
        /// <summary>
        /// The resource flash of the display controller and of the bridge.
        /// </summary>
        public readonly byte[] DisplayFlash = new byte[512 * 1024];
        public readonly byte[] BridgeFlash = new byte[512 * 1024];

        /// <summary>
        /// A worn-out cell of these flashes (-1: none): a 12-byte write over it fails every time.
        /// </summary>
        public int WornFlashCell = -1;

        private byte tunnelStatus;
        private byte[] tunnelAnswer = new byte[0];
        // The display flash status (sub-command 1B): bit 0 error, bit 1 done.
        private byte displayFlashStatus = 2;

        private byte[] Tunnel(byte[] p)
        {
            switch (p[0])
            {
                case 0x00: return new[] { tunnelStatus };
                case 0x02: return tunnelAnswer;
            }
            byte[] data = Slice(p, 3, Math.Min(p[1], p.Length - 3));
            byte[] answer;
            switch (p[0])
            {
                case 0x09:
                case 0x29:
                    // The host keeps a display answer only from 17 bytes with [17] & 0x20 clear.
                    answer = TunnelDisplay(data);
                    if (answer != null && answer.Length < 17) Array.Resize(ref answer, 17);
                    break;
                case 0x21: answer = TunnelBridge(data); break;
                case 0x11: answer = TunnelChip(data); break;
                case 0x01: answer = TunnelServo(data); break;
                default: return null;
            }
            if (answer == null) return null;
            tunnelAnswer = answer;
            tunnelStatus = 2;
            return Ack;
        }

        /// <summary>
        /// Display controller: the answer to one sub-command, as the host reads it from [1].
        /// </summary>
        private byte[] TunnelDisplay(byte[] d)
        {
            switch (d[0])
            {
                case 0x1F:
                    return new byte[] { 0xA5, 0, 0, 0, 0, (byte)(DisplayFlash.Length >> 16), (byte)(DisplayFlash.Length >> 8), (byte)DisplayFlash.Length, 0x5A };
                case 0x14:
                    displayFlashStatus = ClearFlash(DisplayFlash, d) ? (byte)2 : (byte)1;
                    return new byte[] { 0xA5, displayFlashStatus, 0x5A };
                case 0x15:
                    displayFlashStatus = WriteFlash(DisplayFlash, d) ? (byte)2 : (byte)1;
                    return new byte[] { 0xA5, displayFlashStatus, 0x5A };
                case 0x1B:
                    return new byte[] { 0xA5, displayFlashStatus, 0x5A };
                case 0x0D:
                    return new byte[] { 0xA5, (byte)(DisplayRelease & 0x7F | (DisplayLcdType == 2 ? 0x80 : 0)), 0x5A };
                case 0x23:
                    {
                        // xmin, xmax, ymin, ymax, high byte first.
                        var answer = new byte[10];
                        answer[0] = 0xA5;
                        for (int i = 0; i < 4; i++) { answer[1 + 2 * i] = (byte)(TouchCalibration[i] >> 8); answer[2 + 2 * i] = (byte)TouchCalibration[i]; }
                        answer[9] = 0x5A;
                        return answer;
                    }
                case 0x25:
                    for (int i = 0; i < 4; i++) TouchCalibration[i] = (ushort)(d[1 + 2 * i] << 8 | d[2 + 2 * i]);
                    return new byte[0];
                case 0x19:
                    {
                        // Text index (high byte first) and the 16-byte block: the text table follows
                        // the 8-byte header and the icon table, 4-byte offsets low byte first.
                        int index = d[1] << 8 | d[2];
                        long table = 8 + (DisplayFlash[0] | DisplayFlash[1] << 8) * 8 + index * 4;
                        uint texts = BitConverter.ToUInt32(DisplayFlash, 4);
                        if (index >= texts || table + 4 > DisplayFlash.Length) return new byte[16];
                        long start = BitConverter.ToUInt32(DisplayFlash, (int)table) + d[3] * 16;
                        return start + 16 > DisplayFlash.Length ? new byte[16] : Slice(DisplayFlash, (int)start, 16);
                    }
            }
            return null;
        }

        /// <summary>
        /// Bridge: the answer to one sub-command, as the host reads it from [1].
        /// </summary>
        private byte[] TunnelBridge(byte[] d)
        {
            switch (d[0])
            {
                case 0x1B: return new byte[] { (byte)(BridgeFlash.Length >> 16), (byte)(BridgeFlash.Length >> 8), (byte)BridgeFlash.Length };
                case 0x1C: return new byte[] { ClearFlash(BridgeFlash, d) ? (byte)2 : (byte)1 };
                case 0x1D: return new byte[] { WriteFlash(BridgeFlash, d) ? (byte)0 : (byte)1 };
                case 0x1E: return new byte[] { 2 };
            }
            return null;
        }

        /// <summary>
        /// Cylinder chip: the fetch answer, whose data the host reads from [3].
        /// </summary>
        private byte[] TunnelChip(byte[] d)
        {
            return ChipCommand(d);
        }

        /// <summary>
        /// Servo drive: the fetch answer, as the host reads it from [1].
        /// </summary>
        private byte[] TunnelServo(byte[] d)
        {
            return ServoDrive(d);
        }

        /// <summary>
        /// Clears (to FF) the flash up to the size in d[1..3], high byte first.
        /// </summary>
        private static bool ClearFlash(byte[] flash, byte[] d)
        {
            int size = d[1] << 16 | d[2] << 8 | d[3];
            if (size > flash.Length) return false;
            for (int i = 0; i < size; i++) flash[i] = 0xFF;
            return true;
        }

        /// <summary>
        /// Writes 12 bytes at the address in d[1..3] (high byte first); each 4-byte group comes
        /// reversed and is stored in the host's order. A write over the worn cell fails.
        /// </summary>
        private bool WriteFlash(byte[] flash, byte[] d)
        {
            int address = d[1] << 16 | d[2] << 8 | d[3];
            if (d.Length < 16 || address + 12 > flash.Length || WornFlashCell >= address && WornFlashCell < address + 12) return false;
            for (int i = 0; i < 12; i++) flash[address + i] = d[4 + (i & ~3) + 3 - (i & 3)];
            return true;
        }
    }
}
