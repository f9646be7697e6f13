/*
 * Holds the short link from a shorten call in url, plus an optional error that data contract
 * output leaves out while it is null.
 */
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Zalneza.TextmaxxPro.Api {
    [DataContract(Name = "linkShortenResponse", Namespace = "https://api.smsgateway.example/sms/")]
    public class LinkShortenResponse {

        [XmlElement(ElementName = "url")]
        [DataMember(Name = "url")]
        public string url;

        [XmlElement(ElementName = "error")]
        [DataMember(Name = "error", EmitDefaultValue = false)]
        public string error;
    }
}
