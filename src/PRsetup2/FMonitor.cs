/*
 * The constructor hooks the monitor's events, gives it the port and creates the worker thread.
 * OnLoad starts the thread, and closing calls monitor.Close and waits up to three seconds.
 * Handlers read the monitor's state when an event fires and pass the UI work to the form's thread
 * through Invoca. The button requests a curve. NewPoints keeps the latest curve in ultimaCurva,
 * and FineCurva takes it, logs it, and lists its points only when it matches the phase and
 * repetition recorded at the request.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using PressRightLib;

namespace PRsetup2
{
    /// <summary>
    /// Monitor della pressa al lavoro: lavoro e fase correnti, una riga per evento, e lo scarico della
    /// curva della fase corrente. Il Worker di PressRightAtWorkV1 gira su un thread suo e i suoi eventi
    /// arrivano da lì; chiudere la finestra lo ferma.
    /// </summary>
    public class FMonitor : Form
    {
        private readonly PressRightAtWorkV1 monitor = new PressRightAtWorkV1();
        private readonly Thread worker;
        private readonly string porta;
        private Label lblStato, lblLavoro;
        private ListBox lstEventi, lstPunti;
        private Button btnScarica;
        /// <summary>
        /// connesso is used only by CambioConnessione. curvaRichiesta and the requested phase and
        /// repetition are written by ScaricaCurva and read inside FineCurva's queued action, both
        /// on the form's thread.
        /// </summary>
        private bool connesso, curvaRichiesta;
        private int faseRichiesta, ripRichiesta;
        /// <summary>
        /// NewPoints sets this and FineCurva clears it, so an EndCurve without new points reports
        /// no points instead of the previous curve.
        /// </summary>
        private PressRightAtWorkV1.InfoCurva ultimaCurva;

        public FMonitor(string porta)
        {
            this.porta = porta;
            lblStato = new Label { Name = "lblStato", AutoSize = true, Location = new Point(12, 12), Text = "Connecting to " + porta + "..." };
            lblLavoro = new Label { Name = "lblLavoro", AutoSize = true, Location = new Point(12, 36), Text = "Job: -" };
            btnScarica = new Button { Name = "btnScarica", Text = "Download curve", AutoSize = true, Location = new Point(12, 62) };
            lstEventi = new ListBox { Name = "lstEventi", IntegralHeight = false, Location = new Point(12, 100), Size = new Size(400, 370) };
            lstPunti = new ListBox { Name = "lstPunti", IntegralHeight = false, Location = new Point(424, 100), Size = new Size(330, 370) };
            btnScarica.Click += ScaricaCurva;
            Controls.AddRange(new Control[] { lblStato, lblLavoro, btnScarica, lstEventi, lstPunti });
            ClientSize = new Size(766, 482);
            Text = "Press monitor";

            monitor.ChangeConnectionStatus += CambioConnessione;
            monitor.ReadingConfigurationCompleted += () => Evento("Configuration read", false);
            monitor.ReadingJobCompleted += () => Evento("Job read", true);
            monitor.NewConfiguration += () => Evento("New configuration", false);
            monitor.NewJob += () => Evento("New job", false);
            monitor.NewCode += () => Evento("New part code", false);
            monitor.SyncRequest += () => Evento("Sync request", false);
            monitor.NewCurve += () => Evento("New curve", false);
            // CurrentPhase already counts from 1 (MostraLavoro subtracts 1 to index Phases), while
            // the repetition counts from 0, so repetition 0 is shown as 1.
            monitor.ChangePhase += () => Evento(string.Format("Phase {0}, repetition {1}", monitor.CurrentPhase, monitor.CurrentRepetition + 1), true);
            monitor.PieceCompleted += () => Evento("Piece completed", false);
            monitor.NewPoints += curva => ultimaCurva = curva;
            monitor.EndCurve += FineCurva;
            // The thread is only created here and started in OnLoad, once the handle exists, so
            // Invoca does not drop the first events.
            monitor.SetupCommPort(porta);
            // As a background thread the worker does not keep the process alive if it is still
            // running after the Join timeout.
            worker = new Thread(monitor.Worker) { IsBackground = true, Name = "PressRightAtWork" };
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            worker.Start();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Join gives the worker up to 3000 ms after Close, and the form then goes on closing
            // whether it has ended or not.
            monitor.Close();
            worker.Join(3000);
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Runs on the form's thread; events that come while the form closes are dropped.
        /// </summary>
        private void Invoca(Action azione)
        {
            // BeginInvoke needs a window handle and cannot run on a disposed form, so an action in
            // either case is dropped.
            if (IsHandleCreated && !IsDisposed)
                BeginInvoke(azione);
        }

        private void Evento(string testo, bool aggiornaLavoro)
        {
            // The text is built when the event fires, so CurrentPhase in it is read at that
            // moment, while MostraLavoro reads the monitor later on the form's thread.
            Invoca(() =>
            {
                Scrivi(testo);
                if (aggiornaLavoro)
                    MostraLavoro();
            });
        }

        private void Scrivi(string testo)
        {
            lstEventi.Items.Add(DateTime.Now.ToString("HH:mm:ss  ") + testo);
            // Scrolls so the newest line stays in view.
            lstEventi.TopIndex = lstEventi.Items.Count - 1;
        }

        /// <summary>
        /// Only a change between connected and not is shown, since a link that does not answer is
        /// retried at once, again and again.
        /// </summary>
        private void CambioConnessione()
        {
            bool c = monitor.Connected;
            // Events that repeat the same state are ignored. Keeping c in a local makes the queued
            // text match the state just compared, even if Connected changes before it runs.
            if (c == connesso)
                return;
            connesso = c;
            Invoca(() =>
            {
                lblStato.Text = c ? "Connected to " + porta : "Disconnected: the instrument at " + porta + " does not answer";
                Scrivi(c ? "Connected" : "Connection lost");
            });
        }

        private void MostraLavoro()
        {
            // Until a job is read the label keeps its last text.
            if (!monitor.JobIsValid)
                return;
            var job = monitor.Job;
            int fasi = 0;
            // Only enabled phases among the first eight are counted, and never more than Phases
            // holds.
            for (int i = 0; i < job.Phases.Length && i < 8; i++)
                if (job.PhaseEnabled(i)) fasi++;
            string testo = string.Format("Job: {0}, {1} phases", job.Name, fasi);
            // CurrentPhase 0 gives -1 and skips the phase detail. For example, CurrentPhase 3
            // shows Phases[2] as "Phase 3".
            int fase = monitor.CurrentPhase - 1;
            if (fase >= 0 && fase < job.Phases.Length)
            {
                var dati = job.Phases[fase];
                testo += string.Format("    Phase {0}, repetition {1} of {2}, target force {3} daN", fase + 1, monitor.CurrentRepetition + 1,
                    job.PhaseRepetitionCount(fase), dati.TargetForce.ToString("F" + dati.configForze.decimals));
            }
            lblLavoro.Text = testo;
        }

        private void ScaricaCurva(object sender, EventArgs e)
        {
            if (!monitor.JobIsValid || monitor.CurrentPhase < 1)
            {
                Scrivi("No job read yet");
                return;
            }
            // Phase and repetition are stored before DownloadCurve, so FineCurva can tell the
            // requested curve from others that end meanwhile.
            curvaRichiesta = true;
            faseRichiesta = monitor.CurrentPhase - 1;
            ripRichiesta = monitor.CurrentRepetition;
            monitor.DownloadCurve();
            Scrivi(string.Format("Curve of phase {0}, repetition {1} requested", faseRichiesta + 1, ripRichiesta + 1));
        }

        private void FineCurva(bool valida)
        {
            // Taken and cleared on the event's side, so the queued action works on its own
            // reference and a later NewPoints cannot swap it.
            var curva = ultimaCurva;
            ultimaCurva = null;
            // The count is read now, before queuing, while it still belongs to this curve.
            int ricevuti = monitor.PointsRecived();
            Invoca(() =>
            {
                if (curva == null)
                    Scrivi("Curve: no points" + (valida ? "" : " (download failed)"));
                else
                    Scrivi(string.Format("Curve of phase {0}, repetition {1}: {2} points{3}", curva.phase + 1, curva.repetition + 1, ricevuti, valida ? "" : " (incomplete)"));
                // A pending request is closed by the matching curve or by a download with no
                // points. Any other curve is only logged, and the request stays open.
                if (curvaRichiesta && (curva == null || (curva.phase == faseRichiesta && curva.repetition == ripRichiesta)))
                {
                    curvaRichiesta = false;
                    MostraPunti(curva);
                }
            });
        }

        private void MostraPunti(PressRightAtWorkV1.InfoCurva curva)
        {
            lstPunti.Items.Clear();
            if (curva == null)
            {
                lstPunti.Items.Add("(no points)");
                return;
            }
            // Each axis keeps its own decimals; for example, configX.decimals 2 gives "F2".
            string fx = "F" + curva.configX.decimals, fy = "F" + curva.configY.decimals;
            lstPunti.Items.Add(string.Format("Phase {0}, repetition {1}: {2} points", curva.phase + 1, curva.repetition + 1, curva.size));
            lstPunti.Items.Add("Start position " + curva.contactPosition.ToString(fx) + " mm");
            // One line per point, curva.size in all, numbered from 1 after the header and
            // start-position lines.
            for (int i = 0; i < curva.size; i++)
                lstPunti.Items.Add(string.Format("{0,4}   {1,9} mm   {2,9} daN", i + 1, curva.X(i, 0).ToString(fx), curva.Y(i, 0).ToString(fy)));
        }
    }
}
