using System;
using System.Windows.Forms;

namespace PRsetup2
{
    public partial class Setup
    {
        /// <summary>
        /// Opens the live monitor of the press on the chosen port (USB or LAN: the monitor's client
        /// refuses COM ports).
        /// </summary>
        private void MonitorPressa(object sender, EventArgs e)
        {
            string porta = Properties.Settings.Default.CommPort ?? "";
            if (!porta.StartsWith("USB:") && !porta.StartsWith("IP:"))
            {
                MessageBox.Show(this, "Choose a USB or LAN instrument first.", Text);
                return;
            }
            new FMonitor(porta).Show(this);
        }
    }
}
