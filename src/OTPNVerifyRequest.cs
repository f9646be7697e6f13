/*
 * Checks a submitted pin against the stored one by id. The constructor parses the id without
 * throwing and remembers whether it parsed. IsNotValid then rejects bad input with a 400 through
 * the status event. Verify asks a stored procedure whether that id and pin pair exists and writes
 * the answer to the response.
 */
using System;
using System.Net;

using System.Data;
using System.Data.SqlClient;
using System.Data.Common;

using Zalneza.Common.Utils;

namespace Zalneza.TextmaxxPro.Api
{
public class OTPNVerifyRequest
{
    #region Data
    private uint id;
    private bool idParsed;
    private string pin;
    #endregion
    #region Events
    public event PostEntry OnPostEntry;
    public event ApplyHttpResponse OnHttpResponse;
    #endregion
    #region Data
    private string statusError = string.Empty;
    #endregion

    #region Construction
    public OTPNVerifyRequest(string id, string pin)
    {
        // uint.TryParse fails on negative, non-numeric or too-large input. The flag lets
        // IsNotValid report that instead of the constructor throwing.
        this.idParsed = uint.TryParse(id, out this.id);
        this.pin = pin;
    }
    #endregion

    #region IsNotValid
    public bool IsNotValid()
    {
        if (!idParsed) {
            ApplyResponse(HttpStatusCode.BadRequest, "Unable to parse request identity. Expecting an integer greater than zero."); return true;
        }
        // With a uint id this rejects only zero; TryParse has already ruled out larger values.
        if (id <= 0 || id > uint.MaxValue) {
            ApplyResponse(HttpStatusCode.BadRequest, "Request identity is out of bounds. Expecting an integer greater than zero."); return true;
        }
        if (string.IsNullOrEmpty(pin)) {
            ApplyResponse(HttpStatusCode.BadRequest, "One time pin number is missing or empty."); return true;
        }
        // Any difference from IntegerFilter's output makes the pin invalid. The length must then
        // match the generator's digit count exactly, so 42913 fails for 6 digits.
        if (!pin.Equals(Utilities.IntegerFilter(pin))) {
            ApplyResponse(HttpStatusCode.BadRequest, "One time pin number contains some invalid characters. Expecting only numbers."); return true;
        }
        if (pin.Length != OTPNAddRequest.OTPN_DIGIT_LENGTH) {
            ApplyResponse(HttpStatusCode.BadRequest, string.Format("One time pin number length out of bounds. Expecting {0} digits.", OTPNAddRequest.OTPN_DIGIT_LENGTH)); return true;
        }
        return false;
    }
    #endregion

    #region Verify
    /// <summary>
    /// Returns false only when the query throws. A missing pin still returns true with found set to
    /// false, so callers must read both. A result that does not parse as a boolean counts as not
    /// found.
    /// </summary>
    public bool Verify(IDbConnection dataView, OTPNVerifyResponse response)
    {
        IDbCommand cmd = dataView.CreateCommand(); cmd.CommandType = CommandType.StoredProcedure; cmd.CommandText = "PROC_Does_One_Time_Pin_Exist";
        bool bFound = false;
        bool bHaveException = false;
        
        Utilities.AttachParam(cmd, "@OTPNId", id, DbType.Int32);
        Utilities.AttachParam(cmd, "@Pin", pin, DbType.String);
        try
        {
            bool.TryParse(string.Format("{0}", cmd.ExecuteScalar()), out bFound);
            response.found = bFound;
        }
        catch (Exception ex) { 
            bHaveException = true;
            ApplyResponse(HttpStatusCode.InternalServerError, "Unable to acquire one time pin. " + ex.Message);
            PostEntry("SYSTEM:ERROR", string.Format("Unable to acquire one time pin: {0}", ex.Message));
        }
        finally { if (cmd != null ) { cmd.Dispose(); cmd = null; }  }
        if (bHaveException) { return false; }
        return true;
    }
    private void ApplyResponse(HttpStatusCode statusCode, string message)
    {
        if (OnHttpResponse == null) { return; }
        OnHttpResponse(statusCode, message);
    }
    #endregion
    #region Internal Methods
    private void PostEntry(string action, string message)
    {
        if (OnPostEntry == null) { return; }
        OnPostEntry(action, message);
    }
    #endregion
}
}
