/*
 * Turns one row of a pending push-notification query into a serializable record, copying each
 * column into a string field. A non-empty token is what makes the record usable: IsNotValid checks
 * only that field, and a failed copy clears it after posting a warning through OnPostEntry.
 */
using System;
using System.Data;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Serialization;
using Zalneza.Common.Utils;

namespace Zalneza.TextmaxxPro.Api
{
  [DataContract (Name = "notification", Namespace = "https://api.sms-host.example/sms/")]
  [Serializable]
  public class PushNotification
  {
    public event PostEntry                  OnPostEntry;
    public event ApplyHttpResponse          OnHttpResponse;

    [XmlElement(ElementName = "id")]
    [DataMember(Name = "id")]
    public string                           pushId;

    [XmlElement(ElementName = "provider")]
    [DataMember(Name = "provider")]
    public string                           provider;

    [XmlElement(ElementName = "token")]
    [DataMember(Name = "token")]
    public string                           token;

    [XmlElement(ElementName = "alert")]
    [DataMember(Name = "alert")]
    public string                           alert;

    [XmlElement(ElementName = "sender")]
    [DataMember(Name = "sender")]
    public string                           cell;

    [XmlElement(ElementName = "type")]
    [DataMember(Name = "type")]
    public string                           type;

    /// <summary>
    /// Expects a reader already positioned on a row; a null reader or one with no fields leaves
    /// token null, which IsNotValid reports as invalid.
    /// </summary>
    public void Assemble(IDataReader aReader)
    {
      if(aReader == null || aReader.FieldCount <= 0)
      {
        return;
      }
      try
      {
        // A DBNull column formats to an empty string, so a row with a null token is invalid too;
        // the sender column lands in the cell field.
        pushId = string.Format("{0}", aReader["push_id"]);
        provider = string.Format("{0}", aReader["provider"]);
        token = string.Format("{0}", aReader["token"]);
        alert = string.Format("{0}", aReader["alert"]);
        cell = string.Format("{0}", aReader["sender"]);
        type = string.Format("{0}", aReader["type"]);
      }
      catch(Exception e)
      {
        PostEntry("SYSTEM:WARNING", string.Format("Unable to assemble pending push notification: {0}", e.Message));
        // Only token is cleared; values copied before the failing column remain.
        token = null;
      }
    }

    public bool IsNotValid()
    {
      return(string.IsNullOrEmpty(token));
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
