/*
 * Carries a request to turn a long URL into a short link and sends it to the SMS gateway's shorten
 * method. The fields bind from XML or a data contract. IsNotValid checks them, then Shorten posts
 * them as form parameters, loads the XML reply, checks its Success flag and copies the short link
 * into the caller's LinkShortenResponse. Each failure reaches OnHttpResponse as a status code and
 * message, API problems also go to OnPostEntry, and the boolean results tell the caller whether to
 * go on.
 */
using System;
using System.Configuration;
using System.Net;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Serialization;
using Zalneza.Common.Utils;
using Zalneza.Common.WebAppFramework;
using Zalneza.Common.WebAppFramework.Mail;

namespace Zalneza.TextmaxxPro.Api {
    [XmlRoot("linkShortenRequest", Namespace = "https://api.smsgateway.example/sms/")]
    [DataContract(Name = "linkShortenRequest", Namespace = "https://api.smsgateway.example/sms/")]
    internal class LinkShortenRequest {

        /// <summary>
        /// Shorten always sends filebytes as this value and the file name empty; the expiry default
        /// goes out as ExpirationDays when expirationdays is null.
        /// </summary>
        private const string DEFAULT_FILE_BYTES = "0";
        private const string DEFAULT_EXPIRY_DAYS = "0";
        /// <summary>
        /// Length limits for IsCampaignInvalid and IsReferenceInvalid; a 256-character campaign or
        /// a 51-character reference is rejected.
        /// </summary>
        private const int CAMPAIGN_MAX_LENGTH = 255;
        private const int REFERENCE_MAX_LENGTH = 50;

        [XmlElement(ElementName = "campaign")]
        [DataMember(Name = "campaign")]
        public string campaign;

        [XmlElement(ElementName = "reference")]
        [DataMember(Name = "reference")]
        public string reference;

        [XmlElement(ElementName = "url")]
        [DataMember(Name = "url")]
        public string url;

        /// <summary>
        /// Held as text and parsed only by AreExpiryDaysInvalid, so a non-number reaches validation
        /// and gets a Bad Request message.
        /// </summary>
        [XmlElement(ElementName = "expiry_days")]
        [DataMember(Name = "expiry_days")]
        public string expirationdays;

        public event ApplyHttpResponse OnHttpResponse;

        /// <summary>
        /// Used to post entries.
        /// </summary>
        public event PostEntry OnPostEntry;

        private string statusError = string.Empty;

        #region ENCAPSULATION

        /// <summary>
        /// Checks stop at the first failure, each reporting 400 Bad Request. The URL must be
        /// absolute and well formed; campaign and reference are optional but length-limited.
        /// </summary>
        public bool IsNotValid() {
            if (string.IsNullOrEmpty(url)) {
                ApplyResponse(HttpStatusCode.BadRequest, "Request URL is missing or empty.");
                return true;
            }
            if (!Uri.IsWellFormedUriString(url, UriKind.Absolute)) {
                ApplyResponse(HttpStatusCode.BadRequest, "Request URL is not valid.");
                return true;
            }
            if (IsCampaignInvalid()) {
                return true;
            }
            if (IsReferenceInvalid()) {
                return true;
            }
            if (AreExpiryDaysInvalid()) {
                return true;
            }
            return false;
        }

        private bool IsCampaignInvalid() {
            if (string.IsNullOrEmpty(campaign)) {
                return false;
            }
            if (campaign.Length > CAMPAIGN_MAX_LENGTH) {
                ApplyResponse(HttpStatusCode.BadRequest, string.Format("Campaign is too long. Expecting no more than {0} characters.", CAMPAIGN_MAX_LENGTH));
                return true;
            }
            return false;
        }

        private bool IsReferenceInvalid() {
            if (string.IsNullOrEmpty(reference)) {
                return false;
            }
            if (reference.Length > REFERENCE_MAX_LENGTH) {
                ApplyResponse(HttpStatusCode.BadRequest, string.Format("Reference is too long. Expecting no more than {0} characters.", REFERENCE_MAX_LENGTH));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Null means not given and passes, later sent as 0. An empty string is not null, fails
        /// int.TryParse and is rejected; -1 parses but is out of range, while 7 passes.
        /// </summary>
        private bool AreExpiryDaysInvalid() {
            if (expirationdays == null) {
                return false;
            }
            int days = 0;
            if (!int.TryParse(expirationdays, out days)) {
                ApplyResponse(HttpStatusCode.BadRequest, "Expiration days are invalid. Expecting an integer greater than or equal to zero.");
                return true;
            }
            if (days < 0) {
                ApplyResponse(HttpStatusCode.BadRequest, "Expiration days are out of range. Expecting an integer greater than or equal to zero.");
                return true;
            }
            return false;
        }

        public bool Shorten(string smsApiKey, LinkShortenResponse response) {
            // The two settings are joined, and string.Format writes a missing one as empty, so the
            // check below fails only when both are missing or empty.
            string api = string.Format("{0}{1}", ConfigurationManager.AppSettings["sms.base.url"], ConfigurationManager.AppSettings["sms.method.shorten"]);
            if (string.IsNullOrEmpty(api)) {
                ApplyResponse(HttpStatusCode.InternalServerError, "Unable to determine shorten API method.");
                return false;
            }
            HttpPostAdapter service = new HttpPostAdapter(api);
            // Null campaign and reference go out as empty strings.
            service.AppendPostParameter("APIKey", smsApiKey);
            service.AppendPostParameter("Campaign", campaign ?? string.Empty);
            service.AppendPostParameter("Reference", reference ?? string.Empty);
            service.AppendPostParameter("filebytes", DEFAULT_FILE_BYTES);
            service.AppendPostParameter("Filename", string.Empty);
            service.AppendPostParameter("Url", url);
            service.AppendPostParameter("ExpirationDays", expirationdays ?? DEFAULT_EXPIRY_DAYS);
            string results = null;
            try {
                results = service.Post();
            } catch (Exception e) {
                ApplyResponse(HttpStatusCode.InternalServerError, "Unable to shorten URL (api error).");
                PostEntry("SYSTEM:WARNING", string.Format("Unable to shorten URL: {0}", e.Message));
                return false;
            }
            if (string.IsNullOrEmpty(results)) {
                ApplyResponse(HttpStatusCode.InternalServerError, "Unable to shorten URL (no response).");
                PostEntry("SYSTEM:WARNING", string.Format("URL shorten response was missing or empty: {0}", service.AccquireLastError()));
                return false;
            }
            XmlDocument responseDoc = new XmlDocument();
            // With no resolver, LoadXml does not fetch external DTDs or entities named in the
            // reply.
            responseDoc.XmlResolver = null;
            try {
                responseDoc.LoadXml(results);
            } catch (Exception e) {
                ApplyResponse(HttpStatusCode.InternalServerError, "Unable to shorten URL (response invalid).");
                PostEntry("SYSTEM:WARNING", string.Format("Problem parsing URL shorten response: {0}", e.Message));
                return false;
            }
            // A reply that reports failure stops here with its message. Otherwise the short link
            // must be present, so a reply with no Success node still fails when it lacks
            // ShortLink/url.
            if (ApiCallErrored(responseDoc)) {
                return false;
            }
            ParseResponse(responseDoc, response);
            if (string.IsNullOrEmpty(response.url)) {
                ApplyResponse(HttpStatusCode.InternalServerError, "Unable to shorten URL (short link missing).");
                return false;
            }
            return true;
        }

        /// <summary>
        /// The meta prefix is bound to the root element's namespace so the XPath matches a reply
        /// written in a default namespace. A missing or empty Success node is not treated as an
        /// error. Success text that bool.TryParse cannot read, such as 1, counts as false, and the
        /// Data node's text becomes the error message.
        /// </summary>
        private bool ApiCallErrored(XmlDocument responseDoc) {
            XmlNamespaceManager manager = new XmlNamespaceManager(responseDoc.NameTable);
            manager.AddNamespace("meta", responseDoc.DocumentElement.NamespaceURI);
            XmlNode successNode = responseDoc.SelectSingleNode("/meta:Response/meta:Success", manager);
            if (successNode == null || string.IsNullOrEmpty(successNode.InnerText)) {
                return false;
            }
            bool success = false;
            bool.TryParse(successNode.InnerText, out success);
            if (!success) {
                successNode = responseDoc.SelectSingleNode("/meta:Response/meta:Data", manager);
                if (successNode == null || string.IsNullOrEmpty(successNode.InnerText)) {
                    ApplyResponse(HttpStatusCode.InternalServerError, "Shorten failed for an unknown reason (data node missing).");
                    return true;
                }
                ApplyResponse(HttpStatusCode.InternalServerError, string.Format("Shorten failed: {0}", successNode.InnerText));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Leaves response.url as it was when the node is absent; Shorten then fails on an empty
        /// url.
        /// </summary>
        private void ParseResponse(XmlDocument responseDoc, LinkShortenResponse response) {
            if (responseDoc == null) {
                return;
            }
            XmlNamespaceManager manager = new XmlNamespaceManager(responseDoc.NameTable);
            manager.AddNamespace("meta", responseDoc.DocumentElement.NamespaceURI);
            XmlNode shortUrlNode = responseDoc.SelectSingleNode("/meta:Response/meta:ShortLink/meta:url", manager);
            if (shortUrlNode == null) {
                return;
            }
            response.url = shortUrlNode.InnerText;
        }

        private void PostEntry(string action, string message) {
            if (OnPostEntry == null) {
                return;
            }
            OnPostEntry(action, message);
        }

        /// <summary>
        /// Without a subscriber the status and message are dropped, though the boolean results
        /// still report the failure.
        /// </summary>
        private void ApplyResponse(HttpStatusCode statusCode, string message) {
            if (OnHttpResponse == null) {
                return;
            }
            OnHttpResponse(statusCode, message);
        }

        #endregion
    }
}
