/*
 * Closes a user's registered push device by calling a stored procedure and reports the outcome
 * only through error and OnHttpResponse. Checks run in a fixed order: an unavailable connection
 * gives 500, then a zero user id or an empty token gives 400. The procedure's scalar result is
 * read as a flag saying the device was already closed, which turns into 409.
 */
using System;
using System.Data;
using Zalneza.Common.Utils;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Serialization;
using System.Net;

namespace Zalneza.TextmaxxPro.Api
{
  [DataContract (Name = "tokenDiscardResponse", Namespace = "https://api.sms-host.example/sms/")]
  public class TokenDiscardResponse
  {
    public event PostEntry OnPostEntry;
    public event ApplyHttpResponse OnHttpResponse;

    #region Members
    [XmlElement(ElementName = "error")]
    [DataMember(Name = "error")]
    public string                           error = string.Empty;
    #endregion

    public void Discard(IDbConnection dataView, uint userId, string deviceToken)
    {
      #region Parameter Validation
      if(dataView == null || dataView.State != ConnectionState.Open)
      {
        error = "Data resource not available.";
        ApplyResponse(HttpStatusCode.InternalServerError, error);
        return;
      }
      if(userId <= 0)
      {
        error = "User identity missing or invalid.";
        ApplyResponse(HttpStatusCode.BadRequest, error);
        return;
      }
      if(string.IsNullOrEmpty(deviceToken))
      {
        error = "Device token missing or invalid.";
        ApplyResponse(HttpStatusCode.BadRequest, error);
        return;
      }
      #endregion

      bool existing = false;

      #region Compose Query
      IDbCommand cmd = dataView.CreateCommand();
      cmd.CommandType = CommandType.StoredProcedure;
      cmd.CommandText = "PROC_Close_user_Device";
      cmd.AttachParam("UserId", userId, DbType.UInt32);
      cmd.AttachParam("Token", deviceToken, DbType.String);
      #endregion
      #region Execute Query
      try
      {
        // The scalar is formatted to text and parsed with bool.TryParse, so only a
        // case-insensitive "true" sets existing; "1", an empty result or DBNull leave it false.
        bool.TryParse(string.Format("{0}", cmd.ExecuteScalar()), out existing);
      }
      catch(Exception e)
      {
        // Execution continues after this branch, but existing is still false, so no second
        // response follows the 500.
        error = "Unable to close user device.";
        ApplyResponse(HttpStatusCode.InternalServerError, error);
        PostEntry("SYSTEM:ERROR", string.Format("{0}: {1}", error, e.Message));
      }
      finally
      {
        if(cmd != null)
        {
          cmd.Dispose();
          cmd = null;
        }
      }
      #endregion

      // When the device was open and is closed normally, nothing is reported and error stays
      // empty.
      if(existing)
      {
        error = "Device was already closed.";
        ApplyResponse(HttpStatusCode.Conflict, error);
        return;
      }
    }

    #region Events
    private void PostEntry(string action, string message)
    {
      if(OnPostEntry == null)
      {
        return;
      }
      OnPostEntry(action, message);
    }

    private void ApplyResponse(System.Net.HttpStatusCode statusCode, string message)
    {
      if(OnHttpResponse == null)
      {
        return;
      }
      OnHttpResponse(statusCode, message);
    }
    #endregion
  }
}
