/*
 * Each test starts an instrument with chosen memory contents and runs maintenance calls over an
 * open link. It then checks the result through the program's reads and directly in the
 * instrument's memory arrays. Most tests use PressRightTools opened over IP by the Open helper;
 * the old-driver tests use PressRightVB over USB, and the field bus test uses PressRightFieldBus.
 * In the byte-level checks, multi-byte values are stored low byte first.
 */
using System;
using System.Linq;
using PressRight;
using PRsetup;
using Xunit;

namespace PRsetup2.Tests
{
    /// <summary>
    /// The maintenance jobs on an open connection, each through the program's own calls; what is
    /// written is read back through the program's own reads.
    /// </summary>
    public class MaintenanceTests
    {
        /// <summary>
        /// The IP port string that every Open call uses.
        /// </summary>
        private const string Ip = "IP:" + StandIn.Ip;

        /// <summary>
        /// Opens the connection and returns it without closing it; the instrument behind it is shut
        /// when the test's using block ends.
        /// </summary>
        private static PressRightTools Open()
        {
            var tools = new PressRightTools();
            Assert.True(tools.ApriComunicazione(Ip));
            return tools;
        }

        [Fact]
        public void ClockIsSetToTheHostsTime()
        {
            using (var instrument = StandIn.Start(i => i.Clock = new DateTime(2001, 1, 1)))
            {
                Assert.True(Open().SynchronizeTime());
                // The clock started at 2001-01-01, so a result between -1 and 5 seconds from the
                // host time shows that it was set, allowing for the time the call takes.
                Assert.InRange((DateTime.Now - instrument.Clock).TotalSeconds, -1, 5);
            }
        }

        [Fact]
        public void TouchCalibrationIsTriedSavedAndReadBackAndTheTestModeSwitches()
        {
            // FSR byte 1743 starts at 0x81; it is checked again after the test mode is switched
            // off.
            using (var instrument = StandIn.Start(i => i.Fsr[1743] = 0x81))
            {
                PressRightTools tools = Open();
                Assert.True(tools.ReadTouchCalibrationValue(out ushort xmin, out ushort xmax, out ushort ymin, out ushort ymax));
                // These four values are what the instrument holds before anything is written.
                Assert.Equal(new ushort[] { 200, 3900, 250, 3850 }, new[] { xmin, xmax, ymin, ymax });

                Assert.True(tools.TestTouchCalibrationValues(1, 2, 3, 4));
                Assert.True(tools.ReadTouchCalibrationValue(out xmin, out xmax, out ymin, out ymax));
                Assert.Equal(new ushort[] { 1, 2, 3, 4 }, new[] { xmin, xmax, ymin, ymax });
                // Trying values makes them readable but leaves NVRAM byte 286 at 0, so a trial is
                // not saved.
                Assert.Equal(0, instrument.Nvram[286]);

                Assert.True(tools.WriteTouchCalibrationValues(180, 3950, 0x1234, 3800));
                Assert.True(tools.ReadTouchCalibrationValue(out xmin, out xmax, out ymin, out ymax));
                Assert.Equal(new ushort[] { 180, 3950, 0x1234, 3800 }, new[] { xmin, xmax, ymin, ymax });
                // 0x1234 was passed as the third value, ymin, and ReadInt(290) returns it, so the
                // write reached the memory that ReadInt reads.
                Assert.Equal(0x1234, tools.ReadInt(290));

                Assert.True(tools.ChangeTestTouchScreen(true));
                // Switching the test mode on sets bit 6 (0x81 | 0x40 = 0xC1); switching it off
                // clears the same bit and restores 0x81.
                Assert.Equal(0xC1, instrument.Fsr[1743]);
                Assert.True(tools.ChangeTestTouchScreen(false));
                Assert.Equal(0x81, instrument.Fsr[1743]);
            }
        }

        [Fact]
        public void CylinderChipZeroAndEnableAreWrittenAndReadBack()
        {
            using (var instrument = StandIn.Start(i => i.Nvram[511] = 0x41))
            {
                PressRightTools tools = Open();
                Assert.True(tools.WriteCylinderChipSetup(-1234));
                Assert.True(tools.ReadCylinderChipSetup(out short zero));
                // The signed 16-bit value -1234 survives the round trip.
                Assert.Equal(-1234, zero);

                Assert.True(tools.WriteCylinderChipEnabled(false));
                Assert.True(tools.ReadCylinderChipEnabled(out bool enabled));
                Assert.False(enabled);
                // Disabling sets bit 3 of NVRAM byte 511 (0x41 | 0x08 = 0x49); enabling clears it
                // again to give 0x41, and the other bits keep their values.
                Assert.Equal(0x49, instrument.Nvram[511]);
                Assert.True(tools.WriteCylinderChipEnabled(true));
                Assert.True(tools.ReadCylinderChipEnabled(out enabled));
                Assert.True(enabled);
                Assert.Equal(0x41, instrument.Nvram[511]);
            }
        }

        [Fact]
        public void UsersListBecomesOneAdministrator()
        {
            using (StandIn.Start())
            {
                PressRightTools tools = Open();
                tools.InitUsersList("SERVICE", 4321);
                byte[] user = new byte[16];
                // InitUsersList returns nothing, so the result is read from the 16-byte record at
                // NVRAM 1087. Byte 0 holds 1, bytes 1-2 hold 4321, bytes 3-12 hold the 10-byte
                // name and bytes 14-15 hold 0xFFFF.
                tools.ReadNonVolatileMemory(1087, user, user.Length);
                Assert.Equal(1, user[0]);
                Assert.Equal(4321, BitConverter.ToUInt16(user, 1));
                Assert.Equal("SERVICE", tools.FirmwareInfo.DecodeString(user, 3, 10));
                Assert.Equal(0xFFFF, BitConverter.ToUInt16(user, 14));
            }
        }

        [Fact]
        public void CpuIsReset()
        {
            using (var instrument = StandIn.Start())
            {
                PressRightTools tools = Open();
                Assert.True(tools.ResetCPU(false));
                Assert.True(tools.ResetCPU(true));
                // Each call adds one reset whatever its flag, so the two calls give 2.
                Assert.Equal(2, instrument.Resets);
            }
        }

        [Fact]
        public void DisplayAndBridgeTellTheirReleaseSizesAndTestAnswer()
        {
            using (StandIn.Start(i => { i.DisplayRelease = 12; i.DisplayLcdType = 1; }))
            {
                PressRightTools tools = Open();
                // 12 and 1 were set in the start delegate and are read back unchanged.
                Assert.True(tools.ReadDisplayControllerRelease(out byte release, out int lcd));
                Assert.Equal(12, release);
                Assert.Equal(1, lcd);
                Assert.True(tools.ReadDisplayFlashMemorySize(out uint size));
                // Both flash sizes are 512 × 1024 = 524288 bytes.
                Assert.Equal(512u * 1024, size);
                Assert.True(tools.ReadBridgeFlashMemorySize(out size));
                Assert.Equal(512u * 1024, size);
                // The bridge's one-byte answer: 2, done.
                Assert.True(tools.TestComunicazioneBridge(out uint answer));
                Assert.Equal(2u, answer);
            }
        }

        [Fact]
        public void FieldBusMapEntryIsChangedAndTheMapStaysReadableAfterClosing()
        {
            // Entry k's address is stored low byte first at NVRAM 132 + 2k with the value 100 + k.
            // So entry 22 reads 122, and entry 13 sits at byte 158.
            using (var instrument = StandIn.Start(i => { for (int k = 0; k < 24; k++) i.Nvram[132 + 2 * k] = (byte)(100 + k); }))
            {
                var fieldBus = new PressRightFieldBus();
                Assert.True(fieldBus.ApriComunicazione(Ip));
                Assert.True(fieldBus.ReadFieldBusVirtualTable());
                Assert.True(fieldBus.SetFieldBusVirtualAddress(13, 0x1234));
                // The change stays in the table held by fieldBus until this write sends it; the
                // reread that follows shows it took effect.
                Assert.True(fieldBus.WriteFieldBusVirtualTable());
                Assert.True(fieldBus.ReadFieldBusVirtualTable());
                Assert.True(fieldBus.ChiudiComunicazione());

                // The table is read after the link is closed, so its values come from the object
                // itself.
                VirtualVariable entry = fieldBus.VirtualFieldBusTable[13];
                Assert.Equal("VAR1_OUT", entry.Name);
                Assert.Equal(0x1234, entry.Address);
                Assert.Equal(122, fieldBus.VirtualFieldBusTable[22].Address);
                Assert.Equal(new byte[] { 0x34, 0x12 }, instrument.Nvram.Skip(132 + 26).Take(2));
            }
        }

        [Fact]
        public void OldDriverReadsTheTuningValuesAndWritesOne()
        {
            // Bytes 0x39 and 0x30 at 0x48 make 0x3039 = 12345. Bytes 0x06 and 0xFF at 0x1F0 make
            // 0xFF06, which is -250 as a signed 16-bit value.
            using (var instrument = StandIn.Start(i => { i.Nvram[0x34] = 5; i.Nvram[0x48] = 0x39; i.Nvram[0x49] = 0x30; i.Nvram[0x1F0] = 0x06; i.Nvram[0x1F1] = 0xFF; }))
            {
                var vb = new PressRightVB();
                Assert.True(vb.ApriComunicazione("USB:" + StandIn.Serial));
                ulong pieces = 0;
                int prescaler = 0;
                short lubrication = 0;
                // The three reads are joined with &&, so a failing read skips the ones after it
                // and the single assertion fails.
                Assert.True(vb.ReadCounter(ref pieces) && vb.ReadAcquirePrescaler(ref prescaler) && vb.ReadLubrificationPosition(ref lubrication));
                Assert.Equal(12345ul, pieces);
                Assert.Equal(5, prescaler);
                Assert.Equal(-250, lubrication);

                Assert.True(vb.WriteAcquirePrescaler(12));
                Assert.True(vb.ReadAcquirePrescaler(ref prescaler));
                Assert.Equal(12, prescaler);

                // A value above a byte is refused before anything is sent.
                Assert.Throws<OverflowException>(() => vb.WriteAcquirePrescaler(300));
                // The prescaler still reads 12, so the refused write of 300 changed nothing on the
                // instrument.
                Assert.True(vb.ReadAcquirePrescaler(ref prescaler));
                Assert.Equal(12, prescaler);
                Assert.True(vb.Disconnect());
            }
        }

        [Fact]
        public void OldDriverWritesTenNvramBytesInOneFrame()
        {
            using (var instrument = StandIn.Start())
            {
                var vb = new PressRightVB();
                Assert.True(vb.ApriComunicazione("USB:" + StandIn.Serial));
                byte[] ten = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 };
                // One call puts all ten bytes at 0x300 through 0x309.
                Assert.True(vb.WriteNVRam10bytes(0x300, ten));
                Assert.Equal(ten, instrument.Nvram.Skip(0x300).Take(10));
                Assert.True(vb.Disconnect());
            }
        }

        [Fact]
        public void OldDriverFlashWriteInsideABankKeepsTheRestOfTheBank()
        {
            // Fills the 1024-byte bank at 0x1000 with the low byte of k, so every untouched byte
            // can be checked afterwards.
            using (var instrument = StandIn.Start(i => { for (int k = 0; k < 1024; k++) i.Flash[0x1000 + k] = (byte)k; }))
            {
                var vb = new PressRightVB();
                Assert.True(vb.ApriComunicazione("USB:" + StandIn.Serial));
                // The four bytes from 0x1234 lie inside the bank at 0x1000, at offset 0x234.
                Assert.True(vb.OpenFlash(0x1234, 4));
                for (int k = 0; k < 4; k++)
                    Assert.True(vb.WriteFlash(0x1234 + k, (byte)(0xA0 + k)));
                Assert.True(vb.CloseFlash());
                Assert.True(vb.VerifyFlash());
                byte[] bank = Enumerable.Range(0, 1024).Select(k => (byte)k).ToArray();
                new byte[] { 0xA0, 0xA1, 0xA2, 0xA3 }.CopyTo(bank, 0x234);
                // The expected bank is the original pattern with four bytes replaced at 0x234, so
                // any other changed byte fails the comparison.
                Assert.Equal(bank, instrument.Flash.Skip(0x1000).Take(1024));
                Assert.True(vb.Disconnect());
            }
        }

        [Fact]
        public void OldDriverMemoryReadsFailOnceTheInstrumentStopsAnswering()
        {
            using (var instrument = StandIn.Start(i => { i.Fsr[100] = 7; i.Fsr[101] = 8; }))
            {
                var vb = new PressRightVB();
                Assert.True(vb.ApriComunicazione("USB:" + StandIn.Serial));
                byte[] fsr = new byte[2];
                // While the instrument answers, the read returns the bytes set at FSR 100 and 101.
                Assert.True(vb.ReadFsrMemory(100, 2, ref fsr));
                Assert.Equal(new byte[] { 7, 8 }, fsr);

                // The instrument is shut inside the using block, which stops its answers while the
                // driver's port stays open.
                instrument.Dispose();
                byte[] ram = new byte[2];
                Assert.False(vb.ReadRamMemory(0x200, 2, ref ram));
                Assert.False(vb.ReadFsrMemory(100, 2, ref fsr));
                // Disconnect's result is not checked, since the instrument is already gone.
                vb.Disconnect();
            }
        }

        [Fact]
        public void ServoRegisterIsWrittenAndReadBackThroughTheOldDriver()
        {
            using (StandIn.Start())
            {
                var vb = new PressRightVB();
                Assert.True(vb.ApriComunicazione("USB:" + StandIn.Serial));
                // 0x12345678 is written and then read back as one 4-byte value at 0x2A0.
                Assert.True(vb.WriteServodriver4bytes(0x2A0, 0x12345678));
                uint value = 0;
                Assert.True(vb.ReadServodriver4bytes(0x2A0, ref value));
                Assert.Equal(0x12345678u, value);
                Assert.True(vb.Disconnect());
            }
        }
    }
}
