/*
 * Fills the list of pending broadcasts from a stored procedure, with an optional result limit.
 * Assemble creates one PendingBroadcast per row, forwards its events to this object's handlers,
 * and keeps only rows with a broadcast id. Any failure sets error and reports InternalServerError
 * through OnHttpResponse. Query errors also journal the detail through OnPostEntry. Because
 * broadcasts starts as an empty list and error as an empty string, a response with no failure
 * still serializes both.
 */
using Zalneza.Common.Utils;
using System;
using System.Collections.Generic;
using System.Data;
using System.Net;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Zalneza.TextmaxxPro.Api
{
    [DataContract(Name = "pendingBroadcastsResponse", Namespace = "https://api.payments.example/sms/")]
    public class PendingBroadcastsResponse
    {
        public event PostEntry OnPostEntry;
        public event ApplyHttpResponse OnHttpResponse;

        [XmlElement(ElementName = "broadcasts")]
        [DataMember(Name = "broadcasts")]
        public List<PendingBroadcast> broadcasts;
        [XmlElement(ElementName = "error")]
        [DataMember(Name = "error")]
        public string error = string.Empty;

        public PendingBroadcastsResponse()
        {
            broadcasts = new List<PendingBroadcast>();
        }

        /// <summary>
        /// Returns false when the connection is missing or closed, or when the query fails, with
        /// error set.
        /// </summary>
        public bool Assemble(IDbConnection dataView, string count)
        {
            // Only an Open connection is used; a closed, broken or still-connecting one is
            // rejected.
            if (dataView == null || dataView.State != ConnectionState.Open)
            {
                error = "Data resource not available.";
                ApplyResponse(HttpStatusCode.InternalServerError, error);
                return false;
            }

            // Validate the maximum results
            string max = ValidateMaxResults(count);

            IDbCommand cmd = dataView.CreateCommand();
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = "PROC_Acquire_Pending_Cell_Broadcasts";
            IDataReader acquireResults = null;

            // Build parameters
            if (!string.IsNullOrEmpty(max))
            {
                // When count is missing or invalid, the MaxResults parameter is left out
                // altogether rather than sent as zero.
                Utilities.AttachParam(cmd, "MaxResults", max, DbType.UInt16);
            }

            // Read records
            try
            {
                acquireResults = cmd.ExecuteReader();
                // Rows are added to the existing list, so a second Assemble on the same object
                // appends the rows again.
                while (acquireResults != null && acquireResults.Read())
                {
                    // Seed
                    PendingBroadcast broadcast = new PendingBroadcast();
                    broadcast.OnHttpResponse += new ApplyHttpResponse(ApplyResponse);
                    broadcast.OnPostEntry += new PostEntry(PostEntry);

                    // Append
                    broadcast.Assemble(acquireResults);

                    // Store as needed
                    if (!broadcast.IsNotValid())
                        broadcasts.Add(broadcast);
                }
            }
            catch (Exception e)
            {
                // Broadcasts read before the failure stay in the list.
                error = "Unable to acquire pending broadcasts.";
                ApplyResponse(HttpStatusCode.InternalServerError, error);
                PostEntry("SYSTEM:ERROR", string.Format("{0}: {1}", error, e.Message));
                return false;
            }
            finally
            {
                // Clean up
                if (acquireResults != null)
                {
                    acquireResults.Close();
                    acquireResults.Dispose();
                    acquireResults = null;
                }
                if (cmd != null)
                {
                    cmd.Dispose();
                    cmd = null;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the original text only when it parses as a ushort above zero: "25" gives "25",
        /// while "0", "-3", "70000" and "abc" give null.
        /// </summary>
        private string ValidateMaxResults(string count)
        {
            // If no value
            if (string.IsNullOrEmpty(count))
            {
                return null;
            }

            // Attempt to parse
            ushort max = 0;
            if (!ushort.TryParse(count, out max))
            {
                return null;
            }

            // If too small
            if (max <= 0)
            {
                return null;
            }
            return count;
        }

        private void PostEntry(string action, string message)
        {
            if (OnPostEntry == null) return;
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
