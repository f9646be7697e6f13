/*
 * Marks a broadcast complete and then e-mails a statistics report about it. The constructor keeps
 * the connection, the numeric broadcast id and the e-mail template folder from the
 * templates.path.email setting. Mark must run before Notify, because Notify does nothing unless
 * Mark recorded success. Notify copies the request's counts and times, then loads the client,
 * user, message, number, notify address and tags from the database. It renders ToXML's report
 * through an XSLT template and queues the result to the notify address. A failure to queue is
 * logged only as a warning.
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
using System.Collections.Generic;
using System.Xml;

using Utilities = Zalneza.Common.Utils.Utilities;
using MessageQueueAdapter = Zalneza.Common.WebAppFramework.Mail.MessageQueueAdapter;
using IQueueMessages = Zalneza.Common.WebAppFramework.Mail.IQueueMessages;
using System.Configuration;

namespace Zalneza.TextmaxxPro.Api {
  [DataContract(Name = "markBroadcastCompleteResponse", Namespace = "https://api.smsplatform.example/sms/")]
  public class MarkBroadcastCompleteResponse {
    /// <summary>
    /// One connection is shared by every command here and by the message queue adapter.
    /// </summary>
    private IDbConnection dataView = null;
    /// <summary>
    /// Stays 0 when the constructor's text does not parse. A zero id makes the metadata and tag
    /// lookups skip the database.
    /// </summary>
    private ulong broadcastId = 0;
    /// <summary>
    /// Set only by Mark, and it gates Notify.
    /// </summary>
    private bool marked = false;

    private string clientName;
    private string userName;
    private string message;
    private string fromNumber;
    private List<string> tags = null;
    /// <summary>
    /// Hours added to both times in ToXML. For example, -5 turns 14:00 into 09:00.
    /// </summary>
    private int timeZoneOffset = 0;

    private uint availableCells = 0;
    private uint sent = 0;
    private DateTime started;
    private DateTime completed;

    /// <summary>
    /// The recipient address from the metadata. When it is null or empty, Notify sends nothing.
    /// </summary>
    private string notify;

    /// <summary>
    /// Created in Notify and then disposed and cleared in its finally block, so each Notify call
    /// builds its own adapter.
    /// </summary>
    private IQueueMessages aMessageQueue = null;

    /// <summary>
    /// Joined directly to the template file name, so the configured folder must end with a
    /// directory separator. A missing setting gives null, Directory.Exists returns false, and
    /// Notify stops.
    /// </summary>
    private string templatePath = string.Empty;

    [XmlElement(ElementName = "error")]
    [DataMember(Name = "error")]
    public string error = String.Empty;

    public event PostEntry OnPostEntry = null;
    public event ApplyHttpResponse OnHttpResponse = null;

    public MarkBroadcastCompleteResponse(IDbConnection dataView, string broadcastId) {
      this.dataView = dataView;
      ulong.TryParse(broadcastId, out this.broadcastId);
      this.templatePath = ConfigurationManager.AppSettings["templates.path.email"];
    }

    /// <summary>
    /// Passes the numeric id and the sent text to the procedure. Returns true only when the scalar
    /// result parses as true. An exception returns before TryParse runs, so marked stays false.
    /// </summary>
    public bool Mark(string sent) {
      IDbCommand command = dataView.CreateCommand();
      command.CommandType = CommandType.StoredProcedure;
      command.CommandText = "PROC_Mark_Broadcast_Complete";
      Utilities.AttachParam(command, "BroadcastId", this.broadcastId, DbType.UInt64);
      Utilities.AttachParam(command, "Sent", sent, DbType.UInt32);

      try {
        bool.TryParse(string.Format("{0}", command.ExecuteScalar()), out this.marked);

      } catch (Exception exception) {
        this.error = "Unable to mark broadcast as processing.";
        this.ApplyResponse(HttpStatusCode.InternalServerError, this.error);
        this.PostEntry("SYSTEM:ERROR", string.Format("{0}: {1}", this.error, exception.Message));
        return false;

      } finally {
        if (command != null) { command.Dispose(); command = null; }
      }

      // A false or unparsable result is treated as already completed and answered with 409.
      if (!this.marked) {
        this.error = "Broadcast was already marked as completed.";
        this.ApplyResponse(HttpStatusCode.Conflict, this.error);
        return false;
      }

      return true;
    }

    /// <summary>
    /// Leaves error unchanged and makes no HTTP response when it stops early. Its steps run in
    /// order: guards, copying the request values, metadata, tags, then building and queuing the
    /// message.
    /// </summary>
    public void Notify(MarkBroadcastCompleteRequest request) {
      if (!this.marked) { return; }
      if (!Directory.Exists(this.templatePath)) { return; }

      // These values are parsed without checks. A failed parse leaves 0 or DateTime.MinValue in
      // the report.
      uint.TryParse(request.cells, out this.availableCells);
      uint.TryParse(request.sent, out this.sent);
      DateTime.TryParse(request.started, out this.started);
      DateTime.TryParse(request.completed, out this.completed);

      // Loads notify along with the other fields. A failed lookup or an empty result leaves notify
      // null, and the next line then ends Notify.
      this.AcquireBroadcastMetaData();
      if (String.IsNullOrEmpty(this.notify)) { return; }

      this.AcquireBroadcastTags();

      if (this.aMessageQueue == null) {
        this.aMessageQueue = new MessageQueueAdapter(this.dataView);
      }
      // The transformer is created inside the try, so a template that fails to load is only
      // logged, like a failure to queue.
      BroadcastNotifcationTransformer xslt = null;
      try {
        xslt = new BroadcastNotifcationTransformer(string.Format("{0}transform.broadcast.statistics.xsl", this.templatePath));
        this.aMessageQueue.Initialize("MarkBroadcastCompleteResponse::Notify", "Textmaxx - Broadcast processed", xslt.Transform(this.ToXML()));
        this.aMessageQueue.AddRecipient(this.notify);

        this.aMessageQueue.Enqueue();
      
      } catch (Exception exception) {
        this.error = "Unable to queue broadcast notification message.";
        this.PostEntry("SYSTEM:WARNING", string.Format("{1}: {0}", exception.Message, this.error));
      
      } finally {
        // The adapter is disposed even when building the transformer failed.
        if (xslt != null) { xslt.Dispose(); }
        this.aMessageQueue.Dispose();
        this.aMessageQueue = null;
      }
    }

    /// <summary>
    /// Reads only the first row. time_zone_offset must be whole hours, and unparsable text leaves
    /// the offset at 0.
    /// </summary>
    private void AcquireBroadcastMetaData() {
      // For a ulong this test only matches an id of 0.
      if (this.broadcastId <= 0) { return; }

      IDbCommand command = dataView.CreateCommand();
      command.CommandType = CommandType.StoredProcedure;
      command.CommandText = "PROC_Acquire_Cell_Broadcast_Meta_Data";

      IDataReader reader = null;
      Utilities.AttachParam(command, "BroadcastId", this.broadcastId, DbType.UInt64);

      try {
        reader = command.ExecuteReader();
        if (reader != null && reader.Read()) {
          this.clientName = string.Format("{0}", reader["client_name"]);
          this.userName = string.Format("{0}", reader["user"]);
          this.message = string.Format("{0}", reader["message"]);
          this.fromNumber = string.Format("{0}", reader["did"]);

          this.notify = string.Format("{0}", reader["notify"]);
          int.TryParse(string.Format("{0}", reader["time_zone_offset"]), out this.timeZoneOffset);
        }
      
      } catch (Exception exception) {
        this.error = "Unable to acquire broadcast meta data.";
        this.ApplyResponse(HttpStatusCode.InternalServerError, this.error);
        this.PostEntry("SYSTEM:ERROR", string.Format("{0}: {1}", this.error, exception.Message));
      
      } finally {
        if (command != null) { command.Dispose(); command = null; }
        if (reader != null) { reader.Close(); reader.Dispose(); reader = null; }
      }
    }

    private void AcquireBroadcastTags() {
      // The list is created before the id check, so ToXML always finds a list, and a zero id
      // yields an empty tags element.
      this.tags = new List<string>();
      if (this.broadcastId <= 0) { return; }

      IDbCommand command = dataView.CreateCommand();
      command.CommandType = CommandType.StoredProcedure;
      command.CommandText = "PROC_Acquire_Broadcast_Tags";

      IDataReader reader = null;
      Utilities.AttachParam(command, "BroadcastId", this.broadcastId, DbType.UInt64);

      try {
        reader = command.ExecuteReader();
        // Every returned row adds one tag, in the order the procedure returns them.
        while (reader != null && reader.Read()) {
          tags.Add(string.Format("{0}", reader["tag"]));
        }

      } catch (Exception exception) {
        this.error = "Unable to acquire broadcast tags.";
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
    /// and AM/PM. Counts get thousands separators, so 1234567 becomes "1,234,567". tags must
    /// already be loaded, which Notify does before calling this.
    /// </summary>
    public XmlDocument ToXML() {
      StringBuilder builder = new StringBuilder();
      XmlWriter writer = XmlWriter.Create(builder);
      writer.WriteProcessingInstruction("xml", "version=\"1.0\" encoding=\"utf-8\"");
      writer.WriteStartElement("report");
      writer.WriteStartElement("statistics");
      writer.WriteElementString("client", this.clientName);
      writer.WriteElementString("started", string.Format("{0:ddd MMM dd, yyyy hh:mm:sstt}", this.started.AddHours(this.timeZoneOffset)));
      writer.WriteElementString("user", this.userName);
      writer.WriteElementString("message", this.message);

      writer.WriteElementString("tags", string.Join(", ",
        ((List<string>) this.tags).ToArray()));

      writer.WriteElementString("did", this.fromNumber);
      writer.WriteElementString("cells", string.Format("{0:###,##0}", this.availableCells));
      writer.WriteElementString("sent", string.Format("{0:###,##0}", this.sent));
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
