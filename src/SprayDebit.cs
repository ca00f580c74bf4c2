/*
 * Holds integer fields only and has no behavior of its own.
 */
namespace lordaTix
{
    internal sealed class SprayDebit
    {
        internal int id, baseCount, extraCount;
        internal int item, consumed;
    }
}
