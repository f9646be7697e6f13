/*
 * Four int-backed values, from OIM_NONE as 0 through OIM_ALL as 3.
 */
using Zalneza.Common.Utils;

namespace Zalneza.TextmaxxPro.Enumerations
{
    public enum OptInMethods : int
    {
        OIM_NONE, OIM_ACCOUNT_ONLY, OIM_PROMO_ONLY, OIM_ALL
    }
}
