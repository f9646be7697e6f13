/*
 * Holds one uploaded cell row as a data contract that serializes to XML and JSON, filled from a
 * database reader. Assemble copies the scalar columns and skips those that are DBNull. It then
 * splits the comma-separated tags and employees columns and parses the variables column as JSON
 * into name/value pairs. Any exception inside Assemble clears cell, which makes IsNotValid report
 * the row as unusable, so UploadedCellsResponse leaves it out of its list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml.Serialization;
using Zalneza;
using Zalneza.Common.Utils;

namespace Zalneza.TextmaxxPro.Api 
{
    [DataContract(Name = "cell", Namespace = "https://api.smsgateway.example/sms/")]
    public class UploadedCell
    {
        [XmlElement(ElementName = "cell")]
        [DataMember(Name = "cell")]
        public string cell;

        [XmlElement(ElementName = "label")]
        [DataMember(Name = "label")]
        public string label;

        /// <summary>
        /// EmitDefaultValue = false omits a member from JSON while it is null, so a column that was
        /// DBNull produces no key at all.
        /// </summary>
        [XmlElement(ElementName = "account_number")]
        [DataMember(Name = "account_number", EmitDefaultValue = false)]
        public string accountNumber;

        [XmlElement(ElementName = "dob")]
        [DataMember(Name = "dob", EmitDefaultValue = false)]
        public string dateOfBirth;

        /// <summary>
        /// Defaults to "en" and is overwritten only when the language column is not DBNull. Because
        /// it is non-null, it is always emitted.
        /// </summary>
        [XmlElement(ElementName = "language")]
        [DataMember(Name = "language", EmitDefaultValue = false)]
        public string langugae = "en";

        [XmlElement(ElementName = "tags")]
        [DataMember(Name = "tags", EmitDefaultValue = false)]
        public string[] tags;

        [XmlElement(ElementName = "employees")]
        [DataMember(Name = "employees", EmitDefaultValue = false)]
        public string[] employees;

        [XmlElement(ElementName = "did")]
        [DataMember(Name = "did", EmitDefaultValue = false)]
        public string fromNumber;

        [XmlElement(ElementName = "opt_in_method")]
        [DataMember(Name = "opt_in_method", EmitDefaultValue = false)]
        public string optIn;

        [XmlElement(ElementName = "dispatch")]
        [DataMember(Name = "dispatch", EmitDefaultValue = false)]
        public string optAccept;

        [XmlElement(ElementName = "variables")]
        [DataMember(Name = "variables", EmitDefaultValue = false)]
        public List<Variable> variables;

        public event PostEntry OnPostEntry;
        public event ApplyHttpResponse OnHttpResponse;

        /// <summary>
        /// A null reader, or one with no columns, returns at once and leaves every field at its
        /// default.
        /// </summary>
        public void Assemble(IDataReader aReader)
        {
            if (aReader == null || aReader.FieldCount <= 0)
                return;
            try
            {
                cell = Utilities.IntegerFilter(String.Format("{0}", aReader["cell"]));
                // label is read without a DBNull check; String.Format turns DBNull into an empty
                // string, which IsNotValid then rejects.
                label = String.Format("{0}", aReader["label"]);
                if (aReader["account"] != DBNull.Value)
                    accountNumber = String.Format("{0}", aReader["account"]);
                if (aReader["dob"] != DBNull.Value)
                    dateOfBirth = String.Format("{0:s}", aReader["dob"]);
                if (aReader["language"] != DBNull.Value)
                    langugae = String.Format("{0}", aReader["language"]);
                if (aReader["did"] != DBNull.Value)
                    fromNumber = String.Format("{0}", aReader["did"]);
                if (aReader["opt_in"] != DBNull.Value)
                    optIn = String.Format("{0}", aReader["opt_in"]);
                if (aReader["opt_accept"] != DBNull.Value)
                    optAccept = String.Format("{0}", aReader["opt_accept"]).ToLower();
                // Each helper reads its own column by name. An absent column throws into the catch
                // below, which clears cell even though the earlier fields were already set.
                AssembleTags(aReader);
                AssembleEmployees(aReader);
                AssembleVariables(aReader);
            }
            catch (Exception)
            {
                // Clearing cell is the only failure signal: IsNotValid then returns true and the
                // row is dropped.
                cell = null;
            }
        }

        private void AssembleTags(IDataReader aReader)
        {
            if (aReader["tags"] == DBNull.Value)
                return;
            String value = String.Format("{0}", aReader["tags"]);
            if (String.IsNullOrEmpty(value))
                return;
            // Example: "vip,,new" yields ["vip","new"]. Empty entries from doubled commas are
            // dropped, but spaces around names are kept.
            tags = value.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
        }

        private void AssembleEmployees(IDataReader aReader)
        {
            if (aReader["employees"] == DBNull.Value)
                return;
            String value = String.Format("{0}", aReader["employees"]);
            if (String.IsNullOrEmpty(value))
                return;
            employees = value.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
        }

        private void AssembleVariables(IDataReader aReader)
        {
            if (aReader["variables"] == DBNull.Value)
                return;
            String value = String.Format("{0}", aReader["variables"]);
            if (String.IsNullOrEmpty(value))
                return;
            // Parses the column as JSON into a string dictionary. A parse failure is swallowed and
            // treated the same as an empty column.
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(Dictionary<String, String>));
            MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(value));
            Dictionary<String, String> dictionary;
            try
            {
                dictionary = (Dictionary<String, String>)serializer.ReadObject(stream);
            }
            catch (Exception)
            {
                dictionary = null;
            }
            finally
            {
                // The stream is closed in finally whether or not parsing succeeded.
                if (stream != null)
                {
                    stream.Close();
                    stream.Dispose();
                    stream = null;
                }
            }
            // An empty or unparseable dictionary leaves variables null rather than an empty list,
            // so it is omitted from JSON.
            if (dictionary == null || dictionary.Count <= 0)
                return;
            variables = new List<Variable>();
            // Variables are added in the order the dictionary enumerates its keys.
            foreach (string key in dictionary.Keys)
                variables.Add(new Variable(key, dictionary[key]));
        }

        /// <summary>
        /// True when cell or label is null or empty; every other field is optional.
        /// </summary>
        public bool IsNotValid()
        {
            if (String.IsNullOrEmpty(cell))
                return true;
            if (String.IsNullOrEmpty(label))
                return true;
            return false;
        }

        /// <summary>
        /// Raises OnPostEntry only when a handler is attached; without one this does nothing.
        /// </summary>
        private void PostEntry(String action, String message)
        {
            if (OnPostEntry == null) return;
            OnPostEntry(action, message);
        }

        private void ApplyResponse(HttpStatusCode statusCode, String message)
        {
            if (OnHttpResponse == null) return;
            OnHttpResponse(statusCode, message);
        }
    }
}
