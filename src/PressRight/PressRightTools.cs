/*
 * Wraps the PressRightComm link in methods that mostly turn exceptions into bool results and
 * record failures in Error. Opening the port with ApriComunicazione reads the releases that set
 * ResourceInDisplay and ResourceInBridge, and those flags later gate all resource-flash work.
 * WriteResources builds a whole flash image in memory, clears the chosen flash, then streams the
 * image in 12-byte chunks through the display or bridge controller. The image is a header, an icon
 * pointer table and a text pointer table, followed by 4-byte-aligned icon and text data. The other
 * members exchange short command frames with the display or bridge controller, or read and write
 * fixed non-volatile memory addresses.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using PressRightLib;
using System.Drawing;
using System.Threading;

namespace PressRight
{
  public class PressRightTools : PressRightComm
  {
    /// <summary>
    /// Holds the latest failure. Nothing here resets it to NoError, so read it right after a false
    /// result. Several failures (ReadRelease, ClearResourceFlash, bad reply frames) return false
    /// without touching it.
    /// </summary>
    public ErrorType Error  { get; private set; } = ErrorType.NoError;
    public bool ResourceInDisplay { get; private set; } = false;
    public bool ResourceInBridge { get; private set; } = false;
    public string DeviceName  { get; private set; } = null;
    public event Action<bool> StopProgress;
    public event Action<long, long> ProgressTransfer;
    public event Action<string> NewStatus;

    /// <summary>
    /// Opens the port, reads the name stored at non-volatile address 106 (MaxLenDeviceName + 1
    /// bytes), then synchronizes the clock. An exception in the middle step gives false and leaves
    /// DeviceName as it was, and the time is synchronized only if every earlier step succeeded.
    /// </summary>
    public bool ApriComunicazioneConNome(string Port)
    {
      bool ret = ApriComunicazione(Port);

      if(ret)
      {
        try
        {
          UnsafeReadRelease();
          ReadMemoryStructure();

          byte[] buffer = new byte[FirmwareInfo.MaxLenDeviceName + 1];
          ReadNonVolatileMemory(106u, buffer, buffer.Length, 0);

          DeviceName = FirmwareInfo.DecodeString(buffer, 0, buffer.Length);
        }
        catch(Exception)
        {
          ret = false;
        }
      }

      if(ret)
      {
        ret = SynchronizeTime();
      }

      return ret;
    }
    public bool ApriComunicazione(String Port)
    {
      try
      {
        OpenPort(Port);
        UnsafeReadInfo();
      }
      catch(Exception)
      {
        Error = ErrorType.Communication;
        return false;
      }

      // Example: bridge release 3 with protocol 29 gives false, while release 3 with protocol 30,
      // or release 4 with any protocol, gives true. These flags are computed only here, after a
      // successful open.
      ResourceInBridge  = BridgeRelease > 3 || (BridgeRelease == 3 && BridgeProtocol >= 30);
      ResourceInDisplay = DisplayRelease >= 12;

      return true;
    }
    /// <summary>
    /// Returns false if ClosePort throws; Error is not set.
    /// </summary>
    public bool ChiudiComunicazione()
    {
      try
      {
        ClosePort();
      }
      catch(Exception)
      {
        return false;
      }
      return true;
    }
    /// <summary>
    /// Hides the base ReadRelease with a bool version. ReadInfoHardware runs only if the release
    /// read did not throw, and a failure does not set Error.
    /// </summary>
    public bool ReadRelease()
    {
      try
      {
        base.ReadRelease();
      }
      catch(Exception)
      {
        return false;
      }

      try
      {
        ReadInfoHardware();
      }
      catch(Exception)
      {
        return false;
      }

      return true;
    }
    /// <summary>
    /// Bool wrapper over the base ResetCPU; a failure does not set Error.
    /// </summary>
    public bool ResetCPU(bool AlsoBridge)
    {
      try
      {
        base.ResetCPU(AlsoBridge);
      }
      catch(Exception)
      {
        return false;
      }
      return true;
    }
    /// <summary>
    /// Reads 10 bytes from FSR address 1392. Exceptions from ReadFSRMemory reach the caller, so
    /// whenever the method returns, the result is true.
    /// </summary>
    public bool ReadFieldBusRecentCommand(out byte[] memoryBuffer)
    {
      memoryBuffer = new byte[10];

      ReadFSRMemory(1392u, memoryBuffer, memoryBuffer.Count());

      return true;
    }
    /// <summary>
    /// Runs WriteMemory on a task, so the progress events it raises fire on that task's thread, not
    /// the caller's.
    /// </summary>
    public System.Threading.Tasks.Task<bool> WriteMemoryAsync(byte[] buffer, uint start, uint lenght)
    {
      return Task.Factory.StartNew<bool>(() => WriteMemory(buffer, start, lenght));
    }

    /// <summary>
    /// The buffer is indexed by device address: bytes buffer[start .. start + lenght) go to address
    /// start, so start 100 with lenght 8 needs a buffer of at least 108 bytes. ProgressTransfer(0,
    /// lenght) fires before the write and StopProgress(result) after it, success or not.
    /// </summary>
    public bool WriteMemory(byte[] buffer, uint start, uint lenght)
    {
      bool ret = true;

      if(ret)
      {
        ProgressTransfer?.Invoke(0, lenght);

        try
        {
          WriteNonVolatileMemory(start, buffer, (int)start, (int)lenght);
        }
        catch(Exception)
        {
          Error = ErrorType.Communication;
          ret = false;
        }
        StopProgress?.Invoke(ret);
  }

      return ret;
    }

    /// <summary>
    /// A 16-bit value of the non-volatile memory, low byte first.
    /// </summary>
    public int ReadInt(int address)
    {
      return ReadNonVolatileMemory2byte(address);
    }

    /// <summary>
    /// Reads size bytes of non-volatile memory from address into Tools' buffer at the same address.
    /// </summary>
    public Task ReadBlockByte(int address, int size)
    {
      // Tools.memory is used as an address-indexed mirror of the device memory, like the buffer in
      // WriteMemory.
      return Task.Run(() => ReadNonVolatileMemory((uint)address, Tools.memory, size, address));
    }

    /// <summary>
    /// Writes buffer[from..to) to the non-volatile memory at the same addresses.
    /// </summary>
    public Task WriteBlockByte(int from, int to, byte[] buffer)
    {
      return Task.Run(() => WriteNonVolatileMemory((uint)from, buffer, from, to - from));
    }

    /// <summary>
    /// Shared by every instance and used only by getSpecialChars to test which characters the map
    /// can encode.
    /// </summary>
    static readonly PressRightFirmwareInfo mappaCaratteri = new PressRightFirmwareInfo(true);

    /// <summary>
    /// The index of the first character of text that the instrument's character map can't show
    /// (it would be sent as '?'), or -1.
    /// </summary>
    public static int getSpecialChars(string text)
    {
      for(int i = 0; i < text.Length; i++)
      {
        // Literal '?' characters are skipped, because a '?' result is the test for an unmappable
        // character.
        if(text[i] != '?' && mappaCaratteri.EncodeCharacter(text[i]) == '?') return i;
      }
      return -1;
    }

    /// <summary>
    /// Runs WriteResources on a task; progress reports and events come from that task's thread.
    /// </summary>
    public Task<bool> WriteResurcesAsync(ResorcesLocation destination, ushort memType,
                                         string[] iconFile, string[] text,
                                         IProgress<float> progress, CancellationToken? token)
    {
      return Task.Factory.StartNew<bool>(() => WriteResources(destination, memType, iconFile, text, progress, token));
    }

    /// <summary>
    /// True when either destination accepts resources. Both flags come from ApriComunicazione.
    /// </summary>
    public bool ResourcesInFlash
    {
      get
      {
        return ResourceInDisplay || ResourceInBridge;
      }
    }

    public enum ResorcesLocation
    {
      Display,
      Bridge
    }

    /// <summary>
    /// Values stored in Error. NoError is only the initial value.
    /// </summary>
    public enum ErrorType
    {
      NoError = 0,
      Communication = 1, // Errore di comunicazione
      PreviousFirmware = 2,
      FirmDisplayOlder = 3,
      FirmDisplayNewer = 4,
      CharNonAllowed = 5,
    }

    /// <summary>
    /// Maps a child's 0–100 progress onto the slice [start, start + length] of the parent's scale,
    /// and never lets the reported value go down.
    /// </summary>
    private sealed class ProgressRange : IProgress<float>
    {
      readonly IProgress<float> parent;
      readonly float start;
      readonly float length;
      float lastValue;

      public ProgressRange(IProgress<float> parent, float start, float length)
      {
        this.parent = parent;
        this.start = start;
        this.length = length;
        lastValue = start;
      }

      public void Report(float value)
      {
        // Example with start 10 and length 90: a child value of 50 reports 10 + 50 * 90 / 100 =
        // 55. A later 40 maps to 46, which is below 55, so 55 is reported again. A value of 150 is
        // clamped to 100 and reports 100.
        value = Math.Max(0, Math.Min(100, value));
        var realValue = start + value * length / 100;
        lastValue = Math.Max(lastValue, realValue);
        parent?.Report(lastValue);
      }
    }

    /// <summary>
    /// Returns false with Error FirmDisplayNewer when the destination lacks resource support,
    /// CharNonAllowed when a text can't be encoded, and Communication when clearing or writing
    /// fails. A failed flash-size read returns false with Error unchanged. The progress argument
    /// covers 0–10 while texts are encoded and 10–100 while the flash is written. StopProgress
    /// fires with the result whenever the destination check passed.
    /// </summary>
    public bool WriteResources(ResorcesLocation destination, ushort memType,
                               string[] iconFile, string[] text,
                               IProgress<float> progress, CancellationToken? token)
    {
      bool ret = true;

      if(destination == ResorcesLocation.Display && !ResourceInDisplay) ret = false;
      if(destination == ResorcesLocation.Bridge && !ResourceInBridge) ret = false;
      if(!ret)
      {
        Error = ErrorType.FirmDisplayNewer;
      }

      if(ret)
      {
        ProgressTransfer?.Invoke(0, text.Length);

        uint FlashSize;
        if(destination == ResorcesLocation.Display)
        {
          ret = ReadDisplayFlashMemorySize(out FlashSize);
        }
        else if(destination == ResorcesLocation.Bridge)
        {
          ret = ReadBridgeFlashMemorySize(out FlashSize);
        }
        else
        {
          FlashSize = 0; ret = false;
        }

        progress?.Report(0);

        if(ret)
        {
          // The header is 8 bytes of counts, then an 8-byte entry per icon, then a 4-byte pointer
          // per text, with data starting right after. Example: 2 icons and 3 texts give 8 + 16 +
          // 12 = 36, with icon entries at 8..23 and text pointers at 24..35.
          int HeaderLen = iconFile.Length * 8 + text.Length * 4 + 8;

          // The image is built in a buffer exactly FlashSize long, so the header plus all icon and
          // text data must fit within the reported flash size.
          byte[] bufferled = new byte[(int)FlashSize];

          uint Loc = (uint)HeaderLen;
          for(int c1 = 0; c1 < iconFile.Length; c1++)
          {
            // Each icon starts on a 4-byte boundary: Loc 37 has remainder 1 and moves by 3 to 40.
            // The skipped bytes stay 0.
            if((Loc & 0x03) != 0)
            {
              // offset necessario campo pointer
              Loc += (uint)(4 - (Loc & 0x03));
            }

            // The pointer is taken before the copy, so it holds the icon's start address.
            byte[] Ptr = BitConverter.GetBytes(Loc);

            byte[] Icon = IconToArray(iconFile[c1]);
            for(int c4 = 0; c4 < Icon.Length; c4++)
            {
              bufferled[Loc++] = Icon[c4];
            }

            bufferled[(8 + c1 * 8) + 0] = 0; // indice
            bufferled[(8 + c1 * 8) + 1] = 0; // dummy
            bufferled[(8 + c1 * 8) + 2] = 0; // dummy
            bufferled[(8 + c1 * 8) + 3] = 0; // dummy
            bufferled[(8 + c1 * 8) + 4] = Ptr[0]; // pointer
            bufferled[(8 + c1 * 8) + 5] = Ptr[1];
            bufferled[(8 + c1 * 8) + 6] = Ptr[2];
            bufferled[(8 + c1 * 8) + 7] = Ptr[3];

          }

          // inserisco header
          byte[] PtrType = BitConverter.GetBytes(memType);
          // Only the low two bytes of the icon count go into the header, while the text count gets
          // all four; memType fills bytes 2–3.
          byte[] nico = BitConverter.GetBytes(iconFile.Length);
          byte[] ntext = BitConverter.GetBytes(text.Length);

          bufferled[0] = nico[0];  // iconFile.Length
          bufferled[1] = nico[1];
          bufferled[2] = PtrType[0];
          bufferled[3] = PtrType[1];
          bufferled[4] = ntext[0]; // text.Length
          bufferled[5] = ntext[1];
          bufferled[6] = ntext[2];
          bufferled[7] = ntext[3];

          // Text data follows the icons. Each string's pointer is captured first, then come its
          // encoded bytes, one more zero byte, and 0xff padding up to the next 4-byte boundary.
          // Example: at Loc 60 with 5 encoded bytes, data fills 60..64, the zero goes at 65,
          // 66..67 become 0xff, and the next text starts at 68.
          for(int c1 = 0; c1 < text.Length; c1++)
          {
            byte[] Ptr = BitConverter.GetBytes(Loc);

            byte[] encodedText = new byte[0];

            ProgressTransfer?.Invoke(c1, text.Length);
            // Text encoding covers the first 10 percent: with 4 texts the reports are 2.5, 5, 7.5
            // and 10.
            progress?.Report((c1 + 1) * 10.0f / (float)text.Length);

            try
            {
              // A string that can't be encoded leaves encodedText empty. The loop still runs to
              // the end, but ret stays false, so nothing is cleared or written.
              encodedText = EncodeStringAsNullTerminated(text[c1]);
            }
            catch(Exception)
            {
              ret = false;
              Error = ErrorType.CharNonAllowed;
            }
            for(int c2 = 0; c2 < encodedText.Length; c2++)
            {
              bufferled[Loc++] = encodedText[c2];
            }
            bufferled[Loc++] = 0; // finisce stringa
            while((Loc & 0x03) != 0)
            {
              // offset necessario campo pointer
              bufferled[Loc++] = 0xff;
            }
            bufferled[(8 + c1 * 4 + iconFile.Length * 8) + 0] = Ptr[0]; // pointer
            bufferled[(8 + c1 * 4 + iconFile.Length * 8) + 1] = Ptr[1];
            bufferled[(8 + c1 * 4 + iconFile.Length * 8) + 2] = Ptr[2];
            bufferled[(8 + c1 * 4 + iconFile.Length * 8) + 3] = Ptr[3];
          }

          // Clearing uses the full FlashSize, while the write that follows sends only Loc bytes,
          // the used part of the image.
          if(ret)
          {
            progress?.Report(10);

            if(destination == ResorcesLocation.Display)
            {
              ret = ClearResourceFlash(FlashSize);
            }
            else if(destination == ResorcesLocation.Bridge)
            {
              ret = ClearBridgeFlashMemory(FlashSize);
            }
            else
            {
              ret = false;
            }
            if(!ret) Error = ErrorType.Communication;
          }

          if(ret)
          {
            if(destination == ResorcesLocation.Display)
            {
              // The writer's own 0–100 progress is mapped onto 10–100 of the caller's scale.
              ret = WriteResourceFlash(bufferled, Loc, new ProgressRange(progress, 10.0f, 90.0f), token);
            }
            else if(destination == ResorcesLocation.Bridge)
            {
              ret = WriteBridgeFlashMemory(bufferled, Loc, new ProgressRange(progress, 10.0f, 90.0f), token);
            }
            else
            {
              ret = false;
            }
            if(!ret) Error = ErrorType.Communication;
          }

          if(ret)
          {
            progress?.Report(100);
          }
        }
        StopProgress?.Invoke(ret);
      }
      return ret;
    }

    /// <summary>
    /// Asks the display controller for text number index in up to 16 reads of 16 bytes, 256 bytes
    /// in all. Each request is command 25, then BitConverter bytes 1 and 0 of index, then the chunk
    /// offset. Reading stops at the first zero, and the bytes before it are decoded as ASCII: a
    /// zero at position 3 of chunk 1 gives a 19-character string. If there is no zero within 256
    /// bytes, or an exception occurs, the method returns false with text empty and Error unchanged.
    /// </summary>
    public bool ReadTextFromDisplayFlash(int index, out String text)
    {
      byte[] sndBuf = new byte[10];
      byte[] rcvBuf = new byte[16];
      byte[] text32 = new byte[256];

      byte[] idbyt = BitConverter.GetBytes(index);

      text = "";

      for(byte offset = 0; offset < 16; offset++)
      {
        sndBuf[0] = 25;
        sndBuf[1] = idbyt[1];
        sndBuf[2] = idbyt[0];
        sndBuf[3] = offset;

        try
        {
          DisplayControllerComm(sndBuf, 4, rcvBuf, 16, false);
        }
        catch(Exception)
        {
          return false;
        }

        for(int c = 0; c < 16; c++)
        {
          text32[c + offset * 16] = rcvBuf[c];
          if(text32[c + offset * 16] == 0)
          {
            text = Encoding.ASCII.GetString(text32, 0, c + offset * 16);
            return true;
          }
        }
      }
      return false;
    }
    /// <summary>
    /// Sends 12-byte chunks to consecutive addresses and pads the last one with 0xff; Size 30 gives
    /// chunks at 0, 12 and 24, the last holding 6 data bytes. Each chunk is tried up to five times;
    /// a chunk that fails all five ends the write with false. With ResourceInDisplay false nothing
    /// is sent and true is returned.
    /// </summary>
    public bool WriteResourceFlash(byte[] buffer, uint Size, IProgress<float> progress, CancellationToken? token)
    {
      bool ret = true;
      uint IndFlash = 0;
      int ind = 0;

      if(ResourceInDisplay == true)
      {
        byte[] scrivi12byte = new byte[12];

        while(ind < Size && ret)
        {
          ProgressTransfer?.Invoke(ind, Size);
          // Progress is the share already sent before this chunk, so the last report stays below
          // 100; WriteResources reports 100 itself afterwards.
          progress?.Report((ind * 100.0f) / Size);

          for(int c1 = 0; c1 < 12; c1++)
          {
            if(ind < Size)
            {
              scrivi12byte[c1] = buffer[ind++];
            }
            else
            {
              scrivi12byte[c1] = 0xff;
            }
          }

          // If all five tries fail, ret stays false and that ends the outer loop.
          for(int c2 = 0; c2 < 5; c2++)
          {
            ret = Write12byteToDisplay(IndFlash, scrivi12byte);
            if(ret == true)
            {
              break;
            }
          }
          IndFlash += 12;
        }
      }

      return ret;
    }

    /// <summary>
    /// Loads an image and turns it into a 6-byte header plus one 16-bit RGB565 value per pixel, row
    /// by row from the top, each pixel stored in BitConverter's byte order. The size is width *
    /// height * 2 + 6, so a 16 x 16 icon gives 518 bytes. The header holds 0x00, 0x10, then the low
    /// two bytes of the height and of the width.
    /// </summary>
    public byte[] IconToArray(string iconFileName)
    {
      Bitmap myIcon = new Bitmap(iconFileName);
      long IcoSize = myIcon.Width * myIcon.Height * 2 + 6;
      byte[] widthBytes = BitConverter.GetBytes(myIcon.Width);
      byte[] heightBytes = BitConverter.GetBytes(myIcon.Height);


      byte[] LedIcon = new byte[IcoSize];

      // con fore icona
      LedIcon[0] = 0x00;
      LedIcon[1] = 0x10;

      LedIcon[2] = heightBytes[0];
      LedIcon[3] = heightBytes[1];

      LedIcon[4] = widthBytes[0];
      LedIcon[5] = widthBytes[1];

      int posizione = 6;

      for(int y3 = 0; y3 < myIcon.Height; y3++)
      {
        for(int x3 = 0; x3 < myIcon.Width; x3++)
        {
          Color c = myIcon.GetPixel(x3, y3);
          // Example: colour (255, 128, 64) gives 31, 32 and 8, packed as 31 << 11 | 32 << 5 | 8 =
          // 0xFC08 and stored as 0x08, 0xFC on a little-endian machine.
          UInt16 cr = (UInt16)(c.R / 8);
          UInt16 cg = (UInt16)(c.G / 4);
          UInt16 cb = (UInt16)(c.B / 8);
          UInt16 pixel = (UInt16)((cr << 11) | (cg << 5) | cb);

          byte[] pixelBytes = BitConverter.GetBytes(pixel);

          LedIcon[posizione++] = pixelBytes[0];
          LedIcon[posizione++] = pixelBytes[1];
        }
      }
      myIcon.Dispose();

      return LedIcon;
    }

    /// <summary>
    /// Command 13 returns three bytes, and the reply counts only if it starts with 0xa5 and ends
    /// with 0x5a. Bit 7 of the middle byte picks LCDtype 2 when set or 1 when clear, and its low
    /// seven bits are the release: 0x8C gives type 2, release 12. A bad frame returns false without
    /// setting Error.
    /// </summary>
    public bool ReadDisplayControllerRelease(out byte release, out int LCDtype)
    {
      byte[] sndBuf = new byte[10];
      byte[] rcvBuf = new byte[10];

      release = 0;
      LCDtype = 0;

      sndBuf[0] = 13;

      try
      {
        DisplayControllerComm(sndBuf, 1, rcvBuf, 3, false);
      }
      catch(Exception)
      {
        Error = ErrorType.Communication;
        return false;
      }
      if(rcvBuf[0] == 0xa5 && rcvBuf[2] == 0x5a)
      {
        if((rcvBuf[1] & 0x80) != 0) LCDtype = 2; else LCDtype = 1;
        release = (byte)(rcvBuf[1] & 0x7f);
        return true;
      }
      else return false;
    }

    /// <summary>
    /// The three reply bytes form a 24-bit size, most significant first: 0x02, 0x00, 0x00 gives
    /// 131072. Unlike the display replies, no frame bytes are checked here.
    /// </summary>
    public bool ReadBridgeFlashMemorySize(out uint Value)
    {
      byte[] sndBuf = new byte[10];
      byte[] rcvBuf = new byte[10];

      Value = 0;

      sndBuf[0] = 27;

      try
      {
        BridgeControllerComm(sndBuf, 1, rcvBuf, 3);
      }
      catch(Exception)
      {
        return false;
      }

      byte[] b1 = new byte[4];

      b1[0] = rcvBuf[2];
      b1[1] = rcvBuf[1];
      b1[2] = rcvBuf[0];
      b1[3] = 0;
      Value = BitConverter.ToUInt32(b1, 0);

      return true;
    }

    /// <summary>
    /// Sends command 28 with the low 24 bits of Size, most significant byte first. It then waits
    /// Size / 1000 + 100 ms (131072 bytes wait 231 ms) and reads the status once. The result
    /// follows the done flag, so a clear still running when checked gives false.
    /// </summary>
    public bool ClearBridgeFlashMemory(uint Size)
    {
      bool ret = true;

      byte[] sndBuf = new byte[10];
      byte[] rcvBuf = new byte[10];

      byte[] b1 = BitConverter.GetBytes(Size);

      sndBuf[0] = 28;
      sndBuf[1] = b1[2];
      sndBuf[2] = b1[1];
      sndBuf[3] = b1[0];

      try
      {
        BridgeControllerComm(sndBuf, 4, rcvBuf, 0);
      }
      catch(Exception)
      {
        ret = false;
      }

      if(ret == true)
      {
        Thread.Sleep((int)Size / 1000 + 100);

        bool error, done;
        if(StatusBridgeFlashMemory(out error, out done) == true)
        {
          if(error == true) ret = false;
          ret = done;
        }
        else ret = false;
      }

      return ret;
    }

    /// <summary>
    /// Maps the one-byte reply: 0 sets neither flag, 1 sets error and 2 sets done, each returning
    /// true. Any other value, or an exception, returns false with error true.
    /// </summary>
    bool StatusBridgeFlashMemory(out bool error, out bool done)
    {
      byte[] sndBuf = new byte[10];
      byte[] rcvBuf = new byte[10];

      error = true; done = false;

      sndBuf[0] = 30;

      try
      {
        BridgeControllerComm(sndBuf, 1, rcvBuf, 1);
      }
      catch(Exception)
      {
        return false;
      }
      switch(rcvBuf[0])
      {
        case 0:
          error = false; done = false;
          return true;
        case 1:
          error = true; done = false;
          return true;
        case 2:
          error = false; done = true;
          return true;
        default:
          error = true; done = false;
          return false;
      }
    }

    /// <summary>
    /// Uses the same chunking and five-try retry as WriteResourceFlash, but is gated on
    /// ResourceInBridge and sends each chunk with WriteBridge12byteToFlash. With the flag false,
    /// nothing is sent and true is returned.
    /// </summary>
    public bool WriteBridgeFlashMemory(byte[] buffer, uint Size, IProgress<float> progress, CancellationToken? token)
    {
      bool ret = true;
      uint IndFlash = 0;
      int ind = 0;

      if(ResourceInBridge)
      {
        byte[] scrivi12byte = new byte[12];

        while(ind < Size && ret)
        {
          ProgressTransfer?.Invoke(ind, Size);
          progress?.Report((ind * 100.0f) / Size);

          for(int c1 = 0; c1 < 12; c1++)
          {
            if(ind < Size)
            {
              scrivi12byte[c1] = buffer[ind++];
            }
            else
            {
              scrivi12byte[c1] = 0xff;
            }
          }

          for(int c2 = 0; c2 < 5; c2++)
          {
            ret = WriteBridge12byteToFlash(IndFlash, scrivi12byte);
            if(ret == true)
            {
              break;
            }
            ret = false;
          }
          IndFlash += 12;
        }
      }

      return ret;
    }

    /// <summary>
    /// The frame is 16 bytes: command 29, the low 24 bits of address most significant first, then
    /// the 12 data bytes with each group of four reversed, so a chunk starting 01 02 03 04 is sent
    /// as 04 03 02 01. The one-byte reply must be 0. Any other reply, a buffer shorter than 12
    /// bytes, or an exception sets Error to Communication and returns false.
    /// </summary>
    public bool WriteBridge12byteToFlash(uint address, byte[] buffer)
    {
      byte[] invio12byte = new byte[16];

      byte[] addressBytes = BitConverter.GetBytes(address);

      if(buffer == null || buffer.Length < 12)
      {
        Error = ErrorType.Communication;
        return false;
      }

      invio12byte[0] = 29;

      invio12byte[1] = addressBytes[2];
      invio12byte[2] = addressBytes[1];
      invio12byte[3] = addressBytes[0];

      invio12byte[4] = buffer[3];
      invio12byte[5] = buffer[2];
      invio12byte[6] = buffer[1];
      invio12byte[7] = buffer[0];
      invio12byte[8] = buffer[7];
      invio12byte[9] = buffer[6];
      invio12byte[10] = buffer[5];
      invio12byte[11] = buffer[4];
      invio12byte[12] = buffer[11];
      invio12byte[13] = buffer[10];
      invio12byte[14] = buffer[9];
      invio12byte[15] = buffer[8];

      byte[] rcvBuf = new byte[10];

      try
      {
        BridgeControllerComm(invio12byte, 16, rcvBuf, 1);
      }
      catch(Exception)
      {
        Error = ErrorType.Communication;
        return false;
      }
      if(rcvBuf[0] != 0)
      {
        Error = ErrorType.Communication;
        return false;
      }

      return true;
    }

    /// <summary>
    /// Sends command 28 with bytes 8, 0, 0 and returns the single reply byte as Value (0–255). In
    /// ClearBridgeFlashMemory's layout, this same frame reads as size 0x080000.
    /// </summary>
    public bool TestComunicazioneBridge(out uint Value)
    {
      byte[] sndBuf = new byte[10];
      byte[] rcvBuf = new byte[10];

      Value = 0;

      sndBuf[0] = 28;
      sndBuf[1] = 8;
      sndBuf[2] = 0;
      sndBuf[3] = 0;

      try
      {
        BridgeControllerComm(sndBuf, 4, rcvBuf, 1);
      }
      catch(Exception)
      {
        return false;
      }

      byte[] b1 = new byte[4];

      b1[0] = rcvBuf[0];
      b1[1] = 0;
      b1[2] = 0;
      b1[3] = 0;
      Value = BitConverter.ToUInt32(b1, 0);

      return true;
    }

    /// <summary>
    /// Display counterpart of WriteBridge12byteToFlash: command 21, the same address and
    /// reversed-group layout, and no reply read. After 1 ms it polls ReadFlashMemoryStatus,
    /// retrying only a status read that returns false, up to 9 times. The first status that reads
    /// decides the result: true only if done is set and error is clear.
    /// </summary>
    public bool Write12byteToDisplay(uint address, byte[] buffer)
    {
      byte[] invio12byte = new byte[16];

      byte[] addressBytes = BitConverter.GetBytes(address);

      byte[] rcvBuff = new byte[0];

      invio12byte[0] = 21;

      invio12byte[1] = addressBytes[2];
      invio12byte[2] = addressBytes[1];
      invio12byte[3] = addressBytes[0];

      invio12byte[4] = buffer[3];
      invio12byte[5] = buffer[2];
      invio12byte[6] = buffer[1];
      invio12byte[7] = buffer[0];
      invio12byte[8] = buffer[7];
      invio12byte[9] = buffer[6];
      invio12byte[10] = buffer[5];
      invio12byte[11] = buffer[4];
      invio12byte[12] = buffer[11];
      invio12byte[13] = buffer[10];
      invio12byte[14] = buffer[9];
      invio12byte[15] = buffer[8];

      try
      {
        DisplayControllerComm(invio12byte, 16, rcvBuff, 0, true);
      }
      catch(Exception)
      {
        Error = ErrorType.Communication;
        return false;
      }

      Thread.Sleep(1);

      for(int c = 1; c < 10; c++)
      {
        bool error, done;
        if(ReadFlashMemoryStatus(out error, out done) == true)
        {
          if(error == true)
          {
            return false;
          }
          if(done == false)
          {
            return false;
          }
          else
          {
            return done;
          }
        }
      }
      return false;
    }
    /// <summary>
    /// Works only when ResourceInDisplay is set; otherwise it returns false with Value 0. Command
    /// 31 returns 9 bytes framed by 0xa5 and 0x5a, and the size is the 24-bit value in bytes 5 to
    /// 7, most significant first. Bytes 1 to 4 are not used.
    /// </summary>
    public bool ReadDisplayFlashMemorySize(out uint Value)
    {
      byte[] sndBuf = new byte[10];
      byte[] rcvBuf = new byte[10];

      Value = 0;

      if(ResourceInDisplay == true)
      {
        sndBuf[0] = 31;

        try
        {
          DisplayControllerComm(sndBuf, 1, rcvBuf, 9, false);
        }
        catch(Exception)
        {
          return false;
        }

        if(rcvBuf[0] == 0xa5 && rcvBuf[8] == 0x5a)
        {
          byte[] b1 = new byte[4];
          b1[0] = rcvBuf[7];
          b1[1] = rcvBuf[6];
          b1[2] = rcvBuf[5];
          b1[3] = 0;
          Value = BitConverter.ToUInt32(b1, 0);
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Display counterpart of ClearBridgeFlashMemory: command 20 with the low 24 bits of Size, the
    /// same Size / 1000 + 100 ms wait, and a single status read. It returns true only if done is
    /// set and error is clear, and it never sets Error itself.
    /// </summary>
    public bool ClearResourceFlash(uint Size)
    {
      byte[] sndBuf = new byte[10];
      byte[] rcvBuf = new byte[10];

      byte[] b1 = BitConverter.GetBytes(Size);

      sndBuf[0] = 20;
      sndBuf[1] = b1[2];
      sndBuf[2] = b1[1];
      sndBuf[3] = b1[0];

      try
      {
        DisplayControllerComm(sndBuf, 4, rcvBuf, 0, true);
      }
      catch(Exception)
      {
        return false;
      }

      Thread.Sleep((int)Size / 1000 + 100);

      bool error, done;
      if(ReadFlashMemoryStatus(out error, out done) == true)
      {
        if(error == true) return false; else return done;
      }
      else return false;
    }
    /// <summary>
    /// Command 27 returns three bytes; bit 0 of the middle byte is error and bit 1 is done, so 0x02
    /// means done without error. A reply with wrong frame bytes still returns true but leaves error
    /// true and done false, which callers treat as failure. Only an exception returns false.
    /// </summary>
    bool ReadFlashMemoryStatus(out bool error, out bool done)
    {
      byte[] sndBuf = new byte[10];
      byte[] rcvBuf = new byte[10];

      error = true; done = false;

      sndBuf[0] = 27;

      try
      {
        DisplayControllerComm(sndBuf, 1, rcvBuf, 3, false);
      }
      catch(Exception)
      {
        return false;
      }

      if(rcvBuf[0] == 0xa5 && rcvBuf[2] == 0x5a)
      {
        error = (rcvBuf[1] & 0x01) != 0;
        done = (rcvBuf[1] & 0x02) != 0;
        return true;
      }
      else return true;
    }

    /// <summary>
    /// Bool wrapper over the base SynchronizeTime; a failure does not set Error.
    /// </summary>
    public bool SynchronizeTime()
    {
      try
      {
        base.SynchronizeTime();
      }
      catch(Exception)
      {
        return false;
      }
      return true;
    }

    /// <summary>
    /// Picks the NVRAM format from Protocol and Extension, with PressaElettrica giving the odd
    /// number one above the other. Protocol below 42 gives 28 or 29 whatever the Extension.
    /// Otherwise, Extension 84 or more gives 38/39, 83 gives 36/37, 82 gives 34/35, 79 to 81 give
    /// 32/33, and lower values give 30/31.
    /// </summary>
    public byte FormatoNVRAM
    {
      get
      {
        if(Protocol < 42)
        {
          return PressaElettrica ? (byte)29 : (byte)28;
        }
        else if(Extension >= 84)
        {
          return PressaElettrica ? (byte)39 : (byte)38;
        }
        else if(Extension >= 83)
        {
          return PressaElettrica ? (byte)37 : (byte)36;
        }
        else if(Extension >= 82)
        {
          return PressaElettrica ? (byte)35 : (byte)34;
        }
        else if(Extension >= 79)
        {
          return PressaElettrica ? (byte)33 : (byte)32;
        }
        else
        {
          return PressaElettrica ? (byte)31 : (byte)30;
        }
      }
    }

    /// <summary>
    /// Uses the same table as FormatoNVRAM, except that Extension 84 and above falls into the 83
    /// branch and gives 36/37 instead of 38/39. For every other Protocol and Extension the two
    /// properties agree.
    /// </summary>
    public byte FormatoNVRAMPrecedente
    {
      get
      {
        if(Protocol >= 42)
        {
          if(Extension >= 83)
          {
            if(PressaElettrica) return 37; else return 36;
          }
          else
          {
            if(Extension >= 82)
            {
              if(PressaElettrica) return 35; else return 34;
            }
            else
            {
              if(Extension >= 79)
              {
                if(PressaElettrica) return 33; else return 32;
              }
              else
              {
                if(PressaElettrica) return 31; else return 30;
              }
            }
          }
        }
        else
        {
          if(PressaElettrica)
          {
            return 29;
          }
          else
          {
            return 28;
          }
        }
      }
    }
    /// <summary>
    /// Command 35 returns 10 bytes framed by 0xa5 and 0x5a. They hold xmin, xmax, ymin and ymax as
    /// 16-bit values, most significant byte first, in bytes 1–2, 3–4, 5–6 and 7–8; for example,
    /// bytes 0x01, 0x2C give 300. A bad frame returns false without setting Error, while an
    /// exception sets Communication.
    /// </summary>
    public bool ReadTouchCalibrationValue(out UInt16 xmin, out UInt16 xmax, out UInt16 ymin, out UInt16 ymax)
    {
      byte[] sndBuf = new byte[10];
      byte[] rcvBuf = new byte[10];

      xmin = 0;
      xmax = 0;
      ymin = 0;
      ymax = 0;

      sndBuf[0] = 35;

      try
      {
        DisplayControllerComm(sndBuf, 1, rcvBuf, 10, false);
      }
      catch(Exception)
      {
        Error = ErrorType.Communication;
        return false;
      }
      if(rcvBuf[0] == 0xa5 && rcvBuf[9] == 0x5a)
      {
        byte[] b1 = new byte[2];
        b1[0] = rcvBuf[2];
        b1[1] = rcvBuf[1];
        xmin = BitConverter.ToUInt16(b1, 0);
        b1[0] = rcvBuf[4];
        b1[1] = rcvBuf[3];
        xmax = BitConverter.ToUInt16(b1, 0);
        b1[0] = rcvBuf[6];
        b1[1] = rcvBuf[5];
        ymin = BitConverter.ToUInt16(b1, 0);
        b1[0] = rcvBuf[8];
        b1[1] = rcvBuf[7];
        ymax = BitConverter.ToUInt16(b1, 0);
        return true;
      }
      else return false;
    }

    /// <summary>
    /// Reads the two bytes at non-volatile address 126 in BitConverter's order.
    /// WriteCylinderChipSetup stores them in the same order, so the two round-trip.
    /// </summary>
    public bool ReadCylinderChipSetup(out Int16 zero)
    {
      byte[] rcvBuf = new byte[2];

      zero = 0;

      try
      {
        ReadNonVolatileMemory(126u, rcvBuf, 2, 0);
      }
      catch(Exception)
      {
        Error = ErrorType.Communication;
        return false;
      }
      zero = BitConverter.ToInt16(rcvBuf, 0);
      return true;
    }

    public bool WriteCylinderChipSetup(Int16 zero)
    {
      byte[] rcvBuf = new byte[2];

      byte[] bu = BitConverter.GetBytes(zero);

      rcvBuf[0] = bu[0];
      rcvBuf[1] = bu[1];

      try
      {
        WriteNonVolatileMemory(126u, rcvBuf, 0, 2);
      }
      catch(Exception)
      {
        Error = ErrorType.Communication;
        return false;
      }
      return true;
    }
    /// <summary>
    /// The flag is inverted: enabled means bit value 8 of the byte at address 511 is clear.
    /// </summary>
    public bool ReadCylinderChipEnabled(out bool enabled)
    {
      byte[] rcvBuf = new byte[1];

      enabled = false;

      try
      {
        ReadNonVolatileMemory(511u, rcvBuf, 1, 0);
      }
      catch(Exception)
      {
        Error = ErrorType.Communication;
        return false;
      }
      enabled = (rcvBuf[0] & 8) == 0;
      return true;
    }

    /// <summary>
    /// Read-modify-write of the byte at 511 that changes only bit value 8; subtracting 8 when the
    /// bit is set is the same as clearing it. Example: 0x0C with enable true becomes 0x04, and 0x04
    /// with enable false becomes 0x0C. If the bit already matches, the same byte is written back.
    /// </summary>
    public bool WriteCylinderChipEnabled(bool enable)
    {
      byte[] rcvBuf = new byte[1];

      try
      {
        ReadNonVolatileMemory(511u, rcvBuf, 1, 0);

        if(enable)
        {
          if((rcvBuf[0] & 8) == 8)
          {
            rcvBuf[0] -= 8;
          }
        }
        else
        {
          if((rcvBuf[0] & 8) == 0)
          {
            rcvBuf[0] |= 8;
          }
        }

        WriteNonVolatileMemory(511u, rcvBuf, 0, 1);
      }
      catch(Exception)
      {
        Error = ErrorType.Communication;
        return false;
      }
      return true;
    }

    /// <summary>
    /// Sets or clears bit value 64 of FSR byte 1743 and keeps the other bits; 191 has every bit but
    /// 64, so disabling turns 0xFF into 0xBF. The read sits outside the try, so its exceptions
    /// reach the caller, and only a failed write becomes false.
    /// </summary>
    public bool ChangeTestTouchScreen(bool enable)
    {
      byte writedata = ReadFSRByte(1743u);

      if(enable) writedata |= 64;
      else writedata &= 191;

      try
      {
        WriteFSRByte(1743u, writedata);
      }
      catch(Exception)
      {
        Error = ErrorType.Communication;
        return false;
      }

      return true;
    }

    /// <summary>
    /// Command 37 sends the four values in the same order and byte layout as
    /// ReadTouchCalibrationValue's reply, most significant byte first. No reply is read.
    /// </summary>
    public bool TestTouchCalibrationValues(UInt16 xmin, UInt16 xmax, UInt16 ymin, UInt16 ymax)
    {
      byte[] sndBuf = new byte[10];
      byte[] rcvBuf = new byte[10];

      sndBuf[0] = 37;

      byte[] bu = BitConverter.GetBytes(xmin);
      sndBuf[1] = bu[1];
      sndBuf[2] = bu[0];

      bu = BitConverter.GetBytes(xmax);
      sndBuf[3] = bu[1];
      sndBuf[4] = bu[0];

      bu = BitConverter.GetBytes(ymin);
      sndBuf[5] = bu[1];
      sndBuf[6] = bu[0];

      bu = BitConverter.GetBytes(ymax);
      sndBuf[7] = bu[1];
      sndBuf[8] = bu[0];

      try
      {
        DisplayControllerComm(sndBuf, 9, rcvBuf, 0, false);
      }
      catch(Exception)
      {
        Error = ErrorType.Communication;
        return false;
      }
      return true;
    }
    /// <summary>
    /// Stores the four values at non-volatile address 286 in BitConverter's byte order, then sends
    /// them to the display. Once the store succeeds, the result is the result of that display send.
    /// </summary>
    public bool WriteTouchCalibrationValues(UInt16 xmin, UInt16 xmax, UInt16 ymin, UInt16 ymax)
    {
      byte[] rcvBuf = new byte[8];

      byte[] bu = BitConverter.GetBytes(xmin);

      rcvBuf[0] = bu[0];
      rcvBuf[1] = bu[1];

      bu = BitConverter.GetBytes(xmax);
      rcvBuf[2] = bu[0];
      rcvBuf[3] = bu[1];

      bu = BitConverter.GetBytes(ymin);
      rcvBuf[4] = bu[0];
      rcvBuf[5] = bu[1];

      bu = BitConverter.GetBytes(ymax);
      rcvBuf[6] = bu[0];
      rcvBuf[7] = bu[1];

      try
      {
        WriteNonVolatileMemory(286u, rcvBuf, 0, 8);
      }
      catch(Exception)
      {
        Error = ErrorType.Communication;
        return false;
      }
      return TestTouchCalibrationValues(xmin, xmax, ymin, ymax);
    }

    /// <summary>
    /// Writes one user record: flag byte 1 at ADDR, Password at ADDR + 1, AdminName with length
    /// argument 10 at ADDR + 3, and 65535 at ADDR + 14. Protocol 42 and above use the fixed address
    /// 1087, while older protocols read the record address as a 3-byte value at address 38.
    /// Exceptions are not caught here.
    /// </summary>
    public void InitUsersList(String AdminName, UInt16 Password)
    {
      if(Protocol >= 42)
      {
        UInt32 ADDR = 1087;

        WriteNonVolatileMemory1byte(ADDR, 1);                                 // utente attivo
        WriteNonVolatileMemoryUInt16(ADDR + 1, Password);                     // password
        WriteNonVolatileMemoryString(ADDR + 3, AdminName, 10);                // nome
        WriteNonVolatileMemoryUInt16(ADDR + 14, 65535);                       // statistiche prova
      }
      else
      {
        UInt32 ADDR = ReadNonVolatileMemory3byte(38);

        WriteNonVolatileMemory1byte(ADDR, 1);                                 // utente attivo
        WriteNonVolatileMemoryUInt16(ADDR + 1, Password);                     // password
        WriteNonVolatileMemoryString(ADDR + 3, AdminName, 10);                // nome
        WriteNonVolatileMemoryUInt16(ADDR + 14, 65535);                       // statistiche prova
      }
    }
  }
}
