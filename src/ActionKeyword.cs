using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Zalneza;
using Zalneza.Common.Utils;
using Zalneza.Common.WebAppFramework.Mail;
using Zalneza.TextmaxxPro.Enumerations;

namespace Zalneza.TextmaxxPro.Api
{
    /// <summary>
    /// Matches one inbound text against a client's keywords and, on a match, runs consent, replies,
    /// utilization and staff alerts for one cell.
    /// </summary>
    public class ActionKeyword :
        ISmsKeyword, IDisposable
    {
        /// <summary>
        /// Texts longer than this after trimming are rejected before any keyword lookup or database
        /// call.
        /// </summary>
        private const int KEYWORD_MAX_LENGTH = 15;

        private string cell = null;
        private bool account = false;
        private bool marketed = false;
        private uint clientId = 0;
        private string did = null;
        private IDbConnection dataView = null;
        private bool matched = false;
        private string keyword = null;
        private List<Keyword> keywords = null;
        private Keyword matchedKeyword = null;

        public event Dispatch OnDispatch;
        public event Record OnRecord;
        public event FindMessage OnMessageLookup;
        public event JournalEntry OnPostEntry;

        /// <summary>
        /// A ten-digit cell gains a leading 1, so "5551234567" becomes "15551234567"; other lengths
        /// pass through unchanged, and a null cell throws here.
        /// </summary>
        public ActionKeyword(IDbConnection dataView, string cell, uint clientId, string did, bool acceptsAccount, bool acceptsMarket)
        {
            // Initialize internals...
            this.cell = cell;
            this.clientId = clientId;
            this.did = did;
            this.dataView = dataView;
            this.account = acceptsAccount;
            this.marketed = acceptsMarket;

            // Ensure cell is 'real'
            if (this.cell.Length == 10)
                this.cell = $"1{this.cell}";
        }

        /// <summary>
        /// The IDispose interface instance implementation.
        /// <remarks>Use the using statement when insantiating this class, ensure garbage collection.</remarks>
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Used to log to the journal (log file) any info passed.
        /// </summary>
        /// <param name="action"></param>
        /// <param name="narrative"></param>
        private void Journal(string action, string narrative)
        {
            // Journal entries are dropped silently when no handler is attached.
            if (OnPostEntry == null)
                return;
            OnPostEntry(action, narrative);
        }

        /// <summary>
        /// Used to load the client keywords in to memory.
        /// </summary>
        private void AcquireKeywords()
        {
            // Without a client id or DID the list stays null, so IsMatch reports no match and a
            // later call retries the load.
            if (clientId <= 0)
                return;
            if (string.IsNullOrEmpty(did))
                return;

            // Load the client message keywords if any.
            keywords = new List<Keyword>();
            // The command is created before the try, so a failure in CreateCommand or AttachParam
            // escapes this method uncaught.
            IDbCommand command = dataView.CreateCommand();
            command.CommandType = CommandType.StoredProcedure;
            command.CommandText = "PROC_Acquire_Client_Keywords";
            IDataReader dataReader = null;
            Utilities.AttachParam(command, "ClientId", clientId, DbType.UInt32);
            Utilities.AttachParam(command, "DId", did, DbType.String);

            try
            {
                // Gather all the keywords on file fore the client.
                dataReader = command.ExecuteReader();
                while (dataReader != null && dataReader.Read())
                {
                    // Append the keyword to the list for later.
                    Keyword keywordInfo = new Keyword();
                    // A missing or unparsable id leaves zero rather than failing the row.
                    uint.TryParse($"{dataReader["keyword_id"]}", out keywordInfo.id);
                    keywordInfo.keyword = $"{dataReader["keyword"]}";
                    // Flags parse from their text form; anything bool.TryParse rejects reads as
                    // false.
                    bool.TryParse($"{dataReader["account"]}", out keywordInfo.account);
                    bool.TryParse($"{dataReader["market"]}", out keywordInfo.market);
                    keywordInfo.reply = $"{dataReader["reply"]}";
                    keywordInfo.responseType = $"{dataReader["response_type"]}";
                    keywordInfo.responseMessage = $"{dataReader["message"]}";
                    keywordInfo.welcomeMessage = $"{dataReader["welcome_message"]}";
                    keywordInfo.responseFrom = $"{dataReader["message_did"]}";
                    keywords.Add(keywordInfo);
                }
            }
            catch (Exception exception)
            {
                Journal("SYSTEM:WARNING",
                    $"Problem acquiring client keywords: {exception.Message}");
                // Nulling the list on failure makes the next IsMatch call try the load again
                // instead of caching a partial list.
                keywords = null;
            }
            finally
            {
                // Clean up
                if (dataReader != null)
                {
                    dataReader.Close();
                    dataReader.Dispose();
                    dataReader = null;
                }
                if (command != null)
                {
                    command.Dispose();
                    command = null;
                }

            }
        }

        /// <summary>
        /// Used by text-receive processing to locate a match in this client keyword profile.
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public bool IsMatch(string message)
        {
            // Ensure we have a useable message
            if (string.IsNullOrEmpty(message))
                return false;
            // Comparison is case-insensitive and ignores surrounding spaces; keyword text from the
            // store is upper-cased per comparison but not trimmed.
            message = message.Trim().ToUpper();
            // Accommodate keyword size security
            if (message.Length > KEYWORD_MAX_LENGTH)
                return false;
            // Lazy load the client keywords if never done so
            if (keywords == null)
                AcquireKeywords();

            // If no keywords for the client, just skip look-up.
            if (keywords == null || keywords.Count <= 0)
                return false;

            // Now loop
            foreach (Keyword keyword in keywords)
            {
                // The first keyword that matches wins; duplicates later in the list are never
                // considered.
                if (keyword.keyword.ToUpper().Equals(message))
                {
                    matchedKeyword = keyword;
                    // Stores the normalized upper-case text, not the keyword as stored.
                    this.keyword = message;
                    this.matched = true;
                    break;
                }
            }
            // Once matched, the flag stays set, so a later non-matching call on the same instance
            // still returns true.
            return this.matched;
        }

        /// <summary>
        /// Used to process this action on being instructed. It returns true if the process handled the request in-all accounts.
        /// </summary>
        /// <returns></returns>
        public bool Process()
        {
            // If not matched, reject
            if (!this.matched || matchedKeyword == null)
                return false;

            // Mark cell opted, if section is an auto-opt option.
            if (!MarkCellOpted())
                return false;

            // Dispatch any reply message.
            if (!DispatchReply())
                return false;

            // Dispatch any alternate response for matched keyword.
            if (!DispatchAlternateResponse())
                return false;

            // Finally, increment utilization of this keyword.
            IncrementUtilization();

            // Do notifications
            DispatchNotifications();

            // Indicate success.
            return true;
        }

        /// <summary>
        /// Used to dispatch any reply text associated with matched keywords when available.
        /// </summary>
        /// <returns></returns>
        private bool DispatchReply()
        {
            // If no reply message, indicate True.
            if (string.IsNullOrEmpty(matchedKeyword.reply))
                return true;

            // Dispatch the message
            OnDispatch?.Invoke(cell, matchedKeyword.reply, null);
            // Record the message...
            OnRecord?.Invoke(cell, matchedKeyword.reply, "SYSTEM", null,
                false, false, false, false, false, false, null, false, false, false, false, false, false, null);
            // Always true: delivery and recording go through events whose outcome is not reported
            // back.
            return true;
        }

        /// <summary>
        /// Used to respond with a response associated with this keyword if available, when available.
        /// </summary>
        /// <returns></returns>
        private bool DispatchAlternateResponse()
        {
            // If no response, indicate True.
            if (string.IsNullOrEmpty(matchedKeyword.responseMessage))
                return true;

            // If the choosen response is 'Not needed' then skip...
            if (AlternateResponseNotNeeded())
                return true;

            // responseFrom yields null for an empty value, so an empty per-keyword DID falls back
            // to the client DID.
            string did = matchedKeyword.responseFrom ?? this.did;

            // Dispatch the message
            OnDispatch?.Invoke(cell, matchedKeyword.responseMessage, did);
            // Record the message...
            OnRecord?.Invoke(cell, matchedKeyword.responseMessage, "SYSTEM", did,
                false, matchedKeyword.IsVerificationRepsonse(), matchedKeyword.IsAccountOptIn(),
                matchedKeyword.IsMarketOptIn(), false, false, null, false, false, false, false, false, false, null);

            return true;
        }

        /// <summary>
        /// Determine if we need to dispatch the alternate response or not...
        /// </summary>
        /// <returns></returns>
        private bool AlternateResponseNotNeeded()
        {
            // Only a keyword with an account or market opt-in response can be skipped; plain
            // responses are always sent.
            if (!matchedKeyword.IsAccountOptIn() && !matchedKeyword.IsMarketOptIn())
                return false;

            // (1) if the opt-in is an account type opt-in but the cell is already account opted
            // than no need to send the response.
            if (matchedKeyword.IsAccountOptIn() && !account)
                return false;

            // (2) if the opt-in is a market type opt-in but the cell is already market opted-in
            // than no need to send the response.  
            if (matchedKeyword.IsMarketOptIn() && !marketed)
                return false;

            // (3) In all other instances, the opt-in is for a type that has not been opted-in,
            // thus we must continue to and send the response.
            // so if we have this,,then we are done - we should indicate the need to dispatch
            // another response.
            return true;
        }

        /// <summary>
        /// Determine if the keyword processed is a subscribe.
        /// </summary>
        /// <returns></returns>
        public bool IsSubscribe()
        {
            // Well, if the keyword instantiates and is matched, then it is a subscribe.
            return true;
        }

        /// <summary>
        /// Determine if the keyword processed is a help.
        /// </summary>
        /// <returns></returns>
        public bool IsHelp()
        {
            // This keyword type never reports help, pay, pay-option or stop.
            return false;
        }

        /// <summary>
        /// Determine if the keyword processed is a pay.
        /// </summary>
        /// <returns></returns>
        public bool IsPay()
        {
            return false;
        }

        /// <summary>
        /// Determine if the keyword processed is a pay option.
        /// </summary>
        /// <returns></returns>
        public bool IsPayOption()
        {
            return false;
        }

        /// <summary>
        /// Determine if the keyword processed is a stop.
        /// </summary>
        /// <returns></returns>
        public bool IsStop()
        {
            return false;
        }

        /// <summary>
        /// Used to mark the cell account or market opted, in the settings we have marked this keyword type
        /// as auto-consent.  
        /// </summary>
        private bool MarkCellOpted()
        {
            // Make sure we are useable...
            if (dataView == null || clientId <= 0)
                return false;

            // If we did not match, get out...
            if (!matched || matchedKeyword == null)
                return false;

            // If not auto-consent, get-out....we are done here.
            if (!matchedKeyword.IsAutoConsent())
                return true;

            // Create the command sql object.
            IDbCommand command = dataView.CreateCommand();
            // A keyword with neither account nor market set returns true above without touching
            // the database.
            command.CommandType = CommandType.StoredProcedure;
            command.CommandText = "PROC_Mark_Client_Cell_Verified";
            bool result = false;

            // Add the input parameters...
            Utilities.AttachParam(command, "ClientId", clientId, DbType.UInt32);
            Utilities.AttachParam(command, "Cell", cell, DbType.String);
            // Both flags are passed as stored on the keyword, so a keyword that sets both marks
            // both consents at once.
            Utilities.AttachParam(command, "Account", matchedKeyword.account, DbType.Boolean);
            Utilities.AttachParam(command, "Marketing", matchedKeyword.market, DbType.Boolean);

            try
            {
                // Make the call...
                command.ExecuteNonQuery();
                // Success means no exception; affected rows are not checked.
                result = true;
            }
            catch (Exception exception)
            {
                Journal("SYSTEM:WARNING",
                    $"Problem marking cell verified: {exception.Message}");
                // A failed consent update stops Process, so no reply, response, utilization or
                // notification follows.
                result = false;
            }
            finally
            {
                // Release resources
                if (command != null)
                {
                    command.Dispose();
                    command = null;
                }
            }
            return result;
        }

        /// <summary>
        /// Used to increment utilization of this keyword.
        /// </summary>
        private void IncrementUtilization()
        {
            // Runs after replies are sent; a failure here is only journaled and does not change
            // Process's result.
            if (dataView == null || clientId <= 0)
                return;
            if (!this.matched || matchedKeyword == null)
                return;

            IDbCommand command = dataView.CreateCommand();
            command.CommandType = CommandType.StoredProcedure;
            command.CommandText = "PROC_Inc_Client_Keyword_Utilization";
            // The uint keyword id is widened to UInt64 to suit the procedure parameter.
            Utilities.AttachParam(command, "KeywordId", matchedKeyword.id, DbType.UInt64);
            Utilities.AttachParam(command, "Cell", cell, DbType.String);
            try
            {
                command.ExecuteNonQuery();
            }
            catch (Exception exception)
            {
                Journal("SYSTEM:WARNING",
                    $"Problem incrementing keyword utilization: {exception.Message}");
            }
            finally
            {
                // Release resources...
                if (command != null)
                {
                    command.Dispose();
                    command = null;
                }
            }
        }

        /// <summary>
        /// Used to dispatch notifications linked to this instance of a keyword transaction.
        /// </summary>
        private void DispatchNotifications()
        {
            // Notifications are the last step and cannot fail Process; errors are only journaled.
            if (dataView == null || clientId <= 0)
                return;
            if (!matched || matchedKeyword == null)
                return;

            // Load the notify recipients linked to this keyword
            List<Recipient> recipients = new List<Recipient>();
            IDbCommand command = dataView.CreateCommand();
            command.CommandType = CommandType.StoredProcedure;
            command.CommandText = "PROC_Acquire_Keyword_Notifys";
            IDataReader dataReader = null;

            Utilities.AttachParam(command, "KeywordId", matchedKeyword.id, DbType.UInt64);

            try
            {
                // Gather all the notify recipients on file for the keyword.
                dataReader = command.ExecuteReader();
                // Rows with neither cell nor e-mail are dropped before any notify attempt.
                while (dataReader != null && dataReader.Read())
                {
                    Recipient recipient = new Recipient(dataReader);
                    if (recipient.CanBeNotified())
                        recipients.Add(recipient);
                }
            }
            catch (Exception exception)
            {
                Journal("SYSTEM:WARNING",
                    $"Problem obtaining keyword notify recipients: {exception.Message}");
            }
            finally
            {
                // Clean up
                if (dataReader != null)
                {
                    dataReader.Close();
                    dataReader.Dispose();
                    dataReader = null;
                }
                if (command != null)
                {
                    command.Dispose();
                    command = null;
                }
            }

            // If no recipients, skip...
            if (recipients == null || recipients.Count <= 0)
                return;

            // Now... go through the recipients, if any and dispatch notifications
            // as needed.
            foreach (Recipient recipient in recipients)
            {
                // Each recipient forwards SMS through this instance's dispatch handlers as they
                // stand now; handlers added later are not seen.
                recipient.OnDispatch += OnDispatch;
                // The original stored keyword text appears in the alert, not the upper-cased
                // inbound text.
                try
                {
                    recipient.Notify(dataView,matchedKeyword.keyword, cell, did);
                }
                catch (Exception exception)
                {
                    Journal("SYSTEM:WARNING", $"Problem notifying keyword recipient: {exception.Message}");
                }
            }
        }

        /// <summary>
        /// One keyword row; account and market mean auto-consent, while responseType decides which
        /// opt-in the alternate response confirms.
        /// </summary>
        private class Keyword
        {
            public uint id = 0;
            public string keyword = null;
            public bool account = false;
            public bool market = false;
            public string reply = null;
            public string responseType = null;
            public string responseMessage = null;
            public string welcomeMessage = null;
            private string fromDId = null;
            public string responseFrom
            {
                get
                {
                    // An empty DID is treated as unset so callers can fall back with ??.
                    if (!string.IsNullOrEmpty(fromDId))
                        return fromDId;
                    return null;
                }
                set
                {
                    this.fromDId = value;
                }
            }
            /// <summary>
            /// Determine if the associated keyword requires the cell to opt-in if not already.
            /// </summary>
            /// <returns></returns>
            public bool IsAutoConsent()
            {
                // Either flag makes the keyword auto-consent.
                return (account || market);
            }

            /// <summary>
            /// Determine if the associated keyword is for account only opt-in...
            /// </summary>
            /// <returns></returns>
            public bool IsAccountConsentOnly()
            {
                return (account && !market);
            }

            /// <summary>
            /// Determine if the associated keyword is for market only opt-in...
            /// </summary>
            /// <returns></returns>
            public bool IsMarketConsentOnly()
            {
                return (!account && market);
            }

            /// <summary>
            /// Determine if the keyword class has information to respond to the cell
            /// with a confirmation of any configured opt-in...
            /// </summary>
            /// <returns></returns>
            public bool IsVerificationRepsonse()
            {
                // If missing message give up.
                if (string.IsNullOrEmpty(responseMessage))
                    return false;
                // If missing type, give up
                if (string.IsNullOrEmpty(responseType))
                    return false;
                // If type is none, give up
                if (responseType.Equals(OptInMethods.OIM_NONE.ToString()))
                    return false;
                // We must have an actionable type...
                return true;
            }

            /// <summary>
            /// Determine if the keyword response is for an account opt-in.
            /// </summary>
            /// <returns></returns>
            public bool IsAccountOptIn()
            {
                // A response type other than OIM_NONE counts only when a response message exists
                // too.
                if (!IsVerificationRepsonse())
                    return false;
                // Must either be account only, or all
                return (responseType.Equals(OptInMethods.OIM_ACCOUNT_ONLY.ToString())
                    || responseType.Equals(OptInMethods.OIM_ALL.ToString()));
            }

            /// <summary>
            /// Determine if the keyword response is for a market opt-in.
            /// </summary>
            /// <returns></returns>
            public bool IsMarketOptIn()
            {
                if (!IsVerificationRepsonse())
                    return false;
                // Must either be promo only or all
                return (responseType.Equals(OptInMethods.OIM_PROMO_ONLY.ToString())
                    || responseType.Equals(OptInMethods.OIM_ALL.ToString()));
            }
        }

        /// <summary>
        /// A staff member to alert by SMS, e-mail or both when a keyword is received.
        /// </summary>
        private class Recipient
        {
            private uint id = 0;
            private string user = null;
            private string email = null;
            private string cell = null;

            public event Dispatch OnDispatch;

            /// <summary>
            /// The class constructor.
            /// </summary>
            /// <param name="aReader"></param>
            public Recipient(IDataReader aReader)
            {
                Assemble(aReader);
            }

            private void Assemble(IDataReader aReader)
            {
                if (aReader == null)
                    return;
                // Values are read as text; a database null becomes an empty string, which counts
                // as absent below.
                uint.TryParse($"{aReader["user_id"]}", out id);
                user = $"{aReader["user"]}";
                email = $"{aReader["email"]}";
                cell = $"{aReader["cell"]}";
            }

            /// <summary>
            /// Used to determine if the recipient has a useable cell or email 
            /// </summary>
            /// <returns></returns>
            public bool CanBeNotified()
            {
                // One channel is enough; Notify tries each channel that is present.
                return (!string.IsNullOrEmpty(cell) || !string.IsNullOrEmpty(email));
            }

            /// <summary>
            /// Used to dispatch notifications as needed by this recipient.
            /// </summary>
            /// <param name="dataView"></param>
            /// <param name="keyword"></param>
            /// <param name="sender"></param>
            /// <param name="did"></param>
            public void Notify( IDbConnection dataView, string keyword, string sender, string did )
            {
                // Setup the notification message.
                string message = $"{Utilities.FormatPhone(sender)} has just sent the keyword {keyword} to {Utilities.FormatPhone(did)}";

                // SMS Notifications
                if (!string.IsNullOrEmpty(cell))
                {
                    // SMS goes only through the dispatch event; with no handler attached nothing
                    // is sent.
                    DispacthSMS(message);
                }

                // Attempt to write the message to the message queue for delivery.
                string subject = $"ATTN: {keyword} just received";
                // Email is queued rather than sent directly, and is skipped inside when there is
                // no address.
                DispatchEmail(dataView, subject, message);
            }

            /// <summary>
            /// Used to directly dispatch an SMS to the recipient with the provided message.
            /// </summary>
            /// <param name="message"></param>
            private void DispacthSMS( string message )
            {
                if (OnDispatch == null)
                    return;
                if (string.IsNullOrEmpty(cell))
                    return;
                if (string.IsNullOrEmpty(message))
                    return;

                // Dispatch the message...
                OnDispatch(cell, message, null);
            }

            /// <summary>
            /// Used to dispatch an email to the recipient with the message provided.
            /// </summary>
            /// <param name="message"></param>
            private void DispatchEmail(IDbConnection dataView, string subject, string message)
            {
                // Message-queue failures are not caught here; DispatchNotifications journals them.
                if (string.IsNullOrEmpty(email))
                    return;
                if (string.IsNullOrEmpty(message))
                    return;

                // Append to the message queue
                // First, create the message queue...
                IQueueMessages queue = MessageQueueFactory.DefaultInstance().AcquireMessageQueue(null, dataView);
                try
                {
                    // Next, add the message to the queue
                    queue.Initialize(subject, message);
                    queue.AddRecipient(email);
                    // Next enqueue...
                    queue.Enqueue();
                }
                finally
                {
                    // Finally - clean-up
                    queue.Dispose();
                }
            }
        }


    }
}
