/*
 * Runs maintenance jobs on the instrument over a serial port: it writes an icon and text resource
 * image into the display controller's flash, formats the CPU's non-volatile memory from a profile,
 * and updates CPU, bridge and VGA firmware through bootloaders. Each public async method only runs
 * its synchronous counterpart on a pool thread and returns that result. The CPU update goes
 * UpdateCpuFirmware, then WriteCode, then WriteCode2 once per flash pass, all sharing the
 * bootloader8 field and the nfatte counter. The display helpers talk to the controller through
 * base.DisplayControllerComm and accept a reply only when it starts with 0xa5 and ends with 0x5a.
 * Steps are reported through IStepReporter, NewStatus and IProgress, and WriteResurces and
 * FormatCpuMemory also leave a cause in Error.
 */
using System;
using System.Net.NetworkInformation;
using System.IO;

using PressRightLib;
using System.Collections.Generic;
using static PressRight.Tools;
using System.Threading.Tasks;
using System.Threading;
using System.Drawing;
using System.Diagnostics;
using System.Windows.Forms;


namespace PRsetup2
{
  /// <summary>
  /// Adds the update jobs on top of PressRightCommV1 and implements IPressRight explicitly, so that
  /// interface's members are reached only through an IPressRight reference and forward to the base
  /// members.
  /// </summary>
  public class PressRightUpdater : PressRightCommV1, PressRight.IPressRight
  {
    /// <summary>
    /// Raised with the section, the port and the current step by UpdateCpuFirmware, FormatCpuMemory
    /// and VgaFirmwareUpdate. BridgeFirmwareUpdate and WriteResurces do not raise it.
    /// </summary>
    public event NewStatusEventHandler NewStatus;
    public delegate void NewStatusEventHandler(object sender, NewStatusEventArgs e);

    /// <summary>
    /// Raised only by WriteCode2, once for each line counted in the current pass, with the running
    /// count and the total number of lines.
    /// </summary>
    public event NewProgressEventHandler UpdateProgress;
    public delegate void NewProgressEventHandler(object sender, NewProgressEventArgs e);

    /// <summary>
    /// Each of these explicit members returns the base member of the same name, so interface
    /// callers see the same values as the base class.
    /// </summary>
    bool PressRight.IPressRight.PressaElettrica => base.PressaElettrica;
    int PressRight.IPressRight.Protocol => base.Protocol;
    int PressRight.IPressRight.Extension => base.Extension;
    int PressRight.IPressRight.MaxNumPhases => base.MaxNumPhases;
    int PressRight.IPressRight.DimNomeStrumento => base.DimNomeStrumento;
    byte PressRight.IPressRight.FormatoNVRAM => base.FormatoNVRAM;
    uint PressRight.IPressRight.NVRamSize => base.NVRamSize;
    int PressRight.IPressRight.FieldBusMemorySize => base.FieldBusMemorySize;
    int PressRight.IPressRight.MyBufferSize => base.MyBufferSize;

    /// <summary>
    /// Forwards to the base method, so the out values and the result are the base's.
    /// </summary>
    bool PressRight.IPressRight.ReadTouchCalibrationValue(out ushort xmin, out ushort xmax, out ushort ymin, out ushort ymax) => base.ReadTouchCalibrationValue(out xmin, out xmax, out ymin, out ymax);
    byte[] PressRight.IPressRight.EncodeString(string text) => base.EncodeString(text);

    /// <summary>
    /// The one 8-bit bootloader link used by the CPU firmware path. UpdateCpuFirmware opens it,
    /// WriteCode2 sends through it, and ChiudiComunicazione closes it, so every call on this
    /// instance reuses the same object.
    /// </summary>
    private CBootloader8 bootloader8 = new CBootloader8();

    /// <summary>
    /// Why the last WriteResurces or FormatCpuMemory failed, as far as they tell.
    /// </summary>
    public ErrorType Error { get; private set; } = ErrorType.NoError;


    public async Task<bool> WriteResurcesAsync(UInt16 memType, string[] iconFile, string[] text, IStepReporter<Info> status, IProgress<float> progress, CancellationToken token)
    {
      // Returns what WriteResurces returns; Error is read after the task ends.
      return await Task.Run(() => WriteResurces(memType, iconFile, text, status, progress, token));
    }

    /// <summary>
    /// Builds the whole image in memory before touching flash. Layout: an 8-byte header, one 8-byte
    /// entry per icon, one 4-byte entry per string, then the icon data and the zero-terminated
    /// strings, each starting on a 4-byte boundary. The controller's release must be between 12 and
    /// 20. Flash is cleared over the full reported size and then written only up to the last used
    /// byte. Any failure stops the later steps, and the cause goes to Error.
    /// </summary>
    private bool WriteResurces(UInt16 memType, string[] iconFile, string[] text, IStepReporter<Info> status, IProgress<float> progress, CancellationToken token)
    {
      var res = false;
      var ret = ErrorType.NoError;
      UInt32 NVRamSize;
      int ResCode;
      byte Release;
      uint offset;


      // Letto codice di risposta
      res = ReadDisplayControllerRelease(out Release, out ResCode);
      if (res)
      {
        // Releases below 12 or above 20 are refused before any memory is read, and the cause is
        // set to the matching error type.
        if (Release < 12)
        {
          res = false;
          ret = ErrorType.FirmDisplayOlder;
        }

        if (Release > 20)
        {
          res = false;
          ret = ErrorType.FirmDisplayNewer;
        }
      }


      if (res)
      {
        // Lettura memoria
        progress?.Report(0);


        res = ReadDisplayFlashMemorySize(out NVRamSize);
        if (res)
        {
          // The data area begins right after the header and both tables. For example, 2 icons and
          // 3 strings give 2*8 + 3*4 + 8 = 36, so the icon entries sit at 8 and 16, the string
          // entries at 24, 28 and 32, and the first icon at 36.
          offset = (uint)(iconFile.Length * 8 + text.Length * 4 + 8);
          // The buffer is sized to the flash size the controller reports, so the header, tables
          // and data must all fit within it.
          byte[] ResData = new byte[NVRamSize];
          var index = offset;
          for (int i = 0; i < iconFile.Length; i++)
          {
            // Rounds index up to the next multiple of 4. For example, 37 becomes 40, and 36 stays
            // 36.
            if ((index & 3) != 0) index += 4 - (index & 3);
            var offsetData = BitConverter.GetBytes(index);
            var tmp = new PressRight.PressRightTools().IconToArray(iconFile[i]);
            for (int j = 0; j < tmp.Length; j++) ResData[index++] = tmp[j];

            // An icon entry is four zero bytes followed by the icon's data offset, in
            // BitConverter's byte order.
            ResData[8 + i * 8] = 0;
            ResData[8 + i * 8 + 1] = 0;
            ResData[8 + i * 8 + 2] = 0;
            ResData[8 + i * 8 + 3] = 0;
            ResData[8 + i * 8 + 4] = offsetData[0];
            ResData[8 + i * 8 + 5] = offsetData[1];
            ResData[8 + i * 8 + 6] = offsetData[2];
            ResData[8 + i * 8 + 7] = offsetData[3];
          }

          var typeData = BitConverter.GetBytes(memType);
          var imageCountData = BitConverter.GetBytes(iconFile.Length);
          var stringCountData = BitConverter.GetBytes(text.Length);

          // The header holds the low two bytes of the icon count, then the two bytes of memType,
          // then all four bytes of the string count.
          ResData[0] = imageCountData[0];
          ResData[1] = imageCountData[1];
          ResData[2] = typeData[0];
          ResData[3] = typeData[1];
          ResData[4] = stringCountData[0];
          ResData[5] = stringCountData[1];
          ResData[6] = stringCountData[2];
          ResData[7] = stringCountData[3];

          for (int i = 0; i < text.Length; i++)
          {
            var offset2 = BitConverter.GetBytes(index);

            // If encoding throws, tmp stays empty and the loop still lays out the rest. Only the
            // terminator and padding are written for that string, and res false then stops the
            // clear and the write.
            var tmp = new byte[0];
            // Integer percentage of the strings laid out so far. WriteDisplayFlashMemory later
            // reports again from 0 for the actual write.
            progress?.Report(i * 100 / text.Length);
            try
            {
              tmp = base.EncodeString(text[i]);
            }
            catch (Exception)
            {
              res = false;
              ret = ErrorType.CharNonAllowed;
            }


            // Each string is followed by a zero byte and then padded with 0xFF to a 4-byte
            // boundary. For example, 5 bytes at 40 fill 40 to 44, with 0 at 45, 0xFF at 46 and 47,
            // and the next string starting at 48.
            for (int j = 0; j < tmp.Length; j++) ResData[index++] = tmp[j];
            ResData[index++] = 0;
            while ((index & 3) != 0) ResData[index++] = 0xff;

            // The string's entry in the table after the icon entries holds the offset captured in
            // offset2 before its bytes were copied.
            ResData[8 + (i * 4) + (iconFile.Length * 8)] = offset2[0];
            ResData[8 + (i * 4) + (iconFile.Length * 8) + 1] = offset2[1];
            ResData[8 + (i * 4) + (iconFile.Length * 8) + 2] = offset2[2];
            ResData[8 + (i * 4) + (iconFile.Length * 8) + 3] = offset2[3];

          }

          if (res)
          {
            // The clear covers the whole reported flash size, not only the part the image uses.
            res = ClearDisplayFlashMemory(NVRamSize);
            if (!res) ret = ErrorType.Communication;
          }
          if (res)
          {
            // index has reached the end of the last padded string, so that is exactly how many
            // bytes are written.
            res = WriteDisplayFlashMemory(ResData, index, progress);
            if (!res) ret = ErrorType.Communication;
          }
        }
      }

      // Error is updated on every call, so a successful run resets it to NoError.
      Error = ret;
      return res;
    }






    /// <summary>
    /// tutto il processo di aggiornamento del firmware secondo la sequenza
    /// </summary>
    /// <returns>true se è andato tutto bene</returns>
    public async Task<bool> UpdateCpuFirmwareAsync(string commPort, string fileHex, IStepReporter<Info> status, IProgress<float> progress, CancellationToken token)
    {
      // Returns what UpdateCpuFirmware returns. Exceptions it rethrows surface when the task is
      // awaited.
      return await Task.Run(() => UpdateCpuFirmware(commPort, fileHex, status, progress, token));
    }
    /// <summary>
    /// Checks the file, then starts the 8-bit bootloader on the port. Only if its reply has bit 7
    /// set does it write the code, reset the CPU and expect a byte 1 back. status must not be null,
    /// since it is called without a null check. progress must not be null once lines are written,
    /// since WriteCode2 reports through it directly. The port is closed at the end of any attempt
    /// to connect, and also before an exception from WriteCode is rethrown.
    /// </summary>
    public bool UpdateCpuFirmware(string commPort, string NomeFile, IStepReporter<Info> status, IProgress<float> progress, CancellationToken token)
    {
      bool res = false;

      // Cpu bootloader 8 bit

      status.Report(Info.FileLoading);
      res = !string.IsNullOrEmpty(NomeFile);
      if (res)
      {
        try
        {
          // A missing file makes FileInfo.Length throw, which counts as failure, the same as an
          // empty file.
          res = (int)new FileInfo(NomeFile).Length > 0;
        }
        catch (Exception)
        {
          res = false;
        }
      }
      if (!res)
      {
        NewStatus?.Invoke(this, new NewStatusEventArgs(UpdateSections.CpuFirmwareUpdate, commPort, Info.OpenFileError));
      }
      // Reported even when the file check failed; only the NewStatus event above carries the
      // error.
      status.Report(Info.FileLoaded);


      if (res)
      {
        NewStatus?.Invoke(this, new NewStatusEventArgs(UpdateSections.CpuFirmwareUpdate, commPort, Info.TryConnectCpuBootloader));
        status.Report(Info.TryConnectCpuBootloader);

        // The returned byte selects the outcome below: 0xff means no bootloader, bit 7 set means
        // ready, any other non-zero value shows a message box, and zero fails silently.
        var connessione = bootloader8.StartBootloader(commPort);

        res = connessione != 0xff;
        if (res)
        {
          if ((connessione & 0x80) != 0)
          {
            res = true;
            NewStatus?.Invoke(this, new NewStatusEventArgs(UpdateSections.CpuFirmwareUpdate, commPort, Info.UpdatingCpu));
            status.Report(Info.UpdatingCpu);

            try
            {
              if (res) res = WriteCode(NomeFile, progress);
            }
            catch (Exception)
            {
              // A line that does not parse throws out of WriteCode: the port is closed all the same.
              ChiudiComunicazione();
              throw;
            }

            // Reported whether or not WriteCode succeeded; res decides whether the reset is sent.
            status.Report(Info.UpdateCompleted);

            if (res) res = bootloader8.ResetCpuBootloader();
            
            status.Report(Info.RestartCpu);

            if (res)
            {
              byte cc;
              // After the reset the bootloader must answer with a single byte equal to 1 for the
              // update to count as successful.
              res = bootloader8.RiceviByte(out cc);
              if (res) res = cc == 1;
            }
          }
          else if (connessione > 0)
          {
            System.Windows.Forms.MessageBox.Show("Communication error", "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
            res = false;
          }
          else
          {
            res = false;
          }
        }

        // Reached after any connection attempt, whatever its result. When the file check fails the
        // port is never opened, so it is not closed here.
        ChiudiComunicazione();
      }

      return res;
    }





    public async Task<bool> FormatCpuMemoryAsync(string commPort, PressRightProfile Profilo, IStepReporter<Info> status, IProgress<float> progress, CancellationToken token)
    {
      // Returns what FormatCpuMemory returns.
      return await Task.Run(() => FormatCpuMemory(commPort, Profilo, status, progress, token));
    }
    /// <summary>
    /// Connects and reads the protocol, release and hardware data, then requires firmware release
    /// above 214. It builds a configuration from the profile, writes it to non-volatile memory at
    /// address 0, recreates the user list and resets the CPU, with pauses of 1 s and 5 s. Error is
    /// set only when the connection succeeded. A failed configuration build or memory write returns
    /// false but leaves Error at NoError. The port is closed on every path.
    /// </summary>
    public bool FormatCpuMemory(string commPort
      , PressRightProfile Profilo
      , IStepReporter<Info> status
      , IProgress<float> progress
      , CancellationToken token)
    {



      NewStatus?.Invoke(this, new NewStatusEventArgs(UpdateSections.FormatMemory, commPort, Info.TryConnectCpu));
      var res = ConnectForFormat(commPort);
      if (res)
      {
        PressRight.Tools.ErrorType errorType = ErrorType.NoError;

        // base.Release was filled by ReadRelease inside ConnectForFormat, so this check depends on
        // that call having run first.
        if (base.Release > 214)
        {
          var crt = new PressRight.Tools2();

          NewStatus?.Invoke(this, new NewStatusEventArgs(UpdateSections.FormatMemory, commPort, Info.WriteConfiguration));

          // CreaConfigurazione receives this instance, so it can read the instrument data loaded
          // by ConnectForFormat. Its memory and ConfigSize are then written as they are.
          res = crt.CreaConfigurazione(this, Profilo);
          if (res)
          {
            try
            {
              base.WriteNonVolatileMemory(0, crt.memory, 0, (int)crt.ConfigSize);
              System.Threading.Thread.Sleep(1000);
            }
            catch
            {
              res = false;
            }
          }

          if (res)
          {
            try
            {
              // Runs only after the configuration was written. A failure here is recorded as a
              // generic communication error.
              base.InitUsersList("ADMIN", 9724);
            }
            catch (Exception)
            {
              errorType = ErrorType.GenericComm;
              res = false;
            }
          }

          NewStatus?.Invoke(this, new NewStatusEventArgs(UpdateSections.FormatMemory, commPort, Info.RestartCpu));
          try
          {
            // The reset is sent even when earlier steps failed, as long as the release check
            // passed. Its errors are ignored, and the 5 s pause follows in every case.
            base.ResetCPU(false);
          }
          catch
          {
          }
          System.Threading.Thread.Sleep(5000);
        }
        else
        {
          errorType = ErrorType.PreviousFirmware;
          res = false;
        }
        Error = errorType;
      }
      try
      {
        // Closing is attempted even when ConnectForFormat failed part way, and any error from
        // closing is ignored.
        base.ClosePort();
      }
      catch
      {
      }
      // Raised on every path, including failures; the bool result and Error carry the outcome.
      NewStatus?.Invoke(this, new NewStatusEventArgs(UpdateSections.FormatMemory, commPort, Info.UpdateCompleted));


      return res;
    }



    /// <summary>
    /// tutto il processo di aggiornamento del firmware secondo la sequenza
    /// </summary>
    /// <returns>true se è andato tutto bene</returns>
    public async Task<bool> BridgeFirmwareUpdateAsync(string commPort, string fileHex, CBootloader32 bootloader32, IStepReporter<Info> status, IProgress<float> progress, CancellationToken token)
    {
      // Returns what BridgeFirmwareUpdate returns. The caller supplies and keeps the bootloader32
      // object.
      return await Task.Run(() => BridgeFirmwareUpdate(commPort, fileHex, bootloader32, status, progress, token));
    }
    /// <summary>
    /// Asks the running firmware to reset into the 32-bit bootloader, then polls until the
    /// bootloader answers. It then loads the file, erases, programs and starts the new program,
    /// stopping at the first step that fails. A failed reset is only reported and does not stop the
    /// polling, and only cancellation of the token ends the polling without a connection.
    /// </summary>
    private bool BridgeFirmwareUpdate(string commPort, string fileHex, CBootloader32 bootloader32, IStepReporter<Info> status, IProgress<float> progress, CancellationToken token)
    {
      bool res = false;


      // Bridge bootloader 32bit
      //tentativo di reset per avviare il bootloader32
      status?.Report(Info.WaitRestartInstrument);

      bool resetSent = TryResetBridge(commPort);
      if (!resetSent)
      {
        status?.Report(Info.NoInstrumentComm);
      }

      status?.Report(Info.TryConnectBridgeBootloader);

      // Polls every 100 ms until the bootloader answers its boot info or the token is cancelled.
      // Cancellation leaves res false unless the last attempt succeeded. The bootloader is reached
      // at the instrument's address, on its own port.
      while (!token.IsCancellationRequested)
      {
        res = bootloader32.OpenPort(commPort);
        if (res)
        {
          res = bootloader32.ReadBootInfo();
        }

        if (res)
        {
          break;
        }
        bootloader32.ClosePort();

        // WaitOne returns true when the token is cancelled during the 100 ms wait, which ends the
        // loop at once instead of after the next attempt.
        if (token.WaitHandle.WaitOne(100)) break;
      }


      if (res)
      {
        status?.Report(Info.FileLoading);
        res = bootloader32.LoadFile(fileHex);
        if (res)
        {
          // Cancellazione memoria
          status?.Report(Info.MemoryErasing);
          res = bootloader32.EraseFlash();
        }
        if (res)
        {
          status?.Report(Info.MemoryWriting);
          res = bootloader32.ProgramFlash(progress);
        }

        if (res)
        {
          res = bootloader32.StartProgram();
        }

        // Closed only on the path where the connection was made; after a failed poll the loop has
        // already closed it.
        bootloader32.ClosePort();
      }

      return res;
    }

    /// <summary>
    /// Opens the instrument's own port, reads the protocol and sends a reset with true. It returns
    /// true only when none of the three calls threw. The finally block closes the port on both
    /// outcomes and ignores errors from closing, so the port is free for the bootloader.
    /// </summary>
    private bool TryResetBridge(string commPort)
    {
      try
      {
        OpenPort(commPort); // Apertura porta
        ReadProtocol();
        ResetCPU(true);     // RESET Bridge
        return true;
      }
      catch
      {
        return false;
      }
      finally
      {
        try { ClosePort(); } catch { }
      }
    }





    public async Task<bool> VgaFirmwareUpdateAsync(string commPort, string fileHex, CBootloader32 bootloader32, IStepReporter<Info> status, IProgress<float> progress, CancellationToken token)
    {
      // Returns what VgaFirmwareUpdate returns.
      return await Task.Run(() => VgaFirmwareUpdate(commPort, fileHex, bootloader32, status, progress, token));
    }
    /// <summary>
    /// Opens the 32-bit bootloader on the port and tries up to four times, 1 s apart, to read its
    /// boot info. If all four fail, the port is closed and false returned without any load.
    /// Otherwise it loads the file, erases, programs and starts the program, stopping at the first
    /// failing step, and reports each step through both status and NewStatus.
    /// </summary>
    private bool VgaFirmwareUpdate(string commPort, string fileHex, CBootloader32 bootloader32, IStepReporter<Info> status, IProgress<float> progress, CancellationToken token)
    {
      bool res = false;

      bool LancioBootloaderBridge = true;
      bool ModalitaBridge = false;


      // VGA bootloader 32bit
      // tentativo di reset per avviare il bootloader32
      status?.Report(Info.TryConnectVgaBootloader);
      NewStatus?.Invoke(this, new NewStatusEventArgs(UpdateSections.VgaFirmwareUpdate, commPort, Info.TryConnectVgaBootloader));

      System.Diagnostics.Debug.WriteLine("Provo a connettermi");

      res = bootloader32.OpenPort(commPort);
      if (res)
      {
        System.Diagnostics.Debug.WriteLine("Provo a comunicare con il bootloader");
        for (var i = 0; i < 4; i++)
        {
          res = bootloader32.ReadBootInfo();
          if (res)
          {
            break;
          }

          // The pause also follows the fourth failed attempt, so a bootloader that never answers
          // costs about four seconds.
          Thread.Sleep(1000);
        }
      }
      if (!res)
      {
        bootloader32.ClosePort();

        return false;
      }

      NewStatus?.Invoke(this, new NewStatusEventArgs(UpdateSections.VgaFirmwareUpdate, commPort, Info.TryConnectCpu));

      // With both flags as set above, the branch taken raises WaitRestartInstrument.
      if (LancioBootloaderBridge)
      {
        if (ModalitaBridge)
        {
          NewStatus?.Invoke(this, new NewStatusEventArgs(UpdateSections.VgaFirmwareUpdate, commPort, Info.WaitRestartOrUpdate));
        }
        else
        {
          NewStatus?.Invoke(this, new NewStatusEventArgs(UpdateSections.VgaFirmwareUpdate, commPort, Info.WaitRestartInstrument));
        }
      }
      LancioBootloaderBridge = false;


      if (res)
      {
        status?.Report(Info.FileLoading);

        NewStatus?.Invoke(this, new NewStatusEventArgs(UpdateSections.VgaFirmwareUpdate, commPort, Info.FileLoading));
        res = bootloader32.LoadFile(fileHex);
        if (res)
        {
          status?.Report(Info.MemoryErasing);

          // Cancellazione memoria
          NewStatus?.Invoke(this, new NewStatusEventArgs(UpdateSections.VgaFirmwareUpdate, commPort, Info.MemoryErasing));
          res = bootloader32.EraseFlash();
        }
        if (!res)
        {
          res = false;
        }


        if (res)
        {
          status?.Report(Info.MemoryWriting);


          NewStatus?.Invoke(this, new NewStatusEventArgs(UpdateSections.VgaFirmwareUpdate, commPort, Info.MemoryWriting));
          res = bootloader32.ProgramFlash(progress);
        }

        if (!res)
        {
          res = false;
        }


        if (res)
        {
          status?.Report(Info.UpdateCompleted);
          NewStatus?.Invoke(this, new NewStatusEventArgs(UpdateSections.VgaFirmwareUpdate, commPort, Info.UpdateCompleted));

          res = bootloader32.StartProgram();
        }

        // Every path that reaches this point closes the port here, whether or not the update steps
        // succeeded.
        bootloader32.ClosePort();
      }

      return res;
    }


    /// <summary>
    /// chiude la porta di comunicazione
    /// </summary>
    /// <returns>true se tutto è andato bene</returns>
    public bool ChiudiComunicazione()
    {
      try
      {
        bootloader8.CloseCommPort();
      }
      catch (Exception)
      {
        return false;
      }
      return true;
    }

    /// <summary>
    /// Running count of lines counted for progress. WriteCode resets it, and it keeps growing
    /// across both WriteCode2 passes, so the percentage covers the whole file.
    /// </summary>
    private int nfatte = 0;

    /// <summary>
    /// effettua la scrittura del codice contenuto nel file selezionato
    /// </summary>
    /// <param name="NomeFile">file del firmware</param>
    /// <param name="progress">avanzamento</param>
    /// <returns>true se è andato tutto bene</returns>
    public bool WriteCode(string NomeFile, IProgress<float> progress)
    {
      string idDevice = "xx";
      string istruzione;
      bool res = false;
      nfatte = 0;

      List<string> listaIstr = new List<string>();
      // legge il file e lo scrive nell'EEprom
      using (StreamReader lettura = new StreamReader(NomeFile))
      {
        try
        {
          // Legge il codice del device
          if (!lettura.EndOfStream)
          {
            // An empty file leaves the device code at "xx", which matches no entry in
            // GetCpuInformations, so the write fails with the mismatch message.
            idDevice = lettura.ReadLine();
          }

          // Carica tutto il file in memoria
          while (!lettura.EndOfStream)
          {
            istruzione = lettura.ReadLine();
            istruzione = Decodifica(istruzione);

            listaIstr.Add(istruzione);
          }
        }
        finally
        {
          if (lettura != null)
            lettura.Dispose();
        }
      }
      // Both passes receive the same lines; each one selects its own addresses by checking
      // UltimoBanco.
      res = WriteCode2(listaIstr.ToArray(), idDevice, false, progress);
      if (res) // Se il primo banco è andato bene procede
      {
        res = WriteCode2(listaIstr.ToArray(), idDevice, true, progress);
      }

      return res;
    }

    /// <summary>
    /// Each line must read as "address:value:value" in decimal, and a line that fails to parse
    /// throws out of here. Sizes from GetCpuInformations are in bytes and used as word counts
    /// halved, all powers of two, so the masks below find block boundaries. indbase counts words
    /// within the current erase block. An erase is sent when it is 0, a packet is opened and closed
    /// every VolumeCheckSum/2 words, and the device checksum is checked every VolumeScrittura/2
    /// words.
    /// </summary>
    public bool WriteCode2(string[] istruzioni, string idDevice, bool UltimoBanco, IProgress<float> progress)
    {

      long Fatte = 0;

      Int16 pos1;
      Int16 pos2;

      int Address = 0;
      int UltimoIndirizzo = 0;
      int index = 0;
      int indbase = 0;

      Int16 val1;
      Int16 val2;

      int CheckSum = 0;

      bool res = true;
      bool Trovato = true;

      string Riga = "";

      int PrevenCounter = 0;
      bool PrimaVoltaBattFrom = false;

      bootloader8.DiscardInBuffer();
      byte CodDevice = bootloader8.ReadCpuBootloaderVersion();
      // A zero version byte from the bootloader ends the pass with false before anything is
      // erased.
      if (CodDevice == 0) return false;


      UInt16 LimiteFlash;
      UInt16 VolumeCancellazione;
      UInt16 VolumeScrittura;
      UInt16 VolumeCheckSum;

      res = GetCpuInformations(CodDevice, idDevice, out LimiteFlash, out VolumeCancellazione, out VolumeScrittura, out VolumeCheckSum);
      if (!res)
      {
        // Shown when the file's device code does not match the bootloader version. The code shown
        // leaves out bit 7.
        MessageBox.Show("The update file was not created for this instrument.\nThe code of the instrument is " + (CodDevice & 0x7f), "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
      }
      
      
      if (res)
      {
        if (!UltimoBanco)
        {
          // Only the first pass erases the block at 2048 up front. The second pass erases each
          // block on its own, when indbase returns to 0.
          res = bootloader8.EraseBanco(2048, VolumeCancellazione, VolumeCheckSum);
        }
        if (res)
        {
          // Scrive il codice nell'eeprom

          while (true)
          {
            // Once all lines are used, a partly filled erase block is completed with 0xFF words at
            // the addresses after the last word written, even when the last lines were outside
            // this pass, so its packets and checksum close. The loop ends only when indbase is
            // back to 0.
            if (index == istruzioni.Length)
            {
              if (indbase == 0)
              {
                break;
              }
              Address = UltimoIndirizzo + 2;
              Trovato = true;
              pos1 = -1;
            }
            else
            {

              Riga = istruzioni[index++];


              pos1 = (short)Riga.IndexOf(":");
              Address = int.Parse(Riga.Substring(0, pos1));
              // In the first pass a line is counted when its address is at or above 2048 plus the
              // erase size; the second pass inverts this, so between them every line is counted
              // once for progress.
              Trovato = Address >= 2048 + VolumeCancellazione;
              if (UltimoBanco) Trovato = !Trovato;
              if (Trovato)
              {
                nfatte++;
                Fatte = Fatte + Riga.Length + 2;

                UpdateProgress?.Invoke(this, new NewProgressEventArgs(UpdateSections.CpuFirmwareUpdate, nfatte, istruzioni.Length));

                float perc = (((float)nfatte / (float)istruzioni.Length) * 100);
                // Percentage over all lines of the file. With 1000 lines of which 900 are written
                // in the first pass, the first pass ends at 90%.
                progress.Report(perc);

                if (PrimaVoltaBattFrom)
                {
                  res = false;
                  break;
                }
              }
              // After counting, the second pass also drops addresses below 2048. The first pass
              // drops addresses at or above LimiteFlash when a limit is set, and 0 means no limit.
              if (UltimoBanco)
              {
                Trovato = Address < 2048 + VolumeCancellazione && Address >= 2048;
              }
              else
              {
                if (LimiteFlash > 0 && Address >= LimiteFlash)
                {
                  Trovato = false;
                }
              }
            }
            if (Trovato)
            {
              // At the start of each write block the block's first address is kept for the
              // checksum request and the running sum is cleared.
              if ((indbase & (VolumeScrittura / 2 - 1)) == 0)
              {
                PrevenCounter = Address;
                CheckSum = 0;
              }
              // Each erase gets two quick attempts with a byte read between them, then a
              // Retry/Cancel dialog. Choosing Cancel leaves res false, so no packet is opened and
              // the loop ends after this word.
              if ((indbase == 0) && res)
              {
                while (true)
                {
                  for (var ii = 0; ii < 2; ii++)
                  {
                    res = bootloader8.EraseBanco(Address, VolumeCancellazione, VolumeCheckSum);
                    if (res)
                      break;
                    bootloader8.RiceviByte(out var risp);
                  }

                  if (res)
                    break;
                  if (MessageBox.Show("Erase block command failed", "Error", MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning) == DialogResult.Cancel)
                    break;
                  bootloader8.RiceviByte(out var risp2);
                }
              }
              // A pos1 of -1 marks a fill word added after the lines ran out, written as two 0xFF
              // bytes.
              if (pos1 == -1)
              {
                val1 = 0xff;
                val2 = 0xff;
              }
              else
              {
                pos2 = (short)Riga.IndexOf(":", pos1 + 1);
                // Both values parse as Int16, but only their low byte is sent and summed.
                val1 = short.Parse(Riga.Substring(pos1 + 1, pos2 - pos1 - 1));
                val2 = short.Parse(Riga.Substring(pos2 + 1));
              }



              // At the start of every VolumeCheckSum / 2 words a new packet is opened with command
              // 16 and the current address, unless the erase was cancelled. On Cancel, res stays
              // false and the loop ends after this word.
              if (((indbase & (VolumeCheckSum / 2 - 1)) == 0) && res)
              {
                while (true)
                {
                  bootloader8.FirstByte(16);
                  res = bootloader8.SendIndirizzo(Address);
                  if (res)
                    break;
                  if (MessageBox.Show("Communication error", "Error", MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning) == DialogResult.Cancel)
                    break;
                  res = true;
                }
              }



              // Each word adds two bytes at positions indbase*2 and indbase*2+1.
              bootloader8.AddByteCodificato((byte)(val1 & 0xff), indbase * 2);
              bootloader8.AddByteCodificato((byte)(val2 & 0xff), (indbase * 2) + 1);
              // Rotates each byte left by one bit within 8 bits, then flips bit 5, and adds it to
              // the sum. For example, 0x81 becomes 0x102, then 0x03, then 0x23. A fill byte 0xFF
              // becomes 0xDF.
              val1 = (short)(val1 * 2);
              if ((val1 & 0x100) != 0) val1 = (short)(val1 + 1 - 0x100);
              val1 = (short)(val1 ^ 0x20);
              val2 = (short)(val2 * 2);
              if ((val2 & 0x100) != 0) val2 = (short)(val2 + 1 - 0x100);
              val2 = (short)(val2 ^ 0x20);
              CheckSum = CheckSum + (val1 & 0xff);
              CheckSum = CheckSum + (val2 & 0xff);
              indbase++;
              UltimoIndirizzo = Address;


              // A full packet is sent, and the bootloader must answer with byte 1 for the write to
              // continue.
              if ((indbase & (VolumeCheckSum / 2 - 1)) == 0)
              {
                if (res)
                {
                  res = bootloader8.InviaPacchetto();
                }
                if (res)
                {
                  res = bootloader8.RiceviByte(out var risposta);
                  if (res)
                    res = risposta == 1;
                }
              }

              var tmp = (byte)0;
              // With erase 64, write 8 and checksum 8 bytes, the checksum is checked every 4 words
              // and indbase returns to 0 every 32 words, which makes the next word start with an
              // erase.
              if ((indbase & (VolumeScrittura / 2 - 1)) == 0)
              {
                // indbase is cleared before the checksum is verified, so a failed check still ends
                // the block.
                if ((indbase & (VolumeCancellazione / 2 - 1)) == 0) indbase = 0;
                CheckSum = CheckSum & 0xff;
                while (true)
                {
                  if (res)
                  {
                    // Command 18 with the block's first address asks for the device's checksum,
                    // and sending it is tried up to 10 times.
                    for (var ii = 1; ii <= 10; ii++)
                    {
                      bootloader8.FirstByte(18);    // Acknowledge richiesta checksum
                      res = bootloader8.SendIndirizzo(PrevenCounter);
                      if (res)
                        break;
                    }
                  }
                  if (res)
                  {
                    res = bootloader8.RiceviByte(out tmp);
                  }
                  if (res)
                  {
                    break;
                  }
                  if (MessageBox.Show("Communication error", "Error", MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning) == DialogResult.Cancel)
                    break;
                  // Before a retry, stale input is discarded so the next byte read is the reply to
                  // the new request.
                  bootloader8.DiscardInBuffer();
                  res = true;
                }

                if (res)
                {
                  // Only the low byte of the sum is compared, since CheckSum was masked to 0xff
                  // above.
                  res = tmp == CheckSum;
                  if (!res)
                  {
                    MessageBox.Show("Check sum error", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    break;
                  }
                }
              }
              if (!res)
              {
                break;
              }
            }
          }
       
       
        }
      }
      return res;
    }
    /// <summary>
    /// cerca le specifiche del banco riferito alla cpu indicata
    /// </summary>
    /// <param name="Versione">codice del bootloader della cpu</param>
    /// <param name="Linea">codice del device letto dal file</param>
    /// <param name="LimiteFlash">limite</param>
    /// <param name="EraseSize">dimensione di cancellazione</param>
    /// <param name="WriteSize">dimensione di scrittura</param>
    /// <param name="CheckSize">dimensione del blocco di checksum</param>
    private bool GetCpuInformations(byte Versione, string Linea, out UInt16 LimiteFlash, out UInt16 EraseSize, out UInt16 WriteSize, out UInt16 CheckSize)
    {
      bool res = false;
      EraseSize = 1024; WriteSize = 64; CheckSize = 64;
      LimiteFlash = 0;

      switch (Versione & 0x0f)
      {
        case 3:
        case 5:
          res = Linea == "21";
          LimiteFlash = 57344;
          break;

        case 6:
          res = Linea == "31";
          EraseSize = 64;
          WriteSize = 64;
          CheckSize = 64;
          break;

        case 7:
          res = Linea == "32";
          EraseSize = 64;
          WriteSize = 64;
          CheckSize = 64;
          break;

        case 8:
          res = Linea == "33";
          EraseSize = 64;
          WriteSize = 64;
          CheckSize = 64;
          break;

        case 9:
          res = Linea == "34";
          EraseSize = 64;
          WriteSize = 64;
          CheckSize = 64;
          break;

        case 10:
          res = Linea == "35";
          EraseSize = 64;       // byte in blocchi di 64
          WriteSize = 8;        // 8 byte per pagina
          CheckSize = 8;
          break;

        case 11:
          res = Linea == "36";
          EraseSize = 64;       // byte in blocchi di 64
          WriteSize = 8;        // 8 byte per pagina
          CheckSize = 8;
          break;

        case 12:
          res = Linea == "31";
          EraseSize = 512;
          WriteSize = 64;
          CheckSize = 64;
          break;

        default:
          res = false;
          break;
      }
      return res;
    }
    /// <summary>
    /// decodifica la stringa recuperata
    /// </summary>
    /// <param name="Linea">stringa da decodificare</param>
    /// <returns></returns>
    private string Decodifica(string Linea)
    {
      if (Linea.Length == 8)
      {
        return Linea.Substring(7, 1) + Linea.Substring(0, 2) + Linea.Substring(2, 5);
      }
      else if (Linea.Length == 7)
      {
        return Linea.Substring(2, 5) + Linea.Substring(0, 2);
      }
      else if (Linea.Length == 11)
      {
        return Linea.Substring(2, 4) + Linea.Substring(0, 2) + Linea.Substring(6, 5);
      }
      else if (Linea.Length == 12)
      {
        return Linea.Substring(3, 1) + Linea.Substring(0, 3) + Linea.Substring(9, 3) + Linea.Substring(4, 5);
      }
      else if (Linea.Length == 13)
      {
        return Linea.Substring(3, 4) + Linea.Substring(7, 5) + Linea.Substring(0, 3) + Linea.Substring(12, 1);
      }
      else if (Linea.Length == 15)
      {
        return Linea.Substring(8, 7) + Linea.Substring(0, 7) + Linea.Substring(7, 1);
      }
      else if (Linea.Length == 16)
      {
        return Linea.Substring(9, 7) + Linea.Substring(0, 7) + Linea.Substring(7, 2);
      }
      else
      {
        return Linea;
      }
    }




    /// <summary>
    /// Leaves the port open with base.Release and the hardware data filled in for FormatCpuMemory.
    /// Any exception gives false, and FormatCpuMemory closes the port in both cases.
    /// </summary>
    private bool ConnectForFormat(string Port)
    {
      try
      {
        // Apertura porta
        OpenPort(Port);

        // Lettura dati macchina
        ReadProtocol();
        ReadRelease();
        ReadInfoHardware();
      }
      catch (Exception)
      {
        return false;
      }
      return true;
    }


    /// <summary>
    /// Sends the one-byte command 0x0d and reads 3 bytes: 0xa5, data, 0x5a. Bit 7 of the data
    /// selects LCD type 2 instead of 1, and the low 7 bits are the release. For example, 0x8E gives
    /// type 2 and release 14.
    /// </summary>
    public bool ReadDisplayControllerRelease(out byte release, out int LCDtype)
    {
      var wrd = new byte[10];
      var rdw = new byte[10];
      release = 0;
      LCDtype = 0;

      wrd[0] = 0xd;
      try
      {
        base.DisplayControllerComm(wrd, 0x1, rdw, 0x3, false);
      }
      catch (Exception)
      {
        return false;
      }

      if (rdw[0] == 0xa5 && rdw[2] == 0x5a)
      {
        if ((rdw[1] & 0x80) != 0)
          LCDtype = 2;
        else
          LCDtype = 1;
        release = (byte)(rdw[1] & 0x7f);
        return true;
      }
      else
        return false;
    }


    /// <summary>
    /// Sends command 0x1f and reads 9 bytes framed by 0xa5 and 0x5a. Bytes 5 to 7 hold a 24-bit
    /// big-endian size, reversed here so BitConverter on a little-endian system reads it. For
    /// example, 01 00 00 gives 65536.
    /// </summary>
    public bool ReadDisplayFlashMemorySize(out UInt32 Value)
    {
      var wrd = new byte[10];
      var rdw = new byte[10];
      Value = 0;
      wrd[0] = 0x1f;
      try
      {
        base.DisplayControllerComm(wrd, 0x1, rdw, 0x9, false);
      }
      catch (Exception)
      {
        return false;
      }
      if (rdw[0] == 0xa5 && rdw[8] == 0x5a)
      {
        byte[] tmp = new byte[4];
        tmp[0] = rdw[7];
        tmp[1] = rdw[6];
        tmp[2] = rdw[5];
        tmp[3] = 0;
        Value = BitConverter.ToUInt32(tmp, 0);
        return true;
      }
      else
        return false;
    }

    /// <summary>
    /// Writes the first Size bytes of buffer from flash address 0 in 12-byte chunks, filling the
    /// last chunk with 0xFF. For example, Size 30 writes chunks at 0, 12 and 24, and the last one
    /// carries 6 data bytes and 6 fill bytes. Progress is an integer percentage of the bytes copied
    /// so far.
    /// </summary>
    public bool WriteDisplayFlashMemory(byte[] buffer, UInt32 Size, IProgress<float> progress)
    {
      var res = true;
      var tmp = new byte[12];
      UInt32 address = 0;

      int i;

      var length = Size;
      var start = 0;
      while (start < (long)length)
      {
        progress?.Report((int)(start * 100 / (long)length));
        for (i = 0; i < 12; i++)
        {
          if (start < (long)length)
          {
            tmp[i] = buffer[start];
            start++;
          }
          else
          {
            tmp[i] = 0xff;
          }
        }
        // Each chunk is tried up to 5 times, and one that fails them all ends the write.
        for (var ii = 0; ii < 5; ii++)
        {
          res = Write12byteToFlash(address, tmp);
          if (res) break;
        }
        if (!res) break;
        address = address + 12;
      }
      return res;
    }

    /// <summary>
    /// Sends command 0x14 with the low 24 bits of Size in big-endian order, then waits Size/1000 +
    /// 100 ms before reading the status once. For example, 1,000,000 bytes waits 1100 ms. The
    /// result is true only when the controller reports done and no error.
    /// </summary>
    public bool ClearDisplayFlashMemory(UInt32 Size)
    {
      bool error, done;

      var wrd = new byte[10];
      var rdw = new byte[10];
      var tmp = new byte[4];
      tmp = BitConverter.GetBytes(Size);
      wrd[0] = 0x14;
      wrd[1] = tmp[2];
      wrd[2] = tmp[1];
      wrd[3] = tmp[0];
      try
      {
        base.DisplayControllerComm(wrd, 0x4, rdw, 0x0, true);
      }
      catch (Exception)
      {

        return false;
      }
      System.Threading.Thread.Sleep((int)Size / 1000 + 100);
      if (ReadFlashMemoryStatus(out error, out done))
      {
        return !error && done;
      }
      else
        return false;
    }



    /// <summary>
    /// Sends command 0x1b; bit 0 of the data byte is error and bit 1 is done. When the read fails,
    /// the outs stay at error and not done, and false is returned.
    /// </summary>
    private bool ReadFlashMemoryStatus(out bool error, out bool done)
    {
      byte[] wrd = new byte[10];
      byte[] rdw = new byte[10];
      error = true;
      done = false;
      wrd[0] = 0x1b;
      try
      {
        base.DisplayControllerComm(wrd, 0x1, rdw, 0x3, false);
      }
      catch (Exception)
      {
        return false;
      }
      if (rdw[0] == 0xa5 && rdw[2] == 0x5a)
      {
        error = (rdw[1] & 0x01) != 0;
        done = (rdw[1] & 0x02) != 0;
        return true;
      }
      else
        return false;
    }

    /// <summary>
    /// Sends command 0x15, a 24-bit big-endian address, and the 12 bytes as three groups of four
    /// with each group's bytes reversed, then reads no reply. buffer needs at least 12 bytes. Up to
    /// nine status reads follow with no pause between them. A failed read or not-done status moves
    /// on to the next read, an error returns false at once, and only done without error returns
    /// true.
    /// </summary>
    public bool Write12byteToFlash(UInt32 address, byte[] buffer)
    {
      byte[] wrd = new byte[16];
      byte[] rdw = new byte[0];
      byte[] tmp = BitConverter.GetBytes(address);
      wrd[0] = 0x15;
      wrd[1] = tmp[2];
      wrd[2] = tmp[1];
      wrd[3] = tmp[0];
      wrd[4] = buffer[3];
      wrd[5] = buffer[2];
      wrd[6] = buffer[1];
      wrd[7] = buffer[0];
      wrd[8] = buffer[7];
      wrd[9] = buffer[6];
      wrd[10] = buffer[5];
      wrd[11] = buffer[4];
      wrd[12] = buffer[11];
      wrd[13] = buffer[10];
      wrd[14] = buffer[9];
      wrd[15] = buffer[8];
      try
      {
        base.DisplayControllerComm(wrd, 0x10, rdw, 0x0, true);
      }
      catch (Exception)
      {
        return false;
      }
      System.Threading.Thread.Sleep(1); // deve antendere la scrittura
      for (var ii = 1; ii < 10; ii++)
      {
        if (ReadFlashMemoryStatus(out var error, out var done))
        {
          if (error)
          {
            return false;
          }
          if (!done)
          {
            continue;
          }
          return done;
        }
      }
      return false;
    }


    public async Task<bool> DelayAsync(int durataTotaleMs, IProgress<float> progress, CancellationToken cancellationToken)
    {
      // Returns what Delay returns: false when cancelled, true when the full time has passed.
      return await Task.Run(() => Delay(durataTotaleMs, progress, cancellationToken));
    }
    /// <summary>
    /// Keeps looping on the stopwatch without sleeping until durataTotaleMs has elapsed.
    /// Cancellation returns false without a final report. Otherwise progress gets a percentage
    /// about every 100 ms and 100 at the end, so a duration of 0 or less reports only 100.
    /// </summary>
    public bool Delay(int durataTotaleMs, IProgress<float> progress, CancellationToken cancellationToken)
    {
      const int segnaProgressoEveryMs = 100;
      Stopwatch sw = new Stopwatch();
      sw.Start();

      var avanzamentoRatio = 0.0f;
      // Starting at 0 means the first report comes once 100 ms have passed, and each report after
      // that comes 100 ms after the previous one.
      var nextReportAt = 0;
      while (sw.ElapsedMilliseconds < durataTotaleMs)
      {
        if (cancellationToken.IsCancellationRequested)
        {
          return false;
        }

        if ((sw.ElapsedMilliseconds - nextReportAt) >= segnaProgressoEveryMs)
        {
          avanzamentoRatio = (float)sw.ElapsedMilliseconds / (float)durataTotaleMs * 100;
          progress?.Report(avanzamentoRatio);
          nextReportAt = (int)sw.ElapsedMilliseconds;
        }
      }
      progress?.Report(100);

      sw.Stop();

      return true;
    }








  }

}
