/*
 * Public endpoints of the message API for broadcasts, uploads, OTPN add and verify, pending and
 * delivered push notifications, ShortenLink and StoreFile, plus private existence checks, a
 * push-queue helper and a DID-notification helper. Each endpoint has the same shape. It builds a
 * typed response and wires the response or request events to ApplyResponse and PostEntry. It then
 * runs a short-circuiting chain of guard checks, obtains a request by deserializing the body or
 * constructing it from arguments, validates it and lets it read or write through the shared
 * dataView. Any failing step copies statusError into response.error, calls Dispose and returns at
 * once; success also calls Dispose before AssembleResponse serializes the response. The existence
 * helpers answer in negative form, where true means missing, so they can sit directly in the guard
 * chains.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceModel.Channels;
using System.Net;
using System.Xml;
using System.IO;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Linq;
using Zalneza.Common.Utils;
using System.Data.SqlClient;
using System.Data.Common;
using Microsoft.Win32;
using System.Security.Cryptography;
using UAParser;
using System.Runtime;


namespace Zalneza.TextmaxxPro.Api
{
	public partial class MessageApi : IMessageApi, IDisposable
	{
		/// <summary>
		/// Digit counts accepted for cell numbers, from 10 through 13.
		/// </summary>
		public static int[] ALLOWED_CELL_DIGIT_LENGTHS = new int [] { 10, 11, 12, 13 };
		/// <summary>
		/// Digit counts accepted for DID numbers: the cell counts plus the shorter counts 5 and 6.
		/// </summary>
		public static int[] ALLOWED_DID_DIGIT_LENGTHS = new int [] { 5, 6, 10, 11, 12, 13 };

		[XmlRoot(ElementName = "verificationRequest", Namespace = "https://api.smsprovider.example/sms/")]
		[DataContract(Name = "verificationRequest", Namespace = "https://api.smsprovider.example/sms/")]
		public partial class VerificationRequest
		{
			private const int EXPECT_MIN_LENGTH = 3;
			private const int EXPECT_MAX_LENGTH = 23;
			private string expectedResponse;
			private string lastError;

			[XmlElement(ElementName = "label")]
			[DataMember(Name = "label")]
			public String label;

			[XmlElement(ElementName = "language")]
			[DataMember(Name = "language")]
			public String language;

			[XmlElement(ElementName = "account_number")]
			[DataMember(Name = "account_number")]
			public String accountNumber;

			[XmlElement(ElementName = "dob")]
			[DataMember(Name = "dob")]
			public String dob;

			[XmlElement(ElementName = "employees")]
			[DataMember(Name = "employees")]
			public String[] employees;

			/// <summary>
			/// Carries no DataMember attribute, so the DataContract serializer skips it;
			/// XmlSerializer still handles it as a public field under its own name.
			/// </summary>
			public String userId;

			[XmlElement(ElementName = "tags")]
			[DataMember(Name = "tags")]
			public String[] tags;

			[XmlElement(ElementName = "variables")]
			[DataMember(Name = "variables")]
			public List<Variable> variables;

			[XmlElement(ElementName = "account")]
			[DataMember(Name = "account")]
			public String account;
	
			[XmlElement(ElementName = "marketing")]
			[DataMember(Name = "marketing")]
			public String marketing;

			[XmlElement(ElementName = "crumb")]
			[DataMember(Name = "crumb")]
			public String crumb;

			[XmlElement(ElementName = "did")]
			[DataMember(Name = "did")]
			public String did;

			[XmlElement(ElementName = "consent")]
			[DataMember(Name = "consent")]
			public String consent;

			/// <summary>
			/// Reads fall back to DEFAULT_EXPECTED_RESPONSE until a value is stored. Writes of null
			/// or empty are ignored, so a body that omits or blanks this element keeps the default,
			/// and once set the value can be replaced but not cleared.
			/// </summary>
			[XmlElement(ElementName = "expecting")]
			[DataMember(Name = "expecting")]
			public String expecting
			{
				get
				{
					return expectedResponse ?? DEFAULT_EXPECTED_RESPONSE;
				}

				set
				{
					if (String.IsNullOrEmpty(value))
					{
						return;
					}

					expectedResponse = value;
				}
			}
		}

		/// <summary>
		/// Returns true when the user is missing, matching the negative form of the other guards.
		/// It asks the database function with the user id and this instance's clientId and applies
		/// NotFound itself.
		/// </summary>
		private bool UserDoesNotExist(string userId)
		{
			bool exists = false;

			using (IDbCommand conn = dataView.CreateCommand())
			{
				conn.CommandType = CommandType.Text;
				conn.CommandText = @"SELECT [dbo].[FUNC_Does_User_Exist](@UserId, @ClientId);";

				Utilities.AttachParam(conn, "UserId", userId, DbType.UInt32);
				Utilities.AttachParam(conn, "ClientId", clientId, DbType.UInt32);

				try
				{
					// Only a scalar whose text is "True" or "False" in any case parses here. A
					// null result formats as an empty string, fails to parse and leaves exists
					// false.
					Boolean.TryParse(String.Format("{0}", conn.ExecuteScalar()), out exists);
				}

				catch (Exception x)
				{
					ApplyResponse(HttpStatusCode.InternalServerError,
						"Unable to check if user exists.");

					PostEntry("SYSTEM:ERROR", String.Format("{0}: {1}", statusError, x.Message));
				}
			}

			// Also reached after a query exception, because exists stays false there; NotFound is
			// then applied after the InternalServerError response.
			if (exists)
			{
				return false;
			}

			ApplyResponse(HttpStatusCode.NotFound, "User does not exist.");

			return true;
		}

		/// <summary>
		/// Guarded only by data availability and maintenance mode, with no authorization check. The
		/// raw count string goes straight to Assemble.
		/// </summary>
		public Message PendingBroadcasts(String count)
		{
			PendingBroadcastsResponse response = new PendingBroadcastsResponse();
			response.OnHttpResponse += ApplyResponse;
			response.OnPostEntry += PostEntry;

			if (DataResourceNotAvailable() ||
				IsInMaintenanceMode())
			{
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(PendingBroadcastsResponse), response);
			}

			response.Assemble(dataView, count);

			Dispose();

			return AssembleResponse(typeof(PendingBroadcastsResponse), response);
		}

		public Message BroadcastRecipients(String id)
		{
			BroadcastRecipientsResponse response = new BroadcastRecipientsResponse();
			response.OnHttpResponse += ApplyResponse;
			response.OnPostEntry += PostEntry;

			// The order matters because || stops at the first failure. The cheap format check on
			// id runs before BroadcastDoesNotExist, so the database lookup only sees ids that
			// passed it, and only the first failing check reports.
			if (DataResourceNotAvailable() ||
				IsInMaintenanceMode() ||
				IsNotAuthorized() ||
				IsIntIdInvalid(id) ||
				BroadcastDoesNotExist(id))
			{
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(BroadcastRecipientsResponse), response);
			}

			response.Assemble(dataView, id, clientId);

			Dispose();

			return AssembleResponse(typeof(BroadcastRecipientsResponse), response);
		}

		public Message MarkBroadcastProcessing(String id)
		{
			// Runs the same guard chain as BroadcastRecipients, then lets the response mark the
			// broadcast through dataView.
			MarkBroadcastProcessingResponse response = new MarkBroadcastProcessingResponse();
			response.OnHttpResponse += ApplyResponse;
			response.OnPostEntry += PostEntry;

			if (DataResourceNotAvailable() ||
				IsInMaintenanceMode() ||
				IsNotAuthorized() ||
				IsIntIdInvalid(id) ||
				BroadcastDoesNotExist(id))
			{
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(MarkBroadcastProcessingResponse), response);
			}

			response.Mark(dataView, id);

			Dispose();

			return AssembleResponse(typeof(MarkBroadcastProcessingResponse), response);
		}

		public Message MarkBroadcastComplete(String id, Stream contents)
		{
			// Built with dataView and id before the guards run, so the same object serves both the
			// early-error return and the success path.
			MarkBroadcastCompleteResponse response = new MarkBroadcastCompleteResponse(dataView, id);
			response.OnHttpResponse += ApplyResponse;
			response.OnPostEntry += PostEntry;

			if (DataResourceNotAvailable() ||
				IsInMaintenanceMode() ||
				IsNotAuthorized() ||
				IsIntIdInvalid(id) ||
				BroadcastDoesNotExist(id))
			{
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(MarkBroadcastCompleteResponse), response);
			}

			// A null result means the body could not be read as a MarkBroadcastCompleteRequest;
			// the request is stopped before any validation.
			Object document = DeserializeContents(typeof(MarkBroadcastCompleteRequest), contents);

			if (document == null)
			{
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(MarkBroadcastCompleteResponse), response);
			}

			MarkBroadcastCompleteRequest request = (MarkBroadcastCompleteRequest)document;
			request.OnHttpResponse += ApplyResponse;
			request.OnPostEntry += PostEntry;

			if (request.IsNotValid())
			{
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(MarkBroadcastCompleteResponse), response);
			}

			// When Mark fails, the request returns before Notify, so no notification goes out for
			// a broadcast that was not marked complete.
			if (!response.Mark(request.sent))
			{
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(MarkBroadcastCompleteResponse), response);
			}

			// Notify runs only after Mark succeeds and receives the whole request.
			response.Notify(request);

			Dispose();

			return AssembleResponse(typeof(MarkBroadcastCompleteResponse), response);
		}

		/// <summary>
		/// Same pattern as UserDoesNotExist, but the broadcast id is passed as UInt64. A query
		/// exception is likewise treated as not found after a 500 is applied.
		/// </summary>
		private bool BroadcastDoesNotExist(string broadcastId)
		{
			bool exists = false;

			using (IDbCommand conn = dataView.CreateCommand())
			{
				conn.CommandType = CommandType.Text;
				conn.CommandText = @"SELECT [dbo].[FUNC_Does_Broadcast_Exist](@BroadcastId, @ClientId);";

				Utilities.AttachParam(conn, "BroadcastId", broadcastId, DbType.UInt64);
				Utilities.AttachParam(conn, "ClientId", clientId, DbType.UInt32);

				try
				{
					Boolean.TryParse(String.Format("{0}", conn.ExecuteScalar()), out exists);
				}

				catch (Exception x)
				{
					ApplyResponse(HttpStatusCode.InternalServerError,
						"Unable to check if broadcast exists.");

					PostEntry("SYSTEM:ERROR", String.Format("{0}: {1}", statusError, x.Message));
				}
			}

			if (exists)
			{
				return false;
			}

			ApplyResponse(HttpStatusCode.NotFound, "Broadcast does not exist.");

			return true;
		}

		public Message PendingUploads(String count)
		{
			// Mirrors PendingBroadcasts: only availability and maintenance checks, then Assemble
			// with the raw count.
			PendingUploadsResponse response = new PendingUploadsResponse();
			response.OnHttpResponse += ApplyResponse;
			response.OnPostEntry += PostEntry;

			if (DataResourceNotAvailable() ||
				IsInMaintenanceMode())
			{
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(PendingUploadsResponse), response);
			}

			response.Assemble(dataView, count);

			Dispose();

			return AssembleResponse(typeof(PendingUploadsResponse), response);
		}

		public Message UploadedCells(String id)
		{
			UploadedCellsResponse response = new UploadedCellsResponse();
			response.OnHttpResponse += ApplyResponse;
			response.OnPostEntry += PostEntry;

			// Upload ids use IsQueueIdInvalid instead of the integer check, because queue ids are
			// alphanumeric strings of a fixed length.
			if (DataResourceNotAvailable() ||
				IsInMaintenanceMode() ||
				IsNotAuthorized() ||
				IsQueueIdInvalid(id) ||
				UploadDoesNotExist(id))
			{
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(UploadedCellsResponse), response);
			}

			// AcquireEmployees runs only after every guard has passed, and before Assemble builds
			// the response from dataView.
			AcquireEmployees();
			response.Assemble(dataView, id, clientId);

			Dispose();

			return AssembleResponse(typeof(UploadedCellsResponse), response);
		}

		public Message MarkUploadProcessing(String id)
		{
			MarkUploadProcessingResponse response = new MarkUploadProcessingResponse();
			response.OnHttpResponse += ApplyResponse;
			response.OnPostEntry += PostEntry;

			if (DataResourceNotAvailable() ||
				IsInMaintenanceMode() ||
				IsNotAuthorized() ||
				IsQueueIdInvalid(id) ||
				UploadDoesNotExist(id))
			{
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(MarkUploadProcessingResponse), response);
			}

			// Unlike the broadcast variant, Mark also receives clientId.
			response.Mark(dataView, id, clientId);

			Dispose();

			return AssembleResponse(typeof(MarkUploadProcessingResponse), response);
		}

		public Message MarkUploadComplete(String id, Stream contents)
		{
			// As in MarkBroadcastComplete, the response is bound to dataView and id before the
			// guards.
			MarkUploadCompleteResponse response = new MarkUploadCompleteResponse(dataView, id);
			response.OnHttpResponse += ApplyResponse;
			response.OnPostEntry += PostEntry;

			if (DataResourceNotAvailable() ||
				IsInMaintenanceMode() ||
				IsNotAuthorized() ||
				IsQueueIdInvalid(id) ||
				UploadDoesNotExist(id))
			{
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(MarkUploadCompleteResponse), response);
			}

			Object document = DeserializeContents(typeof(MarkUploadCompleteRequest), contents);

			if (document == null)
			{
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(MarkUploadCompleteResponse), response);
			}

			MarkUploadCompleteRequest request = (MarkUploadCompleteRequest)document;
			request.OnHttpResponse += ApplyResponse;
			request.OnPostEntry += PostEntry;

			if (request.IsNotValid())
			{
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(MarkUploadCompleteResponse), response);
			}

			UInt32 dispatched = 0;
			// TryParse leaves dispatched at 0 on null or non-numeric text. For example, "42" gives
			// 42, while "abc" or "-5" gives 0, and no error is raised.
			UInt32.TryParse(request.dispatched, out dispatched);

			// Mark receives the count from request.Added() along with the parsed dispatched value;
			// when it fails, Notify is skipped.
			if (!response.Mark(clientId, request.Added(), dispatched))
			{
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(MarkUploadCompleteResponse), response);
			}

			response.Notify(request);

			Dispose();

			return AssembleResponse(typeof(MarkUploadCompleteResponse), response);
		}

		/// <summary>
		/// Three checks run in order: missing, then characters outside the alphanumeric filter,
		/// then length. Each applies BadRequest with its own message and returns true at the first
		/// failure.
		/// </summary>
		private bool IsQueueIdInvalid(string queueId)
		{
			if (String.IsNullOrEmpty(queueId))
			{
				ApplyResponse(HttpStatusCode.BadRequest,
					"Upload (queue) identity could not be dertemined while checking for its existence.");
				return true;
			}

			// The id passes only if AlphaNumericFilter returns it unchanged. An id such as "ab-12"
			// fails if the filter drops the hyphen.
			if (!queueId.Equals(Utilities.AlphaNumericFilter(queueId)))
			{
				ApplyResponse(HttpStatusCode.BadRequest,
					"Upload (queue) identity invalid. Some unexpected characters were detected.");
				return true;
			}

			if (queueId.Length != UPLOAD_QUEUE_ID_LENGTH)
			{
				ApplyResponse(HttpStatusCode.BadRequest,
					String.Format("Upload (queue) identity invalid. Expecting {0} characters.",
						UPLOAD_QUEUE_ID_LENGTH));
				return true;
			}

			return false;
		}
		/// <summary>
		/// Same pattern as the other existence helpers, but the queue id is bound as a string.
		/// </summary>
		private bool UploadDoesNotExist(string queueId)
		{
			bool exists = false;

			using (IDbCommand conn = dataView.CreateCommand())
			{
				conn.CommandType = CommandType.Text;
				conn.CommandText = @"SELECT [dbo].[FUNC_Does_Upload_Exist](@QueueId, @ClientId);";

				Utilities.AttachParam(conn, "QueueId", queueId, DbType.String);
				Utilities.AttachParam(conn, "ClientId", clientId, DbType.UInt32);

				try
				{
					Boolean.TryParse(String.Format("{0}", conn.ExecuteScalar()), out exists);
				}

				catch (Exception x)
				{
					ApplyResponse(HttpStatusCode.InternalServerError,
						"Unable to check if upload exists.");

					PostEntry("SYSTEM:ERROR", String.Format("{0}: {1}", statusError, x.Message));
				}
			}

			if (exists)
			{
				return false;
			}

			ApplyResponse(HttpStatusCode.NotFound, "Upload does not exist.");

			return true;
		}

		public Message BroadcastAdd(Stream contents)
		{
			BroadcastAddResponse response = new BroadcastAddResponse();

			// IsUserInvalid joins the chain here, and Write below also receives userId.
			if (DataResourceNotAvailable() ||
				IsInMaintenanceMode() ||
				IsNotAuthorized() ||
				IsUserInvalid())
			{
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(BroadcastAddResponse), response);
			}

			Object document = DeserializeContents(typeof(BroadcastAddRequest), contents);

			if (document == null)
			{
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(BroadcastAddResponse), response);
			}

			BroadcastAddRequest request = (BroadcastAddRequest)document;

			request.OnHttpResponse += ApplyResponse;
			request.OnPostEntry += PostEntry;

			// Validation here also gets dataView and clientId, unlike the parameterless IsNotValid
			// used by most requests.
			if (request.IsNotValid(dataView, clientId))
			{
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(BroadcastAddResponse), response);
			}

			// The DID named in the request is checked after validation, so IsDIdUnknown only sees
			// a request that passed IsNotValid.
			if (IsDIdUnknown(request.did))
			{
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(BroadcastAddResponse), response);
			}

			if (!request.Write(dataView, clientId, userId))
			{
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(BroadcastAddResponse), response);
			}

			// broadcastId is read from the request after Write succeeds.
			response.broadcastId = request.broadcastId;

			Dispose();

			return AssembleResponse(typeof(BroadcastAddResponse), response);
		}

		public Message OTPN(string id, string pin)
		{
			OTPNVerifyResponse response = new OTPNVerifyResponse();

			if (DataResourceNotAvailable() ||
				IsInMaintenanceMode() ||
				IsNotAuthorized())
			{
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(OTPNVerifyResponse), response);
			}

			// Built from the route arguments instead of a body, so there is no deserialization
			// step.
			OTPNVerifyRequest request = new OTPNVerifyRequest(id, pin);
			request.OnHttpResponse += ApplyResponse;
			request.OnPostEntry += PostEntry;

			if (request.IsNotValid())
			{
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(OTPNVerifyResponse), response);
			}

			// Verify fills response on success; on failure only the error is set.
			if (!request.Verify(dataView, response))
			{
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(OTPNVerifyResponse), response);
			}

			Dispose();

			return AssembleResponse(typeof(OTPNVerifyResponse), response);
		}

		public Message OTPNAdd(string cell)
		{
			OTPNAddResponse response = new OTPNAddResponse();

			// A present Accept-Language header replaces the current language with its raw text,
			// for example "en-US,en;q=0.9", before IsLanguageInvalid checks it. When the header is
			// absent, the existing language is kept.
			language = ctx.IncomingRequest.Headers[HttpRequestHeader.AcceptLanguage] ?? language;

			if (DataResourceNotAvailable() ||
				IsInMaintenanceMode() ||
				IsNotAuthorized() ||
				IsCellInvalid(cell) ||
				IsLanguageInvalid(language))
			{
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(OTPNAddResponse), response);
			}

			OTPNAddRequest request = new OTPNAddRequest(cell);
			// Dispatch and LookupMessage are hooked up here so Write can call back into this class
			// while it runs.
			request.OnDispatch += Dispatch;
			request.OnMessageLookup += LookupMessage;
			request.OnHttpResponse += ApplyResponse;
			request.OnPostEntry += PostEntry;

			if (request.IsNotValid())
			{
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(OTPNAddResponse), response);
			}

			if (!request.Write(dataView, response))
			{
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(OTPNAddResponse), response);
			}

			// The cell is echoed into the response only when Write succeeds.
			response.cell = cell;

			Dispose();

			return AssembleResponse(typeof(OTPNAddResponse), response);
		}

		public Message PendingPushNotifications(string batch, string count)
		{
			PendingPushNotificationsResponse response = new PendingPushNotificationsResponse();

			// IsMismatchedRequest takes the place that IsNotAuthorized holds in other endpoints.
			// It gets the batch joined with a fixed suffix: batch "7" gives "7-push-pending".
			if (DataResourceNotAvailable() ||
				IsInMaintenanceMode() ||
				IsMismatchedRequest(String.Format("{0}-push-pending", batch)))
			{
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(PendingPushNotificationsResponse), response);
			}

			PendingPushNotificationsRequest request = new PendingPushNotificationsRequest(batch, count);

			request.OnHttpResponse += ApplyResponse;
			request.OnPostEntry += PostEntry;

			if (request.IsNotValid())
			{
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(PendingPushNotificationsResponse), response);
			}

			request.AcquireNotifications(dataView, response);

			Dispose();

			return AssembleResponse(typeof(PendingPushNotificationsResponse), response);
		}

		public Message MarkPushNotificationDelivered(string id)
		{
			MarkPushNotificationDeliveredResponse response = new MarkPushNotificationDeliveredResponse();

			// The id is format-checked first, then passed as, for example, "15-push-delivered" for
			// id "15".
			if (DataResourceNotAvailable() ||
				IsInMaintenanceMode() ||
				IsIntIdInvalid(id) ||
				IsMismatchedRequest(String.Format("{0}-push-delivered", id)))
			{
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(MarkPushNotificationDeliveredResponse), response);
			}

			MarkPushNotificationDeliveredRequest request = new MarkPushNotificationDeliveredRequest(id);

			request.OnHttpResponse += ApplyResponse;
			request.OnPostEntry += PostEntry;

			if (request.IsNotValid())
			{
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(MarkPushNotificationDeliveredResponse), response);
			}

			request.Mark(dataView, response);

			Dispose();

			return AssembleResponse(typeof(MarkPushNotificationDeliveredResponse), response);
		}

		/// <summary>
		/// Queues push notifications for the current client cell through a stored procedure. It
		/// returns silently when devicesExist is false or clientCellId is not positive.
		/// </summary>
		private void Push()
		{
			if (!devicesExist)
			{
				return;
			}

			if (clientCellId <= 0)
			{
				return;
			}

			// Loads the DID on demand when none is cached yet.
			if (String.IsNullOrEmpty(currentDId))
			{
				AcquireDId();
			}

			string did = currentDId;

			/* Normalize the did for international support.
			 * If the number is 10 digits long and has no prefix, we automatically add a 1 so that it is treated the same as a 1-dialing.
			 * If you do dial 1-DID, it already has a 1 prefix and so never gets this addition. 
			 */
			if (did.Length == DEFAULT_CELL_PHONE_DIGITS)
			{
				// With the default length described above, 5551234567 becomes 15551234567; any
				// other length, such as a 5-digit DID, passes through unchanged.
				did = String.Format("1{0}", did);
			}

			using (IDbCommand conn = dataView.CreateCommand())
			{
				conn.CommandType = CommandType.StoredProcedure;
				conn.CommandText = @"PROC_Queue_Push_Notification";

				Utilities.AttachParam(conn, "ClientCellId", clientCellId, DbType.UInt64);
				Utilities.AttachParam(conn, "DId", did, DbType.String);

				// A failure applies a 500 and logs it but is not rethrown, so the caller carries
				// on.
				try
				{
					conn.ExecuteNonQuery();
				}

				catch (Exception x)
				{
					ApplyResponse(HttpStatusCode.InternalServerError, "Unable to queue push notifications.");
					PostEntry("SYSTEM:ERROR", String.Format("{0}: {1}", statusError, x.Message));
				}
			}
		}

		/// <summary>
		/// Sends message to every notification target configured for the current DID and clientId.
		/// It does nothing when didHasNotifications is false or the message is empty.
		/// </summary>
		private void Notify(String message, ISmsKeyword keyword)
		{
			if (!didHasNotifications)
			{
				return;
			}

			if (String.IsNullOrEmpty(message))
			{
				return;
			}

			List<DIdNotification> notifications = new List<DIdNotification>();
			DIdNotification notification = null;

			using (IDbCommand conn = dataView.CreateCommand())
			{
				conn.CommandType = CommandType.StoredProcedure;
				conn.CommandText = @"PROC_Acquire_DId_Notifications";

				IDataReader dr = null;

				Utilities.AttachParam(conn, "DId", currentDId, DbType.String);
				Utilities.AttachParam(conn, "ClientId", clientId, DbType.UInt32);

				try
				{
					// All rows are collected and the reader is closed in finally before any
					// item.Notify runs, so no reader stays open on dataView while those calls use
					// it.
					dr = conn.ExecuteReader();

					while (dr != null && dr.Read())
					{
						notification = new DIdNotification(dr);
						notification.OnPostEntry += PostEntry;

						// An invalid row is logged as a warning and skipped; the remaining rows
						// are still read.
						if (notification.IsNotValid())
						{
							PostEntry("SYSTEM:WARNING", String.Format("DID notification invalid: {0}",
								notification.ValidityError()));
							continue;
						}

						notifications.Add(notification);
					}
				}

				catch (Exception x)
				{
					// Only a warning is logged; rows collected before the exception are still
					// notified below.
					PostEntry("SYSTEM:WARNING", String.Format("Unable to acquire DID notifications: {0}",
						x.Message));
				}

				finally
				{
					if (dr != null)
					{
						dr.Close();
						dr.Dispose();
						dr = null;
					}
				}
			}

			if (notifications == null ||
				notifications.Count() <= 0)
			{
				return;
			}

			// Each notification receives the same message, the current cell, label, account number
			// and keyword.
			foreach (DIdNotification item in notifications)
			{
				item.Notify(dataView, message, currentCell, cellLabel, accountNumber,
					keyword);
			}
		}

		public Message ShortenLink(Stream contents)
		{
			LinkShortenResponse response = new LinkShortenResponse();

			// Tests dataView for null directly rather than calling DataResourceNotAvailable, and
			// checks authorization before maintenance mode.
			if (dataView == null ||
				IsNotAuthorized() ||
				IsInMaintenanceMode())
			{
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(LinkShortenResponse), response);
			}

			Object document = DeserializeContents(typeof(LinkShortenRequest), contents);

			if (document == null)
			{
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(LinkShortenResponse), response);
			}

			LinkShortenRequest request = (LinkShortenRequest)document;
			request.OnHttpResponse += ApplyResponse;
			request.OnPostEntry += PostEntry;

			if (request.IsNotValid())
			{
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(LinkShortenResponse), response);
			}

			// smsApiKey is passed to the request, which fills response on success.
			if (!request.Shorten(smsApiKey, response))
			{
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(LinkShortenResponse), response);
			}

			Dispose();

			return AssembleResponse(typeof(LinkShortenResponse), response);
		}

		public Message StoreFile(Stream contents)
		{
			FileStoreResponse response = new FileStoreResponse();

			// Uses the same direct dataView null check as ShortenLink.
			if (dataView == null ||
				IsInMaintenanceMode() ||
				IsNotAuthorized())
			{
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(FileStoreResponse), response);
			}

			Object document = DeserializeContents(typeof(FileStoreRequest), contents);

			if (document == null)
			{
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(FileStoreResponse), response);
			}

			FileStoreRequest request = (FileStoreRequest)document;
			request.OnHttpResponse += ApplyResponse;
			request.OnPostEntry += PostEntry;

			if (request.IsNotValid())
			{
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(FileStoreResponse), response);
			}

			// No branch follows Store, so Dispose and AssembleResponse run whatever Store does.
			request.Store(smsApiKey, response);

			Dispose();

			return AssembleResponse(typeof(FileStoreResponse), response);
		}
	}
}
