/*
 * Flags an uploaded cell queue as processing for one client through a stored procedure. Outcomes
 * are reported through the two events and the serialized error field. Mark leaves error empty when
 * the queue was not already processing, sets a 409 when it was, and sets a 500 when the call
 * fails.
 */
using System;
using System.Xml.Serialization;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Net;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Web;

using Utilities = Zalneza.Common.Utils.Utilities;
using Zalneza.Common.Database.MySQL;

namespace Zalneza.TextmaxxPro.Api {
	[DataContract(Name = "markUploadProcessingResponse", Namespace = "https://api.smsplatform.example/sms/")]
	public class MarkUploadProcessingResponse {
		[XmlElement(ElementName = "error")]
		[DataMember(Name = "error")]
		public string error = string.Empty;

		public event PostEntry OnPostEntry = null;
		public event ApplyHttpResponse OnHttpResponse = null;

    /// <summary>
    /// Sends queueId as a string parameter and clientId as a UInt32 parameter. The
    /// is_already_processing value from the last row returned decides the result. Only "True" or
    /// "False" text parses, and anything else counts as not processing.
    /// </summary>
    public void Mark(IDbConnection dataView, string queueId, uint clientId) {
      IDbCommand command = dataView.CreateCommand();
      command.CommandType = CommandType.StoredProcedure;
      command.CommandText = "PROC_Mark_Cell_Queue_Processing";

      IDataReader reader = null;
      bool processed = false;
      Utilities.AttachParam(command, "QueueId", queueId, DbType.String);
      Utilities.AttachParam(command, "ClientId", clientId, DbType.UInt32);
      
      try {
        reader = command.ExecuteReader();
        while (reader != null && reader.Read()) {
          bool.TryParse(string.Format("{0}", reader["is_already_processing"]), out processed);
        }
      
      } catch (Exception exception) {
        this.error = "Unable to mark upload as processing.";
        this.ApplyResponse(HttpStatusCode.InternalServerError, this.error);
        this.PostEntry("SYSTEM:ERROR", string.Format("{0}: {1}", this.error, exception.Message));
      
      } finally {
        // The reader is closed before its command is disposed.
        if (reader != null) { reader.Close(); reader.Dispose(); reader = null; }
        if (command != null) { command.Dispose(); command = null; }
      }

      if (!processed) {
        return;
      }
      
      // A true flag means the upload was already being processed, so this request answers 409
      // Conflict.
      this.error = "Upload is already marked for processing.";
      this.ApplyResponse(HttpStatusCode.Conflict, this.error);
    }

    private void PostEntry(string action, string message) {
      if (this.OnPostEntry == null) { return; }
      this.OnPostEntry(action, message);
    }

    private void ApplyResponse(HttpStatusCode statusCode, string message) {
      if (this.OnHttpResponse == null) { return; } this.OnHttpResponse(statusCode, message);
    }
  }
}
