/*
 * Answers an SMS that is a pay code, made of a configured prefix followed by exactly four digits,
 * by confirming or refusing the payment tied to that code. IsMatch tests the text and, on a match,
 * at once runs the payment lookup. That lookup either fills the payment fields or sets error to
 * the reply text. Process relies on that state, so it must follow a true IsMatch on the same
 * instance; it marks the payment taken when no error was set, then dispatches and records one
 * reply. IsPay reports whether the lookup found an unexpired payment, and the other Is checks
 * always answer false.
 */
using Zalneza.Common.Utils;
using System;
using System.Data;
using System.Text.RegularExpressions;

namespace Zalneza.TextmaxxPro.Api
{
    public class PayCodeKeyword : ISmsKeyword
    {
        public event Dispatch OnDispatch;
        public event Record OnRecord;
        public event FindMessage OnMessageLookup;
        public event JournalEntry OnPostEntry;

        private uint clientId;
        private string cell;
        private IDbConnection dataView;
        private string payCodePrefix;
        private string payCode;
        private DateTime expires;
        private ulong paymentId;
        private ulong accountId;
        private decimal amount = 0.00M;
        private string note;
        private string reference;
        private string batch;
        private bool matched;
        private bool payCodeExists;
        private double timeZoneOffset;
        private string error;
        /// <summary>
        /// Reply used when there is no connection or client id, or when the lookup query throws.
        /// </summary>
        private const string LOOKUP_FAILED = "Shux, we had an internal issue while trying to locate your payment code. :'(";

        public PayCodeKeyword(IDbConnection dataView, uint clientId, string cell, string payCodePrefix, double timeZoneOffset)
        {
            this.cell = cell;
            this.payCodePrefix = payCodePrefix;
            this.timeZoneOffset = timeZoneOffset;
            this.dataView = dataView;
            this.clientId = clientId;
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
            if (string.IsNullOrEmpty(message) || string.IsNullOrEmpty(payCodePrefix)) return false;
            // The prefix goes into the pattern as regex text, and the match is anchored at both
            // ends: with prefix "PC", the message "pc1234" matches while "PC123" and "PC12345" do
            // not.
            Regex rx = new Regex("^" + payCodePrefix + "[0-9]{4}$", RegexOptions.IgnoreCase);
            matched = rx.IsMatch(message);
            if (!matched) return false;
            // The message is kept exactly as typed, so the lookup and any error reply use the
            // sender's own casing.
            payCode = message;
            // The database lookup runs here rather than in Process, so any matching message costs
            // a query even if Process is never called.
            payCodeExists = AcquirePayment();
            return matched;
        }

        public bool Process()
        {
            if (!matched) return false;
            // cancel stays false in this method, so MarkPaymentTaken receives true and the reply
            // chosen below is the pay-success-processed message.
            bool cancel = false;

            // A known, unexpired code is marked taken before the reply is sent.
            if (error == null)
                MarkPaymentTaken(!cancel);

            // Determine our response
            string send = error ?? (cancel
                ? OnMessageLookup("pay-success-scheduled")
                : OnMessageLookup("pay-success-processed"));

            // Dispatch message to requestor if available
            if (OnDispatch != null)
                OnDispatch(cell, send, null);

            // Record SMS in system
            if (OnRecord != null)
                OnRecord(cell, send, "SYSTEM", null, false, false, false, false, false, false, null, false, false, false, false, false, false, null);
            // True whenever the message matched, including when the reply sent was an error.
            return true;
        }

        public bool IsSubscribe()
        {
            return false;
        }

        public bool IsPay()
        {
            // Set by IsMatch; false before IsMatch runs, and false when the code was unknown or
            // expired or the lookup failed.
            return payCodeExists;
        }

        public bool IsPayOption()
        {
            return false;
        }

        public bool IsHelp()
        {
            return false;
        }

        public bool IsStop()
        {
            return false;
        }

        private bool AcquirePayment()
        {
            // If no data resource
            if (dataView == null || clientId <= 0)
            {
                error = LOOKUP_FAILED;
                return false;
            }

            // Append country code
            if (cell.Length == 10)
            {
                // A ten-digit number gains a leading 1, so "5551234567" becomes "15551234567". The
                // field itself changes, so Process later dispatches and records to the prefixed
                // number.
                cell = string.Format("1{0}", cell);
            }

            // Variables
            IDbCommand cmd = dataView.CreateCommand();
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = "PROC_Acquire_Cell_Payment_Meta_Data";
            IDataReader acquireResults = null;
            bool found = false;

            // Build parameters
            Utilities.AttachParam(cmd, "ClientId", clientId, DbType.UInt32);
            Utilities.AttachParam(cmd, "Cell", cell, DbType.String);
            Utilities.AttachParam(cmd, "PayCode", payCode, DbType.String);

            // Read records
            try
            {
                // Only the first returned row is used; any further rows are ignored.
                acquireResults = cmd.ExecuteReader();
                if (acquireResults != null && acquireResults.Read())
                {
                    // Each TryParse leaves a default on failure. A null or unparseable payment_id
                    // gives 0, which the check below treats as an unknown code. An unparseable
                    // code_expiry gives DateTime.MinValue, which the expiry check treats as
                    // expired.
                    ulong.TryParse(string.Format("{0}", acquireResults["payment_id"]), out paymentId);
                    ulong.TryParse(string.Format("{0}", acquireResults["account_id"]), out accountId);
                    decimal.TryParse(string.Format("{0}", acquireResults["amount"]), out amount);
                    note = string.Format("{0}", acquireResults["note"]);
                    reference = string.Format("{0}", acquireResults["reference"]);
                    batch = string.Format("{0}", acquireResults["batch"]);
                    DateTime.TryParse(string.Format("{0}", acquireResults["code_expiry"]), out expires);
                    found = true;
                }
            }
            catch (Exception e)
            {
                // Journal 
                Journal("SYSTEM:ERROR",
                    string.Format("Problem acquiring cell payment meta data for {0}: {1}",
                    cell,
                    e.Message));

                // Update and halt; the unknown-code checks below are not reached.
                error = LOOKUP_FAILED;
                found = false;
                return false;
            }
            finally
            {
                // Clean up
                if (acquireResults != null)
                {
                    // This cleanup also runs for the early return inside the catch block.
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

            // If pay code was not located
            if (paymentId <= 0)
            {
                // The looked-up template receives the code as its {0} argument.
                error = string.Format(OnMessageLookup("pay-error-code"), payCode);
                return false;
            }

            // If code has expired
            if (expires < DateTime.UtcNow)
            {
                // The expiry read from the row is compared with DateTime.UtcNow as it stands, with
                // no time zone conversion; an expired code gets its template with the code as {0}.
                error = string.Format(OnMessageLookup("pay-error-expired"), payCode);
                return false;
            }

            // Return result
            return found;
        }

        /// <summary>
        /// Records the outcome for the looked-up payment. It does nothing without a connection or a
        /// payment id, and a failing call is only journaled as a warning, so the reply Process
        /// sends is unaffected.
        /// </summary>
        private void MarkPaymentTaken(bool processed)
        {
            // If no data resource
            if (dataView == null || paymentId <= 0)
            {
                return;
            }

            // Build command
            IDbCommand cmd = dataView.CreateCommand();
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = "PROC_Mark_Cell_Payment_Taken";

            // Build parameters
            Utilities.AttachParam(cmd, "PaymentId", paymentId, DbType.UInt64);
            Utilities.AttachParam(cmd, "Processed", processed, DbType.Boolean);

            // Execute
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                Journal("SYSTEM:WARNING",
                    string.Format("Problem marking cell payment taken {0}: {1}",
                    paymentId,
                    e.Message));
            }
            finally
            {
                // Clean up
                if (cmd != null)
                {
                    cmd.Dispose();
                    cmd = null;
                }
            }
        }
    }
}
