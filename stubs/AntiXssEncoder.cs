// Stand-in for the AntiXSS library's Encoder (not served by NuGet here): only the member this
// code calls, handing on to the framework's own JavaScript string encoder.
namespace Microsoft.Security.Application
{
    public static class Encoder
    {
        public static string JavaScriptEncode(string input)
        {
            return System.Web.HttpUtility.JavaScriptStringEncode(input, true);
        }
    }
}
