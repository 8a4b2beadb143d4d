/*
 * Asks for a press profile in a small modal form built in code, asks again through a warning, then
 * hands the profile to FormatCpuMemoryAsync through AggiornaFirmware, which closes the connection
 * and shows the progress. ScegliProfilo starts from a new PressRightProfile, so the lists and the
 * name box open on that profile's own values. Only on OK are the choices applied with
 * CambiaProfilo and the trimmed name stored.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PRsetup2
{
    /// <summary>
    /// "Format CPU memory...": la memoria della CPU, sulla porta scelta, riscritta con la
    /// configurazione di un profilo di pressa (cilindro, macchina, nome), nella finestra di
    /// avanzamento degli aggiornamenti.
    /// </summary>
    public partial class Setup
    {
        private async void FormattaMemoriaCpu(object sender, EventArgs e)
        {
            PressRightProfile profilo = ScegliProfilo();
            // Cancel in either the profile form or the warning stops here; the port named in the
            // warning is the setting as read at this moment.
            if (profilo != null && MessageBox.Show(this, "The whole configuration in the CPU memory of the instrument on " + Properties.Settings.Default.CommPort +
                " is replaced by the profile " + profilo.TipoElettroPressa + " / " + profilo.TipoMacchina + ", and the users list by ADMIN alone. Format?",
                Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK)
                await FormattaCpu(profilo);
        }

        internal Task<bool> FormattaCpu(PressRightProfile profilo)
        {
            // The result is the outcome of the update, as shown in its progress window.
            return AggiornaFirmware("Format CPU memory", (updater, porta, status, progress, token) => updater.FormatCpuMemoryAsync(porta, profilo, status, progress, token));
        }

        /// <summary>
        /// Il modulo più semplice: una lista per scelta, una casella per il nome; null se annullato.
        /// </summary>
        private PressRightProfile ScegliProfilo()
        {
            var profilo = new PressRightProfile();
            ComboBox cilindro = Lista(profilo.TipoElettroPressa), macchina = Lista(profilo.TipoMacchina);
            var nome = new TextBox { Text = profilo.NomeStrumento };
            Control[] caselle = { cilindro, macchina, nome };
            string[] nomi = { "Cylinder", "Machine preset", "Instrument name" };
            // The height grows by 30 pixels per field plus room for the buttons: with 3 fields it
            // is 50 + 90 = 140.
            using (var modulo = new Form { Text = "Format CPU memory", FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(390, 50 + caselle.Length * 30) })
            {
                // Labels and boxes are placed in rows 30 pixels apart, with each box 3 pixels
                // above its label's top so the two line up.
                for (int i = 0; i < caselle.Length; i++)
                {
                    modulo.Controls.Add(new Label { Text = nomi[i], Location = new Point(12, 15 + i * 30), AutoSize = true });
                    caselle[i].Location = new Point(120, 12 + i * 30);
                    caselle[i].Width = 258;
                    modulo.Controls.Add(caselle[i]);
                }
                var formatta = new Button { Text = "Format", DialogResult = DialogResult.OK, Location = new Point(214, 15 + caselle.Length * 30) };
                var annulla = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(300, 15 + caselle.Length * 30) };
                modulo.Controls.AddRange(new Control[] { formatta, annulla });
                modulo.AcceptButton = formatta;
                modulo.CancelButton = annulla;
                // Enter and Esc map to Format and Cancel through AcceptButton and CancelButton.
                // Any result but OK, including closing the window, gives null.
                if (modulo.ShowDialog(this) != DialogResult.OK)
                    return null;
            }
            // DropDownList allows only the listed enum values, so each cast matches the type of
            // the values Lista put in its list.
            profilo.CambiaProfilo((PressRightProfile.CylinderType)cilindro.SelectedItem, (PressRightProfile.PresetType)macchina.SelectedItem);
            profilo.NomeStrumento = nome.Text.Trim();
            return profilo;
        }

        /// <summary>
        /// Una lista dei valori dell'enum, con valore scelto.
        /// </summary>
        private static ComboBox Lista(Enum valore)
        {
            var lista = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            // Enum.GetValues gives the boxed members of the value's runtime enum type, so the
            // boxed value assigned to SelectedItem is found among them by Equals.
            lista.Items.AddRange(Enum.GetValues(valore.GetType()).Cast<object>().ToArray());
            lista.SelectedItem = valore;
            return lista;
        }
    }
}
