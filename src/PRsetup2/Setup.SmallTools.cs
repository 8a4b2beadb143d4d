/*
 * Holds the file-based tools of the Tools menu and the shared open and save dialogs. The Config is
 * loaded once when the form is constructed. ApriFile and the header tool push each opened file to
 * the front of its RecentFiles, and the Config is saved in OnFormClosed. Each tool chains dialogs
 * that stop on a cancel, then runs its library call and shows any exception as a message box.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Microsoft.VisualBasic;

[assembly: InternalsVisibleTo("PRsetup2.Tests")]

namespace PRsetup2
{
    /// <summary>
    /// The small tools of the "Tools" menu: lubrication interval, font merge, Cyrillic font list,
    /// job and curve file headers. The shared settings file is loaded when the window is made and
    /// saved when it closes; the files the tools open are its recent files.
    /// </summary>
    public partial class Setup
    {
        /// <summary>
        /// A field initialiser runs before the constructor body, so the settings are loaded before
        /// InitializeComponent.
        /// </summary>
        private readonly Config impostazioni = Config.Load();

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Saving on close keeps the recent-file list across runs.
            impostazioni.Save();
            base.OnFormClosed(e);
        }

        private void CalcolaLubrificazione(object sender, EventArgs e)
        {
            string rpm = Interaction.InputBox("Speed (rpm):", Text, "1000");
            // InputBox gives an empty string on Cancel, which ends the job here.
            if (string.IsNullOrWhiteSpace(rpm))
                return;
            string diametro = Interaction.InputBox("Diameter (10, 20 ... 90):", Text, "50");
            if (string.IsNullOrWhiteSpace(diametro))
                return;
            try
            {
                // Text that is not numeric (parsed with the current culture) throws and is shown
                // through the catch below.
                double ore = LubricationHelper.CalcolaOreLubrificazione(double.Parse(rpm), int.Parse(diametro));
                MessageBox.Show(this, string.Format("Lubrication interval: {0:0.0} hours", ore), Text);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Text);
            }
        }

        private void UnisciFontC(object sender, EventArgs e)
        {
            string latino = ApriFile("Latin C font file", "C files|*.c|All files|*.*");
            string cirillico = latino == null ? null : ApriFile("Cyrillic C font file", "C files|*.c|All files|*.*");
            if (cirillico == null)
                return;
            try
            {
                string[] linee = new FontFuse(latino, cirillico).UnisciFont();
                // The save location is asked only after the merge succeeded, so a bad input file
                // fails before any output is chosen.
                string fuso = SalvaFile("Save the merged font", "C files|*.c|All files|*.*");
                if (fuso != null)
                    File.WriteAllLines(fuso, linee);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Text);
            }
        }

        private void CreaListaFontCirillici(object sender, EventArgs e)
        {
            string latini = ApriFile("Latin font list", "XML files|*.xml|All files|*.*");
            string cirillici = latini == null ? null : SalvaFile("Save the Cyrillic font list", "XML files|*.xml|All files|*.*");
            if (cirillici == null)
                return;
            try
            {
                new FontListGenerator().CreaXmlPerCirillici(latini, cirillici);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Text);
            }
        }

        /// <summary>
        /// The file type chosen in the dialog says which header to read.
        /// </summary>
        private void MostraIntestazioneFile(object sender, EventArgs e)
        {
            // Both filters match *.*, so the only thing the choice sets is FilterIndex, which
            // picks the parser.
            using (var apri = new OpenFileDialog { Title = "Job or curve file", Filter = "Job file|*.*|Curve file|*.*" })
            {
                if (apri.ShowDialog(this) != DialogResult.OK)
                    return;
                // The file goes into the recent list before it is read, so even an unreadable file
                // is listed.
                AggiungiRecente(apri.FileName);
                try
                {
                    byte[] buffer = File.ReadAllBytes(apri.FileName);
                    string testo;
                    // FilterIndex is 1-based, so 2 is "Curve file"; any other index is read as a
                    // job header.
                    if (apri.FilterIndex == 2)
                    {
                        var curva = new PressRightLib.CurveBinaryFileInfo(buffer, 0);
                        // The mask prints as hex, e.g. 5 shows "0x5"; a null basicInfo leaves the
                        // Phases field empty, because string.Format writes null as nothing.
                        testo = string.Format("Curve file header\nSize: {0}\nDevice name: {1}\nJob name: {2}\nSerial number: {3}\nPhases measured: {4}\nEnabled phases mask: 0x{5:X}\nPhases: {6}",
                            curva.Size, curva.DeviceName, curva.JobName, curva.Serialnumber, curva.FaseSingola, curva.maskFasiAbilitate, curva.basicInfo?.MaxNumOfPhases);
                    }
                    else
                    {
                        var lavoro = new BeldeBex.JobBinaryFileInfo(buffer, 0);
                        testo = string.Format("Job file header\nSize: {0}\nDevice name: {1}\nDate: {2}\nProtocol: {3}\nExtensions: {4}\nPhases: {5}",
                            lavoro.Size, lavoro.DeviceName, lavoro.FileDate, lavoro.basicInfo?.Protocol, lavoro.basicInfo?.Extensions, lavoro.basicInfo?.MaxNumOfPhases);
                    }
                    MessageBox.Show(this, testo, Text);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, Text);
                }
            }
        }

        /// <summary>
        /// Returns null on cancel, which the callers use to stop their dialog chains.
        /// </summary>
        private string ApriFile(string titolo, string filtro)
        {
            using (var apri = new OpenFileDialog { Title = titolo, Filter = filtro })
            {
                if (apri.ShowDialog(this) != DialogResult.OK)
                    return null;
                AggiungiRecente(apri.FileName);
                return apri.FileName;
            }
        }

        private string SalvaFile(string titolo, string filtro)
        {
            // Unlike ApriFile, saved paths are not added to the recent files.
            using (var salva = new SaveFileDialog { Title = titolo, Filter = filtro })
                return salva.ShowDialog(this) == DialogResult.OK ? salva.FileName : null;
        }

        private void AggiungiRecente(string file)
        {
            // Removing before inserting at 0 keeps one entry per path, most recent first; e.g.
            // opening b with [a, b, c] gives [b, a, c].
            impostazioni.RecentFiles.Remove(file);
            impostazioni.RecentFiles.Insert(0, file);
        }
    }
}
