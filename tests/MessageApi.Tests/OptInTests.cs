/*
 * Exercises the service's opt-in, verified, send and stop endpoints over HTTP. Each reply's status
 * is checked together with the texts the service hands the provider for a cell and the rows it
 * writes to client_cell and client_cell_dispatch. Every test makes its own merchant and takes a
 * new cell from Service.NewCell. MerchantAt places a merchant at a chosen local hour, and
 * AddConsentedCell seeds consent straight into the database so that send and stop can be tested
 * without a verify round trip. Cell numbers go into URLs without a country code but are stored and
 * queried with a leading 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace MessageApi.Tests
{
    /// <summary>
    /// Tests in one xUnit collection run one after another rather than in parallel, and all three
    /// test classes here use "service", so their calls to the one service and database never
    /// overlap.
    /// </summary>
    [Collection("service")]
    public class OptInTests
    {
        /// <summary>A merchant whose local hour (time_zone_offset) is the one given.</summary>
        private static Merchant MerchantAt(int localHour)
        {
            // The offset is the wanted hour minus the current UTC hour: at 17:00 UTC,
            // MerchantAt(12) gives -5 and MerchantAt(2) gives -15.
            return Service.NewMerchant(timeZoneOffset: localHour - DateTime.UtcNow.Hour);
        }

        /// <summary>Asserts the status, showing the reply when it differs.</summary>
        private static void Expect(int status, Reply reply)
        {
            // Assert.Equal would print only the two numbers; passing reply.ToString() as the
            // message puts the reply's own text into the failure output.
            Assert.True(status == reply.Status, reply.ToString());
        }

        private static void AddConsentedCell(Merchant m, string cell)
        {
            // The row has accepted account texts but not marketing. The number is stored with the
            // same leading 1 that every query here adds, and the label is fixed.
            Service.Scalar("INSERT INTO client_cell (client_id, cell, label, is_account, is_marketed, accepted_account) VALUES (@c, @n, 'Pat', 1, 0, NOW())",
                "@c", m.ClientId, "@n", "1" + cell);
        }

        [Fact]
        public void VerifyTextsTheOptInPrompt()
        {
            Merchant m = MerchantAt(12);
            string cell = Service.NewCell();
            // Both account and marketing consent are asked for, with one tag. Without prior
            // consent, the service answers with a YES prompt rather than a welcome.
            Reply r = Service.Call("POST", "verify/" + cell, m.UserAuth, "{\"label\":\"Pat\",\"account\":\"true\",\"marketing\":\"true\",\"tags\":[\"vip\"]}");
            Expect(200, r);
            // Assert.Single fails unless exactly one text went to the cell, so the verify call
            // must not text twice.
            string text = Assert.Single(Service.Texts(cell));
            Assert.Contains("Test Merchant: reply YES to receive account and promotional texts.", text);
            // The provider's record shows the sender as the merchant's DID with the 1 prefix.
            Assert.Contains("\"from\": \"1" + m.DId + "\"", text);
            // In MySQL the AND of two flags that are both 1 yields 1, and either flag being 0
            // yields 0, so this checks both pending flags at once.
            Assert.Equal(1L, Convert.ToInt64(Service.Scalar("SELECT pending_account_verify AND pending_market_verify FROM client_cell WHERE client_id = @c AND cell = @n", "@c", m.ClientId, "@n", "1" + cell)));
            // The prompt itself is recorded as a dispatch marked verification = 1.
            Assert.Equal(1L, Convert.ToInt64(Service.Scalar("SELECT COUNT(*) FROM client_cell_dispatch WHERE client_id = @c AND cell = @n AND verification = 1", "@c", m.ClientId, "@n", "1" + cell)));
            Assert.Equal("vip", Service.Scalar("SELECT t.tag FROM client_cell_tag t JOIN client_cell_tag_link l ON l.tag_id = t.tag_id JOIN client_cell c ON c.client_cell_id = l.client_cell_id WHERE c.cell = @n", "@n", "1" + cell));
        }

        [Fact]
        public void VerifyConsentRules()
        {
            Merchant m = MerchantAt(12);
            string cell = Service.NewCell();
            string consented = "{\"label\":\"Pat\",\"account\":\"true\",\"language\":\"es\",\"consent\":\"true\"}";
            // Prior consent needs the merchant's feature flag.
            Expect(400, Service.Call("POST", "verify/" + cell, m.UserAuth, consented));
            // A refused verify must not text the cell.
            Assert.Empty(Service.Texts(cell));
            // Employees must be users of the merchant.
            Expect(400, Service.Call("POST", "verify/" + cell, m.UserAuth, "{\"label\":\"Pat\",\"account\":\"true\",\"employees\":[\"nobody@example.com\"]}"));
            // The flag is turned on for this merchant only. The order matters, because the first
            // call above relied on the flag being off.
            Service.Scalar("UPDATE client SET enable_upload_opt_in_consent = 1 WHERE client_id = @c", "@c", m.ClientId);
            // With consent held, the welcome (in the cell's language) replaces the prompt.
            Expect(200, Service.Call("POST", "verify/" + cell, m.UserAuth, consented));
            // The cell was given language es, so the welcome is in Spanish. Assert.Single also
            // proves that the two refused calls above sent nothing.
            Assert.Contains("ahora recibe mensajes de cuenta de Test Merchant", Assert.Single(Service.Texts(cell)));
            // An already verified cell is answered 202 and texted nothing.
            Reply again = Service.Call("POST", "verify/" + cell, m.UserAuth, "{\"label\":\"Pat\",\"account\":\"true\"}");
            Expect(202, again);
            // Texts(cell) returns every text sent to the cell so far, so a single text still means
            // the 202 call added none.
            Assert.Single(Service.Texts(cell));
        }

        [Fact]
        public void VerifiedReportsTheOptInState()
        {
            Merchant m = MerchantAt(12);
            string cell = Service.NewCell();
            Expect(200, Service.Call("POST", "verify/" + cell, m.UserAuth, "{\"label\":\"Pat\",\"account\":\"true\"}"));
            // The read uses the merchant's Auth rather than UserAuth and asks for JSON, and the
            // body carries its booleans as strings.
            Reply pending = Service.Call("GET", "verified/" + cell, m.Auth, accept: "application/json");
            Expect(200, pending);
            Assert.Contains("\"verified\":\"false\"", pending.Body);
            Assert.Contains("\"confirmed\":\"true\"", pending.Body);
            // Setting is_account directly takes the place of the customer's YES, after which the
            // same read must report verified.
            Service.Scalar("UPDATE client_cell SET is_account = 1 WHERE client_id = @c AND cell = @n", "@c", m.ClientId, "@n", "1" + cell);
            Reply verified = Service.Call("GET", "verified/" + cell, m.Auth, accept: "application/json");
            Assert.Contains("\"verified\":\"true\"", verified.Body);
            Assert.Contains("\"label\":\"Pat\"", verified.Body);
        }

        [Fact]
        public void SendDeliversInPartsAndRecords()
        {
            Merchant m = MerchantAt(12);
            string cell = Service.NewCell();
            AddConsentedCell(m, cell);
            // Eight copies of the 31-character sentence joined by seven spaces make 255
            // characters, which the service sends as two texts.
            string text = string.Join(" ", Enumerable.Repeat("Your order is ready for pickup.", 8));
            Reply r = Service.Call("POST", "send/" + cell, m.UserAuth, "{\"message\":\"" + text + "\"}");
            Expect(200, r);
            List<string> parts = Service.Texts(cell);
            Assert.Equal(2, parts.Count);
            Assert.All(parts, p => Assert.Contains("Your order is ready", p));
            // One outbound dispatch row is written per part, not per message, each with the sender
            // name the query names.
            Assert.Equal(2L, Convert.ToInt64(Service.Scalar("SELECT COUNT(*) FROM client_cell_dispatch WHERE client_id = @c AND cell = @n AND inbound = 0 AND sender = 'Terry Tester'", "@c", m.ClientId, "@n", "1" + cell)));
            // A word longer than a part is cut inside it, also when the part before ends at a space.
            string word = new string('x', 170);
            Expect(200, Service.Call("POST", "send/" + cell, m.UserAuth, "{\"message\":\"" + word + "\"}"));
            Expect(200, Service.Call("POST", "send/" + cell, m.UserAuth, "{\"message\":\"" + new string('a', 150) + " " + word + "\"}"));
            // Texts accumulate per cell: the 2 parts above plus 5 from the two sends holding the
            // 170-character word.
            Assert.Equal(7, Service.Texts(cell).Count);
            // A comment is recorded without a DID when the merchant has none.
            Merchant bare = MerchantAt(12);
            // Removing every client_did row leaves this merchant with no DID to send from.
            Service.Scalar("DELETE FROM client_did WHERE client_id = @c", "@c", bare.ClientId);
            // The same number is seeded again as a separate client_cell row under this merchant's
            // client_id.
            AddConsentedCell(bare, cell);
            Expect(200, Service.Call("POST", "send/" + cell, bare.UserAuth, "{\"message\":\"Left a voicemail\",\"comment\":\"true\"}"));
            Assert.Equal(1L, Convert.ToInt64(Service.Scalar("SELECT COUNT(*) FROM client_cell_dispatch WHERE client_id = @c AND did IS NULL AND comment = 1", "@c", bare.ClientId)));
        }

        [Fact]
        public void StopMarksTheCellStoppedAndRefusesLaterSends()
        {
            Merchant m = MerchantAt(12);
            string cell = Service.NewCell();
            AddConsentedCell(m, cell);
            Expect(200, Service.Call("PUT", "stop/" + cell, m.UserAuth, "{}"));
            // The row is selected only once stop has cleared is_account.
            Assert.NotNull(Service.Scalar("SELECT stopped_account FROM client_cell WHERE client_id = @c AND cell = @n AND is_account = 0", "@c", m.ClientId, "@n", "1" + cell));
            Reply refused = Service.Call("POST", "send/" + cell, m.UserAuth, "{\"message\":\"Hello\"}");
            // Once a cell is stopped, a send is refused with 403, not 400.
            Expect(403, refused);
            // Neither the stop itself nor the refused send texts the cell.
            Assert.Empty(Service.Texts(cell));
        }

        [Fact]
        public void ErrorPaths()
        {
            Merchant m = MerchantAt(12);
            string cell = Service.NewCell();
            AddConsentedCell(m, cell);
            string verify = "{\"label\":\"Pat\",\"account\":\"true\"}";
            // Invalid cells: too few digits, and a number the provider answers as a landline.
            Expect(400, Service.Call("POST", "verify/12345", m.UserAuth, verify));
            // Ten digits is a valid length, so this refusal comes from the provider's lookup, not
            // from the digit count.
            Expect(400, Service.Call("POST", "verify/5550991234", m.UserAuth, verify));
            // A DID that is not the merchant's.
            Expect(403, Service.Call("POST", "send/" + cell, m.UserAuth, "{\"message\":\"Hello\",\"did\":\"5559999999\"}"));
            // An empty message.
            Expect(400, Service.Call("POST", "send/" + cell, m.UserAuth, "{\"message\":\"\"}"));
            // A variable name given twice.
            Reply twice = Service.Call("POST", "verify/" + Service.NewCell(), m.UserAuth, "{\"label\":\"Pat\",\"account\":\"true\",\"variables\":[{\"name\":\"a\",\"value\":\"1\"},{\"name\":\"a\",\"value\":\"2\"}]}");
            Expect(400, twice);
            Assert.Contains("is given more than once.", twice.Body);
            // Outside the sending hours (8AM to 9PM local).
            Merchant night = MerchantAt(2);
            string nightCell = Service.NewCell();
            // Consent is seeded so that the send below is refused for the hour alone, not for a
            // missing opt-in.
            AddConsentedCell(night, nightCell);
            // A verify to a fresh cell is refused by the same hour check, with a body naming the
            // hours.
            Reply blocked = Service.Call("POST", "verify/" + Service.NewCell(), night.UserAuth, verify);
            Expect(403, blocked);
            Assert.Contains("restricted to the hours", blocked.Body);
            Expect(403, Service.Call("POST", "send/" + nightCell, night.UserAuth, "{\"message\":\"Hello\"}"));
            // None of the refused calls texted either cell; the sends to cell in this test failed
            // on the foreign DID and on the empty message.
            Assert.Empty(Service.Texts(cell));
            Assert.Empty(Service.Texts(nightCell));
        }
    }
}
