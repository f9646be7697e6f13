/*
 * Defines the request and response types for adding and modifying users, plus a discard response,
 * all nested in the MessageApi partial class and mapped to the same XML and data-contract element
 * names. A modify request is either deserialized from a client payload or loaded from a database
 * row through its IDataReader constructor. IsNotValid must run on the payload first; then appendTo
 * copies the payload's supplied fields onto the loaded row. An add request is checked field by
 * field, with every mandatory field present. Both request types end by asking the database whether
 * the login may be used, and each keeps the first failure it finds for ValidityError.
 */
using System;
using System.Linq;
using System.Data;
using System.Net.Mail;
using System.Xml;
using System.Xml.Serialization;
using System.Data.SqlClient;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;

using UAParser;

using Zalneza.Common.Utils;

namespace Zalneza.TextmaxxPro.Api
{
    public partial class MessageApi : IMessageApi, IDisposable
    {
        #region Inner Classes
        /// <summary>
        /// Partial update for a user. A field left null or empty means no change, except cell:
        /// there an empty string is a supplied value, and only null means no change.
        /// </summary>
        [XmlRoot("userModifyRequest", Namespace = "https://api.sms-service.example/sms/")]
        [DataContract(Name = "userModifyRequest", Namespace = "https://api.sms-service.example/sms/")]
        public class UserModifyRequest
        {
            #region Data
            [XmlElement(ElementName = "first_name")]
            [DataMember(Name = "first_name")]
            public string firstName;
            [XmlElement(ElementName = "last_name")]
            [DataMember(Name = "last_name")]
            public string lastName;
            [XmlElement(ElementName = "login")]
            [DataMember(Name = "login")]
            public string login;
            [XmlElement(ElementName = "password")]
            [DataMember(Name = "password")]
            public string gateKey;
            [XmlElement(ElementName = "email_address")]
            [DataMember(Name = "email_address")]
            public string emailAddress;
            [XmlElement(ElementName = "cell")]
            [DataMember(Name = "cell")]
            public string cell;
            [XmlElement(ElementName = "expiry_date")]
            [DataMember(Name = "expiry_date")]
            public string expiryDate;
            [XmlElement(ElementName = "does_not_expire")]
            [DataMember(Name = "does_not_expire")]
            public string doesNotExpire;
            [XmlElement(ElementName = "deactivated")]
            [DataMember(Name = "deactivated")]
            public string deactivated;

            /// <summary>
            /// These two fields have no DataMember attribute, so the data-contract serializer
            /// leaves them out. In the shown code they are set only by the database-row
            /// constructor.
            /// </summary>
            public string clientId;
            public string vendorId;

            /// <summary>
            /// Per-instance sentinel put into cell before deserialization. If cell still holds it
            /// when IsNotValid runs, the payload had no cell element.
            /// </summary>
            private string initialValue;
            /// <summary>
            /// Message of the first failed check. It is set only on failure and never cleared, so
            /// it can still hold an earlier call's message.
            /// </summary>
            private string lastError;
            #endregion

            #region Initializations
            /// <summary>
            /// The data-contract serializer does not run constructors, so this hook is where the
            /// cell sentinel gets planted before members are read in.
            /// </summary>
            [OnDeserializing()]
            public void OnDeserializing(StreamingContext context)
            {
                Initialize();
            }
            private void Initialize()
            {
                // Example: a payload without a cell element leaves cell equal to this GUID string,
                // while a payload with an empty cell element overwrites it with an empty string.
                initialValue = Guid.NewGuid().ToString();
                cell = initialValue;
            }
            #endregion

            #region Construction
            /// <summary>
            /// Builds the stored version of a user from one reader row. A null reader leaves every
            /// field null.
            /// </summary>
            public UserModifyRequest(IDataReader aReader) { this.assembleUserModify(aReader); }
            #endregion

            #region IsNotValid
            /// <summary>
            /// Checks the payload in a fixed order and returns true at the first problem, leaving
            /// its message in lastError. Only non-empty fields are checked, since empty means
            /// unchanged. userId is passed through to the login query.
            /// </summary>
            public bool IsNotValid(IDbConnection dataView, string userId)
            {
                // Must come first: it turns an untouched cell sentinel into null, so the emptiness
                // check below and appendTo treat the cell as not supplied.
                Reset();
                // Rejects a payload that changes nothing. An explicitly empty cell counts as a
                // change, because after Reset it is neither null nor equal to the cleared
                // sentinel.
                if (string.IsNullOrEmpty(firstName) &&
                    string.IsNullOrEmpty(lastName) &&
                    string.IsNullOrEmpty(login) &&
                    string.IsNullOrEmpty(gateKey) &&
                    string.IsNullOrEmpty(emailAddress) &&
                    (cell == null || cell.Equals(initialValue)) &&
                    string.IsNullOrEmpty(expiryDate) &&
                    string.IsNullOrEmpty(doesNotExpire) &&
                    string.IsNullOrEmpty(deactivated))
                {
                    lastError = "The request should contain at least one item to modify.";
                    return true;
                }
                if (!string.IsNullOrEmpty(firstName))
                {
                    if (firstName.Length > 19) { lastError = string.Format("First name is too long. Expecting no more than {0} characters.", 19); return true; }
                    // A name is rejected whenever NameFilter's output differs from the input, so
                    // the filter must return the name exactly unchanged.
                    if (!firstName.Equals(Utilities.NameFilter(firstName))) { lastError = "First name contains one or more invalid characters."; return true; }
                }
                if (!string.IsNullOrEmpty(lastName))
                {
                    if (lastName.Length > USER_LAST_NAME_MAX_LENGTH) { lastError = string.Format("Last name is too long. Expecting no more than {0} characters.", USER_LAST_NAME_MAX_LENGTH); return true; }
                    if (!lastName.Equals(Utilities.NameFilter(lastName))) { lastError = "Last name contains one or more invalid characters."; return true; }
                }
                if (!string.IsNullOrEmpty(login))
                {
                    if (login.Length > USER_LOGIN_MAX_LENGTH) { lastError = string.Format("Login is too long. Expecting no more than {0} characters.", USER_LOGIN_MAX_LENGTH); return true; }
                    // Same rule with TextIdentityFilter: any difference between login and the
                    // filter's output fails the check.
                    if (!login.Equals(Utilities.TextIdentityFilter(login))) { lastError = "Login contains one or more invalid characters."; return true; }
                }
                if (!string.IsNullOrEmpty(emailAddress))
                {
                    if (emailAddress.Length > EMAIL_ADDRESS_MAX_LENGTH) { lastError = string.Format("Email address is too long. Expecting no more than {0} characters.", EMAIL_ADDRESS_MAX_LENGTH); return true; }
                    // Uses EmailFilter here, while UserAddRequest checks addresses with a
                    // configured expression validator instead.
                    if (!emailAddress.Equals(Utilities.EmailFilter(emailAddress))) { lastError = "Email address contains one or more invalid characters."; return true; }
                }

                // A null or empty cell passes. After Reset, null means absent and empty means the
                // stored cell is to be cleared.
                if (IsCellInvalid()) { return true; }

                DateTime dtTest = new DateTime();
                // TryParse runs even on null or empty input and simply returns false, so the
                // condition below errors only when a value was actually supplied. The parsed date
                // is discarded and expiryDate stays a string.
                bool isValidDate = DateTime.TryParse(expiryDate, out dtTest);
                if (!string.IsNullOrEmpty(expiryDate) && !isValidDate)
                {
                    lastError = "Expiration date is invalid.  Expecting a valid date.";
                    return true;
                }

                bool bTest = false;
                // The boolean fields accept whatever bool.TryParse accepts, such as true or False
                // in any letter case. isValidDate is reused here only as a success flag.
                isValidDate = bool.TryParse(doesNotExpire, out bTest);
                if (!string.IsNullOrEmpty(doesNotExpire) && !isValidDate) 
                {
                    lastError = "Does not expire is invalid. Expecting true or false.";
                    return true;
                }
                isValidDate = bool.TryParse(deactivated, out bTest);
                if (!string.IsNullOrEmpty(deactivated) && !isValidDate)
                {
                    lastError = "Deactivated is invalid. Expecting true or false.";
                    return true;
                }

                // Checking for valid login name
                if (LoginNameExists(dataView, userId))
                {   // invalid
                    lastError = "Login name is already in use. Please choose a different one."; return true;
                }
                return false;
            }
            /// <summary>
            /// Returns true when the login may not be used. The scalar is formatted to a string and
            /// parsed as a boolean. True keeps itExists true, so this returns false. False, a
            /// non-boolean result or an exception all make it return true, and the request is
            /// rejected as a duplicate.
            /// </summary>
            private bool LoginNameExists(IDbConnection dataView, string userId)
            {
                // No login in the payload means there is nothing to check, so no query runs.
                if (string.IsNullOrEmpty(login)) { return false; }
                bool itExists = true;
                IDbCommand cmd = dataView.CreateCommand();
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = "SELECT [dbo].FUNC_Is_Login_Unique(@UserId, @AccessName)";
                Utilities.AttachParam(cmd, "UserId", userId, DbType.UInt32);
                Utilities.AttachParam(cmd, "AccessName", login, DbType.String);
                try
                {
                    bool.TryParse(string.Format("{0}", cmd.ExecuteScalar()), out itExists);
                }
                catch (Exception) { itExists = false; }
                finally { if (cmd != null) { cmd.Dispose(); cmd = null; } }
                return !itExists;
            }
            private bool IsCellInvalid()
            {
                if (string.IsNullOrEmpty(cell)) { return false; }
                string filteredCell = Zalneza.Common.Utils.Utilities.IntegerFilter(cell);
                // Only the length of IntegerFilter's output is tested against the allowed lengths,
                // not the raw string. Example: with lengths 10 and 11 allowed, a filtered result
                // of 9 characters fails and the message reads expecting (10,11) digits.
                if (!((IEnumerable<int>)ALLOWED_CELL_DIGIT_LENGTHS).Contains(filteredCell.Length))
                {
                    string allowedCellDigits = string.Join(",", new List<int>((IEnumerable<int>)ALLOWED_CELL_DIGIT_LENGTHS).ConvertAll(i => i.ToString()).ToArray());
                    lastError = string.Format("Cell phone number is invalid, expecting ({0}) digits.", allowedCellDigits);
                    return true;
                }
                return false;
            }
            #endregion

            #region ValidityError
            /// <summary>
            /// Message from the most recent failed IsNotValid call; null if no check has failed
            /// yet.
            /// </summary>
            public string ValidityError() { return lastError; }
            #endregion

            #region Internal Methods
            /// <summary>
            /// Formatting with {0} turns DBNull and null column values into empty strings, so a
            /// NULL cell column loads as an empty string rather than null. gateKey is not read from
            /// the row. Any failure reading a column, such as a missing column name, nulls the
            /// profile fields instead.
            /// </summary>
            private void assembleUserModify(IDataReader aReader)
            {
                if (aReader == null) { return; }
                try
                {
                    clientId = string.Format("{0}", aReader["client_id"]);
                    vendorId = string.Format("{0}", aReader["vendor_id"]);
                    firstName = string.Format("{0}", aReader["first_name"]);
                    lastName = string.Format("{0}", aReader["last_name"]);
                    login = string.Format("{0}", aReader["login"]);
                    emailAddress = string.Format("{0}", aReader["email_address"]);
                    cell = string.Format("{0}", aReader["cell"]);
                    expiryDate = string.Format("{0}", aReader["expiry_date"]);
                    doesNotExpire = string.Format("{0}", aReader["does_not_expire"]);
                    deactivated = string.Format("{0}", aReader["deactivated"]);
                }
                catch (Exception)
                {
                    firstName = null;
                    lastName = null;
                    login = null;
                    emailAddress = null;
                    cell = null;
                    expiryDate = null;
                    doesNotExpire = null;
                    deactivated = null;
                }
            }
            /// <summary>
            /// Overlays this request onto the stored user. Non-empty strings replace the stored
            /// values, and empty ones keep them. Cell copies whenever it is non-null, so an
            /// explicit empty cell clears the stored one. Call this after IsNotValid, otherwise an
            /// unreset sentinel GUID would be copied as the cell.
            /// </summary>
            public void appendTo(UserModifyRequest existingUser)
            {
                if (!string.IsNullOrEmpty(firstName)) { existingUser.firstName = firstName; }
                if (!string.IsNullOrEmpty(lastName)) { existingUser.lastName = lastName; }
                if (!string.IsNullOrEmpty(login)) { existingUser.login = login; }
                if (!string.IsNullOrEmpty(gateKey)) { existingUser.gateKey = gateKey; }
                if (!string.IsNullOrEmpty(emailAddress)) { existingUser.emailAddress = emailAddress; }
                if (!string.IsNullOrEmpty(expiryDate)) { existingUser.expiryDate = expiryDate; }
                if (!string.IsNullOrEmpty(doesNotExpire)) { existingUser.doesNotExpire = doesNotExpire; }
                if (!string.IsNullOrEmpty(deactivated)) { existingUser.deactivated = deactivated; }
                if (cell != null) { existingUser.cell = cell; }
            }
            /// <summary>
            /// Runs its effect once per object: after initialValue is cleared, later calls return
            /// at the first check. Example: a cell equal to the sentinel becomes null, while an
            /// empty cell or a real number is kept.
            /// </summary>
            private void Reset()
            {
                if (string.IsNullOrEmpty(initialValue)) { return; }
                if (initialValue.Equals(cell)) { cell = null; }
                initialValue = null;
            }
            #endregion
        }
        #endregion
        #region Inner Classes
        /// <summary>
        /// Result of a modify call; error stays empty on success.
        /// </summary>
        [DataContract(Name = "userModifyResponse", Namespace = "https://api.sms-service.example/sms/")]
        public class UserModifyResponse
        {
            #region Data
            [XmlElement(ElementName = "error")]
            [DataMember(Name = "error")]
            public string error = String.Empty;
            #endregion
        }
        #endregion
        #region Inner Classes
        /// <summary>
        /// Carries the new user's id or an error; both default to empty strings.
        /// </summary>
        [DataContract(Name = "userAddResponse", Namespace = "https://api.sms-service.example/sms/")]
        public class UserAddResponse
        {
            #region Data
            [XmlElement(ElementName = "id")]
            [DataMember(Name = "id")]
            public string id = String.Empty;
            [XmlElement(ElementName = "error")]
            [DataMember(Name = "error")]
            public string error = String.Empty;
            #endregion
        }
        /// <summary>
        /// New-user payload. Unlike a modify request, names, login, password and email are all
        /// required.
        /// </summary>
        [XmlRoot("userAddRequest", Namespace = "https://api.sms-service.example/sms/")]
        [DataContract(Name = "userAddRequest", Namespace = "https://api.sms-service.example/sms/")]
        public class UserAddRequest
        {
            #region Data
            [XmlElement(ElementName = "first_name")]
            [DataMember(Name = "first_name")]
            public string firstName;
            [XmlElement(ElementName = "last_name")]
            [DataMember(Name = "last_name")]
            public string lastName;
            [XmlElement(ElementName = "login")]
            [DataMember(Name = "login")]
            public string login;
            [XmlElement(ElementName = "password")]
            [DataMember(Name = "password")]
            public string gateKey;
            [XmlElement(ElementName = "email_address")]
            [DataMember(Name = "email_address")]
            public string emailAddress;
            [XmlElement(ElementName = "cell")]
            [DataMember(Name = "cell")]
            public string cell;
            [XmlElement(ElementName = "expiry_date")]
            [DataMember(Name = "expiry_date")]
            public string expiryDate = DateTime.Today.ToString();
            [XmlElement(ElementName = "does_not_expire")]
            [DataMember(Name = "does_not_expire")]
            public string doesNotExpire = Boolean.FalseString;
            [XmlElement(ElementName = "deactivated")]
            [DataMember(Name = "deactivated")]
            public string deactivated = Boolean.FalseString;

            private string lastError;
            #endregion

            #region IsNotValid
            /// <summary>
            /// Requires each mandatory field before checking its length and characters, and stops
            /// at the first failure. Optional fields are checked only when present, and the login
            /// query runs last.
            /// </summary>
            public bool IsNotValid(IDbConnection dataView)
            {
                if (string.IsNullOrEmpty(firstName)) { lastError = "First name is a required parameter."; return true; }
                if (firstName.Length > 19) { lastError = string.Format("First name is too long. Expecting no more than {0} characters.", 19); return true; }
                if (!firstName.Equals(Utilities.NameFilter(firstName))) { lastError = "First name contains one or more invalid characters."; return true; }
                if (string.IsNullOrEmpty(lastName)) { lastError = "Last name is a required parameter."; return true; }
                if (lastName.Length > USER_LAST_NAME_MAX_LENGTH) { lastError = string.Format("Last name is too long. Expecting no more than {0} characters.", USER_LAST_NAME_MAX_LENGTH); return true; }
                if (!lastName.Equals(Utilities.NameFilter(lastName))) { lastError = "Last name contains one or more invalid characters."; return true; }
                if (string.IsNullOrEmpty(login)) { lastError = "Login is a required parameter."; return true; }
                if (login.Length > USER_LOGIN_MAX_LENGTH) { lastError = string.Format("Login is too long. Expecting no more than {0} characters.", USER_LOGIN_MAX_LENGTH); return true; }
                if (!login.Equals(Utilities.TextIdentityFilter(login))) { lastError = "Login contains one or more invalid characters."; return true; }
                // The password only has to be non-empty; no length or character rule applies to
                // it.
                if (string.IsNullOrEmpty(gateKey)) { lastError = "Password is a required parameter."; return true; }
                if (string.IsNullOrEmpty(emailAddress)) { lastError = "Email address is a required parameter."; return true; }
                if (emailAddress.Length > EMAIL_ADDRESS_MAX_LENGTH) { lastError = string.Format("Email address is too long. Expecting no more than {0} characters.", EMAIL_ADDRESS_MAX_LENGTH); return true; }
                // The address must pass the validator registered as expression, using the rule key
                // VRE_EMAIL.
                if (!Zalneza.Common.WebAppFramework.Validate.ValidatorFactory.DefaultInstance().AcquireValidator("expression").IsValid("VRE_EMAIL", emailAddress)) { lastError = "Email address contains one or more invalid characters or could not be validated."; return true; }

                if (IsCellInvalid()) { return true; }

                DateTime dtTest = new DateTime();
                bool isValidDate = DateTime.TryParse(expiryDate, out dtTest);
                if (!string.IsNullOrEmpty(expiryDate) && !isValidDate)
                {
                    lastError = "Expiration date is invalid.  Expecting a valid date.";
                    return true;
                }
                bool bTest = false;
                isValidDate = bool.TryParse(doesNotExpire, out bTest);
                if (!string.IsNullOrEmpty(doesNotExpire) && !isValidDate)
                {
                    lastError = "Does not expire is invalid. Expecting true or false.";
                    return true;
                }
                isValidDate = bool.TryParse(deactivated, out bTest);
                if (!string.IsNullOrEmpty(deactivated) && !isValidDate)
                {
                    lastError = "Deactivated is invalid. Expecting true or false.";
                    return true;
                }
                // Checking for valid login name
                if (LoginNameExists(dataView))
                {   // invalid
                    lastError = "Login name is already in use. Please choose a different one."; return true;
                }

                return false;
            }

            /// <summary>
            /// Same query and true-means-taken result as the modify path, including treating
            /// failures as taken, but with user id 0. login is non-empty here because IsNotValid
            /// rejects an empty one first.
            /// </summary>
            private bool LoginNameExists(IDbConnection dataView)
            {

                bool itExists = true;
                // QUERY THE TABLES TO SEE IF THIS LOGIN ALREADY EXISTS.
                IDbCommand cmd = dataView.CreateCommand();
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = "SELECT [dbo].FUNC_Is_Login_Unique(@UserId, @AccessName)";
                Utilities.AttachParam(cmd, "UserId", 0, DbType.UInt32);
                Utilities.AttachParam(cmd, "AccessName", login, DbType.String);
                try
                {
                    bool.TryParse(string.Format("{0}", cmd.ExecuteScalar()), out itExists);
                }
                catch (Exception) { itExists = false; }
                finally { if (cmd != null) { cmd.Dispose(); cmd = null; } }
                return !itExists;
            }
            private bool IsCellInvalid()
            {
                // Same digit-length rule as in the modify request; here an empty cell is simply
                // optional.
                if (string.IsNullOrEmpty(cell)) { return false; }
                string filteredCell = Zalneza.Common.Utils.Utilities.IntegerFilter(cell);
                if (!((IEnumerable<int>)ALLOWED_CELL_DIGIT_LENGTHS).Contains(filteredCell.Length))
                {
                    string allowedCellDigits = string.Join(",", new List<int>((IEnumerable<int>)ALLOWED_CELL_DIGIT_LENGTHS).ConvertAll(i => i.ToString()).ToArray());
                    lastError = string.Format("Cell phone number is invalid, expecting ({0}) digits.", allowedCellDigits);
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Hashes a fresh GUID string together with clientId through GenerateHash. Nothing is
            /// stored, so the caller must keep the result.
            /// </summary>
            public string Token(uint clientId) { return Zalneza.Common.Utils.Utilities.GenerateHash(Guid.NewGuid().ToString(), clientId); }
            #endregion

            #region ValidityError
            public string ValidityError() { return lastError; }
            #endregion
        }
        #endregion
        #region Inner Class
        /// <summary>
        /// Result of discarding a user; error stays empty on success.
        /// </summary>
        [DataContract(Name = "userDiscardResponse", Namespace = "https://api.sms-service.example/sms/")]
        public class UserDiscardResponse
        {
            #region Data
            [XmlElement(ElementName = "error")]
            [DataMember(Name = "error")]
            public string error = String.Empty;
            #endregion
        }
        #endregion
    }
}
