/*
 * Tests the Modbus TCP tester against the instrument. ModbusTcpTesterCore reads device info and
 * register values over a PRModbusPrimitive, ModbusTester sends queued writes, and the core's own
 * polling loop runs until it is cancelled. Before any read, the core is given an already connected
 * primitive and a mutex through GestioneComunicazione; in the polling test, Connect opens the link
 * itself. Other tests check the input dialog and the text of a view mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using JalriNo;
using PressRight;
using PRSetup2;
using Xunit;

namespace PRsetup2.Tests
{
    public class ModbusTesterTests
    {
        /// <summary>
        /// The fieldbus tester's core as FModbusTcpTester joins it: connect, read the device info
        /// and the table, send a write and a command through the ModbusTester queue.
        /// </summary>
        [Theory]
        [InlineData(0x80)]
        [InlineData(0xE0)]
        public void ReadsWritesAndCommandsTheInstrument(int options)
        {
            // Both options values run the same checks, and each must come back as infoModbus.
            using (var instrument = StandIn.Start(i => { i.DeviceName = "PRESS 7"; i.ModbusOptions = options; }))
            {
                var modbus = new PRModbusPrimitive(StandIn.Ip, null);
                var core = new ModbusTcpTesterCore();
                var tester = new ModbusTester();
                modbus.Connect();
                // The mutex is named after the instrument's IP.
                core.GestioneComunicazione(modbus, new Mutex(false, "Lanvotro_Modbus_" + StandIn.Ip));
                core.LeggiInfoBase();
                Assert.Equal((ushort?)options, core.infoModbus);
                Assert.Equal("PRESS 7", core.nomeDevice);

                var map = new FieldBusRegisterList();
                // Builds the full register map; FullList supplies the info for each address added
                // below.
                map.CreaLista(false, 0, 0);
                // Registers stay in the order added, so registri[0..3] are addresses 213, 2, 42
                // and 33.
                foreach (ushort address in new ushort[] { 213, 2, 42, 33 })
                    core.AddRegisterToList(new FieldBusRegisterTester(new FieldBusRegister(address, map.FullList[address]), FieldBusRegisterTester.showMode.DECIMAL));
                // Every register is read once, and each read must succeed.
                Assert.All(core.registri, r => Assert.True(core.LeggiRegistro(r.baseInfo)));
                Assert.Equal("PRESS 7", core.registri[0].baseInfo.ValueText());
                Assert.Equal("1234", core.registri[1].baseInfo.ValueDecimal());
                Assert.Equal("1", core.registri[2].baseInfo.ValueDecimal());

                // What the form queues for a write (WriteValue) and for a command (InviaComando).
                Queue(tester, 33, 250);
                Queue(tester, 24, 10);
                tester.WriteRegisters(modbus);
                // Register 33 reads 250 after the first WriteRegisters call.
                Assert.True(core.LeggiRegistro(core.registri[3].baseInfo));
                Assert.Equal("250", core.registri[3].baseInfo.ValueDecimal());

                // The status checks after this second WriteRegisters call are the ones tied to the
                // command sent to register 24.
                tester.WriteRegisters(modbus);
                ushort status = modbus.ReadUInt16(1);
                // Right after the command, bits 11 and 4 of status register 1 are set.
                Assert.NotEqual(0, status & (1 << 11));
                Assert.NotEqual(0, status & (1 << 4));
                // After 1.3 seconds bit 11 has cleared and bits 9 and 14 are set, so the status
                // changes over time rather than at once.
                Thread.Sleep(1300);
                status = modbus.ReadUInt16(1);
                Assert.Equal(0, status & (1 << 11));
                Assert.NotEqual(0, status & (1 << 9));
                Assert.NotEqual(0, status & (1 << 14));
                // The command value 10 is now in FSR slot 1392, and the counter at 1401 reads 1.
                Assert.Equal(new byte[] { 10, 1 }, new[] { instrument.Fsr[1392], instrument.Fsr[1401] });
                modbus.Disconnect();
            }
        }

        /// <summary>
        /// A register shown as unsigned 32-bit, described by ModbusTester's own size and type, is
        /// read at its full width: the stand-in sets its high word first.
        /// </summary>
        [Fact]
        public void AThirtyTwoBitRegisterIsReadWhole()
        {
            using (StandIn.Start())
            {
                var modbus = new PRModbusPrimitive(StandIn.Ip, null);
                var core = new ModbusTcpTesterCore();
                modbus.Connect();
                core.GestioneComunicazione(modbus, new Mutex());
                core.LeggiInfoBase();
                var mode = new PRSetup2.RegisterShowMode(PRSetup2.RegisterShowMode.type.UINT32);
                // Size and value type come from ModbusTester's helpers for the UINT32 mode, not
                // from the register map.
                var info = new FieldBusRegisterInfo("Force", "Actual force", ModbusTester.Size(mode), ModbusTester.ValType(mode),
                    FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.NORMAL);
                var register = new RegisterData(new FieldBusRegister(2, info));
                Assert.True(core.LeggiRegistro(register));
                // 1234 is the same value that register 2 shows in decimal in the first test.
                Assert.Equal("1234", register.ValueDecimal());
                modbus.Disconnect();
            }
        }

        /// <summary>
        /// The core's own polling (Connect): a pass reads the list as it was when the pass began,
        /// though the user removes a register meanwhile, and the polling ends once cancelled.
        /// </summary>
        [Fact]
        public void PollingReadsEachPassWholeAndEndsWhenCancelled()
        {
            using (StandIn.Start())
            {
                var core = new ModbusTcpTesterCore();
                var map = new FieldBusRegisterList();
                map.CreaLista(false, 0, 0);
                foreach (ushort address in new ushort[] { 2, 42, 33 })
                    core.AddRegisterToList(new FieldBusRegisterTester(new FieldBusRegister(address, map.FullList[address]), FieldBusRegisterTester.showMode.DECIMAL));
                var letti = new List<int>();
                var stop = new CancellationTokenSource();
                core.UpdateValue += i =>
                {
                    letti.Add(i);
                    if (letti.Count == 1)
                        Task.Run(() => core.RemoveRegisterAt(0)).Wait();
                    if (letti.Count == 3)
                        stop.Cancel();
                };
                // Connect opens the link itself and returns the polling task, which must end
                // within 10 seconds once cancelled.
                Task polling = core.Connect(StandIn.Ip, null, stop.Token);
                Assert.True(polling.Wait(10000));
                Assert.Equal(new[] { 0, 1, 2 }, letti);
            }
        }

        /// <summary>
        /// Calls the private WriteUInt16 on ModbusTester by reflection, so the write is queued as
        /// the form would queue it. If that method is renamed, GetMethod returns null and the call
        /// throws.
        /// </summary>
        private static void Queue(ModbusTester tester, ushort address, ushort value)
        {
            typeof(ModbusTester).GetMethod("WriteUInt16", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(tester, new object[] { address, value });
        }

        [Fact]
        public void WithNoInstrumentNothingIsRead()
        {
            var modbus = new PRModbusPrimitive(StandIn.Ip, null);
            // Disconnecting first leaves the primitive unconnected before Connect is tried.
            modbus.Disconnect();
            // No instrument is started here, so Connect throws.
            Assert.ThrowsAny<Exception>(() => modbus.Connect());
            var core = new ModbusTcpTesterCore();
            core.GestioneComunicazione(modbus, new Mutex());
            core.LeggiInfoBase();
            // With no link, reading the base info leaves infoModbus null.
            Assert.Null(core.infoModbus);
            modbus.Disconnect();
        }

        /// <summary>
        /// A register's view mode, shown as an object (in a list, a format), reads its name.
        /// </summary>
        [Fact]
        public void AViewModeShowsItsName()
        {
            object mode = new RegisterShowMode(RegisterShowMode.type.UINT32);
            // string.Format calls the object's ToString, so the mode's name must come from that
            // method.
            Assert.Equal("UInt32", string.Format("{0}", mode));
        }

        [Fact]
        public void InputValueRefusesTextThatIsNotANumber()
        {
            StandIn.Ui(() =>
            {
                var info = new FieldBusRegisterInfo("Speed", "Speed for direct moving", 2, FieldBusRegisterInfo.ValType.UNSIGNED,
                    FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL);
                using (var dialog = new FInputValue(33, "100", FieldBusRegisterTester.showMode.DECIMAL, info))
                {
                    dialog.Show();
                    var text = (TextBox)dialog.Controls.Find("txValore", true).Single();
                    var ok = (Button)dialog.Controls.Find("btnOK", true).Single();
                    // The third character is the letter O, not zero, so the text is not a number.
                    text.Text = "25O";
                    ok.PerformClick();
                    // After the click, DialogResult stays None, so the dialog remains open.
                    Assert.Equal(DialogResult.None, dialog.DialogResult);
                    text.Text = "250";
                    ok.PerformClick();
                    Assert.Equal(DialogResult.OK, dialog.DialogResult);
                    // The accepted text is parsed into Value as 250.
                    Assert.Equal(250, dialog.Value);
                }
            });
        }
    }
}
