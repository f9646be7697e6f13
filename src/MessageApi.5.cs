using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Net;
using System.ServiceModel.Web;
using System.Xml;
using System.Configuration;
using System.Xml.XPath;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Zalneza.Common.Enumerations;
using Zalneza.Common.Utils;

namespace Zalneza.TextmaxxPro.Api {
    /// <summary>
    /// API: Message
    /// </summary>
    public partial class MessageApi: IMessageApi {

        /// <summary>
        /// Returns the current user's recent cells, each row wrapped in UiRecent with
        /// timeZoneOffset. The result is null when userId is not positive (no response set) or when
        /// the query fails (500 set). An empty list means the query ran but no valid rows came
        /// back, so callers must tell null from empty.
        /// </summary>
        private List<UiRecent> AcquireUiRecents() {
            if(userId <= 0) { return null; }
            IDbCommand dataCmd = dataView.CreateCommand();
            dataCmd.CommandType = CommandType.StoredProcedure;
            dataCmd.CommandText = "PROC_Acquire_User_Cell_Recents";
            dataCmd.AttachParam("ClientId", clientId, DbType.UInt32);
            dataCmd.AttachParam("UserId", userId, DbType.UInt32);

            IDataReader dataRdr = null;
            List<UiRecent> dataItems = new List<UiRecent>();
            try {
                dataRdr = dataCmd.ExecuteReader();
                // The null test guards the read loop. Rows that fail IsValid are dropped silently,
                // so the list can be shorter than the row count.
                while(dataRdr != null && dataRdr.Read()) {
                    UiRecent metaData = new UiRecent(dataRdr, timeZoneOffset);
                    if(metaData.IsValid()) {
                        dataItems.Add(metaData);
                    }
                }
            } catch(Exception ex) {
                PostEntry("SYSTEM:ERROR", string.Format("Unable to obtain user cell recents: {0}", ex.Message));
                ApplyResponse(HttpStatusCode.InternalServerError, "Unable to obtain user cell recents.");
                // Returning null instead of the partial list throws away any rows read before the
                // failure.
                dataItems = null;
            } finally {
                // The reader is closed before the command is disposed, so the command is never
                // disposed while its reader is still open.
                if(dataRdr != null) {
                    dataRdr.Close(); dataRdr.Dispose(); dataRdr = null;
                }
                if(dataCmd != null) {
                    dataCmd.Dispose();
                    dataCmd = null;
                }				
            }
            return dataItems;
        }
        
        /// <summary>
        /// Works like AcquireUiRecents but is keyed on the client, so clientId is the required
        /// value here. It returns null when there is no client, and null with a 500 when the query
        /// fails.
        /// </summary>
        private List<UiAwait> AcquireUiAwaits() {
            if(clientId <= 0) { return null; }
            IDbCommand dataCmd = dataView.CreateCommand();
            dataCmd.CommandType = CommandType.StoredProcedure;
            dataCmd.CommandText = "PROC_Acquire_Client_Cell_Awaits";
            IDataReader dataRdr = null;
            dataCmd.AttachParam("ClientId", clientId, DbType.UInt32);
            // UserId is attached only when positive, so with no user the procedure receives
            // ClientId alone.
            if(userId > 0) {
                dataCmd.AttachParam("UserId", userId, DbType.UInt32);
            }

            List<UiAwait> dataItems = new List<UiAwait>();
            try {
                dataRdr = dataCmd.ExecuteReader();
                while(dataRdr != null && dataRdr.Read()) {
                    UiAwait metaData = new UiAwait(dataRdr, timeZoneOffset);
                    if(metaData.IsValid()) {
                        dataItems.Add(metaData);
                    }
                }
            } catch(Exception ex) {
                PostEntry("SYSTEM:ERROR", string.Format("Unable to obtain client cell awaits: {0}", ex.Message));
                ApplyResponse(HttpStatusCode.InternalServerError, "Unable to obtain client cell awaits.");
                dataItems = null;
            } finally {
                if(dataRdr != null) {
                    dataRdr.Close(); dataRdr.Dispose(); dataRdr = null;
                }
                if(dataCmd != null) {
                    dataCmd.Dispose();
                    dataCmd = null;
                }
            }
            return dataItems;
        }
        
        /// <summary>
        /// Searches the client's cells with free text. A null or empty inquiry skips both length
        /// checks. One or two characters, or more than INQUIRY_MAX_LENGTH, get a 400 and a null
        /// result.
        /// </summary>
        private List<InquiryCell> AcquireCells(string inquiry) {
            if(clientId <= 0) { return null; }
            
            if(!string.IsNullOrEmpty(inquiry) && inquiry.Length < 3) {
                ApplyResponse(HttpStatusCode.BadRequest, string.Format("Inquiry text is too short, expecting at least {0} characters.", 3));
                return null;
            }
            
            if(!string.IsNullOrEmpty(inquiry) && inquiry.Length > INQUIRY_MAX_LENGTH) {
                ApplyResponse(HttpStatusCode.BadRequest, string.Format("Inquiry text is too long, expecting {0} characters or fewer.", INQUIRY_MAX_LENGTH));
                return null;
            }
            
            string cell = null;
            // A leading run of at least four digits counts as a cell number. "5551 Smith" sends
            // Cell "5551" and Label "Smith". "555 Smith" has only three digits, so the whole text
            // goes as Label.
            Match m = Regex.Match(inquiry, @"^\d+");
            if(m.Success && m.Value.Length >= 4) {
                cell = m.Value;
                // Only the leading digit run is removed, so "1234 x1234" leaves Label "x1234".
                inquiry = inquiry.Substring(cell.Length).Trim();
            }
            
            IDbCommand dataCmd = dataView.CreateCommand();
            dataCmd.CommandType = CommandType.StoredProcedure;
            dataCmd.CommandText = "PROC_Acquire_Client_Cell_Hints";
            dataCmd.AttachParam("ClientId", clientId, DbType.UInt32);
            // Cell and Label are attached only when present. "12345" alone sends just Cell, and a
            // plain name sends just Label.
            if(!string.IsNullOrEmpty(cell)) {
                dataCmd.AttachParam("Cell", cell, DbType.String);
            }
            if(!string.IsNullOrEmpty(inquiry)) {
                dataCmd.AttachParam("Label", inquiry, DbType.String);
            }


            IDataReader dataRdr = null;
            List<InquiryCell> dataItems = new List<InquiryCell>();
            try {
                dataRdr = dataCmd.ExecuteReader();
                while(dataRdr != null && dataRdr.Read()) {
                    InquiryCell metaData = new InquiryCell(dataRdr);
                    if(metaData.IsValid()) {
                        dataItems.Add(metaData);
                    }
                }
            } catch(Exception ex) {
                PostEntry("SYSTEM:ERROR", string.Format("Unable to obtain client cell matches: {0}", ex.Message));
                ApplyResponse(HttpStatusCode.InternalServerError, "Unable to obtain client cell matches.");
                dataItems = null;
            } finally {
                if(dataRdr != null) {
                    dataRdr.Close(); dataRdr.Dispose(); dataRdr = null;
                }
                if(dataCmd != null) {
                    dataCmd.Dispose();
                    dataCmd = null;
                }
            }
            return dataItems;
        }
        
        /// <summary>
        /// Lists the accounts tied to one of the client's cells. It returns null when clientId is
        /// not positive or the cell is empty (no response set), and null with a 500 on a query
        /// failure.
        /// </summary>
        private List<Account> AcquireAccounts(string cell) {
            if(clientId <= 0) { return null; }
            if(string.IsNullOrEmpty(cell)) { return null; }
            // A cell exactly DEFAULT_CELL_PHONE_DIGITS long gets a leading 1; any other length is
            // sent unchanged. The other cell methods here apply the same rule.
            if(cell.Length == DEFAULT_CELL_PHONE_DIGITS) {
                cell = string.Format("1{0}", cell);
            }
            
            IDbCommand dataCmd = dataView.CreateCommand();
            dataCmd.CommandType = CommandType.StoredProcedure;
            dataCmd.CommandText = "PROC_Acquire_Client_Cell_Accounts";
            dataCmd.AttachParam("ClientId", clientId, DbType.UInt32);
            dataCmd.AttachParam("Cell", cell, DbType.String);

            IDataReader dataRdr = null;
            List<Account> dataItems = new List<Account>();
            try {
                dataRdr = dataCmd.ExecuteReader();
                while(dataRdr != null && dataRdr.Read()) {
                    Account metaData = new Account(dataRdr);
                    if(metaData.IsValid()) {
                        dataItems.Add(metaData);
                    }
                }
            } catch(Exception ex) {
                PostEntry("SYSTEM:ERROR", string.Format("Unable to obtain client cell accounts: {0}", ex.Message));
                ApplyResponse(HttpStatusCode.InternalServerError, "Unable to obtain client cell accounts.");
                dataItems = null;
            } finally {
                if(dataRdr != null) {
                    dataRdr.Close(); dataRdr.Dispose(); dataRdr = null;
                }
                if(dataCmd != null) {
                    dataCmd.Dispose();
                    dataCmd = null;
                }				
            }
            return dataItems;
        }
        
        /// <summary>
        /// Fills payRequest in place from the account that matches the cell and payRequest.token;
        /// callers read accountId, type, lastFour and payCode afterwards. Each row overwrites these
        /// fields, so the last row wins. With no rows, the fields keep whatever they held before.
        /// </summary>
        private void AcquireAccount(string cell, PayRequest payRequest) {
            if(clientId <= 0) { return; }
            if(string.IsNullOrEmpty(cell)) { return; }
            if(cell.Length == DEFAULT_CELL_PHONE_DIGITS) {
                cell = string.Format("1{0}", cell);
            }
            // A null payRequest is checked only after the cell is normalized. This early return,
            // like the two above it, sets no response.
            if(payRequest == null) { return; }
            
            IDbCommand dataCmd = dataView.CreateCommand();
            dataCmd.CommandType = CommandType.StoredProcedure;
            dataCmd.CommandText = "PROC_Acquire_Client_Cell_Account";
            dataCmd.AttachParam("ClientId", clientId, DbType.UInt32);
            dataCmd.AttachParam("Cell", cell, DbType.String);
            dataCmd.AttachParam("Identifier", payRequest.token, DbType.String);

            IDataReader dataRdr = null;
            try {
                dataRdr = dataCmd.ExecuteReader();
                while(dataRdr != null && dataRdr.Read()) {

                    payRequest.accountId = string.Format("{0}", dataRdr["account_id"]);
                    
                    string acctNum = string.Format("{0}", dataRdr["account_number"]);
                    // Enum.Parse throws on a value that is not in AccountTypes. The catch then
                    // nulls accountId and sets a 500.
                    AccountTypes acctType = (AccountTypes) Enum.Parse(typeof(AccountTypes), string.Format("{0}", dataRdr["account_type"]));
                    // "card" is the type for every account type other than Checking and Savings.
                    payRequest.type = "card";
                    switch(acctType) {
                        case(AccountTypes.Checking): {
                                payRequest.type = "checking account";
                        } break;
                        case(AccountTypes.Savings): {
                                payRequest.type = "savings account";
                        } break;
                    }
                    
                    acctNum = string.Format("{0}", dataRdr["account_number"]);
                    if(!string.IsNullOrEmpty(acctNum)) {
                        string key = ConfigurationManager.AppSettings["account.key"];
                        // The stored number is decoded with a key that is itself decoded from the
                        // account.key setting. Only the last four characters of the result leave
                        // this method.
                        acctNum = Utilities.Decode(acctNum, Utilities.Decode(key));
                        // A decoded number shorter than four characters leaves lastFour and
                        // payCode untouched.
                        if(!string.IsNullOrEmpty(acctNum) && acctNum.Length >= 4) {
                            payRequest.lastFour = acctNum.Substring(acctNum.Length - 4);
                            // payCode is PAY_CODE_PREFIX followed by the last four digits, so a
                            // last four of "6789" gives PAY_CODE_PREFIX + "6789".
                            payRequest.payCode = string.Format("{0}{1}", PAY_CODE_PREFIX, payRequest.lastFour);
                        }
                    }
                }
            } catch(Exception ex) {
                PostEntry("SYSTEM:ERROR", string.Format("Unable to obtain client cell account: {0}", ex.Message));
                ApplyResponse(HttpStatusCode.InternalServerError, "Unable to obtain client cell account.");
                // Only accountId is cleared on failure. type, lastFour and payCode may still hold
                // values set from earlier rows.
                payRequest.accountId = null;
            } finally {
                if(dataRdr != null) {
                    dataRdr.Close(); dataRdr.Dispose(); dataRdr = null;
                }
                if(dataCmd != null) {
                    dataCmd.Dispose();
                    dataCmd = null;
                }				
            }
        }
        
        /// <summary>
        /// Sets issuer on accounts grouped by routing number. routes maps each ABA number to every
        /// account that shares it, so each number is looked up once and its bank name is copied to
        /// all of its accounts.
        /// </summary>
        private void AssignBankNames(Dictionary<string, List<Account>> routes) {
            if(routes == null || routes.Count <= 0) { return; }
            IDbCommand dataCmd = dataView.CreateCommand();
            dataCmd.CommandType = CommandType.StoredProcedure;
            dataCmd.CommandText = "PROC_ValidateAba";
            TextInfo te = Thread.CurrentThread.CurrentCulture.TextInfo;
            foreach(string route in routes.Keys) {
                // The same command is reused for every route, so the previous route's parameter is
                // cleared first.
                dataCmd.Parameters.Clear();
                dataCmd.AttachParam("AbaNumber", route, DbType.String);

                IDataReader dataRdr = null;
                try {
                    dataRdr = dataCmd.ExecuteReader();
                    // Only the first row is read. A route with no row leaves the issuer of its
                    // accounts unchanged.
                    if(dataRdr != null && dataRdr.Read()) {
                        foreach(Account account in routes[route]) {
                            // Lower-casing first lets ToTitleCase reshape all-caps names, which it
                            // would otherwise leave as they are. "FIRST STATE BANK" becomes "First
                            // State Bank".
                            account.issuer = te.ToTitleCase(string.Format("{0}", dataRdr["BankName"]).ToLower()).Trim();
                        }
                    }
                } catch(Exception ex) {
                    // A failed lookup sets a 500, but the loop goes on, so later routes still get
                    // their names.
                    PostEntry("SYSTEM:ERROR", string.Format("Unable to obtain bank name: {0}", ex.Message));
                    ApplyResponse(HttpStatusCode.InternalServerError, "Unable to obtain bank name.");
                } finally {
                    if(dataRdr != null) {
                        dataRdr.Close(); dataRdr.Dispose(); dataRdr = null;
                    }
                }
            }
            // The command is disposed once, after all routes have been looked up, rather than once
            // per route.
            if(dataCmd != null) {
                dataCmd.Dispose();
                dataCmd = null;
            }
        }

        /// <summary>
        /// Loads currentDId from the dispatch procedure for the client, user and clientCellId,
        /// using only the did column of the first row. With no row, or on failure, currentDId keeps
        /// its earlier value. Record calls this when no DId is cached.
        /// </summary>
        private void AcquireDId() {
            if(clientId <= 0) { return; }
            IDbCommand dataCmd = dataView.CreateCommand();
            dataCmd.CommandType = CommandType.StoredProcedure;
            dataCmd.CommandText = "PROC_Acquire_Dispatch_DId";
            dataCmd.AttachParam("ClientId", clientId, DbType.UInt32);
            dataCmd.AttachParam("UserId", userId, DbType.UInt32);
            dataCmd.AttachParam("ClientCellId", clientCellId, DbType.UInt64);

            IDataReader dataRdr = null;
            try {
                dataRdr = dataCmd.ExecuteReader();
                if(dataRdr != null && dataRdr.Read()) {
                    currentDId = string.Format("{0}", dataRdr["did"]);
                }
            } catch(Exception ex) {
                PostEntry("SYSTEM:ERROR", string.Format("Unable to obtain dispatch did: {0}", ex.Message));
                ApplyResponse(HttpStatusCode.InternalServerError, "Unable to obtain dispatch did.");
            } finally {
                if(dataRdr != null) {
                    dataRdr.Close(); dataRdr.Dispose(); dataRdr = null;
                }
                if(dataCmd != null) {
                    dataCmd.Dispose();
                    dataCmd = null;
                }
            }
        }

        /// <summary>
        /// Saves UI state for one of the user's cells. It returns false with no response set when
        /// userId is not positive, the cell is empty or uiRequest is null. It returns false with a
        /// 500 when the update fails, and true otherwise.
        /// </summary>
        private bool ModifyUiSession(string cell, UiModifyRequest uiRequest) {
            if(userId <= 0) { return false; }
            if(string.IsNullOrEmpty(cell)) { return false; }
            if(uiRequest == null) { return false; }
            if(cell.Length == DEFAULT_CELL_PHONE_DIGITS) {
                cell = string.Format("1{0}", cell);
            }
            
            bool success = true;
            IDbCommand dataCmd = dataView.CreateCommand();
            dataCmd.CommandType = CommandType.StoredProcedure;
            dataCmd.CommandText = "PROC_Modify_User_Cell_Session";
            dataCmd.AttachParam("ClientId", clientId, DbType.UInt32);
            dataCmd.AttachParam("UserId", userId, DbType.UInt32);
            dataCmd.AttachParam("Cell", cell, DbType.String);                     
            
            // Each field is attached only when non-empty, so the procedure receives just the
            // values the caller supplied, each tagged with the DbType shown.
            if(!string.IsNullOrEmpty(uiRequest.x)) {
                dataCmd.AttachParam("X", uiRequest.x, DbType.UInt16);
            }
            if(!string.IsNullOrEmpty(uiRequest.y)) {
                dataCmd.AttachParam("Y", uiRequest.y, DbType.UInt16);
            }
            if(!string.IsNullOrEmpty(uiRequest.w)) {
                dataCmd.AttachParam("W", uiRequest.w, DbType.UInt16);
            }
            if(!string.IsNullOrEmpty(uiRequest.h)) {
                dataCmd.AttachParam("H", uiRequest.h, DbType.UInt16);
            }
            if(!string.IsNullOrEmpty(uiRequest.rank)) {
                dataCmd.AttachParam("Rank", uiRequest.rank, DbType.UInt16);
            }
            if(!string.IsNullOrEmpty(uiRequest.visible)) {
                dataCmd.AttachParam("Visible", uiRequest.visible, DbType.Boolean);
            }
            if(!string.IsNullOrEmpty(uiRequest.window)) {
                dataCmd.AttachParam("Window", uiRequest.window, DbType.DateTime);
            }
            if(!string.IsNullOrEmpty(uiRequest.updated)) {
                dataCmd.AttachParam("Updated", uiRequest.updated, DbType.DateTime);
            }
            if(!string.IsNullOrEmpty(uiRequest.agent)) {
                dataCmd.AttachParam("Agent", uiRequest.agent, DbType.String);
            }
            try {
                dataCmd.ExecuteNonQuery();
            } catch(Exception ex) {
                PostEntry("SYSTEM:ERROR", string.Format("Unable to modify user cell session: {0}", ex.Message));
                ApplyResponse(HttpStatusCode.InternalServerError, "Unable to modify user cell session.");
                success = false;
            } finally {
                if(dataCmd != null) { 
                    dataCmd.Dispose(); 
                    dataCmd = null; 
                }
            }
            return success;
        }

        /// <summary>
        /// Marks the user's session on that cell closed. The early-return and failure rules are the
        /// same as in ModifyUiSession: false without a response, or false with a 500.
        /// </summary>
        private bool DiscardUiSession(string cell) {
            if(userId <= 0) { return false; }
            if(string.IsNullOrEmpty(cell)) { return false; }
            if(cell.Length == DEFAULT_CELL_PHONE_DIGITS) {
                cell = string.Format("1{0}", cell);
            }
            
            bool success = true;
            IDbCommand dataCmd = dataView.CreateCommand();
            dataCmd.CommandType = CommandType.StoredProcedure;
            dataCmd.CommandText = "PROC_Mark_User_Cell_Session_Closed";
            dataCmd.AttachParam("ClientId", clientId, DbType.UInt32);
            dataCmd.AttachParam("UserId", userId, DbType.UInt32);
            dataCmd.AttachParam("Cell", cell, DbType.String);
            try {
                dataCmd.ExecuteNonQuery();
            } catch(Exception ex) {
                PostEntry("SYSTEM:ERROR", string.Format("Unable to discard user cell session: {0}", ex.Message));
                ApplyResponse(HttpStatusCode.InternalServerError, "Unable to discard user cell session.");
                success = false;
            } finally {
                if(dataCmd != null) { 
                    dataCmd.Dispose(); 
                    dataCmd = null; 
                }
            }
            return success;
        }

        /// <summary>
        /// Determine if the passed in date range strings are valid or not. If they are
        /// valid, then the date ranges are parsed and passed back though fromDate and toDate
        /// params.
        /// </summary>
        /// <param name="from">expecting yyyymmddhhmmss string</param>
        /// <param name="to">expecting yyyymmddhhmmss string</param>
        /// <param name="fromDate">passes back parsed from param date object if this method returns false</param>
        /// <param name="toDate">passes back parsed to param date object if this method returns false</param>
        private bool IsDateRangeInvalid(string from, string to, ref DateTime fromDate, ref DateTime toDate) {
            // A true result means invalid. Both strings must be non-empty and exactly
            // EXPECTED_DATE_FORMAT_CHAR_COUNT long. The Substring calls below read up to index 13,
            // so that count must be at least 14.
            if(string.IsNullOrEmpty(from)
               || from.Length != EXPECTED_DATE_FORMAT_CHAR_COUNT
               || string.IsNullOrEmpty(to)
               || to.Length != EXPECTED_DATE_FORMAT_CHAR_COUNT) {
                ApplyResponse(HttpStatusCode.BadRequest, "Invalid date range specified. Expecting YYYYMMDDHHMMSS format.");
                return true;
            }
            fromDate = DateTime.MinValue;
            // The compact digits are reshaped into "yyyy-MM-dd HH:mm:ss" before parsing.
            // Characters 1-4 become the year, 5-6 the month, 7-8 the day, and the last six the
            // time. TryParse then rejects impossible values such as month 13 or hour 25.
            if(!DateTime.TryParse(string.Format("{0}-{1}-{2} {3}:{4}:{5}", from.Substring(0, 4),
                from.Substring(4, 2), from.Substring(6, 2), from.Substring(8, 2), 
                from.Substring(10, 2), from.Substring(12, 2)), out fromDate)) {
                ApplyResponse(HttpStatusCode.BadRequest, 
                    "Unable to parse from date. Please ensure the date is valid and in the correct format.");
                return true;
            }
            toDate = DateTime.MinValue;
            if(!DateTime.TryParse(string.Format("{0}-{1}-{2} {3}:{4}:{5}", to.Substring(0, 4),
                to.Substring(4, 2), to.Substring(6, 2), to.Substring(8, 2), 
                to.Substring(10, 2), to.Substring(12, 2)), out toDate)) {
                ApplyResponse(HttpStatusCode.BadRequest, 
                    "Unable to parse to date. Please ensure the date is valid and in the correct format.");
                return true;
            }

            // Equal dates pass; only a to date earlier than the from date is rejected.
            if(toDate < fromDate) {
                ApplyResponse(HttpStatusCode.BadRequest, "From date not expected to be greater than to date.");
                return true;
            }
            return false;
        }

        /// <summary>
        /// communication with the carrier, relaying sms, always seem to come back
        /// as xml (json format is nosupported) so just handle xml
        /// </summary>
        private bool ApiCallErrored(XmlDocument responseDoc) {
            // The prefix meta is bound to the root element's namespace, so the XPath steps match
            // elements in whatever namespace the reply uses.
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(responseDoc.NameTable);
            nsmgr.AddNamespace("meta", responseDoc.DocumentElement.NamespaceURI);

            XmlNode target = responseDoc.SelectSingleNode("/meta:Response/meta:Success", nsmgr);
            // With no Success node, the reply is treated as the SMS shape and judged by
            // ApiSendErrored instead.
            if(target == null || string.IsNullOrEmpty(target.InnerText)) {
                return ApiSendErrored(responseDoc);
            }

            bool result = false;
            // TryParse accepts only true or false text, in any case. Anything else leaves result
            // false, which counts as a failure.
            bool.TryParse(target.InnerText, out result);

            if(!result) {
                target = responseDoc.SelectSingleNode("/meta:Response/meta:Data", nsmgr);
                if(target == null || string.IsNullOrEmpty(target.InnerText)) {
                    ApplyResponse(HttpStatusCode.InternalServerError, "Message failed for an unknown reason (data node missing).");
                    return true;
                }

                // The failure text is the Data node's text followed by currentDId, separated by "
                // | ". Returning true tells the caller an error response is already set.
                ApplyResponse(HttpStatusCode.InternalServerError, string.Format("Message failed: {0} | {1}", 
                    target.InnerText, currentDId));
                return true;
            }

            return false;
        }
        
        /// <summary>
        /// Judges the SMS reply shape. A Status of "1" after trimming means success; any other
        /// status is a failure, reported with the Value node's text. A missing or empty Status
        /// returns false, so a reply matching neither shape counts as no error.
        /// </summary>
        private bool ApiSendErrored(XmlDocument responseDoc) {
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(responseDoc.NameTable);
            nsmgr.AddNamespace("meta", responseDoc.DocumentElement.NamespaceURI);

            XmlNode target = responseDoc.SelectSingleNode("/meta:SMS/meta:Status", nsmgr);
            if(target == null || string.IsNullOrEmpty(target.InnerText)) {
                return false;
            }

            if(!target.InnerText.Trim().Equals("1")) {
                target = responseDoc.SelectSingleNode("/meta:SMS/meta:Value", nsmgr);
                if(target == null || string.IsNullOrEmpty(target.InnerText)) {
                    ApplyResponse(HttpStatusCode.InternalServerError, 
                        "Message failed for an unknown reason (value node missing).");
                    return true;
                }
                
                ApplyResponse(HttpStatusCode.InternalServerError, 
                    string.Format("Message failed: {0}", target.InnerText));
                return true;
            }

            return false;    
        }

        /// <summary>
        /// Writes a message to the dispatch log, one row for each part returned by
        /// BreakApartMessage(MessageDecorator(message.Trim())). An empty cell or message records
        /// nothing. Failures are only logged; no response status is set.
        /// </summary>
        private void Record(string cell, string message, 
            string sender, string did, bool inbound,
            bool verification, bool accountRelated,
            bool marketingRelated, bool keyword, bool comment, string reminderId,
            bool reminder, bool pay, bool payOption, bool subscribe, bool help, bool stop, string crumb) {
            if(string.IsNullOrEmpty(cell) || string.IsNullOrEmpty(message)) { return; }
            if(cell.Length == DEFAULT_CELL_PHONE_DIGITS) {
                cell = string.Format("1{0}", cell);
            }

            // AcquireDId runs only when no DId is cached, so one lookup serves later calls on the
            // same instance.
            if(string.IsNullOrEmpty(currentDId)) {
                AcquireDId();
            }
            
            IDbCommand dataCmd = dataView.CreateCommand();
            dataCmd.CommandType = CommandType.StoredProcedure;
            dataCmd.CommandText = "PROC_Record_Client_Cell_Dispatch";

            List<string> message_parts = BreakApartMessage(MessageDecorator(message.Trim()));
            // If did is null and AcquireDId found nothing, sanitized_did is null and the message is
            // recorded without a DId.
            string sanitized_did = did ?? currentDId;
            // The DId used falls back from the did argument to currentDId and gets the same
            // leading-1 rule as the cell.
            if(sanitized_did != null && sanitized_did.Length == DEFAULT_CELL_PHONE_DIGITS) {
                sanitized_did = string.Format("1{0}", sanitized_did);
            }

            foreach(string part in message_parts) {
                // Every parameter is attached again on each pass, because the collection is
                // cleared at the end of each pass.
                dataCmd.AttachParam("ClientId", clientId, DbType.UInt32);
                dataCmd.AttachParam("UserId", userId, DbType.UInt32);
                dataCmd.AttachParam("DId", sanitized_did, DbType.String);
                dataCmd.AttachParam("Cell", cell, DbType.String);
                dataCmd.AttachParam("Message", part, DbType.String);
                if(!string.IsNullOrEmpty(sender)) {
                    dataCmd.AttachParam("Sender", sender, DbType.String);
                }
                dataCmd.AttachParam("Inbound", inbound, DbType.String);
                dataCmd.AttachParam("Verification", verification, DbType.Boolean);
                dataCmd.AttachParam("Account", accountRelated, DbType.Boolean);
                dataCmd.AttachParam("Marketing", marketingRelated, DbType.Boolean);
                dataCmd.AttachParam("Keyword", keyword, DbType.Boolean);
                dataCmd.AttachParam("Comment", comment, DbType.Boolean);
                if(!string.IsNullOrEmpty(reminderId)) {
                    dataCmd.AttachParam("ReminderId", reminderId, DbType.UInt64);
                }
                dataCmd.AttachParam("Reminder", reminder, DbType.Boolean);
                dataCmd.AttachParam("Pay", pay, DbType.Boolean);
                // PayOption is set when either the argument or the instance field withSmsPayOption
                // is true.
                dataCmd.AttachParam("PayOption", payOption || withSmsPayOption, DbType.Boolean);
                dataCmd.AttachParam("Subscribe", subscribe, DbType.Boolean);
                dataCmd.AttachParam("Help", help, DbType.Boolean);
                dataCmd.AttachParam("Stop", stop, DbType.Boolean);
                if(!string.IsNullOrEmpty(crumb)) {
                    dataCmd.AttachParam("QueueId", crumb, DbType.String);
                }
                
                try {
                    dataCmd.ExecuteNonQuery();
                } catch(Exception ex) {
                    PostEntry("SYSTEM:ERROR", string.Format("Unable to record message '{0}': {1}", message, ex.Message));
                    // A failed part stops the loop. Later parts are not recorded, while parts
                    // already written stay in the log.
                    break;
                }
                
                // Clear parameters for next loop, if any. 
                // Note: ADO Standard like this is half baked!!
                dataCmd.Parameters.Clear();
            }

            if(dataCmd != null) {
                dataCmd.Dispose();
                dataCmd = null;
            }
        }
        
        /// <summary>
        /// Returns the localized text for key in the current language from messageResource, which
        /// is loaded on first use and then kept on the instance. An empty key, an empty language or
        /// no matching node all give an empty string, never null.
        /// </summary>
        private string LookupMessage(string key) { 
            if(string.IsNullOrEmpty(key)) { return string.Empty; }
            if(string.IsNullOrEmpty(language)) { return string.Empty; }
            
            // Keep resource in memory...
            if(messageResource == null) {
                LoadMessageResource();
            }

            // lang('x') matches a messages element whose xml:lang, or the nearest ancestor's
            // xml:lang, is x or a sub-language of it. For example, lang('en') also matches
            // "en-US".
            XPathNavigator node = messageResource.SelectSingleNode(string.Format("sms/messages[lang('{0}')]/{1}", language, key));
            if(node == null || string.IsNullOrEmpty(node.Value)) {
                return string.Empty;
            }
            return node.Value;
        }
        
        /// <summary>
        /// Check (http header) device identity for the current client. The caller needs to supply
        /// an SHA1 hash of their device token and user name.
        /// </summary>
        private bool IsNotReputable(string user) {
            // Returns true when the device cannot be vouched for: no context, no user, or a
            // missing token or identity header. It sets no response, so the caller chooses the
            // status.
            if(ctx == null) { return true; }
            if(string.IsNullOrEmpty(user)) { return true; }
            // deviceToken is overwritten with the header value even when a later check fails.
            deviceToken = ctx.IncomingRequest.Headers.Get(HTTP_HEADER_MOBILE_TOKEN);
            if(string.IsNullOrEmpty(deviceToken)) {
                return true;
            }
            string mobileId = ctx.IncomingRequest.Headers.Get(HTTP_HEADER_MOBILE_IDENTITY);
            if(string.IsNullOrEmpty(mobileId)) {
                return true;
            }
            // The identity header must equal Utilities.SHA1Hash(deviceToken, user) exactly.
            // string.Equals is ordinal and case-sensitive, so the hash text must match in case
            // too.
            return !mobileId.Equals(Utilities.SHA1Hash(deviceToken, user));
        }

        /// <summary>
        /// Check (http header) invalid device from the current client.
        /// </summary>
        private bool IsInvalidDevice() {
            // A null context returns true with no response set, unlike a missing token, which sets
            // a 400.
            if(ctx == null) { return true; }
            // This stores the header in the deviceToken field as a side effect, just as
            // IsNotReputable does.
            deviceToken = ctx.IncomingRequest.Headers.Get(HTTP_HEADER_MOBILE_TOKEN);
            if(string.IsNullOrEmpty(deviceToken)) {
                ApplyResponse(HttpStatusCode.BadRequest, 
                    string.Format("Device token is missing or empty. Please supply the {0} header value.", 
                        HTTP_HEADER_MOBILE_TOKEN));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Check authorization header and validity of supplied ApiKey for the current client.
        /// If authorization header missing, empty, or invalid Http Status 401 Unauthorized will
        /// be applied to response buffer. The authorization header value needs to be sent as:
        /// 
        /// Authorization : Basic [Base64 Encoded User:ApiKey]
        /// 
        /// The http basic authentication required header value is set on response when 401 Unauthorized is needed.
        /// </summary>
        private bool IsNotAuthorized() {
            // Returns true when the request must be refused, with the response already set. A
            // false result depends on IsValidMerchant after the key parts have been handed on.
            if(ctx == null) {
                ApplyResponse(HttpStatusCode.InternalServerError, "Unable to obtain the http context.");
                return true;
            }            
            string authorization = ctx.IncomingRequest.Headers.Get("Authorization");
            if(string.IsNullOrEmpty(authorization)) {
                // Each 401 here carries WWW-Authenticate: Basic, which asks the client to send
                // Basic credentials.
                ctx.OutgoingResponse.Headers.Add("WWW-Authenticate", "Basic");
                ApplyResponse(HttpStatusCode.Unauthorized, "Authorization header is missing.");
                return true;
            }
            
            // The header value must split into exactly two space-separated words, and the second
            // is taken as the Base64 payload. "Basic abc= extra" gives three words and is refused.
            string[] userAndToken = authorization.Split(" ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            if(userAndToken.Length != 2) {
                ctx.OutgoingResponse.Headers.Add("WWW-Authenticate", "Basic");
                ApplyResponse(HttpStatusCode.Unauthorized, 
                    "Authorization header value is malformed, expected 'Basic <base64 encoded ApiKey>'.");
                return true;
            }
            
            string file = null;
            try {
                // Bad Base64 throws a FormatException. It is logged as a warning and treated as
                // empty, so the 401 below applies.
                file = Encoding.UTF8.GetString(Convert.FromBase64String(userAndToken[1]));
            } catch(Exception ex) {
                PostEntry("SYSTEM:WARNING", string.Format("Unable to decode (base64) auth token: {0}", ex.Message));
                file = null;
            }
            if(string.IsNullOrEmpty(file)) {
                ctx.OutgoingResponse.Headers.Add("WWW-Authenticate", "Basic");
                ApplyResponse(HttpStatusCode.Unauthorized, 
                    "Authorization header value is malformed; missing or invalid ApiKey. Please ensure it was base64 encoded.");
                return true;    
            }
            
            // The decoded text is split on ':' with empty pieces removed. "key:user" gives client
            // key "key" and user key "user", and "key" alone gives only the client key. ":user"
            // collapses to one piece, so "user" is used as the client key.
            userAndToken = file.Split(":".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            if(userAndToken.Length == 0 || string.IsNullOrEmpty(userAndToken[0])) {
                ctx.OutgoingResponse.Headers.Add("WWW-Authenticate", "Basic");
                ApplyResponse(HttpStatusCode.Unauthorized, 
                    "Authorization header value is malformed; missing ApiKey.");
                return true;    
            }
            // AcquireClientIdFromApiKey returns nothing, so its outcome reaches the caller only
            // through the IsValidMerchant check at the end.
            AcquireClientIdFromApiKey(userAndToken[0]);
            
            if(userAndToken.Length > 1 && !string.IsNullOrEmpty(userAndToken[1])) {
                AcquireUserIdFromApiKey(userAndToken[1]);
            }

            return !IsValidMerchant();
        }

        /// <summary>
        /// Split the api key, which hopefully has a nice clientId put together, so this little 
        /// method can be of value.
        /// </summary>
        private void AcquireClientIdFromApiKey(string apiKey) {
            // This sends 400 rather than 401, yet still adds the WWW-Authenticate header.
            if(string.IsNullOrEmpty(apiKey)) {
                ctx.OutgoingResponse.Headers.Add("WWW-Authenticate", "Basic");
                ApplyResponse(HttpStatusCode.BadRequest, 
                    "Api key was missing or contained invalid data (empty). Unable to proceed.");
                return;
            }
            
            // Each character of apiKeySeparator acts as a separator, and RemoveEmptyEntries drops
            // leading separators. The first non-empty segment is what goes to
            // AcquireClientMetaData.
            string[] splitToken = apiKey.Split(apiKeySeparator.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            if(splitToken.Length == 0 || string.IsNullOrEmpty(splitToken[0])) {
                ctx.OutgoingResponse.Headers.Add("WWW-Authenticate", "Basic");
                ApplyResponse(HttpStatusCode.BadRequest, 
                    "Api key was missing or contained invalid data (meta). Unable to proceed.");
                return;
            }

            AcquireClientMetaData(splitToken[0]);
        }
    }
}
