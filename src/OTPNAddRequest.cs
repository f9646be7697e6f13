/*
 * Creates a one-time pin for a cell number, stores it and sends it by text. The caller validates
 * with IsNotValid, then calls Write, which inserts the pin through a stored procedure, fills the
 * response with the returned id and the pin, and hands off to DispatchPin. Message text, sending,
 * status reporting and logging all come from the caller through events. A missing lookup or
 * dispatch handler fails the request, while missing status or log handlers just skip that step. A
 * lookup or dispatch failure after the insert empties the response's id and pin.
 */
using System;
using System.IO;
using System.Data;
using System.Net;
using System.Security.Cryptography;
using System.Xml.Serialization;
using System.Runtime.Serialization;

using Zalneza.Common.Utils;


namespace Zalneza.TextmaxxPro.Api
{
[XmlRoot("OTPNAddRequest", Namespace = "https://api.sms-service.example/sms/")]
[DataContract(Name = "OTPNAddRequest", Namespace = "https://api.sms-service.example/sms/")]
public class OTPNAddRequest
{
    #region Data
    /// <summary>
    /// Digit count for generated pins. OTPNVerifyRequest checks submitted pins against this same
    /// value.
    /// </summary>
    public static int OTPN_DIGIT_LENGTH = 6;
    #endregion
    #region Data
    private string cell;
    #endregion

    #region Events
    /// <summary>
    /// Handlers the caller attaches before Write. The message lookup and dispatch handlers are
    /// needed for the pin to be sent.
    /// </summary>
    public event PostEntry OnPostEntry;
    public event ApplyHttpResponse OnHttpResponse;
    public event Dispatch OnDispatch;
    public event FindMessage OnMessageLookup;
    #endregion

    #region Construction
    public OTPNAddRequest(string cell) 
    {
        this.cell = cell;
    }
    #endregion

    #region IsNotValid
    public bool IsNotValid()
    {
        if (string.IsNullOrEmpty(cell)) {
            ApplyResponse(HttpStatusCode.BadRequest, "Cell is missing or empty."); return true; 
        }
        return false;
    }
    #endregion

    #region Write
    /// <summary>
    /// Returns true only when the pin was both stored and dispatched. A database failure reports a
    /// 500 and logs the error. A returned id that is not a positive integer stops before sending.
    /// </summary>
    public bool Write(IDbConnection dataView, OTPNAddResponse response)
    {
        int lastId = 0;
        IDbCommand cmd = dataView.CreateCommand();
        cmd.CommandType = CommandType.StoredProcedure;
        cmd.CommandText = "PROC_Insert_One_Time_Pin";

        // Create the one time pin and save it to the database
        string pin = CreateOneTimePin();
        Utilities.AttachParam(cmd, "Pin", pin, DbType.String);
        try
        {
            int.TryParse(string.Format("{0}", cmd.ExecuteScalar()), out lastId);
            response.otpnId = lastId.ToString();
            response.pin = pin;
        }
        catch (Exception sysEx) {
            ApplyResponse(HttpStatusCode.InternalServerError, "Unable to create one time pin.");
            PostEntry("SYSTEM:ERROR", string.Format("Unable to create one time pin: {0}", sysEx.Message));
            response.otpnId = string.Empty;
            response.pin = string.Empty;
        }
        finally { if (cmd != null) { cmd.Dispose(); cmd = null; } }
        if (lastId <= 0) { return false; }

        // Now dispatch the one time pin.
        return DispatchPin(pin, response);
    }
    /// <summary>
    /// Fills the one-time-pin message template, with the pin as its {0} placeholder, and sends it
    /// to the cell given at construction. Each failure clears the response's id and pin, so the
    /// caller does not return a pin that was not sent.
    /// </summary>
    private bool DispatchPin(string pin, OTPNAddResponse response)
    {
        if (string.IsNullOrEmpty(pin)) { return false; }
        if (OnMessageLookup == null) 
        { 
            ApplyResponse(HttpStatusCode.InternalServerError, "Unable to lookup the one time pin message: lookup does not exist.");
            response.otpnId = string.Empty;
            response.pin = string.Empty;
            return false; 
        }
        string messageBody = string.Format(OnMessageLookup("one-time-pin"), pin);
        if (string.IsNullOrEmpty(messageBody))
        {
            ApplyResponse(HttpStatusCode.InternalServerError, "One time pin number message could not be determined."); 
            response.otpnId = string.Empty;
            response.pin = string.Empty;
            return false; 
        }
        if (OnDispatch == null) 
        {
            ApplyResponse(HttpStatusCode.InternalServerError, "Unable to dispatch one time pin to the recipient: dispatch does not exist.");
            response.otpnId = string.Empty;
            response.pin = string.Empty;
            return false; 
        }
        if(!OnDispatch(cell, messageBody, null)) { 
            response.otpnId = string.Empty;
            response.pin = string.Empty;
            return false; 
        }
        return true;
    }
    /// <summary>
    /// Builds the pin one digit at a time. Each of the 6 rounds draws 4 random bytes, reads them as
    /// an unsigned integer and keeps the remainder mod 10; for example, 3000000007 gives digit 7.
    /// Digits are joined as text, so leading zeros such as 042913 survive, which the verifier's
    /// exact length check depends on.
    /// </summary>
    private string CreateOneTimePin()
    {
        string pin = string.Empty;
        using (RandomNumberGenerator generator = RandomNumberGenerator.Create())
        {
            byte[] buffer = new byte[4];
            for (var i = 0; i < OTPN_DIGIT_LENGTH; i++)
            {
                generator.GetBytes(buffer);
                pin = string.Format("{0}{1}", pin, BitConverter.ToUInt32(buffer, 0) % 10);
            }
        }
        return pin;
    }
    /// <summary>
    /// Logging and status callbacks are optional; with no subscriber these do nothing.
    /// </summary>
    private void PostEntry(string action, string message)
    {
        if (OnPostEntry == null) { return; }
        OnPostEntry(action, message);
    }
    private void ApplyResponse(HttpStatusCode statusCode, string message)
    {
        if (OnHttpResponse == null) { return; }
        OnHttpResponse(statusCode, message);
    }
    #endregion
}
}
