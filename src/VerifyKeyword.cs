/*
 * Handles a verification keyword reply for one cell and client. IsMatch must run first: it stores
 * whether the text contains the expected word as a whole word, and both Process and IsSubscribe
 * read that stored result. Process marks the cell verified for the pending account and marketing
 * flags. It then builds a welcome text, preferring a custom one from the database and otherwise
 * picking a default by those flags, and raises OnDispatch and OnRecord with it. Stored procedure
 * failures are journaled as warnings instead of being thrown.
 */
using System;
using System.Data;
using System.Text.RegularExpressions;
using Zalneza;
using Zalneza.Common.Utils;
using Zalneza.TextmaxxPro.Enumerations;

namespace Zalneza.TextmaxxPro.Api
{
    public class VerifyKeyword : ISmsKeyword
    {
        private uint clientId;
        private string clientName;
        private String cell;
        private IDbConnection dataView;
        /// <summary>
        /// The expected keyword, uppercased on construction; matching ignores case anyway.
        /// </summary>
        private String expecting;
        private Boolean pendingAccountVerify;
        private Boolean pendingMarketVerify;
        /// <summary>
        /// Result of the last IsMatch call that reached the regex; Process and IsSubscribe depend
        /// on it.
        /// </summary>
        private bool matched;

        public event Dispatch OnDispatch;
        public event Record OnRecord;
        public event FindMessage OnMessageLookup;
        public event JournalEntry OnPostEntry;

        public VerifyKeyword(IDbConnection dataView, uint clientId, string clientName, string cell, string expecting,
            Boolean pendingAccountVerify, Boolean pendingMarketVerify)
        {
            this.cell = cell;
            this.expecting = expecting != null ? expecting.ToUpper() : null;
            this.dataView = dataView;
            this.pendingAccountVerify = pendingAccountVerify;
            this.pendingMarketVerify = pendingMarketVerify;
            this.clientId = clientId;
            this.clientName = clientName;
        }

        /// <summary>
        /// Holds nothing to release, and it does not close dataView.
        /// </summary>
        public void Dispose()
        {
        }

        private void Journal(String action, String message)
        {
            if (OnPostEntry == null) return;
            OnPostEntry(action, message);
        }

        public bool IsMatch(string message)
        {
            // No expected word, or neither verification pending, returns false. matched keeps
            // whatever value it had before.
            if (String.IsNullOrEmpty(message) ||
                String.IsNullOrEmpty(expecting) || (!pendingAccountVerify && !pendingMarketVerify))
                return false;
            // Example: expecting YES matches "yes please" and "Yes!" but not "yesterday", because
            // \b requires a word boundary on each side.
            matched = Regex.IsMatch(message, String.Format(@"\b({0})\b", expecting), RegexOptions.IgnoreCase);
            return matched;
        }

        public bool Process()
        {
            // Verification must succeed before any text is sent. VerifyMessages also prefixes a
            // 10-digit cell, so the dispatch and record below use the 11-digit form.
            if (!matched || !VerifyMessages())
                return false;
            String welcome = AssembleWelcomeMessage();
            if (OnDispatch != null)
                OnDispatch(cell, welcome, null);
            // Recorded as outbound from "SYSTEM", with a null did and every flag false.
            if (OnRecord != null)
                OnRecord(cell, welcome, "SYSTEM", null, false, false, false, false,
                    false, false, null, false, false, false, false, false, false, null);
            return true;
        }

        private String AssembleWelcomeMessage()
        {
            // Acquire any custom welcome message the cell has encountered...
            String welcome = AcquireCustomWelcomeMessage();
            if (!String.IsNullOrEmpty(welcome))
                return welcome;

            // Find the default language message for welcome...
            String support = Utilities.FormatPhone(cell);
            // Starts from the promo-only text. Both flags select welcome-all, account alone
            // selects welcome-account-only, and marketing alone keeps promo-only. Each text gets
            // the formatted cell as {0} and the client name as {1}.
            welcome = String.Format(OnMessageLookup("welcome-promo-only"), support, clientName);
            if (pendingAccountVerify && pendingMarketVerify)
                welcome = String.Format(OnMessageLookup("welcome-all"), support, clientName);
            else if (pendingAccountVerify && !pendingMarketVerify)
                welcome = String.Format(OnMessageLookup("welcome-account-only"), support, clientName);
            return welcome;
        }

        private String AcquireCustomWelcomeMessage()
        {
            if (dataView == null || clientId <= 0)
                return null;
            // A 10-digit cell gains a leading 1, so 0123456789 becomes 10123456789. By this point
            // VerifyMessages has normally done it already.
            if (cell.Length == 10)
                cell = String.Format("1{0}", cell);
            // Returns the custom generated welcome message...
            String message = null;
            UInt64 utilizationId = 0;
            Boolean welcomed = false;
            IDbCommand command = dataView.CreateCommand();
            command.CommandType = CommandType.StoredProcedure;
            command.CommandText = "PROC_Acquire_Custom_Welcome_Message";
            IDataReader reader = null;
            Utilities.AttachParam(command, "ClientId", clientId, DbType.UInt32);
            Utilities.AttachParam(command, "Cell", cell, DbType.String);
            try
            {
                reader = command.ExecuteReader();
                if (reader != null && reader.Read())
                {
                    // A DBNull welcome formats to an empty string, which makes
                    // AssembleWelcomeMessage fall back to a default text.
                    message = String.Format("{0}", reader["welcome_message"]);
                    // A failed parse leaves utilizationId at 0; the same applies to welcomed,
                    // which stays false.
                    UInt64.TryParse(String.Format("{0}", reader["utilization_id"]), out utilizationId);
                    Boolean.TryParse(String.Format("{0}", reader["welcomed"]), out welcomed);
                }
            }
            catch (Exception e)
            {
                Journal("SYSTEM:WARNING", String.Format("Problem obtaining custom welcome message: {0}", e.Message));
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader.Dispose();
                    reader = null;
                }
                if (command != null)
                {
                    command.Dispose();
                    command = null;
                }
            }
            // An already-welcomed row returns its message without another update. Otherwise the
            // utilization is marked, which does nothing when no row was read and utilizationId is
            // still 0.
            if (welcomed)
                return message;
            MarkKeywordUtilizationWelcomed(utilizationId);
            return message;
        }

        private void MarkKeywordUtilizationWelcomed(UInt64 utilizationId)
        {
            if (dataView == null || clientId <= 0)
                return;
            // Zero means no utilization row was found, so there is nothing to update.
            if (utilizationId <= 0)
                return;
            IDbCommand command = dataView.CreateCommand();
            command.CommandType = CommandType.StoredProcedure;
            command.CommandText = "PROC_Mark_Keyword_Utilization_Welcomed";
            Utilities.AttachParam(command, "UtilizationId", utilizationId, DbType.UInt64);
            try
            {
                command.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                Journal("SYSTEM:WARNING", String.Format("Problem marking keyword utilization welcomed: {0}", e.Message));
            }
            finally
            {
                if (command != null)
                {
                    command.Dispose();
                    command = null;
                }
            }
        }

        /// <summary>
        /// A verification match also counts as a subscribe; the other queries below always return
        /// false.
        /// </summary>
        public bool IsSubscribe()
        {
            return matched;
        }

        public bool IsPay()
        {
            return false;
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

        /// <summary>
        /// Returns false without touching the database when there is no connection or no client. It
        /// returns true only when the procedure runs without throwing.
        /// </summary>
        private Boolean VerifyMessages()
        {
            if (dataView == null || clientId <= 0)
                return false;
            if (cell.Length == 10)
                cell = String.Format("1{0}", cell);

            IDbCommand command = dataView.CreateCommand();
            command.CommandType = CommandType.StoredProcedure;
            command.CommandText = "PROC_Mark_Client_Cell_Verified";
            Boolean processed = false;
            Utilities.AttachParam(command, "ClientId", clientId, DbType.UInt32);
            Utilities.AttachParam(command, "Cell", cell, DbType.String);
            // Both flags are passed as they stand, so one call can verify account and marketing
            // together.
            Utilities.AttachParam(command, "Account", pendingAccountVerify, DbType.Boolean);
            Utilities.AttachParam(command, "Marketing", pendingMarketVerify, DbType.Boolean);
            try
            {
                command.ExecuteNonQuery();
                processed = true;
            }
            catch (Exception e)
            {
                Journal("SYSTEM:WARNING", String.Format("Problem marking cell verified: {0}", e.Message));
                processed = false;
            }
            finally
            {
                if (command != null)
                {
                    command.Dispose();
                    command = null;
                }
            }
            return processed;
        }
    }
}
