/*
 * Loads pending uploads from a stored procedure into a serializable list, optionally capped by a
 * count that the caller passes as text. Assemble checks the connection, validates the cap, then
 * builds one PendingUpload per row and wires that row's events to its own helpers, so row-level
 * warnings reach whoever subscribed to this response. Rows that fail IsNotValid are dropped, and
 * any failure sets error and reports HTTP 500 through OnHttpResponse.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Serialization;
using System.Net;
using Zalneza.Common.Utils;

namespace Zalneza.TextmaxxPro.Api
{
  [DataContract (Name = "pendingUploadsResponse", Namespace = "https://api.sms-host.example/sms/")]
  public class PendingUploadsResponse
  {
    public event PostEntry                  OnPostEntry;
    public event ApplyHttpResponse          OnHttpResponse;

    #region Members
    [XmlElement(ElementName = "uploads")]
    [DataMember(Name = "uploads")]
    public List<PendingUpload>              uploads;

    [XmlElement(ElementName = "error")]
    [DataMember(Name = "error")]
    public string                           error = string.Empty;
    #endregion

    public PendingUploadsResponse() : base()
    {
      uploads = new List<PendingUpload>();
    }

    /// <summary>
    /// Returns false on a closed connection or a query failure; rows added before a mid-read
    /// exception stay in uploads.
    /// </summary>
    public bool Assemble(IDbConnection dataView, string count)
    {
      if(dataView == null || dataView.State != ConnectionState.Open)
      {
        error = "Data resource not available.";
        ApplyResponse(HttpStatusCode.InternalServerError, error);
        return(false);
      }
      string validCount = ValidateMaxResults(count);
      IDbCommand cmd = null;
      IDataReader dr = null;

      #region Compose Query
      cmd = dataView.CreateCommand();
      cmd.CommandType = CommandType.StoredProcedure;
      cmd.CommandText = "PROC_Acquire_Pending_Cell_Meta";
      if(!string.IsNullOrEmpty(validCount))
      {
        // With no valid cap the MaxResults parameter is left out entirely instead of being sent as
        // zero.
        cmd.AttachParam("MaxResults", validCount, DbType.UInt16);
      }
      #endregion
      #region Execute Query
      try
      {
        dr = cmd.ExecuteReader();
        while(dr != null && dr.Read())
        {
          PendingUpload upload = new PendingUpload();
          upload.OnHttpResponse += ApplyResponse;
          upload.OnPostEntry += PostEntry;
          upload.Assemble(dr);
          if(!upload.IsNotValid())
          {
            uploads.Add(upload);
          }
        }
      }
      catch(Exception e)
      {
        error = "Unable to acquire pending uploads.";
        ApplyResponse(HttpStatusCode.InternalServerError, error);
        PostEntry("SYSTEM:ERROR", string.Format("{0}: {1}", error, e.Message));
        return(false);
      }
      finally
      {
        // The reader is closed before its command is disposed, and this also runs on the early
        // return from the catch.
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

      return(true);
    }

    #region HELPER METHODS
    /// <summary>
    /// Returns the caller's own text, not the parsed number, and only when it parses as a ushort
    /// above zero: "25" gives "25", while "0", "-3", "70000" and "abc" all give null.
    /// </summary>
    private string ValidateMaxResults(string count)
    {
      if(string.IsNullOrEmpty(count))
      {
        return(null);
      }
      ushort number = 0;
      if(!ushort.TryParse(count, out number))
      {
        return(null);
      }
      if(number <= 0)
      {
        return(null);
      }
      return(count);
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
