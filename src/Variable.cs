/*
 * Name/value pair serialized as a variable element in XML and JSON. The parameterless constructor
 * leaves both fields null. IsValid requires both name and value to be non-empty, so a pair with an
 * empty value fails.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Zalneza;

namespace Zalneza.TextmaxxPro.Api 
{
    [DataContract(Name = "variable", Namespace = "https://api.smsgateway.example/sms/")]
    public class Variable
    {
        [XmlElement(ElementName = "name")]
        [DataMember(Name = "name")]
        public string name;

        [XmlElement(ElementName = "value")]
        [DataMember(Name = "value")]
        public string value;

        public Variable()
        {
        }

        public Variable(String name, String value)
        {
            this.name = name;
            this.value = value;
        }

        public bool IsValid()
        {
            if (String.IsNullOrEmpty(name))
                return false;
            if (String.IsNullOrEmpty(value))
                return false;
            return true;
        }
    }
}
