/*
 * Defines the request and response shapes of the messaging API, and the mappers that turn
 * IDataReader rows into serializable records. Request types validate themselves through
 * IsNotValid, which stops at the first failed rule and stores its message for ValidityError, so
 * ValidityError has meaning only after IsNotValid has returned true. Most record types fill their
 * string fields in the constructor from named columns. They turn booleans into "true"/"false",
 * numbers into plain digits and times into the sortable s pattern, shifted by an hour offset.
 * Where a record catches a failing column read, the fields its IsValid checks end up empty, so
 * callers should test IsValid before using the record.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Xml.Serialization;
using System.Runtime.Serialization;

namespace Zalneza.TextmaxxPro.Api
{
    public partial class MessageApi : Zalneza.TextmaxxPro.Api.IMessageApi, IDisposable
    {
        #region DataMembers

        public partial class PayRequest
        {
            /// <summary>
            /// Only token and amount carry XML and data-contract names; the four plain fields below
            /// have none here, yet IsNotValid requires every one of them to be set.
            /// </summary>
            [XmlElement(ElementName = "token")]
            [DataMember(Name = "token")]
            public string token = null;

            /// <summary>
            /// Kept as text on purpose of validation: amountToPay and IsNotValid each parse it on
            /// demand rather than storing a number.
            /// </summary>
            [XmlElement(ElementName = "amount")]
            [DataMember(Name = "amount")]
            public string amount = null;
            public string accountId = null;
            public string type = null;
            public string lastFour = null;
            public string payCode = null;

            /// <summary>
            /// Parses amount with decimal.TryParse under the current culture; TryParse writes 0 on
            /// failure, so a null, empty or malformed amount reads as 0 here, and only IsNotValid
            /// tells a real zero from bad input.
            /// </summary>
            public decimal amountToPay

            {
                get
                {
                    decimal amount = 0.00M;
                    decimal.TryParse(this.amount, out amount);
                    return amount;
                }
            }

            /// <summary>
            /// Holds the message of the most recent failed check; IsNotValid never resets it, so
            /// after a failing call followed by a passing one ValidityError still returns the
            /// earlier text.
            /// </summary>
            string lastError = null;

            /// <summary>
            /// Returns true when the request cannot be used, checking token, accountId, amount,
            /// type, lastFour and payCode in that order and stopping at the first failure, so one
            /// call records at most one message.
            /// </summary>
            public bool IsNotValid()
            {
                if (string.IsNullOrEmpty(this.token))
                {
                    this.lastError = "Account token is missing or invalid. Please check your submission.";
                    return true;
                }

                // accountId must parse as an unsigned 64-bit integer; for ulong the <= 0 test
                // rejects only 0, so "0", "-1", "abc" and null all fail here.
                ulong id = 0L;
                if (!ulong.TryParse(this.accountId, out id) || id <= 0)
                {
                    this.lastError = "Account identity could not be determined. Please ensure the supplied account token is valid.";
                    return true;
                }

                // Amount must parse and be strictly positive: "12.50" passes while "0" and "-3"
                // fail. Parsing follows the current culture and allows thousands separators, so
                // "12,50" reads as 1250 where the comma is the group separator.
                decimal amount = 0.00M;
                if (!decimal.TryParse(this.amount, out amount) || amount <= 0.00M)
                {
                    this.lastError = "Amount is missing, invalid or less than or equal to zero. Please check your submission.";
                    return true;
                }

                if (string.IsNullOrEmpty(this.type))
                {
                    this.lastError = "Account type could not be determined. Please ensure the supplied account token is valid.";
                    return true;
                }

                // Reuses id; lastFour must parse to a positive whole number, so "0042" passes as
                // 42 while "0000" parses to 0 and is rejected.
                id = 0L;
                if (!ulong.TryParse(this.lastFour, out id) || id <= 0)
                {
                    this.lastError = "Account number could not be determined. Please ensure the supplied account token is valid.";
                    return true;
                }

                if (string.IsNullOrEmpty(this.payCode))
                {
                    this.lastError = "Pay code could not be generated. Please ensure the supplied account token is valid.";
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Returns the message stored by the last failing IsNotValid call, or null if no call
            /// has failed yet.
            /// </summary>
            public string ValidityError()
            {
                return this.lastError;
            }
        }

        /// <summary>
        /// The identity field goes out on the wire under the name id; both fields start as empty
        /// strings, not null.
        /// </summary>
        [DataContract(Name = "payResponse",
            Namespace = "https://api.textgateway.example/sms/")]
        public class PayResponse
        {
            [XmlElement(ElementName = "id")]
            [DataMember(Name = "id")]
            public string identity = string.Empty;

            [XmlElement(ElementName = "error")]
            [DataMember(Name = "error")]
            public string error = string.Empty;
        }

        /// <summary>
        /// All three fields start as empty strings, so an unset field serializes as an empty
        /// element rather than being left out or marked null.
        /// </summary>
        [DataContract(Name = "prefResponse",
            Namespace = "https://api.textgateway.example/sms/")]
        public class PreferenceResponse
        {
            [XmlElement(ElementName = "error")]
            [DataMember(Name = "error")]
            public string error = string.Empty;

            [XmlElement(ElementName = "value")]
            [DataMember(Name = "value")]
            public string value = string.Empty;

            [XmlElement(ElementName = "modified")]
            [DataMember(Name = "modified")]
            public string modified = string.Empty;
        }

        /// <summary>
        /// XmlRoot lets a request body be read with prefModifyRequest as its top-level element;
        /// value starts null, so a body without that element fails IsNotValid.
        /// </summary>
        [XmlRoot("prefModifyRequest", Namespace = "https://api.textgateway.example/sms/")]
        [DataContract(Name = "prefModifyRequest",
            Namespace = "https://api.textgateway.example/sms/")]
        public class PreferenceModifyRequest
        {
            [XmlElement(ElementName = "value")]
            [DataMember(Name = "value")]
            public string value = null;
            /// <summary>
            /// Measured with string.Length, which counts UTF-16 code units, so a character outside
            /// the basic plane counts as two toward the limit.
            /// </summary>
            const int VALUE_MAX_LENGTH = 512;

            /// <summary>
            /// The empty check runs first, so a null value never reaches Length; a 513-character
            /// value fails with the limit of 512 quoted in the message.
            /// </summary>
            public bool IsNotValid()
            {
                if (string.IsNullOrEmpty(this.value))
                {
                    lastError = "Preference value is missing.";
                    return true;
                }

                if (this.value.Length > VALUE_MAX_LENGTH)
                {
                    lastError = string.Format("Preference value exceeds the maximum allowed length ({0}).",
                        VALUE_MAX_LENGTH);
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Set only by IsNotValid and never cleared, like the field of the same name in
            /// PayRequest.
            /// </summary>
            string lastError = null;

            public string ValidityError()
            {
                return this.lastError;
            }
        }

        /// <summary>
        /// Carries only an error text, empty when the change succeeded or no error was set.
        /// </summary>
        [DataContract(Name = "prefModifyResponse",
            Namespace = "https://api.textgateway.example/sms/")]
        public class PreferenceModifyResponse
        {
            [XmlElement(ElementName = "error")]
            [DataMember(Name = "error")]
            public string error = string.Empty;
        }

        /// <summary>
        /// Shape matches PreferenceModifyResponse but uses its own contract name,
        /// prefDiscardResponse.
        /// </summary>
        [DataContract(Name = "prefDiscardResponse",
            Namespace = "https://api.textgateway.example/sms/")]
        public class PreferenceDiscardResponse
        {
            [XmlElement(ElementName = "error")]
            [DataMember(Name = "error")]
            public string error = string.Empty;
        }

        [Serializable]
        [DataContract(Name = "sms",
            Namespace = "https://api.textgateway.example/sms/")]
        public class SMSMessage
        {
            /// <summary>
            /// The only constructor builds the message from the reader's current row; the caller
            /// positions the reader and keeps ownership of it.
            /// </summary>
            public SMSMessage(IDataReader aReader,
            int timeZoneOffset)
            {
                assembleMessage(aReader,
                    timeZoneOffset);
            }

            /// <summary>
            /// Checks five fields only; utc and the single-letter flags are never checked. sent is
            /// empty whenever the sent column failed to parse, so such rows are rejected.
            /// </summary>
            public bool IsValid()
            {
                if (string.IsNullOrEmpty(id))
                {
                    return false;
                }
                
                if (string.IsNullOrEmpty(sent))
                {
                    return false;
                }
                
                if (string.IsNullOrEmpty(direction))
                {
                    return false;
                }
                
                if (string.IsNullOrEmpty(sender))
                {
                    return false;
                }
                
                if (string.IsNullOrEmpty(body))
                {
                    return false;
                }

                return true;
            }

            [XmlElement(ElementName = "id")]
            [DataMember(Name = "id")]
            public string id;

            [XmlElement(ElementName = "sent")]
            [DataMember(Name = "sent")]
            public string sent;

            [XmlElement(ElementName = "utc")]
            [DataMember(Name = "utc")]
            public string utc;

            [XmlElement(ElementName = "direction")]
            [DataMember(Name = "direction")]
            public string direction;

            [XmlElement(ElementName = "sender")]
            [DataMember(Name = "sender")]
            public string sender;

            [XmlElement(ElementName = "message")]
            [DataMember(Name = "message")]
            public string body;

            /// <summary>
            /// m, v, k, c, r and p each hold the lowercase text "true" or "false" that
            /// assembleMessage derives from the marketing, verification, keyword, comment, reminder
            /// and pay columns.
            /// </summary>
            [XmlElement(ElementName = "m")]
            [DataMember(Name = "m")]
            public string marketing;

            [XmlElement(ElementName = "v")]
            [DataMember(Name = "v")]
            public string verify;

            [XmlElement(ElementName = "k")]
            [DataMember(Name = "k")]
            public string keyword;

            [XmlElement(ElementName = "c")]
            [DataMember(Name = "c")]
            public string comment;

            [XmlElement(ElementName = "r")]
            [DataMember(Name = "r")]
            public string reminder;

            [XmlElement(ElementName = "p")]
            [DataMember(Name = "p")]
            public string pay;

            private void assembleMessage(IDataReader aReader,
            int timeZoneOffset)
            {
                // A null reader or a row with no columns leaves every field null, so IsValid
                // returns false for the record.
                if (aReader == null ||
                    aReader.FieldCount <= 0)
                {
                    return;
                }

                try
                {
                    // dispatch_id is read first but stored only at the end of the try block, so a
                    // set id marks a row whose columns were all read without throwing.
                    string dispatchId = aReader["dispatch_id"].ToString();

                    DateTime sentTime = DateTime.MinValue;
                    // sent gets the stored time shifted by the offset, and utc gets it unchanged,
                    // both in the s pattern: a stored 14:30 with offset -5 gives sent 09:30 and
                    // utc 14:30. If parsing fails, both stay null.
                    if (DateTime.TryParse(aReader["sent"].ToString(),
                        out sentTime))
                    {
                        this.sent = string.Format("{0:s}",
                            sentTime.AddHours(timeZoneOffset));
                        this.utc = string.Format("{0:s}",
                            sentTime);
                    }

                    bool inbound = false;
                    // bool.TryParse accepts only the words true or false, in any letter case, so a
                    // numeric value such as 1, or DBNull, reads as false and the message is marked
                    // "out".
                    bool.TryParse(aReader["inbound"].ToString(),
                        out inbound);
                    this.direction = inbound ? "in" : "out";

                    this.sender = aReader["sender"].ToString();
                    this.body = aReader["message"].ToString();

                    // The same local is reused for each flag; TryParse writes false on failure, so
                    // a bad value yields "false" instead of keeping the previous flag's value.
                    inbound = false;
                    bool.TryParse(aReader["marketing"].ToString(),
                        out inbound);
                    this.marketing = inbound.ToString().ToLower();

                    inbound = false;
                    bool.TryParse(aReader["verification"].ToString(),
                        out inbound);
                    this.verify = inbound.ToString().ToLower();

                    inbound = false;
                    bool.TryParse(aReader["keyword"].ToString(),
                        out inbound);
                    this.keyword = inbound.ToString().ToLower();

                    inbound = false;
                    bool.TryParse(aReader["comment"].ToString(),
                        out inbound);
                    this.comment = inbound.ToString().ToLower();

                    inbound = false;
                    bool.TryParse(aReader["reminder"].ToString(),
                        out inbound);
                    this.reminder = inbound.ToString().ToLower();

                    inbound = false;
                    bool.TryParse(aReader["pay"].ToString(),
                        out inbound);
                    this.pay = inbound.ToString().ToLower();

                    this.id = dispatchId;
                }
                catch (Exception) {
                    // Clears the fields IsValid checks except id, which is still unset here
                    // because it is assigned only after every column has been read.
                    this.sent = null;
                    this.direction = null;
                    this.sender = null;
                    this.body = null;
                }
            }
        }

        /// <summary>
        /// Unlike the other row records it also has a parameterless constructor, which leaves every
        /// field null, and IsValid false, until a caller sets them directly.
        /// </summary>
        [Serializable]
        [DataContract(Name = "session",
            Namespace = "https://api.textgateway.example/sms/")]
        public class UiSession
        {
            public UiSession()
            {
            }

            public UiSession(IDataReader aReader,
            int timeZoneOffset)
            {
                assembleSession(aReader,
                    timeZoneOffset);
            }

            /// <summary>
            /// Only label and cell decide validity; the layout, time and flag fields may hold
            /// defaults and still pass.
            /// </summary>
            public bool IsValid()
            {
                if (string.IsNullOrEmpty(this.label))
                {
                    return false;
                }
                
                if (string.IsNullOrEmpty(this.cell))
                {
                    return false;
                }
                
                return true;
            }

            [XmlElement(ElementName = "label")]
            [DataMember(Name = "label")]
            public string label;

            [XmlElement(ElementName = "cell")]
            [DataMember(Name = "cell")]
            public string cell;

            [XmlElement(ElementName = "account_number")]
            [DataMember(Name = "account_number")]
            public string account_number;

            /// <summary>
            /// x, y, w, h and rank hold whole-number text; each is "0" when its column's value is
            /// empty, negative or not numeric.
            /// </summary>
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

            [XmlElement(ElementName = "message")]
            [DataMember(Name = "message")]
            public string message;

            [XmlElement(ElementName = "account")]
            [DataMember(Name = "account")]
            public string account;

            [XmlElement(ElementName = "marketed")]
            [DataMember(Name = "marketed")]
            public string marketed;

            private void assembleSession(IDataReader aReader,
            int timeZoneOffset)
            {
                if (aReader == null ||
                    aReader.FieldCount <= 0)
                {
                    return;
                }

                try
                {
                    this.label = aReader["label"].ToString();
                    this.cell = aReader["cell"].ToString();
                    // string.Format writes a null argument as an empty string, whereas calling
                    // ToString on null would throw; DBNull gives an empty string either way.
                    this.account_number = string.Format("{0}", aReader["account_number"]);

                    // position is reused for all five numbers; TryParse writes 0 on failure, so
                    // "-12" or "abc" becomes "0" instead of the previous coordinate.
                    uint position = 0;
                    uint.TryParse(aReader["x"].ToString(),
                        out position);
                    this.x = string.Format("{0:0}",
                        position);

                    uint.TryParse(aReader["y"].ToString(),
                        out position);
                    this.y = string.Format("{0:0}",
                        position);

                    uint.TryParse(aReader["w"].ToString(),
                        out position);
                    this.w = string.Format("{0:0}",
                        position);

                    uint.TryParse(aReader["h"].ToString(),
                        out position);
                    this.h = string.Format("{0:0}",
                        position);

                    uint.TryParse(aReader["rank"].ToString(),
                        out position);
                    this.rank = string.Format("{0:0}",
                        position);

                    bool visibility = false;
                    bool.TryParse(aReader["visible"].ToString(),
                        out visibility);
                    this.visible = visibility.ToString().ToLower();

                    DateTime stamp = DateTime.MinValue;
                    // updated defaults to the current UTC time plus the offset and is overwritten
                    // only when the column parses, so a null or malformed stamp shows as now
                    // rather than failing validation.
                    this.updated = string.Format("{0:s}",
                        DateTime.UtcNow.AddHours(timeZoneOffset));
                    if (DateTime.TryParse(aReader["updated"].ToString(),
                        out stamp))
                    {
                        this.updated = string.Format("{0:s}",
                            stamp.AddHours(timeZoneOffset));
                    }

                    // window follows the same rule, default first and overwrite on a good parse,
                    // reusing stamp from the updated step.
                    this.window = string.Format("{0:s}",
                        DateTime.UtcNow.AddHours(timeZoneOffset));
                    if (DateTime.TryParse(aReader["window"].ToString(),
                        out stamp))
                    {
                        this.window = string.Format("{0:s}",
                            stamp.AddHours(timeZoneOffset));
                    }

                    this.message = string.Format("{0}", aReader["message"]);

                    // Reuses visibility for is_account and is_marketed, so each non-parsing value
                    // resets to false and gives "false".
                    visibility = false;
                    bool.TryParse(aReader["is_account"].ToString(),
                        out visibility);
                    this.account = visibility.ToString().ToLower();

                    visibility = false;
                    bool.TryParse(aReader["is_marketed"].ToString(),
                        out visibility);
                    this.marketed = visibility.ToString().ToLower();
                }
                catch (Exception)
                {
                    // Clears only label and cell, which is enough to fail IsValid; fields read
                    // before the throw keep their values.
                    this.label = null;
                    this.cell = null;
                }
            }
        }

        [Serializable]
        [DataContract(Name = "template",
            Namespace = "https://api.textgateway.example/sms/")]
        public class MessageTemplate
        {
            /// <summary>
            /// tags is created before assembleTemplate runs because AddRange needs a list; a null
            /// reader therefore still leaves an empty list, not null.
            /// </summary>
            public MessageTemplate(IDataReader aReader)
            {
                tags = new List<string>();

                assembleTemplate(aReader);
            }

            /// <summary>
            /// id must be a positive uint: "17" passes, while "0", "-3", "abc", an empty id and
            /// null all fail. A null reader leaves id at its empty default, so such a template is
            /// rejected.
            /// </summary>
            public bool IsValid()
            {
                if (string.IsNullOrEmpty(id))
                {
                    return false;
                }

                uint assignmentCategoryId = 0;
                if (!uint.TryParse(id, out assignmentCategoryId))
                {
                    return false;
                }
                if (assignmentCategoryId <= 0)
                {
                    return false;
                }

                return true;
            }

            [XmlElement(ElementName = "id")]
            [DataMember(Name = "id")]
            public string id = string.Empty;

            [XmlElement(ElementName = "tags")]
            [DataMember(Name = "tags")]
            public List<string> tags;

            [XmlElement(ElementName = "label")]
            [DataMember(Name = "label")]
            public string label = string.Empty;

            [XmlElement(ElementName = "owned")]
            [DataMember(Name = "owned")]
            public string owned = string.Empty;

            private void assembleTemplate(IDataReader aReader)
            {
                if (aReader == null ||
                    aReader.FieldCount <= 0)
                {
                    return;
                }

                // The local owned shadows the field of the same name; the parsed bool is stored
                // through this.owned as "true" or "false".
                var owned = false;
                try
                {
                    this.id = string.Format("{0}", aReader["template_id"]);
                    this.label = string.Format("{0}", aReader["label"]);
                    // Splits on commas and drops empty entries but does not trim, so "a,,b , c"
                    // yields "a", "b " and " c"; a DBNull tags column adds nothing.
                    this.tags.AddRange(
                        string.Format("{0}", aReader["tags"])
                        .Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries)
                        );

                    bool.TryParse(string.Format("{0}", aReader["owned"]), out owned);
                    this.owned = owned.ToString().ToLower();
                }
                catch (Exception)
                {
                    // Nulling id is enough to fail IsValid; tags may already hold entries added
                    // before the throw.
                    this.id = null;
                }
            }
        }

        [Serializable]
        [DataContract(Name = "recent",
            Namespace = "https://api.textgateway.example/sms/")]
        public class UiRecent
        {
            /// <summary>
            /// Takes the hour offset like the other row records, but assembleRecent reads no time
            /// columns.
            /// </summary>
            public UiRecent(IDataReader aReader,
            int timeZoneOffset)
            {
                assembleRecent(aReader,
                    timeZoneOffset);
            }

            /// <summary>
            /// Only label and cell decide validity; accountNumber may be empty.
            /// </summary>
            public bool IsValid()
            {
                if (string.IsNullOrEmpty(this.label))
                {
                    return false;
                }

                if (string.IsNullOrEmpty(this.cell))
                {
                    return false;
                }

                return true;
            }

            [XmlElement(ElementName = "label")]
            [DataMember(Name = "label")]
            public string label;

            [XmlElement(ElementName = "account_number")]
            [DataMember(Name = "account_number")]
            public string accountNumber;

            [XmlElement(ElementName = "cell")]
            [DataMember(Name = "cell")]
            public string cell;

            private void assembleRecent(IDataReader aReader,
            int timeZoneOffset)
            {
                if (aReader == null ||
                    aReader.FieldCount <= 0)
                {
                    return;
                }

                try
                {
                    this.label = aReader["label"].ToString();
                    // Formatted rather than ToString so that a null value becomes an empty string
                    // instead of throwing.
                    this.accountNumber = string.Format("{0}", aReader["account_number"]);
                    this.cell = aReader["cell"].ToString();
                }
                catch (Exception)
                {
                    // Clearing label and cell is enough to make IsValid reject the record.
                    this.label = null;
                    this.cell = null;
                }
            }
        }

        [Serializable]
        [DataContract(Name = "await",
            Namespace = "https://api.textgateway.example/sms/")]
        public class UiAwait
        {
            /// <summary>
            /// The offset is a double here, unlike the int the other records take, so fractional
            /// hours such as 5.5 can be applied to sent.
            /// </summary>
            public UiAwait(IDataReader aReader,
            double timeZoneOffset)
            {
                assembleAwait(aReader,
                    timeZoneOffset);
            }

            /// <summary>
            /// Requires message as well as label and cell, so a row with an empty message is
            /// rejected.
            /// </summary>
            public bool IsValid()
            {
                if (string.IsNullOrEmpty(this.label))
                {
                    return false;
                }

                if (string.IsNullOrEmpty(this.cell))
                {
                    return false;
                }

                if (string.IsNullOrEmpty(this.message))
                {
                    return false;
                }

                return true;
            }

            [XmlElement(ElementName = "label")]
            [DataMember(Name = "label")]
            public string label;

            [XmlElement(ElementName = "account_number")]
            [DataMember(Name = "account_number")]
            public string accountNumber;

            [XmlElement(ElementName = "cell")]
            [DataMember(Name = "cell")]
            public string cell;

            [XmlElement(ElementName = "message")]
            [DataMember(Name = "message")]
            public string message;

            [XmlElement(ElementName = "sent")]
            [DataMember(Name = "sent")]
            public string sent;

            [XmlElement(ElementName = "count")]
            [DataMember(Name = "count")]
            public string count;

            [XmlElement(ElementName = "verified")]
            [DataMember(Name = "verified")]
            public string verified;

            [XmlElement(ElementName = "primary")]
            [DataMember(Name = "primary")]
            public string primary;

            private void assembleAwait(IDataReader aReader,
            double timeZoneOffset)
            {
                if (aReader == null ||
                    aReader.FieldCount <= 0)
                {
                    return;
                }

                // Locals are declared outside the try so each parse has a defined value; TryParse
                // overwrites them on success or failure.
                bool verify = false;
                DateTime receivedOn = DateTime.MinValue;
                var count = 0;
                try
                {
                    this.label = aReader["label"].ToString();
                    this.accountNumber = string.Format("{0}", aReader["account_number"]);
                    this.cell = aReader["cell"].ToString();
                    this.message = aReader["message"].ToString();

                    bool.TryParse(string.Format("{0}", aReader["verified"]),
                        out verify);
                    this.verified = verify.ToString().ToLower();

                    // verify is reused; TryParse writes false on failure, so a bad primary value
                    // gives "false" rather than the verified value.
                    bool.TryParse(string.Format("{0}", aReader["primary"]),
                        out verify);
                    this.primary = verify.ToString().ToLower();

                    // If sent does not parse, receivedOn is DateTime.MinValue. A positive or zero
                    // offset then gives a year-one time, while a negative offset makes AddHours
                    // throw, and the catch clears the fields IsValid checks.
                    DateTime.TryParse(string.Format("{0}", aReader["sent"]),
                        out receivedOn);
                    this.sent = string.Format("{0:s}",
                            receivedOn.AddHours(timeZoneOffset));

                    // A missing or non-numeric count becomes "0", because TryParse writes 0 on
                    // failure.
                    int.TryParse(string.Format("{0}", aReader["count"]),
                        out count);
                    this.count = string.Format("{0}",
                            count);
                }
                catch (Exception)
                {
                    // Clearing these three makes IsValid fail, since it checks exactly label, cell
                    // and message.
                    this.label = null;
                    this.cell = null;
                    this.message = null;
                }
            }
        }

        /// <summary>
        /// The accepted field is read from the accepted column but serialized as verified; this
        /// class shares the contract name match with InquiryUser.
        /// </summary>
        [Serializable]
        [DataContract(Name = "match",
            Namespace = "https://api.textgateway.example/sms/")]
        public class InquiryCell
        {
            public InquiryCell(IDataReader aReader)
            {
                assembleCell(aReader);
            }

            public bool IsValid()
            {
                if (string.IsNullOrEmpty(this.label))
                {
                    return false;
                }

                if (string.IsNullOrEmpty(this.cell))
                {
                    return false;
                }

                return true;
            }

            [XmlElement(ElementName = "label")]
            [DataMember(Name = "label")]
            public string label;

            [XmlElement(ElementName = "account_number")]
            [DataMember(Name = "account_number")]
            public string account_number;

            [XmlElement(ElementName = "cell")]
            [DataMember(Name = "cell")]
            public string cell;

            [XmlElement(ElementName = "verified")]
            [DataMember(Name = "verified")]
            public string accepted;

            private void assembleCell(IDataReader aReader)
            {
                if (aReader == null ||
                    aReader.FieldCount <= 0)
                {
                    return;
                }

                try
                {
                    this.label = aReader["label"].ToString();
                    this.cell = aReader["cell"].ToString();
                    this.account_number = string.Format("{0}", aReader["account_number"]);

                    var verify = false;
                    // Only the text true or false, in any letter case, counts; anything else,
                    // DBNull included, gives "false".
                    bool.TryParse(aReader["accepted"].ToString(), out verify);
                    this.accepted = verify.ToString().ToLower();
                }
                catch (Exception)
                {
                    // label and cell are cleared so IsValid fails; account_number and accepted may
                    // keep values read before the throw.
                    this.label = null;
                    this.cell = null;
                }
            }
        }

        [DataContract(Name = "usersResponse",
            Namespace = "https://api.textgateway.example/sms/")]
        public class UsersResponse
        {
            /// <summary>
            /// matches starts as an empty list, so callers can add InquiryUser entries without a
            /// null check, and an empty result serializes as an empty list.
            /// </summary>
            public UsersResponse()
            {
                matches = new List<InquiryUser> { };
            }

            [XmlElement(ElementName = "matches")]
            [DataMember(Name = "matches")]
            public List<InquiryUser> matches;

            [XmlElement(ElementName = "error")]
            [DataMember(Name = "error")]
            public string error = string.Empty;
        }

        /// <summary>
        /// The XmlRoot makes userResponse the top-level element when this type is serialized to XML
        /// on its own.
        /// </summary>
        [XmlRoot("userResponse", Namespace = "https://api.textgateway.example/sms/")]
        [DataContract(Name = "userResponse",
            Namespace = "https://api.textgateway.example/sms/")]
        public class UserResponse
        {
            [XmlElement(ElementName = "id")]
            [DataMember(Name = "id")]
            public string userId = null;

            [XmlElement(ElementName = "first_name")]
            [DataMember(Name = "first_name")]
            public string firstName = null;

            [XmlElement(ElementName = "last_name")]
            [DataMember(Name = "last_name")]
            public string lastName = null;

            [XmlElement(ElementName = "login")]
            [DataMember(Name = "login")]
            public string login = null;

            [XmlElement(ElementName = "email_address")]
            [DataMember(Name = "email_address")]
            public string emailAddress = null;

            [XmlElement(ElementName = "cell")]
            [DataMember(Name = "cell")]
            public string cell = null;

            [XmlElement(ElementName = "expires")]
            [DataMember(Name = "expires")]
            public string expiryDate = null;

            [XmlElement(ElementName = "does_not_expire")]
            [DataMember(Name = "does_not_expire")]
            public string doesNotExpire = null;

            [XmlElement(ElementName = "deactivated")]
            [DataMember(Name = "deactivated")]
            public string deactivated = null;

            /// <summary>
            /// Unlike the other mappers, this is public, is called after construction, checks only
            /// for a null reader, not the column count, and has no catch, so a missing column or
            /// bad value throws to the caller. It never sets error.
            /// </summary>
            public void assemble(IDataReader aReader)
            {
                if (aReader == null)
                {
                    return;
                }

                this.userId = string.Format("{0}",
                    aReader["user_id"]);
                this.firstName = string.Format("{0}",
                    aReader["first_name"]);
                this.lastName = string.Format("{0}",
                    aReader["last_name"]);
                this.emailAddress = string.Format("{0}",
                    aReader["email_address"]);
                this.cell = string.Format("{0}",
                    aReader["cell"]);
                this.login = string.Format("{0}",
                    aReader["login"]);

                // A missing or unparsable expiry_date leaves DateTime.MinValue, which is written
                // in the s pattern; no offset is applied here.
                var expiryDate = DateTime.MinValue;
                DateTime.TryParse(string.Format("{0}",
                    aReader["expiry_date"]), out expiryDate);
                this.expiryDate = string.Format("{0:s}",
                    expiryDate);
                // does_not_expire and deactivated are lowercased raw text rather than parsed, so
                // "True" becomes "true" but "1" stays "1".
                this.doesNotExpire = string.Format("{0}",
                    aReader["does_not_expire"]).ToLower();
                this.deactivated = string.Format("{0}",
                    aReader["deactivated"]).ToLower();
            }

            [XmlElement(ElementName = "error")]
            [DataMember(Name = "error")]
            public string error = string.Empty;
        }

        /// <summary>
        /// Shares the contract name match with InquiryCell; only userId decides validity.
        /// </summary>
        [Serializable]
        [DataContract(Name = "match",
            Namespace = "https://api.textgateway.example/sms/")]
        public class InquiryUser
        {
            public InquiryUser(IDataReader aReader)
            {
                assembleUser(aReader);
            }

            /// <summary>
            /// A DBNull or null user_id formats to an empty string, so such a row fails here even
            /// though no exception occurred.
            /// </summary>
            public bool IsValid()
            {
                if (string.IsNullOrEmpty(this.userId))
                {
                    return false;
                }

                return true;
            }

            [XmlElement(ElementName = "user_id")]
            [DataMember(Name = "user_id")]
            public string userId;

            [XmlElement(ElementName = "first_name")]
            [DataMember(Name = "first_name")]
            public string firstName;

            [XmlElement(ElementName = "last_name")]
            [DataMember(Name = "last_name")]
            public string lastName;

            [XmlElement(ElementName = "user_name")]
            [DataMember(Name = "user_name")]
            public string userName;

            [XmlElement(ElementName = "email_address")]
            [DataMember(Name = "email_address")]
            public string emailAddress;

            [XmlElement(ElementName = "cell")]
            [DataMember(Name = "cell")]
            public string cell;

            [XmlElement(ElementName = "login")]
            [DataMember(Name = "login")]
            public string login;

            [XmlElement(ElementName = "client_name")]
            [DataMember(Name = "client_name")]
            public string clientName;

            [XmlElement(ElementName = "conversations")]
            [DataMember(Name = "conversations")]
            public string conversations;

            private void assembleUser(IDataReader aReader)
            {
                if (aReader == null ||
                    aReader.FieldCount <= 0)
                {
                    return;
                }

                try
                {
                    // Every column is passed through string.Format, so null or DBNull values
                    // become empty strings rather than throwing.
                    this.userId = string.Format("{0}", aReader["user_id"]);
                    this.firstName = string.Format("{0}", aReader["first_name"]);
                    this.lastName = string.Format("{0}", aReader["last_name"]);
                    this.userName = string.Format("{0}", aReader["user_name"]);
                    this.emailAddress = string.Format("{0}", aReader["email_address"]);
                    this.cell = string.Format("{0}", aReader["cell"]);
                    this.login = string.Format("{0}", aReader["login"]);
                    this.clientName = string.Format("{0}", aReader["client_name"]);
                    this.conversations = string.Format("{0}", aReader["conversations"]);
                }
                catch (Exception)
                {
                    // Nulling userId alone is enough to fail IsValid; other fields may keep values
                    // read before the throw.
                    this.userId = null;
                }
            }
        }

        #endregion
    }
}
