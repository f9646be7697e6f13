/*
 * Answer to a pin check: found is true only when the stored procedure's result parsed as true.
 */
using System;
using System.Data.SqlClient;
using System.Xml.Serialization;
using System.Runtime.Serialization;

namespace Zalneza.TextmaxxPro.Api
{
public class OTPNVerifyResponse
{
    #region Data
    [XmlElement(ElementName = "found")]
    [DataMember(Name = "found")]
    public bool found = false;
    [XmlElement(ElementName = "error")]
    [DataMember(Name = "error")]
    public string error = String.Empty;
    #endregion
}
}
