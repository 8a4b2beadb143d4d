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

            AggiungiColonna(new DataGridViewTextBoxColumn(), "address", "Address", 55);
            AggiungiColonna(new DataGridViewTextBoxColumn(), "name", "Name", 100);
            AggiungiColonna(new DataGridViewTextBoxColumn(), "description", "Description", 160);
            AggiungiColonna(new DataGridViewTextBoxColumn(), "size", "Size", 40);
            AggiungiColonna(new DataGridViewTextBoxColumn(), "access", "Access", 75);
            AggiungiColonna(new DataGridViewTextBoxColumn(), "value", "Value", 120);

            // La cella contiene il valore intero del modo, la lista ne mostra il nome.
            DataGridViewComboBoxColumn mode = new DataGridViewComboBoxColumn();
            mode.DataSource = FieldBusRegisterTester.ListaViews();
            mode.DisplayMember = "Name";
            mode.ValueMember = "Value";
            mode.ValueType = typeof(int);
            AggiungiColonna(mode, "mode", "View", 95);
            mode.ReadOnly = false;

            DataGridViewButtonColumn writer = new DataGridViewButtonColumn();
            writer.Text = "Write...";
            writer.UseColumnTextForButtonValue = true;
            AggiungiColonna(writer, "writer", "", 60);

            // The new mode reaches CellValueChanged as soon as it is picked in the list.
            dataGridView1.CurrentCellDirtyStateChanged += (s, e) =>
            {
                if (dataGridView1.IsCurrentCellDirty)
                    dataGridView1.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            dataGridView1.KeyDown += DataGridView1_KeyDown;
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
            dataGridView1.CurrentCell = dataGridView1.Rows[arrivo].Cells[dataGridView1.CurrentCell.ColumnIndex];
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
