/*
 * Queues outgoing mail as rows of mail_queue. The factory gives out an adapter over the caller's
 * connection. The caller then calls Initialize to set origin, subject, body and content type, adds
 * recipients, and calls Enqueue. Enqueue inserts the row and reads back its id in the same
 * command. Initialize empties the recipient list, so it must come before AddRecipient; calling it
 * again readies the adapter for another message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Zalneza.Common.Utils;

namespace Zalneza.Common.WebAppFramework.Mail
{
    public interface IQueueMessages : IDisposable
    {
        void Initialize(string subject, string body);
        void Initialize(string origin, string subject, string body);
        void Initialize(string origin, string subject, string body, string contentType);
        void AddRecipient(string recipient);
        string Enqueue();
    }

    public class MessageQueueFactory
    {
        private static readonly MessageQueueFactory instance = new MessageQueueFactory();

        public static MessageQueueFactory DefaultInstance()
        {
            return instance;
        }

        public IQueueMessages AcquireMessageQueue(string name, IDbConnection connection)
        {
            // The name is not used; each call returns a new adapter over the given connection.
            return new MessageQueueAdapter(connection);
        }
    }

    /// <summary>
    /// Queues a mail in the mail_queue table; sending it is another program's work.
    /// </summary>
    public class MessageQueueAdapter : IQueueMessages
    {
        /// <summary>
        /// Not readonly so that Dispose can drop it; after Dispose, Enqueue throws
        /// NullReferenceException.
        /// </summary>
        private IDbConnection connection;
        private string origin;
        private string subject;
        private string body;
        private string contentType;
        private readonly List<string> recipients = new List<string>();

        public MessageQueueAdapter(IDbConnection connection)
        {
            this.connection = connection;
        }

        public void Initialize(string subject, string body)
        {
            // With no origin given, the stored origin is NULL.
            Initialize(null, subject, body, null);
        }

        public void Initialize(string origin, string subject, string body)
        {
            Initialize(origin, subject, body, null);
        }

        public void Initialize(string origin, string subject, string body, string contentType)
        {
            this.origin = origin;
            this.subject = subject;
            this.body = body;
            // With no content type given, the message is plain text.
            this.contentType = contentType ?? "text/plain";
            // Clearing here keeps the previous message's recipients from carrying over.
            recipients.Clear();
        }

        /// <summary>
        /// Takes one address or a list separated by commas or semicolons.
        /// </summary>
        public void AddRecipient(string recipient)
        {
            if (string.IsNullOrEmpty(recipient)) { return; }
            foreach (string address in recipient.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)) {
                recipients.Add(address.Trim());
            }
        }

        /// <summary>
        /// Returns the queued message's id.
        /// </summary>
        public string Enqueue()
        {
            using (IDbCommand command = connection.CreateCommand()) {
                command.CommandType = CommandType.Text;
                // ExecuteScalar returns the first value of the first result set that has rows. The
                // INSERT returns none, so the value is the new row's id from LAST_INSERT_ID.
                command.CommandText = "INSERT INTO mail_queue (origin, subject, body, content_type, recipients) VALUES (@Origin, @Subject, @Body, @ContentType, @Recipients); SELECT LAST_INSERT_ID();";
                command.AttachParam("Origin", origin, DbType.String);
                command.AttachParam("Subject", subject, DbType.String);
                command.AttachParam("Body", body, DbType.String);
                command.AttachParam("ContentType", contentType, DbType.String);
                // Stored as one comma-joined column with duplicates kept; with no recipients, the
                // column holds an empty string.
                command.AttachParam("Recipients", string.Join(",", recipients), DbType.String);
                // Formatting turns any returned value into text, for example 42 into "42", and a
                // null into "".
                return string.Format("{0}", command.ExecuteScalar());
            }
        }

        public void Dispose()
        {
            // The connection is only dropped, not closed; it stays the caller's to dispose.
            recipients.Clear();
            connection = null;
        }
    }
}
