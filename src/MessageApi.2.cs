using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.Xml.Serialization;
using System.Text;
using Zalneza.Common.Utils;

namespace Zalneza.TextmaxxPro.Api
{
    public partial class MessageApi : IMessageApi, IDisposable
    {
        /// <summary>
        /// Creates or modifies a client cell phone number, sending an opt-in confirmation to newly created cells.
        /// </summary>
        /// <param name="cell">Cell number to create or modify</param>
        /// <param name="contents">POST contents to validate and record</param>
        public Message CellModify(string cell, Stream contents)
        {
            currentCell = cell;

            // The checks run left to right and stop at the first failure. Since ApplyResponse
            // keeps only the first non-OK status, statusError carries that first check's reason.
            // currentCell is set above so that the cell checks can use it.
            if (DataResourceNotAvailable() || IsInMaintenanceMode() || IsNotAuthorized() || IsUserInvalid() || IsCellInvalid(cell) || IsCellUnknown(cell))
            {
                // statusError was filled by whichever check failed, so the error body repeats the
                // HTTP status description.
                var failResp = new CellModifyResponse {error = statusError};
                // Every exit path calls Dispose before the response is built. AssembleResponse
                // reads only ctx and the response object.
                Dispose();

                return AssembleResponse(typeof(CellModifyResponse), failResp);
            }

            // The timezone offset is synced only after the guards pass, so rejected requests never
            // touch it.
            SyncTimezoneOffset();
            DenyBrowserCache();

            // Fetch body and deserialize
            var deserialize = DeserializeContents(typeof (CellModifyRequest), contents);
            // A null result means DeserializeContents has already set a 400 status and its
            // message.
            if (deserialize == null)
            {
                var failResp = new CellModifyResponse {error = statusError};
                Dispose();

                return AssembleResponse(typeof(CellModifyResponse), failResp);
            }

            var request = (CellModifyRequest) deserialize;

            // The stored record is loaded first, and the request's changes are applied onto it.
            // The merged record is what gets validated and written.
            var cellRecord = LoadCell();
            // If LoadCell failed it returned null and already set a 500 status.
            request.ApplyModifications(cellRecord);

            // Obtain valid employee emails
            AcquireEmployees();

            // Perform validity checks
            if (request.IsNotValid(knownEmployees))
            {
                // This becomes the status only if nothing earlier already set a non-OK status.
                ApplyResponse(HttpStatusCode.BadRequest, request.ValidityError());
                
                var failResp = new CellModifyResponse {error = statusError};
                Dispose();

                return AssembleResponse(typeof(CellModifyResponse), failResp);   
            }

            // Create a new client cell
            if (!WriteCell(cell, cellRecord))
            {
                var failResp = new CellModifyResponse {error = statusError};
                Dispose();

                return AssembleResponse(typeof (CellModifyResponse), failResp);
            }

            // Variables are synced only after the cell write succeeds, so a failed write leaves
            // them untouched.
            SyncClientVariables(request.variables);

            // If this write operation was not the first, apply changes and return an empty response
            if (!cellRecord.IsNewCell(cell))
            {
                Dispose();

                return AssembleResponse(typeof (CellModifyResponse), new CellModifyResponse());
            }

            // Confirm cell is valid
            if (IsCellInvalid(cellRecord.cell))
            {
                var failResp = new CellModifyResponse {error = statusError};
                Dispose();

                return AssembleResponse(typeof(CellModifyResponse), failResp);
            }

            // The account-only wording is used when the cell is flagged for account messages but
            // not marketing. Every other combination gets the "opt-all" text. Both templates take
            // the client name as argument {0}.
            bool onlyAccount = !marketed && account;
            var confirmPair = string.Format(LookupMessage("opt-all"), clientName);
            if (onlyAccount)
            {
                confirmPair = string.Format(LookupMessage("opt-account-only"), clientName);
            }

            // Dispatch sends the SMS. A send failure ends the request before Record runs, so no
            // history row is written for an unsent confirmation.
            if (!Dispatch(cell, confirmPair, null))
            {
                var failResp = new CellModifyResponse {error = statusError};
                Dispose();

                return AssembleResponse(typeof (CellModifyResponse), failResp);
            }

            // Record logs the confirmation that was sent. The account and marketed flags are
            // passed through so the log reflects the opt-in state that was confirmed.
            Record(cell, confirmPair, string.Empty, null, false, true, account, marketed, false, false, null, false, false, false, false, false, false, null);
            Dispose();

            return AssembleResponse(typeof (CellModifyResponse), new CellModifyResponse());
        }
        
        /// <summary>
        /// Loads a client's cell phone number metadata.
        /// </summary>
        /// <returns>The loaded cell request, nothing on failure</returns>
        private CellModifyRequest LoadCell()
        {
            // Returns null when no row matches clientCellId or the query throws. The throw case
            // also sets a 500 status.
            var cmd = dataView.CreateCommand();
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = "PROC_Acquire_Client_Cell";

            Utilities.AttachParam(cmd, "ClientCellId", clientCellId, DbType.UInt64);

            IDataReader dr = null;
            CellModifyRequest req = null;

            try
            {
                dr = cmd.ExecuteReader();
                if (dr != null && dr.Read())
                {
                    req = new CellModifyRequest(dr);
                }
            }
            catch (Exception e)
            {
                PostEntry("SYSTEM:ERROR", string.Format("Unable to load cell: {0}", e.Message));

                ApplyResponse(HttpStatusCode.InternalServerError, "Unable to load cell.");
                req = null;
            }
            finally
            {
                // The reader is closed before the command is disposed.
                if (dr != null)
                {
                    dr.Close();
                    dr.Dispose();
                    dr = null;
                }

                if (cmd != null)
                {
                    cmd.Dispose();
                    cmd = null;
                }
            }

            return req;
        }

        /// <summary>
        /// Loads a client's employee email addresses and IDs.
        /// </summary>
        /// <returns>The dictionary of emails to user IDs</returns>
        private Dictionary<string, uint> AcquireEmployees()
        {
            // Returns null when there is no open connection. Callers then validate against a null
            // employee set.
            if (DataResourceNotAvailable() || dataView.State != ConnectionState.Open)
            {
                return null;
            }

            // A non-empty list is cached for the lifetime of this instance. An empty result is
            // fetched again on the next call.
            if (knownEmployees != null && knownEmployees.Count > 0)
            {
                return knownEmployees;
            }

            var cmd = dataView.CreateCommand();
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = "PROC_View_Client_User_Collection";

            IDataReader dr = null;
            knownEmployees = new Dictionary<string, uint>();

            Utilities.AttachParam(cmd, "ClientId", clientId, DbType.UInt32);

            try
            {
                dr = cmd.ExecuteReader();
                while (dr != null && dr.Read())
                {
                    uint value;
                    // A value that does not parse as uint is stored as 0, not rejected.
                    uint.TryParse(string.Format("{0}", dr["value"]), out value);

                    // Dictionary.Add throws on a duplicate email. The catch below then discards
                    // the whole list and leaves it null.
                    knownEmployees.Add(string.Format("{0}", dr["email"]), value);
                }
            }
            catch (Exception e)
            {
                PostEntry("SYSTEM:ERROR", string.Format("Unable to obtain client user list to validate employee emails: {0}", e.Message));

                // On any failure knownEmployees is null rather than partially filled.
                knownEmployees = null;
            }
            finally
            {
                if (dr != null)
                {
                    dr.Close();
                    dr.Dispose();
                    dr = null;
                }

                if (cmd != null)
                {
                    cmd.Dispose();
                    cmd = null;
                }
            }

            return knownEmployees;
        }

        /// <summary>
        /// Obtains a listing of pending awaits that I have been asked to respond to.
        /// </summary>
        public Message Awaits()
        {
            var response = new AwaitsResponse();

            // The user check is not part of this guard, unlike Recents.
            if (DataResourceNotAvailable() || IsInMaintenanceMode() || IsNotAuthorized())
            {
                response.error = statusError;
                Dispose();
                return AssembleResponse(typeof(AwaitsResponse), response);
            }

            SyncTimezoneOffset();

            response.awaits = AcquireUiAwaits();
            // A null list means the lookup failed. An empty list is still a success.
            if (response.awaits == null)
            {
                response.error = statusError;
                Dispose();
                return AssembleResponse(typeof (AwaitsResponse), response);
            }

            Dispose();

            // The no-cache header is set only on the success path.
            DenyBrowserCache();

            return AssembleResponse(typeof(AwaitsResponse), response);
        }

        /// <summary>
        /// Obtains a listing of recent outbound requests.
        /// </summary>
        public Message Recents()
        {
            var response = new RecentsResponse();

            if (DataResourceNotAvailable() || IsInMaintenanceMode() || IsNotAuthorized() || IsUserInvalid())
            {
                response.error = statusError;
                Dispose();
                return AssembleResponse(typeof(RecentsResponse), response);
            }

            response.recents = AcquireUiRecents();
            if (response.recents == null)
            {
                response.error = statusError;
                Dispose();
                return AssembleResponse(typeof (RecentsResponse), response);
            }

            Dispose();

            DenyBrowserCache();

            return AssembleResponse(typeof(RecentsResponse), response);
        }

        /// <summary>
        /// Obtains any messages, customer support emails and templates.
        /// </summary>
        /// <param name="type">The type of templates to fetch (message, client support)</param>
        /// <param name="source">The group to load templates for (toll-free, touch)</param>
        /// <param name="broadcast">The type of broadcast template the client requests (all, account-only)</param>
        public Message Templates(string type, string source, string broadcast)
        {
            var response = new TemplatesResponse();

            // The three template arguments are validated before any header is read.
            if (DataResourceNotAvailable() || IsInMaintenanceMode() || IsNotAuthorized() || IsTemplateTypeInvalid(type) || IsTemplateSourceInvalid(source) || IsTemplateBroadcastInvalid(broadcast))
            {
                response.error = statusError;
                Dispose();
                return AssembleResponse(typeof(TemplatesResponse), response);
            }

            DenyBrowserCache();

            // Override default language if request included this (ex. es-US)
            string ifMatch = ctx.IncomingRequest.Headers[HttpRequestHeader.IfMatch] ?? string.Empty; 
            string language = ctx.IncomingRequest.Headers[HttpRequestHeader.AcceptLanguage] ?? string.Empty;
            if (IsLanguageInvalid(language))
            {
                response.error = statusError;
                Dispose();
                return AssembleResponse(typeof(TemplatesResponse), response);
            }

            // Whatever AcquireTemplates returns is sent with the current status, so its failures
            // show only through the status it sets.
            response.templates = AcquireTemplates(type, source, broadcast, ifMatch, language);

            Dispose();
            
            return AssembleResponse(typeof(TemplatesResponse), response);
        }

        /// <summary>
        /// Obtains a single template object as provided.
        /// </summary>
        /// <param name="id">The unique identifier of the template to load</param>
        public Message Template(string id)
        {
            var response = new TemplateResponse();

            if (DataResourceNotAvailable() || IsInMaintenanceMode() || IsNotAuthorized() || IsIntIdInvalid(id))
            {
                response.error = statusError;
                Dispose();
                return AssembleResponse(typeof(TemplateResponse), response);
            }

            // AcquireTemplate fills the response in place and reports success with its return
            // value.
            if (!AcquireTemplate(id, response))
            {
                response.error = statusError;
                Dispose();

                return AssembleResponse(typeof(TemplateResponse), response);
            }

            Dispose();

            return AssembleResponse(typeof(TemplateResponse), response);
        }

        /// <summary>
        /// Generates a session token (AKA login).
        /// </summary>
        /// <param name="user">The email (not validated) of the user</param>
        /// <param name="pass">The password (not validated) of the user</param>
        /// <returns>The session token and expiration</returns>
        public Message Tokenize(string user, string pass)
        {
            var response = new TokenizeResponse();
            // The response object reports its own status and log entries through these handlers.
            // That lets it set the HTTP status even though it lives outside this class.
            response.OnHttpResponse += ApplyResponse;
            response.OnPostEntry += PostEntry;

            // Authorization is consulted only when IsNotReputable is true. A reputable user
            // reaches the credential check without it.
            if (DataResourceNotAvailable() || IsInMaintenanceMode() || (IsNotReputable(user) && IsNotAuthorized()) || AreInvalidCredentials(user, pass))
            {
                response.error = statusError;
                Dispose();

                return AssembleResponse(typeof (TokenizeResponse), response);
            }

            // The user agent and device token are handed to the token store along with the
            // credentials.
            response.Tokenize(dataView, clientId, user, pass, ctx.IncomingRequest.UserAgent, deviceToken);

            Dispose();

            return AssembleResponse(typeof (TokenizeResponse), response);
        }

        /// <summary>
        /// Discards a session token (AKA logout).
        /// </summary>
        public Message TokenDiscard()
        {
            var response = new TokenDiscardResponse();
            response.OnHttpResponse += ApplyResponse;
            response.OnPostEntry += PostEntry;

            // Logout requires a known device. DeviceDoesNotExist runs last because it hits the
            // database.
            if (DataResourceNotAvailable() || IsInMaintenanceMode() || IsNotAuthorized() || IsUserInvalid() || IsInvalidDevice() || DeviceDoesNotExist())
            {
                response.error = statusError;
                Dispose();

                return AssembleResponse(typeof (TokenDiscardResponse), response);
            }

            response.Discard(dataView, userId, deviceToken);

            Dispose();

            return AssembleResponse(typeof (TokenDiscardResponse), response);
        }

        /// <summary>
        /// Performs a check on the current user device.
        /// </summary>
        /// <returns>true if the device does not exist (or an internal error occurred), false otherwise</returns>
        private bool DeviceDoesNotExist()
        {
            // A missing token is rejected without a database call.
            if (string.IsNullOrEmpty(deviceToken))
            {
                ApplyResponse(HttpStatusCode.BadRequest, "Device token is missing or invalid.");
                return true;
            }

            var cmd = dataView.CreateCommand();
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = "SELECT [dbo].[FUNC_Does_User_Device_Exist](@UserId, @Token);";

            bool exists = false;

            Utilities.AttachParam(cmd, "UserId", userId, DbType.UInt32);
            Utilities.AttachParam(cmd, "Token", deviceToken, DbType.String);

            try
            {
                // The scalar is parsed with bool.TryParse, so only the text "True" or "False"
                // counts. Any other value leaves exists false.
                bool.TryParse(string.Format("{0}", cmd.ExecuteScalar()), out exists);
            }
            catch (Exception e)
            {
                // After a database error exists stays false, so the method reports the device as
                // missing. The 400 set below does not replace this 500, because only the first
                // non-OK status is kept.
                ApplyResponse(HttpStatusCode.InternalServerError, "Unable to check if user device exists.");
                PostEntry("SYSTEM:ERROR", string.Format("{0}: {1}", statusError, e.Message));
            }
            finally
            {
                if (cmd != null)
                {
                    cmd.Dispose();
                    cmd = null;
                }
            }

            if (exists) return false;

            ApplyResponse(HttpStatusCode.BadRequest, "Device does not exist.");
            return true;
        }

        /// <summary>
        /// Obtains a cell's account history.
        /// </summary>
        /// <param name="cell">Cell number to target accounts on</param>
        public Message Accounts(string cell)
        {
            currentCell = cell;
            var response = new AccountsResponse();

            if (DataResourceNotAvailable() || IsInMaintenanceMode() || IsNotAuthorized() || IsCellInvalid(cell) || IsCellUnknown(cell))
            {
                response.error = statusError;
                Dispose();

                return AssembleResponse(typeof (AccountsResponse), response);
            }

            var accounts = AcquireAccounts(cell);
            var routes = new Dictionary<string, List<Account>>();
            // Every account is returned. The route grouping below only decides which ones get a
            // bank name looked up.
            foreach (var account in accounts)
            {
                response.accounts.Add(account);

                // Cards and accounts without a route number have no bank to name.
                if (account.IsCard() || string.IsNullOrEmpty(account.route))
                {
                    continue;
                }
                
                // Collect all unique route information 
                if (routes.ContainsKey(account.route))
                {
                    routes[account.route].Add(account);
                }
                else
                {
                    routes.Add(account.route, new List<Account>());
                    routes[account.route].Add(account);
                }
            }

            // Load and assign bank names
            if (routes.Count > 0)
            {
                // The bank name lookup is skipped entirely when no account has a route.
                AssignBankNames(routes);
            }

            Dispose();

            DenyBrowserCache();

            return AssembleResponse(typeof (AccountsResponse), response);
        }

        /// <summary>
        /// Obtains a client's website variables.
        /// </summary>
        public Message ClientVariables()
        {
            var response = new VariablesResponse();

            if (DataResourceNotAvailable() || IsInMaintenanceMode() || IsNotAuthorized())
            {
                response.error = statusError;
                Dispose();

                return AssembleResponse(typeof (VariablesResponse), response);
            }
            
            DenyBrowserCache();

            AcquireClientVariables();
            // A null variable set returns an empty list with no error.
            if (clientVariables == null)
            {
                Dispose();
                return AssembleResponse(typeof (VariablesResponse), response);
            }

            // Variables that fail IsValid are dropped silently, not reported.
            foreach (var name in clientVariables.Keys)
            {
                var variable = new Variable(name, clientVariables[name]);
                if (variable.IsValid())
                {
                    response.variables.Add(variable);
                }
            }
            
            Dispose();
            
            return AssembleResponse(typeof (VariablesResponse), response);
        }

        /// <summary>
        /// Obtains a cell's client defined variables.
        /// </summary>
        /// <param name="cell">Cell number to target variables on</param>
        public Message Variables(string cell)
        {
            currentCell = cell;
            var response = new VariablesResponse();

            if (DataResourceNotAvailable() || IsInMaintenanceMode() || IsNotAuthorized() || IsCellInvalid(cell) || IsCellUnknown(cell))
            {
                response.error = statusError;
                Dispose();

                return AssembleResponse(typeof (VariablesResponse), response);
            }

            DenyBrowserCache();

            // cellVariables is not loaded in this method. It is expected to be populated by the
            // guard checks above; when null, an empty list is returned with no error.
            if (cellVariables == null)
            {
                Dispose();
                return AssembleResponse(typeof (VariablesResponse), response);
            }

            foreach (var name in cellVariables.Keys)
            {
                var variable = new Variable(name, cellVariables[name]);
                if (variable.IsValid())
                {
                    response.variables.Add(variable);
                }
            }

            Dispose();

            return AssembleResponse(typeof (VariablesResponse), response);
        }

        /// <summary>
        /// Stores an intent to pay code, returning the pay code to use in the SMS application.
        /// </summary>
        /// <param name="cell">Cell number to target PAY on</param>
        /// <param name="contents">POST contents to validate and record</param>
        public Message Pay(string cell, Stream contents)
        {
            currentCell = cell;
            var response = new PayResponse();

            // IsTimeBlocked(false) runs before the user and cell checks, so a blocked time window
            // is reported first.
            if (DataResourceNotAvailable() || IsInMaintenanceMode() || IsNotAuthorized() || IsTimeBlocked(false) || IsUserInvalid() || IsCellInvalid(cell) || IsCellUnknown(cell))
            {
                response.error = statusError;
                Dispose();

                return AssembleResponse(typeof (PayResponse), response);
            }

            var deserialize = DeserializeContents(typeof(PayRequest), contents);
            if (deserialize == null)
            {
                response.error = statusError;
                Dispose();

                return AssembleResponse(typeof (PayResponse), response);
            }

            var request = (PayRequest) deserialize;

            // The account on file is read into the request before validation, so IsNotValid checks
            // the merged values.
            AcquireAccount(cell, request);
            if (request.IsNotValid())
            {
                ApplyResponse(HttpStatusCode.BadRequest, request.ValidityError());

                response.error = statusError;
                Dispose();

                return AssembleResponse(typeof(PayResponse), response);   
            }

            // The pay code is stored before the SMS is sent. A failed send therefore leaves a
            // stored code with no message recorded.
            if (!StorePayCode(request, response))
            {
                response.error = statusError;
                Dispose();

                return AssembleResponse(typeof (PayResponse), response);            
            }

            // Format arguments in order: {0} client name, {1} amount, {2} type, {3} last four
            // digits, {4} pay code.
            var message = string.Format(LookupMessage("pay"), clientName, request.amountToPay, request.type, request.lastFour, request.payCode);

            if (!Dispatch(cell, message, null))
            {
                response.error = statusError;
                Dispose();

                return AssembleResponse(typeof (PayResponse), response);
            }

            Record(cell, message, string.Empty, null, false, true, false, true, false, false, null, false, true, false, false, false, false, null);
            Dispose();

            return AssembleResponse(typeof (PayResponse), response);
        }

        /// <summary>
        /// Obtains a user preference key's value.
        /// </summary>
        /// <param name="key">Key to lookup and view value</param>
        public Message Preference(string key)
        {
            var response = new PreferenceResponse();

            if (DataResourceNotAvailable() || IsInMaintenanceMode() || IsNotAuthorized() || IsUserInvalid() || IsPrefKeyInvalid(key))
            {
                response.error = statusError;
                Dispose();

                return AssembleResponse(typeof (PreferenceResponse), response);
            }

            SyncTimezoneOffset();

            // ReadPreference fills the response and sets any failure status itself.
            ReadPreference(key, response);
            Dispose();

            return AssembleResponse(typeof (PreferenceResponse), response);
        }

        /// <summary>
        /// Updates a user preference key's value.
        /// </summary>
        /// <param name="key">Key to lookup and view value</param>
        /// <param name="contents">POST contents to validate and record</param>
        public Message PreferenceModify(string key, Stream contents)
        {
            var response = new PreferenceModifyResponse();

            if (DataResourceNotAvailable() || IsInMaintenanceMode() || IsNotAuthorized() || IsUserInvalid() || IsPrefKeyInvalid(key))
            {
                response.error = statusError;
                Dispose();

                return AssembleResponse(typeof (PreferenceModifyResponse), response);
            }

            SyncTimezoneOffset();

            var deserialize = DeserializeContents(typeof(PreferenceModifyRequest), contents);
            if (deserialize == null)
            {
                response.error = statusError;
                Dispose();

                return AssembleResponse(typeof (PreferenceModifyResponse), response);
            }

            var request = (PreferenceModifyRequest) deserialize;
            if (request.IsNotValid())
            {
                ApplyResponse(HttpStatusCode.BadRequest, request.ValidityError());

                response.error = statusError;
                Dispose();

                return AssembleResponse(typeof(PreferenceModifyResponse), response);   
            }

            if (!WritePreference(key, request))
            {
                response.error = statusError;
                Dispose();

                return AssembleResponse(typeof (PreferenceModifyResponse), response);
            }

            Dispose();

            return AssembleResponse(typeof (PreferenceModifyResponse), response);
        }

        /// <summary>
        /// Discards a user preference key.
        /// </summary>
        /// <param name="key">Key to lookup and view value</param>
        public Message PreferenceDiscard(string key)
        {
            var response = new PreferenceDiscardResponse();

            if (DataResourceNotAvailable() || IsInMaintenanceMode() || IsNotAuthorized() || IsUserInvalid() || IsPrefKeyInvalid(key))
            {
                response.error = statusError;
                Dispose();

                return AssembleResponse(typeof (PreferenceDiscardResponse), response);
            }

            if (!DiscardPreference(key))
            {
                response.error = statusError;
                Dispose();

                return AssembleResponse(typeof (PreferenceDiscardResponse), response);
            }

            Dispose();

            return AssembleResponse(typeof (PreferenceDiscardResponse), response);
        }

        /// <summary>
        /// Deserialized the incoming request's body (XML or JSON) to an assembled request object.
        /// </summary>
        /// <param name="type">Indicates the type to deserialize the request body as</param>
        /// <param name="contents">Indicates the incoming contents</param>
        /// <returns>The deserialized object or nothing on failure</returns>
        private object DeserializeContents(Type type, Stream contents)
        {
            // A missing POST body returns null without setting a status, so the caller's
            // statusError may be empty.
            if (contents == null)
            {
                // POST body
                return null;
            }

            // The content type decides the parser, so a request without one is rejected before
            // reading the body.
            if (string.IsNullOrEmpty(ctx.IncomingRequest.ContentType))
            {
                ApplyResponse(HttpStatusCode.BadRequest, "Unknown format in request body contents. XML or JSON is expected. Ensure the Content-Type header is present.");
                return null;
            }

            object request = null;

            // Create a copy of contents and overwrite original request object (as necessary, has negative perforamnce impact)
            contents = AssembleRequestBody(contents);

            // The match is a prefix test on the lowercased header, so values that carry parameters
            // after the type still match.
            if (ctx.IncomingRequest.ContentType.ToLower().StartsWith(JSON_MIME_TYPE))
            {
                try
                {
                    var serializer = new DataContractJsonSerializer(type);
                    request = serializer.ReadObject(contents);
                }
                catch (Exception e)
                {
                    PostEntry("SYSTEM:WARNING", string.Format("Unable to parse JSON request body contents: {0}", e.Message));
                    ApplyResponse(HttpStatusCode.BadRequest, "Unable to parse JSON request body contents.");

                    request = null;
                }
            }
            else if (ctx.IncomingRequest.ContentType.ToLower().StartsWith(XML_MIME_TYPE))
            {
                try
                {
                    // XML bodies are read with XmlSerializer, while responses are written with
                    // DataContractSerializer. A request type's XML shape follows XmlSerializer
                    // rules.
                    var serializer = new XmlSerializer(type);
                    request = serializer.Deserialize(contents);
                }
                catch (Exception e)
                {
                    PostEntry("SYSTEM:WARNING", string.Format("Unable to parse XML request body contents: {0}", e.Message));
                    ApplyResponse(HttpStatusCode.BadRequest, "Unable to parse XML request body contents.");

                    request = null;
                }
            }
            else
            {
                ApplyResponse(HttpStatusCode.BadRequest, "Unknown format in request body contents. XML or JSON is expected. Ensure the Content-Type header is present.");
                request = null;
            }

            return request;
        }

        /// <summary>
        /// Converts a stream body into a usable stream format.
        /// </summary>
        /// <param name="contents">Indicates the original stream contents</param>
        /// <returns>A stream that can be reused</returns>
        private Stream AssembleRequestBody(Stream contents)
        {
            // Outside debug mode the original stream is parsed directly and requestBody is not
            // set.
            if (!inDebugMode)
            {
                // No need to deserizlize again, probably no errors here
                return contents;
            }

            // Read finite steam into a new stream and store for output in debug mode
            StreamReader sr = null;
            try
            {
                sr = new StreamReader(contents);
                requestBody = sr.ReadToEnd();

                // The copy is re-encoded as UTF-8, the encoding the parsers read.
                contents = new MemoryStream(Encoding.UTF8.GetBytes(requestBody));
            }
            catch (Exception e)
            {
                PostEntry("SYSTEM:WARNING", string.Format("Unable to convert request body contents: {0}", e.Message));
                // On failure, contents is returned as is, and it may already be partly or fully
                // read.
                requestBody = null;
            }
            finally
            {
                sr = null;
            }

            return contents;
        }

        /// <summary>
        /// Creates a message and the response context fires with desniarlized object.
        /// </summary>
        /// <param name="type">Indicates the serialized object type</param>
        /// <param name="responseObj">Indicates the object prepared for serialization and transmit</param>
        /// <returns>The results within a wrapped message</returns>
        private Message AssembleResponse(Type type, object responseObj)
        {
            // JSON is chosen only when the Accept header contains the JSON type. A missing Accept
            // header or any other value gets XML.
            if (ctx.IncomingRequest.Accept != null && ctx.IncomingRequest.Accept.Contains(JSON_MIME_TYPE))
            {
                var message = Message.CreateMessage(MessageVersion.None, "*", responseObj, new DataContractJsonSerializer(type));
                var respBody = new WebBodyFormatMessageProperty(WebContentFormat.Json); 

                // Without this property WCF would not write the body as JSON even with the JSON
                // serializer.
                message.Properties.Add("WebBodyFormatMessageProperty", respBody);

                // The content type is set only for JSON. The XML path leaves it to WCF.
                ctx.OutgoingResponse.ContentType = JSON_MIME_TYPE;

                return message;
            }

            // Format to XML
            return Message.CreateMessage(MessageVersion.None, "*", responseObj, new DataContractSerializer(type));
        }

        /// <summary>
        /// Applies a matching HTTP status code and optional description when overridding an API error.
        /// </summary>
        /// <param name="code">Http status code (if not 200 OK previously set)</param>
        /// <param name="description">Description of the code that can optionally be revealed</param>
        private void ApplyResponse(HttpStatusCode code, string description)
        {
            // Only the first failure is recorded. Once the status is not OK, later calls change
            // neither the status nor statusError, so a request reports its earliest error.
            if (ctx == null || ctx.OutgoingResponse.StatusCode != HttpStatusCode.OK)
            {
                return;
            }

            ctx.OutgoingResponse.StatusCode = code;

            statusError = description;
            // An OK code clears the description so no stale error is sent with a success.
            if (code == HttpStatusCode.OK)
            {
                statusError = string.Empty;
            } 
            
            // Unauthorized responses are never logged, even in debug mode.
            if (inDebugMode && code != HttpStatusCode.Unauthorized)
            {
                PostEntry("SYSTEM:WARNING", string.Concat(code, " ", description));
            }
        }

        /// <summary>
        /// Resets the response status after a valid response.
        /// </summary>
        private void ResetResponse()
        {
            // This is the only way to clear a failure status. It undoes what ApplyResponse would
            // otherwise keep.
            if (ctx == null || ctx.OutgoingResponse.StatusCode == HttpStatusCode.OK)
            {
                return;
            }

            ctx.OutgoingResponse.StatusCode = HttpStatusCode.OK;
            statusError = string.Empty;
        }


        /// <summary>
        /// Tests the API's data connection to Textmaxx Pro's database.
        /// </summary>
        /// <returns>true if the resource is not available, false otherwise</returns>
        private bool DataResourceNotAvailable()
        {
            // A null connection and a connection that is not open both produce a 500, each with
            // its own description.
            if (dataView == null)
            {
                ApplyResponse(HttpStatusCode.InternalServerError, "Data resource is not available.");
                return true;
            }

            if (dataView.State != ConnectionState.Open)
            {
                // Fail to internal server error on unknown exceptions (do not reveal internal failures)
                ApplyResponse(HttpStatusCode.InternalServerError, "Data resource is in an invalid state.");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Tests to ensure that any caller to the API is not blocked due to maintenance.
        /// </summary>
        /// <returns>true if in maintenance mode, false otherwise</returns>
        private bool IsInMaintenanceMode()
        {
            if (inMaintenanceMode)
            {
                ApplyResponse(HttpStatusCode.ServiceUnavailable, "The system is currently in maintenance mode and will be back up shortly.");
            }

            return inMaintenanceMode;
        }

        /// <summary>
        /// Tests to see whether this request is a message that should evoke a known action.
        /// </summary>
        /// <param name="cell">Indicates the cell number this request is sent from</param>
        /// <param name="message">Indicates the content to compare against</param>
        /// <returns>The class ISmsKeyword that was used, nothing if no match was made</returns>
        private ISmsKeyword IsKeyword(string cell, string message)
        {
            // The keyword list is built once per instance, using the first cell passed in. Later
            // calls with another cell reuse that list.
            if (keywords == null)
            {
                InitKeywords(cell);
            }

            // Perform a match test
            foreach (var keyword in keywords)
            {
                if (keyword.IsMatch(message))
                {
                    return keyword;
                }
            }

            return null;
        }

        /// <summary>
        /// Initializes the collection of known static keywords with the contextual variables as passed.
        /// </summary>
        /// <param name="cell">Indicates the target cell the message is being dispatched to</param>
        private void InitKeywords(string cell)
        {
            keywords = new List<ISmsKeyword>();

            // Verification replies are added first so they are matched before STOP, PAY and the
            // others while a verification is pending.
            if (pendingAccountVerify || pendingMarketVerify)
            {
                // Create by priority
                ISmsKeyword verifyKeyword = new VerifyKeyword(dataView, clientId, clientName, cell, verifyWith, pendingAccountVerify, pendingMarketVerify);

                verifyKeyword.OnPostEntry += PostEntry; 
                verifyKeyword.OnDispatch += Dispatch;
                verifyKeyword.OnRecord += Record; 
                verifyKeyword.OnMessageLookup += LookupMessage;

                keywords.Add(verifyKeyword);
            }

            if (account || marketed)
            {
                // STOP & END must work on account or marketed accounts only, else bypass
                ISmsKeyword stopKeyword = new StopKeyword(dataView, clientId, cell, marketed, account, recentlyMarketed);
                stopKeyword.OnPostEntry += PostEntry; 
                stopKeyword.OnDispatch += Dispatch;
                stopKeyword.OnRecord += Record;
                stopKeyword.OnMessageLookup += LookupMessage;

                keywords.Add(stopKeyword);

                // PAY is offered only to an opted-in cell that also has an account on file.
                if (accountOnFile)
                {
                    ISmsKeyword payKeyword = new PayKeyword(dataView, clientId, clientName, cell, cellVariables, PAY_CODE_PREFIX);

                    payKeyword.OnPostEntry += PostEntry;
                    payKeyword.OnDispatch += Dispatch;
                    payKeyword.OnRecord += Record;
                    payKeyword.OnMessageLookup += LookupMessage;

                    keywords.Add(payKeyword);
                }
            }

            // Subscribe is offered only when the cell is in neither list. wasAccount and
            // wasMarketed tell it what the cell previously had.
            if (!account && !marketed)
            {
                ISmsKeyword subscribeKeyword = new SubscribeKeyword(dataView, clientId, clientName, cell, wasAccount, wasMarketed);
                subscribeKeyword.OnPostEntry += PostEntry;
                subscribeKeyword.OnDispatch += Dispatch;
                subscribeKeyword.OnRecord += Record;
                subscribeKeyword.OnMessageLookup += LookupMessage;

                keywords.Add(subscribeKeyword);
            }

            // The pay code reply is matched only for account-enabled cells with a pay code
            // pending.
            if (account && payCodePending)
            {
                ISmsKeyword payCodeKeyword = new PayCodeKeyword(dataView, clientId, cell, PAY_CODE_PREFIX, timeZoneOffset);
                payCodeKeyword.OnPostEntry += PostEntry;
                payCodeKeyword.OnDispatch += Dispatch;
                payCodeKeyword.OnRecord += Record;
                payCodeKeyword.OnMessageLookup += LookupMessage;

                keywords.Add(payCodeKeyword);
            }

            // Default keyword
            ISmsKeyword helpKeyword = new HelpKeyword(dataView, cell);
            helpKeyword.OnPostEntry += PostEntry; 
            helpKeyword.OnDispatch += Dispatch;
            helpKeyword.OnRecord += Record; 
            helpKeyword.OnMessageLookup += LookupMessage;

            keywords.Add(helpKeyword);

            // Action keyword can be combined with others, test all times (even when not opted in or marketed)
            ISmsKeyword actionKeyword = new ActionKeyword(dataView, cell, clientId, currentDId, account, marketed);
            actionKeyword.OnPostEntry += PostEntry; 
            actionKeyword.OnDispatch += Dispatch;
            actionKeyword.OnRecord += Record; 
            actionKeyword.OnMessageLookup += LookupMessage;

            keywords.Add(actionKeyword);
            
            // INIT is added last and only for a cell with no opt-in and no pending verification,
            // so every other keyword takes precedence.
            if (!account && !marketed && !pendingAccountVerify && !pendingMarketVerify)
            {
                // Add any INIT 
                ISmsKeyword initKeyword = new InitKeyword(dataView, cell, clientName, string.Join(",", (AcquireEmployees() ?? new Dictionary<string, uint>()).Keys));
                initKeyword.OnPostEntry += PostEntry;
                initKeyword.OnDispatch += Dispatch;
                initKeyword.OnRecord += Record;
                initKeyword.OnMessageLookup += LookupMessage;

                keywords.Add(initKeyword);
            }
        }

        /// <summary>
        /// Initializes the collection of known filters.
        /// </summary>
        private void InitFilters()
        {
            // The two filters are applied in the order they are added here.
            filters = new List<IFilterMessages>();

            // Append new filters here
            IFilterMessages cardNumFilter = new CardNumberFilter();
            cardNumFilter.OnPostEntry += PostEntry;
            cardNumFilter.OnDispatch += Dispatch;
            cardNumFilter.OnRecord += Record;

            filters.Add(cardNumFilter);

            IFilterMessages routingFilter = new RoutingNumberFilter();
            routingFilter.OnPostEntry += PostEntry;
            routingFilter.OnDispatch += Dispatch;
            routingFilter.OnRecord += Record;

            filters.Add(routingFilter);
        }

        /// <summary>
        /// Test to see if this message should be filtered or not.
        /// </summary>
        /// <param name="message">The original message</param>
        /// <param name="cell">The target or source cell this message is being sent from</param>
        /// <param name="inbound">If the message is an inbound request (otherwise assumes outbound)</param>
        /// <returns>The filtered message as asterisks for all matched sensitive data</returns>
        private string FilterMessage(string message, string cell, bool inbound)
        {
            if (string.IsNullOrEmpty(message))
            {
                return message;
            }

            if (filters == null)
            {
                InitFilters();
            }

            // With no filters the message passes unchanged and filterReasons keeps its previous
            // contents.
            if (filters.Count <= 0)
            {
                return message;
            }
            
            // The reasons are reset on each filtered message, so they describe only the most
            // recent call.
            filterReasons = new List<string>();
            var result = message;

            foreach (var filter in filters)
            {
                // Filters are chained: each one sees the output of the one before it.
                result = filter.Filter(result, cell, inbound);

                if (filter.Filtered())
                {
                    filterReasons.Add(filter.Reason());
                }
            }

            return result;
        }

        /// <summary>
        /// Tests whether this cell number is verified by the target client.
        /// </summary>
        /// <param name="cell">Indicates the cell number to evaluate</param>
        private bool IsCellVerified(string cell)
        {
            return IsCellVerified(cell, null);
        }

        /// <summary>
        /// Tests whether this cell number is verified by the target client.
        /// </summary>
        /// <param name="cell">Indicates the cell number to evaluate</param>
        /// <param name="response">Store values to extract on success</param>
        private bool IsCellVerified(string cell, VerifiedResponse response)
        {
            if (string.IsNullOrEmpty(cell))
            {
                return false;
            }
            
            // A number of exactly DEFAULT_CELL_PHONE_DIGITS length gets a leading 1; any other
            // length is sent as given.
            if (cell.Length == DEFAULT_CELL_PHONE_DIGITS)
            {
                // Make assumption this is a US cell number
                cell = string.Concat("1", cell);
            }

            var cmd = dataView.CreateCommand();
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = "PROC_Is_Cell_Verified";

            Utilities.AttachParam(cmd, "ClientId", clientId, DbType.UInt32);
            Utilities.AttachParam(cmd, "Cell", cell, DbType.String);

            IDataReader dr = null;
            bool verified = false;
            string label = null;

            try
            {
                dr = cmd.ExecuteReader();
                if (dr != null && dr.Read())
                {
                    // An unparsable "verified" value counts as not verified.
                    bool.TryParse(dr["verified"].ToString(), out verified);
                    label = dr["label"].ToString();

                    // The response is filled only when a row was found. With no row it keeps its
                    // defaults and the method returns false.
                    if (response != null)
                    {
                        response.verified = verified.ToString().ToLower();
                        response.label = label;
                    }
                }
            }
            catch (Exception e)
            {
                verified = false;

                ApplyResponse(HttpStatusCode.InternalServerError, "Unable to verify cell phone.");
                PostEntry("SYSTEM:ERROR", string.Format("Unable to verify cell phone: {0}", e.Message));
            }
            finally
            {
                if (dr != null)
                {
                    dr.Close();
                    dr.Dispose();
                    dr = null;
                }

                if (cmd != null)
                {
                    cmd.Dispose();
                    cmd = null;
                }
            }

            return verified;
        }

        /// <summary>
        /// Tests whether this cell number is valid.
        /// </summary>
        /// <param name="cell">Indicates the cell number to evaluate</param>
        private bool IsCellInvalid(string cell)
        {
            return IsCellInvalid(cell, true);
        }

        /// <summary>
        /// Tests whether this cell number is valid.
        /// </summary>
        /// <param name="cell">Indicates the cell number to evaluate</param>
        /// <param name="confirm">Perform an extended length test</param>
        private bool IsCellInvalid(string cell, bool confirm)
        {
            if (string.IsNullOrEmpty(cell))
            {
                ApplyResponse(HttpStatusCode.BadRequest, "Cell phone number is missing.");
                return true;
            }

            // Strip non-integer characters
            var chars = Utilities.IntegerFilter(cell);
            if (ALLOWED_CELL_DIGIT_LENGTHS.Contains(chars.Length) == false)
            {
                // The error text lists every accepted length, joined with commas.
                string validLengths = string.Join(",", new List<int>(ALLOWED_CELL_DIGIT_LENGTHS).ConvertAll(i => i.ToString()).ToArray());
                ApplyResponse(HttpStatusCode.BadRequest, string.Format("Cell phone number is invalid, expecting ({0}) digits.", validLengths));

                return true;
            }

            // With confirm false, only the format is checked and the external confirmation is
            // skipped.
            if (!confirm)
            {
                return false;
            }

            // The confirmation is given the digits-only form, not the raw input.
            if (IsCellConfirmed(chars) == false)
            {
                ApplyResponse(HttpStatusCode.BadRequest, "Phone number could not be confirmed as a cell phone.");
                return true;
            }

            return false;
        }
    }
}
