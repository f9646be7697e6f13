/*
 * Validates an upload-completion body whose cells, found, dispatched, started and completed values
 * arrive as text. IsNotValid checks them in order, returns true at the first failure and sends one
 * 400 through OnHttpResponse if a handler is attached. As a side effect it stores the count of
 * newly added cells, which Added returns. IsNotValid must therefore run before Added.
 * MarkUploadCompleteResponse.Notify parses the raw strings again for its report.
 */
using System;
using System.Xml.Serialization;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Net;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Web;

using Utilities = Zalneza.Common.Utils.Utilities;
using MessageQueueAdapter = Zalneza.Common.WebAppFramework.Mail.MessageQueueAdapter;
using IQueueMessages = Zalneza.Common.WebAppFramework.Mail.IQueueMessages;
using System.Xml;

namespace Zalneza.TextmaxxPro.Api {
	[XmlRoot(ElementName = "markUploadCompleteRequest", Namespace = "https://api.smsplatform.example/sms/")]
	[DataContract(Name = "markUploadCompleteRequest", Namespace = "https://api.smsplatform.example/sms/")]
	public class MarkUploadCompleteRequest {
		/// <summary>
		/// Text of the queued-cell count. It must parse as uint.
		/// </summary>
		[XmlElement(ElementName = "cells")]
		[DataMember(Name = "cells")]
		public string cells = null;

		/// <summary>
		/// Text of how many queued cells already existed. It must not exceed cells.
		/// </summary>
		[XmlElement(ElementName = "found")]
		[DataMember(Name = "found")]
		public string found = null;

		/// <summary>
		/// Text of the dispatched-message count. It is compared with cells, not with the added
		/// count.
		/// </summary>
		[XmlElement(ElementName = "dispatched")]
		[DataMember(Name = "dispatched")]
		public string dispatched = null;

		[XmlElement(ElementName = "started")]
		[DataMember(Name = "started")]
		public string started = null;

		[XmlElement(ElementName = "completed")]
		[DataMember(Name = "completed")]
		public string completed = null;

    /// <summary>
    /// Stays 0 until validation gets past the found check. Once set, it keeps its value even if a
    /// later check fails.
    /// </summary>
    private uint added = 0;

		public event PostEntry OnPostEntry = null;
		public event ApplyHttpResponse OnHttpResponse = null;

    public bool IsNotValid() {
      uint cellCount = 0;
      if (!uint.TryParse(this.cells, out cellCount)) {
        this.ApplyResponse(HttpStatusCode.BadRequest, "Unable to determine the number of available cells. Please check your submission.");
        return true;
      }

      uint foundCount = 0;
      if (!uint.TryParse(this.found, out foundCount)) {
        this.ApplyResponse(HttpStatusCode.BadRequest, "Unable to determine the number of cells found to already exist. Please check your submission.");
        return true;
      }

      // This check keeps the subtraction below from wrapping around as a uint.
      if (foundCount > cellCount) {
        this.ApplyResponse(HttpStatusCode.BadRequest, "The number of cells found to exist is greater than the number of queued cells.");
        return true;
      }

      // For example, cells 500 and found 120 give added 380.
      this.added = (cellCount - foundCount);

      uint messagesSent = 0;
      if (!uint.TryParse(this.dispatched, out messagesSent)) {
        this.ApplyResponse(HttpStatusCode.BadRequest, "Unable to determine the number of messages sent. Please check your submission.");
        return true;
      }

      // With cells 500, found 120 and dispatched 450, validation passes even though dispatched
      // exceeds the 380 added.
      if (messagesSent > cellCount) {
        this.ApplyResponse(HttpStatusCode.BadRequest, "The number of messages sent is greater than the number of available cells.");
        return true;
      }

      DateTime startedOn = DateTime.MinValue;
      if (!DateTime.TryParse(this.started, out startedOn)) {
        this.ApplyResponse(HttpStatusCode.BadRequest, "Unable to determine the date and time the upload started. Please check your submission.");
        return true;
      }

      DateTime completedOn = DateTime.MinValue;
      if (!DateTime.TryParse(this.completed, out completedOn)) {
        this.ApplyResponse(HttpStatusCode.BadRequest, "Unable to determine the date and time the upload completed. Please check your submission.");
        return true;
      }

      // Equal start and completion times pass.
      if (startedOn > completedOn) {
        this.ApplyResponse(HttpStatusCode.BadRequest, "The upload start date is greater than the completion date.");
        return true;
      }

      return false;
    }

    /// <summary>
    /// Returns the value from the most recent IsNotValid call, or 0 if IsNotValid was never called
    /// or stopped before the found check.
    /// </summary>
    public uint Added() {
      return this.added;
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
