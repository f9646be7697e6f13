/*
 * Drives the broadcast and upload endpoints of a running service and checks what it writes back.
 * Each test makes its own merchant and seeds rows with SQL through Service.Scalar, passing
 * parameters as name/value pairs. It then calls routes through Service.Call and checks the status,
 * the response body, and the rows or queued mail the service leaves. The order under test is add
 * or seed, list as pending, mark as processing, then complete. A repeated processing or complete
 * call is expected to answer 409. The "service" collection puts these classes in one xUnit
 * collection, so xUnit runs them one after another, not in parallel.
 */
using System;
using System.Text.RegularExpressions;
using Xunit;

namespace MessageApi.Tests
{
    /// <summary>
    /// Broadcasts and uploads as the worker program takes them: pending lists, recipients or
    /// cells, processing, complete with the statistics mail.
    /// </summary>
    [Collection("service")]
    public class BroadcastTests
    {
        /// <summary>
        /// This JSON fragment is appended to every complete body. It gives a fixed start and
        /// completion time thirty minutes apart, so that only the counts vary between calls.
        /// </summary>
        private const string Times = "\"started\":\"2024-03-01T10:00:00\",\"completed\":\"2024-03-01T10:30:00\"";

        /// <summary>
        /// Inserts an account cell labelled "Label " plus its number and returns the number
        /// unchanged. The id comes from LAST_INSERT_ID in the same batch. The tag link is an INSERT
        /// ... SELECT that looks the tag up by text for this client. If the tag does not exist yet,
        /// it inserts nothing and no error is raised.
        /// </summary>
        private static string NewCell(Merchant m, string cell, string tag)
        {
            object id = Service.Scalar("INSERT INTO client_cell (client_id, cell, label, is_account) VALUES (@c, @n, @l, 1); SELECT LAST_INSERT_ID();",
                "@c", m.ClientId, "@n", cell, "@l", "Label " + cell);
            // A null tag leaves the cell untagged. The recipients test relies on that untagged
            // cell being left out.
            if (tag != null) {
                Service.Scalar("INSERT INTO client_cell_tag_link (client_cell_id, tag_id) SELECT @i, tag_id FROM client_cell_tag WHERE client_id = @c AND tag = @t",
                    "@i", id, "@c", m.ClientId, "@t", tag);
            }
            return cell;
        }

        /// <summary>
        /// Inserts a broadcast with the fixed message 'Hello' and the account flag set. The new id
        /// is returned as a string ready to splice into routes. A null notify leaves the broadcast
        /// without a statistics mail address.
        /// </summary>
        private static string NewBroadcast(Merchant m, string notify = null)
        {
            return Convert.ToString(Service.Scalar(
                "INSERT INTO client_cell_broadcast (client_id, user_id, message, is_account, notify) VALUES (@c, @u, 'Hello', 1, @n); SELECT LAST_INSERT_ID();",
                "@c", m.ClientId, "@u", m.UserId, "@n", notify));
        }

        /// <summary>
        /// A "N"-format GUID has 32 hex digits, and the suffix brings the queue id to 40
        /// characters. UploadChecks sends a 40-character id containing a hyphen and expects 400, so
        /// length alone does not make an id valid.
        /// </summary>
        private static string NewUpload(Merchant m, string notify = null)
        {
            string queueId = Guid.NewGuid().ToString("N") + "a1b2c3d4";
            // The file name is the queue id plus ".csv". Both the pending list and the completion
            // mail are expected to show it.
            Service.Scalar("INSERT INTO cell_queue_meta (queue_id, client_id, user_id, opt_in, opt_accept, file, notify) VALUES (@q, @c, @u, 'account', 1, @f, @n)",
                "@q", queueId, "@c", m.ClientId, "@u", m.UserId, "@f", queueId + ".csv", "@n", notify);
            return queueId;
        }

        /// <summary>
        /// The broadcast asks for tag "VIP" while the stored tag is 'vip'. Only the tagged cell is
        /// expected among the recipients, so the tag lookup is expected to ignore case.
        /// </summary>
        [Fact]
        public void BroadcastIsAddedThenListedPendingWithItsRecipients()
        {
            Merchant m = Service.NewMerchant();
            // The tag has to exist before NewCell runs, or the link insert finds no tag_id.
            Service.Scalar("INSERT INTO client_cell_tag (client_id, tag) VALUES (@c, 'vip')", "@c", m.ClientId);
            // Prefixing 1 and 2 to the merchant's DId gives two distinct numbers that belong to
            // this merchant alone.
            string tagged = NewCell(m, "1" + m.DId, "vip");
            string untagged = NewCell(m, "2" + m.DId, null);

            Reply added = Service.Call("POST", "broadcast", m.UserAuth,
                "{\"message\":\"Sale today\",\"language\":\"en\",\"account\":\"true\",\"tags\":\"VIP\",\"notify\":\"boss@example.com\"}",
                "application/json");
            Assert.Equal(200, added.Status);
            // The id is read from the JSON reply with a regex. An empty group means no id came
            // back, which the next assertion catches.
            string id = Regex.Match(added.Body, "\"id\":(\\d+)").Groups[1].Value;
            Assert.NotEqual("", id);

            // The pending list is fetched without credentials and answers in XML. It is expected
            // to carry the message and the merchant's DId.
            Reply pending = Service.Call("GET", "broadcasts/pending/500", null);
            Assert.Equal(200, pending.Status);
            Assert.Contains("<broadcast_id>" + id + "</broadcast_id>", pending.Body);
            Assert.Contains("Sale today", pending.Body);
            Assert.Contains(m.DId, pending.Body);

            // Recipients are read with the merchant's credentials (Auth), whereas the add used the
            // user's (UserAuth).
            Reply recipients = Service.Call("GET", "broadcast/" + id + "/recipients", m.Auth);
            Assert.Equal(200, recipients.Status);
            Assert.Contains(tagged, recipients.Body);
            Assert.DoesNotContain(untagged, recipients.Body);
        }

        /// <summary>
        /// After the first processing call, a second one answers 409 with an explanatory message.
        /// The broadcast is also expected to have left the pending list.
        /// </summary>
        [Fact]
        public void BroadcastProcessingTwiceIsAConflict()
        {
            Merchant m = Service.NewMerchant();
            string id = NewBroadcast(m);
            Assert.Equal(200, Service.Call("PUT", "broadcast/" + id + "/processing", m.Auth, "").Status);
            Reply again = Service.Call("PUT", "broadcast/" + id + "/processing", m.Auth, "");
            Assert.Equal(409, again.Status);
            Assert.Contains("already marked for processing", again.Body);
            Assert.DoesNotContain("<broadcast_id>" + id + "</broadcast_id>", Service.Call("GET", "broadcasts/pending/500", null).Body);
        }

        /// <summary>
        /// Completing the broadcast queues a statistics mail to the notify address. The mail shows
        /// counts with thousands separators (1234 as "1,234"), the broadcast's tags and the
        /// merchant name. Completing it again answers 409.
        /// </summary>
        [Fact]
        public void BroadcastCompleteQueuesTheStatisticsMail()
        {
            Merchant m = Service.NewMerchant();
            // A unique address lets the mail_queue lookup by recipients find only this test's
            // mail.
            string notify = Service.Unique("boss") + "@example.com";
            string id = NewBroadcast(m, notify);
            // LAST_INSERT_ID in the second statement is the id of the tag inserted just before it.
            // This links the new 'vip' tag to the broadcast without a second round trip.
            Service.Scalar("INSERT INTO client_cell_tag (client_id, tag) VALUES (@c, 'vip'); INSERT INTO cell_broadcast_tag (broadcast_id, tag_id) VALUES (@b, LAST_INSERT_ID())",
                "@c", m.ClientId, "@b", id);

            Reply complete = Service.Call("PUT", "broadcast/" + id + "/complete", m.Auth, "{\"cells\":\"1234\",\"sent\":\"1200\"," + Times + "}");
            Assert.Equal(200, complete.Status);
            string body = Convert.ToString(Service.Scalar("SELECT body FROM mail_queue WHERE recipients = @r", "@r", notify));
            Assert.Contains("Cells: 1,234", body);
            Assert.Contains("Sent: 1,200", body);
            Assert.Contains("Tags: vip", body);
            Assert.Contains("Test Merchant", body);

            // The counts differ from the first call, yet the state check is still expected to
            // refuse with 409.
            Assert.Equal(409, Service.Call("PUT", "broadcast/" + id + "/complete", m.Auth, "{\"cells\":\"1\",\"sent\":\"1\"," + Times + "}").Status);
        }

        /// <summary>
        /// A queued cell row carries a label, a language, comma-separated tags and variables as a
        /// JSON array of Key/Value pairs. The cells route is expected to return each of them,
        /// including the non-ASCII value.
        /// </summary>
        [Fact]
        public void UploadIsListedPendingWithItsCells()
        {
            Merchant m = Service.NewMerchant();
            string queueId = NewUpload(m);
            Service.Scalar("INSERT INTO cell_queue (queue_id, cell, label, language, tags, variables) VALUES (@q, '15557654321', 'Pat', 'es', 'vip,new', '[{\"Key\":\"amountdue\",\"Value\":\"9.99\"},{\"Key\":\"firstname\",\"Value\":\"José\"}]')",
                "@q", queueId);

            Reply pending = Service.Call("GET", "uploads/pending/500", null);
            Assert.Equal(200, pending.Status);
            Assert.Contains("<queue_id>" + queueId + "</queue_id>", pending.Body);
            Assert.Contains(queueId + ".csv", pending.Body);

            Reply cells = Service.Call("GET", "upload/" + queueId + "/cells", m.Auth);
            Assert.Equal(200, cells.Status);
            Assert.Contains("15557654321", cells.Body);
            Assert.Contains("Pat", cells.Body);
            Assert.Contains("new", cells.Body);
            Assert.Contains("9.99", cells.Body);
            Assert.Contains("José", cells.Body);
        }

        /// <summary>
        /// This mirrors the broadcast case: the second processing mark on the same queue id answers
        /// 409 with the same message.
        /// </summary>
        [Fact]
        public void UploadProcessingTwiceIsAConflict()
        {
            Merchant m = Service.NewMerchant();
            string queueId = NewUpload(m);
            Assert.Equal(200, Service.Call("PUT", "upload/" + queueId + "/processing", m.Auth, "").Status);
            Reply again = Service.Call("PUT", "upload/" + queueId + "/processing", m.Auth, "");
            Assert.Equal(409, again.Status);
            Assert.Contains("already marked for processing", again.Body);
        }

        /// <summary>
        /// Completing an upload records how many cells were added and mails the statistics.
        /// </summary>
        [Fact]
        public void UploadCompleteQueuesTheStatisticsMail()
        {
            Merchant m = Service.NewMerchant();
            string notify = Service.Unique("boss") + "@example.com";
            string queueId = NewUpload(m, notify);

            Reply complete = Service.Call("PUT", "upload/" + queueId + "/complete", m.Auth,
                "{\"cells\":\"2500\",\"found\":\"500\",\"dispatched\":\"1999\"," + Times + "}");
            Assert.Equal(200, complete.Status);
            // The expected 2000 matches cells minus found (2500 − 500). It is not the dispatched
            // count of 1999.
            Assert.Equal(2000, Convert.ToInt32(Service.Scalar("SELECT added FROM cell_queue_meta WHERE queue_id = @q", "@q", queueId)));
            string body = Convert.ToString(Service.Scalar("SELECT body FROM mail_queue WHERE recipients = @r", "@r", notify));
            // The large counts appear with thousands separators ("2,500", "1,999"), and the file
            // name is part of the body.
            Assert.Contains("Cells: 2,500", body);
            Assert.Contains("Found: 500", body);
            Assert.Contains("Dispatched: 1,999", body);
            Assert.Contains(queueId + ".csv", body);
        }

        /// <summary>
        /// These are the refusals for broadcast routes. A non-numeric id or id 0 gives 400, while
        /// another merchant's broadcast gives 404. Sent greater than cells gives 400.
        /// </summary>
        [Fact]
        public void BroadcastChecks()
        {
            Merchant m = Service.NewMerchant();
            Merchant other = Service.NewMerchant();
            Assert.Equal(400, Service.Call("GET", "broadcast/abc/recipients", m.Auth).Status);
            Assert.Equal(400, Service.Call("PUT", "broadcast/0/processing", m.Auth, "").Status);
            Assert.Equal(404, Service.Call("GET", "broadcast/" + NewBroadcast(other) + "/recipients", m.Auth).Status);

            string id = NewBroadcast(m);
            Assert.Equal(400, Service.Call("PUT", "broadcast/" + id + "/complete", m.Auth, "{\"cells\":\"1\",\"sent\":\"2\"," + Times + "}").Status);

            // Each POST is refused with 400 for one reason: an empty message, an unknown tag,
            // account set to false, a malformed notify address, or a DID the service does not
            // know. A DID that belongs to another merchant gives 403 instead.
            Assert.Equal(400, Service.Call("POST", "broadcast", m.UserAuth, "{\"message\":\"\",\"language\":\"en\",\"account\":\"true\"}").Status);
            Assert.Equal(400, Service.Call("POST", "broadcast", m.UserAuth, "{\"message\":\"Hi\",\"language\":\"en\",\"account\":\"true\",\"tags\":\"nosuchtag\"}").Status);
            Assert.Equal(400, Service.Call("POST", "broadcast", m.UserAuth, "{\"message\":\"Hi\",\"language\":\"en\",\"account\":\"false\"}").Status);
            Assert.Equal(400, Service.Call("POST", "broadcast", m.UserAuth, "{\"message\":\"Hi\",\"language\":\"en\",\"account\":\"true\",\"notify\":\"not-an-email\"}").Status);
            Assert.Equal(400, Service.Call("POST", "broadcast", m.UserAuth, "{\"message\":\"Hi\",\"language\":\"en\",\"account\":\"true\",\"did\":\"123\"}").Status);
            Assert.Equal(403, Service.Call("POST", "broadcast", m.UserAuth, "{\"message\":\"Hi\",\"language\":\"en\",\"account\":\"true\",\"did\":\"" + other.DId + "\"}").Status);
        }

        /// <summary>
        /// The id "abc123" is too short, and 39 letters plus a hyphen has the right length but a
        /// bad character; both give 400. Another merchant's upload gives 404. A found count above
        /// the cells count gives 400.
        /// </summary>
        [Fact]
        public void UploadChecks()
        {
            Merchant m = Service.NewMerchant();
            Assert.Equal(400, Service.Call("GET", "upload/abc123/cells", m.Auth).Status);
            Assert.Equal(400, Service.Call("GET", "upload/" + new string('a', 39) + "-/cells", m.Auth).Status);
            Assert.Equal(404, Service.Call("GET", "upload/" + NewUpload(Service.NewMerchant()) + "/cells", m.Auth).Status);

            string queueId = NewUpload(m);
            Assert.Equal(400, Service.Call("PUT", "upload/" + queueId + "/complete", m.Auth, "{\"cells\":\"1\",\"found\":\"2\",\"dispatched\":\"0\"," + Times + "}").Status);
        }
    }
}
