/*
 * Builds the main window in code: a menu strip whose items each call one handler of the partial
 * Setup class, plus labels for the stored port and the connection state. The chosen port lives in
 * the application settings. SalvaPorta stores it and refreshes the label, and the port-based jobs
 * read it back from there.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PRsetup2
{
    /// <summary>
    /// Finestra principale: ogni lavoro del programma è una voce del suo menu.
    /// </summary>
    public partial class Setup : Form
    {
        private MenuStrip menu;
        private ToolStripMenuItem menuStrumento;
        private ToolStripMenuItem menuStrumenti;
        private Label lblPorta;

        public Setup()
        {
            // MostraPorta needs lblPorta, which InitializeComponent creates, so the order matters.
            InitializeComponent();
            MostraPorta();
        }

        private void InitializeComponent()
        {
            menu = new MenuStrip();
            menuStrumento = new ToolStripMenuItem("Instrument");
            menuStrumenti = new ToolStripMenuItem("Tools");
            lblPorta = new Label();

            menu.Items.AddRange(new ToolStripItem[] { menuStrumento, menuStrumenti });
            menuStrumento.DropDownItems.Add("Choose instrument...", null, ScegliStrumento);
            menuStrumento.DropDownItems.Add("USB adapter serial number...", null, ProgrammaEepromUsb);
            menuStrumento.DropDownItems.Add("LAN adapter network setup...", null, ImpostaReteLan);
            menuStrumento.DropDownItems.Add("Connect", null, Connetti);
            menuStrumento.DropDownItems.Add("Disconnect", null, Disconnetti);
            menuStrumento.DropDownItems.Add("Instrument information...", null, InformazioniStrumento);
            menuStrumento.DropDownItems.Add("Fieldbus command history...", null, CronologiaComandiFieldBus);
            menuStrumento.DropDownItems.Add(MenuManutenzione());
            menuStrumento.DropDownItems.Add("Write resource image and configuration...", null, ScriviImmagineRisorse);
            menuStrumento.DropDownItems.Add("Write texts and icons...", null, ScriviRisorseStrumento);
            menuStrumento.DropDownItems.Add("Fieldbus tester (Modbus TCP)...", null, ApriTesterFieldBus);
            menuStrumento.DropDownItems.Add("Press monitor...", null, MonitorPressa);
            menuStrumento.DropDownItems.Add("CPU firmware update...", null, AggiornaFirmwareCpu);
            menuStrumento.DropDownItems.Add("Cylinder chip firmware update...", null, AggiornaFirmwareChip);
            menuStrumento.DropDownItems.Add("Cylinder chip readings...", null, LeggiChip);
            menuStrumento.DropDownItems.Add("Bridge firmware update...", null, AggiornaFirmwareBridge);
            menuStrumento.DropDownItems.Add("Display firmware update...", null, AggiornaFirmwareDisplay);
            menuStrumento.DropDownItems.Add("Format CPU memory...", null, FormattaMemoriaCpu);
            menuStrumenti.DropDownItems.Add("Lubrication interval...", null, CalcolaLubrificazione);
            menuStrumenti.DropDownItems.Add("Merge Latin and Cyrillic C fonts...", null, UnisciFontC);
            menuStrumenti.DropDownItems.Add("Cyrillic font list...", null, CreaListaFontCirillici);
            menuStrumenti.DropDownItems.Add("Job or curve file header...", null, MostraIntestazioneFile);
            menuStrumenti.DropDownItems.Add("Resource pack file...", null, CreaPackRisorse);
            menuStrumenti.DropDownItems.Add("Normalise resource text file...", null, SistemaTesti);
            menuStrumenti.DropDownItems.Add("Convert icons...", null, ConvertiIconeCartella);
            Controls.Add(lblStrumento = new Label { AutoSize = true, Location = new Point(12, 64), Name = "lblStrumento", Text = "Not connected" });

            lblPorta.AutoSize = true;
            lblPorta.Location = new Point(12, 40);
            lblPorta.Name = "lblPorta";

            ClientSize = new Size(640, 360);
            Controls.Add(lblPorta);
            Controls.Add(menu);
            MainMenuStrip = menu;
            Name = "Setup";
            Text = "PRsetup2";
        }

        private void ScegliStrumento(object sender, EventArgs e)
        {
            using (var scelta = new CallaNo.SceltaStrumento { ShowUsb = true, ShowEthernet = true, ShowSerialPorts = true })
            {
                if (scelta.ShowDialog(this) == DialogResult.OK)
                    SalvaPorta(scelta.Porta);
            }
        }

        /// <summary>
        /// Writes a new serial number and description into the EEPROM of the chosen USB adapter.
        /// </summary>
        private void ProgrammaEepromUsb(object sender, EventArgs e)
        {
            // Ports are stored with a kind prefix, and only "USB:" ports have an EEPROM to
            // program.
            string porta = Properties.Settings.Default.CommPort ?? "";
            if (!porta.StartsWith("USB:"))
            {
                MessageBox.Show(this, "Choose a USB instrument first.", Text);
                return;
            }
            // Substring(4) strips the "USB:" prefix, so "USB:A1B2" offers "A1B2" as the default
            // serial.
            string serial = Microsoft.VisualBasic.Interaction.InputBox("New serial number:", Text, porta.Substring(4));
            if (string.IsNullOrWhiteSpace(serial))
                return;
            // Unlike the serial, a blank description does not stop the job.
            string descrizione = Microsoft.VisualBasic.Interaction.InputBox("New description:", Text, "USB <-> Serial");
            var usb = new BeldeBex.UsbPort();
            try
            {
                usb.Open(porta.Substring(4));
                // The inner finally closes the adapter even when programming throws; the outer
                // catch then shows the error.
                try
                {
                    usb.Program_EEPROM(serial, descrizione);
                }
                finally
                {
                    usb.Close();
                }
                // The port is saved under the new serial only after a write that did not throw.
                SalvaPorta("USB:" + serial);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Text);
            }
        }

        private void SalvaPorta(string porta)
        {
            Properties.Settings.Default.CommPort = porta;
            // Save persists the port across runs; without it the choice would last only for this
            // session.
            Properties.Settings.Default.Save();
            MostraPorta();
        }

        private void MostraPorta()
        {
            string porta = Properties.Settings.Default.CommPort ?? "";
            lblPorta.Text = "Port: " + (porta.Length > 0 ? porta : "(none)");
        }
    }
}
