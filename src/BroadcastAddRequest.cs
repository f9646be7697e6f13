using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using System.Configuration;
using Zalneza;
using Zalneza.Common.Utils;
using System.Data.Common;
using Zalneza.Common.WebAppFramework.Validate;
using System.IO;
using Zalneza.TextmaxxPro.Constants;

namespace Zalneza.TextmaxxPro.Api
{
    /// <summary>
    /// The BroadcastAddRequest message model is used to add a new broadcast, input data is very rigerous. XSD File
    /// broadcast.add.request.xsd.
    /// </summary>
    [XmlRoot("broadcast", Namespace = "https://api.sms-gateway.example/sms/")]
    [DataContract(Name = "broadcast", Namespace = "https://api.sms-gateway.example/sms/")]
    public class BroadcastAddRequest
    {
        /// <summary>
        /// This is the message tbat will be broadcasted.
        /// </summary>
        [XmlElement(ElementName = "message")]
        [DataMember(Name = "message")]
        public string message = null;

        /// <summary>
        /// This is the from number that will be used when broadcasting.
        /// </summary>
        [XmlElement(ElementName = "did")]
        [DataMember(Name = "did")]
        public string did = null;

        /// <summary>
        /// This is the associated language.
        /// </summary>
        [XmlElement(ElementName = "language")]
        [DataMember(Name = "language")]
        public string language = null;

        /// <summary>
        /// This is the account opt-in attribute.
        /// </summary>
        [XmlElement(ElementName = "account")]
        [DataMember(Name = "account")]
        public string account = null;

        /// <summary>
        /// This is the marketing opt-in attribute.
        /// </summary>
        [XmlElement(ElementName = "marketing")]
        [DataMember(Name = "marketing")]
        public string marketing = null;

        /// <summary>
        /// This is the email address that will be notified when the broadcst is complete.
        /// </summary>
        [XmlElement(ElementName = "notify")]
        [DataMember(Name = "notify")]
        public string notify = null;

        /// <summary>
        /// This is the comma separated list of tags associated with the broadciast.
        /// </summary>
        [XmlElement(ElementName = "tags")]
        [DataMember(Name = "tags")]
        public string tags = null;

        // Local
        public ulong broadcastId = 0;
        /// <summary>
        /// Lower-cased tag names mapped to tag ids; loaded while validating and reused by
        /// WriteTags, so IsNotValid must run before Write.
        /// </summary>
        private Dictionary<string, uint> availableTags = null;

        /// <summary>
        /// Both events are optional; with no handler, log lines and HTTP responses are dropped.
        /// </summary>
        public event PostEntry OnPostEntry;
        public event ApplyHttpResponse OnHttpResponse;

        /// <summary>
        /// Use to exercise the submitted values to ensure that they comply with the specs.
        /// </summary>
        /// <returns></returns>
        public bool IsNotValid(IDbConnection dataView, uint clientId)
        {
            // All attribute present and accounted for!
            // (1) message
            if (string.IsNullOrEmpty(message))
            {
                // Checks run in a fixed order and stop at the first failure, so only one error
                // response is set.
                ApplyResponse(HttpStatusCode.BadRequest, "Broadcast message is missing or empty.");
                return true;
            }
            // (2) notify (optional email)
            if (IsEmailListInvalid())
            {
                ApplyResponse(HttpStatusCode.BadRequest, "One or more notificaiton emails are invalid.");
                return true;
            }
            // (3) tags (optional)
            if (TagsAreInvalid(dataView, clientId))
                return true;
            // (4) All or One of the Opt-in methods.
            bool acceptsAccount = false;
            // An empty value is allowed and counts as false; only a non-empty, non-boolean text is
            // rejected.
            bool isNull = string.IsNullOrEmpty(account);
            bool doFail = !bool.TryParse(account, out acceptsAccount);
            if (isNull == false && doFail == true)
            {
                ApplyResponse(HttpStatusCode.BadRequest, "Account value is invalid, please check your submission.");
                return true;
            }
            bool acceptMarket = false;
            isNull = string.IsNullOrEmpty(marketing);
            doFail = !bool.TryParse(marketing, out acceptMarket);
            if (isNull == false && doFail == true)
            {
                ApplyResponse(HttpStatusCode.BadRequest, "Marketing value is invalid, please check your submission.");
                return true;
            }
            // At least one opt-in must be true; "false"/"false" or both empty are rejected.
            if (!acceptsAccount && !acceptMarket)
            {
                ApplyResponse(HttpStatusCode.BadRequest,
                    "Opt-in methods (marketing, account) are missing or all false, please check your submission.");
                return true;
            }
            // (5) Language
            List<string> languages = new List<string>(
                ConfigurationManager.AppSettings["cell.data.languages"].Split(",".ToCharArray()));
            // The configured list is split on commas without trimming, so a value with spaces
            // around it will not match; a missing setting throws.
            if (!languages.Contains(language))
            {
                ApplyResponse(HttpStatusCode.BadRequest, "Language is not currently supported. Please choose a valid language.");
                return true;
            }
            // (6) DId (Optional)
            if (!string.IsNullOrEmpty(did))
            {
                // An empty DID is allowed and later omitted from the insert.
                if(!MessageApi.ALLOWED_DID_DIGIT_LENGTHS.Contains(did.Length))
                {
                    string digits = string.Join(",", 
                        new List<int>(MessageApi.ALLOWED_DID_DIGIT_LENGTHS).ConvertAll<string>((i)=> { return i.ToString(); }).ToArray());
                    ApplyResponse(HttpStatusCode.BadRequest, $"BroadcastRequest: DID appears invalid expecting ({digits}) digits.");
                    return true;
                }
                
            }
            // Indicate success.
            return false;
        }

        /// <summary>
        /// Used to determine if the notification email(s) are valid...
        /// </summary>
        /// <returns></returns>
        private bool IsEmailListInvalid()
        {
            // If this parameter is null or empty, we indicate false, because optional!
            if (string.IsNullOrEmpty(notify))
                return false;
            // Validation is delegated to the named "VRE_EMAIL_LIST" expression of the shared
            // validator.
            return ! ValidatorFactory.DefaultInstance().AcquireValidator("expression").IsValid(
                "VRE_EMAIL_LIST", notify);
        }
        
        /// <summary>
        /// This function is used to determine of the submitted tags are valid, indicate
        /// true if they are invalid...assume False, if no tags!
        /// </summary>
        /// <returns></returns>
        private bool TagsAreInvalid(IDbConnection dataView, uint clientId)
        {
            // Tags are optional; none given counts as valid.
            if (string.IsNullOrEmpty(tags))
                return false;
            // So go get the tags for this client.
            string[] subTags = tags.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            // A list of only commas, such as ",,", splits to nothing and is rejected.
            if (subTags == null || subTags.Length == 0)
            {
                ApplyResponse(HttpStatusCode.BadRequest, "Unable to parse tags. Expecting a comma separated list of tag names.");
                return true;
            }
            // Check tag length
            foreach(string tag in subTags)
            {
                // Length is measured after trimming, so padding around a name does not count
                // against the limit.
                if (tag.Trim().Length > TagConstants.LABEL_MAX_LENGTH)
                {
                    ApplyResponse(HttpStatusCode.BadRequest, 
                        $"At least one tag name is too long. Expecting no more than {TagConstants.LABEL_MAX_LENGTH} characters.");
                    return true;
                }
            }

            // Acquire the client tags
            if(availableTags == null)
                AquireClientCellTags(dataView, clientId);
            // If the load failed, its 500 response is set first, then this 400 response follows.
            if (availableTags == null || availableTags.Count <= 0)
            {
                ApplyResponse(HttpStatusCode.BadRequest,
                    "Tag list invalid. Client does not have any tags on file.");
                return true;
            }
            // Now check each of the avaiable tag elements
            foreach (string tag in subTags)
            {
                // Verify that it is a sub of the client tags
                if(!availableTags.ContainsKey(tag.ToLower().Trim()))
                {
                    ApplyResponse(HttpStatusCode.BadRequest,
                        $"Tag with name {tag} is unknown to client.");
                    return true;
                }
            }

            // Indicate the tags are valid.
            return false;
        }

        /// <summary>
        /// Used to acquire the client tags from the data store.
        /// </summary>
        /// <param name="dataView"></param>
        /// <param name="clientId"></param>
        private void AquireClientCellTags(IDbConnection dataView, uint clientId)
        {
            // Replaces the cache even when loading fails part-way, leaving whatever rows were
            // read.
            availableTags = new Dictionary<string, uint>();

            IDbCommand command = dataView.CreateCommand();
            command.CommandType = CommandType.StoredProcedure;
            command.CommandText = "PROC_Acquire_Client_Cell_Tags";
            // The client id is sent as DbType.String here, unlike the UInt32 used elsewhere.
            Utilities.AttachParam(command, "ClientId", clientId, DbType.String);
            IDataReader dataReader = null;
            try
            {
                dataReader = command.ExecuteReader();
                // Names are lower-cased so lookups ignore case; for repeated names the first id
                // read is kept.
                while (dataReader.Read())
                {
                    string tag = $"{dataReader["tag"]}".ToLower();
                    // Attach to dictionary
                    if (!availableTags.ContainsKey(tag))
                        availableTags.Add(tag, uint.Parse($"{dataReader["tag_id"]}"));
                }
            }
            catch (Exception exception)
            {
                ApplyResponse(HttpStatusCode.InternalServerError, "Unable to obtain client cell tags");
                PostEntry("SYSTEM:ERROR", $"Unable to obtain client cell tags: {exception.Message}");
            }
            finally
            {
                if (dataReader != null)
                {
                    dataReader.Close();
                    dataReader.Dispose();
                    dataReader = null;
                }
                if (command != null)
                {
                    command.Dispose();
                    command = null;
                }
            }
        }

        /// <summary>
        /// Commit the submission. Write the broadcast out to the underlying data store.
        /// </summary>
        /// <param name="dataView"></param>
        /// <returns></returns>
        public bool Write(IDbConnection dataView, uint clientId, uint userId )
        {
            // Assumes IsNotValid already passed; language and opt-in texts are passed as sent.
            IDbCommand command = dataView.CreateCommand();
            command.CommandType = CommandType.StoredProcedure;
            command.CommandText = "PROC_Insert_Client_Cell_Broadcast";
            Utilities.AttachParam(command, "ClientId", clientId, DbType.UInt32);
            Utilities.AttachParam(command, "UserId", userId, DbType.UInt32);
            Utilities.AttachParam(command, "Message", message, DbType.String);
            if (!string.IsNullOrEmpty(did))
                Utilities.AttachParam(command, "DId", did, DbType.String);
            Utilities.AttachParam(command, "Language", language, DbType.String);
            // The raw strings go to Boolean parameters; conversion of empty or mixed-case text is
            // left to the parameter helper.
            Utilities.AttachParam(command, "IsAccount", account, DbType.Boolean);
            Utilities.AttachParam(command, "IsMarketing", marketing, DbType.Boolean);
            if(!string.IsNullOrEmpty(notify))
                Utilities.AttachParam(command, "Notify", notify, DbType.String);

            try
            {
                // ---------------------------------------------------
                // Returns the BroadcastId of this insert operation.
                // ---------------------------------------------------
                ulong.TryParse($"{command.ExecuteScalar()}", out broadcastId);
            }
            catch (Exception exception)
            {
                ApplyResponse(HttpStatusCode.InternalServerError, "Unable to add broadcast. " + exception.Message);
                PostEntry("SYSTEM:ERROR", $"Unable to add broadcast: {exception.Message}");
            }
            finally
            {
                if(command != null )
                {
                    command.Dispose();
                    command = null;
                }
            }

            // If we were unable to obtain the broadcastId thin indicate fail. (Extreme safeness)
            if (broadcastId <= 0)
                return false;
            // Write the tags (if any)
            return WriteTags(dataView);
        }

        /// <summary>
        /// Used to write the tag submissions to the data store.
        /// </summary>
        /// <param name="dataView"></param>
        /// <returns></returns>
        private bool WriteTags(IDbConnection dataView)
        {
            // The broadcast row is already committed when tag writes run; a tag failure returns
            // false without removing it.
            if (string.IsNullOrEmpty(tags))
                return true;
            // If the broadcast id was not obtained, get out with fail report.
            if (broadcastId <= 0)
                return false;
            // Go get the tags one-by-one and write to the underlying datastore.
            string[] subTags = tags.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            // One command is reused for every tag, with its parameters cleared after each run.
            if (subTags == null || subTags.Length == 0)
                return true;
            bool result = true;
            IDbCommand command = dataView.CreateCommand();
            command.CommandType = CommandType.StoredProcedure;
            command.CommandText = "PROC_Insert_Cell_Broadcast_Tag";
            // Indexing throws for an unknown tag, so availableTags must come from a successful
            // IsNotValid for the same tags.
            uint tagId = 0;
            foreach (string tag in subTags)
            {
                // Lookup the tagId in the available tags, if not available than throw a an errors
                // - but this should not have happened because the supplied tag names are previous validated.
                tagId = availableTags[tag.Trim().ToLower()];
                // Now we have the tagId - write the cell broadcast tag
                Utilities.AttachParam(command, "BroadcastId", broadcastId, DbType.UInt64);
                Utilities.AttachParam(command, "TagId", tagId, DbType.UInt32);
                // A failed tag does not stop the loop; remaining tags are still written and the
                // result turns false.
                try
                {
                    command.ExecuteNonQuery();
                }
                catch (Exception exception)
                {
                    // remember - we are in a loop, so set the return.
                    result = false;
                    ApplyResponse(HttpStatusCode.InternalServerError, "Unable to add broadcast tag. " + exception.Message);
                    PostEntry("SYSTEM:ERROR", $"Unable to add broadcast tag: {exception.Message}");
                }
                finally
                {
                    // clear the parameters with each request
                    command.Parameters.Clear();
                }
            }
            // Clean up resources...
            if( command != null)
            {
                command.Dispose();
                command = null;
            }
            return result;
        }

        /// <summary>
        /// Forwards to the log handler when one is attached.
        /// </summary>
        private void PostEntry(string action, string message)
        {
            if (OnPostEntry == null)
                return;
            OnPostEntry(action, message);
        }

        /// <summary>
        /// Forwards to the HTTP handler; later calls can override earlier ones, depending on the
        /// handler.
        /// </summary>
        private void ApplyResponse(HttpStatusCode statusCode, string message)
        {
            if (OnHttpResponse == null)
                return;
            OnHttpResponse(statusCode, message);
        }
    }

}
