/*
 * Serves the web operations of an SMS messaging service: verifying a phone number ("cell"),
 * sending and receiving messages, stopping communication, reading message history, and answering
 * UI and cell queries. Each public operation follows the same path. It records the cell, builds
 * its response object and runs a short-circuiting chain of guard checks that set statusError
 * through ApplyResponse. It then deserializes and validates the request stream, does its work,
 * calls Dispose and returns AssembleResponse. The constructor captures the current operation
 * context and opens the connection, and Dispose closes it, so an instance serves a single call.
 * Per-request state lives in instance fields that the guards and helpers share.
 */
namespace Zalneza.TextmaxxPro.Api
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Data.Common;
	using System.IO;
	using System.Net;
	using System.Reflection;
	using System.Runtime.Serialization.Json;
	using System.ServiceModel.Channels;
	using System.ServiceModel.Syndication;
	using System.ServiceModel.Web;
	using System.Text;
	using System.Web;
	using System.Xml.Serialization;
	using System.Xml.XPath;
	using Zalneza.Common.Database;
	using Zalneza.Common.Utils;
	using Zalneza.Common.WebAppFramework;

	public partial class MessageApi : IMessageApi, IDisposable
	{
		/// <summary>
		/// Number of digits in a local cell number; long codes carry one more digit.
		/// </summary>
		public const int DEFAULT_CELL_PHONE_DIGITS = 10;
		private const int LONG_CODE_DIGIT_LENGTH = 11;
		// Note: Carriers treat SHORT_CODE_MAX_LENGTH as short-hand phone numbers.
		public const int SHORT_CODE_MIN_LENGTH = 5;
		/// <summary>
		/// A DID whose length falls in the range 5 to 6 is treated as a short code in Received.
		/// </summary>
		public const int SHORT_CODE_MAX_LENGTH = 6;
		/// <summary>
		/// Pipe-separated list of replies counted as agreement; Received passes it when it creates
		/// a cell on the fly.
		/// </summary>
		public const string DEFAULT_EXPECTED_RESPONSE = "yes|y|ok|okay|k|si|s";
		/// <summary>
		/// Four year digits plus five two-digit fields give the 14 characters.
		/// </summary>
		private const int EXPECTED_DATE_FORMAT_CHAR_COUNT = 14; // 'yyyyMMddHHmmss'
		private const string JSON_MIME_TYPE = "application/json";
		private const string XML_MIME_TYPE = "text/xml";
		// The magic SMS result code returned by our provider that indicates success.
		private const string API_SEND_SUCCESS_CODE = "1";
		private const int MESSAGE_MIN_LENGTH = 1;
		/// <summary>
		/// Maximum length of one standard SMS segment.
		/// </summary>
		private const int MESSAGE_MAX_LENGTH = 160;
		private const int MESSAGE_INBOUND_MAX_LENGTH = 512;
		private const int MESSAGE_OUTBOUND_MAX_LENGTH = 512;
		private const int PREF_KEY_MAX_LENGTH = 39;
		private const int INQUIRY_MIN_LENGTH = 3;
		private const int INQUIRY_CELL_MIN_LENGTH = 4;
		private const int INQUIRY_MAX_LENGTH = 255;
		private const ushort MIN_RECENTS = 1;
		/// <summary>
		/// Messages accepts a count only in the range MIN_RECENTS to MAX_RECENTS, and an "after"
		/// query with a nonzero id is forced to MAX_RECENTS.
		/// </summary>
		private const ushort MAX_RECENTS = 20;
		private const ulong MIN_RECENT_ID = 0;
		private const ulong MAX_RECENT_ID = ulong.MaxValue; // 18446744073709551615
		/// <summary>
		/// Compared against the lower-cased occurred argument in Messages.
		/// </summary>
		private const string OCCUR_BACK_KEYWORD = "before";
		private const string OCCUR_FORWARD_KEYWORD = "after";
		/// <summary>
		/// Read by SyncTimezoneOffset to set timeZoneOffset for the current request.
		/// </summary>
		private const string HTTP_HEADER_TIME_ZONE_OFFSET = "X-Timezone-Offset";
		private const string HTTP_HEADER_MOBILE_TOKEN = "X-Device-Token";
		private const string HTTP_HEADER_MOBILE_IDENTITY = "X-Mobility-Id";
		// For preventing message dispatch to the general public during overnight hours.
		private const int SEND_HOUR_RESTRICT_START = 8;
		/// <summary>
		/// Paired with SEND_HOUR_RESTRICT_START to give the hour window in which dispatch is
		/// allowed.
		/// </summary>
		private const int SEND_HOUR_RESTRICT_END = 21;
		private const int USER_LOGIN_MAX_LENGTH = 17;
		private const int USER_PASSWORD_MAX_LENGTH = 49;
		private const int USER_FIRST_NAME_MAX_LENGTH = 19;
		private const int USER_LAST_NAME_MAX_LENGTH = 27;
		/// <summary>
		/// 19 + 27 gives 46 characters for a full name.
		/// </summary>
		private const int USER_NAME_MAX_LENGTH = USER_FIRST_NAME_MAX_LENGTH + USER_LAST_NAME_MAX_LENGTH;
		private const int EMAIL_ADDRESS_MAX_LENGTH = 67;	// DB_AUTO_MAILSRL
		private const int DEFAULT_CACHE_EXPIRY = 19;
		private const string PAY_CODE_PREFIX = "PMT";
		// See Schema.CELL.__NICKNAME.
		public const int CELL_LABEL_MIN_LENGTH = 1;
		public const int CELL_LABEL_MAX_LENGTH = 29;
		// See Schema.CELL.__ACCOUNTNO.
		public const int ACCT_NUM_MAX_LENGTH = 29;
		// See Schema.CELL_TAG.__CELL_TAG.
		public const int CELL_TAG_MAX_LENGTH = 41;
		/// <summary>
		/// 41 - 4 leaves 37 characters for a variable name inside a tag.
		/// </summary>
		public const int CELL_VARIABLE_NAME_MAX_LENGTH = CELL_TAG_MAX_LENGTH - 4;
		private const int UPLOAD_QUEUE_ID_LENGTH = 40;

		/// <summary>
		/// Database connection for this call, opened in the constructor and closed by Dispose; null
		/// when unavailable.
		/// </summary>
		private IDbConnection dataView;
		/// <summary>
		/// Operation context captured at construction and used to read request headers and the
		/// outgoing status.
		/// </summary>
		private readonly WebOperationContext ctx;
		private string requestBody;
		private List<ISmsKeyword> keywords;
		private List<IFilterMessages> filters;
		/// <summary>
		/// Reasons collected by message filtering; any entry makes Send refuse the message.
		/// </summary>
		private List<string> filterReasons;
		private uint clientId;
		private uint clientEntityId;
		private ulong clientCellId;
		private string clientName;
		private string clientPhone;
		private bool featureEnabled;
		private bool priorConsentEnabled;
		private Dictionary<string, string> clientVariables;
		private Dictionary<string, uint> knownEmployees;
		private bool clientDemonstrative;
		private bool clientDeactivated;
		private bool clientDeleted;
		private bool devicesExist;
		private string webPayUrl;
		private string phonePayNo;
		private uint userId;
		private string userName;
		private bool userUnknown;
		private bool userExpired;
		private bool userDeactivated;
		private bool userDeleted;
		private bool userAdministrative;
		private uint userClientId;
		private string deviceToken;
		private string smsApiKey;
		private string currentDId;
		private bool didHasNotifications;
		private bool isShortCode;
		private string currentCell;
		private bool cellExists;
		private int timeZoneOffset;
		private string apiKeySeparator;
		/// <summary>
		/// Language for automated messages; Verify overrides it with the request's language when
		/// one is given.
		/// </summary>
		private string language = "en";
		private bool inDebugMode;
		private bool inMaintenanceMode;
		private bool usesLegacyApi;
		private string providerApiUrl;
		private string confirmMethodName;
		private string sendMethodName;
		private bool account;
		private bool marketed;
		private bool pendingAccountVerify;
		private bool pendingMarketVerify;
		private bool accountOnFile;
		private bool payCodePending;
		private bool wasAccount;
		private bool wasMarketed;
		private string verifyWith;
		private bool recentlyMarketed;
		private string cellLabel;
		private string accountNumber;
		private Dictionary<string, string> cellVariables;
		private bool isACell;
		private bool withSmsPayOption;
		private XPathNavigator messageResource;
		private IActionJournal aJournal;
		/// <summary>
		/// Error text copied into each response's error field; empty when no guard or step has
		/// failed.
		/// </summary>
		private string statusError = string.Empty;

		/// <summary>
		/// Reads configuration once per instance. bool.TryParse leaves the debug and maintenance
		/// flags false when a setting is missing or unparsable.
		/// </summary>
		public MessageApi()
		{
			apiKeySeparator = System.Configuration.ConfigurationManager.AppSettings["key.separator"];
			bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["debug.api"], out inDebugMode);
			bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["maintenance.mode"], out inMaintenanceMode);
			providerApiUrl = System.Configuration.ConfigurationManager.AppSettings["sms.base.url"];
			confirmMethodName = System.Configuration.ConfigurationManager.AppSettings["sms.method.confirm"];
			sendMethodName = System.Configuration.ConfigurationManager.AppSettings["sms.method.send"];

			ctx = WebOperationContext.Current;
			// Opens the connection last so that a failure can already be reported through the
			// captured context.
			OpenDataView();
		}

		/// <summary>
		/// Closes the connection and disposes any loaded keyword handlers. The journal reference is
		/// only cleared. Operations call this before returning, so later database work on the
		/// instance needs a new connection.
		/// </summary>
		public void Dispose()
		{
			CloseDataView();
			if (keywords != null) {
				foreach (ISmsKeyword keyword in keywords) {
					keyword.Dispose();
				}
				keywords.Clear();
				keywords = null;
			}
			if (aJournal != null) {
				aJournal = null;
			}
		}

		/// <summary>
		/// Opens a connection only if none is held. An exception during acquisition leaves dataView
		/// null. A connection that is unavailable or not in the Open state is reported as HTTP 500
		/// and dropped, so later DataResourceNotAvailable checks fail the request.
		/// </summary>
		private void OpenDataView()
		{
			if (dataView == null) {
				try {
					dataView = DbConnectionFactory.DefaultInstance().AcquireDbConnection();
				}
				catch (Exception) {
					dataView = null;
				}
				if (DataResourceNotAvailable() || dataView.State != ConnectionState.Open) {
					ApplyResponse(HttpStatusCode.InternalServerError, "Data resource not available.");
					dataView = null;
				}
			}
		}

		private void CloseDataView()
		{
			if (dataView != null) {
				dataView.Close();
				dataView.Dispose();
				dataView = null;
			}
		}

		/// <summary>
		/// Loads the embedded automated-message XML into messageResource. XPathDocument reads the
		/// whole stream at construction, so the streams can be closed in finally. On failure a
		/// warning is journaled and messageResource keeps its previous value.
		/// </summary>
		private void LoadMessageResource()
		{
			Stream myStream = null;
			StreamReader resourceReader = null;

			try {
				myStream = Assembly.GetAssembly(typeof(Utilities)).GetManifestResourceStream(
				"Zalneza.Common.Resources.TextmaxxAutomatedMessages.xml");
				resourceReader = new StreamReader(myStream);
				messageResource = new XPathDocument(resourceReader).CreateNavigator();
			}
			catch (Exception exception) {
				PostEntry("SYSTEM:WARNING", string.Format("Unable to load message resources: {0}",
					exception.Message));
			}
			finally {
				if (myStream != null) {
					myStream.Close();
					myStream.Dispose();
					myStream = null;
				}
				if (resourceReader != null) {
					resourceReader.Close();
					resourceReader.Dispose();
					resourceReader = null;
				}
			}
		}

		/// <summary>
		/// Writes a journal entry. The journal is acquired lazily on the first call and reused
		/// afterwards, and it is tagged with client_id, plus user_id when a user is known.
		/// </summary>
		private void PostEntry(string action, string message)
		{
			if (aJournal == null) {
				aJournal = ActionJournalFactory.DefaultInstance().AcquireActionJournal(null, dataView);
			}
			aJournal.AppendAffectedItem("client_id", clientId, DbType.UInt32);
			if (userId > 0) {
				aJournal.AppendAffectedItem("user_id", userId, DbType.UInt32);
			}
			// Builds a header summary in which the Authorization value is never written, only
			// "[redacted]" when present or nothing when absent.
			StringBuilder headers = new StringBuilder();
			headers.AppendFormat("Authorization: {0}, ",
				string.IsNullOrEmpty(ctx.IncomingRequest.Headers[HttpRequestHeader.Authorization]) ? string.Empty : "[redacted]");
			headers.AppendFormat("Content-Type: {0}, ",
				ctx.IncomingRequest.Headers[HttpRequestHeader.ContentType]);
			headers.AppendFormat("Content-Length: {0}, ",
				ctx.IncomingRequest.Headers[HttpRequestHeader.ContentLength]);
			headers.AppendFormat("Accept: {0}, ",
				ctx.IncomingRequest.Headers[HttpRequestHeader.Accept]);
			headers.AppendFormat("Accept-Language: {0} ",
				ctx.IncomingRequest.Headers[HttpRequestHeader.AcceptLanguage]);
			// Note: we wrap message with full request uri and headers for forward compatibility across changes.
			message = string.Format("{1} {2} | {3} | {4}: {0}",
				message,
				ctx.IncomingRequest.Method,
				ctx.IncomingRequest.UriTemplateMatch.RequestUri.OriginalString,
				headers.ToString(),
				requestBody);
			// Journal failures are swallowed so that logging can never fail the request being
			// served.
			try {
				aJournal.PostEntry(action, message);
			}
			catch (Exception) {
			}
		}

		/// <summary>
		/// Starts opt-in for a cell. Guards run in order, and the time check runs with false. The
		/// request is validated against known employees. Prior consent needs the merchant feature.
		/// InitClientCell creates or loads the cell, and tags and variables are synced. A repeat
		/// opt-in ends with 202 Accepted. Otherwise the confirmation text is dispatched and
		/// recorded.
		/// </summary>
		public Message Verify(string cell, Stream contents)
		{
			currentCell = cell;
			VerificationResponse response = new VerificationResponse();

			if (DataResourceNotAvailable() || IsInMaintenanceMode() || IsNotAuthorized() ||
				IsTimeBlocked(false) || IsCellInvalid(cell)) {
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(VerificationResponse), response);
			}
			object contentObject = DeserializeContents(typeof(VerificationRequest), contents);
			if (contentObject == null) {
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(VerificationResponse), response);
			}
			VerificationRequest content = (VerificationRequest)contentObject;
			// Employees are loaded only when the request names any, since validation checks names
			// against knownEmployees.
			if (content.employees != null) {
				AcquireEmployees();
			}
			if (content.IsNotValid(knownEmployees)) {
				ApplyResponse(HttpStatusCode.BadRequest, content.ValidityError());
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(VerificationResponse), response);
			}
			if (content.DidClientObtainConsent() && !priorConsentEnabled) {
				ApplyResponse(HttpStatusCode.BadRequest, "Prior consent feature not enabled for this merchant.");
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(VerificationResponse), response);
			}
			// Next initialize client cell if it doesn't exist.
			if (!InitClientCell(cell, content.label, content.language, content.accountNumber,
				content.dob, content.VariablesAsJSON(), content.userId, content.expecting,
				content.IsAccount(), content.IsMarketing(), content.DidClientObtainConsent(), content.crumb)) {
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(VerificationResponse), response);
			}
			WriteCellTags(content.tags);
			SyncClientVariables(content.variables);
			// Returns 202 rather than an error, but statusError still carries the message to the
			// caller.
			if (content.IsMarketing() && marketed) {
				ApplyResponse(HttpStatusCode.Accepted,
					"Cell already verified for promotions and discounts from this merchant.");
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(VerificationResponse), response);
			}
			if (content.IsAccount() && account) {
				ApplyResponse(HttpStatusCode.Accepted,
				"Cell has already been verified for account messages from this merchant.");
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(VerificationResponse), response);
			}
			if (IsDIdUnknown(content.did)) {
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(VerificationResponse), response);
			}

			// A null did or language in the request keeps the values already held.
			currentDId = content.did ?? currentDId;
			language = content.language ?? language;
			// Picks the opt-in prompt by consent scope. For example, account only gives
			// opt-account-only, marketing only gives opt-promo-only, and both give opt-all.
			string message = string.Format(LookupMessage("opt-all"), clientName);
			if (content.IsAccountOnly()) {
				message = string.Format(LookupMessage("opt-account-only"), clientName);
			}
			else if (content.IsMarketingOnly()) {
				message = string.Format(LookupMessage("opt-promo-only"), clientName);
			}
			// When the client already obtained consent, a welcome text replaces the prompt and
			// also carries the formatted phone number. For example, account plus marketing gives
			// welcome-all, and account only gives welcome-account-only.
			if (content.DidClientObtainConsent()) {
				string label = Utilities.FormatPhone(cell);
				message = string.Format(LookupMessage("welcome-promo-only"), label, clientName);
				if (content.IsAccount() && content.IsMarketing()) {
					message = string.Format(LookupMessage("welcome-all"), label, clientName);
				}
				else if (content.IsAccountOnly()) {
					message = string.Format(LookupMessage("welcome-account-only"), label, clientName);
				}
			}
			// The message is recorded only after a successful dispatch, so a failed send leaves no
			// history row.
			if (!Dispatch(cell, message, null)) {
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(VerificationResponse), response);
			}
			Record(cell, message, string.Empty, null, false, true,
				content.IsAccount(), content.IsMarketing(), false, false, null, false,
				false, false, false, false, false, content.crumb);

			Dispose();
			return AssembleResponse(typeof(VerificationResponse), response);
		}

		/// <summary>
		/// Reports a cell's verification state. The cell check runs with false. IsCellVerified
		/// fills the response and sets the status, and anything other than 200 is returned as an
		/// error.
		/// </summary>
		public Message Verified(string cell)
		{
			currentCell = cell;
			VerifiedResponse response = new VerifiedResponse();

			if (DataResourceNotAvailable() || IsInMaintenanceMode() || IsNotAuthorized() ||
				IsCellInvalid(cell, false)) {
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(VerifiedResponse), response);
			}
			IsCellVerified(cell, response);
			if (ctx.OutgoingResponse.StatusCode != HttpStatusCode.OK) {
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(VerifiedResponse), response);
			}
			// Serialized as the lowercase string "true" or "false".
			response.confirmed = IsCellConfirmed(cell).ToString().ToLower();
			// Clears the status set during the lookups so the successful response goes out with a
			// clean status.
			ResetResponse();
			
			Dispose();
			return AssembleResponse(typeof(VerifiedResponse), response);
		}

		/// <summary>
		/// Sends a message to a known cell. The guards, validation, DID check, consent block check,
		/// time check and security filters must all pass before dispatch.
		/// </summary>
		public Message Send(string cell, Stream contents)
		{
			currentCell = cell;
			SendResponse response = new SendResponse();

			if (DataResourceNotAvailable() || IsInMaintenanceMode() || IsNotAuthorized() ||
				IsCellInvalid(cell) || IsCellUnknown(cell)) {
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(SendResponse), response);
			}
			object contentObject = DeserializeContents(typeof(SendRequest), contents);
			if (contentObject == null) {
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(SendResponse), response);
			}
			SendRequest content = (SendRequest)contentObject;
			// An empty sender defaults to the authenticated user's name before validation runs.
			if (string.IsNullOrEmpty(content.sender)) {
				content.sender = userName;
			}
			if (content.IsNotValid()) {
				ApplyResponse(HttpStatusCode.BadRequest, content.ValidityError());
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(SendResponse), response);
			}
			if (IsDIdUnknown(content.did)) {
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(SendResponse), response);
			}
			// Blocking depends on whether this send is marketing.
			if (IsCellBlocked(content.IsMarketing())) {
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(SendResponse), response);
			}
			// Comments are passed to the time check, which lets it treat them apart from outbound
			// texts.
			if (IsTimeBlocked(content.IsComment())) {
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(SendResponse), response);
			}
			// Runs the outbound filters and fills filterReasons. All reasons are joined into one
			// 403 message.
			FilterMessage(content.contents, cell, false);
			if (filterReasons != null && filterReasons.Count > 0) {
				ApplyResponse(HttpStatusCode.Forbidden,
					string.Format("Message failed one or more security filters. {0} No message sent.",
						string.Join(" ", filterReasons.ToArray())));
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(SendResponse), response);
			}
			// Non-dispatchable content is still recorded below; only dispatchable content must
			// reach the provider.
			if (content.Dispatchable() && !Dispatch(cell, content.contents, content.did)) {
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(SendResponse), response);
			}
			// Marks the record as marketing either by request or when the cell is opted in only
			// for marketing. For example, account=false and marketed=true marks even a
			// non-marketing send.
			bool markedSend = content.IsMarketing() || (!account && marketed);
			Record(cell, content.contents, content.sender, content.did, false, false,
				false, markedSend, false, content.IsComment(), content.reminderId, content.IsReminder(),
				false, false, false, false, false, null);
			Dispose();
			return AssembleResponse(typeof(SendResponse), response);
		}

		/// <summary>
		/// Handles an inbound text. The cell must be confirmed. An unknown cell is created with its
		/// own number as label and the default expected replies. The text is filtered and checked
		/// for a keyword, recorded with the keyword's flags, and the keyword is then processed
		/// before push and notification run.
		/// </summary>
		public Message Received(string cell, Stream contents)
		{
			currentCell = cell;
			ReceivedResponse response = new ReceivedResponse();

			if (DataResourceNotAvailable() || IsInMaintenanceMode() || IsNotAuthorized() ||
				IsCellInvalid(cell) || !IsCellConfirmed(cell)) {
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(ReceivedResponse), response);
			}
			object contentObject = DeserializeContents(typeof(ReceivedRequest), contents);
			if (contentObject == null) {
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(ReceivedResponse), response);
			}
			ReceivedRequest content = (ReceivedRequest)contentObject;
			if (content.IsNotValid() || IsDIdUnknown(content.did)) {
				ApplyResponse(HttpStatusCode.BadRequest, content.ValidityError());
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(ReceivedResponse), response);
			}
			bool succeeded = !IsCellUnknown(cell);
			if (!succeeded) {
				// The unknown-cell status is cleared, so a failed initialization reports its own.
				ResetResponse();
				// Creates the cell with no language, account or variables, and with account,
				// marketing and consent all false.
				succeeded = InitClientCell(cell, cell, null, null, null, null, null, DEFAULT_EXPECTED_RESPONSE, false, false, false, null);
			}
			if (!succeeded) {
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(ReceivedResponse), response);
			}
			ResetResponse();
			currentDId = content.did;
			// For example, a five-digit DID sets isShortCode, while an eleven-digit long code does
			// not.
			isShortCode = currentDId.Length >= SHORT_CODE_MIN_LENGTH && currentDId.Length <= SHORT_CODE_MAX_LENGTH;
			// Inbound filtering returns the text to store, which may differ from what arrived.
			content.contents = FilterMessage(content.contents, cell, true);
			ISmsKeyword keyword = IsKeyword(cell, content.contents);
			if (keyword != null) {
				Record(cell, content.contents, null, null, true, false, false, false, true, false, null, false,
					keyword.IsPay(), keyword.IsPayOption(), keyword.IsSubscribe(), keyword.IsHelp(), keyword.IsStop(), null);
			}
			else {
				Record(cell, content.contents, null, null, true, false, false, false, false, false, null, false,
					false, false, false, false, false, null);
			}
			// Runs after Record so the inbound message is stored before any keyword action acts on
			// it.
			if (keyword != null) {
				keyword.Process();
			}
			Push();
			Notify(content.contents, keyword);

			Dispose();
			return AssembleResponse(typeof(ReceivedResponse), response);
		}

		/// <summary>
		/// Stops account and/or marketing messages to a known cell as the validated request
		/// specifies.
		/// </summary>
		public Message Stop(string cell, Stream contents)
		{
			currentCell = cell;
			StopResponse response = new StopResponse();

			if (DataResourceNotAvailable() || IsInMaintenanceMode() || IsNotAuthorized() ||
				IsCellInvalid(cell) || IsCellUnknown(cell)) {
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(StopResponse), response);
			}
			object contentObject = DeserializeContents(typeof(StopRequest), contents);
			if (contentObject == null) {
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(StopResponse), response);
			}
			StopRequest content = (StopRequest)contentObject;
			if (content.IsNotValid()) {
				ApplyResponse(HttpStatusCode.BadRequest, content.ValidityError());
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(StopResponse), response);
			}
			// Automatically stop all communication when neither marketing nor account specified.
			if (!content.IsMarketing() && !content.IsAccount()) {
				content.account = bool.TrueString.ToLower();
				content.marketing = bool.TrueString.ToLower();
			}
			if (!StopCommunication(cell, content)) {
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(StopResponse), response);
			}
			Dispose();
			return AssembleResponse(typeof(StopResponse), response);
		}

		/// <summary>
		/// Pages through a cell's messages. id must parse as an unsigned integer, and 0 means no
		/// anchor. count is required only when id is 0. A "before" query needs id &gt; 0. An
		/// "after" query with id &gt; 0 always returns up to MAX_RECENTS.
		/// </summary>
		public Message Messages(string cell, string count, string id, string occurred)
		{
			currentCell = cell;
			HistoryResponse response = new HistoryResponse();

			if (DataResourceNotAvailable() || IsInMaintenanceMode() || IsNotAuthorized() || IsCellInvalid(cell) ||
				IsCellUnknown(cell) || IsOccuredInvalid(occurred)) {
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(HistoryResponse), response);
			}
			SyncTimezoneOffset();
			ulong idValue = 0;
			bool result = ulong.TryParse(id, out idValue);
			// The range comparisons span the whole ulong range, so only a parse failure rejects
			// here.
			if (!result || idValue < MIN_RECENT_ID || idValue > MAX_RECENT_ID) {
				ApplyResponse(HttpStatusCode.BadRequest,
					string.Format("Dispatch identity filter is missing or invalid. Expecting an integer greater than or equal {0}.",
						MIN_RECENT_ID));
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(HistoryResponse), response);
			}

			ushort countValue = 0;
			result = ushort.TryParse(count, out countValue);
			// With an anchor id, count is not checked. For example, id=42 with no count leaves
			// countValue at 0 unless the "after" rule below raises it.
			if (idValue <= 0) {
				if (!result || countValue < MIN_RECENTS || countValue > MAX_RECENTS) {
					ApplyResponse(HttpStatusCode.BadRequest,
						string.Format("Message count is required when no id is given. Expecting an integer between {0} and {1}.",
							MIN_RECENTS, MAX_RECENTS));
					response.error = statusError;
					Dispose();
					return AssembleResponse(typeof(HistoryResponse), response);
				}
			}
			if (idValue <= 0 && occurred.ToLower().Equals(OCCUR_BACK_KEYWORD)) {
				ApplyResponse(HttpStatusCode.BadRequest,
					"Message id is required to be greater than zero when occurred equals before.");
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(HistoryResponse), response);
			}
			// For example, id=42 and occurred=after sets countValue to 20 whatever count was
			// given.
			if (idValue > 0 && occurred.ToLower().Equals(OCCUR_FORWARD_KEYWORD)) {
				countValue = MAX_RECENTS;
			}

			// The last argument is true only for "before", which selects backward paging.
			List<SMSMessage> messages = AcquireRecentDispatches(cell, countValue, idValue, occurred.ToLower().Equals(OCCUR_BACK_KEYWORD));
			if (messages == null) {
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(HistoryResponse), response);
			}
			foreach (SMSMessage message in messages) {
				response.messages.Add(message);
			}

			Dispose();

			// Forward polling results change often, so browser caching is disabled for them.
			if (occurred.ToLower().Equals(OCCUR_FORWARD_KEYWORD)) {
				DenyBrowserCache();
			}

			return AssembleResponse(typeof(HistoryResponse), response);
		}

		/// <summary>
		/// Returns a cell's messages between two dates. IsDateRangeInvalid parses from and to into
		/// the ref variables and sets the error status on failure.
		/// </summary>
		public Message History(string cell, string from, string to)
		{
			currentCell = cell;
			HistoryResponse response = new HistoryResponse();

			if (DataResourceNotAvailable() || IsInMaintenanceMode() || IsNotAuthorized() || IsCellInvalid(cell) ||
				IsCellUnknown(cell)) {
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(HistoryResponse), response);
			}
			DateTime startDate = DateTime.MinValue;
			DateTime endDate = DateTime.MinValue;

			if (IsDateRangeInvalid(from, to, ref startDate, ref endDate)) {
				response.error = statusError;
				return AssembleResponse(typeof(HistoryResponse), response);
			}
			SyncTimezoneOffset();
			List<SMSMessage> messages = AcquireHistory(cell, startDate, endDate);
			if (messages == null) {
				response.error = statusError;
				return AssembleResponse(typeof(HistoryResponse), response);
			}
			foreach (SMSMessage message in messages) {
				response.messages.Add(message);
			}

			Dispose();
			DenyBrowserCache();

			return AssembleResponse(typeof(HistoryResponse), response);
		}

		/// <summary>
		/// Reads the client's time zone offset from the request header. A missing header keeps the
		/// current value. A present but non-integer value resets timeZoneOffset to 0, because
		/// TryParse writes 0 on failure.
		/// </summary>
		private void SyncTimezoneOffset()
		{
			if (ctx.IncomingRequest.Headers == null || ctx.IncomingRequest.Headers.Count <= 0) {
				return;
			}
			string value = ctx.IncomingRequest.Headers.Get(HTTP_HEADER_TIME_ZONE_OFFSET);
			if (string.IsNullOrEmpty(value)) {
				return;
			}

			int.TryParse(value, out timeZoneOffset);
		}

		/// <summary>
		/// Builds the UI snapshot from three lists: sessions, recents and awaiting items. A null
		/// list means the query failed and ends the response with the error.
		/// </summary>
		public Message Ui()
		{
			UiResponse response = new UiResponse();

			if (DataResourceNotAvailable() || IsInMaintenanceMode() || IsNotAuthorized() || IsUserInvalid()) {
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(UiResponse), response);
			}
			SyncTimezoneOffset();
			DenyBrowserCache();

			List<UiSession> sessions = AcquireUiSessions();
			if (sessions == null) {
				response.error = statusError;
				return AssembleResponse(typeof(UiResponse), response);
			}
			foreach (UiSession session in sessions) {
				response.sessions.Add(session);
			}

			List<UiRecent> recents = AcquireUiRecents();
			if (recents == null) {
				response.error = statusError;
				return AssembleResponse(typeof(UiResponse), response);
			}
			foreach (UiRecent recent in recents) {
				response.recents.Add(recent);
			}

			List<UiAwait> awaits = AcquireUiAwaits();
			if (awaits == null) {
				response.error = statusError;
				return AssembleResponse(typeof(UiResponse), response);
			}
			foreach (UiAwait idle in awaits) {
				response.awaits.Add(idle);
			}

			Dispose();
			return AssembleResponse(typeof(UiResponse), response);
		}

		/// <summary>
		/// Applies a validated UI session change for a known cell.
		/// </summary>
		public Message UiModify(string cell, Stream contents)
		{
			currentCell = cell;
			UiModifyResponse response = new UiModifyResponse();

			if (DataResourceNotAvailable() || IsInMaintenanceMode() || IsNotAuthorized() || IsUserInvalid() ||
				IsCellInvalid(cell) || IsCellUnknown(cell)) {
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(UiModifyResponse), response);
			}
			object contentObject = DeserializeContents(typeof(UiModifyRequest), contents);
			if (contentObject == null) {
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(UiModifyResponse), response);
			}
			UiModifyRequest content = (UiModifyRequest)contentObject;
			if (content.IsNotValid()) {
				ApplyResponse(HttpStatusCode.BadRequest, content.ValidityError());
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(UiModifyResponse), response);
			}
			if (!ModifyUiSession(cell, content)) {
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(UiModifyResponse), response);
			}

			Dispose();
			return AssembleResponse(typeof(UiModifyResponse), response);
		}

		/// <summary>
		/// Discards the UI session of a known cell. Caching is disabled first, so even error
		/// responses are not cached.
		/// </summary>
		public Message UiDiscard(string cell)
		{
			currentCell = cell;
			UiDiscardResponse response = new UiDiscardResponse();
			DenyBrowserCache();

			if (DataResourceNotAvailable() || IsInMaintenanceMode() || IsNotAuthorized() || IsUserInvalid() ||
				IsCellInvalid(cell) || IsCellUnknown(cell)) {
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(UiDiscardResponse), response);
			}
			if (!DiscardUiSession(cell)) {
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(UiDiscardResponse), response);
			}

			Dispose();
			return AssembleResponse(typeof(UiDiscardResponse), response);
		}

		/// <summary>
		/// Searches cells. The inquiry text comes from the If-Match header and is empty when that
		/// header is absent.
		/// </summary>
		public Message Cells()
		{
			CellsResponse response = new CellsResponse();

			if (DataResourceNotAvailable() || IsInMaintenanceMode() || IsNotAuthorized() || IsUserInvalid()) {
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(CellsResponse), response);
			}
			DenyBrowserCache();
			string txInquiry = ctx.IncomingRequest.Headers[HttpRequestHeader.IfMatch] ?? string.Empty;
			List<InquiryCell> cells = AcquireCells(txInquiry);
			if (cells == null) {
				response.error = statusError;
				return AssembleResponse(typeof(CellsResponse), response);
			}
			foreach (InquiryCell cell in cells) {
				response.matches.Add(cell);
			}

			Dispose();
			return AssembleResponse(typeof(CellsResponse), response);
		}

		/// <summary>
		/// Returns details for one known cell. AcquireCell fills the response, and a response that
		/// fails its own validation is reported as HTTP 500 with the response's error.
		/// </summary>
		public Message Cell(string cell)
		{
			currentCell = cell;
			CellResponse response = new CellResponse();

			if (DataResourceNotAvailable() || IsInMaintenanceMode() || IsNotAuthorized() || IsUserInvalid() ||
				IsCellInvalid(cell) || IsCellUnknown(cell)) {
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(CellResponse), response);
			}
			SyncTimezoneOffset();
			AcquireCell(cell, response);
			if (response.IsNotValid()) {
				ApplyResponse(HttpStatusCode.InternalServerError, response.error);
				return AssembleResponse(typeof(CellResponse), response);
			}

			Dispose();
			DenyBrowserCache();
			return AssembleResponse(typeof(CellResponse), response);
		}

		/// <summary>
		/// Creates or updates a cell on behalf of a user. The request object reports status and
		/// journal entries through events wired to this instance. It is validated with employees
		/// and the prior-consent setting. Init writes the cell, then tags and variables are synced.
		/// </summary>
		public Message CellInit(string cell, Stream contents)
		{
			currentCell = cell;
			CellInitResponse response = new CellInitResponse();
			// The first cell check runs with false. The full IsCellInvalid(cell) runs below only
			// when confirmation is needed.
			if (DataResourceNotAvailable() || IsInMaintenanceMode() || IsNotAuthorized() || IsUserInvalid() || IsCellInvalid(cell, false)) {
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(CellInitResponse), response);
			}
			SyncTimezoneOffset();
			object contentObject = DeserializeContents(typeof(CellInitRequest), contents);
			if (contentObject == null) {
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(CellInitResponse), response);
			}
			CellInitRequest content = (CellInitRequest)contentObject;
			// Lets the request's own validation and Init set HTTP status and write journal entries
			// through this instance.
			content.OnHttpResponse += new ApplyHttpResponse(ApplyResponse);
			content.OnPostEntry += new PostEntry(PostEntry);
			AcquireEmployees();
			// Note: validate Cell Init JSON content.
			if (content.IsNotValid(knownEmployees, priorConsentEnabled)) {
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(CellInitResponse), response);
			}
			// Note: mark the cell confirmed when no verification request is needed.
			if (!content.NeedsConfirmation()) {
				MarkCellConfirmed(cell, null, null, null);
			} else {
				if (IsCellInvalid(cell)) {
					response.error = statusError;
					Dispose();
					return AssembleResponse(typeof(CellInitResponse), response);
				}
			}
			if (!content.Init(dataView, clientId, cell, response)) {
				response.error = statusError;
				Dispose();
				return AssembleResponse(typeof(CellInitResponse), response);
			}
			// Tags are synced only after Init has succeeded.
			content.SyncTags(dataView, clientId);
			SyncClientVariables(content.variables);

			Dispose();
			return AssembleResponse(typeof(CellInitResponse), response);
		}
	}
}
