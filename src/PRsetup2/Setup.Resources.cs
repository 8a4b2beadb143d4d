/*
 * Drives the resource jobs through a chain of file and language dialogs. Each dialog is shown only
 * if the previous one returned a value, so cancelling any of them ends the job without a message.
 * The pack, normalise and icon tools work only on files. The two instrument writes use the port
 * stored in the settings and report their outcome in a message box. ScegliLingue builds the shared
 * language dialog at run time and returns four EnumLang values taken from combo indexes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using PressRight;
using EnumLang = PressRight.Tools.EnumLang;

namespace PRsetup2
{
    /// <summary>
    /// The instrument's UI resources (texts and icons): the file tools of the "Tools" menu and the
    /// writes of the "Instrument" menu.
    /// </summary>
    public partial class Setup
    {
        private void CreaPackRisorse(object sender, EventArgs e)
        {
            string testi = ApriFile("Resource texts", "Texts (*.csv;*.txt)|*.csv;*.txt|All files|*.*");
            // The icon list is asked for only when a texts file was chosen, so the single null
            // check below covers both cancels.
            string icone = testi == null ? null : ApriFile("Icon list", "Icon list (*.txt)|*.txt|All files|*.*");
            if (icone == null) return;
            var ep = new CheckBox { Text = "EP instrument", Checked = true, AutoSize = true };
            // The release number is an integer from 0 to 10000 and starts at 220.
            var release = new NumericUpDown { Maximum = 10000, Value = 220 };
            EnumLang[] lingue = ScegliLingue("Resource pack", ep, new Label { Text = "Release:", AutoSize = true }, release);
            string pack = lingue == null ? null : SalvaFile("Resource pack", "Resource pack (*.bin)|*.bin|All files|*.*");
            if (pack == null) return;
            try
            {
                // UNKNOW marks an unused slot and is dropped, so the pack gets only the chosen
                // languages; e.g. L1 and L2 set with L3 and L4 left at UNKNOW give a two-language
                // array.
                new RisorseUiPack(ep.Checked, (int)release.Value, lingue.Where(l => l != EnumLang.UNKNOW).ToArray()).CreaPack(testi, icone, pack);
                MessageBox.Show(this, "Resource pack written: " + pack, Text);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Text);
            }
        }

        private void SistemaTesti(object sender, EventArgs e)
        {
            string testi = ApriFile("Resource text file to normalise", "Texts (*.csv;*.txt)|*.csv;*.txt|All files|*.*");
            if (testi == null) return;
            try
            {
                Tools.SistemaFileRisorse(testi);
                MessageBox.Show(this, "Text file normalised: " + testi, Text);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Text);
            }
        }

        private void ConvertiIconeCartella(object sender, EventArgs e)
        {
            string sorgente;
            using (var cartella = new FileFolderDialog())
            {
                cartella.Dialog.Title = "Folder of the 38 icon bitmaps";
                if (cartella.ShowDialog(this) != DialogResult.OK) return;
                sorgente = cartella.SelectedPath;
            }
            string lista = SalvaFile("Icon list (the icons are written beside it)", "Icon list (*.txt)|*.txt|All files|*.*");
            if (lista == null) return;
            try
            {
                // The converted icons are written into the folder of the chosen list file, and the
                // list takes that file's name.
                Tools.ConvertiIcone(sorgente, Path.GetDirectoryName(lista), Path.GetFileName(lista));
                MessageBox.Show(this, "Icons converted, list: " + lista, Text);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Text);
            }
        }

        /// <summary>
        /// Builds the four-language image and saves it, then, if asked, writes the configuration
        /// block with it to the instrument.
        /// </summary>
        private async void ScriviImmagineRisorse(object sender, EventArgs e)
        {
            string porta = Properties.Settings.Default.CommPort ?? "";
            string testi = ApriFile("Resource texts", "Texts (*.csv;*.txt)|*.csv;*.txt|All files|*.*");
            string icone = testi == null ? null : ApriFile("Icon list", "Icon list (*.txt)|*.txt|All files|*.*");
            EnumLang[] l = icone == null ? null : ScegliLingue("Four-language resource image");
            string immagine = l == null ? null : SalvaFile("Resource image", "Image (*.bin)|*.bin|All files|*.*");
            // This one null check covers cancelling any of the four dialogs above.
            if (immagine == null) return;
            var strumento = new PressRightTools();
            // The link is opened before any file work, so a missing instrument stops the job
            // before the image is built.
            if (!strumento.ApriComunicazioneConNome(porta))
            {
                MessageBox.Show(this, "No communication with the instrument on " + porta + ".", Text);
                return;
            }
            try
            {
                // ScegliLingue always returns four entries, so l[0] to l[3] are the image's four
                // language slots.
                Tools.ErrorType esito = await Tools.WriteResourcesAsync(testi, icone, strumento, l[0], l[1], l[2], l[3], immagine);
                // The configuration is written only after an error-free image and a Yes, and its
                // result then replaces esito.
                if (esito == Tools.ErrorType.NoError && MessageBox.Show(this, "Image written: " + immagine + "\nWrite the configuration to the instrument?", Text, MessageBoxButtons.YesNo) == DialogResult.Yes)
                    esito = await Tools.WriteConfigurazione(strumento);
                // Tools.Error and Tools.IndexError are static state left by the last write; they
                // are appended only when Error is not NoError.
                MessageBox.Show(this, "Result: " + esito + (Tools.Error == Tools.ErrorType.NoError ? "" : " (" + Tools.Error + ", text " + Tools.IndexError + ")"), Text);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Text);
            }
            finally
            {
                // The link is closed whatever the outcome, including when an exception was shown.
                strumento.ChiudiComunicazione();
            }
        }

        private async void ScriviRisorseStrumento(object sender, EventArgs e)
        {
            string porta = Properties.Settings.Default.CommPort ?? "";
            string testi = ApriFile("Resource texts", "Texts (*.csv;*.txt)|*.csv;*.txt|All files|*.*");
            string icone = testi == null ? null : ApriFile("Icon list", "Icon list (*.txt)|*.txt|All files|*.*");
            if (icone == null) return;
            var bridge = new CheckBox { Text = "Texts to the bridge", AutoSize = true };
            var display = new CheckBox { Text = "Icons to the display", Checked = true, AutoSize = true };
            EnumLang[] l = ScegliLingue("Write texts and icons", bridge, display);
            if (l == null) return;
            var strumento = new PressRightTools();
            // The progress callbacks overwrite the window title, so the original is kept here and
            // restored after the write.
            string titolo = Text;
            bool ok = false;
            try
            {
                // Step names and percentages go into the title, e.g. 42.7 shows "title - 42 %".
                // Progress<T> created here posts its callbacks to the UI thread's context.
                ok = await new Tools().WriteResourcesAsync2(porta, strumento, testi, icone, l[0], l[1], l[2], l[3], bridge.Checked, display.Checked,
                    new StepReporter<Info>(i => Text = titolo + " - " + i), new Progress<float>(v => Text = titolo + " - " + (int)v + " %"), CancellationToken.None);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, titolo);
            }
            Text = titolo;
            // ok stays false after an exception, so this second message with strumento.Error also
            // follows the exception text.
            MessageBox.Show(this, ok ? "Texts and icons written." : "Writing failed (" + strumento.Error + ").", Text);
        }

        /// <summary>
        /// The languages L1..L4 (UNKNOW: none), with the job's own options below them; null when
        /// cancelled.
        /// </summary>
        private EnumLang[] ScegliLingue(string titolo, params Control[] opzioni)
        {
            using (var dialogo = new Form { Text = titolo, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
                                            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, StartPosition = FormStartPosition.CenterParent })
            {
                var pannello = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Dock = DockStyle.Fill };
                var lingue = new ComboBox[4];
                for (int i = 0; i < lingue.Length; i++)
                {
                    pannello.Controls.Add(new Label { Text = "Language " + (i + 1) + ":", AutoSize = true });
                    lingue[i] = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                    lingue[i].Items.AddRange(Enum.GetNames(typeof(EnumLang)));
                    // Slots 1 and 2 default to the first two enum names and slots 3 and 4 to
                    // UNKNOW. This index-as-value use, like the cast on return, relies on the enum
                    // values matching their GetNames positions.
                    lingue[i].SelectedIndex = i < 2 ? i : (int)EnumLang.UNKNOW;
                    pannello.Controls.Add(lingue[i]);
                }
                // The callers keep references to these option controls and read their state after
                // this method returns.
                pannello.Controls.AddRange(opzioni);
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
                var annulla = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
                pannello.Controls.AddRange(new Control[] { ok, annulla });
                dialogo.AcceptButton = ok;
                dialogo.CancelButton = annulla;
                dialogo.Controls.Add(pannello);
                if (dialogo.ShowDialog(this) != DialogResult.OK) return null;
                // Each combo's selected index is cast straight back to EnumLang.
                return lingue.Select(c => (EnumLang)c.SelectedIndex).ToArray();
            }
        }
    }
}
