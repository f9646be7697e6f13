/// <remarks>
/// Push notification delivery (ie. APPLE, GOOGLE).
/// </remarks>
namespace Zalneza.TextmaxxPro.Api 
{
    /// <summary>
    /// Underlying ints run from 0 for PP_APPLE to 5 for PP_OTHER, in declaration order.
    /// </summary>
    public enum PushProviders : int
    { PP_APPLE, PP_GOOGLE, PP_MICROSOFT, PP_AMAZON, PP_TEXTMAXX, PP_OTHER }
}
