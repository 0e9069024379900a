using HyperBoyCli.FlashTransfer.Model;

namespace HyperBoyCli.FlashTransfer.Callback
{
    public interface IFlashTransferCallback
    {
        void FlashTransferProgressChanged(FlashTransferProgress state);
        void FlashTransferPercentageChanged(int progress);
    }
}
