/*
 * Backs the message API's data and sending steps for one client and user: contact tags, client
 * variables, user preferences, templates, UI sessions and message history are read or written
 * through stored procedures, and outgoing SMS text goes to a provider over HTTP POST. Most
 * database methods build their own command from dataView, attach parameters, run it and dispose
 * the command and any reader in a finally block, so no command outlives its call. Failures are
 * reported in two ways: PostEntry logs a SYSTEM:ERROR entry and ApplyResponse sets an HTTP status
 * and message, while a false or null return tells the caller to stop. Shared fields such as
 * clientId, userId, clientCellId, currentCell, cellVariables and timeZoneOffset must be set before
 * these methods run. Outgoing text passes through MessageDecorator, then BreakApartMessage, then
 * one POST per part, and DispatchFailed judges each reply.
 */
namespace Zalneza.TextmaxxPro.Api
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Net;
    using System.Text;
    using Zalneza.Common.Utils;
    using Zalneza.Common.WebAppFramework;
    using System.Xml;
    using System.Text.RegularExpressions;

#pragma warning disable 400

    public partial class MessageApi : IMessageApi, IDisposable
    {
        /// <summary>
        /// Replaces the contact's tags: the existing tags are cleared first and then each tag is
        /// upserted. A null tag list therefore leaves the contact with no tags. When there is no
        /// contact id, nothing is written and the method returns true; when clearing fails, nothing
        /// is upserted and it returns false.
        /// </summary>
        private bool WriteCellTags(String[] tags)
        {
            if (!this.ClearCellTags())
            {
                return false;
            }
            if (this.clientCellId <= 0ul)
            {
                return true;
            }
            if (tags == null)
            {
                return true;
            }
            // One command is reused for every tag. Its parameters are attached again on each pass
            // and cleared in the finally block, so each execution carries exactly the three
            // parameters for the current tag.
            IDbCommand cmd = this.dataView.CreateCommand();
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = "PROC_Upsert_Client_Cell_Tag";
            bool ok = true;
            foreach (string tag in tags)
            {
                // Each tag is trimmed before it is stored, so " vip " and "vip" reach the
                // procedure as the same value.
                Utilities.AttachParam(cmd, "ClientId", this.clientId, DbType.UInt32);
                Utilities.AttachParam(cmd, "ClientCellId", this.clientCellId, DbType.UInt64);
                Utilities.AttachParam(cmd, "Tag", tag.Trim(), DbType.String);
                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    this.PostEntry("SYSTEM:ERROR", string.Format("Problem inserting cell tags: {0}", ex.Message));
                    // A failing tag does not stop the loop. The remaining tags are still upserted,
                    // and the method reports false once at the end if any single tag failed.
                    ok = false;
                    continue;
                }
                finally
                {
                    cmd.Parameters.Clear();
                }
            }
            // Disposal happens after the loop rather than in a finally block, because the same
            // command serves every iteration.
            if (cmd != null) { cmd.Dispose(); cmd = null; }
            return ok;
        }

        /// <summary>
        /// Deletes every tag of the current contact in one procedure call. WriteCellTags depends on
        /// its result: false (after logging) stops the rewrite, so no old and new tags end up
        /// mixed. With no contact id it does nothing and reports true.
        /// </summary>
        private bool ClearCellTags()
        {
            if (this.clientCellId <= 0ul)
            {
                return true;
            }
            IDbCommand cmd = this.dataView.CreateCommand();
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = "PROC_Clear_Client_Cell_Tags";
            Utilities.AttachParam(cmd, "ClientId", this.clientId, DbType.UInt32);
            Utilities.AttachParam(cmd, "ClientCellId", this.clientCellId, DbType.UInt64);
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                this.PostEntry("SYSTEM:ERROR", string.Format("Problem clearing cell tags: {0}", ex.Message));
                return false;
            }
            finally
            {
                if (cmd != null) { cmd.Dispose(); cmd = null; }
            }
            return true;
        }

        /// <summary>
        /// Adapts a name-to-value map into Variable objects and passes them to the list overload,
        /// which does the merging and saving. A null or empty map does nothing.
        /// </summary>
        private void SyncClientVariables(Dictionary<string, string> variables)
        {
            if (variables == null || variables.Count <= 0)
            {
                return;
            }
            // Each key becomes one Variable. Because dictionary keys are unique, this overload
            // never passes duplicate names on.
            List<Variable> list = new List<Variable>();
            foreach (string name in variables.Keys)
            {
                list.Add(new Variable(name, variables[name]));
            }
            this.SyncClientVariables(list);
        }

        /// <summary>
        /// Merges request variables into the client's stored variable set and then writes the whole
        /// set back. Only names not yet known that have a non-empty value are added, so an existing
        /// stored value is never overwritten here.
        /// </summary>
        private void SyncClientVariables(List<Variable> variables)
        {
            if (variables == null || variables.Count <= 0)
            {
                return;
            }
            // Stored variables are loaded before merging, so names already saved count as
            // existing. When loading fails, nothing is merged.
            if (this.clientVariables == null)
            {
                // The empty dictionary is created first so AcquireClientVariables has something to
                // add to. That method sets the field back to null when loading fails, and the
                // check below relies on this.
                this.clientVariables = new Dictionary<string, string>();
                this.AcquireClientVariables();
                if (this.clientVariables == null)
                {
                    return;
                }
            }
            bool save = false;
            foreach (Variable variable in variables)
            {
                // A name that is already stored, or one seen earlier in this same list, is
                // skipped. For duplicate names in the input, the first one with a non-empty value
                // wins.
                if (this.clientVariables.ContainsKey(variable.name))
                {
                    continue;
                }
                // Empty or null values are not merged and do not trigger a save. For example, a
                // list holding only ("balance", "") leaves save false, and nothing is written.
                if (!string.IsNullOrEmpty(variable.value))
                {
                    save = true;
                    this.clientVariables.Add(variable.name, variable.value);
                }
            }
            if (!save)
            {
                return;
            }
            IDbCommand cmd = this.dataView.CreateCommand();
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = "PROC_Upsert_Client_Variable";
            // Every entry in the merged dictionary is upserted, including ones loaded from the
            // database, not only the new ones. A failing entry is logged and skipped, and the rest
            // are still written.
            foreach (String cvName in this.clientVariables.Keys)
            {
                Utilities.AttachParam(cmd, "ClientId", this.clientId, DbType.UInt32);
                Utilities.AttachParam(cmd, "Name", cvName, DbType.String);
                Utilities.AttachParam(cmd, "Example", this.clientVariables[cvName], DbType.String);
                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    this.PostEntry("SYSTEM:ERROR", string.Format("Problem upserting client variable: {0}", ex.Message));
                    continue;
                }
                finally
                {
                    cmd.Parameters.Clear();
                }
            }
            if (cmd != null) { cmd.Dispose(); cmd = null; }
        }

        /// <summary>
        /// Fills templateResponse from the first row that the template procedure returns for id. It
        /// returns true only when a row was read. On a database error, the InternalServerError
        /// response is set first and the NotFound response after it, because ok stays false.
        /// </summary>
        private bool AcquireTemplate(string id, TemplateResponse templateResponse)
        {
            if (string.IsNullOrEmpty(id))
            {
                return false;
            }
            bool ok = false;
            IDbCommand cmd = this.dataView.CreateCommand();
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = "PROC_Acquire_Dispatch_Template";
            // The id arrives as a string but is bound as UInt32, so its conversion happens at the
            // data-provider level, not here.
            Utilities.AttachParam(cmd, "TemplateId", id, DbType.UInt32);
            IDataReader reader = null;
            uint clientId = 0;
            bool boolBroadcast = false;
            try
            {
                reader = cmd.ExecuteReader();
                if (reader != null && reader.Read())
                {
                    // A client_id that cannot be parsed leaves clientId at 0, so owned reads
                    // "false" unless this.clientId is also 0.
                    uint.TryParse(string.Format("{0}", reader["client_id"]), out clientId);
                    templateResponse.owned = clientId.Equals(this.clientId).ToString().ToLower();
                    templateResponse.owner = string.Format("{0}", reader["client_name"]);
                    templateResponse.label = string.Format("{0}", reader["label"]);
                    // Template contents go through MessageDecorator, so placeholders are filled in
                    // for the current client, user and contact before the text is returned. Empty
                    // contents give null.
                    templateResponse.contents = this.MessageDecorator(string.Format("{0}", reader["contents"]));
                    // One bool local is reused for all three flags. This is safe because
                    // bool.TryParse sets its out value to false on failure, so an earlier true
                    // never carries over. A column value that is not "True" or "False", such as
                    // "1", reads as "false".
                    bool.TryParse(string.Format("{0}", reader["account"]), out boolBroadcast);
                    templateResponse.account = boolBroadcast.ToString().ToLower();
                    bool.TryParse(string.Format("{0}", reader["marketing"]), out boolBroadcast);
                    templateResponse.marketing = boolBroadcast.ToString().ToLower();
                    bool.TryParse(string.Format("{0}", reader["broadcast"]), out boolBroadcast);
                    templateResponse.broadcast = boolBroadcast.ToString().ToLower();
                    ok = true;
                }
            }
            catch (Exception ex)
            {
                this.ApplyResponse(HttpStatusCode.InternalServerError, "Unable to locate sms dispatch template.");
                this.PostEntry("SYSTEM:ERROR", string.Format("Unable to locate sms dispatch template: {0}", ex.Message));
            }
            finally
            {
                if (reader != null) { reader.Close(); reader.Dispose(); reader = null; }
                if (cmd != null) { cmd.Dispose(); cmd = null; }
            }
            if (!ok)
            {
                this.ApplyResponse(HttpStatusCode.NotFound, string.Format("SMS dispatch template {0} not found.", id));
            }
            return ok;
        }

        /// <summary>
        /// Returns true when the credentials are unusable and has already set a BadRequest
        /// response, so callers should stop on true. The checks run in order, so a missing user
        /// name is reported even when the password is also missing.
        /// </summary>
        private bool AreInvalidCredentials(string user, string pass)
        {
            if (string.IsNullOrEmpty(user))
            {
                this.ApplyResponse(HttpStatusCode.BadRequest, "User name is missing.");
                return true;
            }
            if (user.Length > MessageApi.USER_LOGIN_MAX_LENGTH)
            {
                this.ApplyResponse(HttpStatusCode.BadRequest, "User name is invalid.");
                return true;
            }
            if (string.IsNullOrEmpty(pass))
            {
                this.ApplyResponse(HttpStatusCode.BadRequest, "User password is missing.");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true after setting a BadRequest response when the key is unusable. The key is
        /// valid only if PreferenceNameFilter leaves it unchanged, meaning the filter removed
        /// nothing.
        /// </summary>
        private bool IsPrefKeyInvalid(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                this.ApplyResponse(HttpStatusCode.BadRequest, "User preference key (name) is missing.");
                return true;
            }
            string alphanumericUnderscore = Zalneza.Common.Utils.Utilities.PreferenceNameFilter(key);
            if (!key.Equals(alphanumericUnderscore))
            {
                this.ApplyResponse(HttpStatusCode.BadRequest, "User preference key is invalid. Only alphanumeric, underscore and dash characters with no spaces expected.");
                return true;
            }
            // The length limit is checked only after the filter check, so an over-long key with
            // bad characters gets the character message, not the length one.
            if (alphanumericUnderscore.Length > PREF_KEY_MAX_LENGTH)
            {
                this.ApplyResponse(HttpStatusCode.BadRequest, string.Format("User preference key is invalid. A maximum of {0} characters is alllowed.", MessageApi.PREF_KEY_MAX_LENGTH));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Deletes one preference of the current user. The row count from ExecuteNonQuery decides
        /// the result: zero rows means the key did not exist and gives NotFound.
        /// </summary>
        private bool DiscardPreference(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }
            int affected = 0;
            IDbCommand cmd = this.dataView.CreateCommand();
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = "PROC_Discard_User_Preference";
            Utilities.AttachParam(cmd, "UserId", this.userId, DbType.UInt32);
            Utilities.AttachParam(cmd, "Preference", key, DbType.String);
            try
            {
                affected = cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                this.ApplyResponse(HttpStatusCode.InternalServerError, "Unable to discard user preference.");
                this.PostEntry("SYSTEM:ERROR", string.Format("Unable to discard user preference: {0}", ex.Message));
                // Resetting to zero makes a database failure follow the same path as a missing
                // key, so the NotFound response is also applied after the InternalServerError one.
                affected = 0;
            }
            finally
            {
                if (cmd != null) { cmd.Dispose(); cmd = null; }
            }
            if (affected <= 0)
            {
                this.ApplyResponse(HttpStatusCode.NotFound, string.Format("User preference {0} not found.", key));
            }
            return (affected > 0);
        }

        /// <summary>
        /// Stores the value from prefRequest under key for the current user. Success means only
        /// that the procedure ran without an exception, so no NotFound case exists here.
        /// prefRequest must not be null.
        /// </summary>
        private bool WritePreference(string key, PreferenceModifyRequest prefRequest)
        {
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }
            bool ok = false;
            IDbCommand cmd = this.dataView.CreateCommand();
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = "PROC_Write_User_Preference";
            Utilities.AttachParam(cmd, "UserId", this.userId, DbType.UInt32);
            Utilities.AttachParam(cmd, "Preference", key, DbType.String);
            Utilities.AttachParam(cmd, "Value", prefRequest.value, DbType.String);
            try
            {
                cmd.ExecuteNonQuery();
                ok = true;
            }
            catch (Exception ex)
            {
                this.ApplyResponse(HttpStatusCode.InternalServerError, "Unable to write user preference.");
                this.PostEntry("SYSTEM:ERROR", string.Format("Unable to write user preference: {0}", ex.Message));
            }
            finally
            {
                if (cmd != null) { cmd.Dispose(); cmd = null; }
            }
            return ok;
        }

        /// <summary>
        /// Reads one preference into prefResponse. The modified time is filled only when the
        /// updated column parses as a date. When no row is found, or the read throws, NotFound is
        /// applied.
        /// </summary>
        private bool ReadPreference(string key, PreferenceResponse prefResponse)
        {
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }
            bool ok = false;
            IDbCommand cmd = this.dataView.CreateCommand();
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = "PROC_Read_User_Preference";
            Utilities.AttachParam(cmd, "UserId", this.userId, DbType.UInt32);
            Utilities.AttachParam(cmd, "Preference", key, DbType.String);
            IDataReader reader = null;
            DateTime updated = DateTime.MinValue;
            try
            {
                reader = cmd.ExecuteReader();
                if (reader != null && reader.Read())
                {
                    prefResponse.value = reader["value"].ToString();
                    if (DateTime.TryParse(reader["updated"].ToString(), out updated))
                    {
                        // The stored time is shifted by timeZoneOffset hours and written in the
                        // sortable "s" form. For example, 15:00 with an offset of -5 becomes 10:00
                        // as yyyy-MM-ddTHH:mm:ss.
                        prefResponse.modified = string.Format("{0:s}", updated.AddHours(this.timeZoneOffset));
                    }
                    ok = true;
                }
            }
            catch (Exception ex)
            {
                this.ApplyResponse(HttpStatusCode.InternalServerError, "Unable to read user preference.");
                this.PostEntry("SYSTEM:ERROR", string.Format("Unable to read user preference: {0}", ex.Message));
            }
            finally
            {
                if (reader != null) { reader.Close(); reader.Dispose(); reader = null; }
                if (cmd != null) { cmd.Dispose(); cmd = null; }
            }
            if (!ok)
            {
                this.ApplyResponse(HttpStatusCode.NotFound, string.Format("User preference {0} not found.", key));
            }
            return ok;
        }

        /// <summary>
        /// Sends messageBody to cell as one or more SMS parts. The text is decorated and split,
        /// then each part is posted to providerApiUrl plus sendMethodName. The first failing part
        /// ends the call with false, so the parts before it have already been sent.
        /// </summary>
        private bool Dispatch(string cell, string messageBody, string did)
        {
            if (string.IsNullOrEmpty(messageBody))
            {
                this.ApplyResponse(HttpStatusCode.InternalServerError, "An empty message attempted to dispatch.");
                return false;
            }
            if (string.IsNullOrEmpty(this.currentDId))
            {
                // The sender number is loaded on first use and kept in currentDId, so later sends
                // skip this lookup.
                this.AcquireDId();
            }
            List<String> parts = this.BreakApartMessage(this.MessageDecorator(messageBody));
            HttpPostAdapter adapter = new HttpPostAdapter(
                string.Format("{0}{1}", this.providerApiUrl, this.sendMethodName));
            string callingCell = cell;
            // A number with exactly DEFAULT_CELL_PHONE_DIGITS characters gets a leading "1". A
            // number of any other length is sent unchanged.
            if (callingCell.Length == DEFAULT_CELL_PHONE_DIGITS)
            {
                callingCell = string.Format("1{0}", callingCell);
            }
            // An explicit did overrides the cached sender number. It gets the same "1" prefix rule
            // as the recipient.
            string fromDid = string.IsNullOrEmpty(did) ? this.currentDId : did;
            if (fromDid != null && fromDid.Length == DEFAULT_CELL_PHONE_DIGITS)
            {
                fromDid = string.Format("1{0}", fromDid);
            }
            foreach (String part in parts)
            {
                // All parameters are added again for each part, because adapter.Clear() runs after
                // each accepted part.
                adapter.AppendPostParameter("ApiKey", this.smsApiKey);
                adapter.AppendPostParameter("PhoneNumber", callingCell);
                // The legacy provider API takes no sender number, so FromSMS is sent only to the
                // newer API.
                if (!this.usesLegacyApi)
                {
                    adapter.AppendPostParameter("FromSMS", string.Format("{0}", fromDid));
                }
                adapter.AppendPostParameter("ClientUserId", this.userId.ToString());
                adapter.AppendPostParameter("Message", part);
                string response = null;
                try
                {
                    response = adapter.Post();
                }
                catch (Exception ex)
                {
                    this.PostEntry("SYSTEM:ERROR", string.Format("Problem dispatching message: {0}", ex.Message));
                    this.ApplyResponse(HttpStatusCode.InternalServerError, "Problem dispatching message. It was not delivered.");
                    response = null;
                    return false;
                }

                // An empty reply counts as failure, and the adapter's own last error text becomes
                // the response message.
                if (string.IsNullOrEmpty(response))
                {
                    this.ApplyResponse(HttpStatusCode.InternalServerError, adapter.AccquireLastError());
                    return false;
                }
                if (this.DispatchFailed(response))
                {
                    return false;
                }
                adapter.Clear();
            }
            return true;
        }

        /// <summary>
        /// Returns true, after setting an error response, when the provider's reply is empty, is
        /// not well-formed XML or has no nodes. Otherwise ApiCallErrored inspects the parsed
        /// document and decides.
        /// </summary>
        private bool DispatchFailed(string response)
        {
            if (string.IsNullOrEmpty(response))
            {
                this.ApplyResponse(HttpStatusCode.InternalServerError, "Dispatch response was empty.");
                return true;
            }
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(response);
            }
            catch (Exception ex)
            {
                this.PostEntry("SYSTEM:ERROR", string.Format("Unable to parse dispatch response: {0}", ex.Message));
                this.ApplyResponse(HttpStatusCode.InternalServerError, "Unable to parse dispatch response.");
                return true;
            }
            if (doc == null || doc.ChildNodes.Count <= 0)
            {
                this.ApplyResponse(HttpStatusCode.InternalServerError, "Dispatch response invalid.");
                return true;
            }
            if (this.ApiCallErrored(doc))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Replaces placeholders in message with client, user and contact values. Null or empty
        /// input gives null. Replace treats a null replacement as empty, so a placeholder whose
        /// field is null is simply removed.
        /// </summary>
        private string MessageDecorator(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                return null;
            }
            message = message.Replace("[@clientname]", this.clientName);
            message = message.Replace("[@clientphone]", Zalneza.Common.Utils.Utilities.FormatPhone(this.clientPhone));
            message = message.Replace("[@me]", this.userName);
            message = message.Replace("[@username]", this.userName);
            message = message.Replace("[@webpay]", this.webPayUrl);
            message = message.Replace("[@phonepay]", Zalneza.Common.Utils.Utilities.FormatPhone(this.phonePayNo));
            // Without a current contact cell, only the fixed client and user placeholders are
            // filled, and [@cell], [@pay], [@smspay] and custom variables stay in the text.
            if (string.IsNullOrEmpty(this.currentCell))
            {
                return message;
            }
            string formattedCell = this.currentCell;
            if (formattedCell.Length == DEFAULT_CELL_PHONE_DIGITS)
            {
                formattedCell = string.Format("1{0}", formattedCell);
            }
            formattedCell = Zalneza.Common.Utils.Utilities.FormatPhone(formattedCell);
            message = message.Replace("[@cell]", formattedCell);
            message = message.Replace("[@pay]", this.PaymentOptions());
            // The flag must be set before the replacement below, because the marker is gone
            // afterwards. It is only ever raised here, never cleared.
            this.withSmsPayOption |= (this.accountOnFile && message.IndexOf("[@smspay]") > -1);
            message = message.Replace("[@smspay]", (this.accountOnFile ? "reply PAY to pay via sms" : string.Empty));
            if (this.cellVariables == null || this.cellVariables.Count <= 0)
            {
                return message;
            }
            // Matches any remaining [@name] token of letters and digits. The tokens handled above
            // are already gone. A match whose filtered name is not in cellVariables stays in the
            // text as written.
            MatchCollection mc = Regex.Matches(message, "\\[@[A-Za-z0-9]+\\]");
            string variable = string.Empty;
            foreach (Match match in mc)
            {
                variable = Zalneza.Common.Utils.Utilities.AlphaNumericFilter(match.Value);
                if (this.cellVariables.ContainsKey(variable))
                {
                    // Replace changes every copy of the token at once, so a token that appears
                    // twice is fully handled by its first match. The later match finds nothing to
                    // replace.
                    message = message.Replace(match.Value, this.cellVariables[variable]);
                }
            }
            return message;
        }

        /// <summary>
        /// Builds a one-sentence payment hint from the options that are set. With phone, web and an
        /// account on file it reads "To pay by phone dial P, by web click W or reply PAY."; with
        /// only an account it reads "To pay reply PAY.". With none it returns an empty string. It
        /// also raises withSmsPayOption when an account is on file.
        /// </summary>
        private string PaymentOptions()
        {
            bool hasPhone = !string.IsNullOrEmpty(this.phonePayNo);
            bool hasWeb = !string.IsNullOrEmpty(this.webPayUrl);
            bool hasSms = hasPhone && hasWeb && this.accountOnFile;
            if (!hasPhone && !hasWeb && !this.accountOnFile)
            {
                return string.Empty;
            }
            StringBuilder sb = new StringBuilder();
            sb.Append("To pay ");
            bool hasApplied = false;
            if (hasPhone)
            {
                sb.AppendFormat("by phone dial {0}", Zalneza.Common.Utils.Utilities.FormatPhone(this.phonePayNo));
                hasApplied = true;
            }
            if (hasWeb)
            {
                if (hasApplied)
                {
                    sb.Append(", ");
                }
                sb.AppendFormat("by web click {0}", this.webPayUrl);
                hasApplied = true;
            }
            if (this.accountOnFile)
            {
                if (hasApplied)
                {
                    // " or " is used only before the SMS option. With phone and web but no
                    // account, the two are joined by ", " and no "or" appears.
                    sb.Append(" or ");
                }
                sb.Append("reply PAY");
                this.withSmsPayOption = true;
            }
            sb.Append(".");
            return sb.ToString();
        }

        /// <summary>
        /// Splits a text into parts of at most MESSAGE_MAX_LENGTH characters, cutting at the last
        /// space inside each window so words are not broken, unless one fills the whole window. A
        /// text that already fits comes back as a single part, and an empty or null text gives an
        /// empty list.
        /// </summary>
        private List<String> BreakApartMessage(string messageBody)
        {
            List<String> parts = new List<String>();
            if (string.IsNullOrEmpty(messageBody))
            {
                return parts;
            }
            if (messageBody.Length <= MessageApi.MESSAGE_MAX_LENGTH)
            {
                parts.Add(messageBody);
                return parts;
            }
            // For example, if MESSAGE_MAX_LENGTH were 10, "aaaa bbbb cccc dddd" (19 characters) is
            // cut first at the space at index 9, giving "aaaa bbbb". The remaining " cccc dddd" is
            // 10 characters, fits, and is trimmed to "cccc dddd".
            int lastSegment = 0;
            // The first cut is taken before the loop. The space where it cuts stays at the start
            // of the next window, which is why every part is trimmed before it is stored. A window
            // with no space after its first character is cut at its full length, inside the word.
            string workingSegment = messageBody.Substring(lastSegment, MessageApi.MESSAGE_MAX_LENGTH);
            int cut = workingSegment.LastIndexOf(' ');
            string part = workingSegment.Substring(0, cut > 0 ? cut : workingSegment.Length);
            lastSegment += part.Length;
            parts.Add(part.Trim());
            while (true)
            {
                // The loop ends as soon as the rest fits in one window. That rest is added after
                // the loop, so the last part is always stored exactly once.
                if (messageBody.Length - lastSegment <= MessageApi.MESSAGE_MAX_LENGTH)
                {
                    part = messageBody.Substring(lastSegment);
                    break;
                }
                workingSegment = messageBody.Substring(lastSegment, MessageApi.MESSAGE_MAX_LENGTH);
                cut = workingSegment.LastIndexOf(' ');
                part = workingSegment.Substring(0, cut > 0 ? cut : workingSegment.Length);
                lastSegment += part.Length;
                parts.Add(part.Trim());
            }
            parts.Add(part.Trim());
            return parts;
        }

        /// <summary>
        /// Marks the given cell as stopped for the client, with the marketing and account flags
        /// taken from stopRequest. It requires a user id, a cell and a request, and returns false
        /// without any response set when one is missing.
        /// </summary>
        private bool StopCommunication(string cell, StopRequest stopRequest)
        {
            if (this.userId <= 0 || string.IsNullOrEmpty(cell) || stopRequest == null)
            {
                return false;
            }
            bool ok = true;
            IDbCommand cmd = this.dataView.CreateCommand();
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = "PROC_Mark_Client_Cell_Stopped";
            Utilities.AttachParam(cmd, "ClientId", this.clientId, DbType.UInt32);
            Utilities.AttachParam(cmd, "Cell", cell, DbType.String);
            Utilities.AttachParam(cmd, "Marketing", stopRequest.IsMarketing(), DbType.Boolean);
            Utilities.AttachParam(cmd, "Account", stopRequest.IsAccount(), DbType.Boolean);
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                this.PostEntry("SYSTEM:ERROR", string.Format("Unable to mark client cell stopped: {0}", ex.Message));
                this.ApplyResponse(HttpStatusCode.InternalServerError, "Unable to mark client cell stopped.");
                ok = false;
            }
            finally
            {
                if (cmd != null) { cmd.Dispose(); cmd = null; }
            }
            return ok;
        }

        /// <summary>
        /// Returns the valid messages exchanged with cell between fromDate and toDate, read as
        /// times in the user's zone. It returns null, with a response already set, when the cell is
        /// missing or the query fails. An empty list means no messages matched.
        /// </summary>
        private List<SMSMessage> AcquireHistory(string cell, DateTime fromDate, DateTime toDate)
        {
            if (string.IsNullOrEmpty(cell))
            {
                this.ApplyResponse(HttpStatusCode.BadRequest, "Cell is missing or empty.");
                return null;
            }
            if (cell.Length == DEFAULT_CELL_PHONE_DIGITS)
            {
                cell = string.Format("1{0}", cell);
            }
            // Both bounds are converted from the user's zone to UTC. For example, with an offset
            // of -5, 10:00 becomes 15:00 UTC. DateTimeOffset throws here when a date's Kind is Utc
            // and the offset is not zero. This happens outside the try block, so the exception
            // reaches the caller.
            DateTime pastDate = new DateTimeOffset(fromDate, new TimeSpan(this.timeZoneOffset, 0, 0)).UtcDateTime;
            DateTime recentDate = new DateTimeOffset(toDate, new TimeSpan(this.timeZoneOffset, 0, 0)).UtcDateTime;
            
            IDbCommand cmd = this.dataView.CreateCommand();
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = "PROC_Acquire_Client_Cell_Dispatches";
            Utilities.AttachParam(cmd, "ClientId", this.clientId, DbType.UInt32);
            Utilities.AttachParam(cmd, "Cell", cell, DbType.String);
            Utilities.AttachParam(cmd, "From", pastDate, DbType.DateTime);
            Utilities.AttachParam(cmd, "To", recentDate, DbType.DateTime);
            IDataReader reader = null;
            List<SMSMessage> sms = new List<SMSMessage>();
            try
            {
                reader = cmd.ExecuteReader();
                while (reader != null && reader.Read())
                {
                    SMSMessage m = new SMSMessage(reader, this.timeZoneOffset);
                    // Rows that SMSMessage does not accept are dropped silently, so the list may
                    // be shorter than the row count.
                    if (m.IsValid())
                    {
                        sms.Add(m);
                    }
                }
            }
            catch (Exception ex)
            {
                this.PostEntry("SYSTEM:ERROR", string.Format("Unable to obtain client cell communcation history: {0}", ex.Message));
                this.ApplyResponse(HttpStatusCode.InternalServerError, "Unable to obtain client cell communcation history.");
                sms = null;
            }
            finally
            {
                if (reader != null) { reader.Close(); reader.Dispose(); reader = null; }
                if (cmd != null) { cmd.Dispose(); cmd = null; }
            }
            return sms;
        }

        /// <summary>
        /// Returns up to count recent valid messages for cell. A non-zero id anchors the query at
        /// that dispatch, and past selects the direction from it. Null means the cell was missing
        /// or the query failed.
        /// </summary>
        private List<SMSMessage> AcquireRecentDispatches(string cell, ushort count, ulong id, bool past)
        {
            if (string.IsNullOrEmpty(cell))
            {
                this.ApplyResponse(HttpStatusCode.BadRequest, "Cell is missing or empty.");
                return null;
            }
            if (cell.Length == DEFAULT_CELL_PHONE_DIGITS)
            {
                cell = string.Format("1{0}", cell);
            }
            IDbCommand cmd = this.dataView.CreateCommand();
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = "PROC_Acquire_Client_Cell_Latest_Dispatches";
            Utilities.AttachParam(cmd, "ClientId", this.clientId, DbType.UInt32);
            Utilities.AttachParam(cmd, "Cell", cell, DbType.String);
            Utilities.AttachParam(cmd, "Count", count, DbType.UInt16);
            // DispatchId is attached only for a non-zero id, so the procedure's own default
            // applies when no anchor is given.
            if (id > 0)
            {
                Utilities.AttachParam(cmd, "DispatchId", id, DbType.UInt64);
            }
            Utilities.AttachParam(cmd, "PastInquiry", past, DbType.Boolean);
            IDataReader reader = null;
            List<SMSMessage> sms = new List<SMSMessage>();
            try
            {
                reader = cmd.ExecuteReader();
                while (reader != null && reader.Read())
                {
                    SMSMessage m = new SMSMessage(reader, this.timeZoneOffset);
                    if (m.IsValid())
                    {
                        sms.Add(m);
                    }
                }
            }
            catch (Exception ex)
            {
                this.PostEntry("SYSTEM:ERROR", string.Format("Unable to obtain latest client cell communcation history: {0}", ex.Message));
                this.ApplyResponse(HttpStatusCode.InternalServerError, "Unable to obtain latest client cell communcation history.");
                sms = null;
            }
            finally
            {
                if (reader != null) { reader.Close(); reader.Dispose(); reader = null; }
                if (cmd != null) { cmd.Dispose(); cmd = null; }
            }
            return sms;
        }

        /// <summary>
        /// Loads the client's stored variables into clientVariables, creating the dictionary if
        /// needed. On any failure, including a repeated name making Add throw, the field is set to
        /// null. SyncClientVariables reads that null as a failed load.
        /// </summary>
        private void AcquireClientVariables()
        {
            if (this.clientId <= 0)
            {
                return;
            }
            IDbCommand cmd = this.dataView.CreateCommand();
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = "PROC_Acquire_Client_Variables";
            Utilities.AttachParam(cmd, "ClientId", this.clientId, DbType.UInt32);
            IDataReader reader = null;
            try
            {
                reader = cmd.ExecuteReader();
                while (reader != null && reader.Read())
                {
                    if (this.clientVariables == null)
                    {
                        this.clientVariables = new Dictionary<string, string>();
                    }
                    this.clientVariables.Add(
                        string.Format("{0}", reader["name"]),
                        string.Format("{0}", reader["example"]));
                }
            }
            catch (Exception ex)
            {
                this.PostEntry("SYSTEM:ERROR", string.Format("Unable to obtain message templates: {0}", ex.Message));
                this.ApplyResponse(HttpStatusCode.InternalServerError, "Unable to obtain message templates.");
                this.clientVariables = null;
            }
            finally
            {
                if (reader != null) { reader.Close(); reader.Dispose(); reader = null; }
                if (cmd != null) { cmd.Dispose(); cmd = null; }
            }
        }

        /// <summary>
        /// Returns the client's valid templates filtered by type, source, broadcast, label text and
        /// language. type, source and broadcast must not be null, since each is lower-cased. A null
        /// return means no client, a rejected inquiry or a failed query.
        /// </summary>
        private List<MessageTemplate> AcquireTemplates(
            string type, string source, string broadcast, string inquiry, string requestedLanguage)
        {
            if (this.clientId <= 0)
            {
                return null;
            }
            // A label search must be between 3 and INQUIRY_MAX_LENGTH characters. An empty inquiry
            // skips both checks and adds no label filter.
            if (!string.IsNullOrEmpty(inquiry) && inquiry.Length < 3)
            {
                this.ApplyResponse(HttpStatusCode.BadRequest,
                    string.Format("Inquiry text is too short, expecting at least {0} characters.", 3));
                return null;
            }
            if (!string.IsNullOrEmpty(inquiry) && inquiry.Length > INQUIRY_MAX_LENGTH)
            {
                this.ApplyResponse(HttpStatusCode.BadRequest,
                    string.Format("Inquiry text is too long, expecting {0} characters or fewer.", INQUIRY_MAX_LENGTH));
                return null;
            }
            // "market" turns off account templates and "account" turns off marketing ones. Any
            // other type, such as "all", leaves both on.
            bool bAccount = true;
            if (type.ToLower().Equals("market"))
            {
                bAccount = false;
            }
            bool bMarket = true;
            if (type.ToLower().Equals("account"))
            {
                bMarket = false;
            }
            // Source "lib" or "own" each turns off one of the two ownership flags passed below.
            // Any other value leaves both on.
            bool bLib = true;
            if (source.ToLower().Equals("lib"))
            {
                bLib = false;
            }
            bool bOwn = true;
            if (source.ToLower().Equals("own"))
            {
                bOwn = false;
            }
            // "all" sends no broadcast filter at all, "no" asks for non-broadcast templates, and
            // any other value asks for broadcast ones.
            bool ifBroadcast = !broadcast.ToLower().Equals("all");
            bool bBroadcast = true;
            if (ifBroadcast && broadcast.ToLower().Equals("no"))
            {
                bBroadcast = false;
            }
            
            IDbCommand cmd = this.dataView.CreateCommand();
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = "PROC_Acquire_Dispatch_Templates";
            Utilities.AttachParam(cmd, "ClientId", this.clientId, DbType.UInt32);
            Utilities.AttachParam(cmd, "IsAccount", bAccount, DbType.Boolean);
            Utilities.AttachParam(cmd, "IsMarket", bMarket, DbType.Boolean);
            Utilities.AttachParam(cmd, "IsOwned", bLib, DbType.Boolean);
            Utilities.AttachParam(cmd, "IsLib", bOwn, DbType.Boolean);
            if (ifBroadcast)
            {
                Utilities.AttachParam(cmd, "IsBroadcast", bBroadcast, DbType.Boolean);
            }
            if (!string.IsNullOrEmpty(inquiry))
            {
                Utilities.AttachParam(cmd, "Label", inquiry, DbType.String);
            }
            if (!string.IsNullOrEmpty(requestedLanguage))
            {
                Utilities.AttachParam(cmd, "Language", requestedLanguage, DbType.String);
            }
            IDataReader reader = null;
            List<MessageTemplate> templates = new List<MessageTemplate>();
            try
            {
                reader = cmd.ExecuteReader();
                while (reader != null && reader.Read())
                {
                    MessageTemplate template = new MessageTemplate(reader);
                    if (template.IsValid())
                    {
                        templates.Add(template);
                    }
                }
            }
            catch (Exception ex)
            {
                this.PostEntry("SYSTEM:ERROR", string.Format("Unable to obtain message templates: {0}", ex.Message));
                this.ApplyResponse(HttpStatusCode.InternalServerError, "Unable to obtain message templates.");
                templates = null;
            }
            finally
            {
                if (reader != null) { reader.Close(); reader.Dispose(); reader = null; }
                if (cmd != null) { cmd.Dispose(); cmd = null; }
            }
            return templates;
        }

        /// <summary>
        /// Returns the current user's valid cell sessions, with times adjusted by timeZoneOffset
        /// inside UiSession. It returns null without a response when there is no user, and null
        /// with an InternalServerError response when the query fails.
        /// </summary>
        private List<UiSession> AcquireUiSessions()
        {
            if (this.userId <= 0)
            {
                return null;
            }
            IDbCommand cmd = this.dataView.CreateCommand();
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = "PROC_Acquire_User_Cell_Sessions";
            Utilities.AttachParam(cmd, "ClientId", this.clientId, DbType.UInt32);
            Utilities.AttachParam(cmd, "UserId", this.userId, DbType.UInt32);
            IDataReader reader = null;
            List<UiSession> sessions = new List<UiSession>();
            try
            {
                reader = cmd.ExecuteReader();
                while (reader != null && reader.Read())
                {
                    UiSession s = new UiSession(reader, this.timeZoneOffset);
                    if (s.IsValid())
                    {
                        sessions.Add(s);
                    }
                }
            }
            catch (Exception ex)
            {
                this.PostEntry("SYSTEM:ERROR", string.Format("Unable to obtain user cell sessions: {0}", ex.Message));
                this.ApplyResponse(HttpStatusCode.InternalServerError, "Unable to obtain user cell sessions.");
                sessions = null;
            }
            finally
            {
                if (reader != null) { reader.Close(); reader.Dispose(); reader = null; }
                if (cmd != null) { cmd.Dispose(); cmd = null; }
            }
            return sessions;
        }
    }
}
#pragma warning restore 400
