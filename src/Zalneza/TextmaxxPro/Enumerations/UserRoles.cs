/*
 * Two int-backed values: TEXTMAXX_ADMIN is 0 and TEXTMAXX is 1.
 */
using Zalneza.Common.Utils;

namespace Zalneza.TextmaxxPro.Enumerations
{
    public enum UserRoles : int
    {
        TEXTMAXX_ADMIN, TEXTMAXX
    }
}
