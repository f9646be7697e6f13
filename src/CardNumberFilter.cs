/*
 * Masks card numbers found in message text and, for inbound messages, tells the sender the number
 * was withheld. Filter finds candidate digit runs and keeps those the utility validator accepts.
 * It replaces each kept run with its masked form and stores on the instance that filtering
 * happened and why, which Filtered and Reason read back afterwards. Outbound text is only masked,
 * while inbound text also raises OnDispatch and OnRecord with a fixed notice to the same cell.
 */
using System;
using System.Text.RegularExpressions;
using Zalneza.Common.Utils;
using System.Collections.Generic;

namespace Zalneza.TextmaxxPro.Api
{
    public class CardNumberFilter : IFilterMessages, IDisposable
    {
        private bool filtered = false;
        private string reason;

        //Callbacks for posting commands back to calling classes.
        public event Dispatch OnDispatch;
        public event Record OnRecord;
        public event JournalEntry OnPostEntry;

        //Tool to help protect the system and clients from bank
        //fraud or card data theft.

        public void Dispose()
        {
        }

        private void Journal(string action, string message)
        {
            if (OnPostEntry == null)
                return;
            this.OnPostEntry(action, message);
        }

        //Filters messages for card number data.
        public string Filter(string message, string cell, bool inbound)
        {
            if (string.IsNullOrEmpty(message))
                return message;

            // Matches are greedy and non-overlapping, so a 20-digit run yields one 19-digit match
            // with its last digit left alone, and an 11-digit run yields none.
            MatchCollection matches = Regex.Matches(message, "[0-9]{12,19}");
            if (matches.Count <= 0)
                return message;

            List<string> obs = new List<string>();

            string ret_val = message;
            foreach (Match match in matches)
            {
                if (Utilities.IsValidCreditCardNumber(match.Value))
                {
                    obs.Add(match.Value);
                    // Replace swaps every occurrence in the text, so a number repeated in the
                    // message is masked everywhere at once.
                    ret_val = ret_val.Replace(match.Value, Utilities.ObfuscateCardOrBankNumber(match.Value));
                }
            }

            if (obs.Count <= 0)
                return message;

            this.reason = "A card number was detected in the message.";
            // Nothing resets these, so once set they stay for later calls on the same instance.
            this.filtered = true;

            // Outbound messages get the masked text back but send no notice to anyone.
            if (inbound == false)
                return ret_val;

            //Inform the client.
            string client_text = @"Oh no... {0} The recipient will not receive the number. Please call [@clientphone] to arrange a payment.";
            // The [@clientphone] placeholder is left as written; this method does not substitute
            // it.
            client_text = string.Format(client_text, reason);

            if (this.OnDispatch != null)
                this.OnDispatch(cell, client_text, null);

            // Inbound is true on this path, so the flag derived from it is passed as false.
            if (this.OnRecord != null)
                this.OnRecord(cell, client_text, "SYSTEM", null, false, false, false, false, false, inbound == true ? false : true, null, false, false, false, false, false, false, null);

            //Return the filtered result.
            return ret_val;
        }

        public bool Filtered()
        {
            return this.filtered;
        }

        public string Reason()
        {
            return this.reason;
        }

    }//End of class.

}//End of namespace.
