// Stand-in for PRconfig, the old driver library for instruments whose firmware reports an
// extension below 73, which is not to be had here. Only the members PRsetup2.PressRightInterop
// uses: CMain opens and closes the instrument through the tree's own old-firmware driver,
// PRsetup.PressRightVB (Connect, then command 01). It has no transfers, so its transfer events
// are declared for the handlers to subscribe and never raised.
namespace PRconfig
{
    public enum ErrPR { errPR_OK, errPR_Communication }

    public enum IdProcess { }

    public delegate void StartTransferEventHandler(IdProcess PType, short Size);

    public delegate void UpdateTransferEventHandler(short Transferred, ref bool Annulla);

    public delegate void StopTransferEventHandler(bool Completed);

    public class CMain
    {
        private readonly PRsetup.PressRightVB Driver = new PRsetup.PressRightVB();

#pragma warning disable 67
        public event StartTransferEventHandler StartTransfer;
        public event UpdateTransferEventHandler UpdateTransfer;
        public event StopTransferEventHandler StopTransfer;
#pragma warning restore 67

        public ErrPR Connect(string Port)
        {
            return Driver.ApriComunicazione(Port) ? ErrPR.errPR_OK : ErrPR.errPR_Communication;
        }

        public void Disconnect()
        {
            Driver.Disconnect();
        }
    }
}
