/*
 * Windows Forms window that connects to one instrument over Modbus TCP, polls a table of registers
 * and the status word, and lets the user write register values and send numbered commands. A
 * background thread started by AttivaConnessione owns the PRModbusPrimitive link. Each cycle it
 * reconnects if needed, reads every register through ModbusTcpTesterCore, marshals row and status
 * updates to the UI thread with Invoke, and passes the connection to ModbusTester so writes made
 * from the UI are sent. The register list lives in ModbusTcpTesterCore, and the grid mirrors it
 * through the ElementoAggiunto, ElementoRimosso and ElementoSpostato events, so a grid row index
 * is also a list index. The list comes either from saved application settings or, when the second
 * source is chosen, from the instrument's fieldbus configuration at connect time. Sent commands
 * are logged in a history grid; window layout, grid columns and the custom list are saved when the
 * form closes.
 */
using CallaNo;
using JalriNo;
using Microsoft.VisualBasic;
using PressRight;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PRsetup2
{
    public partial class FModbusTcpTester : Form
    {
        /// <summary>
        /// True when the second combo item, the instrument's fieldbus configuration, is chosen;
        /// index 0 is the custom list kept in settings. AttivaConnessione copies it into
        /// emulaFieldBus at connect time, and SalvaSetting uses it to decide whether the register
        /// list is saved.
        /// </summary>
        private bool UsaConfigurazioneFieldBusStrumento => cbOrigineRegistri.SelectedIndex == 1;

        /// <summary>
        /// The core's events are subscribed here, before Load, so every register added later
        /// reaches the grid. The UpdateValue, UpdateStatus and UpdateDeviceInfo handlers marshal to
        /// the UI thread with Invoke, because the polling thread can raise them.
        /// </summary>
        public FModbusTcpTester(Form formMain, bool moderno)
        {
            this.moderno = moderno;
            InitializeComponent();

            this.formMain = formMain;

            modbusTester.UpdateValue += ModbusAsync_UpdateValue;
            modbusTester.UpdateStatus += ModbusCore_UpdateStatus;
            modbusTester.UpdateDeviceInfo += ModbusCore_UpdateDeviceInfo;

            modbusTester.ElementoAggiunto += ModbusCore_ElementoAggiunto;
            modbusTester.ElementoRimosso += ModbusCore_ElementoRimosso;
            modbusTester.ElementoSpostato += ModbusCore_ElementoSpostato;
        }

        /// <summary>
        /// Used only for writes: WriteUInt16, WriteUInt32 and WriteString are called from UI
        /// handlers, and WriteRegisters is called with the live connection from the polling loop.
        /// </summary>
        private ModbusTester tester = new ModbusTester();
        /// <summary>
        /// Copy of UsaConfigurazioneFieldBusStrumento taken at connect time. While it is true,
        /// AggiornaInfoBase leaves table names and the command catalogue as they are.
        /// </summary>
        private bool emulaFieldBus = false;
        private bool moderno = false;
        /// <summary>
        /// Host part of the chosen port, set by AttivaConnessione before the thread starts;
        /// GestioneComunicazione uses it both for the link and for the mutex name.
        /// </summary>
        private string ipAddress = "";

        /// <summary>
        /// Register database keyed by address. CompletaTabellaConInfo refills it,
        /// AggiornaInfoRegistro looks names up in FullList, and the add dialog receives it.
        /// </summary>
        PressRight.FieldBusRegisterList elencoRegistriPressRight = new FieldBusRegisterList();
        /// <summary>
        /// Command catalogue keyed by code. CreaListaComandi fills it, AddCommand takes names from
        /// it, and the selection dialog lists it.
        /// </summary>
        FieldBusCommands elencoComandi = new FieldBusCommands();

        /// <summary>
        /// Holds the register list, the link state (Active) and the device info; the grid follows
        /// its list through the Elemento events.
        /// </summary>
        ModbusTcpTesterCore modbusTester = new ModbusTcpTesterCore();

        /// <summary>
        /// Order matters here. gestoreTabella must exist before SelectedIndex is set, because
        /// setting it raises SelectedIndexChanged, which returns early while gestoreTabella is
        /// null. Once it is set, the handler loads the saved list or clears the table.
        /// </summary>
        private void FModbusTcpTester_Load(object sender, EventArgs e)
        {
            InitStatusBitBox();
            CambiaStatoConnessione();
            CaricaFormLocation(Properties.Settings.Default.ModbusTesterLocation);

            // Inizializza la griglia dei registri (col sistema vecchio).
            gestoreTabella = new GestioneTabellaRegistri(dataGridView1);
            // Columns are restored from the layout string that SalvaSetting stored.
            gestoreTabella.CaricaDataGridView(Properties.Settings.Default.ModbusTesterColumn);

            gestoreTabella.dataGridView1.CellClick += DataGridView1_CellClick;
            gestoreTabella.dataGridView1.CellDoubleClick += DataGridView1_CellDoubleClick;
            gestoreTabella.dataGridView1.CellFormatting += DataGridView1_CellFormatting;
            gestoreTabella.dataGridView1.CellValueChanged += DataGridView1_CellValueChanged;
            gestoreTabella.SwapRows += GestoreTabella_SwapRows;

            InizializzaCronologiaComandi();
            CreaListaComandi();


            // The combo starts at -1, so setting 0 or 1 always raises SelectedIndexChanged and
            // fills or clears the register table.
            cbOrigineRegistri.SelectedIndex = Properties.Settings.Default.ModbusTesterUseInstrumentRegisters ? 1 : 0;

            // Placeholder texts until AggiornaInfoBase receives the device name and address.
            txName.Text = "Device name";
            txIP.Text = "Device address";
        }

        /// <summary>
        /// Row swap requested by the grid manager is forwarded to the core; the grid row itself
        /// moves when ElementoSpostato comes back.
        /// </summary>
        private void GestoreTabella_SwapRows(int riga, int arrivo)
        {
            modbusTester.SwapRegisters(riga, arrivo);
        }

        /// <summary>
        /// Type 0 with abilita false: the boxes show the names GetStatusBitName gives for type 0
        /// but stay disabled until a connection reports its type.
        /// </summary>
        private void InitStatusBitBox()
        {
            AggiornaNomiStatusBit(0, false);
        }

        #region SETTINGS

        /// <summary>
        /// Expects "state|x|y|width|height"; fewer than five parts or a null string leave the
        /// designer layout. For example, "0|100|50|868|436" gives FormWindowState.Normal at (100,
        /// 50) sized 868x436. A part that is not an integer makes int.Parse throw.
        /// </summary>
        private void CaricaFormLocation(string formSettings)
        {
            if (formSettings != null)
            {
                string[] s = formSettings.Split('|');
                if (s.Length >= 5)
                {
                    WindowState = (FormWindowState)int.Parse(s[0]);
                    Location = new System.Drawing.Point(int.Parse(s[1]), int.Parse(s[2]));
                    Size = new System.Drawing.Size(int.Parse(s[3]), int.Parse(s[4]));
                }
            }
        }

        /// <summary>
        /// Inverse of CaricaFormLocation, in the same five-field order, so the saved string reloads
        /// as it was written.
        /// </summary>
        private string SalvaFormlocation()
        {
            return (int)WindowState + "|" + Location.X + "|" + Location.Y + "|" + Size.Width + "|" + Size.Height;
        }

        /// <summary>
        /// Elenca tutti i registri in uso.
        /// </summary>
        private void CaricaElencoRegistriDaDisco(StringCollection registersList)
        {
            // The core list and the grid are both emptied first, so the rows added below start at
            // index 0 and stay aligned with the list.
            modbusTester.ClearRegistersList();
            dataGridView1.Rows.Clear();

            // A null collection, as from an unset setting, leaves the table empty.
            if (registersList != null)
            {
                foreach (var row in registersList)
                {
                    try
                    {
                        // Each line is parsed by FieldBusRegisterTester. A line that throws is
                        // written to the debug output and skipped, so one bad entry does not stop
                        // the rest. Grid rows appear through ElementoAggiunto.
                        FieldBusRegisterTester regdata = new FieldBusRegisterTester(row);
                        modbusTester.AddRegisterToList(regdata);
                    }
                    catch (Exception exc)
                    {
                        System.Diagnostics.Debug.WriteLine("Si è verificata un'eccezione: " + exc.Message);
                    }

                }
            }
        }

        /// <summary>
        /// Salva le impostazioni del tester su disco (col sistema classico).
        /// </summary>
        private void SalvaSetting()
        {
            // Column layout, register source and window position are stored together and written
            // with a single Save.
            Properties.Settings.Default.ModbusTesterColumn = gestoreTabella.SalvaDataGridView();
            Properties.Settings.Default.ModbusTesterUseInstrumentRegisters = UsaConfigurazioneFieldBusStrumento;

            // In instrument-configuration mode the table came from the device, so the saved custom
            // list is kept unchanged for a later switch back.
            if (!UsaConfigurazioneFieldBusStrumento)
            {
                Properties.Settings.Default.ModbusTesterRegisters = SalvaElencoRegistri();
            }
            Properties.Settings.Default.ModbusTesterLocation = SalvaFormlocation();
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Salva l'elenco dei registri attualmente in uso (quelli attivati nel tester).
        /// </summary>
        private StringCollection SalvaElencoRegistri()
        {
            // Salva l'elenco dei registri attivi (per caricarlo quando si riapre il tester).
            StringCollection elenco = new StringCollection();
            // Entries are kept in list order, which is also grid order, so
            // CaricaElencoRegistriDaDisco adds them back in the same sequence.
            for (int i = 0; i < modbusTester.registri.Count; i++)
            {
                elenco.Add(modbusTester.registri[i].GetSettingString());
            }

            return elenco;
        }

        /// <summary>
        /// Builds a pipe-separated line of seven fields: address, name, description, size, access
        /// mode, value type and view mode, with the three enum values written by name. Enum.GetName
        /// gives null for a value with no name, and string.Join writes that as an empty field.
        /// </summary>
        private string GetRegisterSetting(FieldBusRegisterTester regdata)
        {
            // Legge l'id del registro da un FieldBusRegisterTester.
            PressRight.FieldBusRegister regTest = regdata.baseInfo.register;
            PressRight.FieldBusRegisterInfo regInfo = regTest.Info;

            ushort id = regTest.Address;
            string name = regInfo.Name;
            string description = regInfo.Description;
            int size = regInfo.Size;
            string regtype = Enum.GetName(typeof(PressRight.FieldBusRegisterInfo.RegAccess), regInfo.AccessMode);
            string valtype = Enum.GetName(typeof(PressRight.FieldBusRegisterInfo.ValType), regInfo.ValueType);
            string showmode = Enum.GetName(typeof(FieldBusRegisterTester.showMode), regdata.viewMode);

            return string.Join("|", id.ToString(), name, description, size.ToString(), regtype, valtype, showmode);
        }

        #endregion

        #region MODBUS

        /// <summary>
        /// Invoke runs the button and label refresh on the UI thread and blocks the raising thread
        /// until it is done.
        /// </summary>
        private void ModbusCore_UpdateStatus()
        {
            this.Invoke(new Action(CambiaStatoConnessione));
        }

        /// <summary>
        /// Same pattern as the status handler: the device info refresh runs on the UI thread
        /// through Invoke.
        /// </summary>
        private void ModbusCore_UpdateDeviceInfo()
        {
            this.Invoke(new Action(AggiornaInfoBase));
        }

        /// <summary>
        /// The index from the core is passed on as the grid row, since the grid mirrors the list.
        /// </summary>
        private void ModbusAsync_UpdateValue(int index)
        {
            this.Invoke(new Action<int>(AggiornaRigha), new object[] { index });
        }

        /// <summary>
        /// Runs on the UI thread. The guard skips a row that was removed while a poll was in
        /// flight.
        /// </summary>
        private void AggiornaRigha(int riga)
        {
            // Assicura robustezza: se la riga non è più valida, esce.
            if (riga >= dataGridView1.Rows.Count) return;

            DataGridViewRow gridRowData = dataGridView1.Rows[riga];
            var cells = gridRowData.Cells;
            if (cells != null)
            {
                // Each register keeps its own view mode, so two rows can show the same kind of
                // value in different formats.
                switch (modbusTester.registri[riga].viewMode)
                {
                    case FieldBusRegisterTester.showMode.DECIMAL:
                        cells["value"].Value = modbusTester.registri[riga].baseInfo.ValueDecimal();
                        break;
                    case FieldBusRegisterTester.showMode.HEXADECIMAL:
                        cells["value"].Value = modbusTester.registri[riga].baseInfo.ValueHexadecimal();
                        break;
                    case FieldBusRegisterTester.showMode.BINARY:
                        cells["value"].Value = modbusTester.registri[riga].baseInfo.ValueBinary();
                        break;
                    case FieldBusRegisterTester.showMode.TEXT:
                        cells["value"].Value = modbusTester.registri[riga].baseInfo.ValueText();
                        break;
                    default:
                        // A view mode with no case here shows "<error>" instead of throwing.
                        cells["value"].Value = "<error>";
                        break;
                }
            }
        }

        /// <summary>
        /// Called only with indexes 0 to 15, since CheckBoxStatus returns null for any other index.
        /// </summary>
        private void SetStatusBit(int bit, bool on)
        {
            CheckBoxStatus(bit).Checked = on;
        }

        /// <summary>
        /// Legge info di base sullo strumento.
        /// </summary>
        private void AggiornaInfoBase()
        {

            // A null infoModbus means no instrument type was read: the names for type 0 are shown
            // and the boxes stay disabled.
            AggiornaNomiStatusBit(modbusTester.infoModbus ?? 0, modbusTester.infoModbus.HasValue);

            if (modbusTester.nomeDevice != null)
            {
                txName.Text = modbusTester.nomeDevice;
            }

            if (modbusTester.address != null)
            {
                txIP.Text = modbusTester.address;
            }

            // With the custom list, names and descriptions come from the register database and the
            // command catalogue is rebuilt; in instrument-configuration mode both are left as they
            // were loaded.
            if (!emulaFieldBus)
            {
                CompletaTabellaConInfo(dataGridView1);
                CreaListaComandi();
            }
        }

        private void CompletaTabellaConInfo(DataGridView dataGrid)
        {
            int i;

            // Legge il nome e la descrizione del registro (se previsti).
            // Cerca il nome e la descrizione del registro nella banca dati, aggiorna la tabella nella UI.

            elencoRegistriPressRight.CreaLista(false, 0, 0);

            // Visualizza solo i registri attivi nel tester.
            for (i = 0; i < dataGrid.Rows.Count; i++)
            {
                // ElementoAggiunto stores the register Address, a ushort, in this cell, so rows
                // added through the core match the pattern; a row holding any other type is
                // skipped.
                object value = dataGridView1.Rows[i].Cells["address"].Value;
                if (value is ushort address)
                {
                    AggiornaInfoRegistro(dataGridView1, i, address);
                }
            }
        }

        private void CreaListaComandi()
        {
            // Refills the catalogue used by AddCommand and by the selection dialog.
            elencoComandi.CreaLista(0, 0);
        }

        private void InizializzaCronologiaComandi()
        {
            // The command history is read-only and selects whole rows. AddCommand and
            // DgvComandi_CellDoubleClick address its two columns by the names "code" and "name".
            dgvComandi.AllowUserToAddRows = false;
            dgvComandi.AllowUserToDeleteRows = false;
            dgvComandi.AllowUserToResizeRows = false;
            dgvComandi.AutoGenerateColumns = false;
            dgvComandi.MultiSelect = false;
            dgvComandi.ReadOnly = true;
            dgvComandi.RowHeadersVisible = false;
            dgvComandi.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dgvComandi.Columns.Clear();

            // Codice.
            DataGridViewTextBoxColumn column1 = new DataGridViewTextBoxColumn();
            column1.Name = "code";
            column1.HeaderText = "Codice";
            column1.Width = 55;
            column1.SortMode = DataGridViewColumnSortMode.NotSortable;

            // Nome.
            DataGridViewTextBoxColumn column2 = new DataGridViewTextBoxColumn();
            column2.Name = "name";
            column2.HeaderText = "Descrizione";
            column2.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            column2.SortMode = DataGridViewColumnSortMode.NotSortable;

            dgvComandi.Columns.Add(column1);
            dgvComandi.Columns.Add(column2);

            // A double-click on a logged command sends it again.
            dgvComandi.CellDoubleClick += DgvComandi_CellDoubleClick;
        }

        private void AggiornaStatus(ushort statusValue)
        {
            // Called from the polling thread, so each box is set through Invoke. Bit i is tested
            // with the mask 1 << i: 0x0005 checks boxes 00 and 02 and clears the other fourteen.
            for (int i = 0; i < 16; i++)
            {
                this.Invoke(new Action<int, bool>(SetStatusBit), new object[] { i, (statusValue & (1 << i)) != 0 });
            }
        }

        private CheckBox CheckBoxStatus(int indice)
        {
            // Maps bit index to its checkbox, so callers can loop over 0 to 15; any other index
            // gives null.
            switch (indice)
            {
                case 0:
                    return statusBit00;
                case 1:
                    return statusBit01;
                case 2:
                    return statusBit02;
                case 3:
                    return statusBit03;
                case 4:
                    return statusBit04;
                case 5:
                    return statusBit05;
                case 6:
                    return statusBit06;
                case 7:
                    return statusBit07;
                case 8:
                    return statusBit08;
                case 9:
                    return statusBit09;
                case 10:
                    return statusBit10;
                case 11:
                    return statusBit11;
                case 12:
                    return statusBit12;
                case 13:
                    return statusBit13;
                case 14:
                    return statusBit14;
                case 15:
                    return statusBit15;
                default:
                    return null;
            }
        }

        private void AggiornaNomiStatusBit(ushort fieldBusType, bool abilita)
        {
            bool isLanvotro = (fieldBusType & 0x0080) != 0 || fieldBusType == 0;  // forza lanvotro se tipo strumento 0

            // Each box is labelled with its two-digit index and, when GetStatusBitName returns
            // text, the bit name. Bit 3 shows "03" followed by the name, or just "03" when the
            // name is empty.
            for (int i = 0; i < 16; i++)
            {
                string nomeBit = modbusTester.GetStatusBitName(fieldBusType, i);

                if (nomeBit != "")
                {
                    CheckBoxStatus(i).Text = $"{i:00} {nomeBit}";
                }
                else
                {
                    CheckBoxStatus(i).Text = $"{i:00}";
                }

                // Enabled follows abilita, so the boxes unlock only once an instrument type is
                // known.
                CheckBoxStatus(i).Enabled = abilita;
            }
        }

        private async void FModbusTcpTester_FormClosing(object sender, FormClosingEventArgs e)
        {
            // First pass with the thread running: Cancel is set and the handler yields at await,
            // so this close is cancelled. A pool task then sets shouldStop and waits for the
            // thread to clear commThread, and Close runs the handler again. On that pass
            // commThread is null, so Cancel stays false and the settings are saved.
            if (commThread != null)
            {
                e.Cancel = true;
                await Task.Run(() =>
                {
                    shouldStop = true;
                    // Spins until GestioneComunicazione sets commThread to null as its last step.
                    while (commThread != null) { }
                });
                this.Close();
            }
            // Reached with Cancel false only when no thread was running, so the settings are saved
            // once.
            if (!e.Cancel)
                SalvaSetting();
        }

        #endregion

        #region HANDLE DATA GRID

        private void btnAddRegistro_Click(object sender, EventArgs e)
        {
            // The dialog receives the register database; on OK the chosen register goes to the
            // core, and its grid row comes back through ElementoAggiunto.
            FAddRegister dlg = new FAddRegister(elencoRegistriPressRight);
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                modbusTester.AddRegisterToList(dlg.RegisterData);
            }
        }

        private void AggiornaInfoRegistro(DataGridView dataGrid, int riga, ushort address, string descrLibera = "")
        {
            // A known address takes its name from the database, and its description unless
            // descrLibera is not empty. An unknown address shows "<unknow>" with descrLibera,
            // which is empty when the caller passes none.
            if (elencoRegistriPressRight.FullList.ContainsKey(address))
            {
                var reg = elencoRegistriPressRight.FullList[address];
                dataGrid.Rows[riga].Cells["name"].Value = reg.Name;
                if (descrLibera != "")
                {
                    dataGrid.Rows[riga].Cells["description"].Value = descrLibera;
                }
                else
                {
                    dataGrid.Rows[riga].Cells["description"].Value = reg.Description;
                }
            }
            else
            {
                dataGrid.Rows[riga].Cells["name"].Value = "<unknow>";
                dataGrid.Rows[riga].Cells["description"].Value = descrLibera;
            }
        }

        private void DataGridView1_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // The access cell holds a RegAccess and the mode cell an int; both are shown by name.
            if (e.Value is FieldBusRegisterInfo.RegAccess acc)
            {
                e.Value = FieldBusRegisterInfo.AccessName(acc);
                e.FormattingApplied = true;
            }
            // The column name is checked as well, because other int cells such as size must keep
            // showing their number.
            if (e.Value is int viewMode && dataGridView1.Columns[e.ColumnIndex].Name == "mode")
            {
                e.Value = FieldBusRegisterTester.ShowModeName(viewMode);
                e.FormattingApplied = true;
            }
        }

        private void DataGridView1_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            // A header double-click gives row -1, which ModificaValoreRegistro ignores.
            ModificaValoreRegistro(e.RowIndex);
        }

        private void DataGridView1_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            Console.WriteLine("CLICK");
            // Only a click in a button column starts a write; the row header has ColumnIndex -1
            // and is ignored.
            if (e.ColumnIndex >= 0 && dataGridView1.Columns[e.ColumnIndex] is DataGridViewButtonColumn)
            {
                ModificaValoreRegistro(e.RowIndex);
            }
        }

        private void DataGridView1_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            // Verifica se la cella modificata appartiene alla colonna interessata
            if (dataGridView1.Columns[e.ColumnIndex] is DataGridViewComboBoxColumn)
            {
                // The mode combo stores an int. Copying it into the register's viewMode makes the
                // next poll show the value in the new format.
                DataGridViewCellCollection cells = dataGridView1.Rows[e.RowIndex].Cells;
                if (cells != null)
                {
                    var val = cells["mode"].Value;
                    if (val is int viewMode)
                        modbusTester.registri[e.RowIndex].viewMode = FieldBusRegisterTester.ParseShowMode(viewMode);
                }
            }
        }

        private void ModificaValoreRegistro(int index)
        {
            // Writes are offered only while the polling thread runs, and never for read-only
            // registers. Text registers go to WriteString; all other types go to WriteValue with
            // the row's view mode, so input is read in the format shown.
            if (index < 0) return;

            if (commThread != null)
            {
                DataGridViewCell cell = dataGridView1.Rows[index].Cells["value"];
                if (cell != null)
                {
                    FieldBusRegisterTester regInfo = modbusTester.registri[index];
                    var rinfo = regInfo.baseInfo.register.Info;

                    if (rinfo.AccessMode == FieldBusRegisterInfo.RegAccess.READONLY) return;

                    // The value cell holds the text written by AggiornaRigha, or "" before the
                    // first poll; a cell holding anything that is not a string skips the write.
                    if (cell.Value is string value)
                    {
                        switch (rinfo.ValueType)
                        {
                            case FieldBusRegisterInfo.ValType.TEXT:
                                WriteString(regInfo.baseInfo.register.Address, rinfo, value);
                                break;
                            default:
                                WriteValue(regInfo.baseInfo.register.Address, rinfo, regInfo.viewMode, value);
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Asks for the new text in an input box; Cancel and empty input both return "", and then
        /// nothing is written. A register with size 0 skips the prompt. The register's size is
        /// passed to tester.WriteString with the text.
        /// </summary>
        private void WriteString(ushort address, PressRight.FieldBusRegisterInfo info, string value)
        {
            ushort size = (ushort)info.Size;
            if (size > 0)
            {
                string testo = Interaction.InputBox("inseritre il testo");
                if (testo != "")
                {
                    tester.WriteString(address, testo, size);
                }
            }
        }

        /// <summary>
        /// FInputValue receives the current text, the view mode and the register info. A size above
        /// 2 writes a UInt32, otherwise a UInt16: size 4 goes to WriteUInt32 and size 2 to
        /// WriteUInt16.
        /// </summary>
        private void WriteValue(ushort address, PressRight.FieldBusRegisterInfo info, FieldBusRegisterTester.showMode mode, string value)
        {
            FInputValue dialog = new FInputValue(address, value, mode, info);
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                if (info.Size > 2)
                {
                    tester.WriteUInt32(address, (UInt32)dialog.Value);
                }
                else
                {
                    tester.WriteUInt16(address, (UInt16)dialog.Value);
                }
            }
        }

        private void FModbusTcpTester_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Gives focus back to the form passed to the constructor.
            formMain.Activate();
        }

        private void btnRemove_Click(object sender, EventArgs e)
        {
            // Indexes are copied out first, because each removal deletes a grid row through
            // ElementoRimosso and so changes SelectedRows. They are then passed to
            // RemoveRegisterAt from the last collected to the first.
            List<int> indici = new List<int>();
            foreach (DataGridViewRow item in dataGridView1.SelectedRows)
            {
                indici.Add(item.Index);
            }

            for (int i = indici.Count - 1; i >= 0; i--)
            {
                modbusTester.RemoveRegisterAt(indici[i]);
            }
        }

        //**************************************************************

        private void ModbusCore_ElementoSpostato(object sender, ElementoSpostatoEventArgs e)
        {
            // Moves the row by removing it and inserting the same object at Indice2, so its cells
            // keep their values.
            DataGridViewRow row = dataGridView1.Rows[e.Indice1];
            dataGridView1.Rows.RemoveAt(e.Indice1);
            dataGridView1.Rows.Insert(e.Indice2, row);
        }

        private void ModbusCore_ElementoRimosso(object sender, ElementoRimossoEventArgs e)
        {
            // The grid removal follows the core removal, keeping row and list indexes equal.
            dataGridView1.Rows.RemoveAt(e.Indice);
        }

        private void ModbusCore_ElementoAggiunto(object sender, ElementoAggiuntoEventArgs e)
        {
            // The access cell holds the RegAccess value and the mode cell an int, which are the
            // types CellFormatting and CellValueChanged test for. The value cell stays empty until
            // the first poll.
            PressRight.FieldBusRegister regTest = e.Elemento.baseInfo.register;
            PressRight.FieldBusRegisterInfo regInfo = regTest.Info;

            int index = dataGridView1.Rows.Add();
            dataGridView1.Rows[index].Cells["address"].Value = regTest.Address;
            dataGridView1.Rows[index].Cells["name"].Value = regInfo.Name;
            dataGridView1.Rows[index].Cells["description"].Value = regInfo.Description;
            dataGridView1.Rows[index].Cells["size"].Value = regInfo.Size;
            dataGridView1.Rows[index].Cells["access"].Value = regInfo.AccessMode;
            dataGridView1.Rows[index].Cells["value"].Value = "";
            dataGridView1.Rows[index].Cells["mode"].Value = (int)e.Elemento.viewMode;

            // Read-only registers get a plain empty text cell in place of the writer button. A
            // click there still reaches ModificaValoreRegistro, which returns early for READONLY.
            if (regInfo.AccessMode == FieldBusRegisterInfo.RegAccess.READONLY)
            {
                DataGridViewTextBoxCell cell = new DataGridViewTextBoxCell();
                cell.Value = string.Empty;
                dataGridView1.Rows[index]
                    .Cells["writer"] = cell;
            }
        }

        private void AggiungiRegistro(FieldBusRegisterTester item)
        {
            // Same path as the add button: the grid row appears through ElementoAggiunto.
            modbusTester.AddRegisterToList(item);
        }

        private void EliminaRegistro(int riga)
        {
            // The grid row goes away when the core raises ElementoRimosso.
            modbusTester.RemoveRegisterAt(riga);
        }

        private void SpostaRiga(int rowIndex, int newPosition)
        {
            // Both indexes must be existing grid rows; anything out of range is ignored without
            // touching the core.
            if (newPosition < 0 || newPosition >= dataGridView1.Rows.Count) return;
            if (rowIndex < 0 || rowIndex >= dataGridView1.Rows.Count) return;

            modbusTester.SwapRegisters(rowIndex, newPosition);
        }

        #endregion

        #region CONNECTION

        private void CambiaStatoConnessione()
        {
            // Follows the link state reported by the core, not the thread. Connected shows black
            // bold labels and an enabled Send button; disconnected shows gray regular labels.
            bool active = modbusTester.Active;

            btnInviaComando.Enabled = active;
            // The register source is locked while connected, because emulaFieldBus was fixed at
            // connect time.
            cbOrigineRegistri.Enabled = !active;

            if (active)
            {
                textStatus.Text = "Connected";
                btnConnetti.Text = "&Disconnetti";

                txName.ForeColor = System.Drawing.Color.Black;
                txIP.ForeColor = System.Drawing.Color.Black;

                txName.Font = new Font(txName.Font, FontStyle.Bold);
                txIP.Font = new Font(txIP.Font, FontStyle.Bold);
            }
            else
            {
                textStatus.Text = "Not connected";
                btnConnetti.Text = "&Connetti...";

                txName.ForeColor = System.Drawing.Color.Gray;
                txIP.ForeColor = System.Drawing.Color.Gray;

                txName.Font = new Font(txName.Font, FontStyle.Regular);
                txIP.Font = new Font(txIP.Font, FontStyle.Regular);
            }
        }

        private void btnInviaComando_Click(object sender, EventArgs e)
        {
            // Text that is not a whole number from 0 to 65535, such as "-1" or "70000", is ignored
            // without a message.
            if (UInt16.TryParse(txCommand.Text, out UInt16 value))
                InviaComando(value);
        }

        private void btnSelectCommand_Click(object sender, EventArgs e)
        {
            // The dialog lists the catalogue. On OK the chosen code goes into the text box, and it
            // is sent only when the link is active.
            using (FSelectFieldBusCommand dlg = new FSelectFieldBusCommand(elencoComandi.List))
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    txCommand.Text = dlg.Command.ToString();
                    if (modbusTester.Active)
                        InviaComando(dlg.Command);
                }
            }
        }

        private void InviaComando(ushort comando)
        {
            // The command code is written as a UInt16 at register address 24 through tester, then
            // logged in the history grid.
            tester.WriteUInt16(24, comando);
            AddCommand(dgvComandi, comando);
        }

        private void AddCommand(DataGridView dataGrid, ushort command)
        {
            // A code that is in the catalogue is shown as "name - description" with the
            // description as tooltip; an unknown code gets an empty name. The new row is selected
            // and scrolled into view.
            int index = dataGrid.Rows.Add();
            dataGrid.Rows[index].Cells["code"].Value = command;
            if (elencoComandi.List.TryGetValue(command, out FieldBusCommandsInfo comandoInfo))
            {
                dataGrid.Rows[index].Cells["name"].Value = comandoInfo.Name + " - " + comandoInfo.Description;
                dataGrid.Rows[index].Cells["name"].ToolTipText = comandoInfo.Description;
            }
            else
            {
                dataGrid.Rows[index].Cells["name"].Value = string.Empty;
            }
            dataGrid.ClearSelection();
            dataGrid.Rows[index].Selected = true;
            dataGrid.FirstDisplayedScrollingRowIndex = index;
        }

        private void DgvComandi_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            // Resending is refused while the link is down; the cell value is parsed back to a
            // UInt16 before being sent.
            if (e.RowIndex < 0 || !modbusTester.Active) return;
            var value = dgvComandi.Rows[e.RowIndex].Cells["code"].Value;
            if (value != null && UInt16.TryParse(value.ToString(), out UInt16 intVal))
            {
                txCommand.Text = intVal.ToString();
                InviaComando(intVal);
            }
        }

        #region CONNECTION COMMAND HANDLER

        /// <summary>
        /// Verifica se la connessione attiva.
        /// </summary>
        private bool ConnessioneAttiva()
        {
            // True while the polling thread exists, even when the link is down and reconnecting;
            // modbusTester.Active reports the link itself.
            return commThread != null;
        }

        private void btnConnetti_Click(object sender, EventArgs e)
        {
            // Starts a connection when no thread exists, otherwise asks the running thread to
            // stop.
            if (!ConnessioneAttiva())
            {
                ConnectCommand();
            }
            else
            {
                DisattivaConnessione();
            }
        }

        private void cbOrigineRegistri_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Lo fa degli stati intermedi dell'inizializzazione.
            if (gestoreTabella == null || ConnessioneAttiva()) return;

            if (UsaConfigurazioneFieldBusStrumento)
            {
                modbusTester.ClearRegistersList();
                dataGridView1.Rows.Clear();
            }
            else
            {
                CaricaElencoRegistriDaDisco(Properties.Settings.Default.ModbusTesterRegisters);
            }
        }

        private void ConnectCommand()
        {
            // Only Ethernet ports are offered, and the last saved port is preselected.
            SceltaStrumento sceglitore = new SceltaStrumento(null);
            sceglitore.ShowEthernet = true;
            sceglitore.ShowUsb = false;
            sceglitore.ShowSerialPorts = false;
            sceglitore.Porta = Properties.Settings.Default.CommPort;
            if (sceglitore.ShowDialog() == DialogResult.OK)
            {
                // The chosen port must start with "IP:" and be longer than 4 characters. The text
                // after the prefix, less a ":port" of the framed protocol, is used as the device
                // address. Any other port is ignored.
                if (sceglitore.Porta.Length > 4)
                {
                    if (sceglitore.Porta.Substring(0, 3) == "IP:")
                    {
                        // The port is saved only when it was accepted as an IP port.
                        Properties.Settings.Default.CommPort = sceglitore.Porta;
                        AttivaConnessione(sceglitore.Porta.Substring(3).Split(':')[0]);
                    }
                }
            }
        }

        private void AttivaConnessione(string ipAddress)
        {
            // The register source and address are fixed before the thread starts. shouldStop is
            // cleared before Start, so the new loop does not exit at once after an earlier stop.
            emulaFieldBus = UsaConfigurazioneFieldBusStrumento;
            this.ipAddress = ipAddress;

            if (emulaFieldBus)
            {
                CaricaElencoRegistriDaStrumento();
            }
            // Parte con la configurazione standard di base.
            shouldStop = false;
            commThread = new Thread(new ThreadStart(GestioneComunicazione));
            commThread.Start();
        }

        private void DisattivaConnessione()
        {
            // Only asks the loop to stop. The thread disconnects and clears commThread at its end,
            // so until then ConnessioneAttiva stays true and the button still calls this method.
            shouldStop = true;
            modbusTester.CambiaStatoConnessione(false);
        }

        /// <summary>
        /// Set by AttivaConnessione and cleared by the thread itself as its last step; FormClosing
        /// and ConnessioneAttiva both test it.
        /// </summary>
        private Thread commThread = null;
        private bool shouldStop;
        private Form formMain;
        private GestioneTabellaRegistri gestoreTabella;

        /// <summary>
        /// A new connection object is made for each connection run by GestioneComunicazione.
        /// </summary>
        private PRModbusPrimitive modbus;

        private void GestioneComunicazione()
        {
            Stopwatch chronoLibero = Stopwatch.StartNew();

            // The mutex name includes the address, so it is one named mutex per device; it is
            // handed to the core and is not acquired in this method.
            string mutexName = "Lanvotro_Modbus_" + ipAddress;
            Mutex globalMutex = new Mutex(false, mutexName);
            modbus = new PRModbusPrimitive(ipAddress, null);

            modbusTester.GestioneComunicazione(modbus, globalMutex);
            // Each cycle reconnects if needed, polls the table registers and the status word, then
            // lets tester send pending writes. Connect exceptions are ignored and the next cycle
            // tries again half a second later.
            while (!shouldStop)
            {
                if (!modbus.IsConnected)
                {
                    try
                    {
                        modbus.Connect();
                    }
                    catch (Exception) { Thread.Sleep(500); }
                    if (modbus.IsConnected)
                    {
                        chronoLibero.Restart();
                    }
                }
                // The window shows the state of the link itself: connected, lost or never made.
                if (modbus.IsConnected != modbusTester.Active)
                    modbusTester.CambiaStatoConnessione(modbus.IsConnected);

                // Device info is read on every cycle, before the register table and the status
                // word.
                modbusTester.LeggiInfoBase();

                LeggiRegistriTabella(dataGridView1);
                LeggiStatus();
            }

            // After a stop: disconnect, report the link as inactive, then clear commThread last;
            // FormClosing waits for this final step.
            modbus.Disconnect();
            modbusTester.CambiaStatoConnessione(false);
            commThread = null;
        }

        private bool LeggiRegistriTabella(DataGridView dataGridView1)
        {
            bool statusReaded = false;

            ushort statusValue = 0;

            // No reads happen while disconnected; the outer loop retries the connection.
            if (!modbus.IsConnected)
            {
                return false;
            }

            // Effettua la lettura di tutti i valori assegnati agli indirizzi in tabella. L'elenco
            // cambia solo sul thread della UI (pulsanti, spostamenti): se ne legge una copia presa là.
            FieldBusRegisterTester[] elenco = (FieldBusRegisterTester[])this.Invoke(new Func<FieldBusRegisterTester[]>(modbusTester.registri.ToArray));
            for (int i = 0; i < elenco.Length; i++)
            {
                var infoRegistro = elenco[i].baseInfo;
                if (modbusTester.LeggiRegistro(infoRegistro))
                {
                    // This runs on the polling thread. Invoke runs the row update on the UI thread
                    // and blocks until it is done. Index i is also the grid row, because the grid
                    // follows the register list through the Elemento events; if the user changed
                    // the list meanwhile, AggiornaRigha shows the register now at row i, or skips a
                    // row that is gone.
                    this.Invoke(new Action<int>(AggiornaRigha), new object[] { i });
                }
            }

            // The status word is read from address 0x0001 on every cycle; a failed read leaves the
            // boxes as they were.
            if (!statusReaded)
            {
                if (modbus.IsConnected)
                {
                    try
                    {
                        statusValue = modbus.ReadUInt16(0x0001);
                        statusReaded = true;
                    }
                    catch (Exception exc)
                    {
                    }
                }
            }
            if (statusReaded)
            {
                AggiornaStatus(statusValue);
            }
            // Writes made from the UI are sent after the reads. Any exception is swallowed so the
            // loop keeps running.
            try
            {
                tester.WriteRegisters(modbus);
            }
            catch (Exception e)
            { }

            return false;
        }

        private void LeggiStatus()
        {
        }

        #endregion

        #endregion

        #region Dispose

        /// <summary>
        ///  Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // components holds the BindingSource created in InitializeComponent; it is disposed
            // only on the managed path.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            dataGridView1 = new System.Windows.Forms.DataGridView();
            btnConnetti = new System.Windows.Forms.Button();
            txName = new System.Windows.Forms.Label();
            txIP = new System.Windows.Forms.Label();
            btnAdd = new System.Windows.Forms.Button();
            btnRemove = new System.Windows.Forms.Button();
            groupBox3 = new System.Windows.Forms.GroupBox();
            statusBit15 = new System.Windows.Forms.CheckBox();
            statusBit14 = new System.Windows.Forms.CheckBox();
            statusBit13 = new System.Windows.Forms.CheckBox();
            statusBit12 = new System.Windows.Forms.CheckBox();
            statusBit11 = new System.Windows.Forms.CheckBox();
            statusBit10 = new System.Windows.Forms.CheckBox();
            statusBit09 = new System.Windows.Forms.CheckBox();
            statusBit08 = new System.Windows.Forms.CheckBox();
            statusBit07 = new System.Windows.Forms.CheckBox();
            statusBit06 = new System.Windows.Forms.CheckBox();
            statusBit05 = new System.Windows.Forms.CheckBox();
            statusBit04 = new System.Windows.Forms.CheckBox();
            statusBit03 = new System.Windows.Forms.CheckBox();
            statusBit02 = new System.Windows.Forms.CheckBox();
            statusBit01 = new System.Windows.Forms.CheckBox();
            statusBit00 = new System.Windows.Forms.CheckBox();
            groupBox1 = new System.Windows.Forms.GroupBox();
            btnInviaComando = new System.Windows.Forms.Button();
            btnSelectCommand = new System.Windows.Forms.Button();
            txCommand = new System.Windows.Forms.TextBox();
            label3 = new System.Windows.Forms.Label();
            dgvComandi = new System.Windows.Forms.DataGridView();
            textStatus = new System.Windows.Forms.Label();
            lbOrigineRegistri = new System.Windows.Forms.Label();
            cbOrigineRegistri = new System.Windows.Forms.ComboBox();
            bindingSource1 = new System.Windows.Forms.BindingSource(components);
            ((ISupportInitialize)dataGridView1).BeginInit();
            groupBox3.SuspendLayout();
            groupBox1.SuspendLayout();
            ((ISupportInitialize)dgvComandi).BeginInit();
            ((ISupportInitialize)bindingSource1).BeginInit();
            SuspendLayout();
            // 
            // dataGridView1
            // 
            dataGridView1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            dataGridView1.BackgroundColor = SystemColors.Window;
            dataGridView1.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dataGridView1.Location = new System.Drawing.Point(12, 38);
            dataGridView1.Name = "dataGridView1";
            dataGridView1.Size = new System.Drawing.Size(523, 343);
            dataGridView1.TabIndex = 0;
            // 
            // btnConnetti
            // 
            btnConnetti.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            btnConnetti.Location = new System.Drawing.Point(12, 387);
            btnConnetti.Name = "btnConnetti";
            btnConnetti.Size = new System.Drawing.Size(107, 44);
            btnConnetti.TabIndex = 1;
            btnConnetti.Text = "&Connetti...";
            btnConnetti.UseVisualStyleBackColor = true;
            btnConnetti.Click += btnConnetti_Click;
            // 
            // txName
            // 
            txName.AutoSize = true;
            txName.Location = new System.Drawing.Point(16, 15);
            txName.Name = "txName";
            txName.Size = new System.Drawing.Size(73, 13);
            txName.TabIndex = 2;
            txName.Text = "Device name:";
            // 
            // txIP
            // 
            txIP.AutoSize = true;
            txIP.Location = new System.Drawing.Point(225, 15);
            txIP.Name = "txIP";
            txIP.Size = new System.Drawing.Size(97, 13);
            txIP.TabIndex = 4;
            txIP.Text = "Device &IP address:";
            // 
            // btnAdd
            // 
            btnAdd.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnAdd.Location = new System.Drawing.Point(428, 387);
            btnAdd.Name = "btnAdd";
            btnAdd.Size = new System.Drawing.Size(107, 33);
            btnAdd.TabIndex = 7;
            btnAdd.Text = "Aggiungi registro...";
            btnAdd.UseVisualStyleBackColor = true;
            btnAdd.Click += btnAddRegistro_Click;
            // 
            // btnRemove
            // 
            btnRemove.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnRemove.Location = new System.Drawing.Point(315, 387);
            btnRemove.Name = "btnRemove";
            btnRemove.Size = new System.Drawing.Size(107, 33);
            btnRemove.TabIndex = 8;
            btnRemove.Text = "Remove";
            btnRemove.UseVisualStyleBackColor = true;
            btnRemove.Click += btnRemove_Click;
            // 
            // groupBox3
            // 
            groupBox3.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            groupBox3.Controls.Add(statusBit15);
            groupBox3.Controls.Add(statusBit14);
            groupBox3.Controls.Add(statusBit13);
            groupBox3.Controls.Add(statusBit12);
            groupBox3.Controls.Add(statusBit11);
            groupBox3.Controls.Add(statusBit10);
            groupBox3.Controls.Add(statusBit09);
            groupBox3.Controls.Add(statusBit08);
            groupBox3.Controls.Add(statusBit07);
            groupBox3.Controls.Add(statusBit06);
            groupBox3.Controls.Add(statusBit05);
            groupBox3.Controls.Add(statusBit04);
            groupBox3.Controls.Add(statusBit03);
            groupBox3.Controls.Add(statusBit02);
            groupBox3.Controls.Add(statusBit01);
            groupBox3.Controls.Add(statusBit00);
            groupBox3.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            groupBox3.Location = new System.Drawing.Point(541, 12);
            groupBox3.Name = "groupBox3";
            groupBox3.Size = new System.Drawing.Size(315, 208);
            groupBox3.TabIndex = 59;
            groupBox3.TabStop = false;
            groupBox3.Text = "Status bits";
            // 
            // statusBit15
            // 
            statusBit15.AutoSize = true;
            statusBit15.Enabled = false;
            statusBit15.Location = new System.Drawing.Point(156, 181);
            statusBit15.Name = "statusBit15";
            statusBit15.Size = new System.Drawing.Size(93, 19);
            statusBit15.TabIndex = 15;
            statusBit15.Text = "checkBox15";
            statusBit15.UseVisualStyleBackColor = true;
            // 
            // statusBit14
            // 
            statusBit14.AutoSize = true;
            statusBit14.Enabled = false;
            statusBit14.Location = new System.Drawing.Point(156, 158);
            statusBit14.Name = "statusBit14";
            statusBit14.Size = new System.Drawing.Size(93, 19);
            statusBit14.TabIndex = 14;
            statusBit14.Text = "checkBox14";
            statusBit14.UseVisualStyleBackColor = true;
            // 
            // statusBit13
            // 
            statusBit13.AutoSize = true;
            statusBit13.Enabled = false;
            statusBit13.Location = new System.Drawing.Point(156, 135);
            statusBit13.Name = "statusBit13";
            statusBit13.Size = new System.Drawing.Size(93, 19);
            statusBit13.TabIndex = 13;
            statusBit13.Text = "checkBox13";
            statusBit13.UseVisualStyleBackColor = true;
            // 
            // statusBit12
            // 
            statusBit12.AutoSize = true;
            statusBit12.Enabled = false;
            statusBit12.Location = new System.Drawing.Point(156, 112);
            statusBit12.Name = "statusBit12";
            statusBit12.Size = new System.Drawing.Size(93, 19);
            statusBit12.TabIndex = 12;
            statusBit12.Text = "checkBox12";
            statusBit12.UseVisualStyleBackColor = true;
            // 
            // statusBit11
            // 
            statusBit11.AutoSize = true;
            statusBit11.Enabled = false;
            statusBit11.Location = new System.Drawing.Point(156, 89);
            statusBit11.Name = "statusBit11";
            statusBit11.Size = new System.Drawing.Size(93, 19);
            statusBit11.TabIndex = 11;
            statusBit11.Text = "checkBox11";
            statusBit11.UseVisualStyleBackColor = true;
            // 
            // statusBit10
            // 
            statusBit10.AutoSize = true;
            statusBit10.Enabled = false;
            statusBit10.Location = new System.Drawing.Point(156, 66);
            statusBit10.Name = "statusBit10";
            statusBit10.Size = new System.Drawing.Size(93, 19);
            statusBit10.TabIndex = 10;
            statusBit10.Text = "checkBox10";
            statusBit10.UseVisualStyleBackColor = true;
            // 
            // statusBit09
            // 
            statusBit09.AutoSize = true;
            statusBit09.Enabled = false;
            statusBit09.Location = new System.Drawing.Point(156, 43);
            statusBit09.Name = "statusBit09";
            statusBit09.Size = new System.Drawing.Size(93, 19);
            statusBit09.TabIndex = 9;
            statusBit09.Text = "checkBox09";
            statusBit09.UseVisualStyleBackColor = true;
            // 
            // statusBit08
            // 
            statusBit08.AutoSize = true;
            statusBit08.Enabled = false;
            statusBit08.Location = new System.Drawing.Point(156, 20);
            statusBit08.Name = "statusBit08";
            statusBit08.Size = new System.Drawing.Size(93, 19);
            statusBit08.TabIndex = 8;
            statusBit08.Text = "checkBox08";
            statusBit08.UseVisualStyleBackColor = true;
            // 
            // statusBit07
            // 
            statusBit07.AutoSize = true;
            statusBit07.Enabled = false;
            statusBit07.Location = new System.Drawing.Point(6, 181);
            statusBit07.Name = "statusBit07";
            statusBit07.Size = new System.Drawing.Size(93, 19);
            statusBit07.TabIndex = 7;
            statusBit07.Text = "checkBox07";
            statusBit07.UseVisualStyleBackColor = true;
            // 
            // statusBit06
            // 
            statusBit06.AutoSize = true;
            statusBit06.Enabled = false;
            statusBit06.Location = new System.Drawing.Point(6, 158);
            statusBit06.Name = "statusBit06";
            statusBit06.Size = new System.Drawing.Size(93, 19);
            statusBit06.TabIndex = 6;
            statusBit06.Text = "checkBox06";
            statusBit06.UseVisualStyleBackColor = true;
            // 
            // statusBit05
            // 
            statusBit05.AutoSize = true;
            statusBit05.Enabled = false;
            statusBit05.Location = new System.Drawing.Point(6, 135);
            statusBit05.Name = "statusBit05";
            statusBit05.Size = new System.Drawing.Size(93, 19);
            statusBit05.TabIndex = 5;
            statusBit05.Text = "checkBox05";
            statusBit05.UseVisualStyleBackColor = true;
            // 
            // statusBit04
            // 
            statusBit04.AutoSize = true;
            statusBit04.Enabled = false;
            statusBit04.Location = new System.Drawing.Point(6, 112);
            statusBit04.Name = "statusBit04";
            statusBit04.Size = new System.Drawing.Size(93, 19);
            statusBit04.TabIndex = 4;
            statusBit04.Text = "checkBox04";
            statusBit04.UseVisualStyleBackColor = true;
            // 
            // statusBit03
            // 
            statusBit03.AutoSize = true;
            statusBit03.Enabled = false;
            statusBit03.Location = new System.Drawing.Point(6, 89);
            statusBit03.Name = "statusBit03";
            statusBit03.Size = new System.Drawing.Size(93, 19);
            statusBit03.TabIndex = 3;
            statusBit03.Text = "checkBox03";
            statusBit03.UseVisualStyleBackColor = true;
            // 
            // statusBit02
            // 
            statusBit02.AutoSize = true;
            statusBit02.Enabled = false;
            statusBit02.Location = new System.Drawing.Point(6, 66);
            statusBit02.Name = "statusBit02";
            statusBit02.Size = new System.Drawing.Size(93, 19);
            statusBit02.TabIndex = 2;
            statusBit02.Text = "checkBox02";
            statusBit02.UseVisualStyleBackColor = true;
            // 
            // statusBit01
            // 
            statusBit01.AutoSize = true;
            statusBit01.Enabled = false;
            statusBit01.Location = new System.Drawing.Point(6, 43);
            statusBit01.Name = "statusBit01";
            statusBit01.Size = new System.Drawing.Size(93, 19);
            statusBit01.TabIndex = 1;
            statusBit01.Text = "checkBox01";
            statusBit01.UseVisualStyleBackColor = true;
            // 
            // statusBit00
            // 
            statusBit00.AutoSize = true;
            statusBit00.Enabled = false;
            statusBit00.Location = new System.Drawing.Point(6, 20);
            statusBit00.Name = "statusBit00";
            statusBit00.Size = new System.Drawing.Size(93, 19);
            statusBit00.TabIndex = 0;
            statusBit00.Text = "checkBox00";
            statusBit00.UseVisualStyleBackColor = true;
            // 
            // groupBox1
            // 
            groupBox1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right;
            groupBox1.Controls.Add(btnInviaComando);
            groupBox1.Controls.Add(btnSelectCommand);
            groupBox1.Controls.Add(txCommand);
            groupBox1.Controls.Add(label3);
            groupBox1.Controls.Add(dgvComandi);
            groupBox1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            groupBox1.Location = new System.Drawing.Point(541, 226);
            groupBox1.Name = "groupBox1";
            groupBox1.Size = new System.Drawing.Size(315, 198);
            groupBox1.TabIndex = 60;
            groupBox1.TabStop = false;
            groupBox1.Text = "Control";
            // 
            // btnInviaComando
            // 
            btnInviaComando.Location = new System.Drawing.Point(249, 16);
            btnInviaComando.Name = "btnInviaComando";
            btnInviaComando.Size = new System.Drawing.Size(60, 24);
            btnInviaComando.TabIndex = 4;
            btnInviaComando.Text = "&Send";
            btnInviaComando.UseVisualStyleBackColor = true;
            btnInviaComando.Click += btnInviaComando_Click;
            // 
            // btnSelectCommand
            // 
            btnSelectCommand.Location = new System.Drawing.Point(183, 16);
            btnSelectCommand.Name = "btnSelectCommand";
            btnSelectCommand.Size = new System.Drawing.Size(60, 24);
            btnSelectCommand.TabIndex = 3;
            btnSelectCommand.Text = "Selec&t...";
            btnSelectCommand.UseVisualStyleBackColor = true;
            btnSelectCommand.Click += btnSelectCommand_Click;
            // 
            // txCommand
            // 
            txCommand.Location = new System.Drawing.Point(91, 18);
            txCommand.Name = "txCommand";
            txCommand.Size = new System.Drawing.Size(86, 21);
            txCommand.TabIndex = 2;
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.Location = new System.Drawing.Point(6, 21);
            label3.Name = "label3";
            label3.Size = new System.Drawing.Size(68, 15);
            label3.TabIndex = 1;
            label3.Text = "&Command:";
            // 
            // dgvComandi
            // 
            dgvComandi.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            dgvComandi.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dgvComandi.Location = new System.Drawing.Point(6, 49);
            dgvComandi.Name = "dgvComandi";
            dgvComandi.Size = new System.Drawing.Size(303, 143);
            dgvComandi.TabIndex = 0;
            // 
            // textStatus
            // 
            textStatus.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            textStatus.Location = new System.Drawing.Point(410, 15);
            textStatus.Name = "textStatus";
            textStatus.Size = new System.Drawing.Size(125, 20);
            textStatus.TabIndex = 61;
            textStatus.Text = "textStatus";
            // 
            // lbOrigineRegistri
            // 
            lbOrigineRegistri.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            lbOrigineRegistri.AutoSize = true;
            lbOrigineRegistri.Location = new System.Drawing.Point(125, 387);
            lbOrigineRegistri.Name = "lbOrigineRegistri";
            lbOrigineRegistri.Size = new System.Drawing.Size(78, 13);
            lbOrigineRegistri.TabIndex = 62;
            lbOrigineRegistri.Text = "Lista registri:";
            // 
            // cbOrigineRegistri
            // 
            cbOrigineRegistri.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            cbOrigineRegistri.DropDownStyle = ComboBoxStyle.DropDownList;
            cbOrigineRegistri.FormattingEnabled = true;
            cbOrigineRegistri.Items.AddRange(new object[] { "Lista personalizzata", "Configurazione bus di campo dello strumento" });
            cbOrigineRegistri.Location = new System.Drawing.Point(125, 404);
            cbOrigineRegistri.Name = "cbOrigineRegistri";
            cbOrigineRegistri.Size = new System.Drawing.Size(184, 21);
            cbOrigineRegistri.TabIndex = 63;
            cbOrigineRegistri.SelectedIndexChanged += cbOrigineRegistri_SelectedIndexChanged;
            // 
            // FModbusTcpTester
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(868, 436);
            Controls.Add(cbOrigineRegistri);
            Controls.Add(lbOrigineRegistri);
            Controls.Add(textStatus);
            Controls.Add(groupBox1);
            Controls.Add(groupBox3);
            Controls.Add(btnRemove);
            Controls.Add(btnAdd);
            Controls.Add(txIP);
            Controls.Add(txName);
            Controls.Add(btnConnetti);
            Controls.Add(dataGridView1);
            MinimumSize = new System.Drawing.Size(822, 466);
            Name = "FModbusTcpTester";
            Text = "FielBus Tester";
            FormClosing += FModbusTcpTester_FormClosing;
            FormClosed += FModbusTcpTester_FormClosed;
            Load += FModbusTcpTester_Load;
            ((ISupportInitialize)dataGridView1).EndInit();
            groupBox3.ResumeLayout(false);
            groupBox3.PerformLayout();
            groupBox1.ResumeLayout(false);
            groupBox1.PerformLayout();
            ((ISupportInitialize)dgvComandi).EndInit();
            ((ISupportInitialize)bindingSource1).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.DataGridView dataGridView1;
        private System.Windows.Forms.Button btnConnetti;
        private System.Windows.Forms.Label txName;
        private System.Windows.Forms.Label txIP;
        private System.Windows.Forms.Button btnAdd;
        private System.Windows.Forms.Button btnRemove;
        private System.Windows.Forms.GroupBox groupBox3;
        /// <summary>
        /// The sixteen status boxes start disabled. CheckBoxStatus reaches them by bit index, and
        /// AggiornaNomiStatusBit sets their labels and enabled state.
        /// </summary>
        private System.Windows.Forms.CheckBox statusBit15;
        private System.Windows.Forms.CheckBox statusBit14;
        private System.Windows.Forms.CheckBox statusBit13;
        private System.Windows.Forms.CheckBox statusBit12;
        private System.Windows.Forms.CheckBox statusBit11;
        private System.Windows.Forms.CheckBox statusBit10;
        private System.Windows.Forms.CheckBox statusBit09;
        private System.Windows.Forms.CheckBox statusBit08;
        private System.Windows.Forms.CheckBox statusBit07;
        private System.Windows.Forms.CheckBox statusBit06;
        private System.Windows.Forms.CheckBox statusBit05;
        private System.Windows.Forms.CheckBox statusBit04;
        private System.Windows.Forms.CheckBox statusBit03;
        private System.Windows.Forms.CheckBox statusBit02;
        private System.Windows.Forms.CheckBox statusBit01;
        private System.Windows.Forms.CheckBox statusBit00;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Button btnSelectCommand;
        private System.Windows.Forms.TextBox txCommand;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.DataGridView dgvComandi;
        private System.Windows.Forms.Button btnInviaComando;
        private System.Windows.Forms.Label textStatus;
        private System.Windows.Forms.Label lbOrigineRegistri;
        /// <summary>
        /// Item 0 is the custom list and item 1 the instrument's fieldbus configuration, which
        /// UsaConfigurazioneFieldBusStrumento tests.
        /// </summary>
        private System.Windows.Forms.ComboBox cbOrigineRegistri;
        private System.Windows.Forms.BindingSource bindingSource1;

        /// <summary>
        /// Modal picker for the command catalogue, showing code, name and description. Only a
        /// double-click on a row sets Command and closes with OK; closing any other way leaves the
        /// result as Cancel.
        /// </summary>
        private sealed class FSelectFieldBusCommand : Form
        {
            /// <summary>
            /// Meaningful only after ShowDialog returns OK.
            /// </summary>
            public ushort Command { get; private set; }
            private readonly DataGridView commandList = new DataGridView();

            public FSelectFieldBusCommand(Dictionary<ushort, FieldBusCommandsInfo> commands)
            {
                Text = "Seleziona comando";
                StartPosition = FormStartPosition.CenterParent;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false;
                MinimizeBox = false;
                ShowInTaskbar = false;

                // Adatta la finestra alla lista comandi.
                ClientSize = new System.Drawing.Size(620, 340);

                // INIZIALIZZA LA LISTA COMANDI
                {
                    commandList.AllowUserToAddRows = false;
                    commandList.AllowUserToDeleteRows = false;
                    commandList.AllowUserToResizeRows = false;
                    commandList.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                    commandList.Location = new System.Drawing.Point(12, 12);
                    commandList.MultiSelect = false;
                    commandList.ReadOnly = true;
                    commandList.RowHeadersVisible = false;
                    commandList.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
                    commandList.Size = new System.Drawing.Size(596, 316);

                    // Codice.
                    DataGridViewTextBoxColumn column1 = new DataGridViewTextBoxColumn();
                    column1.HeaderText = "Codice";
                    column1.Name = "code";
                    column1.SortMode = DataGridViewColumnSortMode.NotSortable;
                    column1.Width = 55;

                    // Nome.
                    DataGridViewTextBoxColumn column2 = new DataGridViewTextBoxColumn();
                    column2.HeaderText = "Comando";
                    column2.Name = "name";
                    column2.SortMode = DataGridViewColumnSortMode.NotSortable;
                    column2.Width = 170;

                    // Description.
                    DataGridViewTextBoxColumn column3 = new DataGridViewTextBoxColumn();
                    column3.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                    column3.HeaderText = "Descrizione";
                    column3.Name = "description";
                    column3.SortMode = DataGridViewColumnSortMode.NotSortable;

                    commandList.Columns.Add(column1);
                    commandList.Columns.Add(column2);
                    commandList.Columns.Add(column3);

                    // Aggiunge la lista dei comandi nel Programma.
                    List<ushort> keys = new List<ushort>(commands.Keys);
                    // Keys are sorted so rows list codes in ascending order, whatever order the
                    // dictionary holds them in.
                    keys.Sort();
                    foreach (var key in keys)
                    {
                        FieldBusCommandsInfo comando = commands[key];
                        commandList.Rows.Add(key, comando.Name, comando.Description);
                    }

                    // Evidenzia il primo elemento della comandList.
                    if (commandList.Rows.Count > 0)
                    {
                        // An empty catalogue leaves the list with no selection.
                        commandList.Rows[0].Selected = true;
                    }
                }

                commandList.CellDoubleClick += CommandList_CellDoubleClick;

                Controls.Add(commandList);
            }

            private void CommandList_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
            {
                // A header double-click gives row -1 and is ignored; the code cell is parsed back
                // to a ushort before it is accepted.
                if (e.RowIndex < 0) return;
                var value = commandList.Rows[e.RowIndex].Cells["code"].Value;
                if (value != null && ushort.TryParse(value.ToString(), out ushort intVal))
                {
                    Command = intVal;
                    DialogResult = DialogResult.OK;
                    this.Close();
                }
            }
        }
        #endregion
    }
}
