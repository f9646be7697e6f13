/*
 * Declares two int-backed values: DNT_EMAIL is 0 and DNT_WEB_SERVICE is 1.
 */
using Zalneza.Common.Utils;

namespace Zalneza.TextmaxxPro.Api 
{
    public enum DIdNotificationTypes : int
    {
        DNT_EMAIL, DNT_WEB_SERVICE
    }
}
