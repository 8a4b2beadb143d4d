/*
 * Keeps at most one instrument link for the main window in Strumento and shows its identity in
 * lblStrumento. Connetti and the jobs that open the port themselves call Disconnetti first, so
 * this form never holds two links on Settings.CommPort. DeviceExplorer reads everything from the
 * port and its answers are shown in a single message. The fieldbus command history dialog needs
 * the held connection.
 */
using System;
using System.Windows.Forms;
using PressRight;

namespace PRsetup2
{
    public partial class Setup
    {
        /// <summary>
        /// Lo strumento aperto con "Connect", null quando non ce n'è uno: gli altri lavori agiscono su
        /// di lui. With OldRelease set the link is held by its PRconfig driver.
        /// </summary>
        internal PressRightInterop Strumento;
        /// <summary>
        /// Its text is kept in step with Strumento by Connetti and Disconnetti.
        /// </summary>
        private Label lblStrumento;

        /// <summary>
        /// Opens Settings.CommPort through PressRightInterop (older firmware goes to PRconfig), then
        /// reads the device name on newer firmware, and shows what the instrument is.
        /// </summary>
        private void Connetti(object sender, EventArgs e)
        {
            // The earlier link is closed first, so a failed Connect leaves the form not connected
            // rather than still on the old instrument.
            Disconnetti(sender, e);
            string porta = Properties.Settings.Default.CommPort ?? "";
            var strumento = new PressRightInterop();
            Cursor = Cursors.WaitCursor;
            bool ok = strumento.ApriComunicazione(porta);
            // Only newer firmware gets the second open, which also reads DeviceName. With
            // OldRelease the name is not read and the label shows the PRconfig text instead.
            if (ok && !strumento.OldRelease)
                ok = strumento.ApriComunicazioneConNome(porta);
            Cursor = Cursors.Default;
            if (!ok)
            {
                // Closed on failure as well, since the first open may have worked before the name
                // read failed.
                strumento.ChiudiComunicazione();
                MessageBox.Show(this, "No instrument answers on " + porta + ".", Text);
                return;
            }
            // Assigned only after success, so the other jobs never get a half-opened instance.
            Strumento = strumento;
            lblStrumento.Text = string.Format("Instrument: {0}   release {1}   extension {2}   protocol {3}",
                strumento.OldRelease ? "(old firmware, PRconfig)" : strumento.DeviceName,
                strumento.Release, strumento.Extension, strumento.Protocol);
        }

        private void Disconnetti(object sender, EventArgs e)
        {
            // The null check lets this be called when nothing is connected, as Connetti and the
            // chip jobs do.
            if (Strumento != null)
                Strumento.ChiudiComunicazione();
            Strumento = null;
            lblStrumento.Text = "Not connected";
        }

        /// <summary>
        /// DeviceExplorer opens the port on its own, so an open connection is closed first.
        /// </summary>
        private void InformazioniStrumento(object sender, EventArgs e)
        {
            Disconnetti(sender, e);
            string porta = Properties.Settings.Default.CommPort ?? "";
            var explorer = new DeviceExplorer();
            Cursor = Cursors.WaitCursor;
            bool ok = explorer.LeggiTutteLeInfo(porta);
            Cursor = Cursors.Default;
            if (!ok)
            {
                MessageBox.Show(this, "No instrument answers on " + porta + ".", Text);
                return;
            }
            MessageBox.Show(this, string.Join(Environment.NewLine, new[]
            {
                "Port: " + porta,
                "Communication: " + (explorer.CommunicationOk ? "ok" : "failed"),
                "Memory configured: " + (explorer.MemoryConfigurated ? "yes" : "no") + " (code " + explorer.MemoryConfigurationCode + ")",
                "Boot mode: " + (explorer.CpuBootMode ? "yes" : "no") + ", bootloader release " + explorer.CpuBootloaderRelease,
                "Release " + explorer.Release + ", extension " + explorer.Extension + ", protocol " + explorer.Protocol,
                "VIO release " + explorer.VioRelease,
                "Display release " + explorer.DisplayRelease + ", protocol " + explorer.DisplayProtocol,
                "Bridge release " + explorer.BridgeRelease + ", protocol " + explorer.BridgeProtocol,
                "Cylinder chip release " + explorer.CylChipRelease + ", protocol " + explorer.CylChipProtocol,
                "Resources loaded: " + (explorer.ResourcesLoaded ? "yes" : "no"),
            }), "Instrument information");
        }

        private void CronologiaComandiFieldBus(object sender, EventArgs e)
        {
            // Both a held instance and an open port are required. The dialog is given the
            // connection itself rather than the port name, and it is disposed when it closes.
            if (Strumento == null || !Strumento.PortOpened)
            {
                MessageBox.Show(this, "Connect to an instrument first (firmware extension 73 or later).", Text);
                return;
            }
            using (var finestra = new FFiledBusDiagn(Strumento))
                finestra.ShowDialog(this);
        }
    }
}
