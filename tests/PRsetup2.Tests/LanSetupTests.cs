/*
 * Checks the network setup of the instrument addressed by its MAC. The tests read, rewrite and
 * reread the address, mask and gateway through LanInstrumentClient, find the instrument with the
 * scanner, and check that a badly formed mask is refused. Each test starts its own instrument and
 * checks results by reading them back rather than trusting the call's return value.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using BeldeBex;
using Xunit;

namespace PRsetup2.Tests
{
    public class LanSetupTests
    {
        // The stand-in's MAC, 0.36.119.1.2.3 on the wire.
        private static readonly PhysicalAddress Mac = PhysicalAddress.Parse("00-24-77-01-02-03");

        [Fact]
        public async Task ReadsWritesAndReadsBackTheNetworkSetup()
        {
            using (StandIn.Start())
            {
                var client = new LanInstrumentClient();
                InstrumentNetworkConfiguration rete = await client.LeggiConfigurazioneAsync(Mac);
                Assert.Equal(new[] { "192.0.2.1", "255.255.255.0", "192.0.2.254" }, new[] { rete.IpAddress, rete.SubnetMask, rete.Gateway });

                // The address is passed back unchanged, so only the mask, the gateway and the
                // owner change; the owner is read back later through InterrogaAsync.
                Assert.True(await client.ConfiguraAsync(new InstrumentSetupRequest(Mac, rete.IpAddress, "255.255.0.0", "192.0.2.100", "Reparto 3", "PR2")));

                rete = await client.LeggiConfigurazioneAsync(Mac);
                Assert.Equal(new[] { "192.0.2.1", "255.255.0.0", "192.0.2.100" }, new[] { rete.IpAddress, rete.SubnetMask, rete.Gateway });
                Assert.Equal("Reparto 3", (await client.InterrogaAsync()).Single().Owner);
            }
        }

        /// <summary>
        /// The program's own scanner (LanScannerV1) waits for the replies to its probes.
        /// </summary>
        [Fact]
        public void TheScannerFindsTheInstrument()
        {
            using (StandIn.Start())
            {
                var scanner = new LanScannerV1();
                scanner.SearchDevices();
                Assert.Contains(scanner.Devices, d => d.MAC.Equals(Mac) && d.IP == StandIn.Ip);
            }
        }

        [Fact]
        public async Task RefusesAMalformedMaskBeforeSendingTheAddress()
        {
            using (var instrument = StandIn.Start())
            {
                // The mask has a comma where its last dot should be.
                var richiesta = new InstrumentSetupRequest(Mac, "192.0.2.7", "255.255.255,0", "192.0.2.254", "Lanvotro", "PR2");
                await Assert.ThrowsAsync<ArgumentException>(() => new LanInstrumentClient().ConfiguraAsync(richiesta));
                Assert.Equal("192.0.2.1", instrument.Ip);
            }
        }
    }
}
