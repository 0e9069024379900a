/*
 * Stages and failure outcomes of a flash transfer, each passed to the progress callback.
 */
namespace HyperBoyCli.FlashTransfer.Model
{
    public enum FlashTransferProgress
    {
        Connecting,
        Erasing,
        Flashing,
        Done,
        ConnectionError,
        NoHyperBoyFound,
        FileNotFound,
        Searching
    }
}
