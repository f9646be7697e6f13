/*
 * Carries one pending SMS broadcast, with every value kept as text and named for both XML and
 * data-contract serialization. Assemble copies the reader's current row into the fields, and the
 * caller then uses IsNotValid to decide whether to keep the object. The two events let an owner
 * receive journal entries and HTTP responses.
 */
using System;
using System.Data;
using System.Net;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Zalneza.TextmaxxPro.Api
{
    [Serializable]
    [DataContract(Name = "broadcast", Namespace = "https://api.payments.example/sms/")]
    public class PendingBroadcast
    {
        public event PostEntry OnPostEntry;
        public event ApplyHttpResponse OnHttpResponse;

        [XmlElement(ElementName = "broadcast_id")]
        [DataMember(Name = "broadcast_id")]
        public string broadcastId;
        [XmlElement(ElementName = "client_id")]
        [DataMember(Name = "client_id")]
        public string clientId;
        [XmlElement(ElementName = "client")]
        [DataMember(Name = "client")]
        public string clientName;
        [XmlElement(ElementName = "user_id")]
        [DataMember(Name = "user_id")]
        public string userId;
        [XmlElement(ElementName = "user")]
        [DataMember(Name = "user")]
        public string userName;
        [XmlElement(ElementName = "message")]
        [DataMember(Name = "message")]
        public string message;
        [XmlElement(ElementName = "did")]
        [DataMember(Name = "did")]
        public string fromNumber;
        /// <summary>
        /// Flag columns such as account and marketing stay in whatever string form the reader's
        /// values format to.
        /// </summary>
        [XmlElement(ElementName = "account")]
        [DataMember(Name = "account")]
        public string isAccount;
        [XmlElement(ElementName = "marketing")]
        [DataMember(Name = "marketing")]
        public string isMarketing;
        [XmlElement(ElementName = "language")]
        [DataMember(Name = "language")]
        public string language;
        [XmlElement(ElementName = "notify")]
        [DataMember(Name = "notify")]
        public string notify;
        [XmlElement(ElementName = "time_zone_offset")]
        [DataMember(Name = "time_zone_offset")]
        public string timeZoneOffset;

        /// <summary>
        /// Reads the row the reader is already on, so Read must have returned true first. Database
        /// nulls format as empty strings. A missing column throws, and the catch nulls only
        /// broadcastId, leaving fields read before it filled.
        /// </summary>
        public void Assemble(IDataReader aReader)
        {
            // Validate
            if (aReader == null || aReader.FieldCount <= 0)
            {
                // A null or column-less reader leaves the object untouched, so broadcastId stays
                // null and IsNotValid returns true.
                return;
            }

            // Assemble
            try
            {
                broadcastId = string.Format("{0}", aReader["broadcast_id"]);
                clientId = string.Format("{0}", aReader["client_id"]);
                clientName = string.Format("{0}", aReader["client_name"]);
                userId = string.Format("{0}", aReader["user_id"]);
                userName = string.Format("{0}", aReader["user"]);
                message = string.Format("{0}", aReader["message"]);
                fromNumber = string.Format("{0}", aReader["did"]);
                isAccount = string.Format("{0}", aReader["account"]);
                isMarketing = string.Format("{0}", aReader["marketing"]);
                language = string.Format("{0}", aReader["language"]);
                notify = string.Format("{0}", aReader["notify"]);
                timeZoneOffset = string.Format("{0}", aReader["time_zone_offset"]);
            }
            catch (Exception)
            {
                broadcastId = null;
            }
        }

        public bool IsNotValid()
        {
            // Both null and empty fail, so a row whose broadcast_id is null, which formats as an
            // empty string, is rejected too.
            return string.IsNullOrEmpty(broadcastId);
        }

        private void PostEntry(string action, string message)
        {
            if (OnPostEntry == null) return;
            OnPostEntry(action, message);
        }

        private void ApplyResponse(HttpStatusCode statusCode, string message)
        {
            if (OnHttpResponse == null)
                return;
            OnHttpResponse(statusCode, message);
        }
    }
}
