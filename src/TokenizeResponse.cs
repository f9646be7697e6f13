/*
 * Logs a user in by name and password against a stored procedure and, on success, fills the reply
 * with the user id, client token, access token and a lowercase reset flag. Tokenize validates its
 * input, reads the first row and compares the stored gatekey with a hash of the supplied password.
 * On a match it registers the calling device through AppendDeviceToken. Outcomes are reported
 * through error and OnHttpResponse and log lines through OnPostEntry, while DeterminePushProvider
 * maps the user agent to the PushProviders name stored with the device.
 */
using System;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Serialization;
using System.Data;
using Zalneza.Common.Utils;
using System.Net;

using UAParser;

namespace Zalneza.TextmaxxPro.Api
{
  [DataContract (Name = "tokenizeResponse", Namespace = "https://api.sms-host.example/sms/")]
  public class TokenizeResponse
  {
    public event PostEntry                  OnPostEntry;
    public event ApplyHttpResponse          OnHttpResponse;

    #region Members
    [XmlElement(ElementName = "id")]
    [DataMember(Name = "id")]
    public string                           userId = string.Empty;

    [XmlElement(ElementName = "client")]
    [DataMember(Name = "client")]
    public string                           client = string.Empty;

    [XmlElement(ElementName = "token")]
    [DataMember(Name = "token")]
    public string                           token = string.Empty;

    /// <summary>
    /// Serialized as the lowercase text "false" by default, and set from the row only after a
    /// successful match.
    /// </summary>
    [XmlElement(ElementName = "reset")]
    [DataMember(Name = "reset")]
    public string                           passwordWasReset = System.Boolean.FalseString.ToLower();

    [XmlElement(ElementName = "error")]
    [DataMember(Name = "error")]
    public string                           error = string.Empty;
    #endregion

    public void Tokenize(IDbConnection dataView, uint clientId, string user, string pass, string userAgent, string deviceToken)
    {
      #region Parameter Validation
      if(dataView == null || dataView.State != ConnectionState.Open)
      {
        error = "Data resource not available.";
        ApplyResponse(HttpStatusCode.InternalServerError, error);
        return;
      }
      if(string.IsNullOrEmpty(user))
      {
        error = "User name is missing or invalid.";
        ApplyResponse(HttpStatusCode.BadRequest, error);
        return;
      }
      if(string.IsNullOrEmpty(pass))
      {
        error = "Password is missing or invalid.";
        ApplyResponse(HttpStatusCode.BadRequest, error);
        return;
      }
      #endregion

      bool found = false;

      #region Compose Query
      IDbCommand cmd = dataView.CreateCommand();
      cmd.CommandType = CommandType.StoredProcedure;
      cmd.CommandText = "PROC_Access_Attempt";
      cmd.AttachParam("AccessName", user, DbType.String);
      // A zero client id sends no ClientId parameter, so the lookup is by access name alone.
      if(clientId > 0)
      {
        cmd.AttachParam("ClientId", clientId, DbType.UInt32);
      }
      #endregion
      #region Execute Query
      IDataReader dr = null;
      uint uid = 0;
      bool passWasReset = false;
      try
      {
        dr = cmd.ExecuteReader();
        // Only the first row is read; any further rows are ignored.
        if(dr != null && dr.Read())
        {
          // clientId is overwritten with the row's client, so the hash below is salted with the
          // account's client rather than the one the caller passed; if the text does not parse,
          // TryParse leaves zero.
          uint.TryParse(dr["client_id"].ToString(), out clientId);
          client = string.Format("{0}", dr["client_token"]);
          // A user id that fails to parse becomes 0, which makes found false even when the hash
          // matches.
          uint.TryParse(string.Format("{0}", dr["user_id"]), out uid);
          token = string.Format("{0}", dr["token"]);
          bool.TryParse(dr["gatekey_was_reset"].ToString(), out passWasReset);
          string locked = dr["gatekey"].ToString();

          // The stored gatekey is the password's hash salted with the user's client.
          found = uid != 0 && locked.Equals(Utilities.GenerateHash(pass, clientId));
        }
      }
      catch(Exception e)
      {
        error = "Unable to acquire user token.";
        ApplyResponse(HttpStatusCode.InternalServerError, error);
        PostEntry("SYSTEM:ERROR", string.Format("{0}: {1}", error, e.Message));
        return;
      }
      finally
      {
        if(dr != null)
        {
          dr.Close();
          dr.Dispose();
          dr = null;
        }
        if(cmd != null)
        {
          cmd.Dispose();
          cmd = null;
        }
      }
      #endregion

      // A missing row and a wrong password give the same 404, so the reply does not show which one
      // happened.
      if(!found)
      {
        // A wrong password leaves nothing of the account in the reply.
        client = token = string.Empty;
        error = "Account not found.";
        ApplyResponse(HttpStatusCode.NotFound, error);
        PostEntry("USER:FAILED_LOGIN", string.Format("Failed tokenization attempt for user: {0}", user));
        return;
      }
      else
      {
        userId = uid.ToString();
        // Example: true becomes "True" and then "true", matching the lowercase default.
        passwordWasReset = passWasReset.ToString().ToLower();
        // We only bind the device if the user was found...
        AppendDeviceToken(dataView, uid, userAgent, deviceToken);
      }
    }

    #region HELPER METHODS
    /// <summary>
    /// Each missing input returns silently, so a login without a user agent or device token still
    /// succeeds without binding a device.
    /// </summary>
    private void AppendDeviceToken(IDbConnection dataView, uint id, string userAgent, string deviceToken)
    {
      if(dataView == null || dataView.State != ConnectionState.Open)
      {
        return;
      }
      if(id <= 0)
      {
        return;
      }
      if(string.IsNullOrEmpty(userAgent))
      {
        return;
      }
      if(string.IsNullOrEmpty(deviceToken))
      {
        return;
      }
      Parser parser = Parser.GetDefault();
      ClientInfo info = parser.Parse(userAgent);
      if(info == null)
      {
        // No device information, no worries...
        return;
      }

      string provider = DeterminePushProvider(userAgent, info);

      #region Compose Query
      IDbCommand cmd = dataView.CreateCommand();
      cmd.CommandType = CommandType.StoredProcedure;
      cmd.CommandText = "PROC_Open_user_Device";
      cmd.AttachParam("UserId", id, DbType.UInt32);
      cmd.AttachParam("Token", deviceToken, DbType.String);
      cmd.AttachParam("Provider", provider, DbType.String);
      cmd.AttachParam("Agent", userAgent, DbType.String);
      // OS and Device are stored as their formatted text, the same text that DeterminePushProvider
      // inspects.
      cmd.AttachParam("OS", string.Format("{0}", info.OS), DbType.String);
      cmd.AttachParam("Device", string.Format("{0}", info.Device), DbType.String);
      #endregion
      #region Execute Query
      try
      {
        cmd.ExecuteNonQuery();
      }
      catch(Exception e)
      {
        error = "Unable to open user device.";
        // The login has already succeeded, so this failure is reported as 202 with the error text
        // while userId and token stay set.
        ApplyResponse(HttpStatusCode.Accepted, error);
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
    }

    /// <summary>
    /// The whole user agent is first tried as an enum name, so a caller can send a value such as
    /// PP_GOOGLE directly. Otherwise the lowercased OS text decides by prefix: ios gives PP_APPLE,
    /// android gives PP_GOOGLE and windows gives PP_MICROSOFT. Only when none of these match is the
    /// device checked for a kindle prefix, giving PP_AMAZON; everything else is PP_OTHER.
    /// </summary>
    private string DeterminePushProvider(string userAgent, UAParser.ClientInfo agentInfo)
    {
      if(string.IsNullOrEmpty(userAgent))
      {
        return(PushProviders.PP_OTHER.ToString());
      }

      PushProviders value;
      if(Enum.TryParse<PushProviders>(userAgent, out value))
      {
        return(value.ToString());
      }

      // Let's inspect further into the user agent...
      string os = agentInfo.OS.ToString().ToLower();
      if(os.StartsWith("ios"))
      {
        return(PushProviders.PP_APPLE.ToString());
      }
      else if(os.StartsWith("android"))
      {
        return(PushProviders.PP_GOOGLE.ToString());
      }
      else if(os.StartsWith("windows"))
      {
        return(PushProviders.PP_MICROSOFT.ToString());
      }
      else
      {
        string dv = agentInfo.Device.ToString().ToLower();
        if(dv.StartsWith("kindle"))
        {
          return(PushProviders.PP_AMAZON.ToString());
        }
      }
      return(PushProviders.PP_OTHER.ToString());
    }
    #endregion

    #region Events
    private void PostEntry(string action, string message)
    {
      if(OnPostEntry == null)
      {
        return;
      }
      OnPostEntry(action, message);
    }

    private void ApplyResponse(HttpStatusCode statusCode, string message)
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
