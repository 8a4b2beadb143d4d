/*
 * Two menu jobs on the cylinder chip, both on Settings.CommPort after closing the main connection.
 * The firmware job sends a file through CylChipInterop and follows its StartTransfer,
 * UpdateTransfer and EndTransfer events in a small modeless window. The read job opens its own
 * CylChip link, reads release and temperature, and closes the link before showing the result.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PRsetup;

namespace PRsetup2
{
    /// <summary>
    /// The cylinder chip: its firmware update (CylChipInterop) and its readings (CylChip). Both open
    /// the port on their own, so an open connection is closed first.
    /// </summary>
    public partial class Setup
    {
        private void AggiornaFirmwareChip(object sender, EventArgs e)
        {
            string file = ApriFile("Cylinder chip firmware", "Chip firmware (*.txt)|*.txt|All files|*.*");
            if (file == null)
                return;
            // After this Strumento is null, so the maintenance jobs need a new "Connect".
            Disconnetti(sender, e);
            var interop = new CylChipInterop(new CylChip());
            using (var finestra = new Form { Text = "Cylinder chip firmware update", ClientSize = new Size(360, 70), FormBorderStyle = FormBorderStyle.FixedDialog, ControlBox = false, StartPosition = FormStartPosition.CenterParent })
            {
                var stato = new Label { Location = new Point(12, 9), AutoSize = true, Text = file };
                var barra = new ProgressBar { Location = new Point(12, 32), Size = new Size(336, 23) };
                finestra.Controls.AddRange(new Control[] { stato, barra });
                // A size of 0 becomes a Maximum of 1, so the bar always has a range and Value 0
                // fits in it.
                interop.StartTransfer += size => { barra.Maximum = Math.Max(size, 1); barra.Value = 0; };
                interop.UpdateTransfer += (int trasferiti, ref bool annulla) =>
                {
                    // Setting Value above Maximum would throw, so the count is clamped, for
                    // example 120 transferred of 100 shows 100. The bar is redrawn only when the
                    // value changes, and annulla is left as it is.
                    int valore = Math.Min(trasferiti, barra.Maximum);
                    if (valore != barra.Value)
                    {
                        barra.Value = valore;
                        barra.Refresh();
                    }
                };
                interop.EndTransfer += eseguito => { stato.Text = eseguito ? "Update completed" : "Update failed"; stato.Refresh(); };
                // The call below runs on the UI thread, so the window and the main form are
                // painted by hand before it starts.
                finestra.Show(this);
                Refresh();
                finestra.Refresh();
                Cursor = Cursors.WaitCursor;
                interop.ScriviFirmwareCPU(Properties.Settings.Default.CommPort ?? "", file);
                Cursor = Cursors.Default;
            }
        }

        private void LeggiChip(object sender, EventArgs e)
        {
            Disconnetti(sender, e);
            string porta = Properties.Settings.Default.CommPort ?? "";
            var chip = new CylChip();
            Cursor = Cursors.WaitCursor;
            // && stops at the first failure: a port that does not open skips ReadRelease, and the
            // temperature is read only when both succeeded.
            bool ok = chip.ApriComunicazione(porta) && chip.ReadRelease();
            float temperatura = 0;
            // temperatura stays 0 when it is not read; it is shown only when letta is true.
            bool letta = ok && chip.ReadTemperature(out temperatura);
            // The link is closed before any message box, so the port is free while the result is
            // shown.
            chip.ChiudiComunicazione();
            Cursor = Cursors.Default;
            if (!ok)
            {
                MessageBox.Show(this, "No instrument answers on " + porta + ".", Text);
                return;
            }
            MessageBox.Show(this, "Cylinder chip release " + chip.CylChipRelease + ", protocol " + chip.CylChipProtocol + Environment.NewLine +
                "Temperature: " + (letta ? temperatura.ToString("0.0") + " °C" : "not read (" + chip.Error + ")"), "Cylinder chip");
        }
    }
}
