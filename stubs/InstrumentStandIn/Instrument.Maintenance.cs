// A plain stand-in for the instrument (a device, not rebuilt): what the maintenance jobs reach
// besides the CPU's memories: the display's LCD type and touch calibration (tunnel sub-commands
// 0D, 23, 25 in Instrument.Tunnel.cs) and the servo drive's 16-bit registers (TunnelServo).
using System.Collections.Generic;

namespace InstrumentStandIn
{
    public partial class Instrument
    {
        /// <summary>
        /// The display's LCD type, 1 or 2 (bit 7 of its release answer).
        /// </summary>
        public byte DisplayLcdType = 2;

        /// <summary>
        /// The touch calibration the display uses: xmin, xmax, ymin, ymax.
        /// </summary>
        public readonly ushort[] TouchCalibration = { 200, 3900, 250, 3850 };

        /// <summary>
        /// The servo drive's registers by address; one not written reads 0.
        /// </summary>
        public readonly Dictionary<int, ushort> ServoRegisters = new Dictionary<int, ushort>();

        /// <summary>
        /// Servo drive: 03 rh rl nh nl reads n registers, whose values the host takes high byte
        /// first from [6] of the 16-byte answer; 06 rh rl vh vl writes one register and
        /// 10 rh rl nh nl N data writes N bytes, high byte first; a write is answered with its head.
        /// </summary>
        private byte[] ServoDrive(byte[] d)
        {
            int register = d[1] << 8 | d[2];
            ushort value;
            switch (d[0])
            {
                case 0x03:
                    var answer = new byte[16];
                    for (int i = 0; i < (d[3] << 8 | d[4]) && 6 + 2 * i < answer.Length; i++)
                    {
                        ServoRegisters.TryGetValue(register + i, out value);
                        answer[5 + 2 * i] = (byte)(value >> 8);
                        answer[6 + 2 * i] = (byte)value;
                    }
                    return answer;
                case 0x06:
                    ServoRegisters[register] = (ushort)(d[3] << 8 | d[4]);
                    return d;
                case 0x10:
                    for (int i = 0; i < d[5] / 2 && 7 + 2 * i < d.Length; i++)
                        ServoRegisters[register + i] = (ushort)(d[6 + 2 * i] << 8 | d[7 + 2 * i]);
                    return Slice(d, 0, 5);
            }
            return null;
        }
    }
}
