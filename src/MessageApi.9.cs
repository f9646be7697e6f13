using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security;
using System.Text;
using System.Web;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Xsl;

using Microsoft.Security.Application;

using Zalneza.Common;
using Zalneza.Common.Utils;
using Zalneza.Common.Enumerations;
using Zalneza.Common.WebAppFramework.Validate;

namespace Zalneza.TextmaxxPro.Api
{
    /// <summary>
    /// Defines all of the functionality necessary to provide services for all message broadcasting, Ivr, Recents and Awwaits related functionality.
    /// </summary>
    public partial class MessageApi : IMessageApi, IDisposable
    {
        #region Cells

        #region Retrieve Cell Details

        /// <summary>
        /// Defines the structure for a cellular number expected to be returned from the server
        /// for display AND handling within user interface processing.
        /// <versioning>1.0.0000</versioning>
        /// </summary>
        public partial class CellResponse
        {
            /// <summary>
            /// Utilizes a datareader to assemble this instance of a CellResponse.
            /// <versioning>1.0.0000</versioning>
            /// </summary>
            /// <param name="timeZoneOffset">The number value that indicates where the devce is at in time in terms of UTC.</param>
            /// <param name="aReader">The source for said assembly.</param>
            public void assemble(IDataReader aReader, int timeZoneOffset)
            {
                // Validate
                if (aReader == null || aReader.FieldCount <= 0) { return; }

                // Move data into instance variables
                DateTime meta;
                // These stay at MinValue when their columns do not parse, which makes a missing
                // time compare as earlier than any real one.
                DateTime dtSent = DateTime.MinValue;
                DateTime dtReceived = DateTime.MinValue;

                try
                {
                    label = string.Format("{0}", aReader["label"]);
                    language = string.Format("{0}", aReader["language"]);
                    account_number = string.Format("{0}", aReader["account_number"]);

                    carrier = string.Format("{0}", aReader["carrier"]);
                    // Put DOB into this:
                    // YYYY-MM-DDT00:00:00 OR null
                    if (DateTime.TryParse(string.Format("{0}", aReader["dob"]), out meta))
                    {
                        // Only the month and day come from the stored date of birth; the year is
                        // always the current year, so a stored month 03 and day 15 become
                        // "<current year>-03-15T00:00:00". When the column is null or unparsable,
                        // dob keeps whatever value it already had.
                        dob = string.Format("{1:yyyy-}{0:MM-dd}T00:00:00", meta, DateTime.Today);
                    }
                    // is_marketed
                    bool value = false;
                    if (bool.TryParse(string.Format("{0}", aReader["is_marketed"]), out value))
                    {
                        is_marketed = value.ToString().ToLower();
                    }
                    if (bool.TryParse(string.Format("{0}", aReader["pending_market_verify"]), out value))
                    {
                        pending_market_verify = value.ToString().ToLower();
                    }
                    if (DateTime.TryParse(string.Format("{0}", aReader["accepted_market"]), out meta))
                    {
                        accepted_market = string.Format("{0:s}", meta.AddHours(timeZoneOffset));
                    }
                    if (DateTime.TryParse(string.Format("{0}", aReader["marketed_when"]), out meta))
                    {
                        marketed_when = string.Format("{0:s}", meta.AddHours(timeZoneOffset));
                    }
                    // recently_marketed
                    if (bool.TryParse(string.Format("{0}", aReader["recently_marketed"]), out value))
                    {
                        recently_marketed = value.ToString().ToLower();
                    }

                    // is_account
                    if (bool.TryParse(string.Format("{0}", aReader["is_account"]), out value))
                    {
                        is_account = value.ToString().ToLower();
                    }
                    if (bool.TryParse(string.Format("{0}", aReader["pending_account_verify"]), out value))
                    {
                        pending_account_verify = value.ToString().ToLower();
                    }
                    // accepted_account
                    if (DateTime.TryParse(string.Format("{0}", aReader["accepted_account"]), out meta))
                    {
                        accepted_account = string.Format("{0:s}", meta.AddHours(timeZoneOffset));
                    }

                    // sent
                    if (DateTime.TryParse(string.Format("{0}", aReader["sent"]), out meta))
                    {
                        // The display string is shifted by timeZoneOffset hours, but dtSent keeps
                        // the unshifted value so the awaiting comparison below compares like with
                        // like.
                        sent = string.Format("{0:s}", meta.AddHours(timeZoneOffset));
                        dtSent = meta;
                    }
                    // received
                    if (DateTime.TryParse(string.Format("{0}", aReader["received"]), out meta))
                    {
                        received = string.Format("{0:s}", meta.AddHours(timeZoneOffset));
                        dtReceived = meta;
                    }
                    // awaiting
                    // cleared
                    if (bool.TryParse(string.Format("{0}", aReader["cleared"]), out value))
                    {
                        // Awaiting is set only when "cleared" parses as a boolean. It is true when
                        // the last send is later than the last reply and the cell is not cleared.
                        // The comparison uses the raw reader times, before the offset is added,
                        // and a missing sent or received time counts as DateTime.MinValue.
                        awaiting = ((dtSent > dtReceived) && (value != true)).ToString().ToLower();
                    }
                    // stopped
                    if (bool.TryParse(string.Format("{0}", aReader["stopped"]), out value))
                    {
                        stopped = value.ToString().ToLower();
                    }
                    ivr = Utilities.FormatPhone(string.Format("{0}", aReader["ivr"]));
                    web = string.Format("{0}", aReader["web"]).Trim();
                    // account?
                    if (bool.TryParse(string.Format("{0}", aReader["account?"]), out value))
                    {
                        account = value.ToString().ToLower();
                    }
                    // The below will handle their own assignments as is appropriate:
                    assembleEmployees(string.Format("{0}", aReader["employees"]));
                    assembleTags(string.Format("{0}", aReader["tags"]));
                    assembleVariables(string.Format("{0}", aReader["variables"]));
                }
                catch (Exception ex)
                {
                    // Only the message is passed on; the original exception type and stack trace
                    // are not kept.
                    throw new Exception(ex.Message);    // Let the API runtime handle the rest.
                }
            }

            #region Assemble Helpers

            private void assembleEmployees(string metaEmployees)
            {
                // A comma separated list.
                if (string.IsNullOrEmpty(metaEmployees)) { return; }

                // All spaces are removed, including any inside an entry, because employee entries
                // are email addresses.
                metaEmployees = metaEmployees.Trim().Replace(" ", string.Empty);
                employees = metaEmployees.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            }

            private void assembleTags(string metaTags)
            {
                // A comma separated list.
                if (string.IsNullOrEmpty(metaTags)) { return; }

                // Only a space directly after a comma is dropped, so spaces inside a tag are kept,
                // for example "a, b c" becomes ["a", "b c"].
                metaTags = metaTags.Trim().Replace(", ", ",");
                tags = metaTags.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            }

            private void assembleVariables(string metaVariables)
            {
                if (string.IsNullOrEmpty(metaVariables)) { return; }

                // variables REMARK: A Json format: {"name":"value"}, meaning has at least two characters.
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(Dictionary<string, string>));
                // The JSON is read as UTF-8 bytes, the encoding it was written in.
                MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(metaVariables));
                Dictionary<string, string> vars = null;

                try
                {
                    // Malformed JSON is swallowed and leaves variables null, so one bad column
                    // does not stop the rest of the row from loading.
                    vars = (Dictionary<string, string>)serializer.ReadObject(stream);
                }
                catch (Exception)
                {
                    variables = null;
                    vars = null;
                }
                finally
                {
                    if (stream != null)
                    {
                        stream.Close(); stream.Dispose();
                        stream = null;
                    }
                }

                // Assemble 'em.
                if (vars == null) { return; }
                variables = new List<Variable>();
                foreach (string key in vars.Keys)
                {
                    variables.Add(new Variable(key, vars[key]));
                }
            }

            #endregion  // Assemble Helpers

        }   // class CellResponse

        #endregion

        #region Modification of Cells

        /// <summary>
        /// Defines the structure for a request to modify a cell number and its data.
        /// </summary>
        [XmlRoot("cellModifyRequest", Namespace = "https://api.messaging.example/sms/")]
        [DataContract(Name = "cellModifyRequest", Namespace = "https://api.messaging.example/sms/")]
        public class CellModifyRequest
        {
            /// <summary>
            /// Initializes the default values before deserialization, which are used to discern whether a new value is provided during modification.
            /// </summary>
#pragma warning disable
            [OnDeserializing()]
            public void OnDeserializing(StreamingContext context)
            {
                // Every field starts out holding one fresh GUID sentinel before the payload is
                // read. A field the caller leaves out keeps that sentinel, and this is how
                // ApplyModifications tells "not sent" apart from "sent as null or empty".
                Initialize();
            }
#pragma warning restore

            #region Properties

            [XmlElement(ElementName = "label")]
            [DataMember(Name = "label")]
            public string label;

            [XmlElement(ElementName = "cell")]
            [DataMember(Name = "cell")]
            public string cell;

            [XmlElement(ElementName = "language")]
            [DataMember(Name = "language")]
            public string language;

            [XmlElement(ElementName = "account_number")]
            [DataMember(Name = "account_number")]
            public string accountNumber;

            [XmlElement(ElementName = "dob")]
            [DataMember(Name = "dob")]
            public string dob;

            [XmlElement(ElementName = "awaiting")]
            [DataMember(Name = "awaiting")]
            public string awaiting;

            [XmlElement(ElementName = "employees")]
            [DataMember(Name = "employees")]
            public string[] employees;

            [XmlElement(ElementName = "tags")]
            [DataMember(Name = "tags")]
            public string[] tags;

            [XmlElement(ElementName = "variables")]
            [DataMember(Name = "variables")]
            public List<Variable> variables;

            /// <summary>
            /// userId has no serialization attribute. It is set from the database or during
            /// employee validation, never from the request.
            /// </summary>
            public string userId;

            #endregion  // Properties

            private void Initialize()
            {
                // Build up all default values using guids.
                initialValue = Guid.NewGuid().ToString();
                // Apply to all NON-instances, REMARK: arrays and lists need too, use one element.
                label = initialValue;
                // String fields that still equal the sentinel after deserialization count as "not
                // supplied".
                cell = initialValue;
                language = initialValue;
                accountNumber = initialValue;
                dob = initialValue;
                awaiting = initialValue;
                // Arrays and lists cannot hold the sentinel as a value, so a single sentinel
                // element marks them as not supplied. An explicit empty or null list therefore
                // means "clear it".
                employees = new string[] { initialValue };
                tags = new string[] { initialValue };
                variables = new List<Variable>();
                // For variables, only the name is compared against the sentinel later on.
                variables.Add(new Variable(initialValue, initialValue));
            }

            /// <summary>
            /// Constructs an instance of this class using the provided reader to load this instance.
            /// </summary>
            /// <param name="aReader">The source information for this instance.</param>
            public CellModifyRequest(IDataReader aReader)
            {
                // Built from the database, so no sentinel is set. Calling ApplyModifications on
                // this instance does nothing; it is only used as the target.
                AssembleCell(aReader);
            }

            /// <summary>
            /// Provides a facility for assembling an instance of this class from the indicated reader.
            /// </summary>
            /// <param name="aReader">The source from which to retrieve information needed for this instance.</param>
            public void AssembleCell(IDataReader aReader)
            {
                if (aReader == null) { return; }

                label = string.Format("{0}", aReader["label"]);
                cell = string.Format("{0}", aReader["cell"]);
                language = string.Format("{0}", aReader["language"]);
                accountNumber = string.Format("{0}", aReader["account_number"]);
                if (aReader["dob"] != DBNull.Value)
                {
                    // The "s" format gives a sortable date-time, for example 2000-01-02T00:00:00,
                    // when the column holds a DateTime.
                    dob = string.Format("{0:s}", aReader["dob"]);
                }
                bool cleared = false;
                bool.TryParse(string.Format("{0}", aReader["cleared"]), out cleared);
                // The row stores cleared, while this type carries its inverse as awaiting. A
                // missing or unparsable cleared value gives awaiting "true".
                awaiting = (cleared != true).ToString().ToLower();
                uint userIdMeta;
                // userId is set only for a value that parses as unsigned, so a null column leaves
                // it null.
                if (uint.TryParse(string.Format("{0}", aReader["user_id"]), out userIdMeta))
                {
                    userId = userIdMeta.ToString();
                }

                AssembleEmployees(string.Format("{0}", aReader["employees"]));
                AssembleTags(string.Format("{0}", aReader["tags"]));
                AssembleVariables(string.Format("{0}", aReader["variables"]));
            }

            private void AssembleEmployees(string metaEmployees)
            {
                // A comma separated list.
                if (string.IsNullOrEmpty(metaEmployees)) { return; }

                metaEmployees = metaEmployees.Trim().Replace(" ", string.Empty);
                employees = metaEmployees.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            }

            private void AssembleTags(string metaTags)
            {
                // A comma separated list.
                if (string.IsNullOrEmpty(metaTags)) { return; }

                metaTags = metaTags.Trim().Replace(", ", ",");
                tags = metaTags.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            }

            private void AssembleVariables(string metaVariables)
            {
                if (string.IsNullOrEmpty(metaVariables)) { return; }

                // REMARK: A Json format: {"name":"value"}, meaning has at least two characters.
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(Dictionary<string, string>));
                MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(metaVariables));
                Dictionary<string, string> vars = null;

                try
                {
                    vars = (Dictionary<string, string>)serializer.ReadObject(stream);
                }
                catch (Exception)
                {
                    // Unlike CellResponse, a parse failure clears the variables.
                    variables = null;
                }
                finally
                {
                    if (stream != null)
                    {
                        stream.Close(); stream.Dispose();
                        stream = null;
                    }
                }

                // Assemble 'em.
                if (vars == null || vars.Count <= 0) { return; }
                variables = new List<Variable>();
                foreach (string key in vars.Keys)
                {
                    variables.Add(new Variable(key, vars[key]));
                }
            }

            /// <summary>
            /// Applies the modfications provided in this instance to the associated respondant.
            /// </summary>
            /// <param name="existingCell">The recipient instance of such modifications.</param>
            public void ApplyModifications(CellModifyRequest existingCell)
            {
                // Validation, NOTE: only modify the respondant cell, do NOT create one.
                if (existingCell == null) { return; }
                // RE-VALIDATION, modifications WITHOUT an initial value to compare against will simply not be incorporated.
                if (string.IsNullOrEmpty(initialValue)) { return; }

                // A field is copied only when it differs from the sentinel, so an explicit null or
                // empty value from the caller does overwrite the existing one.
                if (!initialValue.Equals(cell)) { existingCell.cell = cell; }
                if (!initialValue.Equals(label)) { existingCell.label = label; }
                if (!initialValue.Equals(language)) { existingCell.language = language; }
                if (!initialValue.Equals(accountNumber)) { existingCell.accountNumber = accountNumber; }
                if (!initialValue.Equals(dob)) { existingCell.dob = dob; }
                if (!initialValue.Equals(awaiting)) { existingCell.awaiting = awaiting; }
                ModifyEmployees(existingCell);
                ModifyTags(existingCell);
                ModifyVariables(existingCell);
            }

            private void ModifyEmployees(CellModifyRequest existingCell)
            {
                // A null or empty array from the caller clears the existing employees, while a
                // lone sentinel element leaves them as they are.
                if (employees == null || employees.Length == 0) { existingCell.employees = null; return; }
                if (employees.Length == 1 && initialValue.Equals(employees[0])) { return; }
                existingCell.employees = employees;
            }

            private void ModifyTags(CellModifyRequest existingCell)
            {
                if (tags == null || tags.Length == 0) { existingCell.tags = null; return; }
                if (tags.Length == 1 && initialValue.Equals(tags[0])) { return; }
                existingCell.tags = tags;
            }

            private void ModifyVariables(CellModifyRequest existingCell)
            {
                // The same rule as for employees: an empty list clears the existing variables, and
                // a list holding only the sentinel entry leaves them alone.
                if (variables == null || variables.Count <= 0) { existingCell.variables = null; return; }
                if (variables.Count == 1 && initialValue.Equals(variables[0].name)) { return; }
                existingCell.variables = variables;
            }

            /// <summary>
            /// Validates the message submission for issues for client and server-side handling.
            /// </summary>
            /// <param name="knownEmployees">The dictionary of employee email addresses and their user identifiers.</param>
            /// <returns>TRUE if the message is not valid, otherwise FALSE if it is OK for further processing.</returns>
            public bool IsNotValid(Dictionary<string, uint> knownEmployees)
            {
                // HACK: handle element initial value by it being set in the property but the property itself is set to NULL.
                Reset();

                // All data are assumed to have validation performed on client and server side excepting for server-side processing.

                bool cleared = false;
                // When awaiting is null, TryParse fails but the value is allowed. Only a non-empty
                // value that does not parse is rejected.
                bool parseValue = bool.TryParse(awaiting, out cleared);
                if (!string.IsNullOrEmpty(awaiting) && !parseValue)
                {
                    lastError = "Awaiting value is invalid. Expecting true or false.";
                    return true;
                }

                // validate label.
                if (!string.IsNullOrEmpty(label) && label.Length < 1)
                {
                    lastError = string.Format("Label length expected to be at least {0} character.", 1);
                    return true;
                }
                if (!string.IsNullOrEmpty(label) && label.Length > 29)
                {
                    lastError = string.Format("Label length exceeds the maximum of {0} characters.", 29);
                    return true;
                }
                // validate cell
                if (!string.IsNullOrEmpty(cell) && cell.Length != DEFAULT_CELL_PHONE_DIGITS)
                {
                    lastError = string.Format("Cell is expected to be {0} digits.", DEFAULT_CELL_PHONE_DIGITS);
                    return true;
                }
                if (!string.IsNullOrEmpty(cell) && !cell.Equals(Utilities.IntegerFilter(cell)))
                {
                    lastError = string.Format("Cell should only contain {0} numbers.", DEFAULT_CELL_PHONE_DIGITS);
                    return true;
                }
                // validate language
                List<string> list = new List<string>(ConfigurationManager.AppSettings["cell.data.languages"].Split(",".ToCharArray()));
                // REMARK: contents already validated as defining a list with at least one element that the language is one of (valid given devices need it).
                if (!string.IsNullOrEmpty(language) && !list.Contains(language))
                {
                    lastError = string.Format("Language is not currently supported. Please submit a supported ({0}) ISO 639-1 language code.", ConfigurationManager.AppSettings["cell.data.languages"]);
                    return true;
                }
                // validate account
                if (!string.IsNullOrEmpty(accountNumber) && accountNumber.Length > 29)
                {
                    lastError = string.Format("Account number length exceeds the maximum of {0} characters.", 29);
                    return true;
                }
                // validate dob
                DateTime meta = DateTime.MinValue;
                // TryParse accepts any format the current culture can read, so no fixed date
                // layout is required.
                parseValue = DateTime.TryParse(dob, out meta);
                if (!string.IsNullOrEmpty(dob) && !parseValue)
                {
                    lastError = "Unable to discern the date of birth, please check your submission.";
                    return true;
                }
                // validate employees
                if (employees != null)
                {
                    IValidate email = ValidatorFactory.DefaultInstance().AcquireValidator("expression");
                    foreach (string employee in employees)
                    {
                        // Each employee must pass the email pattern before the known-user lookup,
                        // so a malformed entry is reported as invalid rather than as unknown.
                        if (!email.IsValid("VRE_EMAIL", employee))
                        {
                            lastError = "One or more employee email addresses are invalid. Please check your request and try again.";
                            return true;
                        }
                        // When knownEmployees is null, the membership check is skipped and userId
                        // is left unchanged.
                        if (knownEmployees != null)
                        {
                            if (!knownEmployees.ContainsKey(employee))
                            {
                                lastError = string.Format("Email address {0} is not known to this client. A user account must first exist in Textmaxx Pro with that email.", employee);
                                return true;
                            }
                            // userId is overwritten for every employee, so it ends up holding the
                            // identifier of the last listed employee.
                            userId = knownEmployees[employee].ToString();
                        }
                    }
                }
                // validate tags
                if (tags != null)
                {
                    foreach (string tag in tags)
                    {
                        // A tag is valid only if the filter leaves it unchanged, which means every
                        // character must be one the filter keeps.
                        if (!tag.Equals(Utilities.TextIdentityWithSpacesFilter(tag)))
                        {
                            lastError = "One or more tags appear invalid. Expecting alphanumeric characters with underscores, dashes, colons or spaces.";
                            return true;
                        }
                        if (tag.Length > CELL_TAG_MAX_LENGTH)
                        {
                            lastError = string.Format("Tag name '{0}' is too long. Expecting no more than {1} characters.", tag, CELL_TAG_MAX_LENGTH);
                            return true;
                        }
                    }
                }
                // validate variables
                if (variables != null)
                {
                    foreach (Variable v in variables)
                    {
                        if (string.IsNullOrEmpty(v.name))
                        {
                            lastError = "Variable name is missing or empty.";
                            return true;
                        }
                        if (v.name.Length > CELL_VARIABLE_NAME_MAX_LENGTH)
                        {
                            // The name is JavaScript-encoded before it is placed in the error
                            // text, because the text is shown back to the client.
                            lastError = string.Format("Variable name '{0}' is too long. A maximum of {1} characters are allowed.", Microsoft.Security.Application.Encoder.JavaScriptEncode(v.name), CELL_VARIABLE_NAME_MAX_LENGTH);
                            return true;
                        }
                        if (!v.name.Equals(Utilities.AlphaNumericFilter(v.name)))
                        {
                            lastError = string.Format("Variable name '{0}' contains one or more invalid characters. Expecting letters and numbers only and no spaces.", Microsoft.Security.Application.Encoder.JavaScriptEncode(v.name), CELL_VARIABLE_NAME_MAX_LENGTH);
                            return true;
                        }
                        if (variables.FindAll(other => v.name.Equals(other.name)).Count > 1)
                        {
                            lastError = string.Format("Variable name '{0}' is given more than once.", Microsoft.Security.Application.Encoder.JavaScriptEncode(v.name));
                            return true;
                        }
                    }
                }
                return false;   // All is well
            }

            /// <summary>
            /// This must run before validation, and it runs only once per instance because
            /// initialValue is cleared at the end.
            /// </summary>
            private void Reset()
            {
                if (string.IsNullOrEmpty(initialValue)) { return; }
                // One line of code per data item to make this thing readily obvious.
                if (initialValue.Equals(cell)) { cell = null; }
                if (initialValue.Equals(label)) { label = null; }
                if (initialValue.Equals(language)) { language = null; }
                if (initialValue.Equals(accountNumber)) { accountNumber = null; }
                if (initialValue.Equals(dob)) { dob = null; }
                if (initialValue.Equals(awaiting)) { awaiting = null; }
                ResetEmployees();
                ResetTags();
                ResetVariables();
                // Clearing initialValue also turns later calls to ApplyModifications and Reset
                // into no-ops.
                initialValue = null;
            }

            private void ResetEmployees()
            {
                // Here an empty array and a lone sentinel both become null, so validation treats
                // "clear" and "not supplied" the same way.
                if (employees == null || employees.Length == 0) { employees = null; return; }
                if (employees.Length == 1 && initialValue.Equals(employees[0])) { employees = null; }
            }

            private void ResetTags()
            {
                if (tags == null || tags.Length == 0) { tags = null; return; }
                if (tags.Length == 1 && initialValue.Equals(tags[0])) { tags = null; }
            }

            private void ResetVariables()
            {
                if (variables == null || variables.Count <= 0) { variables = null; return; }
                if (variables.Count == 1 && initialValue.Equals(variables[0].name)) { variables = null; }
            }

            /// <summary>
            /// Retrieves the last validity error.
            /// </summary>
            /// <returns>The descriptive text of the last validity error.</returns>
            public string ValidityError()
            {
                return lastError;
            }

            /// <summary>
            /// Gets the cleared state of this message
            /// </summary>
            /// <returns>TRUE if this message was cleared, otherwise FALSE.</returns>
            public bool IsCleared()
            {
                // A null or empty awaiting value counts as not cleared.
                if (string.IsNullOrEmpty(awaiting)) { return false; }

                bool cleared = false;
                bool parse = bool.TryParse(awaiting, out cleared);
                // Awaiting is the inverse of cleared. A non-empty value that does not parse leaves
                // cleared false, so this method returns true for it.
                return (cleared != true);   // Opposite
            }

            /// <summary>
            /// Determines if the new cell number supplied during modification is indeed a different cell number from the existing one in the respondant.
            /// </summary>
            /// <param name="cellToCompare">The cell number of the respondant.</param>
            /// <returns>TRUE if the cell is different, otherwise FALSE.</returns>
            public bool IsNewCell(string cellToCompare)
            {
                // A missing new cell never counts as a change. A present new cell always counts as
                // a change when the existing one is empty.
                if (string.IsNullOrEmpty(cell)) { return false; }
                if (string.IsNullOrEmpty(cellToCompare)) { return true; }
                return (!cell.Equals(cellToCompare));
            }

            /// <summary>
            /// Provides a capability to convert the key:value pairs in the associated dictionary to a
            /// JSON string.
            /// </summary>
            /// <returns>The JSON string or null if unable.</returns>
            public string VariablesToJson()
            {
                // Validate
                if (variables == null || variables.Count <= 0) { return null; }

                Dictionary<string, string> dictionary = new Dictionary<string, string>();
                // Add throws ArgumentException on a duplicate variable name; IsNotValid rejects
                // repeats.
                foreach (Variable v in variables) { dictionary.Add(v.name, v.value); }
                if (dictionary == null || dictionary.Count <= 0) { return null; }

                string retval = null;
                DataContractJsonSerializer json = new DataContractJsonSerializer(typeof(Dictionary<string, string>));
                MemoryStream stream = new MemoryStream();
                try
                {
                    json.WriteObject(stream, dictionary);
                    stream.Flush();
                    // DataContractJsonSerializer writes UTF-8, so the bytes are decoded the same
                    // way.
                    retval = Encoding.UTF8.GetString(stream.ToArray());
                }
                catch (Exception ex)
                {
                    // On failure the result is null and the reason is kept for ValidityError.
                    lastError = string.Format("Problem serializing variables: {0}: {1}", ex.Message, ex.StackTrace);
                }
                finally
                {
                    if (stream != null)
                    {
                        stream.Close(); stream.Dispose();
                        stream = null;
                    }
                }

                return retval;
            }

            #region Members

            private string initialValue;
            private string lastError;

            #endregion  // Members
        }   // CellModifyRequest

        #endregion

        /// <summary>
        /// Defines the structure for a cell modify response expected to be returned from the server
        /// for the indicated operation in the request.
        /// </summary>
        [DataContract(Name = "cellModifyResponse", Namespace = "https://api.messaging.example/sms/")]
        public class CellModifyResponse
        {
            #region Properties

            [XmlElement(ElementName = "error")]
            [DataMember(Name = "error")]
            public string error = string.Empty;

            #endregion  // Properties

        }   // CellModifyResponse

        #endregion  // Cells

        #region Awaits and Recents

        /// <summary>
        /// Defines the structure for deliveries expected to be active and SHOULD be returned from the server
        /// for display AND handling within user interface processing.
        /// <versioning>1.0.0000</versioning>
        /// </summary>
        [DataContract(Name = "awaitsResponse", Namespace = "https://api.messaging.example/sms/")]
        public class AwaitsResponse
        {
            public AwaitsResponse()
            {
                // The list starts empty rather than null, so an empty result serializes as an
                // empty array.
                awaits = new List<UiAwait>();
            }

            [XmlElement(ElementName = "awaits")]
            [DataMember(Name = "awaits")]
            public List<UiAwait> awaits;

            [XmlElement(ElementName = "error")]
            [DataMember(Name = "error")]
            public string error = string.Empty;

        }   // AwaitsResponse

        /// <summary>
        /// Defines the structure for recently delivered messages expected to be returned from the server
        /// for display AND handling within user interface processing.  A NOT CLEARED response is placed here because
        /// that state will not be possible to know were it to be left as an Await alone.
        /// <versioning>1.0.0000</versioning>
        /// </summary>
        [DataContract(Name = "recentsResponse", Namespace = "https://api.messaging.example/sms/")]
        public class RecentsResponse
        {
            public RecentsResponse()
            {
                recents = new List<UiRecent>();
            }

            [XmlElement(ElementName = "recents")]
            [DataMember(Name = "recents")]
            public List<UiRecent> recents;

            [XmlElement(ElementName = "error")]
            [DataMember(Name = "error")]
            public string error = string.Empty;

        }   // RecentsResponse

        #endregion  // Awaits and Recents

        #region Templates

        /// <summary>
        /// Defines the structure for a response expected to be returned from the server
        /// for display AND handling within user interface processing.
        /// </summary>
        [DataContract(Name = "templateResponse", Namespace = "https://api.messaging.example/sms/")]
        public class TemplateResponse
        {
            #region Properties

            [XmlElement(ElementName = "error")]
            [DataMember(Name = "error")]
            public string error = string.Empty;

            [XmlElement(ElementName = "owned")]
            [DataMember(Name = "owned")]
            public string owned = string.Empty;

            [XmlElement(ElementName = "owner")]
            [DataMember(Name = "owner")]
            public string owner = string.Empty;

            [XmlElement(ElementName = "label")]
            [DataMember(Name = "label")]
            public string label = string.Empty;

            [XmlElement(ElementName = "contents")]
            [DataMember(Name = "contents")]
            public string contents = string.Empty;

            [XmlElement(ElementName = "account")]
            [DataMember(Name = "account")]
            public string account = string.Empty;

            [XmlElement(ElementName = "marketing")]
            [DataMember(Name = "marketing")]
            public string marketing = string.Empty;

            [XmlElement(ElementName = "broadcast")]
            [DataMember(Name = "broadcast")]
            public string broadcast = string.Empty;

            #endregion  // Properties

        }   // TemplateResponse

        /// <summary>
        /// Defines the structure for a set of templates expected to be returned from the server
        /// for display AND handling within user interface processing.
        /// </summary>
        [DataContract(Name = "templatesResponse", Namespace = "https://api.messaging.example/sms/")]
        public class TemplatesResponse
        {
            public TemplatesResponse()
            {
                templates = new List<MessageTemplate>();
            }

            #region Properties

            [XmlElement(ElementName = "templates")]
            [DataMember(Name = "templates")]
            public List<MessageTemplate> templates;

            [XmlElement(ElementName = "error")]
            [DataMember(Name = "error")]
            public string error = string.Empty;

            #endregion  // Properties

        }   // TemplatesResponse

        #endregion  // Templates

        #region Accounts

        /// <summary>
        /// Defines the structure for a set of accounts expected to be returned from the server
        /// for display AND handling within user interface processing.
        /// </summary>
        [DataContract(Name = "accountsResponse", Namespace = "https://api.messaging.example/sms/")]
        public class AccountsResponse
        {
            #region Construction

            public AccountsResponse()
            {
                accounts = new List<Account>();
            }

            #endregion  // Construction

            #region Properties

            [XmlElement(ElementName = "accounts")]
            [DataMember(Name = "accounts")]
            public List<Account> accounts;

            [XmlElement(ElementName = "error")]
            [DataMember(Name = "error")]
            public string error = string.Empty;

            #endregion  // Properties

        }   // AccountsResponse

        /// <summary>
        /// Defines the structure for a message account type for handling within user interface processing.
        /// </summary>
        [DataContract(Name = "account", Namespace = "https://api.messaging.example/sms/")]
        public class Account
        {
            #region Construction

            /// <summary>
            /// Assembles an instance of this account.
            /// </summary>
            /// <param name="aReader">The source object.</param>
            public Account(IDataReader aReader)
            {
                assembleAccount(aReader);
            }

            #endregion  // Construction

            /// <summary>
            /// Validates the present instance.
            /// </summary>
            /// <returns>TRUE if valid, otherwise FALSE.</returns>
            public bool IsValid()
            {
                // An account is usable only when it has a customer, a token and a last-four value.
                if (string.IsNullOrEmpty(customer)) { return false; }
                if (string.IsNullOrEmpty(token)) { return false; }
                if (string.IsNullOrEmpty(lastFour)) { return false; }
                return true;
            }

            /// <summary>
            /// Assembles an instance of this class with the given data.
            /// </summary>
            /// <param name="aReader">The reader being looped across to provide the source instance information.</param>
            private void assembleAccount(IDataReader aReader)
            {
                // Validation
                if (aReader == null || aReader.FieldCount <= 0) { return; }

                // This is the zero value of AccountTypes, used only until the column is parsed.
                AccountTypes accountType = (AccountTypes)0;
                string key = null;
                string enc = null;

                try
                {
                    customer = string.Format("{0}", aReader["stock_number"]);
                    token = string.Format("{0}", aReader["identifier"]);
                    label = string.Format("{0}", aReader["label"]);
                    holder = string.Format("{0}", aReader["account_holder_name"]);
                    issuer = string.Empty;
                    // Enum.Parse throws on an unknown type name. The catch below then nulls
                    // customer and token, so IsValid reports the account as invalid.
                    accountType = (AccountTypes)Enum.Parse(typeof(AccountTypes), string.Format("{0}", aReader["account_type"]));
                    type = accountType.ToString();
                    enc = string.Format("{0}", aReader["account_number"]);
                    if (!string.IsNullOrEmpty(enc))
                    {
                        key = ConfigurationManager.AppSettings["account.key"];
                        // The configured key is itself decoded first and then used to decode the
                        // stored number. Only the last four characters are kept on the instance.
                        enc = Utilities.Decode(enc, Utilities.Decode(key));
                        // Numbers shorter than four characters leave lastFour null, which also
                        // makes IsValid false.
                        if (!string.IsNullOrEmpty(enc) && enc.Length >= 4)
                        {
                            lastFour = enc.Substring(enc.Length - 4);
                            // Issuer and isCard are set only for card types; a bank account keeps
                            // an empty issuer and isCard false.
                            if (accountType == AccountTypes.DebitCard || accountType == AccountTypes.CreditCard)
                            {
                                issuer = Utilities.AcquireCardType(enc);
                                isCard = true;
                            }
                        }
                    }
                    enc = string.Format("{0}", aReader["routing_number"]);
                    if (!string.IsNullOrEmpty(enc))
                    {
                        key = ConfigurationManager.AppSettings["route.key"];
                        // The routing number is kept decoded in route, which has no serialization
                        // attribute and so is not sent to the client.
                        enc = Utilities.Decode(enc, Utilities.Decode(key));
                        route = enc;
                    }
                }
                catch (Exception)
                {
                    // Any failure while loading marks the instance invalid through IsValid,
                    // instead of throwing.
                    customer = null;
                    token = null;
                }
            }

            /// <summary>
            /// Indicates if this is an actual account instance or just a client marshalling instrument in operation.
            /// </summary>
            /// <returns>TRUE is an actual instance, otherwise FALSE if it is just AN instance.</returns>
            public bool IsCard()
            {
                // This is true only for a debit or credit card whose number decoded to at least
                // four characters.
                return isCard;
            }

            #region Properties

            [XmlElement(ElementName = "customer")]
            [DataMember(Name = "customer")]
            public string customer;

            [XmlElement(ElementName = "token")]
            [DataMember(Name = "token")]
            public string token;

            [XmlElement(ElementName = "label")]
            [DataMember(Name = "label")]
            public string label;

            [XmlElement(ElementName = "type")]
            [DataMember(Name = "type")]
            public string type;

            [XmlElement(ElementName = "holder")]
            [DataMember(Name = "holder")]
            public string holder;

            [XmlElement(ElementName = "last_four")]
            [DataMember(Name = "last_four")]
            public string lastFour;

            [XmlElement(ElementName = "issuer")]
            [DataMember(Name = "issuer")]
            public string issuer;

            /// <summary>
            /// route stays empty when the routing number column is empty.
            /// </summary>
            public string route;

            #endregion  // Properties

            #region members

            private bool isCard;    // Indicates this is an actual account versus just a hypothetical one or a marshalling instrument on the client.

            #endregion  // members

        }   // Account

        /// <summary>
        /// Defines the structure for a set of variables expected to be returned from the server
        /// for display AND handling within user interface processing.
        /// </summary>
        [DataContract(Name = "variablesResponse", Namespace = "https://api.messaging.example/sms/")]
        public class VariablesResponse
        {
            public VariablesResponse()
            {
                variables = new List<Variable>();
            }

            #region Properties

            [XmlElement(ElementName = "variables")]
            [DataMember(Name = "variables")]
            public List<Variable> variables;

            [XmlElement(ElementName = "error")]
            [DataMember(Name = "error")]
            public string error = string.Empty;

            #endregion  // Properties

        }   // VariablesResponse

        #endregion  // Accounts

        #region Sent

        /// <summary>
        /// Defines the structure for a pay request.
        /// </summary>
        [XmlRoot("payRequest", Namespace = "https://api.messaging.example/sms/")]
        [DataContract(Name = "payRequest", Namespace = "https://api.messaging.example/sms/")]
        public partial class PayRequest
        {
            #region Properties

            [XmlElement(ElementName = "note")]
            [DataMember(Name = "note")]
            public string note;

            [XmlElement(ElementName = "reference")]
            [DataMember(Name = "reference")]
            public string reference;

            [XmlElement(ElementName = "batch")]
            [DataMember(Name = "batch")]
            public string batch;

            #endregion  // Properties

        }   //  PayRequest

        #endregion  // Sent

    }   // class MessageApi

}   // namespace Zalneza.TextmaxxPro.Api
