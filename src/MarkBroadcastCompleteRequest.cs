/*
 * Validates a broadcast-completion body whose cells, sent, started and completed values arrive as
 * text. IsNotValid parses each value in a fixed order and stops at the first failure. On that
 * failure it reports a 400 through OnHttpResponse, if a handler is attached, and returns true. The
 * parsed numbers and times are not kept. MarkBroadcastCompleteResponse.Notify parses the raw
 * strings again.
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
	[XmlRoot(ElementName = "markBroadcastCompleteRequest", Namespace = "https://api.smsplatform.example/sms/")]
	[DataContract(Name = "markBroadcastCompleteRequest", Namespace = "https://api.smsplatform.example/sms/")]
	public class MarkBroadcastCompleteRequest {
		/// <summary>
		/// Text of the available-cell count. It must parse as uint, so "1200" passes, while "-1",
		/// "" or null fail.
		/// </summary>
		[XmlElement(ElementName = "cells")]
		[DataMember(Name = "cells")]
		public string cells = null;

		/// <summary>
		/// Text of the count of messages sent. It may equal cells but not exceed it.
		/// </summary>
		[XmlElement(ElementName = "sent")]
		[DataMember(Name = "sent")]
		public string sent = null;

		[XmlElement(ElementName = "started")]
		[DataMember(Name = "started")]
		public string started = null;

		[XmlElement(ElementName = "completed")]
		[DataMember(Name = "completed")]
		public string completed = null;

		public event PostEntry OnPostEntry = null;
		public event ApplyHttpResponse OnHttpResponse = null;

		/// <summary>
		/// Returns true when the body is invalid. Each failure triggers one 400 response and
		/// returns at once, so the caller only ever gets the first problem. For example, cells
		/// "100" and sent "150" parse cleanly but fail the comparison. With cells "100" and sent
		/// "100" the counts pass.
		/// </summary>
		public bool IsNotValid() {
			uint cellCount = 0;
			if (!uint.TryParse(this.cells, out cellCount)) {
				ApplyResponse(HttpStatusCode.BadRequest, "Unable to determine the number of available cells. Please check your submission.");
				return true;
			}

			uint messagesSent = 0;
			if (!uint.TryParse(this.sent, out messagesSent)) {
				ApplyResponse(HttpStatusCode.BadRequest, "Unable to determine the number of messages sent. Please check your submission.");
				return true;
			}

			if (messagesSent > cellCount) {
				ApplyResponse(HttpStatusCode.BadRequest, "The number of messages sent is greater than the number of available cells.");
				return true;
			}

			// DateTime.TryParse uses the current culture's formats, so the accepted date text
			// depends on the server's culture settings.
			DateTime startedOn = DateTime.MinValue;
			if (!DateTime.TryParse(this.started, out startedOn)) {
				ApplyResponse(HttpStatusCode.BadRequest, "Unable to determine the date and time the broadcast started. Please check your submission.");
				return true;
			}

			DateTime completedOn = DateTime.MinValue;
			if (!DateTime.TryParse(this.completed, out completedOn)) {
				ApplyResponse(HttpStatusCode.BadRequest, "Unable to determine the date and time the broadcast completed. Please check your submission.");
				return true;
			}

			// A start equal to the completion passes. Only a start strictly later than the
			// completion is rejected.
			if (startedOn > completedOn) {
				ApplyResponse(HttpStatusCode.BadRequest, "The broadcast start date is greater than the completion date.");
				return true;
			}

			return false;
		}

		private void PostEntry(string action, string message) {
			if (this.OnPostEntry == null) { return; }
			this.OnPostEntry(action, message);
		}

		/// <summary>
		/// With no handler attached, a failure is signalled only by IsNotValid's return value.
		/// </summary>
		private void ApplyResponse(HttpStatusCode statusCode, string message) {
			if (this.OnHttpResponse == null) { return; } this.OnHttpResponse(statusCode, message);
		}
	}
}
