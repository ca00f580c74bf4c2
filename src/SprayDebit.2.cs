/*
 * Plain data holders: a SprayPlan holds a points total and a list of SprayDebit entries.
 */
using System.Collections.Generic;

namespace lordaTix;

sealed class SprayDebit
{
    internal int id, baseCount, extraCount, item, consumed;
}

sealed class SprayPlan
{
    internal int points;
    internal readonly List<SprayDebit> debits = [];
}
