using System;
using System.Drawing;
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
                DiscoveredInstrument strumento = (await client.InterrogaAsync()).FirstOrDefault(d => mac.Equals(d.MacAddress));
                Cursor = Cursors.Default;
                if (rete == null)
                {
                    MessageBox.Show(this, "The LAN adapter does not answer.", Text);
                    return;
                }
                string[] valori = { rete.IpAddress, rete.SubnetMask, rete.Gateway, strumento?.Owner ?? "", strumento?.DeviceCode ?? "" };
                if (!ModificaRete(BitConverter.ToString(mac.GetAddressBytes()), valori))
                    return;
                var richiesta = new InstrumentSetupRequest(mac, valori[0], valori[1], valori[2], valori[3], valori[4]);
                Cursor = Cursors.WaitCursor;
                bool scritto = await client.ConfiguraAsync(richiesta);
                Cursor = Cursors.Default;
                MessageBox.Show(this, scritto ? "Network setup written." : "The LAN adapter does not answer.", Text);
            }
            catch (Exception ex)
            {
                Cursor = Cursors.Default;
                MessageBox.Show(this, ex.Message, Text);
            }
        }

        /// <summary>
        /// Il modulo più semplice: una casella per valore; con OK i valori modificati tornano in valori.
        /// </summary>
        private bool ModificaRete(string mac, string[] valori)
        {
            string[] nomi = { "IP address", "Subnet mask", "Gateway", "Owner", "Device code" };
            using (var modulo = new Form { Text = "LAN adapter " + mac, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(330, 200) })
            {
                var caselle = new TextBox[valori.Length];
                for (int i = 0; i < valori.Length; i++)
                {
                    modulo.Controls.Add(new Label { Text = nomi[i], Location = new Point(12, 15 + i * 30), AutoSize = true });
                    caselle[i] = new TextBox { Text = valori[i], Location = new Point(120, 12 + i * 30), Width = 195 };
                    modulo.Controls.Add(caselle[i]);
                }
                var scrivi = new Button { Text = "Write", DialogResult = DialogResult.OK, Location = new Point(154, 165) };
                var annulla = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(240, 165) };
                modulo.Controls.AddRange(new Control[] { scrivi, annulla });
                modulo.AcceptButton = scrivi;
                modulo.CancelButton = annulla;
                if (modulo.ShowDialog(this) != DialogResult.OK)
                    return false;
                for (int i = 0; i < valori.Length; i++)
                    valori[i] = caselle[i].Text.Trim();
                return true;
            }
        }
    }
}
