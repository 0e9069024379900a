/*
 * Waiting steps of a flash transfer and its FlashComplete end state; each value's number follows
 * declaration order.
 */
namespace HyperBoyCli.FlashTransfer.Model
{
    public enum FlashTransferState
    {
        WaitingForClear,
        WaitingForPageIndex,
        WaitingForPage,
        WaitingCompletion,
        FlashComplete,
        WaitingForSize,
    }
}
