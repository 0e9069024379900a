/*
 * Reports flash transfer updates, either as a FlashTransferProgress stage or, separately, as an
 * integer percentage.
 */
using HyperBoyCli.FlashTransfer.Model;

namespace HyperBoyCli.FlashTransfer.Callback
{
    public interface IFlashTransferCallback
    {
        void FlashTransferProgressChanged(FlashTransferProgress progress);
        void FlashTransferPercentageChanged(int percentage);
    }
}
