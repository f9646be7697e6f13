/*
 * Declares the callback signatures that the shown classes raise. Dispatch and Record take a cell
 * and message text. FindMessage maps a key to text. The other three pass either an action with a
 * message, or an HTTP status with a message.
 */
namespace Zalneza.TextmaxxPro.Api
{
    /// <summary>
    /// Takes the cell, text, sender and did, then a run of flags with two id strings. VerifyKeyword
    /// passes false for every flag and null for both strings.
    /// </summary>
    public delegate void Record(string cell, string message, string sender, string did, bool inbound,
        bool verification, bool accountRelated, bool marketingRelated, bool keyword, bool comment, string reminderId,
        bool reminder, bool pay, bool payOption, bool subscribe, bool help, bool stop, string crumb);
    public delegate bool Dispatch(string cell, string messageBody, string did);
    public delegate string FindMessage(string key);
    public delegate void PostEntry(string action, string message);
    public delegate void ApplyHttpResponse(System.Net.HttpStatusCode statusCode, string message);
    public delegate void JournalEntry(string action, string message);
}
