/*
 * Parses the header of a binary job file from a byte buffer at a given offset. It fills a
 * PressRightFirmwareInfo with format flags, units, decimals and layout sizes, and records the
 * device name and file date. Fields are read one after another through a running index, and some
 * of them exist only for certain versions or Extensions values. Size ends as the number of header
 * bytes consumed, or stays 0 when the version is not accepted.
 */
using System;
using PressRightLib;

namespace BeldeBex {
	public class JobBinaryFileInfo {

		public int Size { get; internal set; }

		public string DeviceName { get; internal set; }

		public DateTime FileDate { get; internal set; }

		/// <summary>
		/// informazioni relative all'intestazione del JOB
		/// </summary>
		public PressRightFirmwareInfo basicInfo { get; internal set; }

		public JobBinaryFileInfo(byte[] buffer, int start) {
			// Size stays 0 when the constructor returns early, and basicInfo, DeviceName and
			// FileDate then stay unset.
			Size = 0;

			#region decodifica prima parte intestazione
			int b = start;
			var a = buffer[b++];
			// The low six bits hold the version. Bit 6 marks single phase and bit 7 an electric
			// press.
			int versione = a & 0b111111;
			// Version 20 is decoded exactly like version 8.
			if (versione == 20)
				versione = 8;
			if (versione != 7 && versione != 8 && versione != 9) return; // le versioni 7, 8, 9 sono analoghe dal punto di vista di questa decodifica
			bool forSinglePhase = (a & 0b01000000) != 0;
			basicInfo = new PressRightFirmwareInfo(forSinglePhase);
			basicInfo.ForElectricPress = (a & 0b10000000) != 0;
			basicInfo.Protocol = buffer[b++];
			basicInfo.Extensions = buffer[b++];
			// For example, Extensions 78 gives 10 and Extensions 79 gives 15.
			if (basicInfo.Extensions < 79)
				basicInfo.MaxLenPhaseName = 10;
			else
				basicInfo.MaxLenPhaseName = 15;
			// Only version 8 and later, including 20, carry six BCD date bytes. For version 7,
			// FileDate keeps its default value.
			if (versione >= 8) {
				int Anno = FromBcd(buffer[b++]);
				int Mese = FromBcd(buffer[b++]);
				int Giorno = FromBcd(buffer[b++]);
				int Ore = FromBcd(buffer[b++]);
				int Minuti = FromBcd(buffer[b++]);
				int Secondi = FromBcd(buffer[b++]);
				if (Anno < 100) Anno += 2000;
				// Impossible fields, such as month 0 or month 13, make the DateTime constructor
				// throw, and a fixed fallback date is used instead.
				try {
					FileDate = new DateTime(Anno, Mese, Giorno, Ore, Minuti, Secondi);
				} catch {
					FileDate = new DateTime(2000, 1, 1);
				}
			}
			// These bytes are not kept, but reading them is needed to move the index to the
			// following fields.
			var numFasi = buffer[b++];
			var progPressa = buffer[b++];
			var progForza = buffer[b++];
			var progQuota = buffer[b++];
			var quotaMisTemp = buffer[b++];
			// From Extensions 84 on, both unit bytes use the general UnitFromId table. Older
			// headers use separate position and force tables.
			if (basicInfo.Extensions >= 84) {
				basicInfo.decimaliQuota = buffer[b++];
				basicInfo.umQuota = PressRightFundamentals.UnitFromId(buffer[b++]);
				basicInfo.decimaliForza = buffer[b++];
				basicInfo.umForza = PressRightFundamentals.UnitFromId(buffer[b++]);
			} else {
				basicInfo.decimaliQuota = buffer[b++];
				basicInfo.umQuota = PressRightFundamentals.PositionUnitFromId(buffer[b++]);
				basicInfo.decimaliForza = buffer[b++];
				basicInfo.umForza = PressRightFundamentals.ForceUnitFromId(buffer[b++]);
			}
			basicInfo.decimaliSuppl = buffer[b++];
			basicInfo.umSuppl = PressRightFundamentals.UnitFromId(buffer[b++]);
			var numCanader = buffer[b++];
			basicInfo.MaxLenDeviceName = buffer[b++];
			DeviceName = basicInfo.DecodeStringNullTerminated(buffer, b, basicInfo.MaxLenDeviceName);
			// The name field always takes MaxLenDeviceName bytes plus one terminator byte,
			// whatever the length of the decoded string.
			b += basicInfo.MaxLenDeviceName + 1;
			basicInfo.DimJobHead = BitConverter.ToUInt16(buffer, b);
			b += 2;
			basicInfo.MaxNumOfPhases = buffer[b++];
			basicInfo.DimPhase = BitConverter.ToUInt16(buffer, b);
			b += 2;
			basicInfo.MaxLenJobCode = buffer[b++];
			basicInfo.MaxLenJobName = buffer[b++];
			basicInfo.MaxNumJobCode = buffer[b++];
			// For example, with Extensions 80 and MaxLenJobName 20, the job codes start at 53 + 1
			// + 20 = 74.
			int eb = 53;
			if (basicInfo.Extensions >= 75) eb += 1 + basicInfo.MaxLenJobName;
			if (basicInfo.Extensions >= 83) eb += 1 + basicInfo.MaxLenJobInfo;
			basicInfo.OffsetJobCodes = eb;
			basicInfo.MaxNumCheckPoint = 5;
			if (basicInfo.Extensions >= 76)
				basicInfo.DimCheckPoint = 9;
			else
				basicInfo.DimCheckPoint = 7;

			#endregion
			// This counts the bytes from start up to the index after the last field read.
			Size = b - start;

		}

		/// <summary>
		/// Each nibble is read as one decimal digit: 0x59 gives 5 * 10 + 9 = 59. Nibbles above 9
		/// are not rejected, so 0x1A gives 20.
		/// </summary>
		internal static int FromBcd(byte b) => (b & 0b1111) + ((b & 0b11110000) >> 4) * 10;
	}
}
