/*
 * Carries the result of a cell setup back to the caller: boolean flags that Init copies from the
 * init procedure's first row, plus an error text. The flags keep their false defaults when Init
 * reads no row or a column fails to parse.
 */
using System;
using System.Xml.Serialization;
using System.Runtime.Serialization;

namespace Zalneza.TextmaxxPro.Api
{
    [DataContract(Namespace="https://api.textsms.example/sms/", Name="cellInitResponse")]
    [XmlRoot("cellInitResponse", Namespace="https://api.textsms.example/sms/")]
    public class CellInitResponse
    {
        [DataMember(Name = "is_account")]
        [XmlElement(ElementName = "is_account")]
        public bool isAccount = false;

        /// <summary>
        /// Filled from the is_marketed column but serialized under the name is_market.
        /// </summary>
        [DataMember(Name = "is_market")]
        [XmlElement(ElementName = "is_market")]
        public bool isMarket = false;

        [DataMember(Name = "pending_account_verify")]
        [XmlElement(ElementName = "pending_account_verify")]
        public bool pendingAccountVerify = false;

        [DataMember(Name = "pending_market_verify")]
        [XmlElement(ElementName = "pending_market_verify")]
        public bool pendingMarketVerify = false;

        [DataMember(Name = "stopped")]
        [XmlElement(ElementName = "stopped")]
        public bool stopped = false;

        /// <summary>
        /// Filled from the found column of the init result row.
        /// </summary>
        [DataMember(Name = "found")]
        [XmlElement(ElementName = "found")]
        public bool found = false;

        [DataMember(Name="error")]
        [XmlElement(ElementName="error")]
        public string error = String.Empty;
        
    }//End of class.

}//End of namespace.
