/*
 * Exposes a single Cancel operation; implementers decide what cancelling releases.
 */
namespace lordaTix
{
    internal interface IStockWait
    {
        void Cancel();
    }
}
