/*
 * Validation and data-access helpers for the message API, used by its request handlers to decide
 * whether a call may go ahead. Each check returns a bool, and on failure it sets the HTTP status
 * and message through ApplyResponse and usually logs through PostEntry, so a caller only has to
 * stop. IsCellUnknown and InitClientCell load per-request fields such as clientCellId, account and
 * marketed, which IsCellBlocked, StorePayCode and WriteCell later read, so a lookup must run
 * before them. Cell confirmation runs from a database check, to a provider HTTP lookup, to storing
 * a positive result. Before most database or provider calls, a number whose length equals
 * DEFAULT_CELL_PHONE_DIGITS gets a leading "1".
 */
namespace Zalneza.TextmaxxPro.Api
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Data;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Runtime.Serialization.Json;
    using System.ServiceModel.Web;
    using System.Text;
    using System.Xml;
    using Zalneza.Common.Utils;
    using Zalneza.Common.WebAppFramework;

    public partial class MessageApi : IMessageApi, IDisposable
    {
        /// <summary>
        /// Decides whether a number is a wireless phone: first through the database function, then
        /// through the provider when the database does not say yes. The outcome is cached in
        /// isACell and also returned. An empty number returns false without touching isACell.
        /// </summary>
        private bool IsCellConfirmed(string cell)
        {
            if (string.IsNullOrEmpty(cell))
                return false;

            if (cell.Length == DEFAULT_CELL_PHONE_DIGITS)
                cell = string.Format("1{0}", cell);

            IDbCommand dal = dataView.CreateCommand();
            dal.CommandType = CommandType.Text;
            dal.CommandText = "SELECT [dbo].FUNC_Is_Cell_Confirmed(@Cell)";
            Utilities.AttachParam(dal, "Cell", cell, DbType.String);
            bool isConfirmed = false;

            try
            {
                // ToString turns a DBNull result into an empty string, which TryParse leaves as
                // false. Only "True" or "False" text, in any case, parses to a value.
                bool.TryParse(dal.ExecuteScalar().ToString(), out isConfirmed);
            }
            catch (Exception x)
            {
                isConfirmed = false;
                // The status is set here, but the method still goes on to ask the provider below.
                this.ApplyResponse(System.Net.HttpStatusCode.InternalServerError, "Unable to confirm cell phone validity.");
                this.PostEntry("SYSTEM:ERROR", string.Format("Unable to confirm cell phone validity: {0}", x.Message));
            }
            finally
            {
                if (dal != null)
                {
                    dal.Dispose();
                    dal = null;
                }
            }

            // A false from the database means only "not yet recorded", so the provider is asked. A
            // positive provider answer is written back by MarkCellConfirmed, which lets later
            // calls stop at the database step.
            if (!isConfirmed)
                isConfirmed = this.IsNumberACellPhone(cell);

            this.isACell = isConfirmed;
            return isConfirmed;
        }

        /// <summary>
        /// Asks the provider whether the number is wireless. It posts the API key and the number to
        /// providerApiUrl joined with confirmMethodName, then hands the raw XML reply to
        /// CheckConfirmation. A transport failure returns false with a 500 status.
        /// </summary>
        private bool IsNumberACellPhone(string cell)
        {
            if (string.IsNullOrEmpty(cell))
                return false;

            if (cell.Length == DEFAULT_CELL_PHONE_DIGITS)
                cell = string.Format("1{0}", cell);

            // The URL is built by plain concatenation, so providerApiUrl must already end where
            // confirmMethodName should begin.
            HttpPostAdapter httpPost = new HttpPostAdapter(string.Format("{0}{1}", this.providerApiUrl, this.confirmMethodName));
            httpPost.AppendPostParameter("ApiKey", this.smsApiKey);
            httpPost.AppendPostParameter("PhoneNumber", string.Format("{0}", cell));
            string xmlResponse = null;

            try
            {
                xmlResponse = httpPost.Post();
            }
            catch (Exception x)
            {
                this.PostEntry("SYSTEM:ERROR", string.Format("Problem confirming number as a cell phone.: {0}", x.Message));
                this.ApplyResponse(System.Net.HttpStatusCode.InternalServerError, "Problem confirming number as a cell phone.");
                return false;
            }

            return this.CheckConfirmation(cell, xmlResponse);
        }

        /// <summary>
        /// Examines the confirmation response for any issues. Empty results are viewd as an error
        /// state.
        /// </summary>
        /// <param name="response">The confirmation response.</param>
        /// <param name="cell">The cell checked.</param>
        /// <returns>True if the cell is confirmed. False, therefore, is not an assertion.</returns>
        private bool CheckConfirmation(string cell, string response)
        {
            if (string.IsNullOrEmpty(response))
            {
                this.ApplyResponse(System.Net.HttpStatusCode.InternalServerError, "Cell phone confirmation response was empty.");
                return false;
            }

            XmlDocument doc = new XmlDocument();
            // With no resolver, LoadXml does not fetch external DTDs or entities named in the
            // provider's reply.
            doc.XmlResolver = null;

            try
            {
                doc.LoadXml(response);
            }
            catch (Exception x)
            {
                this.PostEntry("SYSTEM:WARNING", string.Format("Unable to parse cell confirmation response: {0}", x.Message));
                this.ApplyResponse(System.Net.HttpStatusCode.InternalServerError, "Unable to parse cell confirmation response.");
                return false;
            }

            // Any document that LoadXml accepts has a root element, so in practice this is true.
            // The false at the end covers only the other case.
            if (doc != null && doc.ChildNodes.Count > 0)
            {
                // ApiCallErrored inspects the reply first. When it reports an error, the method
                // stops with false before any Wireless lookup.
                if (this.ApiCallErrored(doc))
                    return false;

                // The elements of the reply are read in the root element's namespace. Binding that
                // URI to the prefix "meta" lets the XPath expressions below match them.
                XmlNamespaceManager xmlns = new XmlNamespaceManager(doc.NameTable);
                xmlns.AddNamespace("meta", doc.DocumentElement.NamespaceURI);
                XmlNode node = doc.SelectSingleNode("/meta:Response/meta:Wireless", xmlns);

                // A missing or empty Wireless element counts as a failure with a 500 status, not
                // as a "not wireless" answer.
                if (node == null || string.IsNullOrEmpty(node.InnerText))
                {
                    this.ApplyResponse(System.Net.HttpStatusCode.InternalServerError, "Unable to obtain wireless confirmation result.");
                    return false;
                }

                bool isCellResult = false;
                // Wireless text must be "true" or "false" in any case. Any other text leaves
                // parsed false, so the method returns false without recording anything.
                bool parsed = bool.TryParse(node.InnerText, out isCellResult);

                // At this point, since the provider says the cell is a 'wireless' type, record that
                // fact into the data model.
                if (parsed && isCellResult && this.dataView != null)
                {
                    // Company, RC and State are optional. Each stays null when its element is
                    // absent, and MarkCellConfirmed then leaves that parameter out of the call.
                    string carrier = null;
                    node = doc.SelectSingleNode("/meta:Response/meta:Company", xmlns);

                    if (node != null)
                        carrier = node.InnerText;

                    string city = null;
                    node = doc.SelectSingleNode("/meta:Response/meta:RC", xmlns);

                    if (node != null)
                        city = node.InnerText;

                    string state = null;
                    node = doc.SelectSingleNode("/meta:Response/meta:State", xmlns);

                    if (node != null)
                        state = node.InnerText;

                    this.MarkCellConfirmed(cell, carrier, city, state);
                }

                // The result is true only when the text parsed and said true. When dataView is
                // null, nothing is stored, but a true answer is still returned.
                return parsed && isCellResult;
            }

            return false;
        }

        /// <summary>
        /// Records a provider-confirmed wireless number through PROC_Mark_Cell_Confirmed. A
        /// database failure is only logged, not turned into a response status, so CheckConfirmation
        /// still reports the cell as confirmed.
        /// </summary>
        private void MarkCellConfirmed(string cell, string carrier, string city, string state)
        {
            IDbCommand dal = this.dataView.CreateCommand();
            dal.CommandType = CommandType.StoredProcedure;
            dal.CommandText = "PROC_Mark_Cell_Confirmed";
            Utilities.AttachParam(dal, "Cell", cell, DbType.String);

            // Empty carrier, city or state values are left off the call rather than sent as empty
            // strings.
            if (!string.IsNullOrEmpty(carrier))
                Utilities.AttachParam(dal, "Carrier", carrier, DbType.String);

            if (!string.IsNullOrEmpty(city))
                Utilities.AttachParam(dal, "City", city, DbType.String);

            if (!string.IsNullOrEmpty(state))
                Utilities.AttachParam(dal, "State", state, DbType.String);

            try
            {
                dal.ExecuteNonQuery();
            }
            catch (Exception x)
            {
                this.PostEntry("SYSTEM:ERROR", string.Format("Unable to mark cell phone confirmed: {0}", x.Message));
            }
            finally
            {
                if (dal != null)
                {
                    dal.Dispose();
                    dal = null;
                }
            }
        }

        /// <summary>
        /// Loads the merchant's stored metadata for a cell into this instance's fields. It returns
        /// true when no row exists or the lookup fails, and then sets a 403 status saying
        /// verification is required. An empty number counts as unknown.
        /// </summary>
        private bool IsCellUnknown(string cell)
        {
            if (string.IsNullOrEmpty(cell))
                return true;

            // Unlike the other cell methods here, this one filters the input through IntegerFilter
            // before checking its length and adding the "1" prefix.
            cell = Utilities.IntegerFilter(cell);

            if (cell.Length == DEFAULT_CELL_PHONE_DIGITS)
                cell = string.Format("1{0}", cell);

            IDbCommand dal = dataView.CreateCommand();
            dal.CommandType = CommandType.StoredProcedure;
            dal.CommandText = "PROC_Acquire_Client_Cell_Meta_Data";
            IDataReader reader = null;
            Utilities.AttachParam(dal, "ClientId", this.clientId, DbType.UInt32);
            Utilities.AttachParam(dal, "Cell", cell, DbType.String);
            bool unknown = true;
            // test only receives TryParse output. The two flags below depend just on whether the
            // parse succeeds.
            DateTime test = DateTime.MinValue;

            try
            {
                reader = dal.ExecuteReader();

                if (reader != null && reader.Read())
                {
                    // Each flag is parsed from the column's text, so bit columns must read back as
                    // "True" or "False". An unparsable value leaves the field false, or 0 for
                    // clientCellId.
                    ulong.TryParse(((IDataRecord)reader)["client_cell_id"].ToString(), out this.clientCellId);
                    bool.TryParse(((IDataRecord)reader)["is_account"].ToString(), out this.account);
                    bool.TryParse(((IDataRecord)reader)["is_marketed"].ToString(), out this.marketed);
                    bool.TryParse(((IDataRecord)reader)["pending_account_verify"].ToString(), out this.pendingAccountVerify);
                    bool.TryParse(((IDataRecord)reader)["pending_market_verify"].ToString(), out this.pendingMarketVerify);
                    bool.TryParse(((IDataRecord)reader)["recently_marketed"].ToString(), out this.recentlyMarketed);
                    bool.TryParse(((IDataRecord)reader)["account?"].ToString(), out this.accountOnFile);
                    bool.TryParse(((IDataRecord)reader)["pay?"].ToString(), out this.payCodePending);
                    // A DBNull date formats as an empty string and fails to parse. So wasAccount
                    // and wasMarketed are true only when the acceptance column holds a date.
                    this.wasAccount = DateTime.TryParse(string.Format("{0}", ((IDataRecord)reader)["accepted_account"]), out test);
                    this.wasMarketed = DateTime.TryParse(string.Format("{0}", ((IDataRecord)reader)["accepted_market"]), out test);
                    // A DBNull verify_with keeps whatever value verifyWith already had, rather
                    // than clearing it.
                    this.verifyWith = ((IDataRecord)reader)["verify_with"] != DBNull.Value ? ((IDataRecord)reader)["verify_with"].ToString() : this.verifyWith;
                    this.cellLabel = string.Format("{0}", ((IDataRecord)reader)["label"]);
                    this.accountNumber = string.Format("{0}", ((IDataRecord)reader)["account_number"]);
                    this.language = string.Format("{0}", ((IDataRecord)reader)["language"]);

                    // A DBNull variables column formats as an empty string and skips
                    // deserialization, leaving cellVariables unchanged.
                    string variablesJson = string.Format("{0}", ((IDataRecord)reader)["variables"]);

                    if (!string.IsNullOrEmpty(variablesJson))
                    {
                        DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(Dictionary<string, string>));

                        using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(variablesJson)))
                        {
                            try
                            {
                                // The column must hold JSON that DataContractJsonSerializer can
                                // read as a Dictionary<string, string>.
                                this.cellVariables = (Dictionary<string, string>)serializer.ReadObject(ms);
                            }
                            catch (Exception x)
                            {
                                // A bad variables payload is only a warning. The cell still counts
                                // as known, and cellVariables keeps its earlier value.
                                this.PostEntry("SYSTEM:WARNING", string.Format("Problem deserializing variables: {1}{0}{0}{2}", Environment.NewLine, x.Message, x.StackTrace));
                            }
                        }
                    }

                    unknown = false;
                }
            }
            catch (Exception x)
            {
                unknown = true;
                // On a database error, this 500 status is followed by the 403 below, because
                // unknown stays true.
                this.ApplyResponse(System.Net.HttpStatusCode.InternalServerError, "Unable to acquire client cell phone meta data.");
                this.PostEntry("SYSTEM:ERROR", string.Format("Unable to acquire client cell phone meta data: {0}", x.Message));
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader.Dispose();
                    reader = null;
                }

                if (dal != null)
                {
                    dal.Dispose();
                    dal = null;
                }
            }

            if (unknown)
                this.ApplyResponse(HttpStatusCode.Forbidden, "Cell phone is not known to merchant. An initial verification step is required.");

            return unknown;
        }

        /// <summary>
        /// SFS-752 - Block outbound on MARKET if the client has marketing revoked on the cell Also block if they have not have either ACCT
        /// or MARKET on the cell since we will not send out any messages at all.
        /// </summary>
        /// <param name="isMarketing"></param>
        /// <returns></returns>
        private bool IsCellBlocked(bool isMarketing)
        {
            // Sufficient Privs?
            if ((isMarketing && this.marketed) || (!isMarketing && (this.marketed || this.account)))
                return false;

            if (isMarketing)
                this.ApplyResponse(HttpStatusCode.Forbidden, "Cell phone no longer allows marketing messages. Try the verification step again if the recipient has indicated they want to receive marketing.");
            else
                this.ApplyResponse(HttpStatusCode.Forbidden, "Cell phone no longer allows communication. Try the verification step again if the recipient has indicated they want to communicate via SMS.");

            return true;
        }

        /// <summary>
        /// Blocks sends outside the allowed hours in the client's local time. Comments and
        /// demonstrative clients are never blocked. Local time is UTC plus timeZoneOffset hours.
        /// With an offset of -5 at 12:30 UTC, the hour is 7, which is below 8, so the send is
        /// blocked with a 403.
        /// </summary>
        private bool IsTimeBlocked(bool isComment)
        {
            if (isComment ||
                this.clientDemonstrative)
                return false;

            int hour;
            DateTime test = DateTime.UtcNow;
            test = test.AddHours(this.timeZoneOffset);
            hour = test.Hour;

            // The window runs from 8:00 up to, but not including, SEND_HOUR_RESTRICT_END. That end
            // hour itself is already blocked.
            if (hour < 8 || hour >= SEND_HOUR_RESTRICT_END)
            {
                HttpStatusCode code = HttpStatusCode.Forbidden;
                string text = "We apologize but communication is restricted to the hours of {0}AM to {1}PM based on the {2} timezone. Current time is {3:h:mm tt}.";
                // The message's hour figures are fixed arguments, and clientName fills the
                // timezone slot.
                this.ApplyResponse(code, string.Format(text, 8, 9, this.clientName, DateTime.UtcNow.AddHours(this.timeZoneOffset)));
                return true;
            }

            return false;
        }

        /// <summary>
        /// Creates or refreshes the client-cell link through PROC_Init_Client_Cell and loads
        /// clientCellId, account, marketed and cellExists from the returned row. It returns false
        /// only for an empty number or a database error.
        /// </summary>
        private bool InitClientCell(
            string cell,
            string label,
            string languagePref,
            string accountNo,
            string dob,
            string variables,
            string employeeUserId,
            string expecting,
            bool isAccount,
            bool isMarketing,
            bool withConsent,
            string crumb)
        {
            if (string.IsNullOrEmpty(cell))
                return false;

            if (cell.Length == DEFAULT_CELL_PHONE_DIGITS)
                cell = string.Format("1{0}", cell);

            bool ok = false;
            IDbCommand dal = dataView.CreateCommand();
            dal.CommandType = CommandType.StoredProcedure;
            dal.CommandText = "PROC_Init_Client_Cell";
            IDataReader reader = null;
            Utilities.AttachParam(dal, "ClientId", this.clientId, DbType.UInt32);
            Utilities.AttachParam(dal, "DispatchedBy", this.userId, DbType.UInt32);
            Utilities.AttachParam(dal, "Cell", cell, DbType.String);
            Utilities.AttachParam(dal, "Label", label, DbType.String);

            // Optional values are attached only when non-empty, so an empty string reaches the
            // procedure as an absent parameter rather than as an empty one.
            if (!string.IsNullOrEmpty(languagePref))
                Utilities.AttachParam(dal, "Language", languagePref, DbType.String);

            if (!string.IsNullOrEmpty(accountNo))
                Utilities.AttachParam(dal, "AccountNo", accountNo, DbType.String);

            // dob is passed as a string under DbType.DateTime. Converting it is left to
            // AttachParam and the data provider.
            if (!string.IsNullOrEmpty(dob))
                Utilities.AttachParam(dal, "DateOfBirth", dob, DbType.DateTime);

            if (!string.IsNullOrEmpty(variables))
                Utilities.AttachParam(dal, "Variables", variables, DbType.String);

            if (!string.IsNullOrEmpty(employeeUserId))
                Utilities.AttachParam(dal, "UserId", employeeUserId, DbType.UInt32);

            // VerifyWith, IsAccount, IsMarketing and WithPriorConsent are always sent. A null
            // expecting goes to AttachParam as null.
            Utilities.AttachParam(dal, "VerifyWith", expecting, DbType.String);
            Utilities.AttachParam(dal, "IsAccount", isAccount, DbType.Boolean);
            Utilities.AttachParam(dal, "IsMarketing", isMarketing, DbType.Boolean);
            Utilities.AttachParam(dal, "WithPriorConsent", withConsent, DbType.Boolean);

            if (!string.IsNullOrEmpty(crumb))
                Utilities.AttachParam(dal, "QueueId", crumb, DbType.String);

            try
            {
                reader = dal.ExecuteReader();

                if (reader != null && reader.Read())
                {
                    ulong.TryParse(string.Format("{0}", ((IDataRecord)reader)["client_cell_id"]), out this.clientCellId);
                    bool.TryParse(((IDataRecord)reader)["is_account"].ToString(), out this.account);
                    bool.TryParse(((IDataRecord)reader)["is_marketed"].ToString(), out this.marketed);
                    // cellExists comes from the procedure's found column, which tells the caller
                    // whether the link already existed before this call.
                    bool.TryParse(((IDataRecord)reader)["found"].ToString(), out this.cellExists);
                }

                // Success does not require a row. When none comes back, the fields keep their
                // previous values and the method still returns true.
                ok = true;
            }
            catch (Exception x)
            {
                this.ApplyResponse(System.Net.HttpStatusCode.InternalServerError, "Unable to initialize client cell.");
                this.PostEntry("SYSTEM:ERROR", string.Format("Unable to initialize client cell: {0}", x.Message));
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader.Dispose();
                    reader = null;
                }

                if (dal != null)
                {
                    dal.Dispose();
                    dal = null;
                }
            }

            return ok;
        }

        /// <summary>
        /// Checks that a DID belongs to the client and loads didHasNotifications. It returns true,
        /// with a 403, when no row comes back or the lookup fails. Unlike IsCellUnknown, an empty
        /// DID returns false, meaning "not unknown", and sets no status.
        /// </summary>
        private bool IsDIdUnknown(string did)
        {
            if (string.IsNullOrEmpty(did))
                return false;

            if (did.Length == DEFAULT_CELL_PHONE_DIGITS)
                did = string.Format("1{0}", did);

            IDbCommand dal = dataView.CreateCommand();
            dal.CommandType = CommandType.StoredProcedure;
            dal.CommandText = "PROC_Acquire_DId_Meta_Data";
            IDataReader reader = null;
            Utilities.AttachParam(dal, "ClientId", this.clientId, DbType.UInt32);
            // The "1" prefix is added before IntegerFilter runs, so the length test above sees the
            // raw input.
            Utilities.AttachParam(dal, "DId", Utilities.IntegerFilter(did), DbType.String);
            bool unknown = true;

            try
            {
                reader = dal.ExecuteReader();

                if (reader != null && reader.Read())
                {
                    bool.TryParse(string.Format("{0}", ((IDataRecord)reader)["has_notifications"]), out this.didHasNotifications);
                    unknown = false;
                }
            }
            catch (Exception x)
            {
                unknown = true;
                this.ApplyResponse(System.Net.HttpStatusCode.InternalServerError, "Unable to acquire linked did.");
                this.PostEntry("SYSTEM:ERROR", string.Format("Unable to acquire linked did: {0}", x.Message));
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader.Dispose();
                    reader = null;
                }

                if (dal != null)
                {
                    dal.Dispose();
                    dal = null;
                }
            }

            if (unknown)
                this.ApplyResponse(HttpStatusCode.Forbidden, "DId is not known to merchant. A sync with the provider may be required.");

            return unknown;
        }

        /// <summary>
        /// Inserts a payment for the current client cell and writes the new payment id into
        /// response.identity. It relies on clientCellId having been loaded earlier.
        /// </summary>
        private bool StorePayCode(PayRequest request, PayResponse response)
        {
            bool ok = false;
            IDbCommand dal = dataView.CreateCommand();
            dal.CommandType = CommandType.StoredProcedure;
            dal.CommandText = "PROC_Insert_Client_Cell_Payment";
            IDataReader reader = null;
            Utilities.AttachParam(dal, "ClientCellId", this.clientCellId, DbType.UInt64);
            Utilities.AttachParam(dal, "AccountId", request.accountId, DbType.UInt64);
            Utilities.AttachParam(dal, "UserId", this.userId, DbType.UInt32);
            Utilities.AttachParam(dal, "Code", request.payCode, DbType.String);
            Utilities.AttachParam(dal, "Amount", request.amountToPay, DbType.Decimal);

            if (!string.IsNullOrEmpty(request.note))
                Utilities.AttachParam(dal, "Note", request.note, DbType.String);

            if (!string.IsNullOrEmpty(request.reference))
                Utilities.AttachParam(dal, "Reference", request.reference, DbType.String);

            if (!string.IsNullOrEmpty(request.batch))
                Utilities.AttachParam(dal, "Batch", request.batch, DbType.String);
            ulong paymentId = 0;

            try
            {
                reader = dal.ExecuteReader();

                if (reader != null && reader.Read())
                {
                    ulong.TryParse(string.Format("{0}", ((IDataRecord)reader)["payment_id"]), out paymentId);
                    response.identity = paymentId.ToString();
                }

                // ok is set even when no row was read. The paymentId check below turns that case
                // into a failure.
                ok = true;
            }
            catch (Exception x)
            {
                this.ApplyResponse(System.Net.HttpStatusCode.InternalServerError, "Unable to store client cell payment.");
                this.PostEntry("SYSTEM:ERROR", string.Format("Unable to store client cell payment: {0}", x.Message));
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader.Dispose();
                    reader = null;
                }

                if (dal != null)
                {
                    dal.Dispose();
                    dal = null;
                }
            }

            // paymentId stays 0 when no row comes back, the id is not a number, or the insert
            // threw. In that last case the earlier 500 status is followed here by a 400.
            if (paymentId <= 0)
            {
                this.ApplyResponse(HttpStatusCode.BadRequest, "Unable to store client cell payment.");
                ok = false;
            }

            return ok;
        }

        /// <summary>
        /// Same check with zero rejected.
        /// </summary>
        private bool IsIntIdInvalid(string id)
        {
            return this.IsIntIdInvalid(id, false);
        }

        /// <summary>
        /// Returns true, with a 400, unless id is an all-digit string whose value fits in a uint.
        /// Zero is accepted only when allowZero is set. The checks run in order: missing, then
        /// characters, then parse, then range.
        /// </summary>
        private bool IsIntIdInvalid(string id, bool allowZero)
        {
            if (string.IsNullOrEmpty(id))
            {
                this.ApplyResponse(System.Net.HttpStatusCode.BadRequest, "Identity is missing.");
                return true;
            }

            string filtered = Utilities.IntegerFilter(id);

            // Any character that IntegerFilter would change or drop makes the id invalid.
            if (!id.Equals(filtered))
            {
                this.ApplyResponse(System.Net.HttpStatusCode.BadRequest, "Identity has invalid characters. Unsigned integer expected.");
                return true;
            }

            ulong identity = 0;
            // A digit string too long for a ulong fails here rather than at the size check.
            bool converted = ulong.TryParse(id, out identity);

            if (!converted)
            {
                this.ApplyResponse(System.Net.HttpStatusCode.BadRequest, string.Format("Identity did not parse. Unsigned integer expected."));
                return true;
            }

            // Do not allow negative values as they throw off the relational model.
            if (identity < 0 || (!allowZero && identity == 0))
            {
                this.ApplyResponse(System.Net.HttpStatusCode.BadRequest, "Identity is is out of range. Please check your submission.");
                return true;
            }

            // Digits that fit a ulong but exceed uint.MaxValue (4294967295) are rejected. For
            // example, "4294967296" fails here.
            if (identity > uint.MaxValue)
            {
                this.ApplyResponse(System.Net.HttpStatusCode.BadRequest, string.Format("Identity is to large. Unsigned integer less than {0:###,###,###,##0} expected.", uint.MaxValue));
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true unless the request carries an HTTP Basic Authorization header whose base64
        /// payload equals Utilities.SHA1Hash(id). Every 401 outcome also adds a WWW-Authenticate:
        /// Basic header.
        /// </summary>
        private bool IsMismatchedRequest(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                this.ApplyResponse(System.Net.HttpStatusCode.BadRequest, "Identity is missing.");
                return true;
            }

            // Examine request to ensure the api calling - the qid id - adheres to the context in
            // which it is bound (as in the hash used to confirm the caller). HTTP-BASIC.
            if (this.ctx == null)
            {
                this.ApplyResponse(System.Net.HttpStatusCode.InternalServerError, "Unable to obtain the http context.");
                return true;
            }

            string authHeader = ctx.IncomingRequest.Headers.Get("Authorization");

            if (string.IsNullOrEmpty(authHeader))
            {
                this.ctx.OutgoingResponse.Headers.Add("WWW-Authenticate", "Basic");
                this.ApplyResponse(System.Net.HttpStatusCode.Unauthorized, "Authorization header is missing.");
                return true;
            }

            // The header must split into exactly two space-separated tokens. The second token is
            // the base64 payload.
            string[] parts = authHeader.Split(" ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

            if (parts.Length != 2)
            {
                this.ctx.OutgoingResponse.Headers.Add("WWW-Authenticate", "Basic");
                this.ApplyResponse(System.Net.HttpStatusCode.Unauthorized, "Authorization header value is malformed, expected 'Basic <base64 encoded crc>'.");
                return true;
            }

            string crc = null;

            try
            {
                // Invalid base64 is caught and treated the same as an empty payload.
                crc = Encoding.UTF8.GetString(Convert.FromBase64String(parts[1]));
            }
            catch (Exception x)
            {
                this.PostEntry("SYSTEM:WARNING", string.Format("Unable to decode (base64) auth token: {0}", x.Message));
                crc = null;
            }

            if (string.IsNullOrEmpty(crc))
            {
                this.ctx.OutgoingResponse.Headers.Add("WWW-Authenticate", "Basic");
                this.ApplyResponse(System.Net.HttpStatusCode.Unauthorized, "Authorization header value is malformed; missing or invalid ApiKey. Please ensure it was base64 encoded.");
                return true;
            }

            // The API Key is simply a SHA1 hash of the string representation of the identity
            // issuing the request.
            if (!crc.Equals(Utilities.SHA1Hash(id)))
            {
                this.ctx.OutgoingResponse.Headers.Add("WWW-Authenticate", "Basic");
                this.ApplyResponse(System.Net.HttpStatusCode.Unauthorized, "Authorization failed.");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Validates the first language tag in an Accept-Language style value against the
        /// comma-separated list in the cell.data.languages app setting. An empty value is allowed.
        /// </summary>
        private bool IsLanguageInvalid(string language)
        {
            if (string.IsNullOrEmpty(language))
                return false;

            string[] prefs = language.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

            if (prefs == null || !prefs.Any())
                return false;

            // With "en-US;q=0.9,es", the first entry is "en-US;q=0.9". Cutting it at ";" and
            // trimming leaves "en-US", which is the only code checked, so "es" is ignored.
            string code = prefs[0].Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries)[0].Trim();

            // This check examines the system keys to ensure what was requested is a system key.
            // This will prevent attempts at setting garbage as values as the language field is
            // used to obtain a collection of cell/sms meta data.
            List<string> langs = new List<string>(ConfigurationManager.AppSettings["cell.data.languages"].Split(",".ToCharArray()));

            if (!langs.Contains(code))
            {
                this.ApplyResponse(System.Net.HttpStatusCode.BadRequest, "Language is not currently supported. Please check you request.");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Accepts only OCCUR_BACK_KEYWORD or OCCUR_FORWARD_KEYWORD, ignoring the case of the
        /// input.
        /// </summary>
        private bool IsOccuredInvalid(string occurred)
        {
            if (string.IsNullOrEmpty(occurred))
            {
                this.ApplyResponse(System.Net.HttpStatusCode.BadRequest, "Occured param is missing or empty. Expecting before or after.");
                return true;
            }

            // The input is lowercased but the keywords are not, so the constants must be lowercase
            // to ever match.
            if (!occurred.ToLower().Equals(OCCUR_BACK_KEYWORD) &&
                !occurred.ToLower().Equals(OCCUR_FORWARD_KEYWORD))
            {
                this.ApplyResponse(System.Net.HttpStatusCode.BadRequest, "Occured param is invalid. Expecting before or after.");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Case-insensitive membership check. For example, "Market" and "ALL" both pass.
        /// </summary>
        private bool IsTemplateTypeInvalid(string type)
        {
            if (string.IsNullOrEmpty(type))
            {
                this.ApplyResponse(System.Net.HttpStatusCode.BadRequest, "Type param is missing or empty. Expecting account, market or all.");
                return true;
            }

            if (!(new List<string> { "account", "market", "all" }).Contains(type.ToLower()))
            {
                this.ApplyResponse(System.Net.HttpStatusCode.BadRequest, "Type param is invalid. Expecting account, market or all.");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same pattern as the type check, with yes, no or all.
        /// </summary>
        private bool IsTemplateBroadcastInvalid(string broadcast)
        {
            if (string.IsNullOrEmpty(broadcast))
            {
                this.ApplyResponse(System.Net.HttpStatusCode.BadRequest, "Broadcast param is missing or empty. Expecting yes, no or all.");
                return true;
            }

            if (!(new List<string> { "yes", "no", "all" }).Contains(broadcast.ToLower()))
            {
                this.ApplyResponse(System.Net.HttpStatusCode.BadRequest, "Broadcast param is invalid. Expecting yes, no or all.");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same pattern, with own, lib or all.
        /// </summary>
        private bool IsTemplateSourceInvalid(string source)
        {
            if (string.IsNullOrEmpty(source))
            {
                this.ApplyResponse(HttpStatusCode.BadRequest, "Source param is missing or empty. Expecting own, lib or all.");
                return true;
            }

            if (!(new List<string>() { "own", "lib", "all" }).Contains(source.ToLower()))
            {
                this.ApplyResponse(HttpStatusCode.BadRequest, "Source param is invalid. Expecting own, lib or all.");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reads the cell's metadata with the same procedure as IsCellUnknown. Instead of setting
        /// fields, it hands the row to cellResponse.assemble along with timeZoneOffset. A missing
        /// row gives a 404. A database error gives a 500 and then the 404 as well.
        /// </summary>
        private bool AcquireCell(string cell, CellResponse cellResponse)
        {
            if (string.IsNullOrEmpty(cell))
                return false;

            // The number is not filtered through IntegerFilter here, so it must already be digits
            // only to match a stored cell.
            if (cell.Length == DEFAULT_CELL_PHONE_DIGITS)
                cell = string.Format("1{0}", cell);

            bool found = false;
            IDbCommand dal = this.dataView.CreateCommand();
            dal.CommandType = CommandType.StoredProcedure;
            dal.CommandText = "PROC_Acquire_Client_Cell_Meta_Data";
            Utilities.AttachParam(dal, "ClientId", this.clientId, DbType.UInt32);
            Utilities.AttachParam(dal, "Cell", cell, DbType.String);
            IDataReader reader = null;

            try
            {
                reader = dal.ExecuteReader();

                if (reader != null && reader.Read())
                {
                    cellResponse.assemble(reader, this.timeZoneOffset);
                    found = true;
                }
            }
            catch (Exception x)
            {
                this.ApplyResponse(System.Net.HttpStatusCode.InternalServerError, "Unable to locate cell meta data.");
                this.PostEntry("SYSTEM:ERROR", string.Format("Unable to locate cell meta data: {0}", x.Message));
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader.Dispose();
                    reader = null;
                }

                if (dal != null)
                {
                    dal.Dispose();
                    dal = null;
                }
            }

            if (!found)
                this.ApplyResponse(HttpStatusCode.NotFound, string.Format("Cell meta data {0} not found.", cell));

            return found;
        }

        /// <summary>
        /// Updates the stored cell through PROC_Modify_Client_Cell, using the clientCellId loaded
        /// by an earlier lookup, then writes the tags. Tags are written only when the cell update
        /// succeeds, and the result is WriteCellTags' result.
        /// </summary>
        private bool WriteCell(string cell, CellModifyRequest cellRequest)
        {
            if (string.IsNullOrEmpty(cell))
                return false;

            if (cell.Length == DEFAULT_CELL_PHONE_DIGITS)
                cell = string.Format("1{0}", cell);

            // The number is normalized before the null check, but nothing is sent for a null
            // request.
            if (cellRequest == null)
                return false;

            bool ok = false;
            IDbCommand dal = dataView.CreateCommand();
            dal.CommandType = CommandType.StoredProcedure;
            dal.CommandText = "PROC_Modify_Client_Cell";
            Utilities.AttachParam(dal, "ClientCellId", this.clientCellId, DbType.UInt64);
            Utilities.AttachParam(dal, "ClientId", this.clientId, DbType.UInt32);
            Utilities.AttachParam(dal, "Cell", cell, DbType.String);
            Utilities.AttachParam(dal, "Label", cellRequest.label, DbType.String);
            Utilities.AttachParam(dal, "Language", cellRequest.language, DbType.String);

            if (!string.IsNullOrEmpty(cellRequest.accountNumber))
                Utilities.AttachParam(dal, "AccountNumber", cellRequest.accountNumber, DbType.String);

            if (!string.IsNullOrEmpty(cellRequest.dob))
                Utilities.AttachParam(dal, "DateOfBirth", cellRequest.dob, DbType.DateTime);

            string recentEmp = null;

            // Only the last employee code matters. With employees ["A12", "B7"], recentEmp is
            // "B7".
            if (cellRequest.employees != null && cellRequest.employees.Length > 0)
                recentEmp = cellRequest.employees[cellRequest.employees.Length - 1];

            // If the most recent employee code is known, override the user id for better DB
            // validation.
            if (!string.IsNullOrEmpty(recentEmp) && this.knownEmployees != null && this.knownEmployees.ContainsKey(recentEmp))
                cellRequest.userId = this.knownEmployees[recentEmp].ToString();

            // The same id is sent under both UserId and UnpackedUserId.
            Utilities.AttachParam(dal, "UserId", cellRequest.userId, DbType.UInt32);
            Utilities.AttachParam(dal, "UnpackedUserId", cellRequest.userId, DbType.UInt32);
            // The procedure receives a false flag for every update made here.
            Utilities.AttachParam(dal, "ViralUserUpdate", bool.FalseString, DbType.Boolean);
            Utilities.AttachParam(dal, "Cleared", cellRequest.IsCleared(), DbType.Boolean);

            // A null or empty result from VariablesToJson leaves the Variables parameter off the
            // call.
            string variablesJson = cellRequest.VariablesToJson();

            if (!string.IsNullOrEmpty(variablesJson))
                Utilities.AttachParam(dal, "Variables", variablesJson, DbType.String);

            try
            {
                dal.ExecuteNonQuery();
                ok = true;
            }
            catch (Exception x)
            {
                this.ApplyResponse(System.Net.HttpStatusCode.InternalServerError, "Unable to modify cell.");
                this.PostEntry("SYSTEM:ERROR", string.Format("Unable to write cell: {0}", x.Message));
            }
            finally
            {
                if (dal != null)
                {
                    dal.Dispose();
                    dal = null;
                }
            }

            if (!ok)
                return false;

            return this.WriteCellTags(cellRequest.tags);
        }
    }
}
