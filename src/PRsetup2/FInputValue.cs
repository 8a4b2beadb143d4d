/*
 * Shows the register's address, name and view mode above a box that starts with the value's
 * current text. On OK the box is parsed in that mode and checked against a range derived from the
 * register's size and signedness. A failure writes that range into the red label and puts the
 * focus back on the box. Success stores Value and sets DialogResult to OK. Annulla closes with
 * Cancel, and Value keeps its default of 0.
 */
using PressRight;
using System;
using System.Globalization;
using System.Windows.Forms;

namespace PRsetup2
{
    /// <summary>
    /// Chiede il nuovo valore di un registro numerico, scritto nel modo della riga (decimale,
    /// esadecimale o binario). Un testo che in quel modo non è un numero, o che non sta nel
    /// registro, è rifiutato e la finestra resta aperta.
    /// </summary>
    public class FInputValue : Form
    {
        /// <summary>
        /// The value as typed: negative only for signed registers. The caller casts it to the
        /// register's width, so -1 in a 16-bit register is written as 0xFFFF.
        /// </summary>
        public long Value { get; private set; }

        private readonly TextBox txValore = new TextBox();
        private readonly Label lbErrore = new Label();
        /// <summary>
        /// The mode picks the parser and decides whether the signed range applies.
        /// </summary>
        private readonly FieldBusRegisterTester.showMode modo;
        private readonly FieldBusRegisterInfo info;

        public FInputValue(ushort address, string valore, FieldBusRegisterTester.showMode modo, FieldBusRegisterInfo info)
        {
            this.modo = modo;
            this.info = info;

            Text = "Scrivi registro " + address;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new System.Drawing.Size(320, 120);

            Label lbRegistro = new Label { AutoSize = true, Location = new System.Drawing.Point(12, 12) };
            lbRegistro.Text = address + " " + info.Name + " (" + FieldBusRegisterTester.ShowModeName(modo) + "):";
            txValore.Name = "txValore";
            txValore.Location = new System.Drawing.Point(12, 34);
            txValore.Size = new System.Drawing.Size(296, 20);
            txValore.Text = valore;
            lbErrore.Name = "lbErrore";
            lbErrore.AutoSize = true;
            lbErrore.ForeColor = System.Drawing.Color.Red;
            lbErrore.Location = new System.Drawing.Point(12, 60);

            Button btnOK = new Button { Name = "btnOK", Text = "OK", Location = new System.Drawing.Point(152, 86) };
            Button btnAnnulla = new Button { Text = "Annulla", DialogResult = DialogResult.Cancel, Location = new System.Drawing.Point(233, 86) };
            btnOK.Click += btnOK_Click;
            AcceptButton = btnOK;
            CancelButton = btnAnnulla;

            Controls.AddRange(new Control[] { lbRegistro, txValore, lbErrore, btnOK, btnAnnulla });
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            string testo = txValore.Text.Trim();
            // Only a SIGNED register shown in a mode other than hexadecimal or binary is checked
            // as signed. Hex and binary text is taken as the raw unsigned bit pattern, so a signed
            // 16-bit -1 is typed as FFFF.
            bool conSegno = info.ValueType == FieldBusRegisterInfo.ValType.SIGNED && modo != FieldBusRegisterTester.showMode.HEXADECIMAL && modo != FieldBusRegisterTester.showMode.BINARY;
            // A Size above 2 means 32 bits; any other size, 0 included, means 16.
            int bit = info.Size > 2 ? 32 : 16;
            // For 16 bits the signed range is -32768 to 32767 and the unsigned one 0 to 65535. For
            // 32 bits they are -2147483648 to 2147483647 and 0 to 4294967295, all of which fit in
            // a long.
            long minimo = conSegno ? -(1L << (bit - 1)) : 0;
            long massimo = conSegno ? (1L << (bit - 1)) - 1 : (1L << bit) - 1;
            long valore;
            bool letto;

            switch (modo)
            {
                case FieldBusRegisterTester.showMode.HEXADECIMAL:
                    // AllowHexSpecifier takes no prefix and no sign, so an optional 0x or 0X is
                    // removed first.
                    if (testo.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) testo = testo.Substring(2);
                    // Sixteen hex digits with the top bit set parse as a negative long, which the
                    // range check then rejects.
                    letto = long.TryParse(testo, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out valore);
                    break;
                case FieldBusRegisterTester.showMode.BINARY:
                    // At least one digit, no more than bit digits, and only 0 and 1. For example,
                    // sixteen ones read as 65535, and Convert.ToInt64 can neither throw nor
                    // overflow here.
                    letto = testo.Length > 0 && testo.Length <= bit && testo.Trim('0', '1').Length == 0;
                    valore = letto ? Convert.ToInt64(testo, 2) : 0;
                    break;
                default:
                    // Any mode other than hex and binary is read as decimal, with an optional
                    // leading sign but no separators or decimals, and with invariant culture so
                    // the machine's locale does not change the result.
                    letto = long.TryParse(testo, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out valore);
                    break;
            }

            // Text that parses but does not fit the register, such as 70000 in 16 bits, is refused
            // here too.
            if (!letto || valore < minimo || valore > massimo)
            {
                lbErrore.Text = "Valore non valido (" + minimo + " ... " + massimo + ")";
                txValore.Focus();
                return;
            }
            Value = valore;
            DialogResult = DialogResult.OK;
        }
    }
}
