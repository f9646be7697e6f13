/*
 * Covers the per-user conversation routes: message pages and date-range history, window sessions,
 * cells awaiting a reply, recent cells, search, cell details and edits, new cells and their
 * variables. Most calls use the user's credentials (UserAuth). Calls that use only the merchant's
 * (Auth) are expected to fail with "User not provided.". Cells are stored with a leading 1 while
 * routes take the ten digits, so every SQL helper adds the 1 itself. Texts are seeded straight
 * into client_cell_dispatch, and each test then reads them back through the API in JSON.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace MessageApi.Tests
{
    [Collection("service")]
    public class ConversationTests
    {
        private const string Json = "application/json";

        /// <summary>A cell of the merchant, known to the provider as wireless; returns its 10 digits.</summary>
        private static string NewCell(Merchant m, string label, bool account = true, uint? userId = null)
        {
            // Whatever Unique returns is left-padded with zeros to seven characters and cut to its
            // first seven, so "42" becomes "0000042" and the cell "5550000042".
            string cell = "555" + Service.Unique("").PadLeft(7, '0').Substring(0, 7);
            // INSERT IGNORE lets a number already present in cell_confirmation pass without error.
            // A cell that is in cell_confirmation but not in client_cell is what the refusal test
            // uses to get 403.
            Service.Scalar("INSERT IGNORE INTO cell_confirmation (cell) VALUES (@c)", "@c", "1" + cell);
            Service.Scalar("INSERT INTO client_cell (client_id, cell, label, is_account, user_id) VALUES (@m, @c, @l, @a, @u)",
                "@m", m.ClientId, "@c", "1" + cell, "@l", label, "@a", account, "@u", userId);
            return cell;
        }

        /// <summary>
        /// Inserts one text and returns its id, which the paging calls use as the anchor. Inbound
        /// true means the text came from the cell. A null occurred falls back to NOW() through
        /// COALESCE.
        /// </summary>
        private static ulong Text(Merchant m, string cell, string message, bool inbound, uint? userId = null, string occurred = null)
        {
            return Convert.ToUInt64(Service.Scalar(
                "INSERT INTO client_cell_dispatch (client_id, cell, message, inbound, user_id, occurred) VALUES (@m, @c, @t, @i, @u, COALESCE(@o, NOW())); SELECT LAST_INSERT_ID();",
                "@m", m.ClientId, "@c", "1" + cell, "@t", message, "@i", inbound, "@u", userId, "@o", occurred));
        }

        /// <summary>
        /// The route shape is cell/count/anchor id/direction. With count 2 and anchor 0 "after",
        /// only the newest two texts come back, oldest first. Before the third text with count 1
        /// gives only the second. After the first text both later texts are expected.
        /// </summary>
        [Fact]
        public void MessagesGivesTheLatestTextsAndPagesAroundAnId()
        {
            Merchant m = Service.NewMerchant();
            string cell = NewCell(m, "Pat");
            ulong first = Text(m, cell, "first text", false, m.UserId);
            Text(m, cell, "second text", true);
            ulong third = Text(m, cell, "third text", false, m.UserId);

            Reply latest = Service.Call("GET", "messages/" + cell + "/2/0/after", m.UserAuth, accept: Json);
            Assert.Equal(200, latest.Status);
            Assert.DoesNotContain("first text", latest.Body);
            Assert.True(latest.Body.IndexOf("second text") < latest.Body.IndexOf("third text"), latest.Body);
            Assert.Contains("\"direction\":\"in\"", latest.Body);
            // The sender of an outbound text is expected to be the name of the user who sent it.
            Assert.Contains("\"sender\":\"Terry Tester\"", latest.Body);

            Reply before = Service.Call("GET", "messages/" + cell + "/1/" + third + "/before", m.UserAuth, accept: Json);
            Assert.Equal(200, before.Status);
            Assert.Contains("second text", before.Body);
            Assert.DoesNotContain("first text", before.Body);

            Reply after = Service.Call("GET", "messages/" + cell + "/1/" + first + "/after", m.UserAuth, accept: Json);
            Assert.Equal(200, after.Status);
            Assert.Contains("second text", after.Body);
            Assert.Contains("third text", after.Body);
        }

        [Fact]
        public void HistoryGivesTheTextsOfADateRange()
        {
            // Offset 0 keeps the stored times and the range boundaries on the same clock. The
            // "sent" value then comes back exactly as seeded, in ISO form with a T.
            Merchant m = Service.NewMerchant(timeZoneOffset: 0);
            string cell = NewCell(m, "Pat");
            Text(m, cell, "january text", false, m.UserId, "2024-01-10 12:00:00");
            Text(m, cell, "february text", true, null, "2024-02-10 12:00:00");

            // The bounds are yyyyMMddHHmmss and cover the first month only, so the text from the
            // next month must be left out.
            Reply r = Service.Call("GET", "message/history/" + cell + "/20240101000000/20240131235959", m.UserAuth, accept: Json);
            Assert.Equal(200, r.Status);
            Assert.Contains("january text", r.Body);
            Assert.Contains("\"sent\":\"2024-01-10T12:00:00\"", r.Body);
            Assert.DoesNotContain("february text", r.Body);
        }

        /// <summary>
        /// The open window is seeded at 40,50 and visible. The waiting cell's only text is outbound
        /// from this user, so it is expected in both recents and awaits. Its empty account number
        /// comes out as an empty string.
        /// </summary>
        [Fact]
        public void UiGivesTheUsersWindowsRecentsAndAwaits()
        {
            Merchant m = Service.NewMerchant();
            string open = NewCell(m, "Open Window");
            string waiting = NewCell(m, "Waiting Cell");
            Service.Scalar("INSERT INTO user_cell_session (client_id, user_id, client_cell_id, x, y, visible) SELECT @m, @u, client_cell_id, 40, 50, 1 FROM client_cell WHERE client_id = @m AND cell = @c",
                "@m", m.ClientId, "@u", m.UserId, "@c", "1" + open);
            Text(m, open, "hello from the cell", true);
            Text(m, waiting, "please reply", false, m.UserId);

            Reply r = Service.Call("GET", "ui", m.UserAuth, accept: Json);
            Assert.Equal(200, r.Status);
            Assert.Contains("\"sessions\":[{", r.Body);
            // Numbers in these JSON replies are strings, so x is checked as "40".
            Assert.Contains("\"x\":\"40\"", r.Body);
            Assert.Contains("\"message\":\"hello from the cell\"", r.Body);
            Assert.Contains("\"recents\":[{\"account_number\":\"\",\"cell\":\"" + waiting + "\"", r.Body);
            Assert.Contains("\"awaits\":[{\"account_number\":\"\",\"cell\":\"" + waiting + "\"", r.Body);
        }

        [Fact]
        public void UiModifyOpensAndMovesTheWindow()
        {
            Merchant m = Service.NewMerchant();
            string cell = NewCell(m, "Pat");

            // The PUT opens a session for a cell that had none and stores the given position and
            // flags. Visible false is expected to be stored as 0.
            Reply r = Service.Call("PUT", "ui/" + cell, m.UserAuth, "{\"x\":\"10\",\"y\":\"20\",\"rank\":\"3\",\"visible\":\"false\"}");
            Assert.Equal(200, r.Status);
            // The expected string lists x, y, rank, visible and whether closed is still NULL:
            // "10,20,3,0,1" means the window is hidden but open. The rank column is backquoted
            // because MySQL can treat rank as a reserved word.
            Assert.Equal("10,20,3,0,1", Service.Scalar(
                "SELECT CONCAT_WS(',', s.x, s.y, s.`rank`, s.visible, s.closed IS NULL) FROM user_cell_session s WHERE s.user_id = @u", "@u", m.UserId));
        }

        [Fact]
        public void UiDiscardClosesTheWindow()
        {
            Merchant m = Service.NewMerchant();
            string cell = NewCell(m, "Pat");
            Service.Scalar("INSERT INTO user_cell_session (client_id, user_id, client_cell_id) SELECT @m, @u, client_cell_id FROM client_cell WHERE client_id = @m AND cell = @c",
                "@m", m.ClientId, "@u", m.UserId, "@c", "1" + cell);

            // DELETE is expected to close the session by setting closed, not to remove its row.
            Reply r = Service.Call("DELETE", "ui/" + cell, m.UserAuth);
            Assert.Equal(200, r.Status);
            Assert.Equal(1L, Convert.ToInt64(Service.Scalar("SELECT COUNT(*) FROM user_cell_session WHERE user_id = @u AND closed IS NOT NULL", "@u", m.UserId)));
        }

        /// <summary>
        /// The answered cell ends with an inbound text and must not be listed. The waiting cell has
        /// two outbound texts after its last inbound one, which matches the expected count of 2. It
        /// belongs to this user, so it is expected as primary. Its confirmation row makes it
        /// verified.
        /// </summary>
        [Fact]
        public void AwaitsListsCellsAwaitingAReply()
        {
            Merchant m = Service.NewMerchant();
            string answered = NewCell(m, "Answered");
            string waiting = NewCell(m, "Waiting", userId: m.UserId);
            Text(m, answered, "question", false, m.UserId);
            Text(m, answered, "answer", true);
            Text(m, waiting, "hello", true);
            Text(m, waiting, "did you get it?", false, m.UserId);
            Text(m, waiting, "anyone?", false, m.UserId);

            Reply r = Service.Call("GET", "awaits", m.UserAuth, accept: Json);
            Assert.Equal(200, r.Status);
            Assert.DoesNotContain("Answered", r.Body);
            Assert.Contains("\"count\":\"2\"", r.Body);
            Assert.Contains("\"message\":\"anyone?\"", r.Body);
            Assert.Contains("\"primary\":\"true\"", r.Body);
            Assert.Contains("\"verified\":\"true\"", r.Body);
        }

        /// <summary>
        /// Only cells the user sent a text to count as recents. A cell that only texted in must not
        /// appear.
        /// </summary>
        [Fact]
        public void RecentsListsCellsTheUserTexted()
        {
            Merchant m = Service.NewMerchant();
            string texted = NewCell(m, "Texted");
            string other = NewCell(m, "Not Texted");
            Text(m, texted, "hi", false, m.UserId);
            Text(m, other, "hi from the cell", true);

            Reply r = Service.Call("GET", "recents", m.UserAuth, accept: Json);
            Assert.Equal(200, r.Status);
            Assert.Contains("\"cell\":\"" + texted + "\"", r.Body);
            Assert.DoesNotContain(other, r.Body);
        }

        /// <summary>
        /// The search term travels in the If-Match header. "Smith" matches the label. The last
        /// seven digits match the number, because the shared 555 prefix is cut off so the term does
        /// not also hit the other cell.
        /// </summary>
        [Fact]
        public void CellsFindsCellsByTheIfMatchInquiry()
        {
            Merchant m = Service.NewMerchant();
            string smith = NewCell(m, "Alex Smith");
            NewCell(m, "Jo Brown", account: false);

            Reply byLabel = Service.Call("GET", "cells", m.UserAuth, accept: Json, headers: new Dictionary<string, string> { { "If-Match", "Smith" } });
            Assert.Equal(200, byLabel.Status);
            Assert.Contains("\"cell\":\"" + smith + "\"", byLabel.Body);
            Assert.Contains("\"verified\":\"true\"", byLabel.Body);
            Assert.DoesNotContain("Brown", byLabel.Body);

            Reply byNumber = Service.Call("GET", "cells", m.UserAuth, accept: Json, headers: new Dictionary<string, string> { { "If-Match", smith.Substring(3) } });
            Assert.Contains("Alex Smith", byNumber.Body);
            Assert.DoesNotContain("Brown", byNumber.Body);
        }

        [Fact]
        public void CellGivesTheCellsDetails()
        {
            Merchant m = Service.NewMerchant();
            string cell = NewCell(m, "Pat Doe");
            Text(m, cell, "are you there", false, m.UserId);

            // The last text is outbound, so the cell is expected as awaiting. It was added as an
            // account cell, and no error is expected.
            Reply r = Service.Call("GET", "cell/" + cell, m.UserAuth, accept: Json);
            Assert.Equal(200, r.Status);
            Assert.Contains("\"label\":\"Pat Doe\"", r.Body);
            Assert.Contains("\"accepts_account\":\"true\"", r.Body);
            Assert.Contains("\"awaiting\":\"true\"", r.Body);
            Assert.Contains("\"error\":\"\"", r.Body);
        }

        [Fact]
        public void CellModifyWritesTheGivenChanges()
        {
            Merchant m = Service.NewMerchant();
            string cell = NewCell(m, "Old Label");

            // One PUT changes the label, the account number, the awaiting flag (stored as cleared
            // = 1), the tags and the variables.
            Reply r = Service.Call("PUT", "cell/" + cell, m.UserAuth,
                "{\"label\":\"New Label\",\"account_number\":\"A-17\",\"awaiting\":\"false\",\"tags\":[\"vip\"],\"variables\":[{\"name\":\"amountdue\",\"value\":\"9.99\"},{\"name\":\"firstname\",\"value\":\"José\"}]}");
            Assert.Equal(200, r.Status);
            // The joins reach the tag through its link row. The result holds a single line only
            // because the cell has exactly one tag.
            Assert.Equal("New Label|A-17|1|vip", Service.Scalar(
                "SELECT CONCAT_WS('|', c.label, c.account_number, c.cleared, t.tag) FROM client_cell c JOIN client_cell_tag_link k ON k.client_cell_id = c.client_cell_id JOIN client_cell_tag t ON t.tag_id = k.tag_id WHERE c.client_id = @m",
                "@m", m.ClientId));
            Assert.Contains("amountdue", (string)Service.Scalar("SELECT variables FROM client_cell WHERE client_id = @m", "@m", m.ClientId));
            // A variable given on a cell is also expected to record its value as the client-wide
            // example.
            Assert.Equal("9.99", Service.Scalar("SELECT example FROM client_variable WHERE client_id = @m AND name = 'amountdue'", "@m", m.ClientId));
            // A later change keeps the stored variables as they were written.
            Assert.Equal(200, Service.Call("PUT", "cell/" + cell, m.UserAuth, "{\"label\":\"Newer Label\"}").Status);
            Assert.Contains("José", (string)Service.Scalar("SELECT variables FROM client_cell WHERE client_id = @m", "@m", m.ClientId));

            // A new cell number whose confirmation can't be sent (no DID) answers with the reason.
            Merchant bare = Service.NewMerchant();
            // With its DIDs deleted, the merchant has no number to send the confirmation of a new
            // cell number from. The call is expected to fail with 500 and pass the sending error
            // through in the body.
            Service.Scalar("DELETE FROM client_did WHERE client_id = @c", "@c", bare.ClientId);
            Reply unsent = Service.Call("PUT", "cell/" + NewCell(bare, "Pat"), bare.UserAuth, "{\"cell\":\"" + Service.NewCell() + "\"}");
            Assert.Equal(500, unsent.Status);
            Assert.Contains("FromSMS is missing or invalid.", unsent.Body);
        }

        [Fact]
        public void CellInitAddsTheCellWithTagsAndVariables()
        {
            Merchant m = Service.NewMerchant();
            // The number is built like NewCell's but nothing is inserted, so the POST has to
            // create the cell.
            string cell = "555" + Service.Unique("").PadLeft(7, '0').Substring(0, 7);

            Reply r = Service.Call("POST", "cell/" + cell, m.UserAuth,
                "{\"label\":\"Pat New\",\"tags\":[\"new\"],\"variables\":[{\"name\":\"firstname\",\"value\":\"Pat\"}]}", Json);
            Assert.Equal(200, r.Status);
            Assert.Equal("Pat New|new", Service.Scalar(
                "SELECT CONCAT_WS('|', c.label, t.tag) FROM client_cell c JOIN client_cell_tag_link k ON k.client_cell_id = c.client_cell_id JOIN client_cell_tag t ON t.tag_id = k.tag_id WHERE c.client_id = @m AND c.cell = @c",
                "@m", m.ClientId, "@c", "1" + cell));
            Assert.Equal("Pat", Service.Scalar("SELECT example FROM client_variable WHERE client_id = @m AND name = 'firstname'", "@m", m.ClientId));

            // The XML form: a userId element is not the caller's to set.
            string xmlCell = Service.NewCell();
            // The XML body uses its own namespace and includes a userId. The check that follows
            // expects both dispatched_by and user_id to stay NULL, which IFNULL renders as "-|-".
            Reply xml = Service.Call("POST", "cell/" + xmlCell, m.UserAuth,
                "<cellInitRequest xmlns=\"https://api.textsms.example/sms/\"><label>Pat Xml</label><userId>999</userId></cellInitRequest>", contentType: "text/xml");
            Assert.Equal(200, xml.Status);
            Assert.Equal("-|-", Service.Scalar("SELECT CONCAT_WS('|', IFNULL(dispatched_by, '-'), IFNULL(user_id, '-')) FROM client_cell WHERE client_id = @m AND cell = @c AND label = 'Pat Xml'", "@m", m.ClientId, "@c", "1" + xmlCell));

            // A variable without a name, or a name given twice, is refused.
            Reply nameless = Service.Call("POST", "cell/" + xmlCell, m.UserAuth, "{\"label\":\"Pat\",\"variables\":[{\"value\":\"1\"}]}");
            Assert.Equal(400, nameless.Status);
            Assert.Contains("Variable name is missing or empty.", nameless.Body);
            Reply twice = Service.Call("POST", "cell/" + xmlCell, m.UserAuth, "{\"label\":\"Pat\",\"variables\":[{\"name\":\"a\",\"value\":\"1\"},{\"name\":\"a\",\"value\":\"2\"}]}");
            Assert.Equal(400, twice.Status);
            Assert.Contains("is given more than once.", twice.Body);
        }

        [Fact]
        public void VariablesGivesTheCellsVariables()
        {
            Merchant m = Service.NewMerchant();
            string cell = NewCell(m, "Pat");
            // Variables are stored as Key/Value pairs but are expected back as name/value objects,
            // with the non-ASCII value intact.
            Service.Scalar("UPDATE client_cell SET variables = '[{\"Key\":\"amountdue\",\"Value\":\"12.50\"},{\"Key\":\"firstname\",\"Value\":\"José\"}]' WHERE client_id = @m", "@m", m.ClientId);

            Reply r = Service.Call("GET", "variables/" + cell, m.UserAuth, accept: Json);
            Assert.Equal(200, r.Status);
            Assert.Contains("{\"name\":\"amountdue\",\"value\":\"12.50\"}", r.Body);
            Assert.Contains("{\"name\":\"firstname\",\"value\":\"José\"}", r.Body);
        }

        /// <summary>
        /// A five-digit cell gives 400. A confirmed number that is not this client's cell gives
        /// 403. An unknown direction, a non-numeric anchor or a count of 21 gives 400. "Before"
        /// anchor 0 gives 400. A start after the end, a short timestamp or month 13 also gives 400.
        /// </summary>
        [Fact]
        public void ConversationReadsRefuseBadCellsCountsIdsAndDates()
        {
            Merchant m = Service.NewMerchant();
            string cell = NewCell(m, "Pat");
            string unknown = "555" + Service.Unique("").PadLeft(7, '0').Substring(0, 7);
            Service.Scalar("INSERT IGNORE INTO cell_confirmation (cell) VALUES (@c)", "@c", "1" + unknown);

            Assert.Equal(400, Service.Call("GET", "messages/12345/5/0/after", m.UserAuth).Status);
            Assert.Equal(403, Service.Call("GET", "messages/" + unknown + "/5/0/after", m.UserAuth).Status);
            Assert.Equal(403, Service.Call("GET", "cell/" + unknown, m.UserAuth).Status);
            Assert.Equal(400, Service.Call("GET", "messages/" + cell + "/5/0/sideways", m.UserAuth).Status);
            Assert.Equal(400, Service.Call("GET", "messages/" + cell + "/5/abc/after", m.UserAuth).Status);
            Assert.Equal(400, Service.Call("GET", "messages/" + cell + "/21/0/after", m.UserAuth).Status);
            Assert.Equal(400, Service.Call("GET", "messages/" + cell + "/5/0/before", m.UserAuth).Status);
            Assert.Equal(400, Service.Call("GET", "message/history/" + cell + "/20240201000000/20240101000000", m.UserAuth).Status);
            Assert.Equal(400, Service.Call("GET", "message/history/" + cell + "/202401/20240101000000", m.UserAuth).Status);
            Assert.Equal(400, Service.Call("GET", "message/history/" + cell + "/20241301000000/20241401000000", m.UserAuth).Status);
        }

        [Fact]
        public void UserOperationsRefuseAMissingUserOrBadInput()
        {
            Merchant m = Service.NewMerchant();
            string cell = NewCell(m, "Pat");

            // Each of these reads needs a user. With only the merchant's credentials they answer
            // 400 and say the user is missing.
            foreach (string path in new[] { "ui", "recents", "cells", "cell/" + cell }) {
                Reply r = Service.Call("GET", path, m.Auth);
                Assert.Equal(400, r.Status);
                Assert.Contains("User not provided.", r.Body);
            }
            Assert.Equal(400, Service.Call("PUT", "ui/" + cell, m.Auth, "{}").Status);
            Assert.Equal(400, Service.Call("DELETE", "ui/" + cell, m.Auth).Status);
            // A non-numeric position, an awaiting value other than true or false, and a
            // two-character search term are each refused with 400.
            Assert.Equal(400, Service.Call("PUT", "ui/" + cell, m.UserAuth, "{\"x\":\"left\"}").Status);
            Assert.Equal(400, Service.Call("PUT", "cell/" + cell, m.UserAuth, "{\"awaiting\":\"maybe\"}").Status);
            Assert.Equal(400, Service.Call("GET", "cells", m.UserAuth, headers: new Dictionary<string, string> { { "If-Match", "ab" } }).Status);
        }
    }
}
