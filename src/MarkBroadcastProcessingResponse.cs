/*
 * Flags a broadcast as processing through a stored procedure and reports conflicts or failures
 * through the two events. Mark records the outcome in the public error field, which is serialized
 * as the response body. error stays empty when the broadcast was not already processing.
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
	[DataContract(Name = "markBroadcastProcessingResponse", Namespace = "https://api.smsplatform.example/sms/")]
	public class MarkBroadcastProcessingResponse {
		[XmlElement(ElementName = "error")]
		[DataMember(Name = "error")]
		public string error = string.Empty;

		public event PostEntry OnPostEntry = null;
		public event ApplyHttpResponse OnHttpResponse = null;

    /// <summary>
    /// Reads the is_already_processing column from every row returned, and the last row wins.
    /// bool.TryParse only accepts "True" or "False" in any letter case. Any other text, including
    /// the empty string produced by DBNull, leaves processed false.
    /// </summary>
    public void Mark(IDbConnection dataView, string broadcastId) {
      IDbCommand command = dataView.CreateCommand();
      command.CommandType = CommandType.StoredProcedure;
      command.CommandText = "PROC_Mark_Broadcast_Processing";

      IDataReader reader = null;
      bool processed = false;
      Utilities.AttachParam(command, "BroadcastId", broadcastId, DbType.UInt64);
      
      try {
        reader = command.ExecuteReader();
        while (reader != null && reader.Read()) {
          bool.TryParse(string.Format("{0}", reader["is_already_processing"]), out processed);
        }
      
      } catch (Exception exception) {
        this.error = "Unable to mark broadcast as processing.";
        this.ApplyResponse(HttpStatusCode.InternalServerError, this.error);
        this.PostEntry("SYSTEM:ERROR", string.Format("{0}: {1}", this.error, exception.Message));
      
      } finally {
        // The reader is closed before its command is disposed.
        if (reader != null) { reader.Close(); reader.Dispose(); reader = null; }
        if (command != null) { command.Dispose(); command = null; }
      }

      // Not already processing means success, and error stays empty.
      if (!processed) {
        return;
      }
      
      // A true flag means another caller got there first, so this request answers 409 Conflict.
      this.error = "Broadcast is already marked for processing.";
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
