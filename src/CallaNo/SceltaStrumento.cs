/*
 * Shows a dialog that lists instrument connections and returns the one the user picks. Each grid
 * row is recognised by the string in its Tag. Ethernet devices found by LanInstrumentClient use
 * "MAC:...;IP:...", serial ports use "COM:..." and USB serial numbers from UsbPortV3 use
 * "USB:...". A fixed "ADD" row lets the user type an IP. Load clears the grid and starts a 400 ms
 * timer whose ticks add new entries and drop vanished ones. OK or a double-click decodes the
 * selected Tag into Porta, MacAddress and Mac. Closing waits for any running Ethernet scan before
 * the form really closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.Linq;
using System.Net.NetworkInformation;



namespace CallaNo
{
/// <summary>
/// Callers set ShowEthernet, ShowSerialPorts, ShowUsb, ShowUsbStartWith, ReturnMacAddress and Title
/// before the form loads, because the Load handler builds the list and applies the caption. After
/// an OK result they read Porta, MacAddress, Mac or PortaIp.
/// </summary>
public class SceltaStrumento : System.Windows.Forms.Form, ISelectDevice
{
	
	// Shared address/discovery client.
	private readonly BeldeBex.LanInstrumentClient Ethernet = new BeldeBex.LanInstrumentClient();
	/// <summary>
	/// Name cache looked up by row key, either "MAC:&lt;mac&gt;" or "USB:&lt;serial&gt;". A fresh
	/// instance is created each time the list is rebuilt, and an empty answer falls back to the
	/// discovery description or the model name.
	/// </summary>
	private BeldeBex.DeviceInfo KnowsDevices;
	/// <summary>
	/// Result of the last successful discovery. RemoveNonExistingEthernetDevices deletes every grid
	/// row whose MAC is absent from it, so it must be replaced before that method runs.
	/// </summary>
	private List<BeldeBex.DiscoveredInstrument> ethernetDevices = new List<BeldeBex.DiscoveredInstrument>();
	/// <summary>
	/// Set when the form starts closing; the timer tick checks it to stop scanning and close
	/// instead.
	/// </summary>
	private bool ChiudiForm = false;
	/// <summary>
	/// Set only by an accepted OK, so that a close deferred by FormClosing can put DialogResult
	/// back to OK.
	/// </summary>
	private bool ChiudiFormOK = false;
	/// <summary>
	/// True while RefreshEthernetDevicesAsync is awaiting discovery. It stops refreshes from
	/// overlapping and holds off closing.
	/// </summary>
	private bool ethernetScanInProgress;
	/// <summary>
	/// Timer ticks left before the next Ethernet refresh; at 1 or less the current tick refreshes.
	/// </summary>
	private int AttesaScanETH;
	/// <summary>
	/// Timer ticks left before the next USB scan; at 1 or less the current tick scans.
	/// </summary>
	private int AttesaScanUSB;
	/// <summary>
	/// Column keys. Cells are also addressed by index 0, 1 and 2 elsewhere, so the add order in
	/// SetupDataGridView must stay Name, Port, Info.
	/// </summary>
	private string ColumnName = "Name";
	private string ColumnPort = "Port";
	private string ColumnInfo = "Info";
// Required by the Windows Form Designer
	private System.ComponentModel.IContainer components = null;
	
    /// <summary>
    /// Chosen connection after OK: "IP:&lt;addr&gt;", a bare MAC, "COM:&lt;name&gt;" or
    /// "USB:&lt;serial&gt;". It is reset to empty at the start of each OK attempt.
    /// </summary>
    public string Porta { get; set; }
		
		
    /// <summary>
    /// Set only for an Ethernet pick: the first Tag part with its "MAC:" prefix kept.
    /// </summary>
    public string MacAddress { get; private set; }


    public bool ShowUsb { get; set; }

    public bool ShowEthernet { get; set; }

    public bool ShowSerialPorts { get; set; }

    /// <summary>
    /// When true, an Ethernet pick leaves Porta as the bare MAC and the grid shows the MAC in the
    /// Port column. When false, Porta becomes the "IP:" part of the Tag.
    /// </summary>
    public bool ReturnMacAddress { get; set; }


    /// <summary>
    /// Prefix, compared without case, that a new USB serial number must start with to be listed.
    /// </summary>
    public string ShowUsbStartWith { get; set; }
		
    public string Title { get; set; }

    private readonly System.Globalization.CultureInfo _culture;

    /// <summary>
    /// Same value as MacAddress with the "MAC:" prefix stripped.
    /// </summary>
    public string Mac { get; private set; }

    /// <summary>
    /// Returns the text after "IP:" up to the first colon, so "IP:host:port" gives "host". Any
    /// other Porta, or null, gives an empty string.
    /// </summary>
    public string PortaIp {
        get
        {
            if (Porta != null && Porta.StartsWith("IP:"))
            {
                string[] strArray = Porta.Substring(3).Split(':');
                return strArray[0];
            }
            else
                return "";
        }
    }

    /// <summary>
    /// Every source starts hidden, so a caller that sets no Show flag gets an empty grid, not even
    /// the ADD row. A null culture falls back to the current culture.
    /// </summary>
    public SceltaStrumento(System.Globalization.CultureInfo culture = null)
    {
        _culture = culture ?? System.Globalization.CultureInfo.CurrentCulture;
			//This call is required by the Windows Form Designer.
		InitializeComponent();
        SetupDataGridView();
        Title = "Scelta strumento Lanvotro";
        ShowUsbStartWith = "";
        ShowUsb = false;
        ShowEthernet = false;
        ShowSerialPorts = false;
    }
		
    /// <summary>
    /// Runs after the caller's settings are in place: it copies Title to the caption and builds the
    /// list, which also starts the polling timer.
    /// </summary>
    private void SceltaStrumento_Load(object sender, System.EventArgs e)
    {
        Text = Title;
        cmdCancel.Enabled = true;
        KeyPreview = true;
        timer1.Enabled = false;
        CreaListaStrumenti();
    }

    
    /// <summary>
    /// Makes the grid a read-only, single-row picker and creates the three columns; Info fills the
    /// remaining width.
    /// </summary>
    private void SetupDataGridView()
	{
		dataGridViewInstruments.AllowUserToAddRows = false;
		dataGridViewInstruments.AllowUserToDeleteRows = false;
		dataGridViewInstruments.AllowUserToResizeRows = false;
		dataGridViewInstruments.RowHeadersVisible = false;
		dataGridViewInstruments.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
		dataGridViewInstruments.MultiSelect = false;
		dataGridViewInstruments.ReadOnly = true;
		
		dataGridViewInstruments.BorderStyle = BorderStyle.None;
		dataGridViewInstruments.EnableHeadersVisualStyles = false;
		dataGridViewInstruments.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 10F, FontStyle.Regular);
		dataGridViewInstruments.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
		dataGridViewInstruments.DefaultCellStyle.Font = new Font("Segoe UI", 10F, FontStyle.Regular);
		dataGridViewInstruments.GridColor = Color.LightGray;
		dataGridViewInstruments.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;

        dataGridViewInstruments.Columns.Clear();
        dataGridViewInstruments.Columns.Add(ColumnName, "Name");
        dataGridViewInstruments.Columns.Add(ColumnPort, "Port");
        dataGridViewInstruments.Columns.Add(ColumnInfo, "Info");
        
        dataGridViewInstruments.Columns[ColumnName].Width = 130;
        dataGridViewInstruments.Columns[ColumnPort].Width = 140;
        dataGridViewInstruments.Columns[ColumnInfo].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
	}

		
		
    /// <summary>
    /// Rebuilds the grid from scratch: new name cache, no rows, then the ADD row and an immediate
    /// background scan when Ethernet is shown. The countdowns are then zeroed so the first tick
    /// scans USB and tries Ethernet again at once.
    /// </summary>
    private void CreaListaStrumenti()
    {
			//Rimuovo le vecchie righe dalla DataGridView
				
				
        KnowsDevices = new BeldeBex.DeviceInfo();
        dataGridViewInstruments.Rows.Clear();

			//Ethernet
        if (ShowEthernet)
        {
            AggiungiRigaAddIP();
            // The task is discarded and its own catch keeps discovery errors from surfacing. If
            // the first tick calls the refresh while this one runs, that call returns at once
            // because of ethernetScanInProgress.
            _ = RefreshEthernetDevicesAsync();
        }

			//USB
        AttesaScanUSB = 0;
        AttesaScanETH = 0;
        timer1.Interval = 400;
        timer1.Enabled = true;
    }
		
    /// <summary>
    /// Adds the fixed row tagged "ADD", which btnOK_Click turns into a manual IP prompt. The
    /// removal passes never delete it because its Tag has no MAC: or USB: part.
    /// </summary>
    private void AggiungiRigaAddIP()
    {
        var ipRow = new DataGridViewRow();
        ipRow.CreateCells(this.dataGridViewInstruments, new object[] { "➕ IP address..." });
        ipRow.Tag = "ADD";
        this.dataGridViewInstruments.Rows.Add(ipRow);
    }

    /// <summary>
    /// True when a row's Tag starts with "MAC:&lt;mac&gt;;", so matching is by MAC alone. A device
    /// that reappears with another IP keeps its existing row and the IP stored there.
    /// </summary>
    private bool EsisteDispositivoConMAC(BeldeBex.DiscoveredInstrument dato)
    {
        foreach (DataGridViewRow riga in dataGridViewInstruments.Rows)
        {
            if (riga.Tag != null)
            {
                string tag = riga.Tag.ToString();
                if (tag.StartsWith("MAC:" + dato.MacAddressString + ";"))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Adds a row for a MAC not yet listed. The Tag always holds both MAC and IP, whatever the
    /// visible columns show, and btnOK_Click reads the selection back from that Tag.
    /// </summary>
    private void NewEthernetDevice(BeldeBex.DiscoveredInstrument dato)
    {
        if (!EsisteDispositivoConMAC(dato))
        {
            string hostname = dato.Descrizione;

            // STEP 2: Crea la riga nella DataGridView
            DataGridViewRow riga = new DataGridViewRow();
            riga.CreateCells(dataGridViewInstruments);

            // Memorizza sia MAC che IP nel Tag per usarli in btnOK_Click
            riga.Tag = "MAC:" + dato.MacAddressString + ";IP:" + dato.IpAddress;

            // STEP 3: Determina Name dalla cache o dall'hostname
            string macKey = "MAC:" + dato.MacAddressString;
            // A cached name wins over the discovery description.
            string cachedName = KnowsDevices.InfoDevice(macKey);
            if (string.IsNullOrEmpty(cachedName))
            {
                riga.Cells[0].Value = hostname;
            }
            else
            {
                riga.Cells[0].Value = cachedName;
            }

            // STEP 4: Mostra IP: o MAC: in base a ReturnMacAddress
            if (ReturnMacAddress)
            {
                // Mostra solo MAC
                riga.Cells[1].Value = dato.MacAddressString;  // MAC nella colonna Port
                riga.Cells[2].Value = dato.IpAddress;         // IP nella colonna Info
            }
            else
            {
                // Mostra solo IP
                riga.Cells[1].Value = dato.IpAddress;     // IP nella colonna Port
                riga.Cells[2].Value = dato.MacAddressString; // MAC nella colonna Info
            }

            // Aggiungi la riga alla grid
            dataGridViewInstruments.Rows.Add(riga);
        }
    }
        /// <summary>
        /// Walks the rows backwards so RemoveAt does not shift rows not yet visited. Only rows
        /// whose Tag has a "MAC:" part are candidates, and one is removed when no device in
        /// ethernetDevices has exactly that MAC string. The prefix test ignores case, but the MAC
        /// comparison does not.
        /// </summary>
        private void RemoveNonExistingEthernetDevices()
        {
            // Remove Ethernet devices that are no longer in the discovered list
            for (int i = dataGridViewInstruments.Rows.Count - 1; i >= 0; i--)
            {
                DataGridViewRow riga = dataGridViewInstruments.Rows[i];
                string tag = riga.Tag as string;
                if (tag != null)
                {
                    // The MAC is stored as "MAC:xx-xx-xx-xx-xx-xx;IP:..." in the Tag, same as NewEthernetDevice.
                    string[] parts = tag.Split(';');
                    string macAddressStr = null;
                    foreach (string part in parts)
                    {
                        if (part.StartsWith("MAC:", StringComparison.CurrentCultureIgnoreCase))
                        {
                            macAddressStr = part.Substring(4);
                            break;
                        }
                    }
                    if (!string.IsNullOrEmpty(macAddressStr))
                    {
                        bool stillExists = ethernetDevices.Any(device => device.MacAddressString == macAddressStr);
                        if (!stillExists)
                        {
                            dataGridViewInstruments.Rows.RemoveAt(i);
                        }
                    }
                }
            }
        }


/// <summary>
/// Skips if a scan is already running; otherwise it awaits discovery, adds rows for new MACs and
/// then removes rows for vanished ones. All exceptions are swallowed and the flag is cleared in
/// finally, so the next tick can always try again.
/// </summary>
private async System.Threading.Tasks.Task RefreshEthernetDevicesAsync()
    {
			// Skip if previous refresh is still running
        if (ethernetScanInProgress)
        {
            return;
        }
			
        ethernetScanInProgress = true;
			
        try
        {
				// Non-blocking discovery via the shared client.
            // If discovery throws, ethernetDevices and the grid rows stay as they were.
            ethernetDevices = (await Ethernet.InterrogaAsync(null, default(System.Threading.CancellationToken))).ToList();
				
				// Check if form is being disposed
            if (this.IsDisposed)
                return;
					
            foreach (BeldeBex.DiscoveredInstrument device in ethernetDevices)
            {
                NewEthernetDevice(device);
            }
					
            RemoveNonExistingEthernetDevices();
        }
        catch
        {
				// Ignore errors during background refresh
        }
        finally
        {
            ethernetScanInProgress = false;
        }
    }

/// <summary>
/// Runs every 400 ms on the UI thread. Because it is async void, it can start again while an
/// Ethernet refresh is being awaited; the ethernetScanInProgress guard turns that second refresh
/// into an immediate return. The serial and USB scans run synchronously inside the tick, after any
/// awaited refresh.
/// </summary>
private async void timer1_Tick(object sender, System.EventArgs e)
    {
			
			//se ho premuto il tasto OK o basso della pagina
			//cambio 24/08/2014: appena premuto chiudo la form (si attiva direttamente questa).
        if (ChiudiForm)
        {
				//non chiudo se sono in ricerca indirizzi
            if (ethernetScanInProgress)
                return;

				//interrompo questo timer:
            timer1.Enabled = false;
				//SE premuto tasto OK mi segno che premuto ok
            if (ChiudiFormOK)
                DialogResult = System.Windows.Forms.DialogResult.OK;
            // Close raises FormClosing, which finds no scan running and lets the form close.
            Close();
            return;
        }
			
			//Scansione del canale Ethernet
			//Se ho un pacchetto in arrivo controllo di che dispositivo si tratta
        if (ShowEthernet)
        {
            // Countdown arithmetic: with Interval 400, 1000 / 400 is 2 in integer arithmetic. The
            // reset value is then 10 * 2 = 20 ticks, which puts refreshes about 8 s apart.
            if (AttesaScanETH > 1)
            {
                AttesaScanETH -= 1;
            }
            else
            {
					// Wait for the asynchronous refresh
                await RefreshEthernetDevicesAsync();
					// Reset timer AFTER refresh is complete, not before
                AttesaScanETH = 10 * (1000 / timer1.Interval); // 10 sec between scans
            }
        }
			
			//Scansione della porta seriale
        if (ShowSerialPorts)
        {
            // Adds each port name not yet present as a "COM:<name>" row; this loop never removes a
            // port that disappears.
            foreach (string nome in System.IO.Ports.SerialPort.GetPortNames())
            {
                if (!dataGridViewInstruments.Rows.Cast<DataGridViewRow>().Any(r => (r.Tag as string) == "COM:" + nome))
                {
                    DataGridViewRow riga = new DataGridViewRow();
                    riga.CreateCells(dataGridViewInstruments, new object[] { nome, "COM", "" });
                    riga.Tag = "COM:" + nome;
                    dataGridViewInstruments.Rows.Add(riga);
                }
            }
        }
			
			//SCansione dei dispositivi USB
			//se il dispositivo ha un processore cha accomuna i contatori
      //ed il file system per file di grandi dimensioni allora conviene controllare il contatore
			//altrimenti va controllato il tempo
        if (ShowUsb)
        {
            // Rescans after 5 * (1000 / 400) = 10 ticks, about 4 s. When Scan returns false
            // nothing is added or removed, but the countdown is still reset.
            if (AttesaScanUSB > 1)
            {
                AttesaScanUSB -= 1;
            }
            else
            {
                if (CommLibrary.GenericComm.UsbPortV3.Scan())
                {
                    foreach (string SN in CommLibrary.GenericComm.UsbPortV3.Devices)
                    {
							//N.B. SN letto da firmware o da seriale è identico per HID e USB-CDC
							//pertanto non faccio distinzione
                        bool esiste = false;
                        // Duplicate check by exact Tag, so a serial number is listed once.
                        foreach (DataGridViewRow riga in dataGridViewInstruments.Rows)
                        {
                            var tagValue = riga.Tag as string;
                            if (tagValue != null && tagValue == "USB:" + SN)
                            {
                                esiste = true;
                                break;
                            }
                        }

                        if (!esiste)
                        {
                            // Serials that are already listed skip this check; only new ones must
                            // match ShowUsbStartWith.
                            if (SN.StartsWith(ShowUsbStartWith, StringComparison.CurrentCultureIgnoreCase))
                            {
                                AddUSBdevice(SN);
                            }
                        }
                    }

						// Now remove USB devices that are no longer present
                    for (int i = dataGridViewInstruments.Rows.Count - 1; i >= 0; i--)
                    {
                        // Backward loop for the same index reason as the Ethernet removal; only
                        // rows tagged USB: are touched.
                        DataGridViewRow riga = dataGridViewInstruments.Rows[i];
                        var itemTag = riga.Tag as string;
                        if (itemTag != null && itemTag.StartsWith("USB:", StringComparison.CurrentCultureIgnoreCase))
                        {
                            string SN = itemTag.Substring(4); // Remove "USB:" prefix
                            if (!CommLibrary.GenericComm.UsbPortV3.Devices.Contains(SN))
                            {
                                dataGridViewInstruments.Rows.RemoveAt(i);
                            }
                        }
                    }
                }
                AttesaScanUSB = 5 * (1000 / timer1.Interval);
                // cambio 24/08/2014: rimesso 5 secondi
            }
        }
    }
    /// <summary>
    /// Names a USB row from the first three characters of the serial, but only when the serial is
    /// longer than three characters; a three-character serial stays "&lt;Unknow&gt;". A cached name
    /// from KnowsDevices overrides either.
    /// </summary>
    private void AddUSBdevice(string SerialNumber)
    {
        string ModelName = "<Unknow>"; // di default
        if (SerialNumber.Length > 3)
        {
            string Model = SerialNumber.Substring(0, 3);
            if (Model == "MR3")
                ModelName = "CSQ-Visual";
            if (Model == "MR4")
                ModelName = "TRO AUTOMATION";
            if (Model == "MR5")
                ModelName = "Visual Point";
            if (Model == "MR6")
                ModelName = "Press-Right";
        }
        DataGridViewRow riga = new DataGridViewRow();
        riga.CreateCells(this.dataGridViewInstruments);
        riga.Tag = "USB:" + SerialNumber;
			
        string deviceName = KnowsDevices.InfoDevice("USB:" + SerialNumber);
        if (string.IsNullOrEmpty(deviceName))
            deviceName = ModelName;

        riga.Cells[0].Value = deviceName;
        riga.Cells[1].Value = "USB";
        riga.Cells[2].Value = SerialNumber;
			
        this.dataGridViewInstruments.Rows.Add(riga);
    }

    /// <summary>
    /// Clears the outputs, then decodes the single selected row's Tag. The form closes with OK only
    /// if Porta ends up non-empty, so a blank IP prompt leaves the dialog open. A double-click on a
    /// cell also lands here.
    /// </summary>
    private void btnOK_Click(object sender, EventArgs e)
    {
        Porta = "";
        MacAddress = "";
        Mac = "";
        if (this.dataGridViewInstruments.SelectedRows.Count == 1)
        {
            DataGridViewRow riga = this.dataGridViewInstruments.SelectedRows[0];

            if (riga.Tag is string)
            {
                string Tag = (string)riga.Tag;

                // Handle "Add IP" row
                if (Tag == "ADD")
                {
                    // The typed text is used as is after the whitespace check and becomes
                    // "IP:<text>".
                    string ip = Microsoft.VisualBasic.Interaction.InputBox("Enter the IP address manually:", "Manual IP Entry", "192.168.1.100", -1, -1);
                    if (!string.IsNullOrWhiteSpace(ip))
                    {
                        Porta = "IP:" + ip;
                    }
                }
                // Controllo se si tratta di una interfaccia di tipo USB o COM
                else if (Tag.StartsWith("USB:", StringComparison.CurrentCultureIgnoreCase) || Tag.StartsWith("COM:", StringComparison.CurrentCultureIgnoreCase))
                {
                    Porta = Tag;
                }
                else
                {
                    //Caso contrario si tratta sicuramente di disp. Ethernet
                    //Estraggo IP e MAC dal Tag
                    string[] parti = Tag.Split(';');
                    // Worked case: Tag "MAC:<mac>;IP:<ip>" splits into "MAC:<mac>" and "IP:<ip>",
                    // and p becomes "<mac>". MacAddress keeps the prefix, Mac and Porta get the
                    // bare MAC, and Porta is then replaced by "IP:<ip>" unless ReturnMacAddress is
                    // set.
                    string p = parti[0];
                    if (p.Length > 4)
                    {
                        if (p.Substring(0, 4) == "MAC:")
                        {
                            // Se il primo valore è MAC salto il prefisso per estrarre solo il valore del mac
                            p = p.Substring(4);
                        }
                    }
                    Porta = p;
                    MacAddress = parti[0];
                    Mac = p;
                    if (parti.Length > 1)
                    {
                        // Se è presente IP e non devo tornare il valore del MAC, torno l'IP
                        if (!ReturnMacAddress)
                        {
                            Porta = parti[1];
                        }
                    }
                }

                // Torno solo se l'utente ha scelto un'interfaccia di comunicazione
                if (!string.IsNullOrEmpty(Porta))
                {
                    // Records the OK so that, if a running scan defers the close, the deferred
                    // close still ends with OK.
                    ChiudiFormOK = true;
                    DialogResult = System.Windows.Forms.DialogResult.OK;
                    Close();
                }
            }
        }
    }
		
    /// <summary>
    /// OK is enabled once the form is visible; a later click on cell content re-evaluates it.
    /// </summary>
    private void SceltaStrumento_Shown(object sender, System.EventArgs e)
    {
        cmdOK.Enabled = true;
    }

    /// <summary>
    /// Stops the timer. While an Ethernet scan runs, it cancels this close, disables both buttons
    /// and posts a loop that checks the flag every 50 ms. When the scan ends, the loop restores the
    /// OK result if one was chosen and calls Close again, and this handler then lets it through.
    /// </summary>
    private void SceltaStrumento_FormClosing(object sender, FormClosingEventArgs e)
    {
			//interrompio il timer per bloccare i thread:
        ChiudiForm = true;
        timer1.Enabled = false;

			//if still searching for ip addresses
        if (ethernetScanInProgress)
        {
				//I am closing the form:
            cmdCancel.Enabled = false;
            cmdOK.Enabled = false;

				//Cancel the closing, allow to terminate the timer gracefully and close the form
            e.Cancel = true;

            this.BeginInvoke((Action)(async () =>
            {
                while (ethernetScanInProgress && !this.IsDisposed)
                {
                    await System.Threading.Tasks.Task.Delay(50);
                }

                if (!this.IsDisposed)
                {
                    if (ChiudiFormOK)
                    {
                        DialogResult = System.Windows.Forms.DialogResult.OK;
                    }
                    Close();
                }
            }));
        }
    }

    private void dataGridViewInstruments_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
    {
			//chiamo il click del OK
        btnOK_Click(sender, e);
    }

    /// <summary>
    /// Enables OK only while exactly one row is selected; with MultiSelect off, the count is 0 or
    /// 1.
    /// </summary>
    private void dataGridViewInstruments_CellContentClick(object sender, DataGridViewCellEventArgs e)
    {
			//abilito o disabilito il button
        cmdOK.Enabled = this.dataGridViewInstruments.SelectedRows.Count == 1;
    }

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (components != null)
            {
                components.Dispose();
            }
        }
        base.Dispose(disposing);
    }
	
	#region Designer

	//NOTE: The following procedure is required by the Windows Form Designer
	//It can be modified using the Windows Form Designer.  
	//Do not modify it using the code editor.
		[System.Diagnostics.DebuggerStepThrough()]
		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            this.cmdCancel = new System.Windows.Forms.Button();
            this.cmdOK = new System.Windows.Forms.Button();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.dataGridViewInstruments = new System.Windows.Forms.DataGridView();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewInstruments)).BeginInit();
            this.SuspendLayout();
            // 
            // cmdCancel
            // 
            this.cmdCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.cmdCancel.BackColor = System.Drawing.SystemColors.Control;
            this.cmdCancel.Cursor = System.Windows.Forms.Cursors.Default;
            this.cmdCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cmdCancel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.cmdCancel.ForeColor = System.Drawing.SystemColors.ControlText;
            this.cmdCancel.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.cmdCancel.Location = new System.Drawing.Point(355, 221);
            this.cmdCancel.Name = "cmdCancel";
            this.cmdCancel.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.cmdCancel.Size = new System.Drawing.Size(110, 30);
            this.cmdCancel.TabIndex = 27;
            this.cmdCancel.Text = "Annulla";
            this.cmdCancel.UseVisualStyleBackColor = false;
            // 
            // cmdOK
            // 
            this.cmdOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.cmdOK.BackColor = System.Drawing.SystemColors.Control;
            this.cmdOK.Cursor = System.Windows.Forms.Cursors.Default;
            this.cmdOK.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.cmdOK.ForeColor = System.Drawing.SystemColors.ControlText;
            this.cmdOK.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.cmdOK.Location = new System.Drawing.Point(239, 221);
            this.cmdOK.Name = "cmdOK";
            this.cmdOK.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.cmdOK.Size = new System.Drawing.Size(110, 30);
            this.cmdOK.TabIndex = 26;
            this.cmdOK.Text = "OK";
            this.cmdOK.UseVisualStyleBackColor = false;
            this.cmdOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // timer1
            // 
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // dataGridViewInstruments
            // 
            this.dataGridViewInstruments.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.dataGridViewInstruments.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridViewInstruments.Location = new System.Drawing.Point(21, 12);
            this.dataGridViewInstruments.Name = "dataGridViewInstruments";
            this.dataGridViewInstruments.Size = new System.Drawing.Size(444, 191);
            this.dataGridViewInstruments.TabIndex = 28;
            this.dataGridViewInstruments.CellContentClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.dataGridViewInstruments_CellContentClick);
            this.dataGridViewInstruments.CellDoubleClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.dataGridViewInstruments_CellDoubleClick);
            // 
            // SceltaStrumento
            // 
            this.AcceptButton = this.cmdOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cmdCancel;
            this.ClientSize = new System.Drawing.Size(484, 261);
            this.Controls.Add(this.dataGridViewInstruments);
            this.Controls.Add(this.cmdCancel);
            this.Controls.Add(this.cmdOK);
            this.MinimumSize = new System.Drawing.Size(500, 300);
            this.Name = "SceltaStrumento";
            this.Text = "SceltaStrumento";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.SceltaStrumento_FormClosing);
            this.Load += new System.EventHandler(this.SceltaStrumento_Load);
            this.Shown += new System.EventHandler(this.SceltaStrumento_Shown);
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewInstruments)).EndInit();
            this.ResumeLayout(false);

        }
		
		public System.Windows.Forms.Button cmdCancel;
		public System.Windows.Forms.Button cmdOK;
		private System.Windows.Forms.Timer timer1;
		private System.Windows.Forms.DataGridView dataGridViewInstruments;
		#endregion
}
}
