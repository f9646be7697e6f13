/*
 * Turns one row of a pending-upload query into a serializable record whose fields carry both XML
 * and data-contract element names. Assemble copies each column into a string field. IsNotValid
 * treats an empty queueId as the sign that the row was unusable, and callers use it to decide
 * whether to keep the record. Warnings raised while copying go out through OnPostEntry, so
 * handlers must be attached before Assemble runs for them to be seen.
 */
using System;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Serialization;
using System.Data;
using Zalneza.Common.Utils;

namespace Zalneza.TextmaxxPro.Api
{
  [DataContract (Name = "upload", Namespace = "https://api.sms-host.example/sms/")]
  [Serializable]
  public class PendingUpload
  {
    /// <summary>
    /// Both events are raised only through the private helpers below, which skip the call when
    /// nothing is subscribed.
    /// </summary>
    public event PostEntry                  OnPostEntry;
    public event ApplyHttpResponse          OnHttpResponse;

    [XmlElement(ElementName = "queue_id")]
    [DataMember(Name = "queue_id")]
    public string                           queueId;

    [XmlElement(ElementName = "client_id")]
    [DataMember(Name = "client_id")]
    public string                           clientId;

    [XmlElement(ElementName = "client")]
    [DataMember(Name = "client")]
    public string                           clientName;

    [XmlElement(ElementName = "user_id")]
    [DataMember(Name = "user_id")]
    public string                           userId;

    [XmlElement(ElementName = "user")]
    [DataMember(Name = "user")]
    public string                           userName;

    [XmlElement(ElementName = "did")]
    [DataMember(Name = "did")]
    public string                           fromNumber;

    [XmlElement(ElementName = "opt_in_method")]
    [DataMember(Name = "opt_in_method")]
    public string                           optIn;

    [XmlElement(ElementName = "dispatch")]
    [DataMember(Name = "dispatch")]
    public string                           optAccept;

    [XmlElement(ElementName = "consent")]
    [DataMember(Name = "consent")]
    public string                           optInConsent;

    [XmlElement(ElementName = "remove_tags")]
    [DataMember(Name = "remove_tags")]
    public string                           removeTags;

    [XmlElement(ElementName = "file")]
    [DataMember(Name = "file")]
    public string                           fileName;

    [XmlElement(ElementName = "legacy")]
    [DataMember(Name = "legacy")]
    public string                           isLegacyApi;

    [XmlElement(ElementName = "notify")]
    [DataMember(Name = "notify")]
    public string                           notify;

    [XmlElement(ElementName = "time_zone_offset")]
    [DataMember(Name = "time_zone_offset")]
    public string                           timeZoneOffset;

    /// <summary>
    /// Copies one reader row that is already positioned; the caller owns the reader and must have
    /// called Read first. A null reader or one with no fields leaves every field untouched, so
    /// queueId stays null and IsNotValid returns true.
    /// </summary>
    public void Assemble(IDataReader aReader)
    {
      if(aReader == null || aReader.FieldCount <= 0)
      {
        return;
      }
      try
      {
        // Formatting through {0} turns a DBNull column into an empty string rather than null, so a
        // row whose queue_id is null also counts as invalid. Several column names differ from the
        // serialized names: for example, opt_accept is written as dispatch and offset as
        // time_zone_offset.
        queueId           = string.Format("{0}", aReader["queue_id"]);
        clientId          = string.Format("{0}", aReader["client_id"]);
        clientName        = string.Format("{0}", aReader["client_name"]);
        userId            = string.Format("{0}", aReader["user_id"]);
        userName          = string.Format("{0}", aReader["user_name"]);
        fromNumber        = string.Format("{0}", aReader["did"]);
        optIn             = string.Format("{0}", aReader["opt_in"]);
        optAccept         = string.Format("{0}", aReader["opt_accept"]);
        optInConsent      = string.Format("{0}", aReader["opt_in_consent"]);
        removeTags        = string.Format("{0}", aReader["remove_tags"]);
        fileName          = string.Format("{0}", aReader["file"]);
        isLegacyApi       = string.Format("{0}", aReader["legacy_api"]);
        notify            = string.Format("{0}", aReader["notify"]);
        timeZoneOffset    = string.Format("{0}", aReader["offset"]);
      }
      catch(Exception e)
      {
        PostEntry("SYSTEM:WARNING", string.Format("Unable to assemble pending upload: {0}", e.Message));
        // Clearing queueId marks the whole record invalid, even though fields copied before the
        // failing column keep their values.
        queueId = null;
      }
    }

    public bool IsNotValid()
    {
      return(string.IsNullOrEmpty(queueId));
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
