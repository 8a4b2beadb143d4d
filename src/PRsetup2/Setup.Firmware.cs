using System;
using System.Threading;
using System.Threading.Tasks;

namespace PRsetup2
{
    /// <summary>
    /// Gli aggiornamenti firmware del menu "Instrument", sulla porta scelta, ciascuno nella sua
    /// finestra di avanzamento (FAggiornamento): la CPU (bootloader a 8 bit), il bridge e il display
    /// (bootloader a 32 bit, CBootloader32).
    /// </summary>
    public partial class Setup
    {
        private async void AggiornaFirmwareCpu(object sender, EventArgs e)
        {
            string file = ApriFile("CPU firmware", "CPU firmware (*.txt)|*.txt|All files|*.*");
            if (file != null) await AggiornaCpu(file);
        }

        internal Task<bool> AggiornaCpu(string file)
        {
            return AggiornaFirmware("CPU firmware update", (updater, porta, status, progress, token) => updater.UpdateCpuFirmwareAsync(porta, file, status, progress, token));
        }

        private async void AggiornaFirmwareBridge(object sender, EventArgs e)
        {
            string file = ApriFile("Bridge firmware", "Intel HEX (*.hex)|*.hex|All files|*.*");
            if (file != null) await AggiornaBridge(file);
        }

        internal Task<bool> AggiornaBridge(string file)
        {
            return AggiornaFirmware("Bridge firmware update", (updater, porta, status, progress, token) => updater.BridgeFirmwareUpdateAsync(porta, file, new CBootloader32(), status, progress, token));
        }

        private async void AggiornaFirmwareDisplay(object sender, EventArgs e)
        {
            string file = ApriFile("Display firmware", "Intel HEX (*.hex)|*.hex|All files|*.*");
            if (file != null) await AggiornaDisplay(file);
        }

        internal Task<bool> AggiornaDisplay(string file)
        {
            return AggiornaFirmware("Display firmware update", (updater, porta, status, progress, token) => updater.VgaFirmwareUpdateAsync(porta, file, new CBootloader32(), status, progress, token));
        }

        /// <summary>
        /// Runs one update of PressRightUpdater on Settings.CommPort and shows it: its steps, its
        /// NewStatus and UpdateProgress events and its progress. The instrument restarts, so a
        /// connection held by "Connect" is closed first.
        /// </summary>
        private async Task<bool> AggiornaFirmware(string titolo, Func<PressRightUpdater, string, IStepReporter<Info>, IProgress<float>, CancellationToken, Task<bool>> aggiorna)
        {
            Disconnetti(this, EventArgs.Empty);
            var finestra = new FAggiornamento(titolo);
            finestra.Show(this);
            var updater = new PressRightUpdater();
            updater.NewStatus += (s, a) => finestra.Evento(a.Section + ": " + a.Info);
            updater.UpdateProgress += (s, a) => finestra.Evento(a.Section + ": " + a.Actual + " of " + a.Total);
            // Made here, on the UI thread, so that their reports reach the window.
            var status = new StepReporter<Info>(finestra.Stato);
            var lavoro = new WeightedJobProgress<Info>(finestra.Avanzamento);
            var passo = lavoro.BeginStep(1);
            bool ok = false;
            try
            {
                ok = await aggiorna(updater, Properties.Settings.Default.CommPort ?? "", status, passo, finestra.Annullamento.Token);
            }
            catch (Exception ex)
            {
                finestra.Evento(ex.Message);
            }
            if (!ok && updater.Error != PressRight.Tools.ErrorType.NoError) finestra.Evento("Error: " + updater.Error);
            if (ok) passo.Complete();
            finestra.Fine(ok);
            return ok;
        }
    }
}
