/*
 * Sends inbound texts to the received route and checks how the service reacts. The cases are the
 * verify reply, STOP, SUBSCRIBE, HELP, a client keyword, an unknown cell treated as a sales lead,
 * card and routing masking, DID notifications, device pushes and refusals. Each test seeds rows
 * with SQL, posts one text as the merchant, then inspects the replies Service.Texts gives for the
 * cell, client_cell, logged dispatches, mail_queue or push_notification. Cells are stored with a
 * leading 1, so the helpers prefix it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;
using Zalneza.Common.Database;
using Zalneza.TextmaxxPro.Api;

namespace MessageApi.Tests
{
    [Collection("service")]
    public class InboundTests
    {
        /// <summary>
        /// The message is placed in the JSON without escaping, so a caller wanting quotes must pass
        /// them already escaped. Doubled braces in the format string are literal braces.
        /// </summary>
        private static Reply Receive(Merchant m, string cell, string message)
        {
            return Service.Call("POST", "received/" + cell, m.Auth, string.Format("{{\"message\":\"{0}\",\"did\":\"{1}\"}}", message, m.DId));
        }

        /// <summary>
        /// The column and value fragments are spliced in after label and must start with a comma,
        /// for example ", is_account" and ", 1".
        /// </summary>
        private static void AddCell(Merchant m, string cell, string columns, string values)
        {
            Service.Scalar(string.Format("INSERT INTO client_cell (client_id, cell, label{0}) VALUES (@c, @n, 'Pat'{1})", columns, values),
                "@c", m.ClientId, "@n", "1" + cell);
        }

        /// <summary>
        /// The where fragment is wrapped in parentheses so that an OR inside it cannot widen the
        /// count past this client and cell.
        /// </summary>
        private static long Count(Merchant m, string cell, string where)
        {
            return Convert.ToInt64(Service.Scalar("SELECT COUNT(*) FROM client_cell_dispatch WHERE client_id = @c AND cell = @n AND (" + where + ")",
                "@c", m.ClientId, "@n", "1" + cell));
        }

        /// <summary>
        /// The column may be any expression, so a condition comes back as 1 or 0. When the cell has
        /// no row the result is null, which ReceivedRefusals relies on.
        /// </summary>
        private static object CellValue(Merchant m, string cell, string column)
        {
            return Service.Scalar("SELECT " + column + " FROM client_cell WHERE client_id = @c AND cell = @n", "@c", m.ClientId, "@n", "1" + cell);
        }

        [Fact]
        public void VerifyReplyOptsTheCellInWithTheKeywordsWelcome()
        {
            Merchant m = Service.NewMerchant();
            string cell = Service.NewCell();
            // The cell waits for a verify reply matching 'yes|y'. Receiving "Yes please" is
            // expected to confirm the account, clear the pending flag and set accepted_account.
            AddCell(m, cell, ", verify_with, pending_account_verify", ", 'yes|y', 1");
            long keywordId = Convert.ToInt64(Service.Scalar("INSERT INTO client_keyword (client_id, keyword, welcome_message) VALUES (@c, 'CLUB', 'Welcome to the club!'); SELECT LAST_INSERT_ID();", "@c", m.ClientId));
            // The utilization row ties the cell to the keyword whose welcome text is expected as
            // the only reply. It is also the row marked as welcomed.
            Service.Scalar("INSERT INTO client_keyword_utilization (keyword_id, cell) VALUES (@k, @n)", "@k", keywordId, "@n", "1" + cell);
            Assert.Equal(200, Receive(m, cell, "Yes please").Status);
            Assert.Contains("Welcome to the club!", Assert.Single(Service.Texts(cell)));
            Assert.Equal(1L, Convert.ToInt64(CellValue(m, cell, "is_account = 1 AND pending_account_verify = 0 AND accepted_account IS NOT NULL")));
            Assert.Equal(1L, Convert.ToInt64(Service.Scalar("SELECT welcomed FROM client_keyword_utilization WHERE keyword_id = @k", "@k", keywordId)));
            Assert.Equal(1L, Count(m, cell, "inbound = 1 AND keyword = 1 AND subscribe = 1 AND message = 'Yes please'"));
        }

        [Fact]
        public void StopEndsTheCellsConsent()
        {
            Merchant m = Service.NewMerchant();
            string cell = Service.NewCell();
            AddCell(m, cell, ", is_account, accepted_account", ", 1, NOW()");
            // A capitalised "Stop" is expected to end the account consent. It should send the
            // unsubscribe notice and log the inbound text as a stop.
            Assert.Equal(200, Receive(m, cell, "Stop").Status);
            Assert.Contains("Test Merchant: you are unsubscribed", Assert.Single(Service.Texts(cell)));
            Assert.Equal(1L, Convert.ToInt64(CellValue(m, cell, "is_account = 0 AND stopped_account IS NOT NULL")));
            Assert.Equal(1L, Count(m, cell, "inbound = 1 AND stop = 1"));
        }

        [Fact]
        public void SubscribeRestoresAStoppedCell()
        {
            Merchant m = Service.NewMerchant();
            string cell = Service.NewCell();
            // Accepted two days ago and stopped one day ago, so the cell starts as stopped.
            // Subscribe is expected to set it back to an account cell and clear stopped_account.
            AddCell(m, cell, ", accepted_account, stopped_account", ", NOW() - INTERVAL 2 DAY, NOW() - INTERVAL 1 DAY");
            Assert.Equal(200, Receive(m, cell, "subscribe").Status);
            Assert.Contains("is now subscribed to account texts from Test Merchant", Assert.Single(Service.Texts(cell)));
            Assert.Equal(1L, Convert.ToInt64(CellValue(m, cell, "is_account = 1 AND stopped_account IS NULL")));
            Assert.Equal(1L, Count(m, cell, "inbound = 1 AND subscribe = 1"));
        }

        [Fact]
        public void HelpTextsTheHelpMessage()
        {
            Merchant m = Service.NewMerchant();
            string cell = Service.NewCell();
            AddCell(m, cell, ", is_account, accepted_account", ", 1, NOW()");
            Assert.Equal(200, Receive(m, cell, "help").Status);
            Assert.Contains("Test Merchant: for help call (555) 000-1111.", Assert.Single(Service.Texts(cell)));
            Assert.Equal(1L, Count(m, cell, "inbound = 1 AND help = 1"));
            // Besides the help text itself, the reply is expected to be logged as an outbound
            // dispatch with sender 'SYSTEM'.
            Assert.Equal(1L, Count(m, cell, "inbound = 0 AND sender = 'SYSTEM' AND message LIKE 'Test Merchant: for help call%'"));
        }

        [Fact]
        public void UnknownCellIsAddedAndAnsweredAsASalesLead()
        {
            Merchant m = Service.NewMerchant();
            string cell = Service.NewCell();
            // With no row for the number, the service is expected to add the cell with neither
            // flag set, reply with a verification text and mail the merchant's user.
            Assert.Equal(200, Receive(m, cell, "Do you sell widgets?").Status);
            Assert.Contains("Test Merchant: thank you for your text.", Assert.Single(Service.Texts(cell)));
            Assert.Equal(0L, Convert.ToInt64(CellValue(m, cell, "is_account + is_marketed")));
            Assert.Equal(1L, Count(m, cell, "inbound = 1 AND message = 'Do you sell widgets?'"));
            Assert.Equal(1L, Count(m, cell, "inbound = 0 AND verification = 1 AND message LIKE 'Test Merchant: thank you%'"));
            // Only the last four digits are matched, so the check does not depend on how the
            // number is written in the mail.
            Assert.Equal("terry@example.com", Service.Scalar("SELECT recipients FROM mail_queue WHERE body LIKE @b", "@b", "%" + cell.Substring(6) + "% has just texted 'Do you sell widgets?'%"));
        }

        [Fact]
        public void ClientKeywordOptsInRepliesCountsAndTellsItsUsers()
        {
            Merchant m = Service.NewMerchant();
            string cell = Service.NewCell();
            // The keyword is stored as 'Join', and its reply holds a [@clientname] placeholder
            // that the merchant name should replace.
            long keywordId = Convert.ToInt64(Service.Scalar(
                "INSERT INTO client_keyword (client_id, did, keyword, account, reply) VALUES (@c, @d, 'Join', 1, 'Thanks for joining [@clientname]'); SELECT LAST_INSERT_ID();",
                "@c", m.ClientId, "@d", m.DId));
            Service.Scalar("INSERT INTO client_keyword_notify (keyword_id, user_id) VALUES (@k, @u)", "@k", keywordId, "@u", m.UserId);
            // The text " join " differs in case and has surrounding spaces, yet it is expected to
            // hit the keyword. It should make the cell an account cell, count one use and mail the
            // user listed to be told.
            Assert.Equal(200, Receive(m, cell, " join ").Status);
            Assert.Contains("Thanks for joining Test Merchant", Assert.Single(Service.Texts(cell)));
            Assert.Equal(1L, Convert.ToInt64(CellValue(m, cell, "is_account")));
            Assert.Equal(1L, Convert.ToInt64(Service.Scalar("SELECT utilized FROM client_keyword_utilization WHERE keyword_id = @k AND cell = @n", "@k", keywordId, "@n", "1" + cell)));
            Assert.Equal("terry@example.com", Service.Scalar("SELECT recipients FROM mail_queue WHERE subject = 'ATTN: Join just received' AND body LIKE @b", "@b", "%" + cell.Substring(6) + "%"));
        }

        [Fact]
        public void CardAndRoutingNumbersAreMaskedAndTheSenderTold()
        {
            Merchant m = Service.NewMerchant();
            string cell = Service.NewCell();
            AddCell(m, cell, ", is_account, accepted_account", ", 1, NOW()");
            Assert.Equal(200, Receive(m, cell, "card 4111111111111111 routing 011000015").Status);
            // The stored inbound text has the card masked except its last four and the routing
            // number fully masked. The next check confirms no raw number was kept anywhere.
            Assert.Equal(1L, Count(m, cell, "inbound = 1 AND message = 'card ************1111 routing *********'"));
            Assert.Equal(0L, Count(m, cell, "message LIKE '%4111111111111111%' OR message LIKE '%011000015%'"));
            List<string> told = Service.Texts(cell);
            // One notice per kind of number is expected, card first, and the routing notice
            // carries a phone number to call.
            Assert.Equal(2, told.Count);
            Assert.Contains("A card number was detected in the message.", told[0]);
            Assert.Contains("A bank routing number was detected in the message.", told[1]);
            Assert.Contains("Please call (555) 000-1111", told[1]);
        }

        /// <summary>
        /// Builds one notification row from named fields and saves it through DIdNotification.Pack
        /// on a database connection. The assertion fails the test if Pack reports false. The using
        /// block disposes the connection.
        /// </summary>
        private static void AddNotification(Merchant m, string type, string recipient, string method, string contentType, string subject, string content)
        {
            NameValueCollection row = new NameValueCollection {
                { "client_id", m.ClientId.ToString() }, { "did", m.DId }, { "type", type }, { "recipient", recipient },
                { "method", method }, { "content_type", contentType }, { "subject", subject }, { "content", content },
            };
            using (IDbConnection connection = DbConnectionFactory.DefaultInstance().AcquireDbConnection()) {
                Assert.True(new DIdNotification(row).Pack(connection));
            }
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free port. Stopping the probe frees it so the
            // HttpListener below can bind to it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        [Fact]
        public async Task DIdNotificationsAreMailedAndPostedToTheirWebService()
        {
            Merchant m = Service.NewMerchant();
            string cell = Service.NewCell();
            int port = FreePort();
            // The mail subject and body use the [@cell], [@cellformatted] and [@message]
            // placeholders.
            AddNotification(m, "DNT_EMAIL", "alerts@example.com", null, "text/plain", "Text from [@cell]", "[@cellformatted] wrote: [@message]");
            // For the web service, the first line of content is expected to become the X-Hook-Key
            // header and the rest the JSON body. The URL also takes the cell through [@cell].
            AddNotification(m, "DNT_WEB_SERVICE", string.Format("http://127.0.0.1:{0}/hook/[@cell]", port), "POST", "application/json",
                null, "X-Hook-Key: abc123\n{\"from\":\"[@cell]\",\"text\":\"[@message]\"}");
            using (HttpListener listener = new HttpListener()) {
                listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
                listener.Start();
                // The listener waits on another thread for a single call. It records the method,
                // path, hook header, content type and body, then answers "ok".
                Task<string[]> heard = Task.Run(() => {
                    HttpListenerContext call = listener.GetContext();
                    string body = new StreamReader(call.Request.InputStream).ReadToEnd();
                    string[] seen = { call.Request.HttpMethod, call.Request.Url.AbsolutePath, call.Request.Headers["X-Hook-Key"], call.Request.ContentType, body };
                    using (StreamWriter writer = new StreamWriter(call.Response.OutputStream)) { writer.Write("ok"); }
                    return seen;
                });
                // The C# literal sends say \"hello\" inside the JSON, so the received message is
                // say "hello" with real quotes.
                Assert.Equal(200, Receive(m, cell, "say \\\"hello\\\"").Status);
                // Racing the listener against a ten-second delay keeps the test from hanging.
                // Assert.Same fails if the delay finishes first.
                Assert.Same(heard, await Task.WhenAny(heard, Task.Delay(10000)));
                // The posted body is expected to JSON-escape the quotes of the message. The mail
                // body below keeps them plain.
                Assert.Equal(new[] { "POST", "/hook/" + cell, "abc123", "application/json", "{\"from\":\"" + cell + "\",\"text\":\"say \\\"hello\\\"\"}" }, await heard);
            }
            // The formatted cell splits the ten digits 3-3-4, so 5551234567 becomes "(555)
            // 123-4567".
            Assert.Equal("alerts@example.com", Service.Scalar("SELECT recipients FROM mail_queue WHERE subject = @s AND body = @b",
                "@s", "Text from " + cell, "@b", string.Format("({0}) {1}-{2} wrote: say \"hello\"", cell.Substring(0, 3), cell.Substring(3, 3), cell.Substring(6))));
        }

        [Fact]
        public void InboundTextIsQueuedForEachOpenDeviceOfTheClientsUsers()
        {
            Merchant m = Service.NewMerchant();
            string cell = Service.NewCell();
            // Two devices are seeded for the user, and the second is already closed. Only the open
            // one should get a queued push.
            long deviceId = Convert.ToInt64(Service.Scalar("INSERT INTO user_device (user_id, token, provider) VALUES (@u, @t, 'apns'); SELECT LAST_INSERT_ID();",
                "@u", m.UserId, "@t", Service.Unique("device")));
            Service.Scalar("INSERT INTO user_device (user_id, token, provider, closed) VALUES (@u, @t, 'apns', NOW())", "@u", m.UserId, "@t", Service.Unique("device"));
            Assert.Equal(200, Receive(m, cell, "Running late").Status);
            // Each pushed row is joined as user, device, DID and sender (both with the leading 1)
            // and alert text. GROUP_CONCAT would add a comma-separated second row, which makes the
            // equality fail if more than one push is queued.
            Assert.Equal(string.Format("{0}|{1}|1{2}|1{3}|Running late", m.UserId, deviceId, m.DId, cell),
                Service.Scalar("SELECT GROUP_CONCAT(CONCAT_WS('|', p.user_id, p.device_id, p.did, p.sender, p.alert)) FROM push_notification p JOIN client_cell c ON c.client_cell_id = p.client_cell_id WHERE c.client_id = @c AND p.delivered IS NULL",
                    "@c", m.ClientId));
        }

        [Fact]
        public void ReceivedRefusals()
        {
            Merchant m = Service.NewMerchant();
            // A landline (the provider stand-in's 1555099 numbers) is not a confirmed cell.
            Assert.Equal(400, Receive(m, "5550991234", "hello").Status);
            string cell = Service.NewCell();
            // Each case gives a different refusal. Cut-off JSON gives 400. A body without a
            // message gives 400 with its reason. A DID that is not the merchant's gives 403.
            Assert.Equal(400, Service.Call("POST", "received/" + cell, m.Auth, "{\"message\":").Status);
            Reply noMessage = Service.Call("POST", "received/" + cell, m.Auth, "{\"did\":\"" + m.DId + "\"}");
            Assert.Equal(400, noMessage.Status);
            Assert.Contains("No message contents found.", noMessage.Body);
            Assert.Equal(403, Service.Call("POST", "received/" + cell, m.Auth, "{\"message\":\"hello\",\"did\":\"5550000001\"}").Status);
            // No refused call may leave a cell row or any reply text behind.
            Assert.Null(CellValue(m, cell, "client_cell_id"));
            Assert.Empty(Service.Texts(cell));
        }
    }
}
