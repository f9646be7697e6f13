/*
 * Answers the PAY or PAGA keyword by texting the sender one pay code per stored account. Process
 * runs three steps that share instance fields. AcquireAccounts reads up to three accounts for the
 * client and cell into payments and sets clientCellId. DetermineIssuedBy adds a bank name for
 * non-card accounts, and StorePayCode inserts each payment before its message is sent. All codes
 * stored by one instance carry the same batch value. When account loading sets error, that text is
 * sent as the only reply; CellPayment holds one account's decoded data, amount and code.
 */
using Zalneza.Common.Enumerations;
using Zalneza.Common.Utils;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Globalization;
using System.Linq;

namespace Zalneza.TextmaxxPro.Api
{
    public class PayKeyword : ISmsKeyword
    {
        public event Dispatch OnDispatch;
        public event Record OnRecord;
        public event FindMessage OnMessageLookup;
        public event JournalEntry OnPostEntry;

        // Constants
        //
        public const string PAY_OPTION_KEYWORDS = "PAY,PAGA";
        /// <summary>
        /// Reading stops once this many accounts have passed validation; rows skipped as invalid do
        /// not count toward it.
        /// </summary>
        private const int MAX_ACCOUNTS = 3;

        // Handler information
        //
        uint clientId;
        string clientName;
        /// <summary>
        /// Overwritten by every row read, so the last row read supplies the id that StorePayCode
        /// sends for every payment.
        /// </summary>
        private ulong clientCellId;
        string cell;
        Dictionary<string, string> variables;
        string payCodePrefix;
        string accountKeyPhrase;
        string routeKeyPhrase;
        /// <summary>
        /// Built once per instance, so all codes created from one PAY request share it.
        /// </summary>
        private string batch;
        private List<CellPayment> payments;
        private IDbConnection dataView;
        private bool matched;
        /// <summary>
        /// Set only by AcquireAccounts; when it holds text, Process sends it as the single reply.
        /// </summary>
        private string error;

        public PayKeyword(IDbConnection dataView,
            uint clientId,
            string clientName,
            string cell,
            Dictionary<string, string> variables,
            string payCodePrefix)
        {
            this.cell = cell;
            this.dataView = dataView;
            this.clientId = clientId;
            this.clientName = clientName;
            this.variables = variables;
            this.payCodePrefix = payCodePrefix;
            // A new GUID, lower-cased and passed through the filter, so each keyword instance gets
            // its own batch.
            this.batch = Utilities.AlphaNumericFilter(Guid.NewGuid().ToString().ToLower());
            // Both settings are read at construction. AcquireAccounts passes each through
            // Utilities.Decode before using it as the key for account and routing numbers.
            this.accountKeyPhrase = ConfigurationManager.AppSettings["account.key"];
            this.routeKeyPhrase = ConfigurationManager.AppSettings["route.key"];
        }

        public void Dispose()
        {
        }

        private void Journal(string action, string message)
        {
            if (OnPostEntry == null) return;
            OnPostEntry(action, message);
        }

        public bool IsMatch(string message)
        {
            if (string.IsNullOrEmpty(message)) return false;
            List<string> keywords = new List<string>();
            // The list is rebuilt on each call from the comma-separated constant.
            keywords.AddRange(PAY_OPTION_KEYWORDS.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries));
            string boiled = Utilities.AlphaFilter(message).ToUpper();
            // The whole filtered, upper-cased message must equal one keyword; a keyword embedded
            // in other text does not match.
            matched = keywords.Contains(boiled);
            return matched;
        }

        public bool Process()
        {
            // Needs a prior true IsMatch on this instance.
            if (!matched) return false;

            // Attempt to acquire client's accounts
            AcquireAccounts();

            // Determine bank of issuer based on account's route number
            DetermineIssuedBy();

            // Quantities
            string send = error;
            string type = null;
            // The loop runs only when account loading set no error and kept at least one payment.
            if (string.IsNullOrEmpty(send) && payments != null && payments.Count > 0)
            {
                foreach (CellPayment pm in payments)
                {
                    // Attempt to store pay code as needed
                    if (StorePayCode(pm))
                    {
                        // Determine type
                        type = pm.type;
                        // With an issuer the text reads issuer then type, such as a card issuer
                        // name followed by "credit card".
                        if (!string.IsNullOrEmpty(pm.issuer))
                            type = string.Format("{0} {1}", pm.issuer, pm.type);

                        // Log message to request-ee
                        send = string.Format(OnMessageLookup("pay"),
                            clientName,
                            pm.amount,
                            type,
                            pm.lastFour,
                            pm.payCode);

                        // Dispatch message to requestor if available
                        if (OnDispatch != null)
                            OnDispatch(cell, send, null);

                        // Record SMS in system
                        if (OnRecord != null)
                            OnRecord(cell, send, "SYSTEM", null, false, false, false, false, false, false, null, false, true, false, false, false, false, null);
                    }
                }
                send = null;
            }

            // If we have no errors
            if (string.IsNullOrEmpty(error))
            {
                // Without an error the method ends here, even if no account produced a code, so
                // nothing further is sent.
                return true;
            }

            // Dispatch error message to requestor if available
            if (OnDispatch != null)
                OnDispatch(cell, send, null);

            // Record SMS in system
            if (OnRecord != null)
                OnRecord(cell, send, "SYSTEM", null, false, false, false, false, false, false, null, false, true, false, false, false, false, null);
            // True is returned after an error reply too, so the result means the keyword was
            // handled, not that codes were stored.
            return true;
        }

        public bool IsSubscribe()
        {
            return false;
        }

        public bool IsPay()
        {
            return false;
        }

        public bool IsPayOption()
        {
            // Of the keywords shown, this is the one that reports itself as a pay option.
            return true;
        }

        public bool IsHelp()
        {
            return false;
        }

        public bool IsStop()
        {
            return false;
        }

        /// <summary>
        /// Fills payments for the client and cell and returns true when no error was set. Without a
        /// connection, client id or cell it returns false without setting error, so Process then
        /// sends nothing.
        /// </summary>
        private bool AcquireAccounts()
        {
            // If no data resource
            if (dataView == null || clientId <= 0 || string.IsNullOrEmpty(cell))
            {
                return false;
            }

            // Append country code
            if (cell.Length == 10)
            {
                // Ten-digit numbers gain a leading 1, and the changed cell is also used for the
                // replies in Process.
                cell = string.Format("1{0}", cell);
            }

            // Allocate as needed
            if (payments == null)
            {
                // The list is reused and cleared before reading, so a repeated call does not keep
                // earlier accounts.
                payments = new List<CellPayment>();
            }

            // Clear as needed
            payments.Clear();

            // Variables
            IDbCommand cmd = dataView.CreateCommand();
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = "PROC_Acquire_Client_Cell_Accounts";
            IDataReader acquireResults = null;

            // Build parameters
            Utilities.AttachParam(cmd, "ClientId", clientId, DbType.UInt32);
            Utilities.AttachParam(cmd, "Cell", cell, DbType.String);

            // Read records
            try
            {
                acquireResults = cmd.ExecuteReader();
                // One row per stored account; each row becomes a CellPayment and is kept only if
                // valid.
                while (acquireResults != null && acquireResults.Read())
                {
                    // Obtain client cell identity
                    ulong.TryParse(string.Format("{0}", acquireResults["client_cell_id"]), out clientCellId);

                    // Seed
                    CellPayment pm = new CellPayment();
                    ulong.TryParse(string.Format("{0}", acquireResults["account_id"]), out pm.accountId);
                    string num = string.Format("{0}", acquireResults["account_number"]);
                    // Rows without an account number, or whose number decodes to nothing, are
                    // skipped before the remaining fields are read.
                    if (string.IsNullOrEmpty(num)) continue;
                    num = Utilities.Decode(num, Utilities.Decode(accountKeyPhrase));
                    if (string.IsNullOrEmpty(num)) continue;
                    string rte = string.Format("{0}", acquireResults["routing_number"]);
                    if (!string.IsNullOrEmpty(rte))
                        pm.route = Utilities.Decode(rte, Utilities.Decode(routeKeyPhrase));
                    // The code ends with the last four characters of the decoded number:
                    // "123456789" gives "6789" and, with prefix "PC", the code "PC6789". A number
                    // shorter than four characters is used whole.
                    pm.lastFour = num.Length >= 4 ? num.Substring(num.Length - 4) : num;
                    pm.payCode = string.Format("{0}{1}", payCodePrefix, pm.lastFour);
                    // Enum.Parse throws for a name that is not an AccountTypes member; that drops
                    // into the catch below and discards every account read so far.
                    pm.accountType = (AccountTypes)Enum.Parse(typeof(AccountTypes), string.Format("{0}", acquireResults["account_type"]));
                    if (pm.IsCard())
                    {
                        // Card issuers come from the full decoded number; bank names for other
                        // accounts are filled later by DetermineIssuedBy.
                        pm.issuer = Utilities.AcquireCardType(num);
                    }

                    // Append amount
                    AppendAmount(pm);

                    // Store only if valid
                    if (pm.IsValid())
                        payments.Add(pm);

                    // Enforce limit
                    if (payments.Count == MAX_ACCOUNTS)
                        break;
                }
                // Keeps any earlier error text, and otherwise reports that no accounts were found.
                if (payments == null || payments.Count <= 0)
                {
                    error = error ?? "Darn, we were unable to find any stored accounts on file for you.";
                }
                return string.IsNullOrEmpty(error);
            }
            catch (Exception e)
            {
                // Journal 
                Journal("SYSTEM:ERROR",
                    string.Format("Problem acquiring stored account meta data for {0}: {1}",
                    cell,
                    e.Message));

                // Update and halt
                error = "Shux, we had an internal issue while trying to obtain your stored accounts.";
                // payments becomes null, so DetermineIssuedBy returns at once and Process sends
                // the error.
                payments.Clear();
                payments = null;
                return false;
            }
            finally
            {
                // Clean up
                if (acquireResults != null)
                {
                    acquireResults.Close();
                    acquireResults.Dispose();
                    acquireResults = null;
                }
                if (cmd != null)
                {
                    cmd.Dispose();
                    cmd = null;
                }
            }
        }

        /// <summary>
        /// Sets the amount from the request variables, and amountdue wins over regularpayment. If
        /// neither key exists, or the filtered text does not parse, the amount is 0. That amount
        /// fails IsValid, so the account is not kept.
        /// </summary>
        private void AppendAmount(CellPayment payment)
        {
            // If not payload
            if (payment == null)
            {
                return;
            }

            // If no data variables
            if (variables == null || variables.Count <= 0)
            {
                payment.amount = 0.00M;
                return;
            }

            // Amount due
            if (variables.Keys.Contains("amountdue"))
            {
                decimal.TryParse(Utilities.FloatFilter(variables["amountdue"]), out payment.amount);
            }

            // Regular payment
            else if (variables.Keys.Contains("regularpayment"))
            {
                decimal.TryParse(Utilities.FloatFilter(variables["regularpayment"]), out payment.amount);
            }
        }

        /// <summary>
        /// Looks up bank names by routing number for accounts that are not cards. payments is only
        /// filled after AcquireAccounts found a connection, so dataView is present here. One
        /// command is reused for every account; a failing lookup is journaled, leaves that
        /// account's issuer empty and the loop moves on.
        /// </summary>
        private void DetermineIssuedBy()
        {
            // If no payments
            if (payments == null || payments.Count <= 0)
            {
                return;
            }

            // Variables
            IDbCommand cmd = dataView.CreateCommand();
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = "PROC_ValidateAba";
            IDataReader acquireResults = null;
            // The bank name is lower-cased and then title-cased with en-US rules, so "FIRST STATE
            // BANK" becomes "First State Bank".
            TextInfo ti = new CultureInfo("en-US", false).TextInfo;

            // Inspect
            foreach (CellPayment pm in payments)
            {
                // Must not be a credit card
                if (pm.IsCard() || string.IsNullOrEmpty(pm.route)) continue;

                // Build parameters
                cmd.Parameters.Clear();
                // Because the parameters are cleared first, each call sends only this account's
                // routing number.
                Utilities.AttachParam(cmd, "AbaNumber", pm.route, DbType.String);

                // Read records
                try
                {
                    acquireResults = cmd.ExecuteReader();
                    if (acquireResults != null && acquireResults.Read())
                    {
                        // Only the first row's BankName is used.
                        pm.issuer = ti.ToTitleCase(string.Format("{0}", acquireResults["BankName"]).ToLower()).Trim();
                    }
                }
                catch (Exception e)
                {
                    // Journal 
                    Journal("SYSTEM:ERROR",
                        string.Format("Unable to obtain bank name: {0}",
                        e.Message));
                }
                finally
                {
                    // Clean up
                    if (acquireResults != null)
                    {
                        acquireResults.Close();
                        acquireResults.Dispose();
                        acquireResults = null;
                    }
                }
            }

            // Clean up
            if (cmd != null)
            {
                cmd.Dispose();
                cmd = null;
            }
        }

        /// <summary>
        /// Inserts one payment row and returns whether it was stored. stored becomes true only when
        /// the procedure returns a row with a non-zero payment_id; errors are journaled and yield
        /// false.
        /// </summary>
        private bool StorePayCode(CellPayment payment)
        {
            // If no payment
            if( payment == null || !payment.IsValid())
            {
                return false;
            }

            // Variables
            IDbCommand cmd = dataView.CreateCommand();
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = "PROC_Insert_Client_Cell_Payment";
            IDataReader procCmd = null;

            // Build parameters
            Utilities.AttachParam(cmd, "ClientCellId", clientCellId, DbType.UInt64);
            Utilities.AttachParam(cmd, "AccountId", payment.accountId, DbType.UInt64);
            Utilities.AttachParam(cmd, "UserId", 0, DbType.UInt32);
            Utilities.AttachParam(cmd, "Code", payment.payCode, DbType.String);
            Utilities.AttachParam(cmd, "Amount", payment.amount, DbType.Decimal);
            if (!string.IsNullOrEmpty(payment.note))
            {
                Utilities.AttachParam(cmd, "Note", payment.note, DbType.String);
            }
            // The shared batch ties this row to the other codes from the same request.
            Utilities.AttachParam(cmd, "Batch", batch, DbType.String);

            // Execute
            ulong prid = 0;
            try
            {
                procCmd = cmd.ExecuteReader();
                if (procCmd != null && procCmd.Read())
                {
                    ulong.TryParse(string.Format("{0}", procCmd["payment_id"]), out prid);
                    // A missing or zero payment_id leaves stored false.
                    payment.stored = prid != 0;
                }
            }
            catch (Exception e)
            {
                Journal("SYSTEM:ERROR",
                    string.Format("Unable to store client cell payment: {0}",
                    e.Message));
            }
            finally
            {
                // Clean up
                if (procCmd != null)
                {
                    procCmd.Close();
                    procCmd.Dispose();
                    procCmd = null;
                }
                if (cmd != null)
                {
                    cmd.Dispose();
                    cmd = null;
                }
            }

            // Return response
            return payment.stored;
        }

        /// <summary>
        /// Just a nice man-wrap for a cell payment
        /// </summary>
        private class CellPayment
        {
            /// <summary>
            /// Text used in the reply, built from the account type name.
            /// </summary>
            public String type
            {
                get
                {
                    // Turns the enum name into readable text, so CreditCard becomes "credit card".
                    return System.Text.RegularExpressions.Regex.Replace(this.accountType.ToString(), "(?<=[a-z])(?=[A-Z])", " ").ToLower();
                }
            }
            public ulong accountId;
            public string issuer;
            public string lastFour;
            public AccountTypes accountType;
            /// <summary>
            /// Decoded routing number; only non-card accounts that have one get a bank lookup.
            /// </summary>
            public string route;
            public string payCode;
            public decimal amount;
            public string note;
            /// <summary>
            /// Set by StorePayCode; false until an insert returns a payment id.
            /// </summary>
            public bool stored;

            public bool IsCard()
            {
                // Only DebitCard and CreditCard count as cards; IsAch returns the exact opposite.
                return accountType == AccountTypes.DebitCard || accountType == AccountTypes.CreditCard;
            }

            public bool IsAch()
            {
                return !IsCard();
            }

            /// <summary>
            /// A payment qualifies only with a non-zero account id, a positive amount and a pay
            /// code; both AcquireAccounts and StorePayCode apply this check.
            /// </summary>
            public bool IsValid()
            {
                if (accountId <= 0)
                    return false;
                if (amount <= 0.00M)
                    return false;
                if (string.IsNullOrEmpty(payCode))
                    return false;
                return true;
            }
        }
    }
}
