/*
 * Lets the user pick a LAN instrument by MAC address, reads its adapter's IP, mask and gateway,
 * and looks up the owner and device code in a discovery scan, all through one LanInstrumentClient.
 * It shows the five values for editing and writes them back. The read and the write are awaited on
 * the UI thread, with the wait cursor shown around each. Every failure ends in a message box.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using BeldeBex;

namespace PRsetup2
{
    public partial class Setup
    {
        /// <summary>
        /// Sceglie uno strumento LAN per MAC, legge IP, mask e gateway del suo adattatore, li mostra
        /// con owner e codice dispositivo e scrive quelli modificati.
        /// </summary>
        private async void ImpostaReteLan(object sender, EventArgs e)
        {
            PhysicalAddress mac;
            using (var scelta = new CallaNo.SceltaStrumento { ShowEthernet = true, ReturnMacAddress = true })
            {
                if (scelta.ShowDialog(this) != DialogResult.OK)
                    return;
                mac = PhysicalAddress.Parse(scelta.Mac);
            }
            var client = new LanInstrumentClient();
            try
            {
                Cursor = Cursors.WaitCursor;
                InstrumentNetworkConfiguration rete = await client.LeggiConfigurazioneAsync(mac);
                // The discovery scan only supplies owner and device code, so an instrument that is
                // missing from it leaves both fields empty instead of stopping the job.
                DiscoveredInstrument strumento = (await client.InterrogaAsync()).FirstOrDefault(d => mac.Equals(d.MacAddress));
                Cursor = Cursors.Default;
                // Only an unanswered configuration read ends the job here.
                if (rete == null)
                {
                    MessageBox.Show(this, "The LAN adapter does not answer.", Text);
                    return;
                }
                string[] valori = { rete.IpAddress, rete.SubnetMask, rete.Gateway, strumento?.Owner ?? "", strumento?.DeviceCode ?? "" };
                // The MAC is shown as dash-separated hex pairs, e.g. bytes 00 1A 2B give
                // "00-1A-2B".
                if (!ModificaRete(BitConverter.ToString(mac.GetAddressBytes()), valori))
                    return;
                // The request takes the values by position (IP, mask, gateway, owner, device
                // code), which is the label order used in ModificaRete.
                var richiesta = new InstrumentSetupRequest(mac, valori[0], valori[1], valori[2], valori[3], valori[4]);
                Cursor = Cursors.WaitCursor;
                bool scritto = await client.ConfiguraAsync(richiesta);
                Cursor = Cursors.Default;
                MessageBox.Show(this, scritto ? "Network setup written." : "The LAN adapter does not answer.", Text);
            }
            catch (Exception ex)
            {
                // An await may have thrown while the wait cursor was on, so it is reset here.
                Cursor = Cursors.Default;
                MessageBox.Show(this, ex.Message, Text);
            }
        }

        private bool ModificaRete(string mac, string[] valori)
        {
            return ModificaValori("LAN adapter " + mac, new[] { "IP address", "Subnet mask", "Gateway", "Owner", "Device code" }, valori);
        }
    }
}
