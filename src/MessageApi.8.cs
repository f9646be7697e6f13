/*
 * Holds the request and response models that the message API exchanges, nested in MessageApi, with
 * wire names fixed for both DataContract (JSON) and XmlSerializer output. Each request model has
 * an IsNotValid method that checks its fields in a fixed order, stops at the first failure, stores
 * a readable message and returns true. ValidityError hands that message back, so callers run
 * IsNotValid first and read ValidityError only after it returns true. Flags travel as strings and
 * are read through small helpers that call bool.TryParse, so a null, empty or unparsable flag
 * reads as false. Response models carry an error string that starts empty, and CellResponse writes
 * its own validation message into that field.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Zalneza;
using Zalneza.Common.Utils;
using Zalneza.Common.WebAppFramework.Validate;
using System.ServiceModel.Channels;
using System.Xml.Serialization;
using Microsoft.Security.Application;

namespace Zalneza.TextmaxxPro.Api
{
    public partial class MessageApi : IMessageApi, IDisposable
    {
        #region *** API message MODELS ***

        public partial class VerificationRequest
        {
            /// <summary>
            /// Runs every check on the verification request in order and returns true at the first
            /// one that fails, after writing a message to lastError; false means all checks passed.
            /// The checks cover the label, the expected reply, the account and marketing opt-in
            /// flags, the DID, consent, language, account number, date of birth, employee emails,
            /// tags and variables. When knownEmployees is given it also writes userId as a side
            /// effect, so this method changes state as well as checking it.
            /// </summary>
            public bool IsNotValid(Dictionary<string, uint> knownEmployees) // dictionary of employee email to account id
            {
                if (string.IsNullOrEmpty(this.label))
                {
                    this.lastError = "Label is missing or empty.";
                    return true;
                }

                if (this.label.Length < 1)
                {
                    this.lastError =
                        String.Format("Label is too short, a minimum of {0} characters are required.",
                            1);
                    return true;
                }

                // The label must be 1 to 29 characters as counted by string.Length; a 30-character
                // label is rejected here, while null or empty was already caught above.
                if (this.label.Length > 29)
                {
                    this.lastError =
                        String.Format("Label is too long, a maximum of {0} characters are allowed.",
                            29);
                    return true;
                }

                if (string.IsNullOrEmpty(this.expecting))
                {
                    this.lastError = "Expected verify response is missing or empty.";
                    return true;
                }

                // The expected reply must be at least 3 characters and at most EXPECT_MAX_LENGTH;
                // for example "ab" fails here before any pattern check runs.
                if (this.expecting.Length < 3)
                {
                    this.lastError =
                        String.Format("Expected verify response is too short, a minimum of {0} characters are required.",
                            3);
                    return true;
                }

                if (this.expecting.Length > EXPECT_MAX_LENGTH)
                {
                    this.lastError =
                        String.Format(
                            "Expected verify response is too long, a maximum of {0} characters are allowed.",
                            EXPECT_MAX_LENGTH);
                    return true;
                }

                var valFactory = ValidatorFactory.DefaultInstance();

                // The expected reply is matched against the named pattern
                // VRE_ALPHA_NUMERIC_OR_LIST through the factory's expression validator; the length
                // checks above run first, so a value that is too short or too long gets the length
                // message rather than this one.
                var expection = valFactory.AcquireValidator("expression");
                if (!expection.IsValid("VRE_ALPHA_NUMERIC_OR_LIST", this.expecting))
                {
                    this.lastError =
                        "Expected verify response is invalid, numbers or letters only (no spaces).";
                    return true;
                }


                // optional, but if provided, must be a non-empty strings for valid Booleans by name
                bool k = false;
                // The single & evaluates both sides, so bool.TryParse always runs and leaves k
                // holding the parsed flag, or false when account is null, empty or unparsable.
                // Only a non-empty value other than "true" or "false" (case-insensitive,
                // surrounding spaces allowed) is rejected here, and k is needed below for the
                // opt-in check.
                if ((!string.IsNullOrEmpty(this.account) & bool.TryParse(this.account, out k) == false))
                {
                    this.lastError = "Account value is invalid, please check your submission.";
                    return true;
                }

                bool m = false;
                // Same rule as for account: m ends up as the parsed marketing flag, or false when
                // marketing is absent, and feeds the opt-in check that follows.
                if ((!string.IsNullOrEmpty(this.marketing) & bool.TryParse(this.marketing, out m) == false))
                {
                    this.lastError = "Marketing value is invalid, please check your submission.";
                    return true;
                }

                // client must know enough to send message to cell or account creation or both (IoT)
                if (k == false && m == false)
                {
                    // Reached when neither flag parsed to true; for example account "false" with
                    // marketing left empty gives k false and m false, so the request is rejected
                    // even though both values are well formed.
                    this.lastError =
                        "Opt-in methods (marketing, account) are missing or all false, please check your submission.";
                    return true;
                }

                // did is optional but desired, should be a valid ten digit phone number if provided
                if (!string.IsNullOrEmpty(this.did) && !ALLOWED_DID_DIGIT_LENGTHS.Contains(Utilities.IntegerFilter(this.did).Length))
                {
                    // The DID is optional, but when given, the length of
                    // Utilities.IntegerFilter(did) must be one of ALLOWED_DID_DIGIT_LENGTHS. The
                    // message lists every allowed length joined by commas, so with lengths 10 and
                    // 11 it reads "expected (10,11) digits".
                    var allowLens =
                        string.Join(",",
                            new List<int>(ALLOWED_DID_DIGIT_LENGTHS).ConvertAll(i => i.ToString()).ToArray());
                    this.lastError = String.Format("DID is invalid, expected ({0}) digits.", allowLens);
                    return true;
                }

                // if provided, must be a non-empty Boolean value
                bool n;
                // Only the format of consent is checked here; its value is read later through
                // DidClientObtainConsent, which treats a missing consent as false.
                if (!string.IsNullOrEmpty(this.consent) && bool.TryParse(this.consent, out n) == false)
                {
                    this.lastError = "Consent value is invalid, please check your submission.";
                    return true;
                }

                // The supported languages come from the cell.data.languages app setting, read on
                // every call and split on commas. The setting must be present because Split is
                // called on it directly. Entries are compared exactly with List.Contains, so "EN"
                // does not match "en", and a space after a comma becomes part of the next code.
                List<string> langs = new List<string>(
                    ConfigurationManager.AppSettings["cell.data.languages"].Split(",".ToCharArray()));
                // An empty language passes; a non-empty one must equal one of the listed codes,
                // and the full setting text is echoed in the message.
                if (!string.IsNullOrEmpty(this.language) && !langs.Contains(this.language))
                {
                    this.lastError =
                        string.Format(
                            "Language is not currently supported. Please submit a supported ({0}) ISO 639-1 language code.",
                            ConfigurationManager.AppSettings["cell.data.languages"]);
                    return true;
                }

                // optional, must be valid account number
                if (!string.IsNullOrEmpty(this.accountNumber) &&
                    this.accountNumber.Length > 29)
                {
                    // Only an upper bound applies to the account number: up to 29 characters
                    // passes, 30 fails, and its content is not checked.
                    this.lastError = String.Format("Account number length exceeds the maximum of {0} characters.",
                        29);
                    return true;
                }

                // optional, must be valid date of birth
                DateTime testDob = DateTime.MinValue;
                // DateTime.TryParse runs even when dob is empty and uses the current culture, so
                // whether a value such as 03/04/2001 parses, and which day it means, depends on
                // the server's culture settings.
                bool testDobParsed = DateTime.TryParse(this.dob, out testDob);
                if (!string.IsNullOrEmpty(this.dob) && testDobParsed == false)
                {
                    this.lastError = "Unable to discern the date of birth, please check your submission.";
                    return true;
                }

                // if employees are provided, emails must be valid at the very least
                // also check they are known to Textmaxx Pro (must be an account) if checker is provided
                if (this.employees != null)
                {
                    valFactory = ValidatorFactory.DefaultInstance();
                    IValidate validator = valFactory.AcquireValidator("expression");
                    // Each email must match the VRE_EMAIL pattern, and the first one that does not
                    // ends validation. When a knownEmployees dictionary is given, each email must
                    // also be one of its keys, matched with that dictionary's own comparer.
                    foreach (string employeeEmail in this.employees)
                    {
                        if (!validator.IsValid("VRE_EMAIL", employeeEmail))
                        {
                            this.lastError =
                                "One or more employee email addresses are invalid. Please check your request and try again.";
                            return true;
                        }
                        // an optional check to verify value email is an existing User in Textmaxx Pro
                        // allows for symmetric variable replacement in conversa varied by the user
                        if (knownEmployees != null)
                        {
                            if (!knownEmployees.ContainsKey(employeeEmail))
                            {
                                lastError =
                                    string.Format(
                                        "Email address {0} is not known to this client. A user account must first exist in Textmaxx Pro with that email.",
                                        employeeEmail);
                                return true;
                            }
                            else
                            {
                                // userId is overwritten for every known employee, so with several
                                // employees it ends up holding the account id of the last one in
                                // the array, stored as text. Because the assignment happens inside
                                // the loop, a later failing email still leaves userId set from an
                                // earlier one.
                                this.userId = knownEmployees[employeeEmail].ToString();
                            }
                        }
                    }
                }

                // optional
                if (this.tags != null)
                {
                    // Each tag must come back unchanged from
                    // Utilities.TextIdentityWithSpacesFilter, so any character that filter would
                    // alter causes rejection; the CELL_TAG_MAX_LENGTH limit is checked only after
                    // that.
                    foreach (string tag in this.tags)
                    {
                        if (!tag.Equals(Utilities.TextIdentityWithSpacesFilter(tag)))
                        {
                            this.lastError =
                                "One or more tags appear invalid. Expecting alphanumeric characters with underscores, dashes, colons or spaces.";
                            return true;
                        }

                        if (tag.Length > CELL_TAG_MAX_LENGTH)
                        {
                            this.lastError =
                                String.Format("Tag name '{0}' is too long. Expecting no more than {1} characters.",
                                    tag,
                                    CELL_TAG_MAX_LENGTH);
                            return true;
                        }
                    }
                }

                // optional
                if (this.variables != null)
                {
                    // validate variable name and length, value is assumed to be a valid UTF-8 textual value
                    foreach (Variable v in this.variables)
                    {
                        // Variable names are checked in this order: present, no longer than
                        // CELL_VARIABLE_NAME_MAX_LENGTH, unchanged by
                        // Utilities.AlphaNumericFilter, and unique in the list. Variable values
                        // are not inspected.
                        if (string.IsNullOrEmpty(v.name))
                        {
                            this.lastError = "Variable name is missing or empty.";
                            return true;
                        }

                        if (v.name.Length > CELL_VARIABLE_NAME_MAX_LENGTH)
                        {
                            // The name is passed through JavaScriptEncode before it goes into the
                            // message, so a name containing quotes or markup is echoed back in
                            // encoded form.
                            this.lastError =
                                String.Format("Variable name '{0}' is too long. A maximum of {1} characters are allowed.",
                                    Microsoft.Security.Application.Encoder.JavaScriptEncode(v.name),
                                    CELL_VARIABLE_NAME_MAX_LENGTH);
                            return true;
                        }

                        if (!v.name.Equals(Utilities.AlphaNumericFilter(v.name)))
                        {
                            this.lastError =
                                String.Format("Variable name '{0}' contains one or more invalid characters. " +
                                              "Expecting letters and numbers only and no spaces.",
                                    Microsoft.Security.Application.Encoder.JavaScriptEncode(v.name),
                                    CELL_VARIABLE_NAME_MAX_LENGTH);
                            return true;
                        }

                        // FindAll counts every entry with the same name, the current one included,
                        // so a count above 1 means a repeat; for names a, b, a the first a finds
                        // two matches and is rejected. string.Equals is case-sensitive, so "Name"
                        // and "name" count as different. This rule keeps Dictionary.Add in
                        // VariablesAsJSON from throwing.
                        if (this.variables.FindAll(other => v.name.Equals(other.name)).Count > 1)
                        {
                            this.lastError =
                                String.Format("Variable name '{0}' is given more than once.",
                                    Microsoft.Security.Application.Encoder.JavaScriptEncode(v.name));
                            return true;
                        }
                    }
                }

                return false;
            }

            /// <summary>
            /// Returns the message set by the last failing IsNotValid call or by a failed
            /// VariablesAsJSON; after a passing validation it still holds whatever was stored
            /// before.
            /// </summary>
            public string ValidityError()
            {
                return this.lastError;
            }

            /// <summary>
            /// Parses account afresh on every call; null, empty or unparsable text yields false, so
            /// this never throws.
            /// </summary>
            public bool IsAccount()
            {
                bool toBool = false;
                bool.TryParse(this.account, out toBool);
                return toBool;
            }

            /// <summary>
            /// True only when account parses true and marketing does not; with both flags true it
            /// returns false.
            /// </summary>
            public bool IsAccountOnly()
            {
                return IsAccount() && !IsMarketing();
            }

            public bool IsMarketing()
            {
                bool toBool = false;
                bool.TryParse(this.marketing, out toBool);
                return toBool;
            }

            /// <summary>
            /// True only when marketing parses true and account does not, the mirror of
            /// IsAccountOnly.
            /// </summary>
            public bool IsMarketingOnly()
            {
                return IsMarketing() && !IsAccount();
            }

            /// <summary>
            /// Reads consent with bool.TryParse like the other flags, so a request that omitted
            /// consent reports false.
            /// </summary>
            public bool DidClientObtainConsent()
            {
                bool toBool = false;
                bool.TryParse(this.consent, out toBool);
                return toBool;
            }

            // serialize the variables into a JSON string for storage in DB
            public string VariablesAsJSON()
            {
                // Returns null when no variables were sent; an empty list is not null and produces
                // a JSON array with no entries.
                if (this.variables == null)
                {
                    return null;
                }

                // Variables are collected into a dictionary keyed by name, which
                // DataContractJsonSerializer writes as an array of Key/Value objects; a single
                // variable a with value 1 becomes [{"Key":"a","Value":"1"}].
                Dictionary<string, string> jsonDict = new Dictionary<string, string>();
                foreach (Variable v in this.variables)
                {
                    // Dictionary.Add throws on a repeated variable name; IsNotValid rejects repeats.
                    jsonDict.Add(v.name, v.value);
                }

                if (jsonDict == null)
                {
                    return null;
                }

                string json = null;

                DataContractJsonSerializer js = new DataContractJsonSerializer(typeof(Dictionary<string, string>));
                using (MemoryStream ms = new MemoryStream())
                {
                    try
                    {
                        // WriteObject writes UTF-8 by default, so the buffered bytes are decoded
                        // with Encoding.UTF8 to get the string.
                        js.WriteObject(ms, jsonDict);
                        ms.Flush();
                        json = Encoding.UTF8.GetString(ms.ToArray());
                    }
                    catch (Exception e)
                    {
                        // On failure the exception message and stack trace go into lastError and
                        // null is returned, so a null result means either no variables or a
                        // serializer error; ValidityError tells the two apart.
                        this.lastError = string.Format("Problem serializing variables: {0}: {1}", e.Message,
                            e.StackTrace);
                        json = null;
                    }
                }

                return json;
            }
        }

        /// <summary>
        /// Response carrying only error text. DataMember names drive DataContract serialization and
        /// XmlElement names drive XmlSerializer, so both must change together to keep the wire
        /// names in step. DataContract deserialization does not run field initializers, so a
        /// deserialized instance whose payload lacks error holds null rather than an empty string.
        /// </summary>
        [DataContract(Name = "verificationResponse", Namespace = "https://api.messaging.example/sms/")]
        public class VerificationResponse
        {
            // when we wrap the message in SOAP, we can embed custom error T-SQL parsing
            [XmlElement(ElementName = "error")]
            [DataMember(Name = "error")]
            public string error = string.Empty;
        }

        [DataContract(Name = "verifiedResponse", Namespace = "https://api.messaging.example/sms/")]
        public class VerifiedResponse
        {
            /// <summary>
            /// Defaults confirmed and verified to the text "false": Boolean.FalseString is "False",
            /// and ToLower turns it into the lowercase form. The label starts empty.
            /// </summary>
            public VerifiedResponse()
            {
                this.label = string.Empty;
                this.confirmed = Boolean.FalseString.ToLower();
                this.verified = Boolean.FalseString.ToLower();
            }

            [XmlElement(ElementName = "confirmed")]
            [DataMember(Name = "confirmed")]
            public string confirmed;

            [XmlElement(ElementName = "verified")]
            [DataMember(Name = "verified")]
            public string verified;

            [XmlElement(ElementName = "label")]
            [DataMember(Name = "label")]
            public string label;

            // when we wrap the message in SOAP, we can embed custom error T-SQL parsing
            [XmlElement(ElementName = "error")]
            [DataMember(Name = "error")]
            public string error = string.Empty;
        }

        /// <summary>
        /// Unlike the response types this also has XmlRoot, so XmlSerializer can read it as a
        /// top-level sendRequest element in this namespace.
        /// </summary>
        [DataContract(Name = "sendRequest", Namespace = "https://api.messaging.example/sms/")]
        [XmlRoot("sendRequest", Namespace = "https://api.messaging.example/sms/")]
        public class SendRequest
        {
            [XmlElement(ElementName = "message")]
            [DataMember(Name = "message")]
            public string contents;

            [XmlElement(ElementName = "sender")]
            [DataMember(Name = "sender")]
            public string sender; // NULL DID or alphanumeric identity

            [XmlElement(ElementName = "marketing")]
            [DataMember(Name = "marketing")]
            public string marketing; // Boolean

            [XmlElement(ElementName = "comment")]
            [DataMember(Name = "comment")]
            public string comment; // Boolean

            [XmlElement(ElementName = "reminder")]
            [DataMember(Name = "reminder")]
            public string reminder; // Boolean

            /// <summary>
            /// reminder_id travels as text; IsNotValid requires it to parse as an unsigned 64-bit
            /// number when present.
            /// </summary>
            [XmlElement(ElementName = "reminder_id")]
            [DataMember(Name = "reminder_id")]
            public string reminderId;

            [XmlElement(ElementName = "did")]
            [DataMember(Name = "did")]
            public string did; // recorded as DID

            /// <summary>
            /// Set by IsNotValid on its first failed check and read back through ValidityError;
            /// stays null until a check fails.
            /// </summary>
            private string lastError;

            /// <summary>
            /// Checks, in order: message text present and at most 512 characters, sender present,
            /// DID length when given, then the marketing, comment and reminder flags and the
            /// reminder id when given. The first failure sets lastError and returns true.
            /// </summary>
            public bool IsNotValid()
            {
                if (string.IsNullOrEmpty(this.contents))
                {
                    this.lastError = "Message contents are missing or empty.";
                    return true;
                }

                if (this.contents.Length < 1)
                {
                    this.lastError =
                        String.Format("Message is too short, a minimum of {0} characters are required.",
                            1);
                    return true;
                }

                // Length is counted in UTF-16 units via string.Length, so 512 letters pass and 513
                // fail, and a character outside the Basic Multilingual Plane, such as many emoji,
                // counts as two.
                if (this.contents.Length > 512)
                {
                    this.lastError =
                        String.Format("Message is too long, a maximum of {0} characters are allowed.", 512);
                    return true;
                }

                // Sender is required, but its content is not checked beyond being non-empty.
                if (string.IsNullOrEmpty(this.sender))
                {
                    this.lastError = "Sender identity is missing or empty.";
                    return true;
                }

                // Same DID rule as VerificationRequest: optional, but when present the filtered
                // length must be in ALLOWED_DID_DIGIT_LENGTHS.
                if (!string.IsNullOrEmpty(this.did) && !ALLOWED_DID_DIGIT_LENGTHS.Contains(Utilities.IntegerFilter(this.did).Length))
                {
                    var allowLens =
                        string.Join(",",
                            new List<int>(ALLOWED_DID_DIGIT_LENGTHS).ConvertAll(i => i.ToString()).ToArray());
                    this.lastError = String.Format("DID is invalid, expected ({0}) digits.", allowLens);
                    return true;
                }

                bool testMarketing = false;
                if (!string.IsNullOrEmpty(this.marketing) && bool.TryParse(this.marketing, out testMarketing) == false)
                {
                    this.lastError = "Marketing value is invalid, please check your submission.";
                    return true;
                }

                bool testComment = false;
                if (!string.IsNullOrEmpty(this.comment) && bool.TryParse(this.comment, out testComment) == false)
                {
                    this.lastError = "Comment value is invalid, please check your submission.";
                    return true;
                }

                bool testReminder = false;
                if (!string.IsNullOrEmpty(this.reminder) && bool.TryParse(this.reminder, out testReminder) == false)
                {
                    this.lastError = "Reminder value is invalid, please check your submission.";
                    return true;
                }

                // ulong.TryParse with default settings accepts surrounding spaces and a leading
                // plus sign but rejects negatives, decimals and anything above
                // 18446744073709551615, so "-1" and "1.5" both fail.
                ulong testRemINum = 0;
                if (!string.IsNullOrEmpty(this.reminderId) && ulong.TryParse(this.reminderId, out testRemINum) == false)
                {
                    this.lastError = "Reminder identity value is invalid, please check your submission.";
                    return true;
                }
                return false;
            }

            public bool IsMarketing()
            {
                bool toBool = false;
                bool.TryParse(this.marketing, out toBool);
                return toBool;
            }

            public bool IsComment()
            {
                bool toBool = false;
                bool.TryParse(this.comment, out toBool);
                return toBool;
            }

            public bool IsReminder()
            {
                bool toBool = false;
                bool.TryParse(this.reminder, out toBool);
                return toBool;
            }

            /// <summary>
            /// A null, empty or unparsable comment flag counts as dispatchable; only a comment flag
            /// that parses true makes this false, the opposite of IsComment.
            /// </summary>
            public bool Dispatchable()  // check if not a comment
            {
                bool toBool = false;
                bool.TryParse(this.comment, out toBool);
                return !toBool;
            }

            public string ValidityError()
            {
                return this.lastError;
            }
        }

        /// <summary>
        /// Response to a send; like the other single-field responses it carries only error text,
        /// which starts empty.
        /// </summary>
        [DataContract(Name = "sendResponse", Namespace = "https://api.messaging.example/sms/")]
        public class SendResponse
        {
            // when we wrap the message in SOAP, we can embed custom error T-SQL parsing
            [XmlElement(ElementName = "error")]
            [DataMember(Name = "error")]
            public string error = string.Empty;
        }

        /// <summary>
        /// Inbound message model; unlike SendRequest, the DID is required here.
        /// </summary>
        [DataContract(Name = "receivedRequest", Namespace = "https://api.messaging.example/sms/")]
        [XmlRoot("receivedRequest", Namespace = "https://api.messaging.example/sms/")]
        public class ReceivedRequest
        {
            [XmlElement(ElementName = "message")]
            [DataMember(Name = "message")]
            public string contents;

            [XmlElement(ElementName = "did")]
            [DataMember(Name = "did")]
            public string did;

            private string lastError;

            /// <summary>
            /// Length checks use the trimmed text while contents itself is left as sent. A message
            /// of only spaces passes the null-or-empty test but trims to 0 and fails as too short,
            /// and 510 letters followed by 10 spaces pass because only 510 remain after trimming.
            /// </summary>
            public bool IsNotValid()
            {
                if (string.IsNullOrEmpty(this.contents))
                {
                    this.lastError = "No message contents found.";
                    return true;
                }

                if (this.contents.Trim().Length < 1)
                {
                    this.lastError =
                        String.Format("Message is too short, a minimum of {0} character is required.", 1);
                    return true;
                }

                if (this.contents.Trim().Length > 512)
                {
                    this.lastError =
                        String.Format("Message is too long, a maximum of {0} characters are allowed.", 512);
                    return true;
                }

                if (string.IsNullOrEmpty(this.did))
                {
                    this.lastError = "No did found.";
                    return true;
                }

                // The DID check is unconditional here because an empty DID was rejected just
                // above; the filtered length must be one of ALLOWED_DID_DIGIT_LENGTHS.
                if (!ALLOWED_DID_DIGIT_LENGTHS.Contains(Utilities.IntegerFilter(this.did).Length))
                {
                    var allowLens =
                        string.Join(",",
                            new List<int>(ALLOWED_DID_DIGIT_LENGTHS).ConvertAll(i => i.ToString()).ToArray());
                    this.lastError = String.Format("DID is invalid, expected ({0}) digits.", allowLens);
                    return true;
                }

                return false;
            }

            public string ValidityError()
            {
                return this.lastError;
            }

        }

        [DataContract(Name = "receivedResponse", Namespace = "https://api.messaging.example/sms/")]
        public class ReceivedResponse
        {
            // when we wrap the message in SOAP, we can embed custom error T-SQL parsing
            [XmlElement(ElementName = "error")]
            [DataMember(Name = "error")]
            public string error = string.Empty;
        }

        [DataContract(Name = "stopRequest", Namespace = "https://api.messaging.example/sms/")]
        [XmlRoot("stopRequest", Namespace = "https://api.messaging.example/sms/")]
        public class StopRequest
        {
            [XmlElement(ElementName = "marketing")]
            [DataMember(Name = "marketing")]
            public string marketing; // Boolean

            [XmlElement(ElementName = "account")]
            [DataMember(Name = "account")]
            public string account; // Boolean

            private string lastError;

            /// <summary>
            /// Only the format of the two flags is checked; a request with neither flag, or with
            /// both set to false, is still valid, and the values are read through IsMarketing and
            /// IsAccount.
            /// </summary>
            public bool IsNotValid()
            {
                bool testMarketing = false;
                if (!string.IsNullOrEmpty(this.marketing) && bool.TryParse(this.marketing, out testMarketing) == false)
                {
                    this.lastError = "Marketing value is invalid, please check your submission.";
                    return true;
                }

                bool testAccount = false;
                if (!string.IsNullOrEmpty(this.account) && bool.TryParse(this.account, out testAccount) == false)
                {
                    this.lastError = "Account value is invalid, please check your submission.";
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Parses marketing on each call; an absent or malformed flag reads as false.
            /// </summary>
            public bool IsMarketing()
            {
                bool toBool = false;
                bool.TryParse(this.marketing, out toBool);
                return toBool;
            }

            public bool IsAccount()
            {
                bool toBool = false;
                bool.TryParse(this.account, out toBool);
                return toBool;
            }

            public string ValidityError()
            {
                return this.lastError;
            }
        }

        [DataContract(Name = "stopResponse", Namespace = "https://api.messaging.example/sms/")]
        public class StopResponse
        {
            // when we wrap the message in SOAP, we can embed custom error T-SQL parsing
            [XmlElement(ElementName = "error")]
            [DataMember(Name = "error")]
            public string error = string.Empty;
        }

        [DataContract(Name = "historyResponse", Namespace = "https://api.messaging.example/sms/")]
        public class HistoryResponse
        {
            /// <summary>
            /// The list is created here so a newly built response serializes an empty messages list
            /// instead of null.
            /// </summary>
            public HistoryResponse()
            {
                this.messages = new List<SMSMessage>();
            }

            [XmlElement(ElementName = "messages")]
            [DataMember(Name = "messages")]
            public List<SMSMessage> messages;

            // when we wrap the message in SOAP, we can embed custom error T-SQL parsing
            [XmlElement(ElementName = "error")]
            [DataMember(Name = "error")]
            public string error = string.Empty;
        }

        [DataContract(Name = "uiResponse", Namespace = "https://api.messaging.example/sms/")]
        public class UiResponse
        {
            /// <summary>
            /// All three lists start empty so a newly built response serializes empty arrays rather
            /// than nulls.
            /// </summary>
            public UiResponse()
            {
                this.sessions = new List<UiSession>();
                this.recents = new List<UiRecent>();
                this.awaits = new List<UiAwait>();
            }

            [XmlElement(ElementName = "sessions")]
            [DataMember(Name = "sessions")]
            public List<UiSession> sessions; // quick launch of open convers

            [XmlElement(ElementName = "recents")]
            [DataMember(Name = "recents")]
            public List<UiRecent> recents; // recently visited convers

            [XmlElement(ElementName = "awaits")]
            [DataMember(Name = "awaits")]
            public List<UiAwait> awaits; // recent or ancient convers awaiting reply (stars up top)

            // when we wrap the message in SOAP, we can embed custom error T-SQL parsing
            [XmlElement(ElementName = "error")]
            [DataMember(Name = "error")]
            public string error = string.Empty;
        }

        /// <summary>
        /// Every field travels as text; IsNotValid checks the numeric, boolean and date fields by
        /// format only and leaves agent unchecked.
        /// </summary>
        [DataContract(Name = "uiModifyRequest", Namespace = "https://api.messaging.example/sms/")]
        [XmlRoot("uiModifyRequest", Namespace = "https://api.messaging.example/sms/")]
        public class UiModifyRequest
        {
            [XmlElement(ElementName = "x")]
            [DataMember(Name = "x")]
            public string x;

            [XmlElement(ElementName = "y")]
            [DataMember(Name = "y")]
            public string y;

            [XmlElement(ElementName = "w")]
            [DataMember(Name = "w")]
            public string w;

            [XmlElement(ElementName = "h")]
            [DataMember(Name = "h")]
            public string h;

            [XmlElement(ElementName = "rank")]
            [DataMember(Name = "rank")]
            public string rank;

            [XmlElement(ElementName = "visible")]
            [DataMember(Name = "visible")]
            public string visible;

            [XmlElement(ElementName = "updated")]
            [DataMember(Name = "updated")]
            public string updated;

            [XmlElement(ElementName = "window")]
            [DataMember(Name = "window")]
            public string window;

            [XmlElement(ElementName = "agent")]
            [DataMember(Name = "agent")]
            public string agent;

            private string lastError;

            /// <summary>
            /// Each field is optional. When present, x, y, w, h and rank must parse as ushort, so
            /// values 0 to 65535 pass while "-1" or "70000" fail with the out-of-range message. The
            /// parsed values land in shared scratch variables that are overwritten by each check.
            /// </summary>
            public bool IsNotValid()
            {
                ushort intTest = 0;
                bool booTest = false;
                DateTime dtTest = DateTime.MinValue;
                
                // optional, but if provided, must be valid (according to limits) positive integers
                if (!string.IsNullOrEmpty(this.x) && !ushort.TryParse(this.x, out intTest))
                {
                    this.lastError = "X Position is invalid or out of range.";
                    return true;
                }

                if (!string.IsNullOrEmpty(this.y) && !ushort.TryParse(this.y, out intTest))
                {
                    this.lastError = "Y Position is invalid or out of range.";
                    return true;
                }

                if (!string.IsNullOrEmpty(this.w) && !ushort.TryParse(this.w, out intTest))
                {
                    this.lastError = "Width is invalid or out of range.";
                    return true;
                }

                if (!string.IsNullOrEmpty(this.h) && !ushort.TryParse(this.h, out intTest))
                {
                    this.lastError = "Height is invalid or out of range.";
                    return true;
                }

                if (!string.IsNullOrEmpty(this.rank) && !ushort.TryParse(this.rank, out intTest))
                {
                    this.lastError = "Rank is invalid or out of range.";
                    return true;
                }

                if (!string.IsNullOrEmpty(this.visible) && !bool.TryParse(this.visible, out booTest))
                {
                    this.lastError = "Visibility setting is invalid.";
                    return true;
                }

                // updated and window use DateTime.TryParse with the current culture, so the
                // accepted date formats follow the server's culture settings.
                if (!string.IsNullOrEmpty(this.updated) && !DateTime.TryParse(this.updated, out dtTest))
                {
                    this.lastError = "Updated date and time is invalid.";
                    return true;
                }

                if (!string.IsNullOrEmpty(this.window) && !DateTime.TryParse(this.window, out dtTest))
                {
                    this.lastError = "Window date and time is invalid.";
                    return true;
                }

                return false;
            }

            public string ValidityError()
            {
                return this.lastError;
            }
        }

        [DataContract(Name = "uiModifyResponse", Namespace = "https://api.messaging.example/sms/")]
        public class UiModifyResponse
        {
            // when we wrap the message in SOAP, we can embed custom error T-SQL parsing
            [XmlElement(ElementName = "error")]
            [DataMember(Name = "error")]
            public string error = string.Empty;
        }

        [DataContract(Name = "uiDiscardResponse", Namespace = "https://api.messaging.example/sms/")]
        public class UiDiscardResponse
        {
            // when we wrap the message in SOAP, we can embed custom error T-SQL parsing
            [XmlElement(ElementName = "error")]
            [DataMember(Name = "error")]
            public string error = string.Empty;
        }

        [DataContract(Name = "cellsResponse", Namespace = "https://api.messaging.example/sms/")]
        public class CellsResponse
        {
            public CellsResponse()
            {
                // Starts with an empty matches list so a response with no matches serializes an
                // empty array.
                this.matches = new List<InquiryCell>();
            }

            [XmlElement(ElementName = "matches")]
            [DataMember(Name = "matches")]
            public List<InquiryCell> matches;

            // when we wrap the message in SOAP, we can embed custom error T-SQL parsing
            [XmlElement(ElementName = "error")]
            [DataMember(Name = "error")]
            public string error = string.Empty;
        }

        [DataContract(Name = "cellResponse", Namespace = "https://api.messaging.example/sms/")]
        public partial class CellResponse
        {
            /// <summary>
            /// Starts with an empty variables list; employees and tags stay null until assigned.
            /// </summary>
            public CellResponse()
            {
                this.variables = new List<Variable>();
            }

            [XmlElement(ElementName = "label")]
            [DataMember(Name = "label")]
            public string label = string.Empty;

            [XmlElement(ElementName = "language")]
            [DataMember(Name = "language")]
            public string language = string.Empty;

            [XmlElement(ElementName = "account_number")]
            [DataMember(Name = "account_number")]
            public string account_number = string.Empty;

            [XmlElement(ElementName = "dob")]
            [DataMember(Name = "dob")]
            public string dob = string.Empty;

            [XmlElement(ElementName = "employees")]
            [DataMember(Name = "employees")]
            public string[] employees;

            [XmlElement(ElementName = "tags")]
            [DataMember(Name = "tags")]
            public string[] tags;

            [XmlElement(ElementName = "variables")]
            [DataMember(Name = "variables")]
            public List<Variable> variables;

            [XmlElement(ElementName = "accepts_market")]
            [DataMember(Name = "accepts_market")]
            public string is_marketed = string.Empty;  // this cell has marketing notifications enabled/opted-in

            [XmlElement(ElementName = "pending_market_opt_in")]
            [DataMember(Name = "pending_market_opt_in")]
            public string pending_market_verify = string.Empty;  // this cell has marketing notifications enabled/opted-in with verification

            [XmlElement(ElementName = "accepted_market")]
            [DataMember(Name = "accepted_market")]
            public string accepted_market = string.Empty; // at what Unix timestamp did they agree to getting marketed (if any)

            [XmlElement(ElementName = "marketed_when")]
            [DataMember(Name = "marketed_when")]
            public string marketed_when = string.Empty; // at what Unix timestamp were they marketed to most recently (if any)

            [XmlElement(ElementName = "recently_marketed")]
            [DataMember(Name = "recently_marketed")]
            public string recently_marketed = string.Empty; // at what Unix timestamp were they marketed to with already existing campaign (if any)

            [XmlElement(ElementName = "accepts_account")]
            [DataMember(Name = "accepts_account")]
            public string is_account = string.Empty;  // this cell has requested an account but has no text history yet

            [XmlElement(ElementName = "pending_account_opt_in")]
            [DataMember(Name = "pending_account_opt_in")]
            public string pending_account_verify = string.Empty;  // this cell has requested an account but has no text history yet with verification

            [XmlElement(ElementName = "accepted_account")]
            [DataMember(Name = "accepted_account")]
            public string accepted_account = string.Empty;  // when did they opt-in for an account (if any)

            [XmlElement(ElementName = "sent")]
            [DataMember(Name = "sent")]
            public string sent = string.Empty;  // when did we last send a message to this cell if ever

            [XmlElement(ElementName = "received")]
            [DataMember(Name = "received")]
            public string received = string.Empty;  // when did we last receive  a message from this cell if ever

            [XmlElement(ElementName = "awaiting")]
            [DataMember(Name = "awaiting")]
            public string awaiting = string.Empty; // when did we receive a response to a question and because no response was formed user has marked cleared?

            [XmlElement(ElementName = "stopped")]
            [DataMember(Name = "stopped")]
            public string stopped = string.Empty; // when did this cell request a stop?

            [XmlElement(ElementName = "carrier")]
            [DataMember(Name = "carrier")]
            public string carrier = string.Empty; // optional, SMS carrier maintained cell number

            [XmlElement(ElementName = "ivr")]
            [DataMember(Name = "ivr")]
            public string ivr = string.Empty; // from IVR number (hard for agents to dial for storage)

            [XmlElement(ElementName = "web")]
            [DataMember(Name = "web")]
            public string web = string.Empty; // at what Unix timestamp did this client get marketed on a web site?

            [XmlElement(ElementName = "account_on_file")]
            [DataMember(Name = "account_on_file")]
            public string account = string.Empty; // boolean here!

            // when we wrap the message in SOAP, we can embed custom error T-SQL parsing
            [XmlElement(ElementName = "error")]
            [DataMember(Name = "error")]
            public string error = string.Empty;

            /// <summary>
            /// Unlike the request models, failures are written into the public error field that
            /// travels with the response. Only presence is tested, in the order label, language,
            /// marketing flag, pending marketing opt-in, account flag, pending account opt-in,
            /// awaiting and stopped. Because these fields start as empty strings, a new
            /// CellResponse fails on the label first. The format of these values and all other
            /// fields are not checked.
            /// </summary>
            public bool IsNotValid()
            {
                if (string.IsNullOrEmpty(this.label))
                {
                    this.error = "Cell phone label is missing.";
                    return true;
                }

                if (string.IsNullOrEmpty(this.language))
                {
                    this.error = "Cell owner preferred language is missing.";
                    return true;
                }


                if (string.IsNullOrEmpty(this.is_marketed))
                {
                    this.error = "Is marketed? value is missing.";
                    return true;
                }

                if (string.IsNullOrEmpty(this.pending_market_verify))
                {
                    this.error = "Pending market opt-in is missing.";
                    return true;
                }

                if (string.IsNullOrEmpty(this.is_account))
                {
                    this.error = "Is account? value is missing.";
                    return true;
                }

                if (string.IsNullOrEmpty(this.pending_account_verify))
                {
                    this.error = "Pending account opt-in is missing.";
                    return true;
                }

                if (string.IsNullOrEmpty(this.awaiting))
                {
                    this.error = "Cleared? value is missing.";
                    return true;
                }

                if (string.IsNullOrEmpty(this.stopped))
                {
                    this.error = "Stopped? value is missing.";
                    return true;
                }

                return false;
            }
        }

        #endregion
    }
}
