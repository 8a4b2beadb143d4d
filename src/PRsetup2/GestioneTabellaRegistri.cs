using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace PRsetup2
{
    /// <summary>
    /// Gestisce la tabella dei registri del tester: crea le colonne che il form legge per nome,
    /// salva e ricarica la loro disposizione e segnala lo spostamento di una riga (Ctrl+Su e
    /// Ctrl+Giù). Le righe le aggiunge, toglie e sposta il form.
    /// </summary>
    public class GestioneTabellaRegistri
    {
        public DataGridView dataGridView1 { get; private set; }

        /// <summary>
        /// Riga da spostare e posizione di arrivo.
        /// </summary>
        public event Action<int, int> SwapRows;

        public GestioneTabellaRegistri(DataGridView dataGridView)
        {
            dataGridView1 = dataGridView;
            // Il form indicizza le righe come la lista dei registri: niente riga nuova e niente
            // cancellazione da tastiera, che toglierebbe la riga senza il registro.
            dataGridView1.AllowUserToAddRows = false;
            dataGridView1.AllowUserToDeleteRows = false;
            dataGridView1.AllowUserToOrderColumns = true;
            dataGridView1.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dataGridView1.Columns.Clear();

            AggiungiColonna(new DataGridViewTextBoxColumn(), "address", "Address", 50);
            AggiungiColonna(new DataGridViewTextBoxColumn(), "name", "Name", 90);
            AggiungiColonna(new DataGridViewTextBoxColumn(), "description", "Description", 130);
            AggiungiColonna(new DataGridViewTextBoxColumn(), "size", "Size", 35);
            AggiungiColonna(new DataGridViewTextBoxColumn(), "access", "Access", 70);
            AggiungiColonna(new DataGridViewTextBoxColumn(), "value", "Value", 100);

            // La cella contiene il valore intero del modo, la lista ne mostra il nome.
            DataGridViewComboBoxColumn mode = new DataGridViewComboBoxColumn();
            mode.DataSource = FieldBusRegisterTester.ListaViews();
            mode.DisplayMember = "Name";
            mode.ValueMember = "Value";
            AggiungiColonna(mode, "mode", "View", 85);
            mode.ReadOnly = false;

            DataGridViewButtonColumn writer = new DataGridViewButtonColumn();
            writer.Text = "Write...";
            writer.UseColumnTextForButtonValue = true;
            AggiungiColonna(writer, "writer", "", 55);

            dataGridView1.EditingControlShowing += (s, e) =>
            {
                if (e.Control is ComboBox lista)
                {
                    lista.SelectionChangeCommitted -= ModoScelto;
                    lista.SelectionChangeCommitted += ModoScelto;
                }
            };
            dataGridView1.KeyDown += DataGridView1_KeyDown;
        }

        /// <summary>
        /// The mode picked in the list reaches CellValueChanged at once. Where the grid cannot turn
        /// the shown name back into the value (Mono's), the value is set and the edit dropped.
        /// </summary>
        private void ModoScelto(object sender, EventArgs e)
        {
            if (((ComboBox)sender).SelectedValue is int modo && !dataGridView1.EndEdit())
            {
                dataGridView1.CurrentCell.Value = modo;
                dataGridView1.CancelEdit();
            }
        }

        private void AggiungiColonna(DataGridViewColumn colonna, string nome, string titolo, int larghezza)
        {
            colonna.Name = nome;
            colonna.HeaderText = titolo;
            colonna.Width = larghezza;
            colonna.ReadOnly = true;
            colonna.SortMode = DataGridViewColumnSortMode.NotSortable;
            dataGridView1.Columns.Add(colonna);
        }

        private void DataGridView1_KeyDown(object sender, KeyEventArgs e)
        {
            if (!e.Control || (e.KeyCode != Keys.Up && e.KeyCode != Keys.Down) || dataGridView1.CurrentRow == null) return;

            int riga = dataGridView1.CurrentRow.Index;
            int arrivo = e.KeyCode == Keys.Up ? riga - 1 : riga + 1;
            e.Handled = true;
            if (arrivo < 0 || arrivo >= dataGridView1.Rows.Count) return;

            SwapRows?.Invoke(riga, arrivo);
            // After the grid's own handling of the key, which Mono's grid does even when handled.
            int colonna = dataGridView1.CurrentCell.ColumnIndex;
            dataGridView1.BeginInvoke(new Action(() => dataGridView1.CurrentCell = dataGridView1.Rows[arrivo].Cells[colonna]));
        }

        /// <summary>
        /// Applica la disposizione scritta da SalvaDataGridView, "nome,ordine,larghezza" per
        /// colonna separati da ';'. Le colonne sconosciute e i campi illeggibili sono ignorati.
        /// </summary>
        public void CaricaDataGridView(string disposizione)
        {
            if (string.IsNullOrEmpty(disposizione)) return;

            var colonne = new List<Tuple<DataGridViewColumn, int>>();
            foreach (string voce in disposizione.Split(';'))
            {
                string[] campi = voce.Split(',');
                if (campi.Length == 3 && dataGridView1.Columns.Contains(campi[0])
                    && int.TryParse(campi[1], out int ordine) && int.TryParse(campi[2], out int larghezza))
                {
                    DataGridViewColumn colonna = dataGridView1.Columns[campi[0]];
                    colonna.Width = Math.Max(larghezza, colonna.MinimumWidth);
                    colonne.Add(Tuple.Create(colonna, ordine));
                }
            }
            // Assigned from the lowest position up, so each move does not disturb those already
            // placed.
            foreach (var c in colonne.OrderBy(c => c.Item2))
            {
                if (c.Item2 >= 0 && c.Item2 < dataGridView1.Columns.Count)
                    c.Item1.DisplayIndex = c.Item2;
            }
        }

        public string SalvaDataGridView()
        {
            return string.Join(";", dataGridView1.Columns.Cast<DataGridViewColumn>()
                .Select(c => c.Name + "," + c.DisplayIndex + "," + c.Width));
        }
    }
}
