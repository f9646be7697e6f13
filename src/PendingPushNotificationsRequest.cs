/*
 * Checks a request for pending push notifications and loads them into a response object. The
 * constructor takes the batch and count as received, and IsNotValid reports the first problem with
 * them as BadRequest through OnHttpResponse. AcquireNotifications passes both values to a stored
 * procedure unchanged, so calling IsNotValid first is what keeps the count a usable number. Each
 * loaded PushNotification forwards its events to this object's handlers.
 */
using Zalneza.Common.Utils;
using System;
using System.Collections.Generic;
using System.Data;
using System.Net;

namespace Zalneza.TextmaxxPro.Api
{
    class PendingPushNotificationsRequest
    {
        public event PostEntry OnPostEntry;
        public event ApplyHttpResponse OnHttpResponse;
        private string batch;
        private string maxResults;
        /// <summary>
        /// Batches longer than this are rejected: 40 characters pass, 41 do not.
        /// </summary>
        public static int PUSH_BATCH_MAX_LENGTH = 40;

        public PendingPushNotificationsRequest(string batch, string count)
        {
            this.batch = batch;
            maxResults = count;
        }

        /// <summary>
        /// Checks run in order and stop at the first failure, so one call reports a single message
        /// and returns true.
        /// </summary>
        public bool IsNotValid()
        {
            // If batch is not valid
            if (string.IsNullOrEmpty(batch))
            {
                ApplyResponse(HttpStatusCode.BadRequest, "Batch is missing or empty. Please provide a batch identity with your request.");
                return true;
            }
            if (batch.Length > PUSH_BATCH_MAX_LENGTH)
            {
                ApplyResponse(HttpStatusCode.BadRequest, string.Format("Batch is too long. Expecting no more than {0} characters.", PUSH_BATCH_MAX_LENGTH));
                return true;
            }

            // If max results is invalid
            if (AreMaxResultsInvalid())
            {
                return true;
            }
            return false;
        }

        private bool AreMaxResultsInvalid()
        {
            // If check is not valid
            if (string.IsNullOrEmpty(maxResults))
            {
                ApplyResponse(HttpStatusCode.BadRequest, "Count is missing or empty.");
                return true;
            }

            // Parse
            ushort count = 0;
            // Text that is not a whole number from 0 to 65535, such as "abc", "-1" or "70000",
            // fails here.
            if (!ushort.TryParse(maxResults, out count))
            {
                ApplyResponse(HttpStatusCode.BadRequest, "Unable to parse count. Expecting an integer.");
                return true;
            }

            // Too small
            if (count <= 0)
            {
                // For a ushort, only 0 reaches this branch.
                ApplyResponse(HttpStatusCode.BadRequest, "Count is too small. Expecting an number greater than zero.");
                return true;
            }

            // Too large
            if (count > ushort.MaxValue)
            {
                ApplyResponse(HttpStatusCode.BadRequest, string.Format("Count is large. Expecting an number less than {0:###,###,##0}.", ushort.MaxValue));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Assigns and fills response.pushNotifications, so response must not be null. Returns
        /// false only for an unusable connection; a query failure sets response.error and still
        /// returns true, so callers check error as well.
        /// </summary>
        public bool AcquireNotifications(IDbConnection dataView, PendingPushNotificationsResponse response)
        {
            if (dataView == null || dataView.State != ConnectionState.Open)
            {
                response.error = "Data resource not available.";
                ApplyResponse(HttpStatusCode.InternalServerError, response.error);
                return false;
            }

            // A new list is assigned on each call, discarding anything the response held before.
            response.pushNotifications = new List<PushNotification>();
            IDbCommand cmd = dataView.CreateCommand();
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = "PROC_Acquire_Pending_Push_Notifications";
            IDataReader acquireResults = null;

            // Build parameters
            Utilities.AttachParam(cmd, "Batch", batch, DbType.String);
            // The raw count text is sent with type UInt16 and relies on AreMaxResultsInvalid
            // having accepted it.
            Utilities.AttachParam(cmd, "MaxResults", maxResults, DbType.UInt16);

            // Read records
            try
            {
                acquireResults = cmd.ExecuteReader();
                while (acquireResults != null && acquireResults.Read())
                {
                    // Seed
                    PushNotification pushNotification = new PushNotification();
                    // Each notification's responses and journal entries reach this object's
                    // subscribers through these handlers.
                    pushNotification.OnHttpResponse += new ApplyHttpResponse(ApplyResponse);
                    pushNotification.OnPostEntry += new PostEntry(PostEntry);

                    // Append
                    pushNotification.Assemble(acquireResults);

                    // Store as needed
                    if (!pushNotification.IsNotValid())
                        response.pushNotifications.Add(pushNotification);
                }
            }
            catch (Exception e)
            {
                // Notifications read before the failure remain in the list.
                response.error = "Unable to acquire pending push notifications.";
                ApplyResponse(HttpStatusCode.InternalServerError, response.error);
                PostEntry("SYSTEM:ERROR", string.Format("{0}: {1}", response.error, e.Message));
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
