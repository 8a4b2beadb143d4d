// A plain stand-in for the instrument (a device, not rebuilt): a press at work, as the live monitor
// (PressRightLib.PressRightAtWorkV1) follows it. A small cycle of its own advances the phases of the
// current job, stores each phase's curve (a force ramp) in NVRAM and raises the status flags of
// command 0x09; the configuration and the current job sit in NVRAM where the monitor reads them;
// 0x0B and 0x0A stream the curves; 0x07, 0x08 and 0x14 are the flag resets and locks it sends.
using System.Text;
using System.Threading;

namespace InstrumentStandIn
{
    public partial class Instrument
    {
        /// <summary>
        /// Milliseconds of one phase of the cycle: a piece takes JobPhases of them.
        /// </summary>
        public int PhaseMs = 1500;

        /// <summary>
        /// Every so many pieces the press changes job (1, 2, 1, ...) and asks for a time sync.
        /// </summary>
        public int PiecesPerJob = 5;

        public int CurrentJob = 1;
        public byte Phase = 1;
        public int Pieces;

        /// <summary>
        /// Status flags (0x09): f1 01 new job, 04 new configuration (both up at power-on, cleared
        /// by 0x08 and 0x07), 10 new code, 40 new curve, 80 sync request; f2 40 piece done. The last
        /// four are cleared once reported.
        /// </summary>
        public byte Flags1 = 0x05, Flags2;

        // Layout, as 0x1F, 0x27 and 0x04 give it: job head, phase size (head 20, checkpoints 10 of 7,
        // edge points 5), 4 phases; the curve head is 16 bytes, its last two the point count.
        private const byte JobHead = 80;
        private const int PhaseSize = 20 + 7 * 10 + (1 + 5 * 4) * 2;
        private const int JobPhases = 3;
        private const int CurveBase = 0x60000, CurveSize = 0x4000, CurveHead = 16;

        private int PointSize { get { return 2 + 3 * Channels; } }

        /// <summary>
        /// The current job's address, which 0x1E also gives: the configuration ends there.
        /// </summary>
        private int CurrentJobAddress { get { return JobsTableAddress + 3 + 3 * MaxJobs; } }

        private void StartMonitor()
        {
            Nvram[58] = 1;      // force decimals (DecimalsY)
            Nvram[64] = 2;      // read as the position decimals (DecimalsX)
            Put(0x53, CurveSize, 3);
            Put(182, CurveBase, 3);
            WriteJob();
            Loop("press", Cycle);
        }

        /// <summary>
        /// One phase: its curve is stored, then the next phase starts or the piece is done.
        /// </summary>
        private void Cycle()
        {
            Thread.Sleep(PhaseMs);
            lock (this)
            {
                if (!running) return;
                StoreCurve(Phase - 1);
                Flags1 |= 0x40;
                if (Phase < JobPhases)
                {
                    Phase++;
                    return;
                }
                Phase = 1;
                Pieces++;
                PartNumber = "PIECE " + Pieces;
                Flags1 |= 0x10;
                Flags2 |= 0x40;
                if (Pieces % PiecesPerJob == 0)
                {
                    CurrentJob = CurrentJob % 2 + 1;
                    WriteJob();
                    Flags1 |= 0x81;
                }
            }
        }

        private int TargetForce(int phase0)
        {
            return 1000 * (phase0 + 1) + 500 * (CurrentJob - 1);
        }

        /// <summary>
        /// The current job at its address: enabled phases at 14, the name at 53 (length byte and
        /// characters), for each phase the target force at 18 and the repetitions less one at 66.
        /// </summary>
        private void WriteJob()
        {
            int at = CurrentJobAddress;
            System.Array.Clear(Nvram, at, JobHead + PhaseSize * 4);
            Nvram[at + 14] = (1 << JobPhases) - 1;
            byte[] name = Encoding.ASCII.GetBytes("STAND-IN JOB " + CurrentJob);
            Nvram[at + 53] = (byte)name.Length;
            name.CopyTo(Nvram, at + 54);
            for (int p = 0; p < JobPhases; p++)
                Put(at + JobHead + PhaseSize * p + 18, TargetForce(p), 2);
        }

        /// <summary>
        /// A phase's curve in its slot: position from 10.00 mm in steps of 0.05 mm, the first
        /// channel's force rising to the target force, the other channels 0.
        /// </summary>
        private void StoreCurve(int phase0)
        {
            int slot = CurveBase + CurveSize * phase0;
            int count = 40 + 10 * phase0;
            System.Array.Clear(Nvram, slot, CurveHead + count * PointSize);
            for (int i = 0; i < count; i++)
            {
                int at = slot + CurveHead + i * PointSize;
                Put(at, 1000 + 5 * i, 2);
                Put(at + 2, TargetForce(phase0) * i / (count - 1), 2);
            }
            Put(slot + CurveHead - 2, count, 2);
        }

        private byte[] Status()
        {
            var reply = new byte[] { Flags1, Flags2, (byte)CurrentJob, (byte)(CurrentJob >> 8), Phase, 0 };
            Flags1 &= 0x05;
            Flags2 = 0;
            return reply;
        }

        private byte[] ResetFlags(byte mask)
        {
            Flags1 &= (byte)~mask;
            return Ack;
        }

        /// <summary>
        /// 0x0A: a3 where to read, the phase (+1, |40, |80 for the start position), the end point.
        /// The reply is the start position (flag 02), or the points up to the end point (flag 01
        /// when they are all); the points and their checksum follow the reply.
        /// </summary>
        private byte[] Stream(byte[] p, ref byte[] trailer)
        {
            int address = Address(p, 0);
            int slot = CurveBase + CurveSize * ((p[3] & 0x3F) - 1);
            int count = Nvram[slot + CurveHead - 2] | Nvram[slot + CurveHead - 1] << 8;
            if ((p[3] & 0x80) != 0)
                return new byte[] { Nvram[slot + CurveHead], Nvram[slot + CurveHead + 1], 0x02 };
            int start = (address - slot - CurveHead) / PointSize;
            int end = System.Math.Max(System.Math.Min(p[4] | p[5] << 8, count), start);
            byte[] points = Slice(Nvram, address, (end - start) * PointSize);
            trailer = new byte[points.Length + 1];
            points.CopyTo(trailer, 0);
            trailer[points.Length] = Checksum(points, 0, points.Length);
            return new byte[] { (byte)end, (byte)(end >> 8), (byte)(end >= count ? 1 : 0) };
        }

        private void Put(int address, int value, int size)
        {
            for (int i = 0; i < size; i++)
                Nvram[address + i] = (byte)(value >> (8 * i));
        }
    }
}
