/*
 * Marks an uploaded cell queue complete for a client and then e-mails an upload statistics report.
 * The constructor keeps the connection, the queue id and the e-mail template folder from the
 * templates.path.email setting. Mark must succeed before Notify does anything. Notify copies the
 * request's counts and times and loads the client, file, opt-in and notify details for the queue.
 * It renders ToXML's report through an XSLT template and queues the result to the notify address.
 * A queuing failure only posts a warning.
 */
using System;
using System.Xml.Serialization;
using System.IO;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Net;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Text;
using System.Xml;

using Utilities = Zalneza.Common.Utils.Utilities;
using MessageQueueAdapter = Zalneza.Common.WebAppFramework.Mail.MessageQueueAdapter;
using IQueueMessages = Zalneza.Common.WebAppFramework.Mail.IQueueMessages;
using System.Configuration;

namespace Zalneza.TextmaxxPro.Api {
  [DataContract(Name = "markUploadCompleteResponse", Namespace = "https://api.smsplatform.example/sms/")]
  public class MarkUploadCompleteResponse {
    /// <summary>
    /// One connection is shared by every command here and by the message queue adapter.
    /// </summary>
    private IDbConnection dataView = null;
    private string queueId = null;
    /// <summary>
    /// Set only by Mark, and it gates Notify.
    /// </summary>
    private bool marked = false;

    private uint clientId = 0;
    private string clientName;
    /// <summary>
    /// Whole hours added to both times in ToXML.
    /// </summary>
    private int timeZoneOffset = 0;
    private string fileName;
    /// <summary>
    /// Holds the request's cells value, reported as queued cells.
    /// </summary>
    private uint queuedCells = 0;
    private uint found = 0;
    private string optIn;
    /// <summary>
    /// False unless the metadata returns text that parses as true.
    /// </summary>
    private bool optInConsent = false;
    private uint dispatched = 0;
    private DateTime started;
    private DateTime completed;

    /// <summary>
    /// The recipient address from the metadata. When it is null or empty, no message is queued.
    /// </summary>
    private string notify;

    /// <summary>
    /// Created per Notify call and then disposed and cleared in its finally block.
    /// </summary>
    private IQueueMessages aMessageQueue = null;

    /// <summary>
    /// Joined directly to the template file name, so the configured folder must end with a
    /// directory separator. A missing setting makes Directory.Exists return false, and Notify
    /// stops.
    /// </summary>
    private string templatePath = string.Empty;

    [XmlElement(ElementName = "error")]
    [DataMember(Name = "error")]
    public string error = String.Empty;

    public event PostEntry OnPostEntry = null;
    public event ApplyHttpResponse OnHttpResponse = null;

    public MarkUploadCompleteResponse(IDbConnection dataView, string queueId) {
      this.dataView = dataView;
      this.queueId = queueId;
      this.templatePath = ConfigurationManager.AppSettings["templates.path.email"];
    }

    /// <summary>
    /// added is expected to come from MarkUploadCompleteRequest.Added, so that request must have
    /// passed IsNotValid first. Returns true only when the scalar result parses as true. An
    /// exception leaves marked false.
    /// </summary>
    public bool Mark(uint clientId, uint added, uint dispatched) {
      this.clientId = clientId;

      IDbCommand command = dataView.CreateCommand();
      command.CommandType = CommandType.StoredProcedure;
      command.CommandText = "PROC_Mark_Cell_Queue_Complete";
      Utilities.AttachParam(command, "ClientId", this.clientId, DbType.UInt32);
      Utilities.AttachParam(command, "QueueId", this.queueId, DbType.String);
      Utilities.AttachParam(command, "Added", added, DbType.UInt32);
      Utilities.AttachParam(command, "Dispatched", dispatched, DbType.UInt32);

      try {
        bool.TryParse(string.Format("{0}", command.ExecuteScalar()), out this.marked);

      } catch (Exception exception) {
        this.error = "Unable to mark upload as processing.";
        this.ApplyResponse(HttpStatusCode.InternalServerError, this.error);
        this.PostEntry("SYSTEM:ERROR", string.Format("{0}: {1}", this.error, exception.Message));
        return false;

      } finally {
        if (command != null) { command.Dispose(); command = null; }
      }

      // A false or unparsable result is treated as already completed and answered with 409.
      if (!this.marked) {
        this.error = "Upload was already marked as completed.";
        this.ApplyResponse(HttpStatusCode.Conflict, this.error);
        return false;
      }

      return true;
    }

    /// <summary>
    /// Returns silently when the upload was not marked, the template folder is missing, or no
    /// notify address exists. In those cases error is unchanged and no HTTP response is made.
    /// </summary>
    public void Notify(MarkUploadCompleteRequest request) {
      if (!this.marked) { return; }
      if (!Directory.Exists(this.templatePath)) { return; }

      // Parsed without checks, so a failed parse leaves 0 or DateTime.MinValue in the report.
      uint.TryParse(request.cells, out this.queuedCells);
      uint.TryParse(request.found, out this.found);
      uint.TryParse(request.dispatched, out this.dispatched);
      DateTime.TryParse(request.started, out this.started);
      DateTime.TryParse(request.completed, out this.completed);

      this.AcquireUploadMetaData();
      if (String.IsNullOrEmpty(this.notify)) { return; }

      if (this.aMessageQueue == null) {
        this.aMessageQueue = new MessageQueueAdapter(this.dataView);
      }
      UploadNotifcationTransformer xslt = null;
      try {
        // Building the transformer inside the try block means a template that fails to load is
        // only logged, in the same way as a failure to queue.
        xslt = new UploadNotifcationTransformer(string.Format("{0}transform.upload.statistics.xsl", this.templatePath));
        // Passes this method's name, the mail subject and the transformed report to the queue.
        this.aMessageQueue.Initialize("MarkUploadCompleteResponse::Notify", "Textmaxx - Upload processed", xslt.Transform(this.ToXML()));
        this.aMessageQueue.AddRecipient(this.notify);

        this.aMessageQueue.Enqueue();
      
      } catch (Exception exception) {
        this.error = "Unable to queue upload notification message.";
        this.PostEntry("SYSTEM:WARNING", string.Format("{1}: {0}", exception.Message, this.error));
      
      } finally {
        // The adapter is disposed even when the transformer could not be built.
        if (xslt != null) { xslt.Dispose(); }
        this.aMessageQueue.Dispose();
        this.aMessageQueue = null;
      }
    }

    private void AcquireUploadMetaData() {
      // An empty queue id skips the lookup, leaving notify null so Notify sends nothing.
      if (String.IsNullOrEmpty(this.queueId)) { return; }

      IDbCommand command = dataView.CreateCommand();
      command.CommandType = CommandType.StoredProcedure;
      command.CommandText = "PROC_Acquire_Cell_Queue_Meta_Data";

      IDataReader reader = null;
      Utilities.AttachParam(command, "QueueId", this.queueId, DbType.String);

      try {
        reader = command.ExecuteReader();
        // Reads only the first row. Unparsable consent or offset text leaves false or 0.
        if (reader != null && reader.Read()) {
          this.clientName = string.Format("{0}", reader["client_name"]);
          this.notify = string.Format("{0}", reader["notify"]);
          this.fileName = string.Format("{0}", reader["file"]);
          this.optIn = string.Format("{0}", reader["opt_in"]);
          bool.TryParse(string.Format("{0}", reader["opt_in_consent"]), out this.optInConsent);
          int.TryParse(string.Format("{0}", reader["time_zone_offset"]), out this.timeZoneOffset);
        }

      } catch (Exception exception) {
        this.error = "Unable to acquire upload meta data.";
        this.ApplyResponse(HttpStatusCode.InternalServerError, this.error);
        this.PostEntry("SYSTEM:ERROR", string.Format("{0}: {1}", this.error, exception.Message));

      } finally {
        if (command != null) { command.Dispose(); command = null; }
        if (reader != null) { reader.Close(); reader.Dispose(); reader = null; }
      }
    }

    /// <summary>
    /// Builds a report element holding a statistics element, followed by empty warnings and errors
    /// elements. Times use the offset and show the abbreviated day and month with a 12-hour clock
    /// and AM/PM. Counts get thousands separators, so 12500 becomes "12,500".
    /// </summary>
    public XmlDocument ToXML() {
      StringBuilder builder = new StringBuilder();
      XmlWriter writer = XmlWriter.Create(builder);
      writer.WriteProcessingInstruction("xml", "version=\"1.0\" encoding=\"utf-8\"");
      writer.WriteStartElement("report");
      writer.WriteStartElement("statistics");
      writer.WriteElementString("client", this.clientName);
      writer.WriteElementString("file", this.fileName);
      writer.WriteElementString("started", string.Format("{0:ddd MMM dd, yyyy hh:mm:sstt}", this.started.AddHours(this.timeZoneOffset)));
      writer.WriteElementString("cells", string.Format("{0:###,##0}", this.queuedCells));
      writer.WriteElementString("found", string.Format("{0:###,##0}", this.found));
      writer.WriteElementString("opt-in", this.optIn);
      // Writes "True" or "False" with a capital letter, unlike the lowercase form used by the push
      // response.
      writer.WriteElementString("opt-in-consent", this.optInConsent.ToString());
      writer.WriteElementString("dispatched", string.Format("{0:###,##0}", this.dispatched));
      writer.WriteElementString("completed", string.Format("{0:ddd MMM dd, yyyy hh:mm:sstt}", this.completed.AddHours(this.timeZoneOffset)));
      writer.WriteEndElement();
      writer.WriteStartElement("warnings");
      writer.WriteEndElement();
      writer.WriteStartElement("errors");
      writer.WriteEndElement();
      writer.WriteEndElement();
      // If flushing or parsing throws, the exception is swallowed and an empty document is
      // returned.
      XmlDocument document = new XmlDocument();
      try {
        writer.Flush();
        document.LoadXml(builder.ToString());
      } catch (Exception) {
      } finally {
        writer.Close();
      }

      return document;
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
