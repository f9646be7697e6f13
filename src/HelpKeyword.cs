/*
 * Answers a HELP or AYUDA text from a cell with the stored help reply. IsMatch must run first: it
 * sets the matched flag that Process and IsHelp read. Process looks up the reply through
 * OnMessageLookup, sends it with OnDispatch and logs it with OnRecord.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Zalneza.Common.Utils;
using Zalneza.Common.WebAppFramework.Mail;

namespace Zalneza.TextmaxxPro.Api {

    public class HelpKeyword : ISmsKeyword {

        private string cell;
        private IDbConnection dataView;
        private bool matched;

        #region OBSERVER
        public event Dispatch OnDispatch;
        public event Record OnRecord;
        public event FindMessage OnMessageLookup;
        public event JournalEntry OnPostEntry;
        #endregion

        #region CONSTRUCTOR & DESTRUCTOR
        public HelpKeyword(IDbConnection dataView, string cell) {
            this.cell = cell;
            this.dataView = dataView;
        }
        public void Dispose() {
        }
        #endregion

        private void Journal(string action, string message) {
            if(OnPostEntry == null) {
                return;
            }
            OnPostEntry(action, message);
        }

        #region ENCAPSULATION
        public bool IsMatch(string message) {
            if (string.IsNullOrEmpty(message)) {
                return false;
            }
            List<string> commands = new List<string>();
            commands.Add("HELP");
            commands.Add("AYUDA");
            // The filtered, upper-cased text must equal a command exactly, so help matches while
            // HELP ME does not.
            string msg = Zalneza.Common.Utils.Utilities.AlphaFilter(message).ToUpper();
            this.matched = commands.Contains(msg);
            return matched;
        }

        public bool Process() {
            if (!matched) {
                return false;
            }
            // The reply is looked up under the key help; OnMessageLookup is called without a null
            // check, so it needs a subscriber before Process runs.
            string response = OnMessageLookup("help");
            if (OnDispatch != null) {
                OnDispatch(cell, response, null);
            }
            if (OnRecord != null) {
                OnRecord(cell, response, "SYSTEM", null, false, false, false, false, false, false, null, false, false, false, false, false, false, null);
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
            return false;
        }

        public bool IsHelp() {
            return this.matched;
        }

        public bool IsStop() {
            return false;
        }
        #endregion
    }
}
