/*
 * Builds the list of cells queued under one upload for a client by running
 * PROC_Acquire_Queued_Cells and turning each row into an UploadedCell. Assemble checks its inputs
 * first, sets error, raises OnHttpResponse with a 500 or 400 status and returns false on failure.
 * On success it returns true, with cells holding only the rows that passed IsNotValid. Each child
 * cell's events are wired to this object's handlers, so their notices reach the same subscribers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Net;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Zalneza;
using Zalneza.Common.Utils;

namespace Zalneza.TextmaxxPro.Api
{
    [DataContract(Name = "uploadedCellsResponse", Namespace = "https://api.smsgateway.example/sms/")]
    public class UploadedCellsResponse
    {
        [XmlElement(ElementName = "error")]
        [DataMember(Name = "error")]
        public String error = String.Empty;

        [XmlElement(ElementName = "cells")]
        [DataMember(Name = "cells")]
        public List<UploadedCell> cells;

        public event PostEntry OnPostEntry;
        public event ApplyHttpResponse OnHttpResponse;

        public UploadedCellsResponse()
        {
            // cells starts empty rather than null, so it serializes as an empty list when no rows
            // qualify.
            cells = new List<UploadedCell>();
        }

        public Boolean Assemble(IDbConnection dataView, String queueId, UInt32 clientId)
        {
            // The connection must already be open; Assemble neither opens nor closes it.
            if (dataView == null || dataView.State != ConnectionState.Open)
            {
                error = "Data resource not available.";
                ApplyResponse(HttpStatusCode.InternalServerError, error);
                return false;
            }
            if (String.IsNullOrEmpty(queueId))
            {
                error = "Upload (queue) identity could not be determined while assembling the meta data.";
                ApplyResponse(HttpStatusCode.BadRequest, error);
                return false;
            }
            // clientId is unsigned, so this test is true only for zero.
            if (clientId <= 0)
            {
                error = "Client identity could not be determined.";
                ApplyResponse(HttpStatusCode.BadRequest, error);
                return false;
            }

            IDbCommand command = dataView.CreateCommand();
            command.CommandType = CommandType.StoredProcedure;
            command.CommandText = "PROC_Acquire_Queued_Cells";
            IDataReader reader = null;
            Utilities.AttachParam(command, "QueueId", queueId, DbType.String);
            Utilities.AttachParam(command, "ClientId", clientId, DbType.UInt32);
            try
            {
                // If a row throws part way through, the cells already added stay in the list even
                // though false is returned.
                reader = command.ExecuteReader();
                while (reader != null && reader.Read())
                {
                    UploadedCell cell = new UploadedCell();
                    cell.OnHttpResponse += new ApplyHttpResponse(ApplyResponse);
                    cell.OnPostEntry += new PostEntry(PostEntry);
                    cell.Assemble(reader);
                    // Rows whose Assemble failed or lacked cell or label are skipped silently,
                    // with no error recorded.
                    if (!cell.IsNotValid())
                        cells.Add(cell);
                }
            }
            catch (Exception e)
            {
                error = "Unable to acquire uploaded cells.";
                ApplyResponse(HttpStatusCode.InternalServerError, error);
                // The journal gets the SYSTEM:ERROR action with the exception message appended to
                // the error text.
                PostEntry("SYSTEM:ERROR", String.Format("{0}: {1}", error, e.Message));
                return false;
            }
            finally
            {
                // The reader and command are released in finally on both the success path and the
                // failure path.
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
            return true;
        }

        /// <summary>
        /// Raises OnPostEntry only when a subscriber exists; the same holds for ApplyResponse
        /// below.
        /// </summary>
        private void PostEntry(String action, String message)
        {
            if (OnPostEntry == null) return;
            OnPostEntry(action, message);
        }

        private void ApplyResponse(HttpStatusCode statusCode, String message)
        {
            if (OnHttpResponse == null) return;
            OnHttpResponse(statusCode, message);
        }
    }
}
