using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace PRsetup2
{
    /// <summary>
    /// Finestra di avanzamento di un aggiornamento firmware: la barra, lo stato (il passo e l'ultimo
    /// evento dell'updater) e Cancel, che diventa Close a lavoro finito.
    /// </summary>
    internal class FAggiornamento : Form
    {
        private readonly UCProgressBar barra = new UCProgressBar { Name = "barra", Location = new Point(12, 12), Size = new Size(400, 26) };
        private readonly Label lblStato = new Label { Name = "lblStato", Location = new Point(12, 48), Size = new Size(400, 40) };
        private readonly Button btnAnnulla = new Button { Name = "btnAnnulla", Text = "Cancel", Location = new Point(337, 96) };
        private string passo = "", evento = "";
        private bool inCorso = true;

        internal readonly CancellationTokenSource Annullamento = new CancellationTokenSource();

        public FAggiornamento(string titolo)
        {
            Text = titolo;
            ClientSize = new Size(424, 131);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            Controls.AddRange(new Control[] { barra, lblStato, btnAnnulla });
            btnAnnulla.Click += (s, e) => Close();
            // Mentre l'aggiornamento è in corso la finestra resta aperta: chiuderla lo annulla.
            FormClosing += (s, e) =>
            {
                e.Cancel = inCorso;
                if (inCorso) Annullamento.Cancel();
            };
        }

        internal void Stato(Info info)
        {
            passo = info.ToString();
            Mostra();
        }

        /// <summary>
        /// Thread-safe: the updater's events come from its own thread.
        /// </summary>
        internal void Evento(string testo)
        {
            BeginInvoke((Action)(() => { evento = testo; Mostra(); }));
        }

        internal void Avanzamento(float percento)
        {
            barra.Value = (int)percento;
        }

        /// <summary>
        /// Queued, so that it comes after the reports the update posted before it ended.
        /// </summary>
        internal void Fine(bool ok)
        {
            BeginInvoke((Action)(() =>
            {
                inCorso = false;
                passo = ok ? "Update completed." : "Update failed.";
                btnAnnulla.Text = "Close";
                Mostra();
            }));
        }

        private void Mostra()
        {
            lblStato.Text = passo + Environment.NewLine + evento;
            // Painted at once: the bar's many reports would hold back a queued repaint.
            lblStato.Update();
        }
    }
}
