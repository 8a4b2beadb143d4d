/*
 * Extends PressRightTools with a fallback to an older protocol object, PRconfig.CMain, which is
 * chosen when the connected device reports an Extension below 73. Transfer events from the older
 * object, and StopProgress from the base class, are relayed through this class's own
 * StartProgress, Progress and StopProgress events. OldRelease records which connection
 * ChiudiComunicazione must close.
 */
using PressRight;
using System;
using PRsetup;
using System.Net.Sockets;
using static System.Net.Mime.MediaTypeNames;

namespace PRsetup2
{
    public class PressRightInterop: PressRightTools
    {
        public PRconfig.CMain OldPressRight;
        public bool OldRelease = false;
        public event Action StartProgress;

        public event Action<float> Progress;

        public event Action<bool> StopProgress;

        public PressRightInterop()
        {
            OldPressRight = new PRconfig.CMain();
            OldPressRight.StartTransfer += OldPressRight_StartTransfer;
            OldPressRight.UpdateTransfer += OldPressRight_UpdateTransfer;
            OldPressRight.StopTransfer += OldPressRight_StopTransfer;
            base.StopProgress += PressRightInterop_StopProgress;
        }

        private void PressRightInterop_StartProgress()
        {
            StartProgress?.Invoke();
        }

        private void PressRightInterop_Progress(float obj)
        {
            Progress?.Invoke(obj);
        }

        private void PressRightInterop_StopProgress(bool obj)
        {
            StopProgress?.Invoke(obj);
        }

        /// <summary>
        /// Set by StartTransfer and used as the divisor for the percentage in UpdateTransfer.
        /// </summary>
        short Size;
        private void OldPressRight_StartTransfer(PRconfig.IdProcess PType, short Size)
        {
            this.Size = Size;
            StartProgress?.Invoke();
        }

        private void OldPressRight_UpdateTransfer(short Transferred, ref bool Annulla)
        {
            // Integer division happens before the float cast, so the percentage is a whole number:
            // 37 of 200 gives 3700 / 200 = 18.
            Progress?.Invoke((float)(Transferred * 100 / Size));
        }

        private void OldPressRight_StopTransfer(bool Completed)
        {
            StopProgress?.Invoke((Completed));

        }

        /// <summary>
        /// Apre la comunicazione con Lanvotro PRessRight
        /// </summary>
        public bool ApriComunicazione(string Port)
        {
            OldRelease = false;
            bool done = base.ApriComunicazione(Port);
            if (done)
            {
                // ChiudiComunicazione runs while OldRelease is still false, so it closes the base
                // connection; only then does the flag switch to the older object, which connects
                // on the same port.
                if(Extension < 73)
                {
                    ChiudiComunicazione();
                    OldRelease = true;
                    done = OldPressRight.Connect(Port) == PRconfig.ErrPR.errPR_OK;
                }
                else
                {
                    // Time is synchronized only when the base connection is kept.
                    base.SynchronizeTime();
                }
            }
            return done;

        }

        public bool ChiudiComunicazione()
        {
            if(OldRelease)
                OldPressRight.Disconnect();
            else
                base.ChiudiComunicazione();

            return true;
        }



    }
}
