/*
 * Fills a read-only grid with every register of a FieldBusRegisterList, sorted by address, and
 * fills a combo with the view modes from FieldBusRegisterTester.ListaViews. Moving to another row
 * lets ProponiModo set the combo to a mode for that register. OK, or a double click on a data row,
 * goes through Conferma. Conferma builds a FieldBusRegisterTester from the row's address and the
 * chosen mode, and only then sets DialogResult. Annulla closes through CancelButton without
 * touching RegisterData.
 */
using PressRight;
using System;
using System.Linq;
using System.Windows.Forms;

namespace PRsetup2
{
    /// <summary>
    /// Sceglie un registro dall'elenco dello strumento e il modo in cui mostrarne il valore. Con OK
    /// (o un doppio clic sulla riga) RegisterData contiene il registro scelto.
    /// </summary>
    public class FAddRegister : Form
    {
        /// <summary>
        /// Stays null until Conferma finds a current row; it is set just before DialogResult
        /// becomes OK.
        /// </summary>
        public FieldBusRegisterTester RegisterData { get; private set; }

        private readonly DataGridView elenco = new DataGridView();
        private readonly ComboBox cbModo = new ComboBox();
        /// <summary>
        /// The caller's own list object, so the CreaLista call below fills the caller's list as
        /// well.
        /// </summary>
        private readonly FieldBusRegisterList registri;

        public FAddRegister(FieldBusRegisterList registri)
        {
            this.registri = registri;
            // The tester fills the list only once connected; before that the full map is built.
            if (registri.FullList.Count == 0)
                registri.CreaLista(false, 0, 0);

            Text = "Aggiungi registro";
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new System.Drawing.Size(560, 380);

            elenco.AllowUserToAddRows = false;
            elenco.AllowUserToDeleteRows = false;
            elenco.ReadOnly = true;
            elenco.MultiSelect = false;
            elenco.RowHeadersVisible = false;
            // Full-row, single selection keeps CurrentRow as the one chosen row that ProponiModo
            // and Conferma read.
            elenco.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            elenco.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            elenco.Location = new System.Drawing.Point(12, 12);
            elenco.Size = new System.Drawing.Size(536, 318);
            elenco.Columns.Add("address", "Address");
            elenco.Columns.Add("name", "Name");
            elenco.Columns.Add("description", "Description");
            elenco.Columns.Add("size", "Size");
            elenco.Columns.Add("access", "Access");
            elenco.Columns["address"].Width = 55;
            elenco.Columns["size"].Width = 40;
            // Description takes whatever width Address, Name, Size and Access leave free, so it
            // grows when the window is resized.
            elenco.Columns["description"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            // Rows follow the key order, which is the register address, not the order the list
            // holds them in.
            foreach (var reg in registri.FullList.OrderBy(r => r.Key))
            {
                int riga = elenco.Rows.Add(reg.Key, reg.Value.Name, reg.Value.Description, reg.Value.Size, FieldBusRegisterInfo.AccessName(reg.Value.AccessMode));
                // The key is boxed into Tag as its own type. ProponiModo and Conferma match it
                // with "is ushort", so a key of any other type would make both do nothing.
                elenco.Rows[riga].Tag = reg.Key;
            }
            // Each change of row overwrites any mode the user had picked for the previous row.
            elenco.SelectionChanged += (s, e) => ProponiModo();
            // RowIndex is -1 for the header row, so a double click on a column header does not
            // confirm.
            elenco.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) Conferma(); };

            Label lbModo = new Label { Text = "View:", AutoSize = true, Anchor = AnchorStyles.Bottom | AnchorStyles.Left, Location = new System.Drawing.Point(12, 345) };
            cbModo.DropDownStyle = ComboBoxStyle.DropDownList;
            cbModo.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            cbModo.Location = new System.Drawing.Point(60, 341);
            // Binding shows Name and makes SelectedValue the item's Value, which ProponiModo
            // writes and Conferma reads as an int.
            cbModo.DataSource = FieldBusRegisterTester.ListaViews();
            cbModo.DisplayMember = "Name";
            cbModo.ValueMember = "Value";

            Button btnOK = new Button { Text = "OK", Anchor = AnchorStyles.Bottom | AnchorStyles.Right, Location = new System.Drawing.Point(392, 340) };
            Button btnAnnulla = new Button { Text = "Annulla", DialogResult = DialogResult.Cancel, Anchor = AnchorStyles.Bottom | AnchorStyles.Right, Location = new System.Drawing.Point(473, 340) };
            // OK has no DialogResult of its own: Conferma sets it only when a row is current, so
            // OK with an empty grid leaves the dialog open.
            btnOK.Click += (s, e) => Conferma();
            AcceptButton = btnOK;
            CancelButton = btnAnnulla;

            Controls.AddRange(new Control[] { elenco, lbModo, cbModo, btnOK, btnAnnulla });
        }

        /// <summary>
        /// A text register is proposed in Text view, any other in Decimal view.
        /// </summary>
        private void ProponiModo()
        {
            // With no rows CurrentRow is null, the null-conditional makes the pattern fail, and
            // the combo keeps its mode.
            if (elenco.CurrentRow?.Tag is ushort indirizzo)
            {
                bool testo = registri.FullList[indirizzo].ValueType == FieldBusRegisterInfo.ValType.TEXT;
                cbModo.SelectedValue = (int)(testo ? FieldBusRegisterTester.showMode.TEXT : FieldBusRegisterTester.showMode.DECIMAL);
            }
        }

        private void Conferma()
        {
            // With no current row nothing happens and the dialog stays open.
            if (!(elenco.CurrentRow?.Tag is ushort indirizzo)) return;

            // The lookup matches because every Tag was taken from a key of this same list.
            FieldBusRegister registro = new FieldBusRegister(indirizzo, registri.FullList[indirizzo]);
            // ParseShowMode turns the combo's int back into a showMode.
            RegisterData = new FieldBusRegisterTester(registro, FieldBusRegisterTester.ParseShowMode((int)cbModo.SelectedValue));
            DialogResult = DialogResult.OK;
        }
    }
}
