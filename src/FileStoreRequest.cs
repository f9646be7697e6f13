/*
 * Forwards a file sent as base64 text to a remote storage HTTP method and hands back the stored
 * file's URL. Store builds the method address from two app settings and posts the request fields
 * as form parameters through an HTTP adapter. It then parses the XML reply for an element named
 * url and copies its text into the response. Failures set response.error and raise OnHttpResponse
 * with 500, and remote problems also log a warning through OnPostEntry.
 */
using System.Xml.Serialization;
using System.Runtime.Serialization;
using System.Configuration;
using System.Net;
using Zalneza.Common.Utils;
using Zalneza.Common.WebAppFramework;
using System;
using System.Xml.Linq;
using System.Linq;
using System.Web;

namespace Zalneza.TextmaxxPro.Api
{
    [XmlRootAttribute("fileStoreRequest", Namespace = "https://api.textsms.example/sms/")]
    [DataContract(Namespace = "https://api.textsms.example/sms/", Name = "fileStoreRequest")]
    class FileStoreRequest
    {
        /// <summary>
        /// Used only when expirationdays is null; an empty string is posted unchanged.
        /// </summary>
        private const string DEFAULT_EXPIRY_DAYS = "30";

        public event ApplyHttpResponse OnHttpResponse;
        public event PostEntry OnPostEntry;

        [XmlElement(ElementName = "campaign")]
        [DataMember(Name = "campaign")]
        public string campaign = string.Empty;

        [XmlElement(ElementName = "expiry_days")]
        [DataMember(Name = "expiry_days")]
        public string expirationdays = string.Empty;

        [XmlElement(ElementName = "file_name")]
        [DataMember(Name = "file_name")]
        public string fileName = string.Empty;

        [XmlElement(ElementName = "reference")]
        [DataMember(Name = "reference")]
        public string reference = "0";

        [XmlElement(ElementName = "data")]
        [DataMember(Name = "data")]
        public string b64Filedata = string.Empty;

        [XmlElement(ElementName = "error")]
        [DataMember(Name = "error")]
        public string error = string.Empty;

        private string statusError = string.Empty;
        private string storeApiMethod = string.Empty;

        public bool IsNotValid()
        {
            return false;
        }

        private void PostEntry(string action, string message)
        {
            if (this.OnPostEntry == null)
                return;
            this.OnPostEntry.Invoke(action, message);
        }

        private void ApplyResponse(HttpStatusCode statusCode, string message)
        {
            if (this.OnHttpResponse == null)
                return;
            this.OnHttpResponse.Invoke(statusCode, message);
        }

        public void Store(string smsApiKey, FileStoreResponse response)
        {
            this.storeApiMethod = string.Format("{0}{1}", ConfigurationManager.AppSettings["sms.base.url"], ConfigurationManager.AppSettings["sms.method.store"]);
            // string.Format turns a missing setting into empty text, so this catches only the case
            // where both settings are missing or empty.
            if (string.IsNullOrEmpty(this.storeApiMethod))
            {
                response.error = "Unable to determine API method to call.";
                this.ApplyResponse(HttpStatusCode.InternalServerError, response.error);
                return;
            }

            HttpPostAdapter http_post = new HttpPostAdapter(this.storeApiMethod);

            http_post.AppendPostParameter("APIKey", smsApiKey);
            http_post.AppendPostParameter("Campaign", this.campaign);
            http_post.AppendPostParameter("Reference", this.reference);
            // The base64 text is URL-decoded before posting, so percent escapes are undone and any
            // plus sign becomes a space.
            http_post.AppendPostParameter("b64Filedata", HttpUtility.UrlDecode(this.b64Filedata));
            http_post.AppendPostParameter("ExpirationDays", this.expirationdays ?? DEFAULT_EXPIRY_DAYS);
            http_post.AppendPostParameter("FileName", this.fileName);
            http_post.AppendPostParameter("url", string.Empty);

            string http_response = null;
            try
            {
                // Any exception from the post is treated like an empty reply, so both cases share
                // one error path, with AccquireLastError supplying the detail for the log.
                http_response = http_post.Post();
            }
            catch (Exception)
            {
                http_response = null;
            }

            if (string.IsNullOrEmpty(http_response))
            {
                response.error = "Unable to store the image or document remotely.";
                this.ApplyResponse(HttpStatusCode.InternalServerError, response.error);
                this.PostEntry("SYSTEM:WARNING", string.Format("{0}: {1}", response.error, http_post.AccquireLastError()));
                return;
            }

            // Throws if the reply is not XML. The element named "url" is matched in any namespace;
            // a reply without one, such as a failure reply, is an error.
            XDocument result = XDocument.Parse(http_response);
            XElement url = result.Descendants().Where(a => a.Name.LocalName == "url").FirstOrDefault();
            if (url == null)
            {
                response.error = "Unable to store the image or document remotely.";
                this.ApplyResponse(HttpStatusCode.InternalServerError, response.error);
                this.PostEntry("SYSTEM:WARNING", string.Format("{0}: {1}", response.error, http_response));
                return;
            }
            // Only the first url element in document order is used; any later ones are ignored.
            response.url = url.Value;

            return;
        }
    }//End of class.

}//End of namespace.
