/*
 * Holds what pin creation returns to the client: the stored pin's id and the pin itself, both
 * emptied when creation or sending fails, plus a cell and an error that defaults to empty.
 */
using System;
using System.Data.SqlClient;
using System.Xml.Serialization;
using System.Runtime.Serialization;

namespace Zalneza.TextmaxxPro.Api
{
[DataContract(Name = "OTPNAddResponse", Namespace = "https://api.sms-service.example/sms/")]
public class OTPNAddResponse
{
    [XmlElement(ElementName = "id")]
    [DataMember(Name = "id")]
    public string otpnId;
    [XmlElement(ElementName = "pin")]
    [DataMember(Name = "pin")]
    public string pin;
    [XmlElement(ElementName = "cell")]
    [DataMember(Name = "cell")]
    public string cell;
    [XmlElement(ElementName = "error")]
    [DataMember(Name = "error")]
    public string error = String.Empty;
}
}
