/*
 * Builds the recipient list for one broadcast of one client by running
 * PROC_Acquire_Broadcast_Recipients and keeping each row that yields a cell. Assemble checks the
 * connection and identifiers first, then reads rows into BroadcastRecipient objects. On any
 * failure it sets error, raises OnHttpResponse with a status and returns false. Status and journal
 * events from each recipient are relayed through this object's own events, so callers subscribe
 * once here.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Net;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Zalneza.Common.Utils;

namespace Zalneza.TextmaxxPro.Api
{
    /// <summary>
    /// The recipients XML element defines a collection of recipient XML elements with data values. XSD
    /// File broadcast.recipients.response.xsd
    /// </summary>
    [DataContract(Name = "broadcastRecipientsResponse", Namespace = "https://api.sms-gateway.example/sms/")]
    public class BroadcastRecipientsResponse
    {
        [XmlElement(ElementName = "recipients")]
        [DataMember(Name = "recipients")]
        public List<BroadcastRecipient> recipients = null;

        public event PostEntry OnPostEntry;
        public event ApplyHttpResponse OnHttpResponse;

        [XmlElement(ElementName = "error")]
        [DataMember(Name = "error")]
        public string error = string.Empty;

        public BroadcastRecipientsResponse()
        {
            // Created up front so Assemble can append without a null check; a lookup that finds no
            // rows leaves an empty list and still returns true.
            recipients = new List<BroadcastRecipient>();
        }

        /// <summary>
        /// Used to assemble recipients of the given broadcast.
        /// </summary>
        /// <param name="dataView"></param>
        /// <param name="broadcastId"></param>
        /// <returns></returns>
        public bool Assemble( IDbConnection dataView, string broadcastId, uint clientId )
        {
            // Examine resources
            if (dataView == null || dataView.State != ConnectionState.Open)
            {
                // The connection must already be open, since Assemble does not open it. A missing
                // connection is reported as a server error, while the bad identifiers below are
                // reported as bad requests.
                error = "Data resource not available.";
                ApplyResponse(HttpStatusCode.InternalServerError, error);
                return false;
            }
            // Examine parameter...
            if (string.IsNullOrEmpty(broadcastId))
            {
                error = "Broadcast identity could not be determined.";
                ApplyResponse(HttpStatusCode.BadRequest, error);
                return false;
            }
            // Examine clientId
            if (clientId <= 0)
            {
                // clientId is unsigned, so the check above rejects only zero.
                error = "Client identity could not be determined.";
                ApplyResponse(HttpStatusCode.BadRequest, error);
                return false;
            }

            IDbCommand command = dataView.CreateCommand();
            command.CommandType = CommandType.StoredProcedure;
            command.CommandText = "PROC_Acquire_Broadcast_Recipients";
            IDataReader dataReader = null;
            Utilities.AttachParam(command, "BroadcastId", broadcastId, DbType.UInt64);
            Utilities.AttachParam(command, "ClientId", clientId, DbType.UInt32);
            try
            {
                dataReader = command.ExecuteReader();
                while (dataReader != null && dataReader.Read())
                {
                    BroadcastRecipient recipient = new BroadcastRecipient();
                    // Handlers are attached before Assemble so anything the recipient raises while
                    // reading reaches this object's subscribers.
                    recipient.OnHttpResponse += ApplyResponse;
                    recipient.OnPostEntry += PostEntry;
                    recipient.Assemble(dataReader);
                    // Rows without a cell are skipped silently; they set no error and do not fail
                    // the call.
                    if(!recipient.IsNotValid())
                        recipients.Add(recipient);
                }

            }
            catch (Exception exception)
            {
                // Recipients added before the failure stay in the list even though false is
                // returned.
                error = "Unable to acquire broadcast recipients.";
                ApplyResponse(HttpStatusCode.InternalServerError, error);
                PostEntry("SYSTEM:ERROR", $"{error}: {exception.Message}");
                return false;
            }
            finally
            {
                // Clean up
                if (dataReader != null)
                {
                    // The finally block also runs on the catch's early return, so the reader and
                    // command are released on both paths.
                    dataReader.Close();
                    dataReader.Dispose();
                    dataReader = null;
                }
                if(command != null)
                {
                    command.Dispose();
                    command = null;
                }
            }

            // Indicate success?
            return true;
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
