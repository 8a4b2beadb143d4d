/*
 * Decodes a nine-byte curve header from a byte buffer at a given offset into public fields, and
 * derives DimPunto from the channel count.
 */
using System;
using PressRightLib;

namespace BeldeBex {
	public class CurveBasicInfo {
		public int phaseNumber;
		public int repetitionsCount;
		public int DimCurveHead;
		public int DimPunto;
		public int numMaxCanaliOn;
		public int freqAcquire;
		public int timeAcquire;
		public int size;

		public CurveBasicInfo(PressRightFirmwareInfo firmwareInfo, byte[] buffer, int start) {
			phaseNumber = buffer[start];
			repetitionsCount = buffer[start + 1];
			// BitConverter reads the two bytes in the machine's byte order, so the buffer's layout
			// must match it.
			DimCurveHead = BitConverter.ToUInt16(buffer, start + 2);
			numMaxCanaliOn = buffer[start + 4];
			freqAcquire = BitConverter.ToUInt16(buffer, start + 5);
			timeAcquire = BitConverter.ToUInt16(buffer, start + 7);

			// For example, numMaxCanaliOn = 4 gives 3 + 2 * 4 = 11.
			DimPunto = 3 + (2 * numMaxCanaliOn);
			// Nine is the number of header bytes read above, from start through start + 8.
			size = 9;
		}
	}

}
