/*
 * Shows a live log of fieldbus commands read from the instrument's recent-command FIFO. Each read
 * returns bytes whose last byte is an 8-bit counter of received commands; the other bytes are
 * command codes, newest first. Load reads once to list what the FIFO already holds and sets the
 * counter checkpoint. A 250 ms timer then reads again, works out from the counter difference how
 * many entries are new and appends them oldest first. A marker row is added when entries were
 * overwritten before they could be read, and the list keeps at most 1000 rows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PressRight;

namespace PressRight
{
    public class FFiledBusDiagn : Form
    {
        /// <summary>
        /// Upper bound on list rows; LimitaCronologia drops the oldest rows beyond it.
        /// </summary>
        private const int MaxHistoryItems = 1000;

        private readonly PressRightTools strumento;
        private readonly FieldBusCommands elencoComandi = new FieldBusCommands();
		private ListView listView1;
		public Button btnCancel;
		public Button btnOK;
        private Button btnPulisci;
        private Timer timer1;
        private Timer timer2;
        /// <summary>
        /// Counter from the last read. Null means there is no checkpoint yet, so the next read only
        /// records one and lists nothing.
        /// </summary>
        private byte? ultimoContatore;
        /// <summary>
        /// Copy of the last array, used when the counter is unchanged to tell a full 256 wrap from
        /// no activity.
        /// </summary>
        private byte[] ultimaLettura;
        /// <summary>
        /// Set on closing so that a tick finishing its read does not restart the timer.
        /// </summary>
        private bool chiusuraInCorso;
		private System.ComponentModel.IContainer components = null;


		public FFiledBusDiagn(PressRightTools instrument)
		{
				//This call is required by the Windows Form Designer.
			InitializeComponent();
				
				//Imposto la comunicazione con lo strumento
			strumento = instrument;
		}
		
        /// <summary>
        /// Sets up the four columns, then tries one read. If the read fails, throws or returns
        /// fewer than 2 bytes, no checkpoint is set and the first timer read becomes the baseline.
        /// The timer starts in every case.
        /// </summary>
        private void FFiledBusDiagn_Load( object sender,  System.EventArgs e)
        {
            listView1.Clear();
            listView1.FullRowSelect = true;
            listView1.MultiSelect = false;
            listView1.View = View.Details;
            listView1.Columns.Add("Ora", 90);
            listView1.Columns.Add("Codice", 55);
            listView1.Columns.Add("Comando", 150);
            listView1.Columns.Add("Descrizione", 345);

            // Filled before any code lookup in AggiungiComando runs.
            elencoComandi.CreaLista(0, 0);
            timer1.Interval = 250;
            try
            {
                byte[] comandiLetti;
                if (strumento.ReadFieldBusRecentCommand(out comandiLetti)
                    && comandiLetti != null
                    && comandiLetti.Length >= 2)
                {
                    InizializzaDallaFifo(comandiLetti, DateTime.Now);
                }
            }
            catch (Exception)
            {
                ultimoContatore = null;
            }
            timer1.Enabled = true;
        }

        /// <summary>
        /// Lists min(counter, capacity) entries, where capacity is the array length minus the
        /// counter byte. With 8 code bytes and counter 3, entries 2, 1, 0 are added in that order,
        /// oldest first. With counter 0 only the checkpoint is stored.
        /// </summary>
        private void InizializzaDallaFifo(byte[] listaComandi, DateTime oraLettura)
        {
            int capacitaFifo = listaComandi.Length - 1;
            byte contatore = listaComandi[listaComandi.Length - 1];
            int quantitaDaInterpretare=Math.Min(contatore, capacitaFifo);

            ultimoContatore = contatore;
            ultimaLettura = (byte[])listaComandi.Clone();
            if (contatore == 0)
            {
                return;
            }
            listView1.BeginUpdate();
            try
            {
                // Il contatore è monotono: quando è rimasto indietro di una o più
                // volte la FIFO, i comandi più vecchi scompaiono senza lasciare
                // buchi interni. L'ultimo valore letto è quindi un checkpoint e
                // non deve essere confuso con un'operazione ancora da mostrare.
                for (int i = quantitaDaInterpretare - 1; i >= 0; i--)
                {
                    AggiungiComando(oraLettura, listaComandi[i]);
                }
            }
            finally
            {
                listView1.EndUpdate();
            }
            if (listView1.Items.Count > 0)
            {
                listView1.EnsureVisible(listView1.Items.Count - 1);
            }
        }

        /// <summary>
        /// Disabling the timer during the read keeps ticks from overlapping a slow read, and
        /// finally restarts it unless the form is closing. Exceptions are dropped, so a
        /// disconnected device just stops producing new rows.
        /// </summary>
        private void timer1_Tick( object sender,  System.EventArgs e)
        {
            // Evita letture concorrenti e rientri se una lettura USB è lenta.
            timer1.Enabled = false;
            try
            {
                byte[] comandiLetti;
                if (strumento.ReadFieldBusRecentCommand(out comandiLetti))
                {
                    ProcessaLetturaFifo(comandiLetti, DateTime.Now);
                }
            }
            catch (Exception)
            {
                // Il dispositivo può scollegarsi durante la finestra di diagnosi.
                // Non mostro MessageBox da un callback.
            }
            finally
            {
                if (!chiusuraInCorso)
                {
                    timer1.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Stops both timers; chiusuraInCorso covers a tick that is already inside its read.
        /// </summary>
        private void FFiledBusDiagn_FormClosing( object sender,  System.Windows.Forms.FormClosingEventArgs e)
        {
            chiusuraInCorso = true;
            timer1.Enabled = false;
            timer2.Enabled = false;
        }

        /// <summary>
        /// Ignores arrays too short to hold one code plus the counter.
        /// </summary>
        private void ProcessaLetturaFifo(byte[] listaComandi, DateTime oraLettura)
        {
            if (listaComandi == null || listaComandi.Length < 2)
            {
                return;
            }

            int capacitaFifo = listaComandi.Length - 1;
            byte contatoreCorrente = listaComandi[listaComandi.Length - 1];

            if (ultimoContatore == null)
            {
                ultimoContatore = contatoreCorrente;
                ultimaLettura = (byte[])listaComandi.Clone();
                return;
            }

            // Counts the entries new since the last read, modulo 256. For example, last 250 and
            // current 3 give (3 - 250 + 256) % 256 = 9.
            int nuovi = (contatoreCorrente - ultimoContatore.Value + 256) % 256;
            ultimoContatore = contatoreCorrente;

            // Compared before ultimaLettura is overwritten with this read.
            bool contenutoCambiato = !ContenutoFifoUguale(ultimaLettura, listaComandi);
            bool possibileGiroCompleto = false;
            ultimaLettura = (byte[])listaComandi.Clone();

            // An unchanged counter with unchanged codes means nothing new. With changed codes, the
            // whole FIFO is shown and a marker of undetermined loss is added.
            if (nuovi == 0)
            {
                // Il contatore ha completato un giro di 256. Se il contenuto cambia,
                // la differenza modulare non basta per sapere se i comandi persi sono
                // 0 oppure 256 o un multiplo di 256.
                if (!contenutoCambiato)
                {
                    return;
                }
                possibileGiroCompleto = true;
                nuovi = capacitaFifo;
            }

            listView1.BeginUpdate();
            try
            {
                // With capacity 8 and 9 new entries, 8 are shown and a marker reports 1 lost. The
                // marker is inserted before those entries.
                int quantitaDaMostrare = Math.Min(nuovi, capacitaFifo);
                int comandiPersi = nuovi - quantitaDaMostrare;

                if (possibileGiroCompleto)
                {
                    AggiungiComandiPersi(oraLettura, null);
                }
                else if (comandiPersi > 0)
                {
                    AggiungiComandiPersi(oraLettura, comandiPersi);
                }

                // Le prime posizioni della FIFO contengono i comandi più recenti.
                // Per mostrarli in ordine cronologico li leggo partendo dalla fine.
                for (int i = quantitaDaMostrare - 1; i >= 0; i--)
                {
                    AggiungiComando(oraLettura, listaComandi[i]);
                }
            }
            finally
            {
                listView1.EndUpdate();
            }

            if (listView1.Items.Count > 0)
            {
                listView1.EnsureVisible(listView1.Items.Count - 1);
            }
		}

        /// <summary>
        /// Each row holds the time of the read rather than of the command, so all entries from one
        /// read share it. It also holds the decimal code and the name and description from the
        /// command list, left blank when the code is unknown.
        /// </summary>
        private void AggiungiComando(DateTime ora, byte nuovoComando)
		{
            ListViewItem item = new ListViewItem(ora.ToString("HH:mm:ss.fff"));
            item.SubItems.Add(nuovoComando.ToString());

            FieldBusCommandsInfo infoComando;
            if (elencoComandi.List.TryGetValue((ushort)nuovoComando, out infoComando))
			{
                item.SubItems.Add(infoComando.Name);
                item.SubItems.Add(infoComando.Description);
			}
			else
			{
                item.SubItems.Add(string.Empty);
                item.SubItems.Add(string.Empty);
			}

            listView1.Items.Add(item);
            LimitaCronologia();
		}
		
        /// <summary>
        /// Compares the code bytes only and skips the last byte, the counter. A null array or
        /// differing lengths count as changed.
        /// </summary>
        private bool ContenutoFifoUguale(byte[] precedente, byte[] corrente)
        {
            if (precedente == null || corrente == null || precedente.Length != corrente.Length)
            {
                return false;
            }
            for (int i = 0; i < corrente.Length - 1; i++)
            {
                if (precedente[i] != corrente[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A null quantity means the loss count is unknown after a full counter wrap.
        /// </summary>
        private void AggiungiComandiPersi(DateTime ora, int? quantita)
		{
            ListViewItem item = new ListViewItem(ora.ToString("HH:mm:ss.fff"));
            item.SubItems.Add(string.Empty);
            item.SubItems.Add("Comandi persi");
            item.SubItems.Add(quantita.HasValue
                ? string.Format("La FIFO non contiene più {0} comandi ricevuti.", quantita.Value)
                : "Il contatore ha completato almeno un giro; il numero di comandi persi non è determinabile.");
            listView1.Items.Add(item);
            LimitaCronologia();
        }

        /// <summary>
        /// Removes rows from the top, the oldest, after each insert.
        /// </summary>
        private void LimitaCronologia()
        {
            while (listView1.Items.Count > MaxHistoryItems)
            {
                listView1.Items.RemoveAt(0);
            }
        }

        private void timer2_Tick( object sender,  System.EventArgs e)
        {

		}
		
        /// <summary>
        /// Clears the display only; the counter checkpoint stays, so later reads continue from it.
        /// </summary>
        private void btnPulisci_Click( object sender,  System.EventArgs e)
        {
            listView1.Items.Clear();
		}

		#region Designer

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        //NOTE: The following procedure is required by the Windows Form Designer
        //It can be modified using the Windows Form Designer.  
        //Do not modify it using the code editor.
        private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            this.listView1 = new System.Windows.Forms.ListView();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnPulisci = new System.Windows.Forms.Button();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.timer2 = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // listView1
            // 
            this.listView1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.listView1.HideSelection = false;
            this.listView1.Location = new System.Drawing.Point(12, 12);
            this.listView1.Name = "listView1";
            this.listView1.Size = new System.Drawing.Size(663, 354);
            this.listView1.TabIndex = 0;
            this.listView1.UseCompatibleStateImageBehavior = false;
            this.listView1.View = System.Windows.Forms.View.Details;
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCancel.BackColor = System.Drawing.SystemColors.Control;
            this.btnCancel.Cursor = System.Windows.Forms.Cursors.Default;
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.ForeColor = System.Drawing.SystemColors.ControlText;
            this.btnCancel.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btnCancel.Location = new System.Drawing.Point(585, 380);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.btnCancel.Size = new System.Drawing.Size(90, 25);
            this.btnCancel.TabIndex = 4;
            this.btnCancel.Text = "Annulla";
            this.btnCancel.UseVisualStyleBackColor = false;
            // 
            // btnOK
            // 
            this.btnOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnOK.BackColor = System.Drawing.SystemColors.Control;
            this.btnOK.Cursor = System.Windows.Forms.Cursors.Default;
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.ForeColor = System.Drawing.SystemColors.ControlText;
            this.btnOK.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btnOK.Location = new System.Drawing.Point(489, 380);
            this.btnOK.Name = "btnOK";
            this.btnOK.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.btnOK.Size = new System.Drawing.Size(90, 25);
            this.btnOK.TabIndex = 3;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = false;
            // 
            // btnPulisci
            // 
            this.btnPulisci.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnPulisci.Location = new System.Drawing.Point(12, 380);
            this.btnPulisci.Name = "btnPulisci";
            this.btnPulisci.Size = new System.Drawing.Size(90, 25);
            this.btnPulisci.TabIndex = 1;
            this.btnPulisci.Text = "Pulisci lista";
            this.btnPulisci.UseVisualStyleBackColor = true;
            this.btnPulisci.Click += new System.EventHandler(this.btnPulisci_Click);
            // 
            // timer1
            // 
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // timer2
            // 
            this.timer2.Tick += new System.EventHandler(this.timer2_Tick);
            // 
            // FFiledBusDiagn
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(687, 417);
            this.Controls.Add(this.btnPulisci);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.listView1);
            this.Name = "FFiledBusDiagn";
            this.Text = "Fieldbus Diagnosis";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FFiledBusDiagn_FormClosing);
            this.Load += new System.EventHandler(this.FFiledBusDiagn_Load);
            this.ResumeLayout(false);

        }
		
		
		#endregion
}
}
