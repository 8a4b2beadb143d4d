/*
 * Builds the Maintenance menu and runs its jobs through two wrappers. SuStrumento hands the held
 * connection to jobs that use PressRightInterop. SuPortaLibera closes that connection, passes the
 * port name to jobs that open their own link (PressRightFieldBus, or PressRightVB through
 * ConDriverVB), and reconnects afterwards. Most jobs go through LeggiModificaScrivi, which reads
 * values as strings, lets them be edited in the form from ModificaValori, writes them with a
 * callback for that job and reads them again to show the result. Exceptions, including parse
 * errors on typed text, end up as message boxes.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using PressRight;
using PRsetup;

namespace PRsetup2
{
    /// <summary>
    /// Manutenzione dello strumento aperto con "Connect": orologio, touch screen, chip del cilindro,
    /// utenti, reset, display e bridge, mappa fieldbus, i valori del driver VB e i registri del servo.
    /// </summary>
    public partial class Setup
    {
        /// <summary>
        /// Each item calls its wrapper inside a lambda, so Strumento is checked when the item is
        /// clicked, not when the menu is built.
        /// </summary>
        private ToolStripMenuItem MenuManutenzione()
        {
            var manutenzione = new ToolStripMenuItem("Maintenance");
            manutenzione.DropDownItems.Add("Set instrument clock", null, (s, e) => SuStrumento(SincronizzaOrologio));
            manutenzione.DropDownItems.Add("Touch screen calibration...", null, (s, e) => SuStrumento(CalibraTouchScreen));
            manutenzione.DropDownItems.Add("Touch screen test...", null, (s, e) => SuStrumento(TestTouchScreen));
            manutenzione.DropDownItems.Add("Cylinder chip setup...", null, (s, e) => SuStrumento(ImpostaChipCilindro));
            manutenzione.DropDownItems.Add("Initialize users list...", null, (s, e) => SuStrumento(InizializzaUtenti));
            manutenzione.DropDownItems.Add("Reset CPU...", null, (s, e) => SuStrumento(ResettaCpu));
            manutenzione.DropDownItems.Add("Display and bridge information...", null, (s, e) => SuStrumento(InformazioniDisplayBridge));
            manutenzione.DropDownItems.Add("Fieldbus virtual map...", null, (s, e) => SuPortaLibera(MappaFieldBus));
            // ConDriverVB makes, opens and disconnects a driver instance around each run of these
            // two jobs.
            manutenzione.DropDownItems.Add("Tuning values and counters (old driver)...", null, (s, e) => SuPortaLibera(p => ConDriverVB(p, ValoriTaratura)));
            manutenzione.DropDownItems.Add("Servo driver register...", null, (s, e) => SuPortaLibera(p => ConDriverVB(p, RegistroServo)));
            return manutenzione;
        }

        /// <summary>
        /// Runs a job on the open connection; its exceptions are shown.
        /// </summary>
        private void SuStrumento(Action<PressRightInterop> lavoro)
        {
            // A job is refused before it runs unless the port is open. An exception does not clear
            // Strumento, so the connection stays held.
            if (Strumento == null || !Strumento.PortOpened)
            {
                MessageBox.Show(this, "Connect to an instrument first (firmware extension 73 or later).", Text);
                return;
            }
            try
            {
                lavoro(Strumento);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Text);
            }
        }

        /// <summary>
        /// PressRightFieldBus and PressRightVB open the port themselves, and a USB adapter opens only
        /// once: the connection is closed, the job runs on the port, then the connection is reopened.
        /// </summary>
        private void SuPortaLibera(Action<string> lavoro)
        {
            // Only the instance is checked, not an open port, since the connection is closed next
            // in any case.
            if (Strumento == null)
            {
                MessageBox.Show(this, "Connect to an instrument first.", Text);
                return;
            }
            // Closing first frees the port for the job's own open.
            Disconnetti(this, EventArgs.Empty);
            try
            {
                lavoro(Properties.Settings.Default.CommPort ?? "");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Text);
            }
            finally
            {
                // In finally, so a job that throws still ends with a reconnect. If the instrument
                // no longer answers, Connetti shows its own message and leaves the form not
                // connected.
                Connetti(this, EventArgs.Empty);
            }
        }

        private void ConDriverVB(string porta, Action<PressRightVB> lavoro)
        {
            // Disconnect is called in finally even when the open failed or the job threw.
            var vb = new PressRightVB();
            try
            {
                if (vb.ApriComunicazione(porta))
                    lavoro(vb);
                else
                    MessageBox.Show(this, "No instrument answers on " + porta + ".", Text);
            }
            finally
            {
                vb.Disconnect();
            }
        }

        /// <summary>
        /// Reads the values, lets them be changed, writes them, then reads them again and shows them.
        /// leggi gives null when the instrument does not answer; scrivi gets the values read and
        /// the values changed.
        /// </summary>
        private void LeggiModificaScrivi(string titolo, string[] nomi, Func<string[]> leggi, Func<string[], string[], bool> scrivi)
        {
            // A null from leggi ends the job before the form opens; an exception thrown here goes
            // to the wrapper's message box.
            string[] letti = leggi();
            if (letti == null)
            {
                MessageBox.Show(this, "The instrument does not answer.", titolo);
                return;
            }
            // A copy, so letti keeps the values as read and scrivi can compare them with the
            // edited ones.
            string[] valori = (string[])letti.Clone();
            if (!ModificaValori(titolo, nomi, valori))
                return;
            string esito;
            try
            {
                esito = scrivi(letti, valori) ? "Written." : "The instrument refused the values or does not answer.";
            }
            catch (Exception ex)
            {
                esito = "Not written: " + ex.Message;
            }
            // Read again whatever the write gave, so the message shows what the instrument holds
            // now, or says it does not answer.
            letti = leggi();
            MessageBox.Show(this, esito + Environment.NewLine + Environment.NewLine + (letti == null ? "The instrument does not answer." :
                string.Join(Environment.NewLine, nomi.Select((nome, i) => nome + ": " + letti[i]))), titolo);
        }

        /// <summary>
        /// Writes, in order, each value that was changed; stops at the first failure.
        /// </summary>
        private static bool ScriviCambiati(string[] letti, string[] valori, params Func<string, bool>[] scrivi)
        {
            // All stops at the first false, and unchanged entries skip their writer. For example,
            // with read {1, 2} and edited {1, 5}, only scrivi[1]("5") is called. The writers must
            // come in the same order as the values.
            return Enumerable.Range(0, valori.Length).All(i => valori[i] == letti[i] || scrivi[i](valori[i]));
        }

        /// <summary>
        /// Il modulo più semplice: una casella per valore, dodici per colonna; con Write i valori
        /// modificati tornano in valori.
        /// </summary>
        private bool ModificaValori(string titolo, string[] nomi, string[] valori)
        {
            // Twelve fields per column: 14 values give (14 + 11) / 12 = 2 columns and 12 rows, so
            // the form is 12 + 2 * 318 = 648 wide and 50 + 360 = 410 tall.
            int colonne = (valori.Length + 11) / 12, righe = Math.Min(valori.Length, 12);
            using (var modulo = new Form { Text = titolo, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(12 + colonne * 318, 50 + righe * 30) })
            {
                var caselle = new TextBox[valori.Length];
                for (int i = 0; i < valori.Length; i++)
                {
                    // Field i goes to column i / 12 and row i % 12: i = 13 is column 1, row 1, at
                    // x 330 and y offset 30.
                    int x = 12 + i / 12 * 318, y = i % 12 * 30;
                    modulo.Controls.Add(new Label { Text = nomi[i], Location = new Point(x, 15 + y), AutoSize = true });
                    caselle[i] = new TextBox { Text = valori[i], Location = new Point(x + 108, 12 + y), Width = 195 };
                    modulo.Controls.Add(caselle[i]);
                }
                // The buttons are placed from the right edge, just below the last row.
                var scrivi = new Button { Text = "Write", DialogResult = DialogResult.OK, Location = new Point(modulo.ClientSize.Width - 176, 15 + righe * 30) };
                var annulla = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(modulo.ClientSize.Width - 90, 15 + righe * 30) };
                modulo.Controls.AddRange(new Control[] { scrivi, annulla });
                modulo.AcceptButton = scrivi;
                modulo.CancelButton = annulla;
                if (modulo.ShowDialog(this) != DialogResult.OK)
                    return false;
                // The boxes are copied back, trimmed, into the caller's array only on Write.
                for (int i = 0; i < valori.Length; i++)
                    valori[i] = caselle[i].Text.Trim();
                return true;
            }
        }

        private void SincronizzaOrologio(PressRightInterop strumento)
        {
            // The time shown is the PC clock read just before the call, not a value read back from
            // the instrument.
            DateTime adesso = DateTime.Now;
            MessageBox.Show(this, strumento.SynchronizeTime() ? "Instrument clock set to " + adesso + "." : "The instrument does not answer.", Text);
        }

        /// <summary>
        /// The display's calibration: saved in the instrument (and sent to the display), or only
        /// tried on the display.
        /// </summary>
        private void CalibraTouchScreen(PressRightInterop strumento)
        {
            LeggiModificaScrivi("Touch screen calibration", new[] { "X min", "X max", "Y min", "Y max" },
                () => strumento.ReadTouchCalibrationValue(out ushort xmin, out ushort xmax, out ushort ymin, out ushort ymax) ? new[] { xmin, xmax, ymin, ymax }.Select(v => v.ToString()).ToArray() : null,
                (letti, valori) =>
                {
                    // All four values are parsed before the Yes/No question, so a bad value throws
                    // and is reported without asking. No only tries the values on the display.
                    ushort[] v = valori.Select(ushort.Parse).ToArray();
                    if (MessageBox.Show(this, "Save the values in the instrument (Yes), or only try them on the display (No)?", Text, MessageBoxButtons.YesNo) == DialogResult.Yes)
                        return strumento.WriteTouchCalibrationValues(v[0], v[1], v[2], v[3]);
                    return strumento.TestTouchCalibrationValues(v[0], v[1], v[2], v[3]);
                });
        }

        private void TestTouchScreen(PressRightInterop strumento)
        {
            // Cancel does nothing; Yes turns the test on and No turns it off.
            DialogResult scelta = MessageBox.Show(this, "Turn the display's touch screen test on (Yes) or off (No)?", Text, MessageBoxButtons.YesNoCancel);
            if (scelta != DialogResult.Cancel)
                MessageBox.Show(this, strumento.ChangeTestTouchScreen(scelta == DialogResult.Yes) ? "Touch screen test " + (scelta == DialogResult.Yes ? "on." : "off.") : "The instrument does not answer.", Text);
        }

        private void ImpostaChipCilindro(PressRightInterop strumento)
        {
            // The reader gives null unless both reads succeed. The enabled flag is shown and
            // edited as yes or no, and any text but "yes", in any case, writes false.
            LeggiModificaScrivi("Cylinder chip setup", new[] { "Zero", "Enabled (yes/no)" },
                () => strumento.ReadCylinderChipSetup(out short zero) && strumento.ReadCylinderChipEnabled(out bool abilitato) ? new[] { zero.ToString(), abilitato ? "yes" : "no" } : null,
                (letti, valori) => ScriviCambiati(letti, valori, v => strumento.WriteCylinderChipSetup(short.Parse(v)), v => strumento.WriteCylinderChipEnabled(v.ToLowerInvariant() == "yes")));
        }

        /// <summary>
        /// Replaces the users list with one administrator, then reads the record back.
        /// </summary>
        private void InizializzaUtenti(PressRightInterop strumento)
        {
            // InputBox gives an empty string on Cancel, so a blank entry and Cancel both stop the
            // job.
            string nome = Interaction.InputBox("Administrator name (replaces the users list):", Text, "ADMIN");
            if (string.IsNullOrWhiteSpace(nome))
                return;
            string password = Interaction.InputBox("Administrator password (0 to 65535):", Text, "");
            if (string.IsNullOrWhiteSpace(password))
                return;
            // ushort.Parse throws for text that is not a number from 0 to 65535; SuStrumento then
            // shows the message, and nothing is sent.
            strumento.InitUsersList(nome, ushort.Parse(password));
            byte[] utente = new byte[16];
            // From protocol 42 the users record is read at 1087; before that, its address is the
            // value ReadNonVolatileMemory3byte(38) gives. Of the 16 bytes, byte 0 is shown as the
            // count, bytes 1 and 2 as the password and 10 bytes from byte 3 as the name.
            strumento.ReadNonVolatileMemory(strumento.Protocol >= 42 ? 1087 : strumento.ReadNonVolatileMemory3byte(38), utente, utente.Length);
            MessageBox.Show(this, string.Format("Users: {0}{3}Administrator: {1}{3}Password: {2}", utente[0], strumento.FirmwareInfo.DecodeString(utente, 3, 10),
                BitConverter.ToUInt16(utente, 1), Environment.NewLine), Text);
        }

        private void ResettaCpu(PressRightInterop strumento)
        {
            // Yes also resets the bridge, No resets only the CPU, and Cancel sends nothing.
            DialogResult scelta = MessageBox.Show(this, "Reset the instrument's CPU. Reset the bridge too?", Text, MessageBoxButtons.YesNoCancel);
            if (scelta != DialogResult.Cancel)
                MessageBox.Show(this, strumento.ResetCPU(scelta == DialogResult.Yes) ? "Reset sent." : "The instrument does not answer.", Text);
        }

        /// <summary>
        /// Display release and LCD type, display flash size, one text of the display's resources,
        /// bridge flash size and, when asked, the bridge link test.
        /// </summary>
        private void InformazioniDisplayBridge(PressRightInterop strumento)
        {
            string indice = Interaction.InputBox("Display text to read (index):", Text, "0");
            if (string.IsNullOrWhiteSpace(indice))
                return;
            // A non-numeric index throws before anything is sent, and SuStrumento shows the error.
            int numero = int.Parse(indice);
            bool prova = MessageBox.Show(this, "Test the bridge link too? The test sends the bridge's flash clear command (size 08 00 00), which may erase its resources.", Text, MessageBoxButtons.YesNo) == DialogResult.Yes;
            string nd = "no answer";
            string bridge = "not run";
            // The bridge test runs only when confirmed, and before the reads below; otherwise its
            // line says "not run".
            if (prova)
                bridge = strumento.TestComunicazioneBridge(out uint risposta) ? "answer " + risposta : nd;
            // Each line makes its own read, so a failed read shows "no answer" on that line and
            // the other reads still run; flash is reused for the bridge size.
            MessageBox.Show(this, string.Join(Environment.NewLine, new[]
            {
                "Display release: " + (strumento.ReadDisplayControllerRelease(out byte release, out int lcd) ? release + ", LCD type " + lcd : nd),
                "Display flash: " + (strumento.ReadDisplayFlashMemorySize(out uint flash) ? flash + " bytes" : nd),
                "Display text " + numero + ": " + (strumento.ReadTextFromDisplayFlash(numero, out string testo) ? "\"" + testo + "\"" : nd),
                "Bridge flash: " + (strumento.ReadBridgeFlashMemorySize(out flash) ? flash + " bytes" : nd),
                "Bridge link test: " + bridge,
            }), "Display and bridge information");
        }

        /// <summary>
        /// The 12 input and 12 output entries of the map: each read and each write opens the port
        /// and closes it again.
        /// </summary>
        private void MappaFieldBus(string porta)
        {
            // One instance serves both reading and writing: leggi fills its VirtualFieldBusTable,
            // whose names label the fields, and the writer sets entries of that same table by
            // index before sending it.
            var fieldBus = new PressRightFieldBus();
            Func<string[]> leggi = () =>
            {
                // The port is closed after each read, whether or not the read succeeded.
                bool letto = fieldBus.ApriComunicazione(porta) && fieldBus.ReadFieldBusVirtualTable();
                fieldBus.ChiudiComunicazione();
                return letto ? fieldBus.VirtualFieldBusTable.Select(v => v.Address.ToString()).ToArray() : null;
            };
            // This first read decides whether the map exists, so an instrument without one gets
            // its own message instead of the form; LeggiModificaScrivi then reads it again.
            if (leggi() == null)
            {
                MessageBox.Show(this, "No fieldbus map (firmware extension 67 or later) on " + porta + ".", Text);
                return;
            }
            LeggiModificaScrivi("Fieldbus virtual map", fieldBus.VirtualFieldBusTable.Select(v => v.Name).ToArray(), leggi, (letti, valori) =>
            {
                // Every entry is parsed before the port opens, so a bad address stops the write
                // with nothing sent. Each entry is then set, changed or not, and the table is
                // written in one call.
                ushort[] indirizzi = valori.Select(ushort.Parse).ToArray();
                if (!fieldBus.ApriComunicazione(porta))
                    return false;
                try
                {
                    for (int i = 0; i < indirizzi.Length; i++)
                        fieldBus.SetFieldBusVirtualAddress(i, indirizzi[i]);
                    return fieldBus.WriteFieldBusVirtualTable();
                }
                finally
                {
                    // In finally, so the port is closed even when a set throws.
                    fieldBus.ChiudiComunicazione();
                }
            });
        }

        private void ValoriTaratura(PressRightVB vb)
        {
            LeggiModificaScrivi("Tuning values and counters",
                new[] { "Piece counter", "Acquire prescaler", "Wait-end samples", "Contact force", "Lubrication pos.", "Deformation coeff." },
                () =>
                {
                    // Initialised because the reads take them by ref. The && chain stops at the
                    // first failed read and gives null.
                    ulong pezzi = 0;
                    int prescaler = 0, attesa = 0, forza = 0, deformazione = 0;
                    short lubrificazione = 0;
                    bool letti = vb.ReadCounter(ref pezzi) && vb.ReadAcquirePrescaler(ref prescaler) && vb.ReadWaitEndSamples(ref attesa)
                        && vb.ReadDefaultContactForce(ref forza) && vb.ReadLubrificationPosition(ref lubrificazione) && vb.ReadDeformationCoefficient(ref deformazione);
                    // This order matches the names above and the writers below, which
                    // ScriviCambiati pairs with the values by index.
                    return letti ? new object[] { pezzi, prescaler, attesa, forza, lubrificazione, deformazione }.Select(v => v.ToString()).ToArray() : null;
                },
                (letti, valori) => ScriviCambiati(letti, valori,
                    v => { ulong pezzi = ulong.Parse(v); return vb.WriteCounter(ref pezzi); },
                    v => vb.WriteAcquirePrescaler(int.Parse(v)),
                    v => vb.WriteWaitEndSamples(int.Parse(v)),
                    v => vb.WriteDefaultContactForce(int.Parse(v)),
                    v => vb.WriteLubrificationPosition(short.Parse(v)),
                    v => vb.WriteDeformationCoefficient(int.Parse(v))));
        }

        /// <summary>
        /// One 4-byte register of the servo drive, through the driver with the fullest set of servo
        /// calls.
        /// </summary>
        private void RegistroServo(PressRightVB vb)
        {
            // Read as hexadecimal: "1A" gives 26, shown as 001A in the field name.
            // Convert.ToUInt32 throws on other text, and SuPortaLibera shows the error.
            string registro = Interaction.InputBox("Servo driver register (hexadecimal):", Text, "0");
            if (string.IsNullOrWhiteSpace(registro))
                return;
            uint indirizzo = Convert.ToUInt32(registro, 16);
            LeggiModificaScrivi("Servo driver", new[] { "Register " + indirizzo.ToString("X4") },
                () =>
                {
                    uint valore = 0;
                    // The value is shown and edited in decimal. Its writer does not go through
                    // ScriviCambiati, so the value is sent even when it was not changed.
                    return vb.ReadServodriver4bytes(indirizzo, ref valore) ? new[] { valore.ToString() } : null;
                },
                (letti, valori) => vb.WriteServodriver4bytes(indirizzo, uint.Parse(valori[0])));
        }
    }
}
