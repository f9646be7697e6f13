/*
 * Carries a request to set up a client's cell record, validates it, writes it through stored
 * procedures and reports problems through events instead of exceptions. The calls are meant to run
 * in order: IsNotValid, then Init, then SyncTags. IsNotValid checks the fields and fills userId
 * from the employee map, and Init sends every field to one procedure and keeps the returned cell
 * id in a private field. SyncTags does nothing until that id is set, and then replaces the cell's
 * tags. Failures raise OnHttpResponse with a status and message, database errors also raise
 * OnPostEntry with a log line, and the Is helpers read the string flags as booleans.
 */
using System;
using System.Data;
using System.Linq;
using Zalneza.Common.Utils;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.Text;
using Zalneza.Common.WebAppFramework.Validate;
using System.Net;
using System.IO;
using System.Runtime.Serialization.Json;

namespace Zalneza.TextmaxxPro.Api
{
    /// <summary>
    /// The flag fields account, marketing, consent and confirm are strings, so an absent value
    /// stays null and can be told apart from false; IsNotValid requires any present value to parse
    /// as a boolean.
    /// </summary>
    [DataContract(Namespace = "https://api.textsms.example/sms/", Name="cellInitRequest")]
    [XmlRoot("cellInitRequest", Namespace="https://api.textsms.example/sms/")]
    public class CellInitRequest
    {
        /// <summary>
        /// Required; IsNotValid accepts 1 to 29 characters.
        /// </summary>
        [DataMember(Name="label")]
        [XmlElement(ElementName="label")]
        public string label = null;

        [DataMember(Name="language")]
        [XmlElement(ElementName="language")]
        public string language = null;

        /// <summary>
        /// Optional; at most 29 characters when given.
        /// </summary>
        [DataMember(Name = "account_number")]
        [XmlElement(ElementName = "account_number")]
        public string accountNumber = null;

        /// <summary>
        /// Optional and kept as text; IsNotValid requires it to parse with DateTime.TryParse under
        /// the current culture, and Init attaches it with DbType.DateTime.
        /// </summary>
        [DataMember(Name = "dob")]
        [XmlElement(ElementName = "dob")]
        public string dob = null;

        /// <summary>
        /// Email addresses; each must pass the expression validator and, when a map is supplied, be
        /// one of its keys.
        /// </summary>
        [DataMember(Name="employees")]
        [XmlElement(ElementName="employees")]
        public string[] employees = null;
        /// <summary>
        /// Neither a data member nor an XML element, so callers cannot set it; IsNotValid fills it
        /// from the known employee list.
        /// </summary>
        [XmlIgnore]
        public string userId = null;

        /// <summary>
        /// Each tag must equal its own filtered form and be at most 41 characters; SyncTags sends
        /// each one trimmed.
        /// </summary>
        [DataMember(Name = "tags")]
        [XmlElement(ElementName = "tags")]
        public string[] tags = null;

        /// <summary>
        /// Name and value pairs that Init sends as a single JSON string built by VariablesAsJSON;
        /// names must be non-empty, at most 37 characters, unchanged by the alphanumeric filter and
        /// unique.
        /// </summary>
        [DataMember(Name="variables")]
        [XmlElement(ElementName="variables")]
        public List<Variable> variables = null;

        [DataMember(Name="account")]
        [XmlElement(ElementName="account")]
        public string account = null;

        [DataMember(Name="marketing")]
        [XmlElement(ElementName="marketing")]
        public string marketing = null;

        /// <summary>
        /// Optional; passed to the init procedure as QueueId and quoted in the tag warning log
        /// lines.
        /// </summary>
        [DataMember(Name = "crumb")]
        [XmlElement(ElementName = "crumb")]
        public string crumb = null;

        [DataMember(Name = "consent")]
        [XmlElement(ElementName = "consent")]
        public string consent = null;

        [DataMember(Name = "confirm")]
        [XmlElement(ElementName = "confirm")]
        public string confirm = null;

        /// <summary>
        /// Taken from the client_cell_id column of the init result row. It stays 0 when Init reads
        /// no row or the value fails to parse, and SyncTags returns early in that case.
        /// </summary>
        private UInt64 clientCellId = 0;

        /// <summary>
        /// Both events are optional; each raise is skipped when no listener is attached.
        /// </summary>
        public event PostEntry OnPostEntry;
        public event ApplyHttpResponse OnHttpResponse;
        
        //Checks for validity and take appropriate actions.
        public bool IsNotValid(Dictionary<string, uint> knownEmployees, bool priorConsentEnabled)
        {
            // Checks run in a fixed order, and the first failure raises OnHttpResponse with 400
            // and returns true. A false result means every check passed.
            if (string.IsNullOrEmpty(this.label))
            {
                this.ApplyResponse(HttpStatusCode.BadRequest, "Label is missing or empty.");
                return true;
            }               

            if (this.label.Length < 1)
            {
                this.ApplyResponse(HttpStatusCode.BadRequest, string.Format("Label is too short, a minimum of {0} characters are required.", 1));
                return true;
            }

            // For example, a 30-character label fails here, while 29 characters pass.
            if (this.label.Length > 29)
            {
                this.ApplyResponse(HttpStatusCode.BadRequest, string.Format("Label is too long, a maximum of {0} characters are allowed.", 29));
                return true;
            }

            bool boolVal = false;
            // An absent flag is allowed, but a present one must satisfy bool.TryParse, which takes
            // only true or false in any letter case, so values such as yes or 1 are rejected.
            if (string.IsNullOrEmpty(this.account) == false)
            {
                if (bool.TryParse(this.account, out boolVal) == false)
                {
                    this.ApplyResponse(HttpStatusCode.BadRequest, "Account value is invalid, please check your submission.");
                    return true;
                }
            }

            boolVal = false;
            if (string.IsNullOrEmpty(this.marketing) == false)
            {
                if (bool.TryParse(this.marketing, out boolVal) == false)
                {
                    this.ApplyResponse(HttpStatusCode.BadRequest, "Marketing value is invalid, please check your submission.");
                    return true;
                }
            }

            boolVal = false;
            if (string.IsNullOrEmpty(this.consent) == false)
            {
                if (bool.TryParse(this.consent, out boolVal) == false)
                {
                    this.ApplyResponse(HttpStatusCode.BadRequest, "Consent value is invalid, please check your submission.");
                    return true;
                }
                else
                {
                    // Only a consent of true needs the client's prior consent setting; a consent
                    // of false passes regardless of that setting.
                    if (boolVal && !priorConsentEnabled)
                    {
                        this.ApplyResponse(HttpStatusCode.BadRequest, "Prior consent feature is not enabled for this client.");
                        return true;
                    }
                }
            }

            boolVal = false;
            if (string.IsNullOrEmpty(this.confirm) == false)
            {
                if (bool.TryParse(this.confirm, out boolVal) == false)
                {
                    this.ApplyResponse(HttpStatusCode.BadRequest, "Confirm value is invalid, please check your submission.");
                    return true;
                }
            }

            // The supported codes come from the comma-separated app setting cell.data.languages.
            // Entries are compared exactly as split, case-sensitive and untrimmed, and the
            // language is checked only when given.
            List<string> languages = new List<string>(System.Configuration.ConfigurationManager.AppSettings["cell.data.languages"].Split(",".ToCharArray()));
            if (string.IsNullOrEmpty(this.language) == false && languages.Contains(this.language) == false)
            {
                this.ApplyResponse(HttpStatusCode.BadRequest, string.Format("Language is not currently supported. Please submit a supported ({0}) ISO 639-1 language code.", System.Configuration.ConfigurationManager.AppSettings["cell.data.languages"]));
                return true;
            }

            if (string.IsNullOrEmpty(this.accountNumber) == false)
            {
                if (this.accountNumber.Length > 29)
                {
                    this.ApplyResponse(HttpStatusCode.BadRequest, string.Format("Account number length exceeds the maximum of {0} characters.", 29));
                    return true;
                }
            }

            DateTime dtTempVal = DateTime.MinValue;
            // The parse is tried even on a null or empty dob, where it simply yields false; only a
            // non-empty dob that fails to parse is rejected.
            bool isValid = DateTime.TryParse(this.dob, out dtTempVal);
            if (string.IsNullOrEmpty(this.dob) == false && isValid == false)
            {
                this.ApplyResponse(HttpStatusCode.BadRequest, "Unable to discern the date of birth, please check your submission.");
                return true;
            }

            IValidate v = ValidatorFactory.DefaultInstance().AcquireValidator("expression");
            if (this.employees != null)
            {
                v = ValidatorFactory.DefaultInstance().AcquireValidator("expression");
                foreach (string email_address in this.employees)
                {
                    if (v.IsValid("VRE_EMAIL", email_address) == false)
                    {
                        this.ApplyResponse(HttpStatusCode.BadRequest, "One or more employee email addresses are invalid. Please check your request and try again.");
                        return true; //Bail.
                    }

                    // Without a map, addresses are only format-checked and userId stays null.
                    if (knownEmployees != null)
                    {
                        if (knownEmployees.ContainsKey(email_address) == false)
                        {
                            this.ApplyResponse(HttpStatusCode.BadRequest, string.Format("Email address {0} is not known to this client. A user account must first exist in Textmaxx Pro with that email.", email_address));
                            return true; //Bail.
                        }
                        // userId is overwritten on each pass, so with several employees it holds
                        // the id of the last listed one. For example, employees a and b with the
                        // map a to 5 and b to 9 leave userId as 9.
                        this.userId = knownEmployees[email_address].ToString();
                    }
                }//End of foreach.
            }//End of if employees.

            if (tags != null)
            {
                foreach (string t in tags)
                {
                    // The tag must come back unchanged from the utility filter; any character the
                    // filter would drop or alter makes it invalid.
                    if (t.Equals(Utilities.TextIdentityWithSpacesFilter(t)) == false)
                    {
                        this.ApplyResponse(HttpStatusCode.BadRequest, "One or more tags appear invalid. Expecting alphanumeric characters with underscores, dashes, colons or spaces.");
                        return true; //Bail.
                    }

                    if (t.Length > 41)
                    {
                        this.ApplyResponse(HttpStatusCode.BadRequest, string.Format("Tag name '{0}' is too long. Expecting no more than {1} characters.", t, 41));
                        return true; //Bail.
                    }
                }
            }

            if (this.variables != null)
            {
                foreach (Variable v1 in this.variables)
                {
                    if (string.IsNullOrEmpty(v1.name))
                    {
                        this.ApplyResponse(HttpStatusCode.BadRequest, "Variable name is missing or empty.");
                        return true; //Bail.
                    }

                    if (v1.name.Length > 37)
                    {
                        // The name is JavaScript-encoded before being echoed back in the error
                        // text.
                        this.ApplyResponse(HttpStatusCode.BadRequest, string.Format("Variable name '{0}' is too long. A maximum of {1} characters are allowed.", Microsoft.Security.Application.Encoder.JavaScriptEncode(v1.name), 37));
                        return true; //Bail.
                    }

                    if (v1.name.Equals(Utilities.AlphaNumericFilter(v1.name)) == false)
                    {
                        this.ApplyResponse(HttpStatusCode.BadRequest, string.Format("Variable name '{0}' contains one or more invalid characters. Expecting letters and numbers only and no spaces.", Microsoft.Security.Application.Encoder.JavaScriptEncode(v1.name)));
                        return true; //Bail.
                    }

                    // Every variable scans the whole list for exact, case-sensitive name matches.
                    // With names a, b, a, the first a already counts 2 and fails, which also keeps
                    // VariablesAsJSON from meeting a repeated key.
                    if (this.variables.FindAll(v2 => v1.name.Equals(v2.name)).Count > 1)
                    {
                        this.ApplyResponse(HttpStatusCode.BadRequest, string.Format("Variable name '{0}' is given more than once.", Microsoft.Security.Application.Encoder.JavaScriptEncode(v1.name)));
                        return true; //Bail.
                    }
                }
            }

            return false;
        }//End of method.

        public bool Init(IDbConnection dataView, uint clientId, string cell, CellInitResponse response)
        {
            // An empty cell returns false without raising any response.
            if (string.IsNullOrEmpty(cell))
                return false;

            // A 10-character cell gets a leading 1 and becomes 11 characters; other lengths are
            // sent as given, with no digit check.
            if (cell.Length == 10)
                cell = string.Format("1{0}", cell);

            //Note: client userId can be null if initial call is from the client.
            bool isOk = false;
            // The command is disposed in the finally block; the connection belongs to the caller
            // and is neither opened nor closed here.
            IDbCommand command = dataView.CreateCommand();
            command.CommandType = CommandType.StoredProcedure;
            command.CommandText = "PROC_Init_Client_Cell";
            IDataReader reader = null;

            Utilities.AttachParam(command, "ClientId", clientId, DbType.UInt32);
            // DispatchedBy is attached even when userId is null, which happens unless IsNotValid
            // matched an employee; UserId below is attached only when it is set.
            Utilities.AttachParam(command, "DispatchedBy", this.userId, DbType.UInt32);
            Utilities.AttachParam(command, "Cell", cell, DbType.String);
            Utilities.AttachParam(command, "Label", this.label, DbType.String);

            if (string.IsNullOrEmpty(this.language) == false)
                Utilities.AttachParam(command, "Language", language, DbType.String);

            if (string.IsNullOrEmpty(this.accountNumber) == false)
                Utilities.AttachParam(command, "AccountNo", accountNumber, DbType.String);

            if (string.IsNullOrEmpty(this.dob) == false)
                Utilities.AttachParam(command, "DateOfBirth", dob, DbType.DateTime);

            // An empty list sends no Variables parameter at all, the same as a null list.
            if (this.variables != null && this.variables.Count > 0)
                Utilities.AttachParam(command, "Variables", this.VariablesAsJSON(), DbType.String);

            if (string.IsNullOrEmpty(this.userId) == false)
                Utilities.AttachParam(command, "UserId", userId, DbType.UInt32);

            // A fixed pipe-separated word list is sent on every call.
            Utilities.AttachParam(command, "VerifyWith", "yes|y|ok|okay|k|si|s", DbType.String);

            // These flag strings are passed as they stand, null when absent, with DbType.Boolean.
            Utilities.AttachParam(command, "IsAccount", account, DbType.Boolean);

            Utilities.AttachParam(command, "IsMarketing", marketing, DbType.Boolean);

            Utilities.AttachParam(command, "WithPriorConsent", consent, DbType.Boolean);

            if (string.IsNullOrEmpty(this.crumb) == false)
                Utilities.AttachParam(command, "QueueId", crumb, DbType.String);

            try
            {
                reader = command.ExecuteReader();
                // Only the first row is read. When no row comes back, clientCellId and the
                // response fields keep their previous values.
                if (reader != null && reader.Read())
                {
                    // Each column is formatted to text and then parsed, so a DBNull becomes an
                    // empty string and parses to 0 or false.
                    UInt64.TryParse(string.Format("{0}", reader["client_cell_id"]), out this.clientCellId);
                    bool.TryParse(string.Format("{0}", reader["is_account"]), out response.isAccount);
                    bool.TryParse(string.Format("{0}", reader["is_marketed"]), out response.isMarket);
                    bool.TryParse(string.Format("{0}", reader["pending_account_verify"]), out response.pendingAccountVerify);
                    bool.TryParse(string.Format("{0}", reader["pending_market_verify"]), out response.pendingMarketVerify);
                    bool.TryParse(string.Format("{0}", reader["stopped"]), out response.stopped);
                    bool.TryParse(string.Format("{0}", reader["found"]), out response.found);
                }
                // Success means only that the procedure ran without throwing, even if it returned
                // no row.
                isOk = true;
            }
            catch (Exception e)
            {
                // The exception is not rethrown: the caller gets 500 through OnHttpResponse, the
                // message goes to the log event, and Init returns false.
                this.ApplyResponse(HttpStatusCode.InternalServerError, "Unable to initialize client cell.");
                this.PostEntry("SYSTEM:ERROR", string.Format("Unable to initialize client cell: {0}", e.Message));
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader.Dispose();
                    reader = null;
                }

                if (command != null)
                {
                    command.Dispose();
                    command = null;
                }
            }

            return isOk;
        }//End of method.

        //Note: Assumed call to Init has already happened.
        public void SyncTags(IDbConnection dataView, uint clientId)
        {
            // A null or empty tag list leaves the cell's stored tags untouched, because the clear
            // step below is skipped as well.
            if (this.tags == null || this.tags.Any() == false)
                return; //Bail.

            if (this.clientCellId <= 0)
                return; //Bail.

            // Clearing first makes the stored set end up equal to this request's list. A failure
            // while clearing is reported, but the upserts still run.
            this.ClearCellTags(dataView, clientId);

            IDbCommand command = dataView.CreateCommand();
            command.CommandType = CommandType.StoredProcedure;
            command.CommandText = "PROC_Upsert_Client_Cell_Tag";

            // One command is reused for every tag, so its parameters are attached again on each
            // pass and cleared in finally so the next tag starts empty. A failed tag raises 500
            // and logs a warning, then the loop moves on, so a response can be applied several
            // times.
            foreach (string tag in tags)
            {
                Utilities.AttachParam(command, "ClientId", clientId, DbType.UInt32);
                Utilities.AttachParam(command, "ClientCellId", this.clientCellId, DbType.UInt64);
                Utilities.AttachParam(command, "Tag", tag.Trim(), DbType.String);

                try
                {
                    command.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    this.ApplyResponse(HttpStatusCode.InternalServerError, string.Format("Problem upserting cell tags: {0}", e.Message));
                    this.PostEntry("SYSTEM:WARNING", string.Format("Problem upserting cell tags {0}: {1}", this.crumb, e.Message));
                }
                finally
                {
                    command.Parameters.Clear();
                }
            }//End of foreach.

            if (command != null)
            {
                command.Dispose();
                command = null;
            }
        }//End of method.

        /// <summary>
        /// Removes every tag of the cell whose id Init stored; errors are reported through the
        /// events, not thrown.
        /// </summary>
        private void ClearCellTags(IDbConnection dataView, uint clientId)
        {
            IDbCommand command = dataView.CreateCommand();
            command.CommandType = CommandType.StoredProcedure;
            command.CommandText = "PROC_Clear_Client_Cell_Tags";
            Utilities.AttachParam(command, "ClientId", clientId, DbType.UInt32);
            Utilities.AttachParam(command, "ClientCellId", this.clientCellId, DbType.UInt64);

            try
            {
                command.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                this.ApplyResponse(HttpStatusCode.InternalServerError, string.Format("Problem clearing cell tags: {0}", e.Message));
                this.PostEntry("SYSTEM:WARNING", string.Format("Problem clearing cell tags {0}: {1}", this.crumb, e.Message));
            }
            finally
            {
                if (command != null)
                {
                    command.Dispose();
                    command = null;
                }
            }
        }//End of function.

        public bool IsAccount()
        {
            // bool.TryParse leaves false for null or unparseable text, so these flag readers
            // return false rather than throw.
            bool ret_val = false;
            bool.TryParse(this.account, out ret_val);
            return ret_val;
        }

        /// <summary>
        /// True only when account is true and marketing is absent, false or unparseable.
        /// </summary>
        public bool IsAccountOnly()
        {
            return this.IsAccount() && !this.IsMarketing();
        }

        public bool IsMarketing()
        {
            bool ret_val = false;
            bool.TryParse(this.marketing, out ret_val);
            return ret_val;
        }

        /// <summary>
        /// True only when marketing is true and account is absent, false or unparseable.
        /// </summary>
        public bool IsMarketingOnly()
        {
            return this.IsMarketing() && !this.IsAccount();
        }

        public bool DidClientObtainConsent()
        {
            bool ret_val = false;
            bool.TryParse(this.consent, out ret_val);
            return ret_val;
        }

        public bool NeedsConfirmation()
        {
            if (string.IsNullOrEmpty(this.confirm))
                return false;

            bool ret_val = false;
            bool.TryParse(this.confirm, out ret_val);
            return ret_val;
        }

        /// <summary>
        /// Returns null when there are no variables. Otherwise it returns the form
        /// DataContractJsonSerializer gives a Dictionary, an array of Key and Value objects rather
        /// than a flat object: a variable a with value 1 becomes [{"Key":"a","Value":"1"}].
        /// </summary>
        public string VariablesAsJSON()
        {
            if (this.variables == null)
                return null;

            Dictionary<string, string> vars = new Dictionary<string, string>();
            foreach (Variable v in variables)
            {
                // Dictionary.Add throws on a repeated variable name; validation rejects repeats.
                vars.Add(v.name, v.value);
            }

            if (vars == null)
                return null;

            string ret_val = null;
            DataContractJsonSerializer s = new DataContractJsonSerializer(typeof(Dictionary<string, string>));

            var ms = new MemoryStream();
            try
            {
                s.WriteObject(ms, vars);
                ms.Flush();
                // The serializer writes UTF-8 by default, matching the encoding used to turn the
                // bytes back into text here.
                ret_val = Encoding.UTF8.GetString(ms.ToArray());
            }
            catch (Exception e)
            {
                // On failure the warning is logged and null is returned, which Init then attaches
                // as the Variables parameter.
                this.PostEntry("SYSTEM:WARNING", string.Format("Problem serializing variables: {0}: {1}", e.Message, e.StackTrace));
                ret_val = null;
            }
            finally
            {
                if (ms != null)
                {
                    ms.Close();
                    ms.Dispose();
                    ms = null;
                }
            }

            return ret_val;
        }

        private void PostEntry(string action, string message)
        {
            if (this.OnPostEntry == null)
                return;
            this.OnPostEntry(action, message);
        }

        /// <summary>
        /// With no listener attached, validation and database failures go unreported, and the
        /// boolean results are the only signal left.
        /// </summary>
        private void ApplyResponse(HttpStatusCode statusCode, string message)
        {
            if (this.OnHttpResponse == null)
                return;
            this.OnHttpResponse(statusCode, message);
        }

    }//End of class.

}//End of namespace.
