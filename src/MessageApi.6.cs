/*
 * Handles user-account requests for the web service: searching users by filters, reading one
 * user's metadata, and modifying, adding and discarding users. It also holds the helpers that load
 * and check the calling client and user. Each public endpoint first runs a short-circuiting chain
 * of guard checks, and any failure returns a response whose error is statusError. Database work
 * goes through stored procedures created from dataView, with the reader and command released in
 * finally blocks, and exceptions are logged through PostEntry and reported as HTTP 500. Each
 * public endpoint calls Dispose before AssembleResponse on every return path. Fields such as
 * clientId, userId and the account flags are filled by AcquireClientMetaData and
 * AcquireUserMetaData and read later by IsValidMerchant and IsUserInvalid, so those loaders must
 * run first.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Net;
using System.Web;
using System.Linq;
using System.Web.Caching;
using System.ServiceModel.Web;
using System.ServiceModel.Channels;

using Zalneza;
using Zalneza.Common.Utils;

namespace Zalneza.TextmaxxPro.Api
{
    #region MESSAGE API
    public partial class MessageApi : IMessageApi, IDisposable
    {
        #region API
        /// <summary>
        /// Searches the calling client's users and returns every valid match. The optional search
        /// text comes from the If-Match request header, and the filters come from the URL query
        /// string.
        /// </summary>
        public Message Users()
        {
            UsersResponse response = new UsersResponse();

            // The || chain stops at the first check that fails, so later checks, and any database
            // work they do, are skipped once a request is rejected.
            if (DataResourceNotAvailable() || IsInMaintenanceMode() || IsNotAuthorized())
            {
                response.error = statusError;
                Dispose();
                return (AssembleResponse(typeof(UsersResponse), response));
            }

            // A missing If-Match header becomes an empty string, which UnableToParseInquiry treats
            // as no inquiry rather than as an error.
            string inquiry = ctx.IncomingRequest.Headers[HttpRequestHeader.IfMatch] ?? string.Empty;
            List<InquiryUser> users = AcquireUsers(inquiry);
            // A null list means the search failed; an empty list is still a success and returns a
            // response with no matches.
            if (users == null)
            {
                response.error = statusError;
                Dispose();
                return AssembleResponse(typeof(UsersResponse), response);
            }

            foreach (InquiryUser user in users)
            {
                response.matches.Add(user);
            }

            Dispose();
            return AssembleResponse(typeof(UsersResponse), response);
        }
        /// <summary>
        /// Order matters here: the inquiry is parsed into the request's query parameters first,
        /// then all filters, including those taken from the inquiry, are validated, and only then
        /// is the hint procedure run with them. Returns null on any failure.
        /// </summary>
        private List<InquiryUser> AcquireUsers(string inquiry)
        {
            // Without a resolved caller the search is refused; no HTTP status is set on this path.
            if (userId <= 0)
            {
                return (null);
            }

            if (UnableToParseInquiry(inquiry))
            {
                return (null);
            }

            if (AreUserFiltersInvalid())
            {
                return (null);
            }

            // Read after UnableToParseInquiry, so this collection already holds any name=value
            // pairs taken from the inquiry text.
            NameValueCollection filters = ctx.IncomingRequest.UriTemplateMatch.QueryParameters;

            IDbCommand sqlCommand = dataView.CreateCommand();
            sqlCommand.CommandType = CommandType.StoredProcedure;
            sqlCommand.CommandText = "PROC_Acquire_User_Hints";
            // The search is always scoped to the caller's clientId. Each name filter is attached
            // only when non-empty, so the procedure receives just the filters the caller supplied.
            Utilities.AttachParam(sqlCommand, "ClientId", clientId, DbType.UInt32);
            if (!string.IsNullOrEmpty(filters["first_name"]))
            {
                Utilities.AttachParam(sqlCommand, "FirstName", filters["first_name"], DbType.String);
            }
            if (!string.IsNullOrEmpty(filters["last_name"]))
            {
                Utilities.AttachParam(sqlCommand, "LastName", filters["last_name"], DbType.String);
            }
            if (!string.IsNullOrEmpty(filters["user_name"]))
            {
                Utilities.AttachParam(sqlCommand, "UserName", filters["user_name"], DbType.String);
            }
            if (!string.IsNullOrEmpty(filters["login"]))
            {
                Utilities.AttachParam(sqlCommand, "Login", filters["login"], DbType.String);
            }
            if (!string.IsNullOrEmpty(filters["email_address"]))
            {
                Utilities.AttachParam(sqlCommand, "EmailAddress", filters["email_address"], DbType.String);
            }

            IDataReader reader = null;
            
            List<InquiryUser> users = new List<InquiryUser>();

            try
            {
                reader = sqlCommand.ExecuteReader();
                // Rows whose InquiryUser fails IsValid are silently skipped rather than failing
                // the search.
                while (reader != null && reader.Read())
                {
                    InquiryUser user = new InquiryUser(reader);
                    if (user.IsValid())
                    {
                        users.Add(user);
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception while reading discards the rows gathered so far (users becomes
                // null), so the caller reports failure instead of returning partial results.
                PostEntry("SYSTEM:ERROR", string.Format("Unable to obtain user matches: {0}", e.Message));
                ApplyResponse(HttpStatusCode.InternalServerError, "Unable to obtain user matches.");

                users = null;
            }
            finally
            {
                // The reader is closed before the command is disposed, and each is null-checked
                // because an exception can leave either unset.
                if (reader != null)
                {
                    reader.Close();
                    reader.Dispose();
                    reader = null;
                }

                if (sqlCommand != null)
                {
                    sqlCommand.Dispose();
                    sqlCommand = null;
                }
            }

            return (users);
        }
        /// <summary>
        /// Returns true only when the inquiry has a bad length. Otherwise it splits the text on '|'
        /// into name=value pairs and adds them as query parameters. For example,
        /// "first_name=Jo|login=jo7" adds first_name=Jo and login=jo7.
        /// </summary>
        private bool UnableToParseInquiry(string inquiry)
        {
            if (string.IsNullOrEmpty(inquiry))
            {
                return (false);
            }

            // Inquiries of one or two characters are rejected with 400; three or more pass this
            // check.
            if (inquiry.Length < 3)
            {
                ApplyResponse(HttpStatusCode.BadRequest, string.Format("Inquiry text is too short, expecting at least {0} characters.", 3));
                return (true);
            }

            if (inquiry.Length > INQUIRY_MAX_LENGTH)
            {
                ApplyResponse(HttpStatusCode.BadRequest, string.Format("Inquiry text is too long, expecting {0} characters or fewer.", INQUIRY_MAX_LENGTH));
                return (true);
            }

            // RemoveEmptyEntries drops empty segments, so "a=b||c=d" yields just the two pairs
            // "a=b" and "c=d".
            string[] queryStrings = inquiry.Split("|".ToCharArray(), StringSplitOptions.RemoveEmptyEntries) ;
            string[] queryString = null;

            foreach (string query in queryStrings)
            {
                if (string.IsNullOrEmpty(query))
                {
                    continue;
                }

                // Splits on every '=', so "a=b=c" gives three parts and only the name "a" with
                // value "b" is used. A segment with no '=', or with an empty name or value, is
                // ignored.
                queryString = query.Split("=".ToCharArray()) ;
                if (queryString.Count() > 1)
                {
                    if (!string.IsNullOrEmpty(queryString[0])  && !string.IsNullOrEmpty(queryString[1]))
                    {
                        // valid query string, add to request queries
                        if (ctx.IncomingRequest.UriTemplateMatch.QueryParameters[queryString[0]] == null)
                        {
                            // A name already present in the URL query keeps its original value, so
                            // inquiry pairs only fill in filters the URL did not supply.
                            ctx.IncomingRequest.UriTemplateMatch.QueryParameters.Add(queryString[0], queryString[1]);
                        }
                    }
                }
            }

            return (false);
        }
        /// <summary>
        /// Returns true at the first bad filter, after setting a 400 status. Each of the five
        /// filters is skipped when absent or empty; otherwise it must be within its length limit
        /// and equal to its own sanitized form, so any character the matching Utilities filter
        /// would alter rejects the request.
        /// </summary>
        private bool AreUserFiltersInvalid()
        {
            if (ctx.IncomingRequest.UriTemplateMatch.QueryParameters == null || ctx.IncomingRequest.UriTemplateMatch.QueryParameters.Count <= 0)
            {
                return (false);
            }

            // first name filter check
            string filter = ctx.IncomingRequest.UriTemplateMatch.QueryParameters["first_name"];
            if (!string.IsNullOrEmpty(filter))
            {
                // The first name limit is 19 characters: a 20-character value is rejected.
                if (filter.Length > 19)
                {
                    ApplyResponse(HttpStatusCode.BadRequest, string.Format("First name filter is too long, expecting no more than {0} characters.", 19));
                    return (true);
                }

                // If NameFilter changes or drops any character, the filtered copy differs from the
                // input and the filter is refused rather than silently cleaned.
                if (!filter.Equals(Utilities.NameFilter(filter)))
                {
                    ApplyResponse(HttpStatusCode.BadRequest, "First name filter contains some invalid characters.");
                    return (true);
                }
            }

            // last name filter check
            filter = ctx.IncomingRequest.UriTemplateMatch.QueryParameters["last_name"];
            if (!string.IsNullOrEmpty(filter))
            {
                if (filter.Length > USER_LAST_NAME_MAX_LENGTH)
                {
                    ApplyResponse(HttpStatusCode.BadRequest, string.Format("Last name filter is too long, expecting no more than {0} characters.", USER_LAST_NAME_MAX_LENGTH));
                    return (true);
                }

                if (!filter.Equals(Utilities.NameFilter(filter)))
                {
                    ApplyResponse(HttpStatusCode.BadRequest, "Last name filter contains some invalid characters.");
                    return (true);
                }
            }

            // user name filter check
            filter = ctx.IncomingRequest.UriTemplateMatch.QueryParameters["user_name"];
            if (!string.IsNullOrEmpty(filter))
            {
                if (filter.Length > USER_NAME_MAX_LENGTH)
                {
                    ApplyResponse(HttpStatusCode.BadRequest, string.Format("User name filter is too long, expecting no more than {0} characters.", USER_NAME_MAX_LENGTH));
                    return (true);
                }

                if (!filter.Equals(Utilities.NameFilter(filter)))
                {
                    ApplyResponse(HttpStatusCode.BadRequest, "User name filter contains some invalid characters.");
                    return (true);
                }
            }

            // login filter check
            filter = ctx.IncomingRequest.UriTemplateMatch.QueryParameters["login"];
            if (!string.IsNullOrEmpty(filter))
            {
                if (filter.Length > USER_LOGIN_MAX_LENGTH)
                {
                    ApplyResponse(HttpStatusCode.BadRequest, string.Format("Login filter is too long, expecting no more than {0} characters.", USER_LOGIN_MAX_LENGTH));
                    return (true);
                }

                // The login filter is checked with TextIdentityFilter instead of NameFilter, so
                // its allowed characters differ from those of the name filters.
                if (!filter.Equals(Utilities.TextIdentityFilter(filter)))
                {
                    ApplyResponse(HttpStatusCode.BadRequest, "Login filter contains some invalid characters.");
                    return (true);
                }
            }

            // email address filter check
            filter = ctx.IncomingRequest.UriTemplateMatch.QueryParameters["email_address"];
            if (!string.IsNullOrEmpty(filter))
            {
                if (filter.Length > EMAIL_ADDRESS_MAX_LENGTH)
                {
                    ApplyResponse(HttpStatusCode.BadRequest, string.Format("Email address filter is too long, expecting no more than {0} characters.", EMAIL_ADDRESS_MAX_LENGTH));
                    return (true);
                }

                if (!filter.Equals(Utilities.EmailFilter(filter)))
                {
                    ApplyResponse(HttpStatusCode.BadRequest, "Email address filter contains some invalid characters.");
                    return (true);
                }
            }

            return (false);
        }
        /// <summary>
        /// Returns metadata for one user. When id does not give a positive number, the caller's own
        /// record is returned; a record other than the caller's must also belong to the caller's
        /// client.
        /// </summary>
        public Message User(string id)
        {
            UserResponse response = new UserResponse();

            if (DataResourceNotAvailable() || IsInMaintenanceMode() || IsNotAuthorized() || IsIntIdInvalid(id, true))
            {
                response.error = statusError;
                Dispose();
                return (AssembleResponse(typeof(UserResponse), response));
            }

            // The local userId shadows the field. A value that fails to parse or is zero leaves it
            // at 0, so "0" falls back to the caller's own userId.
            uint.TryParse(id, out uint userId);
            if (userId <= 0)
            {
                userId = this.userId;
            }

            // The caller's own record skips the ownership lookup; any other id must belong to the
            // same clientId.
            if (userId != this.userId && UserBelongsToOtherClient(string.Format("{0}", userId)))
            {
                response.error = statusError;
                Dispose();
                return (AssembleResponse(typeof(UserResponse), response));
            }

            if (!AcquireUser(userId, response))
            {
                response.error = statusError;
                Dispose();
                return (AssembleResponse(typeof(UserResponse), response));
            }

            Dispose();
            // The no-cache header is added only on the success path, after the metadata has been
            // read.
            DenyBrowserCache();
            return (AssembleResponse(typeof(UserResponse), response));

        }
        /// <summary>
        /// Fills userResponse from the first row of the metadata procedure and returns whether a
        /// row was found. A missing row sets a 404 status.
        /// </summary>
        private bool AcquireUser(uint id, UserResponse userResponse)
        {
            // id is unsigned, so this only rejects 0.
            if (id <= 0)
            {
                ApplyResponse(HttpStatusCode.BadRequest, "User identity is out of range. Expecting an integer greater than zero.");
                return (false);
            }

            bool found = false;

            IDbCommand sqlCommand = dataView.CreateCommand();
            sqlCommand.CommandType = CommandType.StoredProcedure;
            sqlCommand.CommandText = "PROC_Acquire_User_Meta_Data";
            Utilities.AttachParam(sqlCommand, "UserId", id, DbType.UInt32);

            IDataReader reader = null;
            try
            {
                reader = sqlCommand.ExecuteReader();
                // Only the first row is used; any further rows are ignored.
                if (reader != null && reader.Read())
                {
                    userResponse.assemble(reader);
                    found = true;
                }
            }
            catch (Exception e)
            {
                userResponse.error = "Unable to locate user meta data.";
                ApplyResponse(HttpStatusCode.InternalServerError, userResponse.error);
                PostEntry("SYSTEM:ERROR", string.Format("Unable to locate user meta data: {0}", e.Message));
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader.Dispose();
                    reader = null;
                }

                if (sqlCommand != null)
                {
                    sqlCommand.Dispose();
                    sqlCommand = null;
                }
            }

            // After an exception found is still false, so this NotFound call also runs on that
            // path.
            if (!found)
            {
                ApplyResponse(HttpStatusCode.NotFound, string.Format("User with identity {0} not found.", id));
            }

            return (found);
        }
        /// <summary>
        /// Runs a load, check, merge and write sequence. The body is validated, the stored user is
        /// loaded and its client is compared with the caller's, the request is merged onto the
        /// stored record, and that merged record is written back.
        /// </summary>
        public Message UserModify(string id, Stream contents)
        {
            UserModifyResponse response = new UserModifyResponse() ;

            if (DataResourceNotAvailable() || IsInMaintenanceMode() || IsNotAuthorized() || IsUserInvalid() || IsIntIdInvalid(id) || UserDoesNotExist(id))
            {
                response.error = statusError;
                Dispose();
                return (AssembleResponse(typeof(UserModifyResponse), response));
            }

            // A null result means the body could not be read as a UserModifyRequest.
            object xmlObj = DeserializeContents(typeof(UserModifyRequest), contents);
            if (xmlObj == null)
            {
                response.error = statusError;
                Dispose();
                return (AssembleResponse(typeof(UserModifyResponse), response));
            }

            UserModifyRequest userRequest = (UserModifyRequest)xmlObj;
            // Validation receives dataView and the target id, so it can consult the database for
            // this user.
            if (userRequest.IsNotValid(dataView, id))
            {
                ApplyResponse(HttpStatusCode.BadRequest, userRequest.ValidityError());
                response.error = statusError;
                Dispose();
                return (AssembleResponse(typeof(UserModifyResponse), response));
            }

            UserModifyRequest originalUser = LoadUser(id);
            if (originalUser == null)
            {
                response.error = statusError;
                Dispose();
                return (AssembleResponse(typeof(UserModifyResponse), response));
            }

            // A stored clientId that fails to parse becomes 0, which differs from any positive
            // caller clientId, so the modification is refused.
            uint.TryParse(originalUser.clientId, out uint originalClientId);
            if (originalClientId != clientId)
            {
                ApplyResponse(HttpStatusCode.BadRequest, string.Format("User with identity {0} does not belong to requesting client.", id));
                response.error = statusError;
                Dispose();
                return (AssembleResponse(typeof(UserModifyResponse), response));
            }

            // merge request with values in original user
            userRequest.appendTo(originalUser);

            // apply modification to table
            if (!ModifyUser(id, originalUser))
            {
                response.error = statusError;
                Dispose();
                return (AssembleResponse(typeof(UserModifyResponse), response));
            }

            Dispose();
            return (AssembleResponse(typeof(UserModifyResponse), response));
        }
        /// <summary>
        /// Reads the full stored row for a user into a UserModifyRequest, used both for ownership
        /// checks and as the base record for modification. Returns null for an empty id, for no row
        /// (no status set), or after an exception (500).
        /// </summary>
        private UserModifyRequest LoadUser(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                ApplyResponse(HttpStatusCode.BadRequest, "User identity is empty or null.");
                return (null);
            }

            IDbCommand sqlCommand = dataView.CreateCommand();
            sqlCommand.CommandType = CommandType.StoredProcedure;
            sqlCommand.CommandText = "PROC_Acquire_User";
            IDataReader reader = null;

            Utilities.AttachParam(sqlCommand, "UserId", id, DbType.UInt32);

            UserModifyRequest userRequest = null;

            try
            {
                reader = sqlCommand.ExecuteReader();
                if (reader != null && reader.Read())
                {
                    userRequest = new UserModifyRequest(reader);
                }
            }
            catch (Exception e)
            {
                PostEntry("SYSTEM:ERROR", string.Format("Unable to load user: {0}", e.Message));
                ApplyResponse(HttpStatusCode.InternalServerError, "Unable to load user.");

                userRequest = null;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader.Dispose();
                    reader = null;
                }

                if (sqlCommand != null)
                {
                    sqlCommand.Dispose();
                    sqlCommand = null;
                }
            }
            return (userRequest);
        }
        /// <summary>
        /// Writes every field of userRequest to the user row. Gatekey and Cell are attached only
        /// when non-empty, so the procedure gets no value for them otherwise.
        /// </summary>
        private bool ModifyUser(string id, UserModifyRequest userRequest)
        {
            if (string.IsNullOrEmpty(id))
            {
                return (false);
            }

            bool modified = false;

            IDbCommand sqlCommand = dataView.CreateCommand();
            sqlCommand.CommandType = CommandType.StoredProcedure;
            sqlCommand.CommandText = "PROC_Modify_User";
            Utilities.AttachParam(sqlCommand, "UserId", id, DbType.UInt32);
            Utilities.AttachParam(sqlCommand, "ClientId", userRequest.clientId, DbType.UInt32);
            Utilities.AttachParam(sqlCommand, "VendorId", userRequest.vendorId, DbType.UInt32);
            Utilities.AttachParam(sqlCommand, "FirstName", userRequest.firstName, DbType.String);
            Utilities.AttachParam(sqlCommand, "LastName", userRequest.lastName, DbType.String);
            Utilities.AttachParam(sqlCommand, "Login", userRequest.login, DbType.String);
            if (!string.IsNullOrEmpty(userRequest.gateKey))
            {
                // The plain gate key never reaches the procedure; only GenerateHash's result,
                // computed with the record's clientId, is passed.
                Utilities.AttachParam(sqlCommand, "Gatekey", Utilities.GenerateHash(userRequest.gateKey, userRequest.clientId), DbType.String);
            }
            if (!string.IsNullOrEmpty(userRequest.cell))
            {
                Utilities.AttachParam(sqlCommand, "Cell", Utilities.IntegerFilter(userRequest.cell), DbType.String);
            }
            Utilities.AttachParam(sqlCommand, "EmailAddress", userRequest.emailAddress, DbType.String);
            Utilities.AttachParam(sqlCommand, "ExpiryDate", userRequest.expiryDate, DbType.DateTime);
            Utilities.AttachParam(sqlCommand, "DoesNotExpire", userRequest.doesNotExpire, DbType.String);
            Utilities.AttachParam(sqlCommand, "Deactivated", userRequest.deactivated, DbType.String);

            try
            {
                // modified becomes true whenever the procedure runs without throwing; the
                // affected-row count is not read.
                sqlCommand.ExecuteNonQuery();
                modified = true;
            }
            catch (Exception e)
            {
                ApplyResponse(HttpStatusCode.InternalServerError, "Unable to write user.");
                PostEntry("SYSTEM:ERROR", string.Format("Unable to write user: {0}", e.Message));
            }
            finally
            {
                if (sqlCommand != null)
                {
                    sqlCommand.Dispose();
                    sqlCommand = null;
                }
            }

            return (modified);
        }
        /// <summary>
        /// Creates a user from the request body. The guard chain requires a valid calling user, and
        /// on success the new user's id is returned in response.id.
        /// </summary>
        public Message UserAdd(Stream contents)
        {
            UserAddResponse response = new UserAddResponse();

            if (DataResourceNotAvailable() || IsInMaintenanceMode() || IsNotAuthorized() || IsUserInvalid())
            {
                response.error = statusError;
                Dispose();
                return (AssembleResponse(typeof(UserAddResponse), response));
            }

            object xmlObj = DeserializeContents(typeof(UserAddRequest), contents);
            if (xmlObj == null)
            {
                response.error = statusError;
                Dispose();
                return (AssembleResponse(typeof(UserAddResponse), response));
            }

            UserAddRequest userRequest = (UserAddRequest) xmlObj;
            // Unlike modification, validation gets no id because there is no existing record yet.
            if (userRequest.IsNotValid(dataView))
            {
                ApplyResponse(HttpStatusCode.BadRequest, userRequest.ValidityError());
                response.error = statusError;
                Dispose();
                return (AssembleResponse(typeof(UserAddResponse), response));
            }

            if (!WriteUser(userRequest, response))
            {
                response.error = statusError;
                Dispose();
                return (AssembleResponse(typeof(UserAddResponse), response));
            }

            Dispose();
            return (AssembleResponse(typeof(UserAddResponse), response));
        }
        /// <summary>
        /// Inserts the user under the caller's clientId and stores the id returned by the procedure
        /// in userResponse.id. Returns true when the procedure completed without an exception.
        /// </summary>
        private bool WriteUser(UserAddRequest userRequest, UserAddResponse userResponse)
        {
            bool created = false;

            uint newUserId = 0;

            IDbCommand sqlCommand = dataView.CreateCommand();
            sqlCommand.CommandType = CommandType.StoredProcedure;
            sqlCommand.CommandText = "PROC_Insert_User";
            // ClientId comes from the caller, not the request body, so a new user always belongs
            // to the calling client. VendorId is always 0.
            Utilities.AttachParam(sqlCommand, "ClientId", clientId, DbType.String);
            Utilities.AttachParam(sqlCommand, "VendorId", 0, DbType.String);
            Utilities.AttachParam(sqlCommand, "Token", userRequest.Token(clientId), DbType.String);
            Utilities.AttachParam(sqlCommand, "FirstName", userRequest.firstName, DbType.String);
            Utilities.AttachParam(sqlCommand, "LastName", userRequest.lastName, DbType.String);
            Utilities.AttachParam(sqlCommand, "Login", userRequest.login, DbType.String);
            // The gate key is hashed with the caller's clientId before storage, matching how
            // ModifyUser hashes a changed key.
            Utilities.AttachParam(sqlCommand, "Gatekey", Utilities.GenerateHash(userRequest.gateKey, clientId), DbType.String);
            Utilities.AttachParam(sqlCommand, "EmailAddress", userRequest.emailAddress, DbType.String);
            if (!string.IsNullOrEmpty(userRequest.cell))
            {
                Utilities.AttachParam(sqlCommand, "Cell", Utilities.IntegerFilter(userRequest.cell), DbType.String);
            }
            Utilities.AttachParam(sqlCommand, "ExpiryDate", userRequest.expiryDate, DbType.String);
            Utilities.AttachParam(sqlCommand, "DoesNotExpire", userRequest.doesNotExpire, DbType.String);
            Utilities.AttachParam(sqlCommand, "Deactivated", userRequest.deactivated, DbType.String);

            try
            {
                // If the scalar is null or not numeric, string.Format yields text that TryParse
                // rejects, so newUserId stays 0 and the response reports id "0" while created is
                // still true.
                uint.TryParse(string.Format("{0}", sqlCommand.ExecuteScalar()), out newUserId);
                userResponse.id = string.Format("{0}", newUserId);
                created = true;
            }
            catch (Exception e)
            {
                ApplyResponse(HttpStatusCode.InternalServerError, "Unable to add user.");
                PostEntry("SYSTEM:ERROR", string.Format("Unable to add user: {0}", e.Message));
            }
            finally
            {
                if (sqlCommand != null)
                {
                    sqlCommand.Dispose();
                    sqlCommand = null;
                }
            }

            return (created);
        }
        /// <summary>
        /// Deletes a user of the caller's client. The guard chain checks existence and ownership
        /// before anything is removed.
        /// </summary>
        public Message UserDiscard(string id)
        {
            UserDiscardResponse response = new UserDiscardResponse();

            if (DataResourceNotAvailable() || IsInMaintenanceMode() || IsNotAuthorized() || IsUserInvalid() || IsIntIdInvalid(id) || UserDoesNotExist(id) || UserBelongsToOtherClient(id))
            {
                response.error = statusError;
                Dispose();
                return (AssembleResponse(typeof(UserDiscardResponse), response));
            }

            // The outcome of DiscardUser is not checked; a failure shows only through the 500
            // status it sets, and the same response object is returned either way.
            DiscardUser(id);

            Dispose();
            return (AssembleResponse(typeof(UserDiscardResponse), response));
        }
        /// <summary>
        /// Returns true when the request must be refused: the user cannot be loaded (404) or
        /// belongs to another client (400). Returns false only when the stored clientId equals the
        /// caller's.
        /// </summary>
        private bool UserBelongsToOtherClient(string id)
        {
            UserModifyRequest existingUser = LoadUser(id);
            if (existingUser == null)
            {
                ApplyResponse(HttpStatusCode.NotFound, string.Format("User with identity {0} not found.", id));
                return (true);
            }

            uint.TryParse(existingUser.clientId, out uint existingClientId);
            if (existingClientId != clientId)
            {
                ApplyResponse(HttpStatusCode.BadRequest, string.Format("User with identity {0} does not belong to requesting client.", id));
                return (true);
            }

            return (false);
        }
        /// <summary>
        /// Runs the discard procedure for the id. Errors are reported as a 500 status and logged,
        /// not thrown.
        /// </summary>
        private void DiscardUser(string id)
        {
            IDbCommand sqlCommand = dataView.CreateCommand();
            sqlCommand.CommandType = CommandType.StoredProcedure;
            sqlCommand.CommandText = "PROC_Discard_User";
            Utilities.AttachParam(sqlCommand, "UserId", id, DbType.UInt32);

            try
            {
                sqlCommand.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                ApplyResponse(HttpStatusCode.InternalServerError, "Unable to delete user.");
                PostEntry("SYSTEM:ERROR", string.Format("Unable to delete user: {0}", e.Message));
            }
            finally
            {
                if (sqlCommand != null)
                {
                    sqlCommand.Dispose();
                    sqlCommand = null;
                }
            }
        }
        #endregion

        #region SERVICE MECHANICS
        /// <summary>
        /// Loads the calling client's settings by clientId and/or token, and is skipped only when
        /// neither is supplied. When a row is found, clientId is replaced with the stored id and
        /// the merchant fields and flags are filled. With no row, every field keeps its previous
        /// value.
        /// </summary>
        private void AcquireClientMetaData(string token)
        {
            if (string.IsNullOrEmpty(token) && clientId <= 0)
            {
                return;
            }

            IDbCommand sqlCommand = dataView.CreateCommand();
            sqlCommand.CommandType = CommandType.StoredProcedure;
            sqlCommand.CommandText = "PROC_Acquire_Client_Meta_Data";
            IDataReader reader = null;

            Utilities.AttachParam(sqlCommand, "ClientId", clientId, DbType.UInt32);
            Utilities.AttachParam(sqlCommand, "Token", token, DbType.String);

            try
            {
                reader = sqlCommand.ExecuteReader();
                if (reader != null && reader.Read())
                {
                    // This is where a token-only lookup sets clientId; a value that fails to parse
                    // leaves it at 0, which IsValidMerchant then rejects.
                    uint.TryParse(string.Format("{0}", reader["client_id"]), out clientId);
                    clientName = reader["dba_name"] != DBNull.Value ? reader["dba_name"].ToString() : string.Empty;
                    clientPhone = reader["phone"] != DBNull.Value ? reader["phone"].ToString() : string.Empty;
                    webPayUrl = reader["payment_url"] != DBNull.Value ? reader["payment_url"].ToString() : string.Empty;
                    phonePayNo = reader["ivr_phone"] != DBNull.Value ? reader["ivr_phone"].ToString() : string.Empty;

                    // Each flag goes through BooleanFilter and bool.TryParse; text that still does
                    // not parse sets the flag to false.
                    bool.TryParse(Utilities.BooleanFilter(reader["sms_enabled"].ToString()), out featureEnabled);
                    bool.TryParse(Utilities.BooleanFilter(reader["enable_upload_opt_in_consent"].ToString()), out priorConsentEnabled);
                    bool.TryParse(Utilities.BooleanFilter(reader["legacy_api"].ToString()), out usesLegacyApi);
                    bool.TryParse(Utilities.BooleanFilter(reader["demonstrative"].ToString()), out clientDemonstrative);
                    bool.TryParse(Utilities.BooleanFilter(reader["deactivated"].ToString()), out clientDeactivated);
                    bool.TryParse(Utilities.BooleanFilter(reader["deleted"].ToString()), out clientDeleted);
                    bool.TryParse(Utilities.BooleanFilter(reader["devices_exist"].ToString()), out devicesExist);
                    // A DBNull key formats as an empty string, which IsValidMerchant treats as
                    // missing setup.
                    smsApiKey = string.Format("{0}", reader["sms_api_key"]); 

                    // A time zone offset that does not parse becomes 0.
                    int.TryParse(reader["time_zone_offset"].ToString(), out timeZoneOffset);
                }
            }
            catch (Exception e)
            {
                // Clearing clientName makes IsValidMerchant fail with "Unable to locate merchant"
                // after a lookup error.
                clientName = null;
                ApplyResponse(HttpStatusCode.InternalServerError, string.Format("Unable to locate merchant: {0}", e.Message));
                PostEntry("SYSTEM:ERROR", string.Format("Unable to locate merchant: {0}", e.Message));
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader.Dispose();
                    reader = null;
                }

                if (sqlCommand != null)
                {
                    sqlCommand.Dispose();
                    sqlCommand = null;
                }
            }
        }
        /// <summary>
        /// An empty key leaves all user state untouched; otherwise the key is used as the token for
        /// the user metadata lookup.
        /// </summary>
        private void AcquireUserIdFromApiKey(string apiKey)
        {
            if (string.IsNullOrEmpty(apiKey))
            {
                return;
            }

            AcquireUserMetaData(apiKey);
        }
        /// <summary>
        /// Loads the calling user by userId and/or token, and is skipped only when neither is
        /// supplied. userUnknown is set false only when a row is read and true only on an
        /// exception; a lookup with no row leaves it unchanged.
        /// </summary>
        private void AcquireUserMetaData(string token)
        {
            if (string.IsNullOrEmpty(token) && userId <= 0)
            {
                return;
            }

            IDbCommand sqlCommand = dataView.CreateCommand();
            sqlCommand.CommandType = CommandType.StoredProcedure;
            sqlCommand.CommandText = "PROC_Acquire_User_Meta_Data";
            IDataReader reader = null;

            Utilities.AttachParam(sqlCommand, "UserId", userId, DbType.UInt32);
            Utilities.AttachParam(sqlCommand, "Token", token, DbType.String);

            try
            {
                reader = sqlCommand.ExecuteReader();
                if (reader != null && reader.Read())
                {
                    // userId is replaced with the stored id, so a token-only lookup resolves the
                    // caller here.
                    uint.TryParse(string.Format("{0}", reader["user_id"]), out userId);

                    bool.TryParse(Utilities.BooleanFilter(reader["expired"].ToString()), out userExpired);
                    bool.TryParse(Utilities.BooleanFilter(reader["administrative"].ToString()), out userAdministrative);
                    bool.TryParse(Utilities.BooleanFilter(reader["deactivated"].ToString()), out userDeactivated);
                    bool.TryParse(Utilities.BooleanFilter(reader["deleted"].ToString()), out userDeleted);
                    // userClientId is later compared with clientId in IsUserInvalid to tie the
                    // user to the calling client.
                    uint.TryParse(reader["client_id"].ToString(), out userClientId);

                    // The user name is trimmed; a DBNull value formats as an empty string.
                    userName = (string.Format("{0}", reader["user_name"])).Trim();
                    userUnknown = false;
                }
            }
            catch (Exception e)
            {
                userUnknown = true;
                ApplyResponse(HttpStatusCode.InternalServerError, "Unable to acquire user meta data.");
                PostEntry("SYSTEM:ERROR", string.Format("Unable to acquire user meta data: {0}", e.Message));
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader.Dispose();
                    reader = null;
                }

                if (sqlCommand != null)
                {
                    sqlCommand.Dispose();
                    sqlCommand = null;
                }
            }
        }
        /// <summary>
        /// Checks the loaded client settings in order and stops at the first problem, setting its
        /// status. Identity problems get 400 and feature or account-state problems get 401. Only on
        /// the success path does it switch the provider URL and send method to the legacy app
        /// settings.
        /// </summary>
        private bool IsValidMerchant()
        {
            if (clientId <= 0)
            {
                ApplyResponse(HttpStatusCode.BadRequest, "Unable to obtain merchant identity.");
                return (false);
            }

            if (string.IsNullOrEmpty(clientName))
            {
                ApplyResponse(HttpStatusCode.BadRequest, "Unable to locate merchant.");
                return (false);
            }

            if (!featureEnabled)
            {
                ApplyResponse(HttpStatusCode.Unauthorized, "Feature not enabled for this merchant.");
                return (false);
            }

            if (string.IsNullOrEmpty(smsApiKey))
            {
                ApplyResponse(HttpStatusCode.Unauthorized, "Merchant setup is missing the provider api key. Please contact Garvolio Pro.");
                return (false);
            }

            if (clientDeactivated)
            {
                ApplyResponse(HttpStatusCode.Unauthorized, "Merchant is deactivated, please contact Garvolio Pro.");
                return (false);
            }

            if (clientDeleted)
            {
                ApplyResponse(HttpStatusCode.Unauthorized, "Merchant was removed from the system. Please contact Garvolio Pro.");
                return (false);
            }

            if (usesLegacyApi)
            {
                // These settings are read only for clients flagged as legacy; other clients keep
                // whatever providerApiUrl and sendMethodName already hold.
                providerApiUrl = System.Configuration.ConfigurationManager.AppSettings["sms.legacy.url"];
                sendMethodName = System.Configuration.ConfigurationManager.AppSettings["sms.legacy.send"];
            }

            return (true);
        }
        /// <summary>
        /// Returns true when the calling user must be refused. The checks run in order: no user,
        /// unknown user, client mismatch, deleted, deactivated, expired. Identity problems get 400
        /// and account-state problems get 401.
        /// </summary>
        private bool IsUserInvalid()
        {
            if (userId <= 0)
            {
                ApplyResponse(HttpStatusCode.BadRequest, "User not provided.");
                return (true);
            }

            if (userUnknown)
            {
                ApplyResponse(HttpStatusCode.BadRequest, "User not found.");
                return (true);
            }

            // Administrative users pass for any client. For example, a non-administrative user
            // with userClientId 7 calling as clientId 9 gets 400 "User not found", which reports a
            // client mismatch the same way as a missing user.
            if (!userAdministrative && !(userClientId.Equals(clientId)))
            {
                ApplyResponse(HttpStatusCode.BadRequest, "User not found.");
                return (true);
            }

            if (userDeleted)
            {
                ApplyResponse(HttpStatusCode.Unauthorized, "User account discarded. Please contact Garvolio Pro support.");
                return (true);
            }

            if (userDeactivated)
            {
                ApplyResponse(HttpStatusCode.Unauthorized, "User account deactivated. Please contact Garvolio Pro support.");
                return (true);
            }

            if (userExpired)
            {
                ApplyResponse(HttpStatusCode.Unauthorized, "User account expired. Please contact Garvolio Pro support.");
                return (true);
            }

            return (false);
        }
        private void DenyBrowserCache()
        {
            // Headers.Add is used, so calling this more than once adds the value again rather than
            // replacing it.
            ctx.OutgoingResponse.Headers.Add(HttpResponseHeader.CacheControl, "no-cache, no-store, must-revalidate");
        }
        private void EnableBrowserCache(int ExpiryMinutes)
        {
            // max-age is given in seconds, so ExpiryMinutes 15 produces "public,max-age=900".
            ctx.OutgoingResponse.Headers.Add(HttpResponseHeader.CacheControl, string.Format("public,max-age={0}", ExpiryMinutes * 60));
        }
        #endregion SERVICE MECHANICS
    }
    #endregion
}
