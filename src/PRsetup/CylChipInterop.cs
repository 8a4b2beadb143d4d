/*
 * Drives a firmware update of the cylinder chip over a named port and reports its course to
 * subscribers through events. ScriviFirmwareCPU checks the file length and raises StartTransfer,
 * then StartBootloader opens the CylChip link and, when the chip's protocol lacks bit 7, asks for
 * a password and resets the chip until its release byte shows bit 7. WriteCode then checks the
 * file header against the device code and decodes each following line into a byte address and two
 * values. It places them in a 0xFF-filled image and sends that image with one WriteProgram call.
 * While the chip writes, its Progress event reaches Chip_Progress, which scales the fraction by
 * DimFile into UpdateTransfer calls, so DimFile must be set before writing starts. The link is
 * then closed and EndTransfer is raised with the outcome.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using PRsetup.My;
using PRsetup2;
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;

namespace PRsetup
{
    /// <summary>
    /// One instance wraps one CylChip for its whole life, and its fields carry state between
    /// ScriviFirmwareCPU and the progress handler, so two updates run at once on the same instance
    /// would overwrite each other's counters.
    /// </summary>
    public class CylChipInterop
    {
        /// <summary>
        /// Tipo is 4 when writing the image failed and 5 when the chip answered but its release
        /// byte lacks bit 7.
        /// </summary>
        public delegate void ErroreEventHandler(int Tipo);

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ErroreEventHandler ErroreEvent;

        public event ErroreEventHandler Errore
        {
            // Lock-free add: the combined delegate is stored only if the field still holds the
            // value read at the start of the pass; if another thread changed it in between,
            // CompareExchange returns that newer value and the loop combines again with it.
            add
            {
                ErroreEventHandler erroreEventHandler = ErroreEvent;
                ErroreEventHandler erroreEventHandler2;
                do
                {
                    erroreEventHandler2 = erroreEventHandler;
                    ErroreEventHandler value2 = (ErroreEventHandler)Delegate.Combine(erroreEventHandler2, value);
                    erroreEventHandler = Interlocked.CompareExchange(ref ErroreEvent, value2, erroreEventHandler2);
                }
                while ((object)erroreEventHandler != erroreEventHandler2);
            }
            // The same compare-and-swap retry using Delegate.Remove; removing a handler that is
            // not in the list leaves the list as it was.
            remove
            {
                ErroreEventHandler erroreEventHandler = ErroreEvent;
                ErroreEventHandler erroreEventHandler2;
                do
                {
                    erroreEventHandler2 = erroreEventHandler;
                    ErroreEventHandler value2 = (ErroreEventHandler)Delegate.Remove(erroreEventHandler2, value);
                    erroreEventHandler = Interlocked.CompareExchange(ref ErroreEvent, value2, erroreEventHandler2);
                }
                while ((object)erroreEventHandler != erroreEventHandler2);
            }
        }

        /// <summary>
        /// Size is the file length in hundreds of bytes, rounded: a 40000-byte file gives 400.
        /// </summary>
        public delegate void StartTransferEventHandler(int Size);

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private StartTransferEventHandler StartTransferEvent;

        public event StartTransferEventHandler StartTransfer
        {
            // Same retry loop as Errore's add, on the StartTransfer list.
            add
            {
                StartTransferEventHandler startTransferEventHandler = StartTransferEvent;
                StartTransferEventHandler startTransferEventHandler2;
                do
                {
                    startTransferEventHandler2 = startTransferEventHandler;
                    StartTransferEventHandler value2 = (StartTransferEventHandler)Delegate.Combine(startTransferEventHandler2, value);
                    startTransferEventHandler = Interlocked.CompareExchange(ref StartTransferEvent, value2, startTransferEventHandler2);
                }
                while ((object)startTransferEventHandler != startTransferEventHandler2);
            }
            remove
            {
                StartTransferEventHandler startTransferEventHandler = StartTransferEvent;
                StartTransferEventHandler startTransferEventHandler2;
                do
                {
                    startTransferEventHandler2 = startTransferEventHandler;
                    StartTransferEventHandler value2 = (StartTransferEventHandler)Delegate.Remove(startTransferEventHandler2, value);
                    startTransferEventHandler = Interlocked.CompareExchange(ref StartTransferEvent, value2, startTransferEventHandler2);
                }
                while ((object)startTransferEventHandler != startTransferEventHandler2);
            }
        }

        /// <summary>
        /// Trasfered is in the same hundreds-of-bytes unit as StartTransfer's Size, so the two can
        /// drive a single progress bar.
        /// </summary>
        public delegate void UpdateTransferEventHandler(int Trasfered, ref bool Annulla);

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private UpdateTransferEventHandler UpdateTransferEvent;

        public event UpdateTransferEventHandler UpdateTransfer
        {
            // Same retry loop as Errore's add, on the UpdateTransfer list.
            add
            {
                UpdateTransferEventHandler updateTransferEventHandler = UpdateTransferEvent;
                UpdateTransferEventHandler updateTransferEventHandler2;
                do
                {
                    updateTransferEventHandler2 = updateTransferEventHandler;
                    UpdateTransferEventHandler value2 = (UpdateTransferEventHandler)Delegate.Combine(updateTransferEventHandler2, value);
                    updateTransferEventHandler = Interlocked.CompareExchange(ref UpdateTransferEvent, value2, updateTransferEventHandler2);
                }
                while ((object)updateTransferEventHandler != updateTransferEventHandler2);
            }
            remove
            {
                UpdateTransferEventHandler updateTransferEventHandler = UpdateTransferEvent;
                UpdateTransferEventHandler updateTransferEventHandler2;
                do
                {
                    updateTransferEventHandler2 = updateTransferEventHandler;
                    UpdateTransferEventHandler value2 = (UpdateTransferEventHandler)Delegate.Remove(updateTransferEventHandler2, value);
                    updateTransferEventHandler = Interlocked.CompareExchange(ref UpdateTransferEvent, value2, updateTransferEventHandler2);
                }
                while ((object)updateTransferEventHandler != updateTransferEventHandler2);
            }
        }

        /// <summary>
        /// Eseguito carries the value ScriviFirmwareCPU is about to return, and the event comes
        /// after the chip link has been closed.
        /// </summary>
        public delegate void EndTransferEventHandler(bool Eseguito);

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private EndTransferEventHandler EndTransferEvent;

        public event EndTransferEventHandler EndTransfer
        {
            // Same retry loop as Errore's add, on the EndTransfer list.
            add
            {
                EndTransferEventHandler endTransferEventHandler = EndTransferEvent;
                EndTransferEventHandler endTransferEventHandler2;
                do
                {
                    endTransferEventHandler2 = endTransferEventHandler;
                    EndTransferEventHandler value2 = (EndTransferEventHandler)Delegate.Combine(endTransferEventHandler2, value);
                    endTransferEventHandler = Interlocked.CompareExchange(ref EndTransferEvent, value2, endTransferEventHandler2);
                }
                while ((object)endTransferEventHandler != endTransferEventHandler2);
            }
            remove
            {
                EndTransferEventHandler endTransferEventHandler = EndTransferEvent;
                EndTransferEventHandler endTransferEventHandler2;
                do
                {
                    endTransferEventHandler2 = endTransferEventHandler;
                    EndTransferEventHandler value2 = (EndTransferEventHandler)Delegate.Remove(endTransferEventHandler2, value);
                    endTransferEventHandler = Interlocked.CompareExchange(ref EndTransferEvent, value2, endTransferEventHandler2);
                }
                while ((object)endTransferEventHandler != endTransferEventHandler2);
            }
        }

        /// <summary>
        /// Estimated bytes of the file written so far, Parte times DimFile; set to 0 before writing
        /// begins.
        /// </summary>
        private int ByteTrasferiti;

        private bool Esegui;

        /// <summary>
        /// File length in bytes, set by ScriviFirmwareCPU before the bootloader starts;
        /// Chip_Progress multiplies by it, so a stale value would scale progress wrongly.
        /// </summary>
        private int DimFile;

        /// <summary>
        /// Holds indices 0 to 512; AddByte writes at dimPacchetto, so the 514th byte added without
        /// a reset throws IndexOutOfRangeException.
        /// </summary>
        private byte[] Pacchetto = new byte[513];

        /// <summary>
        /// Number of bytes in Pacchetto and the index of the next write; InviaPacchetto sets it
        /// back to 0.
        /// </summary>
        private int dimPacchetto;

        private CylChip Chip;
        /// <summary>
        /// Subscribing to Progress here keeps this object reachable from the chip object for as
        /// long as the chip is.
        /// </summary>
        public CylChipInterop(CylChip ChipObj)
        {
            this.Chip = ChipObj;
            this.Chip.Progress += this.Chip_Progress;
        }
        /// <summary>
        /// Each word written to the chip moves the transfer on, in the units of StartTransfer
        /// (hundreds of bytes of the file): Parte is the part of the words written so far.
        /// CylChip.WriteProgram cannot be stopped, so Annulla is not read.
        /// </summary>
        private void Chip_Progress(float Parte)
        {
            bool Annulla = false;
            // Worked example: Parte 0.5 with DimFile 40000 gives 20000; the checked cast throws
            // OverflowException if the product exceeds int.MaxValue.
            this.ByteTrasferiti = checked((int)Math.Round(Parte * this.DimFile));
            UpdateTransferEventHandler updateTransferEvent = this.UpdateTransferEvent;
            if (updateTransferEvent != null)
            {
                // Continuing the example, 20000 bytes become 200, matching the 400 sent by
                // StartTransfer for the same file.
                updateTransferEvent(checked((int)Math.Round((double)this.ByteTrasferiti / 100.0)), ref Annulla);
            }
        }
        /// <summary>
        /// Returns true only when the chip reached update mode (release bit 7) and WriteCode
        /// succeeded. A failure reported by StartBootloader or WriteCode ends as false, after the
        /// link is closed and EndTransfer is raised.
        /// </summary>
        public bool ScriviFirmwareCPU(string Porta, string NomeFile, bool TieniSetup = false)
        {
            int LunghezzaFile;
            short ReleaseChip;
            bool result = false;
            // An empty file name returns false at once, with no message and no events.
            if (Operators.CompareString(NomeFile, "", false) != 0)
            {
                // The checked cast throws OverflowException for a file of more than int.MaxValue
                // bytes.
                LunghezzaFile = checked((int)FileSystem.FileLen(NomeFile));
                this.DimFile = LunghezzaFile;
                // An empty file shows a message and returns before any event, so no StartTransfer
                // or EndTransfer is raised.
                if (LunghezzaFile == 0)
                {
                    Interaction.MsgBox("Wrong or empty file", MsgBoxStyle.Exclamation, MyProject.Application.Info.AssemblyName);
                    return result;
                }
                StartTransferEventHandler startTransferEvent = this.StartTransferEvent;
                if (startTransferEvent != null)
                {
                    startTransferEvent(checked((int)Math.Round((double)LunghezzaFile / 100.0)));
                }
                // StartBootloader returns 0 on any failure or cancel, after showing its own
                // message where it has one, so only a positive value counts as an answer.
                ReleaseChip = this.StartBootloader(Porta);
                result = ReleaseChip > 0;
                if (result)
                {
                    // Bit 7 of the release marks update mode: 129 passes with device code 1, while
                    // 1 goes to the communication-error branch.
                    if ((ReleaseChip & 128) != 0)
                    {
                        result = true;
                        this.Esegui = true;
                        this.ByteTrasferiti = 0;
                        if (result)
                        {
                            try
                            {
                                // The second argument is not read by WriteCode.
                                result = this.WriteCode(NomeFile, false);
                            }
                            finally
                            {
                                // A line that breaks WriteCode off with an exception leaves file
                                // handle 1 open; closing a closed handle does nothing.
                                FileSystem.FileClose(new int[]
                                {
                                    1
                                });
                            }
                        }
                        // Error 4 covers a header mismatch, a communication failure found inside
                        // WriteCode, or a failed WriteProgram.
                        if (!result)
                        {
                            ErroreEventHandler erroreEvent = this.ErroreEvent;
                            if (erroreEvent != null)
                            {
                                erroreEvent(4);
                            }
                            Interaction.MsgBox("Failled", MsgBoxStyle.Exclamation, MyProject.Application.Info.AssemblyName);
                        }
                    }
                    else if (ReleaseChip > 0)
                    {
                        // Error 5: the chip answered but, even after any reset attempts, its
                        // release still lacks bit 7.
                        ErroreEventHandler erroreEvent = this.ErroreEvent;
                        if (erroreEvent != null)
                        {
                            erroreEvent(5);
                        }
                        Interaction.MsgBox("Communication error", MsgBoxStyle.Exclamation, MyProject.Application.Info.AssemblyName);
                    }
                    else
                    {
                        result = false;
                    }
                }
                // Reached on failure too, so the link is closed and EndTransfer raised whatever
                // the outcome; an exception from WriteCode passes through the finally above and
                // skips both.
                this.Chip.ChiudiComunicazione();
                EndTransferEventHandler endTransferEvent = this.EndTransferEvent;
                if (endTransferEvent != null)
                {
                    endTransferEvent(result);
                }
                if (result)
                {
                    Interaction.MsgBox("Update completed successfully", MsgBoxStyle.Information, null);
                }
            }
            return result;
        }
        /// <summary>
        /// Returns the chip's release byte, or 0 after a failure, a cancel or a wrong password.
        /// When the protocol byte lacks bit 7, the chip is first reset through a separate
        /// connection until its release shows bit 7.
        /// </summary>
        private byte StartBootloader(string Porta)
        {
            bool flag = Chip.ApriComunicazione(Porta);
            if (flag)
            {
                flag = Chip.ReadRelease();
                if (flag)
                {
                    // A release of 0 counts as no answer.
                    flag = ((PressRightLib.PressRightCommV1)Chip).CylChipRelease > 0L;
                }
            }
            if (flag)
            {
                // Here bit 7 of the protocol byte is tested, not the release; with it set, the
                // release is returned at once and the caller decides from its own bit 7.
                if ((((PressRightLib.PressRightCommV1)Chip).CylChipProtocol & 128L) == 0L)
                {
                    MyProject.Forms.FPassword.InfoText = "Insert the password or switch on instrument while pressing R and UP and then click OK";
                    if (MyProject.Forms.FPassword.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        // The entered text must match a fixed code exactly, case included, since
                        // the comparison is binary.
                        if (Operators.CompareString(MyProject.Forms.FPassword.Password, "9724", false) == 0)
                        {
                            DateTime dateTime;
                            PressRightVB pressRightVB = new PressRightVB();
                            // The connect, reset, reopen and read cycle is tried up to 10 times.
                            // It stops early once bit 7 of the chip release shows update mode.
                            int num = 1;
                            do
                            {
                                // Both links open the same Porta, so Chip's link is closed before
                                // each Connect and reopened after the reset.
                                Chip.ChiudiComunicazione();
                                flag = pressRightVB.Connect(Porta);
                                if (flag)
                                {
                                    flag = pressRightVB.ResetCPU(false);
                                }
                                // The reset connection is closed even when Connect or ResetCPU
                                // failed.
                                pressRightVB.Disconnect();
                                if (flag)
                                {
                                    // Ports whose name starts with "USB:" wait 300 ms after the
                                    // reset; any other port waits 3000 ms.
                                    if (Operators.CompareString(Strings.Mid(Porta, 1, 4), "USB:", false) == 0)
                                    {
                                        dateTime = DateAndTime.Now.AddMilliseconds(300.0);
                                    }
                                    else
                                    {
                                        dateTime = DateAndTime.Now.AddMilliseconds(3000.0);
                                    }
                                    // Busy-wait: the thread spins at full CPU until the deadline,
                                    // and the user interface does not respond meanwhile.
                                    while (DateTime.Compare(DateAndTime.Now, dateTime) <= 0)
                                    {
                                    }
                                    flag = Chip.ApriComunicazione(Porta);
                                    if (flag)
                                    {
                                        // A further 100 ms pause between reopening the link and
                                        // reading the release.
                                        dateTime = DateAndTime.Now.AddMilliseconds(100.0);
                                        while (DateTime.Compare(DateAndTime.Now, dateTime) <= 0)
                                        {
                                        }
                                        flag = Chip.ReadRelease();
                                        if (flag)
                                        {
                                            flag = ((PressRightLib.PressRightCommV1)Chip).CylChipRelease > 0L;
                                        }
                                    }
                                    // Tested even if reopening or reading failed, in which case
                                    // CylChipRelease still holds the last value read.
                                    if ((((PressRightLib.PressRightCommV1)Chip).CylChipRelease & 128L) != 0L)
                                    {
                                        break;
                                    }
                                }
                                num = checked(num + 1);
                            }
                            while (num <= 10);
                            // After ten attempts without bit 7, the last chip release is still
                            // returned if the final read succeeded. The caller then tests bit 7
                            // itself. (CylChip's own Release is never set: the chip's release is
                            // CylChipRelease, one byte of the reply.)
                            if (flag)
                            {
                                // The checked cast throws OverflowException if the release is
                                // above 255.
                                return checked((byte)((PressRightLib.PressRightCommV1)Chip).CylChipRelease);
                            }
                            Interaction.MsgBox("Communication error", MsgBoxStyle.Exclamation, (object)MyProject.Application.Info.AssemblyName);
                            return 0;
                        }
                        else
                        {
                            Interaction.MsgBox("Wrong password", MsgBoxStyle.Exclamation, (object)MyProject.Application.Info.AssemblyName);
                            return 0;
                        }
                    }
                    else
                    {
                        // Cancelling the dialog closes the link and returns 0 with no message.
                        this.Chip.ChiudiComunicazione();
                        return 0;
                    }
                }
                else
                {
                    return checked((byte)((PressRightLib.PressRightCommV1)Chip).CylChipRelease);
                }
            }
            else
            {
                Interaction.MsgBox("Communication error with the cylinder", MsgBoxStyle.Exclamation, (object)MyProject.Application.Info.AssemblyName);
                return 0;
            }
        }
        /// <summary>
        /// Returns true when the header matched and either no line fell in range or WriteProgram
        /// succeeded. File number 1 stays open on return only when the first check fails; otherwise
        /// it is closed here or, on an exception, by the caller's finally.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        private bool WriteCode(string NomeFile, bool UltimoBanco)
        {
            string Linea = "";
            short SecondoSeparatore;
            short PrimoSeparatore;
            uint IndirizzoByte;
            uint Indirizzo;
            short ValoreL;
            short ValoreH;
            uint PrimaParola = 512u;
            uint FineParole = 2048u;
            uint FineDati = 0u;
            bool result = true;
            // The return value is overwritten below; the outcome rests on CylChipRelease alone.
            result = this.Chip.ReadRelease();
            if (this.Chip.CylChipRelease > 0L)
            {
                // File number 1 is fixed, and ScriviFirmwareCPU's finally closes the same number.
                FileSystem.FileOpen(1, NomeFile, OpenMode.Input, OpenAccess.Default, OpenShare.Default, -1);
                Linea = FileSystem.LineInput(1);
                // The device code is the release without bit 7: release 129 gives code 1, the only
                // code accepted, and then the first line must be exactly "11".
                if ((this.Chip.CylChipRelease & 127L) == 1L)
                {
                    result = Operators.CompareString(Linea, "11", false) == 0;
                    PrimaParola = 512u;
                    FineParole = 2048u;
                }
                else
                {
                    result = false;
                }
                if (!result)
                {
                    FileSystem.FileClose(new int[]
                    {
                        1
                    });
                    // The message shows the device code, the release without bit 7.
                    Interaction.MsgBox("The update file was not created for this device.\r\nThe code of the instrument is " + Conversions.ToString(this.Chip.CylChipRelease & 127L), MsgBoxStyle.Exclamation, MyProject.Application.Info.AssemblyName);
                }
            }
            else
            {
                result = false;
                Interaction.MsgBox("Communication error", MsgBoxStyle.Exclamation, MyProject.Application.Info.AssemblyName);
            }
            if (result)
            {
                checked
                {
                    // The image covers only the range from PrimaParola to FineParole at two bytes per word:
                    // (2048 - 512) * 2 = 3072 bytes. The array is one byte longer because of how
                    // the bound is written.
                    FineDati = (uint)unchecked((long)(ulong)(FineParole - PrimaParola) * 2L);
                    byte[] Immagine = new byte[(int)FineDati + 1];
                    int UltimoByte = (int)(unchecked((long)(ulong)FineDati) - 1L);
                    // Bytes 0 to 3071 become 0xFF; the extra entry at 3072 stays 0 unless an odd
                    // offset of 3071 writes its high byte there.
                    for (int i = 0; i <= UltimoByte; i++)
                    {
                        Immagine[i] = 255;
                    }
                    // FineDati is reused from here on as the end of the highest byte written so far.
                    // It no longer holds the buffer size.
                    FineDati = 0u;
                    while (!FileSystem.EOF(1))
                    {
                        Linea = FileSystem.LineInput(1);
                        // Lines of lengths Decodifica does not list pass through unchanged.
                        Linea = Decodifica(ref Linea);
                        // After decoding, a line is parsed as "address:low:high". Each field is
                        // read with Val, so a missing or non-numeric field becomes 0 rather than
                        // an error: the colons are sought as if two more ended the line.
                        PrimoSeparatore = (short)Strings.InStr(1, Linea + "::", ":", CompareMethod.Binary);
                        // Worked example with "1030:12:34": the first colon is at 5, so the
                        // address is Mid(1, 4) = "1030". The second colon is at 8, so the low
                        // field is Mid(6, 3) = "12:", which Val reads as 12, and the high field is
                        // Mid(9) = "34".
                        IndirizzoByte = (uint)Math.Round(Conversion.Val(Strings.Mid(Linea, 1, (int)((short)-1 + PrimoSeparatore))));
                        SecondoSeparatore = (short)Strings.InStr(1 + PrimoSeparatore, Linea + "::", ":", CompareMethod.Binary);
                        ValoreL = (short)Math.Round(Conversion.Val(Strings.Mid(Linea, 1 + PrimoSeparatore, (int)((short)(0 - PrimoSeparatore + SecondoSeparatore)))));
                        // All of this runs checked: a negative address, or values outside the
                        // short range, throws OverflowException.
                        ValoreH = (short)Math.Round(Conversion.Val(Strings.Mid(Linea, 1 + SecondoSeparatore)));
                        // Byte addresses below PrimaParola * 2 (1024) are dropped. Address 1030 is stored
                        // at offset 6, which is word 3 of the image.
                        if (IndirizzoByte >= unchecked((long)(ulong)PrimaParola) * 2L)
                        {
                            IndirizzoByte = (uint)unchecked((long)IndirizzoByte - unchecked((long)(ulong)PrimaParola) * 2L);
                            Indirizzo = (uint)Math.Round((double)IndirizzoByte / 2.0);
                            // Still checked, so a low or high value outside 0 to 255 throws
                            // OverflowException; an offset above 3071 throws
                            // IndexOutOfRangeException at the high byte.
                            Immagine[(int)(unchecked((long)(ulong)IndirizzoByte) + 0L)] = (byte)ValoreL;
                            Immagine[(int)(unchecked((long)(ulong)IndirizzoByte) + 1L)] = (byte)ValoreH;
                            // FineDati is set from the last line read, not from the largest address
                            // seen. Lines should therefore be in ascending address order, or the
                            // tail gets cut off.
                            FineDati = (uint)(unchecked((long)(ulong)IndirizzoByte) + 2L);
                        }
                    }
                    // FineDati still 0 means no line reached address 1024: nothing is written and
                    // true is returned.
                    if (result && FineDati != 0u)
                    {
                        // The length is given in words. For example, FineDati = 3072 sends 1536 words,
                        // starting at word address PrimaParola.
                        result = this.Chip.WriteProgram(Immagine, PrimaParola, (uint)Math.Round((double)FineDati / 2.0));
                    }
                    FileSystem.FileClose(new int[]
                    {
                        1
                    });
                }
            }
            return result;
        }

        private bool SendWordToBuffer(ref int Indirizzo, short EraseSize, short CheckSize, byte ByteL, byte ByteH)
        {
            return true;
        }

        /// <summary>
        /// Any exception from EraseFlashBank yields false, as does a negative Indirizzo, whose
        /// checked cast to uint throws inside the try. The VB error state is set and cleared so Err
        /// does not keep the exception.
        /// </summary>
        private bool EraseBanco(ref int Indirizzo, short EraseSize, short CheckSize)
        {
            bool result = true;
            try
            {
                this.Chip.EraseFlashBank(checked((uint)Indirizzo));
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                result = false;
                ProjectData.ClearProjectError();
            }
            return result;
        }

        /// <summary>
        /// Reorders the line's characters by fixed rules chosen by its length, for lengths 7, 8,
        /// 11, 12, 13, 15 and 16. For length 7, "ABCDEFG" becomes "CDEFGAB". The ref argument is
        /// not changed.
        /// </summary>
        private string Decodifica(ref string Linea)
        {
            if (Strings.Len(Linea) == 8)
            {
                return Strings.Mid(Linea, 8, 1) + Strings.Mid(Linea, 1, 2) + Strings.Mid(Linea, 3, 5);
            }
            if (Strings.Len(Linea) == 7)
            {
                return Strings.Mid(Linea, 3, 5) + Strings.Mid(Linea, 1, 2);
            }
            if (Strings.Len(Linea) == 11)
            {
                return Strings.Mid(Linea, 3, 4) + Strings.Mid(Linea, 1, 2) + Strings.Mid(Linea, 7, 5);
            }
            if (Strings.Len(Linea) == 12)
            {
                return Strings.Mid(Linea, 4, 1) + Strings.Mid(Linea, 1, 3) + Strings.Mid(Linea, 10, 3) + Strings.Mid(Linea, 5, 5);
            }
            if (Strings.Len(Linea) == 13)
            {
                return Strings.Mid(Linea, 4, 4) + Strings.Mid(Linea, 8, 5) + Strings.Mid(Linea, 1, 3) + Strings.Mid(Linea, 13, 1);
            }
            if (Strings.Len(Linea) == 15)
            {
                return Strings.Mid(Linea, 9, 7) + Strings.Mid(Linea, 1, 7) + Strings.Mid(Linea, 8, 1);
            }
            if (Strings.Len(Linea) == 16)
            {
                return Strings.Mid(Linea, 10, 7) + Strings.Mid(Linea, 1, 7) + Strings.Mid(Linea, 8, 2);
            }
            return Linea;
        }
        /// <summary>
        /// When (8 - Indice) has bit 1 clear, bit 6 is flipped first: Indice 0 flips it, Indice 1
        /// does not. The value is then rotated right by one bit and bit 2 is flipped. Example:
        /// Valore 3, Indice 1 gives 3 + 255 = 258, then 129, then 133. The result never exceeds
        /// 255, so the checked cast holds.
        /// </summary>
        private void AddByteCodificato(ref byte Valore, ref short Indice)
        {
            short Codificato = Valore;
            if ((8 - Indice & 2) == 0)
            {
                Codificato ^= 64;
            }
            // Adding 255 to an odd value moves its lowest bit to bit 7 after the halving, which
            // makes the step a one-bit right rotation.
            if ((Codificato & 1) != 0)
            {
                Codificato += 256;
                Codificato -= 1;
            }
            // Math.Round rounds halves to even, but Codificato is always even at this point, so the
            // division is exact.
            Codificato = (short)Math.Round((double)Codificato / 2.0);
            Codificato ^= 4;
            AddByte(checked((byte)Codificato));
        }

        private void AddByte(byte NewByte)
        {
            checked
            {
                Pacchetto[dimPacchetto] = NewByte;
                dimPacchetto++;
            }
        }

        /// <summary>
        /// Empties the packet by resetting the count; the bytes in Pacchetto stay but are
        /// overwritten from index 0 on.
        /// </summary>
        private bool InviaPacchetto()
        {
            bool result;
            try
            {
                dimPacchetto = 0;
                result = true;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                dimPacchetto = 0;
                result = false;
                ProjectData.ClearProjectError();
            }
            return result;
        }
    }
}
