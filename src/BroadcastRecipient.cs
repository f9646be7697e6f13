/*
 * Holds one broadcast recipient: a cell and a label read from a data row and exposed as the
 * recipient element for XML and data-contract serialization. Assemble fills it from the reader's
 * current row. IsNotValid then decides whether that row is kept, and the decision turns on the
 * cell alone.
 */
using System;
using System.Data;
using System.Net;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Zalneza.Common.Utils;

namespace Zalneza.TextmaxxPro.Api
{
    [DataContract(Name = "recipient",
        Namespace = "https://api.sms-gateway.example/sms/")]
    public class BroadcastRecipient
    {
        [XmlElement(ElementName = "cell")]
        [DataMember(Name = "cell")]
        public string cell = null;

        [XmlElement(ElementName = "label")]
        [DataMember(Name = "label")]
        public string label = null;

        public event PostEntry OnPostEntry;
        public event ApplyHttpResponse OnHttpResponse;

        public void Assemble(IDataReader aReader)
        {
            // An absent or column-less reader leaves cell null, so IsNotValid reports the
            // recipient invalid.
            if (aReader == null || aReader.FieldCount <= 0)
                return;
            try
            {
                cell = 
                    Utilities.IntegerFilter($"{aReader["cell"]}");
                label = $"{aReader["label"]}";
            }
            catch (Exception)
            {
                // Any failure reading either column, even the label after cell was already set,
                // clears cell so the row is dropped as invalid.
                cell = null;
            }
        }

        /// <summary>
        /// Use to determine if the submitted values comply with the data spec.
        /// </summary>
        /// <returns></returns>
        public bool IsNotValid()
        {
            // At least one valid phone is needed!
            return (string.IsNullOrEmpty(cell));
        }

        private void PostEntry(string action, string message)
        {
            if (OnPostEntry == null)
                return;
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
