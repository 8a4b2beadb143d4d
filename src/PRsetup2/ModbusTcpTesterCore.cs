/*
 * Keeps a list of fieldbus registers to monitor over Modbus TCP, polls them, and reports values,
 * connection state and device identity through events. Each entry lives in two parallel lists:
 * registri holds the caller's items and registers holds the read state. The add, remove, move and
 * clear methods keep both lists at the same indices under addressLock and raise the matching list
 * event. Reading runs either through the async Connect loop, which builds its own connection
 * object, or through LeggiElenco and LeggiRegistro, which use the connection and mutex handed over
 * by GestioneComunicazione. UpdateValue reports a position in a snapshot of the list, not an
 * entry.
 */
using PRSetup2;
using JalriNo;
using PressRight;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace PRsetup2
{
    public class ModbusTcpTesterCore
    {

        /// <summary>
        /// Null after the parameterless constructor until Connect, GestioneComunicazione or
        /// LeggiElenco assigns it, and LeggiInfoBase needs it set.
        /// </summary>
        private ModbusTcpPrimitive modbus;

        /// <summary>
        /// Only GestioneComunicazione assigns this, and LeggiRegistro waits on it around every
        /// read; the Connect loop instead passes its own mutex to the connection object.
        /// </summary>
        private Mutex mutex;


        /// <summary>
        /// Carries the index of a register within the snapshot the pass iterated; if the list was
        /// edited during the pass, that index may point to a different entry in the live list.
        /// </summary>
        public event Action<int> UpdateValue;

        public event Action UpdateStatus;
        public event Action UpdateDeviceInfo;

        public bool Active { get; private set; } = false;

        public event EventHandler<ElementoAggiuntoEventArgs> ElementoAggiunto;
        public event EventHandler<ElementoRimossoEventArgs> ElementoRimosso;
        public event EventHandler<ElementoSpostatoEventArgs> ElementoSpostato;
        public event EventHandler<ElementiEliminatiEventArgs> ElementiEliminati;


        /// <summary>
        /// The read-side twin of registri: entry i holds the RegisterData built from registri[i]'s
        /// register, so both lists must change together under addressLock.
        /// </summary>
        private List<RegisterData> registers = new List<RegisterData>();

        /// <summary>
        /// Guards both lists; the list events are raised while it is held, so their handlers run
        /// inside the lock.
        /// </summary>
        private readonly object addressLock = new object();

        public List<FieldBusRegisterTester> registri = new List<FieldBusRegisterTester>();



        /// <summary>
        /// Device identity filled by LeggiInfoBase; infoModbus is null when the link was down at
        /// the last call. Comparing these fields with their earlier values decides whether
        /// UpdateDeviceInfo fires.
        /// </summary>
        public ushort? infoModbus = null;
        public string address = null;
        public string nomeDevice = null;


        public ModbusTcpTesterCore()
        {

        }

        public ModbusTcpTesterCore(string ipAddress)
        {


            // No mutex is given here, and Connect replaces this object with a new one in any case.
            modbus = new ModbusTcpPrimitive(ipAddress,null);


        }

        /// <summary>
        /// Replaces the connection object, tries one connect off the calling thread, then polls the
        /// register list; the loop ends when IsConnected turns false or cancellation is requested,
        /// and Disconnect runs after it.
        /// </summary>
        public async Task Connect(string IPmaster, Mutex modbusMutex, CancellationToken cancellationToken)
        {
            // Each call builds a fresh connection object, discarding any object set earlier by the
            // constructor or by GestioneComunicazione.
            modbus = new ModbusTcpPrimitive(IPmaster, modbusMutex);
            await Task.Run(() =>
            {
                if (!modbus.IsConnected)
                {
                    try
                    {
                        // A failed connect is swallowed: IsConnected stays false, the loop below
                        // never runs and the method goes straight to Disconnect.
                        modbus.Connect();
                    }
                    catch (Exception)
                    {

                    }
                }
            });
            while (modbus.IsConnected && !cancellationToken.IsCancellationRequested)
            {
                await ReadAllRegisterAsync(cancellationToken);
                // A pass with no readable register returns at once: the pause keeps the loop from
                // spinning.
                if (!GetRegisters().Any(r => r.register.Readable))
                    await Task.Delay(100);
            }
            // Reached on link loss, on cancellation, or right away when the connect failed.
            modbus.Disconnect();

        }

        /// <summary>
        /// One polling pass over a copy of the list taken at its start: it stops at the first read
        /// that fails, on cancellation or on link loss, and UpdateValue receives the index in that
        /// copy of each register read.
        /// </summary>
        private async Task ReadAllRegisterAsync(CancellationToken cancellationToken)
        {

            List<RegisterData> registersTemp;
            lock (addressLock) 
            {
                // Copying under the lock lets the list be edited while reads are in progress,
                // without the loop seeing a changed collection.
                registersTemp = new List<RegisterData>(registers);
            }

            for (int i = 0; i < registersTemp.Count; i++)
            {
                if (!modbus.IsConnected || cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                if (registersTemp[i].register.Readable)
                {
                    try
                    {
                        
                        // The blocking read runs on the thread pool. A false result, which means
                        // the read threw, ends the pass, and Connect's loop then uses IsConnected
                        // to decide whether to poll again.
                        if (!await Task.Run(()=>ReadRegister(registersTemp[i])))
                            break;
                        UpdateValue?.Invoke(i);
                    }
                    catch (Exception)
                    {
                        break;
                    }
                }
            }
        }


        /// <summary>
        /// Reads one register with the read method matching its ModbusType and stores the value in
        /// the RegisterData. It returns false only when a read throws; a ModbusType outside the
        /// five cases leaves the value unchanged and still returns true. Unlike LeggiRegistro it
        /// takes no mutex and does not check Readable, so it relies on its caller for that.
        /// </summary>
        private bool ReadRegister(RegisterData datiRegistro)
        {
            FieldBusRegister registro = datiRegistro.register;
            var done = false;

            try
            {

                    switch (registro.Info.ModbusType)
                    {
                        case FieldBusRegisterInfo.ModbusRegisterType.UINT16:
                            datiRegistro.SetValue(modbus.ReadUInt16(registro.Address));
                            break;

                        case FieldBusRegisterInfo.ModbusRegisterType.INT16:
                            datiRegistro.SetValue(modbus.ReadInt16(registro.Address));
                            break;

                        case FieldBusRegisterInfo.ModbusRegisterType.UINT32:
                            datiRegistro.SetValue(modbus.ReadUInt32(registro.Address));
                            break;

                        case FieldBusRegisterInfo.ModbusRegisterType.INT32:
                            datiRegistro.SetValue(modbus.ReadInt32(registro.Address));
                            break;

                        case FieldBusRegisterInfo.ModbusRegisterType.TEXT:
                            datiRegistro.SetValue(modbus.ReadString(registro.Address, registro.Info.Size));
                            break;
                    }

                    done = true;
                
            }
            catch (Exception)
            {

                
            }




            return done;
        }

        /// <summary>
        /// Snapshots the three identity fields, refreshes them from the device, and fires
        /// UpdateDeviceInfo only when at least one of them differs afterward.
        /// </summary>
        public void LeggiInfoBase()
        {
            ushort? tempInfoModbus = infoModbus;
            string tempnomeDevice = nomeDevice;
            string tempAddress = address;


            if (modbus.IsConnected)
            {
                try
                {
                    // Bits 5 and 6 of this word set ReverseOrderOfWords and ReverseOrderOfChars on
                    // the connection, and a clear bit turns reversal on. For example, 0x0020 (bit
                    // 5 set, bit 6 clear) gives ReverseOrderOfWords false and ReverseOrderOfChars
                    // true.
                    infoModbus = modbus.ReadUInt16((ushort)25);

                    int? bit = infoModbus & (1 << 5);
                    if (bit == 0)
                    {
                        modbus.ReverseOrderOfWords = true;
                    }
                    else
                    {
                        modbus.ReverseOrderOfWords = false;
                    }
                    bit = infoModbus & (1 << 6);
                    if (bit == 0)
                    {
                         modbus.ReverseOrderOfChars = true;
                    }
                    else
                    {
                        modbus.ReverseOrderOfChars = false;
                    }
                    address = modbus.ip;
                    nomeDevice = modbus.ReadString((ushort)213, 24);
                    






                }
                catch (Exception ex)
                {
                    
                }
            }
            else
            {
                // Only infoModbus is cleared; address and nomeDevice keep their last values while
                // disconnected.
                infoModbus = null;
            }

            // Runs whether or not the reads succeeded, so a partial refresh before an exception,
            // or infoModbus cleared on a lost link, still counts as a change.
            if (tempInfoModbus != infoModbus
                || tempnomeDevice != nomeDevice
                || tempAddress != address
                )
            {

                UpdateDeviceInfo?.Invoke();

            }


        }



        /// <summary>
        /// Funzione per modificare lo stato di connessione e avvisare interfaccia utente
        /// </summary>
        public void CambiaStatoConnessione(bool connesso)
        {
            Active = connesso;

            UpdateStatus?.Invoke();
        }

        /// <summary>
        /// Returns the label for one status bit. The flag is true when bit 7 of fieldBusType is set
        /// or when fieldBusType is 0, and it selects between two label sets for bits 1 to 5 and bit
        /// 12. For example, 0x0081 gives "Working" for bit 5 while 0x0001 gives "Booster". Bit 8
        /// and any number outside 0..15 return an empty string.
        /// </summary>
        public string GetStatusBitName(ushort fieldBusType, int numeroBit )
        {
            bool pressRightController = (fieldBusType & 0b1000_0000) != 0 || fieldBusType == 0;

            switch (numeroBit)
            {
                case 0:
                    return "Ready";
                case 1:
                    if (pressRightController) return "Zero Position";
                    else return "";
                case 2:
                    if (pressRightController) return "Rest position";
                    else return "";
                case 3:
                    if (pressRightController) return "Fault";
                    else return "";
                case 4:
                    if (pressRightController) return "Running [obsolete]";
                    else return "Press approach";
                case 5:
                    if (pressRightController) return "Working";
                    else return "Booster";
                case 6:
                    return "Start enabled";
                case 7:
                    return "Part Number";
                case 9:
                    return "Result OK";
                case 10:
                    return "Result KO";
                case 11:
                    return "Cmd BUSY";
                case 12:
                    if (pressRightController) return "Jog Mode";
                    else return "";
                case 13:
                    return "Cmd Error";
                case 14:
                    return "Cmd Completed";
                case 15:
                    return "Cmd Execute";
                default:
                    return "";
            }
        }






        /// <summary>
        /// Restituisce la lista corrente dei registri monitorati
        /// Thread-safe: ritorna una copia della lista per evitare modifiche concorrenti
        /// </summary>
        /// <returns>Copia della lista dei registri monitorati</returns>
        public List<RegisterData> GetRegisters()
        {
            lock (addressLock)
            {
                return new List<RegisterData>(registers);
            }
        }

        /// <summary>
        /// Rimuove tutti i registri monitorati e notifica il cambiamento
        /// Thread-safe: utilizza lock per l'accesso concorrente
        /// </summary>
        public void ClearRegistersList()
        {
            // Both lists are emptied in one locked step so their indices never diverge.
            lock (addressLock)
            {
                registri.Clear();
                registers.Clear();
                ElementiEliminati?.Invoke(this,new ElementiEliminatiEventArgs());
            }
        }

        /// <summary>
        /// Aggiunge un nuovo registro alla lista e notifica il cambiamento
        /// Thread-safe: utilizza lock per l'accesso concorrente
        /// </summary>
        /// <param name="register">Registro da aggiungere</param>
        public void AddRegisterToList(FieldBusRegisterTester register)
        {
            lock (addressLock)
            {
                registri.Add(register);
                // The RegisterData wraps register.baseInfo.register, which gives the read loop its
                // own entry at the same index as the new item.
                registers.Add(new RegisterData(register.baseInfo.register));
                ElementoAggiunto?.Invoke(this, new ElementoAggiuntoEventArgs(register));
            }
        }

        /// <summary>
        /// Rimuove un registro specifico dalla lista e notifica il cambiamento
        /// Thread-safe: utilizza lock per l'accesso concorrente
        /// </summary>
        /// <param name="indice">Posizione del registro da rimuovere</param>
        public void RemoveRegisterAt(int indice)
        {
            lock (addressLock)
            {
                // An out-of-range index throws from the first RemoveAt before either list changes,
                // and no event is raised.
                registri.RemoveAt(indice);
                registers.RemoveAt(indice);
                ElementoRimosso?.Invoke(this, new ElementoRimossoEventArgs(indice));
            }
        }

        /// <summary>
        /// Moves the item at indice1 to indice2 and shifts the items between them. For example,
        /// with A,B,C,D, moving 0 to 2 gives B,C,A,D. Indices outside registri leave both lists
        /// unchanged and raise no event.
        /// </summary>
        public void SwapRegisters(int indice1, int indice2)
        {


            if (indice1 >= 0 && indice1 < this.registri.Count)
            {
                if (indice2 >= 0 && indice2 < this.registri.Count)
                {
                    lock (addressLock)
                    {
                        FieldBusRegisterTester tempReg = this.registri[indice1];
                        this.registri.RemoveAt(indice1);
                        this.registri.Insert(indice2, tempReg);
                        // The same move is applied to registers so that each RegisterData stays
                        // aligned with its item.
                        RegisterData tempDat = this.registers[indice1];
                        this.registers.RemoveAt(indice1);
                        this.registers.Insert(indice2, tempDat);
                        ElementoSpostato?.Invoke(this, new ElementoSpostatoEventArgs(indice1, indice2));
                    }
                }
            }


        }






        /// <summary>
        /// Hands over the connection and mutex used by LeggiElenco and LeggiRegistro. It must be
        /// called before LeggiRegistro, which waits on the mutex.
        /// </summary>
        public void GestioneComunicazione(ModbusTcpPrimitive modbus, Mutex mutex)
        {
            this.mutex = mutex;
            this.modbus = modbus;

        }



        /// <summary>
        /// Synchronous pass over a copy of the list; returns false as soon as the link is down or a
        /// read fails, and UpdateValue fires with the index after each register read.
        /// </summary>
        public bool LeggiElenco(ModbusTcpPrimitive modbus)
        {
            // The passed connection replaces the stored one, so later calls such as LeggiInfoBase
            // use it too.
            this.modbus = modbus;
            List<RegisterData> registersTemp = GetRegisters();

            for (int i = 0; i < registersTemp.Count; i++)
            {
                if (!modbus.IsConnected)
                {
                    // Returning false here, on a failed read, or on an exception tells the caller
                    // the pass did not finish; true means every readable register was read.
                    return false;
                }
                if (registersTemp[i].register.Readable)
                {
                    try
                    {
                        if (!LeggiRegistro(registersTemp[i]))
                            return false;
                        UpdateValue?.Invoke(i);
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }
            }
            return true;
        }




        /// <summary>
        /// Holds the mutex for the whole read and releases it in finally, so a read that throws
        /// still frees it. Returns false for a register that is not Readable, or when the read
        /// throws and the exception is swallowed; an unlisted ModbusType returns true without
        /// setting a value.
        /// </summary>
        public bool LeggiRegistro(RegisterData datiRegistro)
        {
            FieldBusRegister registro = datiRegistro.register;
            bool readed = false;

            mutex.WaitOne();

            try
            {
                if (registro.Readable)
                {

                    switch (registro.Info.ModbusType)
                    {
                        case FieldBusRegisterInfo.ModbusRegisterType.UINT16:
                            datiRegistro.SetValue(modbus.ReadUInt16(registro.Address));
                            break;

                        case FieldBusRegisterInfo.ModbusRegisterType.INT16:
                            datiRegistro.SetValue(modbus.ReadInt16(registro.Address));
                            break;

                        case FieldBusRegisterInfo.ModbusRegisterType.UINT32:
                            datiRegistro.SetValue(modbus.ReadUInt32(registro.Address));
                            break;

                        case FieldBusRegisterInfo.ModbusRegisterType.INT32:
                            datiRegistro.SetValue(modbus.ReadInt32(registro.Address));
                            break;

                        case FieldBusRegisterInfo.ModbusRegisterType.TEXT:
                            datiRegistro.SetValue(modbus.ReadString(registro.Address, registro.Info.Size));
                            break;
                    }

                    readed = true;
                }
            }
            catch (Exception)
            {

              
            }
            finally
            {
                mutex.ReleaseMutex();
            }

            return readed;
        }




    }
}
