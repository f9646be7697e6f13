/*
 * Carries the outcome of a file store call, the remote URL or an error text. EmitDefaultValue
 * false drops a null url from DataContract output, while an empty error string is still written.
 */
using System.Xml.Serialization;
using System.Runtime.Serialization;

namespace Zalneza.TextmaxxPro.Api
{
    [DataContract(Namespace = "https://api.textsms.example/sms/", Name = "fileStoreResponse")]
    public class FileStoreResponse
    {
        [XmlElement(ElementName = "url")]
        [DataMember(Name = "url", EmitDefaultValue=false)]
        public string url = null;

        [XmlElement(ElementName = "error")]
        [DataMember(Name = "error", EmitDefaultValue = false)]
        public string error = string.Empty;
    }

}//End of namespace.
