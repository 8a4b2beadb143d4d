/*
 * Drives an instrument through a communication port as a polled state machine. Each call to
 * Gestione first opens or closes the port as requested. While connected, it then rereads the
 * configuration, the current job and the list of stored curves when their flags ask for it, and
 * downloads at most one queued curve. It ends with a status read whose bits raise events and set
 * those flags again. Public methods such as SetupCommPort, Disconnect, ReadConfiguration and
 * DownloadCurve only set flags or queue work, which the next step picks up; Worker calls Gestione
 * in a loop. Job bytes live in JobData, sliced into PhaseData views by size-derived offsets, and
 * curves are kept as raw point bytes in InfoCurva, decoded on demand with decimal divisors from
 * the configuration.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
namespace PressRightLib
{
    /// <summary>
    /// Port operations such as OpenPort and ReadNonVolatileMemory come from the base class; this
    /// class decides their order and, in most places, turns their exceptions into false results.
    /// </summary>
    public class PressRightAtWorkV1 : PressRightCommV1
    {
        /// <summary>
        /// Every change of Status in this class is followed by a ChangeConnectionStatus event.
        /// </summary>
        StatusID Status;
        /// <summary>
        /// Disconnect request. It closes a live connection on the next step, and once disconnected
        /// it makes Gestione return false so that Worker ends. Only SetupCommPort clears it.
        /// </summary>
        bool Scollega;
        bool Termina;
        /// <summary>
        /// Set through Break. Worker stops after the step in progress and leaves the connection as
        /// it is.
        /// </summary>
        bool Sospendi;
        /// <summary>
        /// Pending-read flags. Each is cleared only by the Gestione block that performs its read,
        /// and is set again by status bits or by the public Read methods.
        /// </summary>
        bool leggiConfig;
        bool leggiLavoro;
        bool leggiCurve;
        bool impedisciModifiche;
        /// <summary>
        /// An empty port name keeps Gestione from trying to open anything.
        /// </summary>
        string commPort;
        /// <summary>
        /// Set by SetupCommPort so that a live connection is closed first and then reopened on the
        /// new port.
        /// </summary>
        bool ChangeDevice;
        bool ricezioneCurva;
        /// <summary>
        /// Points received so far for the curve being downloaded; PointsRecived reports it.
        /// </summary>
        int CurvaInRicezione;
        /// <summary>
        /// Raw configuration memory. It is null until a read succeeds and becomes null again after
        /// a failed one.
        /// </summary>
        byte[] configurazione;

        /// <summary>
        /// Curves waiting for download, with one taken per Gestione step. DownloadCurve keeps each
        /// phase and repetition pair in the queue at most once.
        /// </summary>
        Queue<InfoCurvaDownload> curvePrenotate;
        /// <summary>
        /// Completed downloads, one entry per phase and repetition pair, replaced when that curve
        /// is downloaded again.
        /// </summary>
        List<InfoCurva> curveInMemoria;
        /// <summary>
        /// Both start at -1, a value a status byte cannot take, so the first successful status read
        /// always raises ChangePhase.
        /// </summary>
        int currentPhase1;
        int currentRip0;
        /// <summary>
        /// Bytes of the last job read. The buffer is empty until a read succeeds and is emptied
        /// again when a read fails.
        /// </summary>
        public JobData Job { get; private set; }
        public event Action NewCurve;
        public event Action NewConfiguration;
        public event Action NewCode;
        public event Action ChangePhase;
        public event Action NewJob;
        /// <summary>
        /// Raised during a download after each chunk that brings points, with the curve as received
        /// so far.
        /// </summary>
        public event Action<InfoCurva> NewPoints;
        public event Action SyncRequest;
        public event Action ChangeConnectionStatus;
        public event Action ReadingConfigurationCompleted;
        public event Action ReadingJobCompleted;
        public event Action PieceCompleted;
        /// <summary>
        /// Raised at the end of each download whose address could be found. valid is true only when
        /// every chunk read succeeded, the device reported a valid contact, and the state flag
        /// stayed true.
        /// </summary>
        public event EndCurveHandler EndCurve;
        public delegate void EndCurveHandler(bool valid);

        public enum StatusID
        {
            disconnected = 0,
            connecting = 1,
            connected = 2,
        }

        /// <summary>
        /// The shown code uses only millimeters for X values and decaNewton for Y values.
        /// </summary>
        public enum Unit
        {
            Newton = 0,
            decaNewton = 1,
            chiloNewton = 2,
            Seconds = 3,
            millimeters = 4,
            millSec = 5,
            millSecSec = 6,
            derivata = 7,
            grammo = 8,
            Kg = 9,
            gf = 10,
            Kgf = 11,
            q = 12,
            ton = 13,
            lb = 14,
            oz = 15,
            microm = 16,
            mil = 17,
            pollici = 18,
            ft = 19,
            bar = 20,
            NewtonMetro = 21,
            NewtonMillimetro = 22,
            Gradi = 23,
            GradiSec = 24,
            Null = 25,
        }

        
        /// <summary>
        /// Starts disconnected with no port, so Gestione does nothing until SetupCommPort supplies
        /// one.
        /// </summary>
        public PressRightAtWorkV1()
        {
            ChangeDevice = false;
            Scollega = false;
            Termina = false;
            Sospendi = false;
            leggiConfig = false;
            leggiLavoro = false;
            leggiCurve = false;
            Status = StatusID.disconnected;
            ricezioneCurva = false;
            configurazione = null;
            currentPhase1 = -1;
            currentRip0 = -1;
            commPort = "";
            curvePrenotate = new Queue<InfoCurvaDownload>();
            curveInMemoria = new List<InfoCurva>();
            Job = new JobData(this);
        }
        /// <summary>
        /// Takes effect on the next Gestione step: a live connection is closed, then the following
        /// step opens Port and reads the configuration and the job again. It also clears a pending
        /// Disconnect or Close.
        /// </summary>
        public void SetupCommPort (string Port)
        {
            ChangeDevice = true;
            commPort = Port;
            Scollega = false;
            Termina = false;
            Sospendi = false;
            leggiConfig = true;
            leggiLavoro = true;
            leggiCurve = false;
            impedisciModifiche = false;
        }
        /// <summary>
        /// Only sets the request; the port is closed by the next Gestione step.
        /// </summary>
        public void Disconnect()
        {
            Scollega = true;
        }

        /// <summary>
        /// Sets the same disconnect request as Disconnect, plus Termina.
        /// </summary>
        public void Close()
        {
            Scollega = true;
            Termina = true;
        }

        /// <summary>
        /// Setting it true makes Worker return after the current step.
        /// </summary>
        public bool Break
        {
            get
            {
                return Sospendi;
            }
            set
            {
                Sospendi = value;
            }
        }

        /// <summary>
        /// Clears Break first, so a Break left over from a previous run does not stop this one at
        /// once. The loop ends when Gestione returns false, which happens only while disconnected
        /// with a disconnect request pending.
        /// </summary>
        public void Worker()
        {
            Sospendi = false;
            while (Gestione() && !Sospendi);
        }

        /// <summary>
        /// Every status change goes through here so that listeners hear about it.
        /// </summary>
        private void CambiaStatoConnessione (StatusID nuovoStato)
        {
            Status = nuovoStato;
            ChangeConnectionStatus?.Invoke();
        }

        /// <summary>
        /// Each block checks Status and cont again, so a close or a failed read in an earlier block
        /// skips the rest of the step. The next call resumes from the flags left set.
        /// </summary>
        public bool Gestione()
        {
            bool cont = true;

            if ((Status == StatusID.disconnected) && cont)
            {
                if (Scollega)
                    return false;
                // Cleared before opening because the port about to be opened is already the one
                // SetupCommPort chose.
                ChangeDevice = false;
                if (commPort != "")
                {
                    CambiaStatoConnessione(StatusID.connecting);
                    if (ApriComunicazione(commPort))
                    {
                        CambiaStatoConnessione(StatusID.connected);
                    }
                    else
                    {
                        // Closing after a failed open sets Status back to disconnected when
                        // ClosePort succeeds, so the next step tries to open the port again.
                        ChiudiComunicazione();                                              
                    }
                }
            }
            if ((Status == StatusID.connected) && cont)
            {
                // Closing here sets Status to disconnected, so the later blocks of this step are
                // skipped. With ChangeDevice the next step reopens commPort; with Scollega it
                // returns false.
                if (ChangeDevice || Scollega)
                {
                    ChangeDevice = false;
                    ChiudiComunicazione();
                }
            }

            if ((Status == StatusID.connected) && cont)
            {
                if (leggiConfig)
                {
                    // A failed read leaves leggiConfig set and cont false, so the rest of the step
                    // is skipped and the read is tried again on the next step.
                    cont = LeggiConfigurazione();
                    if (cont)
                    {
                        bool nc, nj;
                        int jb, phase, rip;
                        bool na, np;

                        cont = AggiornaStato(out nc, out nj, out _, out _, out jb, out phase, out rip, out na, out np);
                        if (cont)
                        {
                            // leggiConfig takes the new-configuration bit from the status read
                            // made just after the reads. While that bit stays set, the
                            // configuration is read again and the job is scheduled with it.
                            leggiConfig = nc;
                            if (nc)
                                leggiLavoro = true;
                            if (!leggiConfig)
                            {
                                ReadingConfigurationCompleted?.Invoke();
                            }
                        }
                        else
                        {
                            leggiConfig = true; // Attende che la connesisone sia stabile prima di rileggere
                        }
                    }
                }
            }
            if ((Status == StatusID.connected) && cont)
            {
                // The job is read only once the configuration is valid, because LeggiLavoroBuffer
                // refuses to read without one.
                if (leggiLavoro && ConfigurationIsValid)
                {
                    cont = LeggiLavoroAttuale();
                    if (cont)
                    {
                        bool nc, nj;
                        cont = AggiornaStato(out nc, out nj, out _, out _, out _, out _, out _, out _, out _);
                        if (cont)
                        {
                            if (nc)
                                leggiConfig = true;
                            // The job is read again while the status shows a new job or while a
                            // configuration read is pending.
                            leggiLavoro = nj || leggiConfig;
                            if (!leggiLavoro)
                            {
                                ReadingJobCompleted?.Invoke();
                            }
                        }
                    }
                }
            }
            if ((Status == StatusID.connected) && cont)
            {
                if (leggiCurve && JobIsValid)
                {
                    // Cleared first. Curves found are queued below, and a later new-acquisition
                    // bit sets the flag again.
                    leggiCurve = false;

                    // Only curves whose header counts at least one point are queued. A failed
                    // listing queues nothing.
                    if (ReadInfoCurve (out CurveData[] curveDisponibili))
                    {
                        foreach (var c in curveDisponibili)
                        {
                            if (c.exist)
                                DownloadCurve(c.phase, c.repetition);
                        }                        
                    }

                    if (!cont)
                        leggiCurve = true;
                }
            }
            if ((Status == StatusID.connected) && cont)
            {
                if (curvePrenotate.Count > 0)
                {
                    // One queued curve is taken off per step. A failed download goes back in the
                    // queue, and the status read below still runs, so a lost link is seen.
                    var curva = curvePrenotate.Dequeue();                                       
                    cont = true;
                    
                    if (!ScaricaCurva(curva.Fase, curva.Ripet))
                        curvePrenotate.Enqueue(curva);
                }
            }

            if ((Status == StatusID.connected) && cont)
            {
                if (impedisciModifiche)
                {
                    impedisciModifiche = false;                  

                    try
                    {
                        PreventJobChanges();
                    }
                    catch (Exception)
                    {
                        cont = false;
                    }

                    
                    if (!cont)
                        impedisciModifiche = true;
                }
            }

            if ((Status == StatusID.connected) && cont)
            {
                // The final status read of every step. Any flag seen here raises its event; the
                // config, job and curve flags also schedule rereads for the following steps.
                if (AggiornaStato (out bool nc, out bool nj, out bool sr, out bool ns, out int jb, out int phase, out int rip, out bool na, out bool np))
                {

                    if (nc)
                    {
                        leggiConfig = true;
                        NewConfiguration?.Invoke();
                    }
                    if (nj)
                    {
                        leggiLavoro = true;
                        NewJob?.Invoke();
                    }
                    // Any difference in phase or repetition from the last read raises ChangePhase
                    // once and stores the new pair.
                    if ((phase != currentPhase1) || (rip != currentRip0))
                    {
                        currentPhase1 = phase;
                        currentRip0 = rip;
                        ChangePhase?.Invoke();
                    }
                    if (sr)
                        SyncRequest?.Invoke();
                    if (ns)
                        NewCode?.Invoke();
                    if (na)
                    {
                        leggiCurve = true;
                        NewCurve?.Invoke();
                    }
                    if (np)
                        PieceCompleted?.Invoke();
                }
                else
                {
                    // A failed status read closes the connection; the next step then reopens the port.
                    ChiudiComunicazione();
                }
                
            }
            // Returns true in every other case, including after failures, so Worker keeps
            // stepping.
            return true;
        }

        public bool Disconnected
        {
            get
            {
                return Status == StatusID.disconnected;
            }
        }

        public void ReadConfiguration ()
        {
            leggiConfig = true;
        }

        public void ReadCurrentJob ()
        {
            leggiLavoro = true;
        }

        /// <summary>
        /// Decodes the status reply into flags. Bit masks on flag1: bit 2 is new configuration, bit
        /// 0 new job, bit 4 new code, bit 6 new acquisition, bit 7 sync request; bit 6 of flag2 is
        /// a completed piece. Every output is zeroed first, so on failure the caller sees no flags;
        /// it returns false when the read throws.
        /// </summary>
        private bool AggiornaStato(out bool newCofig, out bool newJob, out bool syncReq, out bool newCode, out int job, out int phase, out int rip, out bool newAcquisition, out bool newPiece)
        {
            newCofig = false;
            newJob = false;
            newCode = false;
            syncReq = false;
            newAcquisition = false;
            newPiece = false;
            job = 0;
            phase = 0;
            rip = 0;


            try
            {
                ReadStatusRipZ (out byte flag1, out byte flag2, out int jobNumb, out byte phaseNumb, out byte repetition);

                // Example: flag1 = 0b01000101 has bits 0, 2 and 6 set, which gives new job, new
                // configuration and new acquisition.
                newCofig = (flag1 & 0b100) != 0;
                newJob = (flag1 & 0b1) != 0;
                newAcquisition = (flag1 & 0b1000000) != 0;
                newCode = (flag1 & 0b10000) != 0;
                syncReq = (flag1 & 0b10000000) != 0;
                newPiece = (flag2 & 0b1000000) != 0;
                job = jobNumb;
                phase = phaseNumb;
                rip = repetition;
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }



        

        /// <summary>
        /// Opens the port, then reads protocol and release. Any exception in the three calls counts
        /// as a failed open.
        /// </summary>
        private bool ApriComunicazione(string Port)
        {
            try
            {
                OpenPort(Port);
                ReadProtocol();
                ReadRelease();
                
                
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// If ClosePort throws, Status is left as it was and the result is false. Otherwise the
        /// link is marked disconnected and the event is raised.
        /// </summary>
        private bool ChiudiComunicazione()
        {
            try
            {
                ClosePort();
            }
            catch (Exception)
            {
                return false;
            }
            Status = StatusID.disconnected;
            CambiaStatoConnessione(Status);
            return true;
        }

        /// <summary>
        /// ResetFlagNewConfiguration runs before the reads, so the status read taken afterwards in
        /// Gestione decides whether to read again. It then reads hardware info, base config and
        /// DimConfigurazione bytes of non-volatile memory from address 0.
        /// </summary>
        private bool LeggiConfigurazione()
        {
            bool local = true;
            if (local)
            {
                try
                {
                    ResetFlagNewConfiguration();
                    ReadInfoHardware();
                    ReadBaseConfig();
                    configurazione = new byte[DimConfigurazione];
                    ReadNonVolatileMemory(0, configurazione, configurazione.Length);                    
                }
                catch (Exception)
                {
                    local = false;
                }
            }
            // With configurazione null, ConfigurationIsValid is false and the job read waits.
            if (!local)
                configurazione = null;
            return local;
        }

        /// <summary>
        /// PreventJobChanges runs before the job read. AllowJobChanges is attempted at the end even
        /// when an earlier step failed, so a failed read still asks for the release.
        /// </summary>
        private bool LeggiLavoroAttuale()
        {
            bool local = true;
            int numeroLavoro = 0;

            // Impedisci Cambiamenti al Lavoro Corrente


            try
            {
                PreventJobChanges ();
                ResetFlagNewJob();
            }
            catch (Exception)
            {
                local = false;
            }



            // Legge il numero del lavoro corrente
            
            if (local) {
                try
                {
                    numeroLavoro = LeggiNumeroLavoroAttuale();
                    
                }
                catch (Exception)
                {
                    local = false;
                }
                if (local)
                    local = numeroLavoro > 0;
            }
            
            // Legge il lavoro corrente
            if (local)
            {
                // With LavoriSuSD, or Extension 79 and above, the current job sits at
                // AddressLavoroAttuale. Otherwise jobs lie back to back from AddressLavori, so job
                // 3 starts at AddressLavori + 2 * JobSize.
                if (this.LavoriSuSD || Extension >= 79)
                {
                    local = LeggiLavoroBuffer(AddressLavoroAttuale);
                }
                else
                {
                    uint address = (uint)(AddressLavori + JobSize * (numeroLavoro - 1));
                    local = LeggiLavoroBuffer(address);
                }
            }

            try
            {
                AllowJobChanges();
            }
            catch (Exception)
            {
                local = false;
            }

            return local;
        }

        private bool LeggiLavoroBuffer (uint address)
        {
            // JobSize and the phase offsets use configuration-derived sizes, so nothing is read
            // without a valid configuration.
            bool local = ConfigurationIsValid;

            // Legge il lavoro corrente
            if (local)
            {
                byte[] jobBuffer = new byte[JobSize];
                
                try
                {
                    ReadNonVolatileMemory(address, jobBuffer, jobBuffer.Length);
                }
                catch (Exception)
                {
                    local = false;
                }
                if (local)
                    Job.SetBuffer(jobBuffer);
            }

            // On failure Job gets an empty buffer, which makes Job.JobIsValid and JobIsValid false
            // instead of keeping the old bytes.
            if (!local)
                Job.SetBuffer(new byte[0]);

            return local;
        }

        /// <summary>
        /// Walks every enabled phase and each of its repetitions, in phase order, and reads each
        /// curve's point count. Any failed address or count read returns false with an empty array.
        /// </summary>
        public bool ReadInfoCurve ( out CurveData[] curveData)
        {
            curveData = new CurveData[0];
            List<CurveData> curveAvailable = new List<CurveData>();

            for (int Phase0 = 0; Phase0 < MaxNumPhases; Phase0++)
            {
                for (int Repeat0 = 0; Repeat0 < Job.PhaseRepetitionCount (Phase0); Repeat0++)
                {
                    if (!addrCurva (Phase0, Repeat0, out uint address))
                        return false;

                    ushort numeroPunti = 0;
                    try
                    {
                        // The point count is stored in the last two bytes of the curve header.
                        numeroPunti = ReadNonVolatileMemory2byte((uint)(address + DimTestaCurva - 2));
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                    curveAvailable.Add(new CurveData (Phase0, Repeat0, numeroPunti));
                }
            }
            curveData = curveAvailable.ToArray();           
            return true;
        }

        #region DownloadCurve

        /// <summary>
        /// Queues the curve of the last status position. The status phase counts from 1 while
        /// queued phases count from 0, hence the -1.
        /// </summary>
        public void DownloadCurve ()
        {
            DownloadCurve(currentPhase1-1, currentRip0);
        }

        /// <summary>
        /// A request already waiting for the same phase and repetition is not queued twice. A curve
        /// already downloaded can still be queued again.
        /// </summary>
        public void DownloadCurve(int Phase,int Repetition)
        {            
            foreach (var c in curvePrenotate)
            {
                if (c.Fase == Phase && c.Ripet == Repetition)
                    return;
            }
            curvePrenotate.Enqueue(new InfoCurvaDownload(Phase, Repetition));
        }


        /// <summary>
        /// Phase and repetition of a queued download, both counted from 0.
        /// </summary>
        private class InfoCurvaDownload
        {
            public int Fase { get; private set; }
            public int Ripet { get; private set; }
            public ConfigValue configX { get; private set; }
            public ConfigValue configY { get; private set; }

            public InfoCurvaDownload(int phase, int repetition)
            {
                Fase = phase;
                Ripet = repetition;
            }
        }

        private bool ScaricaCurva (int nFase0, int nRipet0)
        {
            bool contactValido = false;
            int numPuntiLetti = 0;
            bool info = true;
            bool stato = true;
       

            // Values are scaled by DecimalsX in millimeters and DecimalsY in decaNewton, with one
            // Y block for each of NumeroMassimoCanaliOn channels.
            InfoCurva curva = new InfoCurva (nFase0, nRipet0, new ConfigValue(DecimalsX,Unit.millimeters), new ConfigValue(DecimalsY,Unit.decaNewton), NumeroMassimoCanaliOn);

            System.Diagnostics.Debug.Print("Scarica curva");

            // Reset so that PointsRecived counts only the curve now being downloaded.
            CurvaInRicezione = 0;
            
             

       
            info = addrCurva (nFase0, nRipet0, out uint address);
            if (info)
            {
                byte[] Dati = new byte[0];
    
                // Scrive l'indirizzo di partenza
                try
                {
                    WriteCurveAddress(address);
                }
                catch (Exception)
                {
                    info = false;
                }

                // Scarica i punti
                while (info)
                {
                    // A disconnect request stops the download between chunks. info stays true, so
                    // the caller does not requeue the curve, and it is not stored.
                    if (Scollega)
                    {
                        // Interrompe lo scaricamento intermedio
                        break;
                    }

                    // Chunks follow the header back to back. For example, after 40 points the next
                    // read starts at address + DimTestaCurva + 40 * DimPunto.
                    uint addressPiece = (uint)(address + DimTestaCurva + numPuntiLetti * DimPunto);
                    try
                    {
                        // Until a contact position arrives, each chunk request also asks for it.
                        // SetStartPosition then marks the curve contactValid, so the later chunks
                        // use the plain read.
                        if (curva.contactValid)
                        {
                            Dati = ReadPointsV0(addressPiece, numPuntiLetti, 9, nFase0, nRipet0, out contactValido, out stato);
                        }
                        else
                        {
                            Dati = ReadPointsAndAskStartPositionV0(addressPiece, numPuntiLetti, 9, nFase0, nRipet0, out contactValido, out bool contactPosPresent, out ushort contactPos, out stato);
                            if (contactPosPresent)
                                curva.SetStartPosition (contactPos);
                        }                       
                    }
                    catch (Exception ex)
                    {
                        info = false;
                        Debug.Print(ex.Message);
                    }
                    if (info)
                    {                        
                        curva.curva.AddRange(Dati);
                        numPuntiLetti += Dati.Length / DimPunto;
                        CurvaInRicezione = numPuntiLetti;
                        if (numPuntiLetti > 0)
                            NewPoints?.Invoke(curva);
                        // The download ends when the device reports a valid contact or a false
                        // state. An exception ends it with info false.
                        if (contactValido || !stato)
                        {
                            break;
                        }
                    }
                }
                // Only a download that ran to its end replaces the stored curve for its phase and
                // repetition, or adds it when none is stored.
                if (info && !Scollega)
                {
                    int i; 
                    for (i = 0; i < curveInMemoria.Count; i++)
                    {
                        if (curveInMemoria[i].phase == curva.phase && curveInMemoria[i].repetition == curva.repetition)
                        {
                            curveInMemoria[i] = curva;
                            break;
                        }   
                    }                   
                    if (i >= curveInMemoria.Count)
                        curveInMemoria.Add(curva);
                }
                // Raised for every download that found its address, failed or not, so listeners
                // always see the end of a download they saw start.
                EndCurve?.Invoke(contactValido & stato & info);
            }
            return info;
        }
       

        /// <summary>
        /// Points counted so far for the download in progress, or the final count once it ends.
        /// </summary>
        public int PointsRecived ()
        {
            return CurvaInRicezione;
        }

    // BLOCCO PER GESTIRE LE CURVE

        #endregion


        #region Accesso Curve
        public class CurveData
        {
            public int phase { get; private set; }
            public int repetition { get; private set; }
            public int size { get; private set; }
            /// <summary>
            /// A curve exists when its header counts at least one point.
            /// </summary>
            public bool exist { get => size>0;  }
            public CurveData (int Phase, int Repetition, int PointsCout)
            {
                phase = Phase;
                repetition = Repetition;
                size = PointsCout;
            }
        }
        /// <summary>
        /// Raw point bytes of one curve. Each point is a 2-byte X followed by a 3-byte block per
        /// channel, so a point takes 5 bytes with one channel and 11 with three.
        /// </summary>
        public class InfoCurva
        {
            /// <summary>
            /// Filled by ScaricaCurva as chunks arrive. size counts whole points only, so 12 bytes
            /// of 5-byte points give 2.
            /// </summary>
            internal List<byte> curva;
            int dimPunto;
            float divisoreX, divisoreY;

         
            public int phase { get; private set; }
            public int repetition { get; private set; }
            public int chanels { get; private set; }
            public bool contactValid { get; private set; }
            public float contactPosition { get; private set; }
            public ConfigValue configX { get; private set; }
            public ConfigValue configY { get; private set; }
            public int size
            {
                get => curva.Count / dimPunto;
            }

            public InfoCurva (int phase, int repetition, ConfigValue configX, ConfigValue configY, int chanels)
            {
                this.configY = configY;
                this.configX = configX;
                contactPosition = 0;
                contactValid = false;
                dimPunto = 2 + 3 * chanels;              
                divisoreX = (float)Math.Pow(10, configX.decimals);
                divisoreY = (float)Math.Pow(10, configY.decimals);

                this.phase = phase;
                this.repetition = repetition;
                this.chanels = chanels;
                curva = new List<byte>();
            }

            /// <summary>
            /// Scales the raw contact X by 10^decimalsX, so 1500 with 2 decimals gives 15.0. It
            /// also marks the contact as known.
            /// </summary>
            internal void SetStartPosition (ushort X) {
                contactValid = true;
                contactPosition = X / divisoreX;
            }

            /// <summary>
            /// X is the first two bytes of the point, divided by 10^decimalsX. Its sign is bit 0x02
            /// of the point's fifth byte, which also holds channel 0's Y sign in bit 0x01. X does
            /// not depend on chanel, and each call copies the whole list with ToArray.
            /// </summary>
            public float X(int index, int chanel)
            {
                int b = index * dimPunto;
                float val = BitConverter.ToUInt16(curva.ToArray(), b);
                val /= divisoreX;
                if ((curva[b + 4] & 0x02) != 0)
                    val = -val;
                return val;
            }

            /// <summary>
            /// Each channel block is a 2-byte magnitude followed by a byte whose bit 0x01 is the
            /// sign. For point 1, channel 2 with 3 channels, the block starts at 11 + 2 + 6 = 19
            /// and the sign is in byte 21. A raw 1234 with 1 decimal gives 123.4, or -123.4 when
            /// the bit is set.
            /// </summary>
            public float Y(int index, int chanel)
            {
                int b = index * dimPunto + 2 + 3 * chanel;
                float val = BitConverter.ToUInt16(curva.ToArray(), b);
                val /= divisoreY;
                if ((curva[b + 2] & 0x01) != 0)
                    val = -val;
                return val;
            }
        }

        #endregion


        #region Accesso Lavoro
        /// <summary>
        /// False while a configuration read is pending, even if an older buffer is still held.
        /// </summary>
        public bool ConfigurationIsValid
        {
            get
            {
                return !leggiConfig && configurazione != null;
            }
        }

        /// <summary>
        /// Holds the job bytes. Each PhaseData refers to the same array, so a write through a phase
        /// changes this buffer too.
        /// </summary>
        public class JobData
        {
            byte[] jobBuffer;
            public PhaseData[] Phases;
            PressRightAtWorkV1 InstrumentConfig;
            public ConfigValue configQuote { get; private set; }
            public ConfigValue configForze { get; private set; }
            public ConfigValue configProbe { get; private set; }
            public ConfigValue configHPT { get; private set; }

            float divisoreX, divisoreY;

            
            public JobData(PressRightAtWorkV1 Config)
            {

                InstrumentConfig = Config;
                jobBuffer = new byte[0];
                Phases = new PhaseData[0];          

            }

            /// <summary>
            /// Rebuilds Phases for MaxNumPhases from the new buffer, with phase i starting at
            /// DimTestaLavoro + PhaseSize * i. An empty buffer still gets phase objects, so check
            /// JobIsValid before reading them.
            /// </summary>
            public void SetBuffer(byte[] buffer)
            {
                jobBuffer = buffer;
                Phases = new PhaseData[InstrumentConfig.MaxNumPhases];
                for (int i = 0; i < Phases.Length; i++)
                {
                    Phases[i] = new PhaseData(jobBuffer, addrFase(i), InstrumentConfig);
                }
            }

           

            /// <summary>
            /// With Extension 75 and above the name starts at byte 53; otherwise it starts at byte
            /// 0.
            /// </summary>
            public string Name
            {
                get
                {
                    if (InstrumentConfig.Extension >= 75)
                    {
                        return DecodeString(jobBuffer, 53, InstrumentConfig.DimJobName);
                    }
                    else
                    {
                        return DecodeString(jobBuffer, 0, InstrumentConfig.DimJobName);
                    }
                }
            }

            /// <summary>
            /// Reads a length-prefixed ASCII string: the byte at start gives the length, capped at
            /// lenmax. For example, a length of 4 at byte 53 reads bytes 54 to 57.
            /// </summary>
            private string DecodeString(byte[] buffer, int start, int lenmax)
            {
                int len = buffer[start];
                if (len > lenmax)
                    len = lenmax;
                return Encoding.ASCII.GetString(buffer, start + 1, len);
            }

            private ushort addrFase(int nFase0)
            {
                return (ushort)(InstrumentConfig.DimTestaLavoro + PhaseSize * nFase0);
            }

            /// <summary>
            /// A phase holds its header, the extra data, MaxNumCheckPoint check points and 1 + 4 *
            /// MaxPuntiBordo two-byte words, so MaxPuntiBordo 3 adds 26 bytes. The sum is cut to 16
            /// bits.
            /// </summary>
            private ushort PhaseSize
            {
                get
                {
                    return (ushort)(InstrumentConfig.DimTestaFase + InstrumentConfig.DimDatiExtra + InstrumentConfig.DimCheckPoint * InstrumentConfig.MaxNumCheckPoint + (1 + InstrumentConfig.MaxPuntiBordo * 4) * 2);
                }
            }
            

            /// <summary>
            /// The byte at phase offset 66 holds the count minus one, so 0 means one repetition.
            /// Disabled phases and an empty job give 0. JobIsValid is checked first because
            /// PhaseEnabled indexes the buffer.
            /// </summary>
            public int PhaseRepetitionCount(int nPhase)
            {
                if (!JobIsValid)
                    return 0;
                if (PhaseEnabled(nPhase))
                    return jobBuffer[addrFase(nPhase) + 66] + 1;
                return 0;
            }
            
            public bool JobIsValid
            {
                get
                {
                    return jobBuffer.Length != 0;
                }
            }
           
            /// <summary>
            /// Bit n of byte 14 enables phase n. The byte mask reaches only phases 0 to 7, because
            /// shifting 1 left by 8 or more and casting to a byte gives 0, so higher numbers read
            /// as disabled.
            /// </summary>
            public bool PhaseEnabled(int nPhase)
            {
                byte mask = (byte)(1 << nPhase);
                return (jobBuffer[14] & mask) != 0;
            }
           

            /// <summary>
            /// Reads and writes fields of one phase at PhaseAddress inside the shared job buffer.
            /// Its divisors come from the configuration when the phase object is built.
            /// </summary>
            public class PhaseData
            {
                byte[] JobBuffer;
                /// <summary>
                /// Must be set true before any setter is used, or WriteToLavoro throws.
                /// </summary>
                public bool Modifiche = false;
                PressRightAtWorkV1 InstrumentConfig;
                uint PhaseAddress;
                float divisoreX, divisoreY;
                public ConfigValue configQuote { get; private set; }
                public ConfigValue configForze { get; private set; }
                public ConfigValue configProbe { get; private set; }
                public ConfigValue configHPT { get; private set; }
                

                public PhaseData (byte[] jobBuffer, uint phaseAddress, PressRightAtWorkV1 config)
                {
                    PhaseAddress = phaseAddress;
                    InstrumentConfig = config;
                    JobBuffer = jobBuffer;
                    configQuote = new ConfigValue(InstrumentConfig.DecimalsX, Unit.millimeters);
                    configForze = new ConfigValue(InstrumentConfig.DecimalsY, Unit.decaNewton);
                    divisoreX = (float)Math.Pow(10, configQuote.decimals);
                    divisoreY = (float)Math.Pow(10, configForze.decimals);
                }

                /// <summary>
                /// Stored as an unsigned 16-bit value at phase offset 18, scaled by 10^DecimalsY,
                /// so raw 250 with 1 decimal reads 25.0. The setter truncates, so 25.07 stores 250.
                /// </summary>
                public float TargetForce
                {
                    get
                    {
                        float val = BitConverter.ToUInt16(JobBuffer, (int)PhaseAddress + 18);
                        val /= divisoreY;
                        return val;
                    }
                    set
                    {
                        ushort val = (ushort)(value * divisoreY);                        
                        WriteToLavoro(PhaseAddress + 18, 2, val);
                    }
                }        


                /// <summary>
                /// Copies the low size bytes of value into the local buffer, in the platform byte
                /// order that BitConverter.ToUInt16 reads back. Nothing is sent to the device here.
                /// </summary>
                private void WriteToLavoro(uint address, int size, ulong value)
                {
                    if (!Modifiche)
                        throw new Exception("Press Right start streaming fail");
                    byte[] val = BitConverter.GetBytes(value);
                    for (int i = 0; i < size; i++)
                    {
                        JobBuffer[address + i] = val[i];
                    }
                }

                private ushort addrFase(int nFase0)
                {
                    return (ushort)(InstrumentConfig.DimTestaLavoro + PhaseSize * nFase0);
                }

                private ushort PhaseSize
                {
                    get
                    {
                        return (ushort)(InstrumentConfig.DimTestaFase + InstrumentConfig.DimDatiExtra + InstrumentConfig.DimCheckPoint * InstrumentConfig.MaxNumCheckPoint + (1 + InstrumentConfig.MaxPuntiBordo * 4) * 2);
                    }
                }


            }
            
        }

        /// <summary>
        /// Number of decimal places and unit of a value read from the instrument.
        /// </summary>
        public class ConfigValue
        {
            public int decimals { get; private set; }
            public Unit um { get; private set; }
            public ConfigValue(int decimals, Unit um)
            {
                this.decimals = decimals;
                this.um = um;
            }
        }

        #endregion


        #region Configurazione
        public bool StartJobChanges(string password)
        {           
            return true;
        }

        public bool StopJobChanges()
        {
            return true;
        }

        public bool AbortJobChanges()
        {
            return true;
        }

        /// <summary>
        /// Any exception from RequestJobAccess turns into false.
        /// </summary>
        public bool RequestAccess()
        {
            try
            {
                RequestJobAccess();
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
        #endregion


        #region ConfigurazioneStrumento


        /// <summary>
        /// Byte 64 of the configuration. It needs a loaded configuration, because indexing a null
        /// configurazione throws.
        /// </summary>
        public int DecimalsX
        {
            get
            {
                return configurazione[64];
            }
        }

        /// <summary>
        /// Byte 58 of the configuration, with the same need for a loaded configuration as
        /// DecimalsX.
        /// </summary>
        public int DecimalsY
        {
            get
            {
                return configurazione[58];
            }
        }

        private ushort addrFase (int nFase0) { return (ushort)(DimTestaLavoro + PhaseSize * nFase0); }

        /// <summary>
        /// From Extension 66, a 3-byte start at memory 182 plus a 3-byte stride at 0x53 times the
        /// phase gives the address, and the repetition does not enter. Earlier versions keep one
        /// 3-byte start per phase from 182 (phase 2 at 188) and add the 0x53 size times the
        /// repetition. A failed read returns false with address 0.
        /// </summary>
        private bool addrCurva(int nFase0, int nRipet0, out uint address)
        {
            address = 0;
            if (Extension >= 66)
            {
                uint addrLav;
                uint jobSize;
                try
                {
                    addrLav = ReadNonVolatileMemory3byte(182);
                    jobSize = ReadNonVolatileMemory3byte(0x000053);
                }
                catch (Exception)
                {
                    return false;
                }
                address = (uint)(addrLav + jobSize * nFase0);               
            }
            else
            {
                uint addrFase;
                uint curveSize;
                try
                {
                    addrFase = ReadNonVolatileMemory3byte((uint)(182 + nFase0 *3));
                    curveSize = ReadNonVolatileMemory3byte(0x000053);
                }
                catch (Exception)
                {
                    return false;
                }
                address = (uint)(addrFase + curveSize * nRipet0);
            }
            return true;
        }

        private uint addrMemoriaCurve { get { return configurazione[105]; } }
        #endregion






        #region ConfigurazioneLavoro
        /// <summary>
        /// A job is its header plus MaxNumPhases phases, cut to 16 bits; LeggiLavoroBuffer reads
        /// this many bytes.
        /// </summary>
        private ushort JobSize { get { return (ushort)(DimTestaLavoro + PhaseSize * MaxNumPhases); } }

        private ushort PhaseSize { get { return (ushort)(DimTestaFase + DimDatiExtra + DimCheckPoint * MaxNumCheckPoint + (1 + MaxPuntiBordo * 4) * 2); } }


        #endregion



        #region InfoGenerali

        /// <summary>
        /// True only with a valid configuration, no job read pending and a non-empty job buffer.
        /// Gestione lists curves only while this holds.
        /// </summary>
        public bool JobIsValid
        {
            get
            {
                return ConfigurationIsValid && leggiLavoro==false && Job.JobIsValid;
            }
        }

        public bool Connected
        {
            get
            {
                return Status == StatusID.connected;
            }
        }

        // The phase (from 1) and the repetition (from 0) of the last status read, for ChangePhase.
        public int CurrentPhase { get { return currentPhase1; } }
        public int CurrentRepetition { get { return currentRip0; } }
        
        #endregion

    }
}
