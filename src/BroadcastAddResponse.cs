using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Zalneza.TextmaxxPro.Api
{
    /// <summary>
    /// The broadcastAddResponse XML element defines the response when posting a broadcast request via the CellMedia REST API.
    /// XSD File - broadcast.add.response.xsd
    /// </summary>
    [DataContract(Name = "broadcastAddResponse", 
        Namespace = "https://api.sms-gateway.example/sms/")]
    public class BroadcastAddResponse
    {
        /// <summary>
        /// The unique id assigned to the comitted broadcast.
        /// </summary>
        [XmlElement(ElementName = "id")]
        [DataMember(Name = "id")]
        public ulong broadcastId = 0;

        /// <summary>
        /// This is the error detail that is returned, should the add operation result in an error.
        /// </summary>
        [XmlElement(ElementName = "error")]
        [DataMember(Name = "error")]
        public string error = string.Empty;

        /// <summary>
        /// A parameterless constructor is kept for serialization; broadcastId stays zero when no
        /// broadcast was stored.
        /// </summary>
        public BroadcastAddResponse()
        {
        }
    }
}
