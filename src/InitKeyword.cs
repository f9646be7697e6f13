/*
 * Replies to any text from a cell with the stored sales-lead message, records the exchange, and,
 * when the client has mail recipients, queues a notice quoting the text. IsMatch must run first,
 * since it stores the message that Process and IsPayOption use and sets the flag Process checks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Zalneza.Common.Utils;
using Zalneza.Common.WebAppFramework;
using Zalneza.Common.WebAppFramework.Mail;

namespace Zalneza.TextmaxxPro.Api {
    public class InitKeyword : ISmsKeyword {

        private string cell;
        private string clientName;
        private string clientRecipients;
        private IDbConnection dataView;
        private bool matched;
        private string message;

        #region OBSERVER
        public event Dispatch OnDispatch;
        public event Record OnRecord;
        public event FindMessage OnMessageLookup;
        public event JournalEntry OnPostEntry;
        #endregion

        #region CONSTRUCTOR & DESTRUCTOR
        public InitKeyword(IDbConnection dataView, string cell, string clientName, string recipients) {
            this.cell = cell;
            this.clientName = clientName;
            this.clientRecipients = recipients;
            this.dataView = dataView;
        }
        public void Dispose() {
        }
        #endregion

        private void Journal(string action, string narrative) {
            if(OnPostEntry == null) {
                return;
            }
            OnPostEntry(action, narrative);
        }

        #region ENCAPSULATION
        public bool IsMatch(string message) {
            if (string.IsNullOrEmpty(message)) {
                return false;
            }
            // Every non-empty text matches, so this keyword accepts whatever reaches it.
            this.message = message;
            this.matched = true;
            return matched;
        }

        public bool Process() {
            if (!matched) {
                return false;
            }
            // OnMessageLookup is called without a null check, so it needs a subscriber; the reply
            // is looked up under sales-lead.
            string response = string.Format(OnMessageLookup("sales-lead"));
            if (OnDispatch != null) {
                OnDispatch(cell, response, null);
            }
            if (OnRecord != null) {
                OnRecord(cell, response, "SYSTEM", null, false, true, true, false, false, false, null, false, false, false, false, false, false, null);
            }
            // With no recipients the reply alone counts as success. A failure to queue the mail is
            // logged and returns false, even though the reply was already dispatched and recorded.
            if (string.IsNullOrEmpty(clientRecipients)) {
                return true;
            }
            IQueueMessages mailQueue = new Zalneza.Common.WebAppFramework.Mail.MessageQueueAdapter(this.dataView);
            mailQueue.Initialize("Textmaxx Pro message from unknown/unopted cell", string.Format("{0} has just texted '{1}' to {2}.", Utilities.FormatPhone(cell), this.message, clientName));
            mailQueue.AddRecipient(clientRecipients);
            try {
                mailQueue.Enqueue();
            } catch (Exception e) {
                Journal("SYSTEM:ERROR", string.Format("Unable to queue the sales lead mail: {0}", e.Message));
                return false;
            }
            return true;
        }

        public bool IsSubscribe() {
            return false;
        }

        public bool IsPay() {
            return false;
        }

        public bool IsPayOption() {
            if (string.IsNullOrEmpty(message)) {
                return false;
            }
            List<string> options = new List<string>();
            // True only when the whole message, upper-cased, equals PAY or PAGA; pay matches, but
            // pay now or pay with a trailing space does not.
            options.AddRange("PAY,PAGA".Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries));
            return options.Contains(message.ToUpper());
        }

        public bool IsHelp() {
            return false;
        }
        public bool IsStop() {
            return false;
        }
        #endregion
    }
}
