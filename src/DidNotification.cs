/*
 * Holds one notification rule tied to a DID and delivers it either as a queued email or as an HTTP
 * request to a web service. An instance is filled from a database row or a name-value collection.
 * IsNotValid checks it and ValidityError returns the message, Pack saves it through a stored
 * procedure, and ToXML renders it. Notify fills [@name] tokens in the content, subject and
 * recipient from an inbound text, then routes by type to the mail queue or to an HTTP call that
 * first lifts leading header lines out of the content. Save and delivery problems are reported as
 * entries through OnPostEntry.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Zalneza.Common.Utils;
using Zalneza.Common.WebAppFramework;
using Zalneza.Common.WebAppFramework.Mail;

namespace Zalneza.TextmaxxPro.Api {
    public class DIdNotification {

        private uint notificationId;
        private uint clientId;
        private string did;
        /// <summary>
        /// Keeps the enum's default value when the type text does not parse; typeWasParsed tells
        /// the two cases apart, and IsNotValid rejects the unparsed case before any check that
        /// branches on type.
        /// </summary>
        private DIdNotificationTypes type;
        private bool typeWasParsed;
        private string recipient;
        private string method;
        private string contentType;
        private string subject;
        private string content;
        private bool disabled;
        private bool deleted;
        /// <summary>
        /// Set by the first failing check in IsNotValid and returned by ValidityError; a later call
        /// that passes leaves the earlier message in place, and ToXML writes whatever it holds.
        /// </summary>
        private string validationError;

        #region OBSERVER
        /// <summary>
        /// Receives an action tag such as SYSTEM:WARNING and a narrative; with no subscriber,
        /// PostEntry drops the entry.
        /// </summary>
        public event JournalEntry OnPostEntry;
        #endregion

        #region CONSTRUTOR & DESTRUCTOR
        public DIdNotification(IDataReader aReader) {
            Assemble(aReader);
        }
        public DIdNotification(NameValueCollection metaData) {
            Assemble(metaData);
        }

        /// <summary>
        /// Columns are read as text through string.Format, so a null or DBNull column becomes an
        /// empty string. Numbers and flags that fail to parse stay zero or false, and bool.TryParse
        /// accepts only True or False in any case, so a column holding 1 yields false.
        /// </summary>
        private void Assemble(IDataReader aReader) {
            if (aReader == null) {
                return;
            }
            uint.TryParse(string.Format("{0}", aReader["notification_id"]), out notificationId);
            uint.TryParse(string.Format("{0}", aReader["client_id"]), out clientId);
            did = string.Format("{0}", aReader["did"]);
            typeWasParsed = Enum.TryParse<DIdNotificationTypes>(string.Format("{0}", aReader["type"]), out type);
            recipient = string.Format("{0}", aReader["recipient"]);
            method = string.Format("{0}", aReader["method"]);
            contentType = string.Format("{0}", aReader["content_type"]);
            subject = string.Format("{0}", aReader["subject"]);
            // Pack writes content through Utilities.Compress, so this path decompresses it; the
            // name-value overload below takes content as given.
            content = Utilities.Decompress(string.Format("{0}", aReader["content"]));
            bool.TryParse(string.Format("{0}", aReader["disabled"]), out disabled);
            bool.TryParse(string.Format("{0}", aReader["deleted"]), out deleted);
        }
        /// <summary>
        /// Same mapping as the reader overload; a null or empty collection leaves every field at
        /// its default, so IsNotValid then fails on the zero client id.
        /// </summary>
        private void Assemble(NameValueCollection metaData) {
            if (metaData == null || metaData.Count <= 0) {
                return;
            }
            uint.TryParse(string.Format("{0}", metaData["notification_id"]), out notificationId);
            uint.TryParse(string.Format("{0}", metaData["client_id"]), out clientId);
            did = string.Format("{0}", metaData["did"]);
            typeWasParsed = Enum.TryParse<DIdNotificationTypes>(string.Format("{0}", metaData["type"]), out type);
            recipient = string.Format("{0}", metaData["recipient"]);
            method = string.Format("{0}", metaData["method"]);
            contentType = string.Format("{0}", metaData["content_type"]);
            subject = string.Format("{0}", metaData["subject"]);
            content = string.Format("{0}", metaData["content"]);
            bool.TryParse(string.Format("{0}", metaData["disabled"]), out disabled);
            bool.TryParse(string.Format("{0}", metaData["deleted"]), out deleted);
        }

        private void PostEntry(string action, string narrative) {
            if (OnPostEntry == null) {
                return;
            }
            OnPostEntry(action, narrative);
        }
        #endregion

        #region ENCAPSULATION

        public string ValidityError() {
            return validationError;
        }

        /// <summary>
        /// Runs the checks in a fixed order and stops at the first failure, so validationError
        /// names only that one problem. The client id is unsigned, so the first test fails only for
        /// zero. The type check comes before the recipient, method, content type, subject and
        /// content checks because each of those branches on type.
        /// </summary>
        public bool IsNotValid() {
            if (clientId <= 0) {
                validationError = "Internal error: client identity is out of bounds.";
                return true;
            }
            if (string.IsNullOrEmpty(did)) {
                validationError = "Internal error: DID is missing or empty.";
                return true;
            }
            if (!typeWasParsed) {
                validationError = "Notification type could not be determined.";
                return true;
            }
            if (IsRecipientInvalid()) {
                return true;
            }
            if (IsMethodInvalid()) {
                return true;
            }
            if (IsContentTypeInvalid()) {
                return true;
            }
            if (IsSubjectInvalid()) {
                return true;
            }
            if (IsContentInvalid()) {
                return true;
            }
            return false;
        }

        private bool IsRecipientInvalid() {
            if (string.IsNullOrEmpty(recipient)) {
                validationError = "Notification recipient is missing or empty.";
                return true;
            }
            // Tokens such as [@cell] are stripped before the check because they are filled only at
            // send time; a recipient written x[@cell]y is checked as xy against the VRE_EMAIL or
            // VRE_URL rule.
            Zalneza.Common.WebAppFramework.Validate.IValidate validator = Zalneza.Common.WebAppFramework.Validate.ValidatorFactory.DefaultInstance().AcquireValidator("expression");
            Regex dynamicTokens = new Regex(@"\[\@[A-Za-z0-9]+\]");
            string processedRecipient = dynamicTokens.Replace(recipient, string.Empty);
            switch (type) {
                case DIdNotificationTypes.DNT_EMAIL: {
                        if (!validator.IsValid("VRE_EMAIL", processedRecipient)) {
                            validationError = "Notification recipient expected to be a valid email.";
                            return true;
                        }
                    }
                    break;
                case DIdNotificationTypes.DNT_WEB_SERVICE: {
                        if (!validator.IsValid("VRE_URL", processedRecipient)) {
                            validationError = "Notification recipient expected to be a valid URL.";
                            return true;
                        }
                    }
                    break;
                // Reached when the type parsed to a value other than the two handled, for example
                // a number string that Enum.TryParse accepts.
                default: {
                        validationError = "Notification type undetermined therefore recipient cannot be checked.";
                        return true;
                    }
            }
            return false;
        }

        /// <summary>
        /// Only email skips this check, so every other type needs a method. The comparison
        /// upper-cases first, so post passes as POST while the stored value keeps its case.
        /// </summary>
        private bool IsMethodInvalid() {
            if (type == DIdNotificationTypes.DNT_EMAIL) {
                return false;
            }
            if (string.IsNullOrEmpty(method)) {
                validationError = "Method is required for web service notification types.";
                return true;
            }
            if (!(new List<string> {
                "GET",
                "POST",
                "PUT"
            }.Contains(method.ToUpper()))) {
                validationError = "HTTP method is invalid or not supported. Expecting GET, PUT or POST.";
                return true;
            }
            return false;
        }

        /// <summary>
        /// The allowed list grows between the two checks. Email accepts text/plain and text/html;
        /// web service accepts those plus application/json, text/xml and
        /// application/x-www-form-urlencoded. Matching ignores case, so Text/HTML passes for either
        /// type, and any other type needs only a non-empty value.
        /// </summary>
        private bool IsContentTypeInvalid() {
            if (string.IsNullOrEmpty(contentType)) {
                validationError = "Content type is required. Please select one.";
                return true;
            }
            List<string> supportedContentTypes = new List<string>() {
                "text/plain",
                "text/html"
            };
            if (type == DIdNotificationTypes.DNT_EMAIL && !supportedContentTypes.Contains(contentType.ToLower())) {
                validationError = "Content type is invalid or not supported. Expecting text/plain or text/html for email notifications.";
                return true;
            }
            supportedContentTypes.AddRange(new List<string>() {
                "application/json",
                "text/xml",
                "application/x-www-form-urlencoded"
            });
            if (type == DIdNotificationTypes.DNT_WEB_SERVICE && !supportedContentTypes.Contains(contentType.ToLower())) {
                validationError = "Content type is invalid or not supported. Expecting text/plain, text/html, application/x-www-form-urlencoded, application/json or text/xml for web service notifications.";
                return true;
            }
            return false;
        }

        /// <summary>
        /// This check and IsContentInvalid below apply to every type except web service.
        /// </summary>
        private bool IsSubjectInvalid() {
            if (type == DIdNotificationTypes.DNT_WEB_SERVICE) {
                return false;
            }
            if (string.IsNullOrEmpty(subject)) {
                validationError = "Message subject is required for email notifications. Please provide a message subject.";
                return true;
            }
            return false;
        }

        private bool IsContentInvalid() {
            if (type == DIdNotificationTypes.DNT_WEB_SERVICE) {
                return false;
            }
            if (string.IsNullOrEmpty(content)) {
                validationError = "Content is required for email notifications. Please provide message content.";
                return true;
            }
            return false;
        }

        /// <summary>
        /// Needs an open connection and returns false otherwise without logging. Empty method,
        /// content type, subject and content are left off the command rather than sent as empty
        /// strings. Content goes through Utilities.Compress, the reverse of the reader path in
        /// Assemble. A database error becomes a SYSTEM:WARNING entry and a false result, and the
        /// command is disposed either way.
        /// </summary>
        public bool Pack(IDbConnection dataView) {
            if (dataView == null || dataView.State != ConnectionState.Open) {
                return false;
            }
            bool results = false;
            IDbCommand command = dataView.CreateCommand();
            command.CommandType = CommandType.StoredProcedure;
            command.CommandText = "PROC_Upsert_DId_Notification";
            Utilities.AttachParam(command, "NotificationId", notificationId, DbType.UInt32);
            Utilities.AttachParam(command, "Clientid", clientId, DbType.UInt32);
            Utilities.AttachParam(command, "DID", did, DbType.String);
            Utilities.AttachParam(command, "Type", type.ToString(), DbType.String);
            Utilities.AttachParam(command, "Recipient", recipient, DbType.String);
            if (!string.IsNullOrEmpty(method)) {
                Utilities.AttachParam(command, "Method", method, DbType.String);
            }
            if (!string.IsNullOrEmpty(contentType)) {
                Utilities.AttachParam(command, "ContentType", contentType, DbType.String);
            }
            if (!string.IsNullOrEmpty(subject)) {
                Utilities.AttachParam(command, "Subject", subject, DbType.String);
            }
            if (!string.IsNullOrEmpty(content)) {
                Utilities.AttachParam(command, "Content", Utilities.Compress(content), DbType.String);
            }
            Utilities.AttachParam(command, "Disabled", disabled, DbType.Boolean);
            try {
                command.ExecuteNonQuery();
                results = true;
            } catch (Exception e) {
                PostEntry("SYSTEM:WARNING", string.Format("Problem upserting DID notification: {0}", e.Message));
            } finally {
                if (command != null) {
                    command.Dispose();
                    command = null;
                }
            }
            return results;
        }

        /// <summary>
        /// Rewrites content, subject and recipient in place before sending, so after a call those
        /// fields hold the filled-in values and any later Pack or ToXML sees them. A null message,
        /// label or account number becomes an empty string through string.Format.
        /// </summary>
        public bool Notify(IDbConnection dataView, string message, string cell, string label, string accountNumber, ISmsKeyword keyword) {
            if (string.IsNullOrEmpty(did)) {
                PostEntry("SYSTEM:WARNING", "DIdNotification->Notify: DID is missing or empty.");
                return false;
            }
            if (string.IsNullOrEmpty(cell)) {
                PostEntry("SYSTEM:WARNING", "DIdNotification->Notify: cell is missing or empty.");
                return false;
            }

            // Keys include the brackets so a regex match such as [@cell] is looked up as it
            // stands. NameValueCollection compares keys without regard to case, so [@Cell] finds
            // the same value. Phone values come in raw and formatted pairs.
            NameValueCollection metaData = new NameValueCollection();
            metaData.Add("[@message]", string.Format("{0}", message));
            metaData.Add("[@did]", string.Format("{0}", did));
            metaData.Add("[@didformatted]", Utilities.FormatPhone(string.Format("{0}", did)));
            metaData.Add("[@cell]", string.Format("{0}", cell));
            metaData.Add("[@cellformatted]", Utilities.FormatPhone(string.Format("{0}", cell)));
            metaData.Add("[@label]", string.Format("{0}", label));
            metaData.Add("[@accountnumber]", string.Format("{0}", accountNumber));
            ApplyNotificationMetaData(metaData);
            // The switch runs after decoration so both paths send the filled-in text; a type
            // outside the two handled only logs and returns false.
            switch (type) {
                case DIdNotificationTypes.DNT_EMAIL: {
                        return QueueEmailNotification(dataView);
                    }
                case DIdNotificationTypes.DNT_WEB_SERVICE: {
                        return DispatchWebServiceNotification();
                    }
                default: {
                        PostEntry("SYSTEM:WARNING", "DIdNotification->Notify: Unhandled notification type detected.");
                        return false;
                    }
            }
        }

        private void ApplyNotificationMetaData(NameValueCollection metaData) {
            if (metaData == null || metaData.Count <= 0) {
                return;
            }
            DecorateContent(metaData);
            DecorateSubject(metaData);
            DecorateRecipient(metaData);
        }

        private void DecorateContent(NameValueCollection metaData) {
            if (string.IsNullOrEmpty(content)) {
                return;
            }
            Regex dynamicTokens = new Regex(@"(\[\@[A-Za-z0-9]+\])");
            MatchCollection matches = dynamicTokens.Matches(content);
            if (matches == null || matches.Count <= 0) {
                return;
            }
            // string.Replace swaps every occurrence, so a token that appears twice is filled on
            // its first match and the later match finds nothing left. Values pass through
            // EncodeForContentType, unlike those for the subject.
            foreach (Match match in matches) {
                if (metaData[match.Value] != null) {
                    content = content.Replace(match.Value, EncodeForContentType(metaData[match.Value]));
                }
            }
        }

        /// <summary>
        /// A value in the form the content type reads: escaped for markup and XML, as JSON string
        /// text, or URL encoded for a form; plain text takes it as it is.
        /// </summary>
        private string EncodeForContentType(string value) {
            // For example, a value <b> becomes &lt;b&gt; for text/html or text/xml, a double quote
            // becomes \" for application/json, and a space becomes + for the form type.
            switch (contentType.ToLower()) {
                case "text/html":
                case "text/xml":
                    return System.Net.WebUtility.HtmlEncode(value);
                case "application/json":
                    return System.Web.HttpUtility.JavaScriptStringEncode(value);
                case "application/x-www-form-urlencoded":
                    return System.Net.WebUtility.UrlEncode(value);
                default:
                    return value;
            }
        }

        /// <summary>
        /// Same token filling as DecorateContent, but values go into the subject without encoding.
        /// </summary>
        private void DecorateSubject(NameValueCollection metaData) {
            if (string.IsNullOrEmpty(subject)) {
                return;
            }
            Regex dynamicTokens = new Regex(@"(\[\@[A-Za-z0-9]+\])");
            MatchCollection matches = dynamicTokens.Matches(subject);
            if (matches == null || matches.Count <= 0) {
                return;
            }
            foreach (Match match in matches) {
                if (metaData[match.Value] != null) {
                    subject = subject.Replace(match.Value, metaData[match.Value]);
                }
            }
        }

        /// <summary>
        /// Email and other non-web-service recipients take token values as they are.
        /// </summary>
        private void DecorateRecipient(NameValueCollection metaData) {
            if (string.IsNullOrEmpty(recipient)) {
                return;
            }
            Regex dynamicTokens = new Regex(@"(\[\@[A-Za-z0-9]+\])");
            MatchCollection matches = dynamicTokens.Matches(recipient);
            if (matches == null || matches.Count <= 0) {
                return;
            }
            foreach (Match match in matches) {
                if (metaData[match.Value] != null) {
                    // A web service recipient is a URL, so the value goes in URL encoded.
                    recipient = recipient.Replace(match.Value, type == DIdNotificationTypes.DNT_WEB_SERVICE ? Uri.EscapeDataString(metaData[match.Value]) : metaData[match.Value]);
                }
            }
        }

        /// <summary>
        /// These checks repeat the email rules of IsNotValid on the filled-in values, since Notify
        /// does not call IsNotValid. Success means Enqueue returned a non-empty string.
        /// </summary>
        private bool QueueEmailNotification(IDbConnection dataView) {
            if (string.IsNullOrEmpty(content)) {
                PostEntry("SYSTEM:WARNING", "DIdNotification->QueueEmailNotification: content is missing or empty.");
                return false;
            }
            if (string.IsNullOrEmpty(subject)) {
                PostEntry("SYSTEM:WARNING", "DIdNotification->QueueEmailNotification: subject is missing or empty.");
                return false;
            }
            if (string.IsNullOrEmpty(recipient)) {
                PostEntry("SYSTEM:WARNING", "DIdNotification->QueueEmailNotification: recipient is missing or empty.");
                return false;
            }
            // The queue comes from the mail factory on the given connection; the content type is
            // passed along so the mail keeps text/plain or text/html.
            IQueueMessages mailQueue = Zalneza.Common.WebAppFramework.Mail.MessageQueueFactory.DefaultInstance().AcquireMessageQueue(null, dataView);
            mailQueue.Initialize("DIdNotification->QueueEmailNotification", subject, content, contentType);
            mailQueue.AddRecipient(recipient);
            return (!string.IsNullOrEmpty(mailQueue.Enqueue()));
        }

        /// <summary>
        /// Headers are taken out of the content before the body is attached, so content holding
        /// only header lines sends no body. A thrown Post and an empty reply both reach the
        /// empty-results branch, so a thrown call logs two entries: the exception, then the
        /// adapter's last error.
        /// </summary>
        private bool DispatchWebServiceNotification() {
            if (string.IsNullOrEmpty(method)) {
                PostEntry("SYSTEM:WARNING", "DIdNotification->DispatchWebServiceNotification: method is missing or empty.");
                return false;
            }
            if (string.IsNullOrEmpty(recipient)) {
                PostEntry("SYSTEM:WARNING", "DIdNotification->DispatchWebServiceNotification: recipient is missing or empty.");
                return false;
            }
            HttpPostAdapter service = new HttpPostAdapter(recipient);
            AppendHeaders(service);
            if (!string.IsNullOrEmpty(content)) {
                service.InsertRawPostData(contentType, content);
            }
            service.SetHttpMethod(method);
            string results = null;
            try {
                results = service.Post();
            } catch (Exception e) {
                PostEntry("SYSTEM:WARNING", string.Format("DIdNotification->DispatchWebServiceNotification: Problem dispacthing notificaiton: {0}", e.Message));
            }
            if (string.IsNullOrEmpty(results)) {
                PostEntry("SYSTEM:WARNING", string.Format("DIdNotification->DispatchWebServiceNotification: Problem dispacthing notificaiton: {0}", service.AccquireLastError()));
                return false;
            }
            return true;
        }

        /// <summary>
        /// It is assumed that any content containing colons (:) at the beginning of lines signifies header directives.
        /// </summary>
        private void AppendHeaders(HttpPostAdapter service) {
            // If we do not have content no need to do anything!
            if (string.IsNullOrEmpty(content)) {
                return;
            }
            // If the service provided is not valid nothing can be done!
            if (service == null) {
                return;
            }
            
            // Build a content reader using string.
            StringReader reader = new StringReader(content);
            
            // If the reader is not valid, abort!
            if(reader == null) {
                return;
            }

            /*
                We follow the HTTP protocol in that newlines denote transition
                from one mode (reading as header directives) to another
                (reading content).  Therefore, once we encounter a line that does
                not match the pattern, we should assume that all remaining content
                makes up the actual data.
             */
            
            // Prepare place-holder for each line that is read.
            string line = null;
            
            // Latches to true at the first line that does not look like Name: value; any later
            // header-like lines are body text.
            bool endOfHeaders = false;
            
            StringBuilder adjustedContent = new StringBuilder();
            
            // A header name holds only letters, hyphens and underscores, and at least one
            // character must follow the colon, so X-Token: abc matches while X2: a and Key: with
            // nothing after do not.
            Regex matcher = new Regex("^[A-Za-z\\-_]+:.+$");
            
            // For content X-Token: abc, a blank line, then Hello: the first line becomes header
            // X-Token with value " abc" (leading space kept), the blank line ends the headers and
            // is skipped, and content becomes Hello. A first body line such as Note: hi is read as
            // a header unless a non-matching line comes before it.
            while ((line = reader.ReadLine()) != null) {
                endOfHeaders = endOfHeaders || !matcher.IsMatch(line);
                
                // Empty lines are skipped until the content begins; within it they are kept.
                if (string.IsNullOrEmpty(line) && adjustedContent.Length == 0) {
                    continue;
                }
                
                // If we are reading the content and not headers...
                if(endOfHeaders) {
                    adjustedContent.AppendLine(line);
                    continue;
                }
                // As we are in the header area, we should disect each line at its first colon...
                string[] buffer = line.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
                // Incorrect header processing, so ignore!
                if(buffer == null || buffer.Length != 2) {
                    continue;
                }
                service.AppendHttpHeader(buffer[0], buffer[1]);
            }
            reader.Close();
            reader.Dispose();
            // Trim removes the newline AppendLine adds after the last line along with any leading
            // or trailing whitespace of the body.
            content = adjustedContent.ToString().Trim();
            adjustedContent.Length = 0;
        }
        #endregion

        #region XML ENCAPSULATION
        /// <summary>
        /// Both the document and the parent are required, or nothing is written. Values go in as
        /// InnerText, so XmlDocument escapes markup; a null field, including an unset
        /// validationError, becomes an empty element.
        /// </summary>
        public void ToXML(XmlDocument aDoc, XmlNode parentNode) {
            if (aDoc == null) {
                return;
            }
            if (parentNode == null) {
                return;
            }
            XmlNode thisNode = aDoc.CreateElement("notification");
            XmlNode subNode = aDoc.CreateElement("notificationid");
            subNode.InnerText = string.Format("{0}", notificationId);
            thisNode.AppendChild(subNode);

            subNode = aDoc.CreateElement("type");
            subNode.InnerText = string.Format("{0}", type);
            thisNode.AppendChild(subNode);

            subNode = aDoc.CreateElement("recipient");
            subNode.InnerText = string.Format("{0}", recipient);
            thisNode.AppendChild(subNode);

            subNode = aDoc.CreateElement("method");
            subNode.InnerText = string.Format("{0}", method);
            thisNode.AppendChild(subNode);

            subNode = aDoc.CreateElement("contenttype");
            subNode.InnerText = string.Format("{0}", contentType);
            thisNode.AppendChild(subNode);

            subNode = aDoc.CreateElement("subject");
            subNode.InnerText = string.Format("{0}", subject);
            thisNode.AppendChild(subNode);

            subNode = aDoc.CreateElement("content");
            subNode.InnerText = string.Format("{0}", content);
            thisNode.AppendChild(subNode);

            subNode = aDoc.CreateElement("disabled");
            subNode.InnerText = string.Format("{0}", disabled);
            thisNode.AppendChild(subNode);

            subNode = aDoc.CreateElement("error");
            subNode.InnerText = string.Format("{0}", validationError);
            thisNode.AppendChild(subNode);

            parentNode.AppendChild(thisNode);
        }
        #endregion
    }
}
