/*
 * Handles a request to mark one push notification as delivered. The push id arrives through the
 * constructor rather than through serialization. IsNotValid checks the id. Mark then runs a stored
 * procedure and writes the outcome into the MarkPushNotificationDeliveredResponse it is given.
 * Mark returns true only when the procedure's scalar result parses as true. A database failure
 * yields a 500 and a false result yields a 409, both reported through OnHttpResponse.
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

namespace Zalneza.TextmaxxPro.Api {
	[XmlRoot(ElementName = "markPushNotificationDeliveredRequest", Namespace = "https://api.smsplatform.example/sms/")]
	[DataContract(Name = "markPushNotificationDeliveredRequest", Namespace = "https://api.smsplatform.example/sms/")]
	public class MarkPushNotificationDeliveredRequest {
    /// <summary>
    /// Raw push id text as given to the constructor. It carries no serialization attributes.
    /// </summary>
    private string pushId = null;

		public event PostEntry OnPostEntry = null;
		public event ApplyHttpResponse OnHttpResponse = null;

    public MarkPushNotificationDeliveredRequest(string pushId) {
      this.pushId = pushId;
    }

    /// <summary>
    /// Returns true when the id is unusable. For example, "" is missing, "abc" or "-5" fails to
    /// parse, "0" is out of bounds, and "42" passes.
    /// </summary>
    public bool IsNotValid() {
      if (string.IsNullOrEmpty(this.pushId)) {
        this.ApplyResponse(HttpStatusCode.BadRequest, "Push identity is missing or empty.");
        return true;
      }

      ulong pushIdN = 0;
      if (!ulong.TryParse(this.pushId, out pushIdN)) {
        this.ApplyResponse(HttpStatusCode.BadRequest, "Unable to parse push identity. Expecting an integer greater than zero.");
        return true;
      }

      // For a ulong this test only matches zero.
      if (pushIdN <= 0) {
        this.ApplyResponse(HttpStatusCode.BadRequest, "Push identity is out of bounds. Expecting an integer greater than zero.");
        return true;
      }

      return false;
    }

    /// <summary>
    /// response must not be null, because both outcome fields are written to it. ExecuteScalar
    /// returns the first column of the first row. A null result formats as "", which parses to
    /// false and leads to the 409 path.
    /// </summary>
    public bool Mark(IDbConnection dataView, MarkPushNotificationDeliveredResponse response) {
      IDbCommand command = dataView.CreateCommand();
      command.CommandType = CommandType.StoredProcedure;
      command.CommandText = "PROC_Mark_Push_Notification_Delivered";
      Utilities.AttachParam(command, "PushId", this.pushId, DbType.UInt64);

      bool notificationMarked = false;
      try {
        bool.TryParse(string.Format("{0}", command.ExecuteScalar()), out notificationMarked);

      } catch (Exception exception) {
        response.error = "Unable to mark push notification as delivered.";
        this.ApplyResponse(HttpStatusCode.InternalServerError, response.error);
        this.PostEntry("SYSTEM:ERROR", string.Format("{0}: {1}", response.error, exception.Message));
        // On an exception, response.marked keeps whatever value it had before, which is "false"
        // for a new response.
        return false;

      } finally {
        if (command != null) { command.Dispose(); command = null; }
      }

      // Stored as lowercase "true" or "false" to match the response field's default form.
      response.marked = notificationMarked.ToString().ToLower();

      if (!notificationMarked) {
        response.error = "Push notification was already marked or does not exist.";
        this.ApplyResponse(HttpStatusCode.Conflict, response.error);
        return false;
      }

      return true;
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
