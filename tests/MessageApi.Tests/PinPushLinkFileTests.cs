/*
 * Checks the one-time PIN, push queue, link shortener and file store endpoints. XML replies are
 * read through Value, and side effects are checked in the texts, the database and the files the
 * provider writes beside its log. A PIN is added by POST otpn and verified by its id and pin. Push
 * notifications seeded in the database are claimed in a named batch by push/pending and then
 * marked delivered one at a time, each call signed by PushKey over an identity built from its
 * path.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;
using Zalneza.Common.Utils;

namespace MessageApi.Tests
{
    [Collection("service")]
    public class PinPushLinkFileTests
    {
        /// <summary>
        /// The directory of the provider log, where links.log and stored files are looked for.
        /// </summary>
        private static readonly string ProviderData = Path.GetDirectoryName(Service.ProviderLog);

        /// <summary>The text of the first element named name in an XML reply.</summary>
        private static string Value(string xml, string name)
        {
            // Matching on LocalName ignores XML namespaces. A missing element gives null rather
            // than throwing, which LinkAndFileChecks relies on.
            XElement element = XDocument.Parse(xml).Descendants().FirstOrDefault(e => e.Name.LocalName == name);
            return element == null ? null : element.Value;
        }

        /// <summary>What the push callers send: Basic, then base64 of the SHA1 hash of the identity.</summary>
        private static string PushKey(string identity)
        {
            // Identities join a path value to the operation, as batch + "-push-pending" or id +
            // "-push-delivered", so a key works only for the batch or id it was made for, as
            // PushChecks shows.
            return Service.Basic(Utilities.SHA1Hash(identity));
        }

        [Fact]
        public void PinIsTextedThenVerified()
        {
            Merchant m = Service.NewMerchant();
            string cell = Service.NewCell();
            // The cell is passed with its leading 1, and no body is sent.
            Reply added = Service.Call("POST", "otpn/1" + cell, m.Auth);
            Assert.True(added.Status == 200, added.ToString());
            string id = Value(added.Body, "id"), pin = Value(added.Body, "pin");
            Assert.Matches("^[0-9]{6}$", pin);
            string texted = Service.Texts(cell).Last();
            Assert.Contains(pin, texted);

            Reply verified = Service.Call("GET", "otpn/" + id + "/" + pin, m.Auth);
            Assert.Equal(200, verified.Status);
            Assert.Equal("true", Value(verified.Body, "found"));
            // Adding one modulo 1000000 always gives a different six-digit PIN: 123456 becomes
            // 123457, 999999 wraps to 000000, and D6 keeps leading zeros.
            string wrong = ((int.Parse(pin) + 1) % 1000000).ToString("D6");
            Reply refused = Service.Call("GET", "otpn/" + id + "/" + wrong, m.Auth);
            // A wrong PIN is not an HTTP error; it is reported as found false with status 200.
            Assert.Equal(200, refused.Status);
            Assert.Equal("false", Value(refused.Body, "found"));
        }

        [Fact]
        public void RequestsWithoutContentTypeReachTheOperations()
        {
            Merchant m = Service.NewMerchant();
            string cell = Service.NewCell();
            Reply added = Service.Call("POST", "otpn/1" + cell, m.Auth);
            Assert.Equal(200, added.Status);
            Assert.Matches("^[0-9]{6}$", Value(added.Body, "pin"));
            // contentType: null sends the JSON body with no Content-Type header, and the reply is
            // a 400 whose body names the header.
            Reply refused = Service.Call("POST", "received/" + cell, m.Auth, "{\"message\":\"hello\",\"did\":\"" + m.DId + "\"}", contentType: null);
            Assert.Equal(400, refused.Status);
            Assert.Contains("Ensure the Content-Type header is present.", refused.Body);
            Assert.Equal(200, Service.Call("GET", "variables", m.Auth).Status);
        }

        [Fact]
        public void QueuedPushIsHandedOutThenMarkedDelivered()
        {
            Merchant m = Service.NewMerchant();
            string token = Service.Unique("device");
            // The device belongs to the merchant's user and has a unique token, which picks this
            // notification out of a pending list other tests may share.
            object deviceId = Service.Scalar("INSERT INTO user_device (user_id, token, provider) VALUES (@u, @t, 'PP_APPLE'); SELECT LAST_INSERT_ID();",
                "@u", m.UserId, "@t", token);
            string pushId = Convert.ToString(Service.Scalar(
                "INSERT INTO push_notification (user_id, device_id, client_cell_id, did, sender, alert) VALUES (@u, @d, 0, @did, '15551230000', 'Running late'); SELECT LAST_INSERT_ID();",
                "@u", m.UserId, "@d", deviceId, "@did", m.DId));
            string batch = Service.Unique("batch");

            // Up to 500 notifications may be handed out, so the token, not the position,
            // identifies this one.
            Reply pending = Service.Call("GET", "push/pending/" + batch + "/500", PushKey(batch + "-push-pending"));
            Assert.True(pending.Status == 200, pending.ToString());
            XElement mine = XDocument.Parse(pending.Body).Descendants().Single(e => e.Name.LocalName == "notification" && Value(e.ToString(), "token") == token);
            Assert.Equal(pushId, Value(mine.ToString(), "id"));
            Assert.Equal("Running late", Value(mine.ToString(), "alert"));
            // Handing a notification out writes the batch name into its row.
            Assert.Equal(batch, Service.Scalar("SELECT batch FROM push_notification WHERE push_id = @p", "@p", pushId));

            Reply marked = Service.Call("PUT", "push/" + pushId + "/delivered", PushKey(pushId + "-push-delivered"));
            Assert.True(marked.Status == 200, marked.ToString());
            Assert.Equal("true", Value(marked.Body, "marked"));
            // Marking the same push delivered a second time gives 409.
            Assert.Equal(409, Service.Call("PUT", "push/" + pushId + "/delivered", PushKey(pushId + "-push-delivered")).Status);
            // A delivered push is no longer handed out for the batch.
            Assert.DoesNotContain(token, Service.Call("GET", "push/pending/" + batch + "/500", PushKey(batch + "-push-pending")).Body);
        }

        [Fact]
        public void LinkIsShortened()
        {
            Merchant m = Service.NewMerchant();
            // A unique query value makes the log line searched for below belong to this run.
            string url = "https://pay.example.com/invoice?id=" + Service.Unique("");
            Reply shortened = Service.Call("POST", "link/shorten", m.Auth, "{\"url\":\"" + url + "\",\"campaign\":\"spring\"}");
            Assert.True(shortened.Status == 200, shortened.ToString());
            string link = Value(shortened.Body, "url");
            Assert.StartsWith("http://127.0.0.1:8085/s/", link);
            // The code is the last path segment of the short link.
            string code = link.Substring(link.LastIndexOf('/') + 1);
            // The provider logs each shortened link with its code and the full URL on one line.
            Assert.Contains(File.ReadAllLines(Path.Combine(ProviderData, "links.log")),
                line => line.Contains("\"code\": \"" + code + "\"") && line.Contains(url));
        }

        [Fact]
        public void FileIsStored()
        {
            Merchant m = Service.NewMerchant();
            // data is the base64 of the file's bytes, and the assertion at the end shows they are
            // hello world.
            Reply stored = Service.Call("POST", "file/store", m.Auth, "{\"file_name\":\"note.txt\",\"data\":\"aGVsbG8gd29ybGQ=\"}");
            Assert.True(stored.Status == 200, stored.ToString());
            string link = Value(stored.Body, "url");
            Assert.StartsWith("http://127.0.0.1:8085/files/", link);
            // The link's path, without its leading slash, is where the file lands under
            // ProviderData, so /files/x maps to ProviderData/files/x.
            string saved = Path.Combine(ProviderData, new Uri(link).AbsolutePath.TrimStart('/'));
            Assert.Equal("hello world", File.ReadAllText(saved));
        }

        [Fact]
        public void PinChecks()
        {
            Merchant m = Service.NewMerchant();
            // A PIN must be exactly six digits: five digits, seven digits, and a letter among
            // digits are each refused.
            Assert.Equal(400, Service.Call("GET", "otpn/1/12345", m.Auth).Status);
            Assert.Equal(400, Service.Call("GET", "otpn/1/1234567", m.Auth).Status);
            Assert.Equal(400, Service.Call("GET", "otpn/1/12a456", m.Auth).Status);
            // An id of 0 is refused even with a well-formed PIN.
            Assert.Equal(400, Service.Call("GET", "otpn/0/123456", m.Auth).Status);
            // Adding a PIN needs a full cell number, and 12345 is refused.
            Assert.Equal(400, Service.Call("POST", "otpn/12345", m.Auth).Status);
        }

        [Fact]
        public void PushChecks()
        {
            string batch = Service.Unique("batch");
            string key = PushKey(batch + "-push-pending");
            // A key over the bare batch name, without the -push-pending suffix, is refused with
            // 401.
            Assert.Equal(401, Service.Call("GET", "push/pending/" + batch + "/5", PushKey(batch)).Status);
            // Counts of 0, a word and 70000 are refused, while
            // QueuedPushIsHandedOutThenMarkedDelivered shows 500 accepted.
            Assert.Equal(400, Service.Call("GET", "push/pending/" + batch + "/0", key).Status);
            Assert.Equal(400, Service.Call("GET", "push/pending/" + batch + "/many", key).Status);
            Assert.Equal(400, Service.Call("GET", "push/pending/" + batch + "/70000", key).Status);
            string longBatch = new string('b', 41);
            // A 41-character batch is refused with 400 even with a key that matches it.
            Assert.Equal(400, Service.Call("GET", "push/pending/" + longBatch + "/5", PushKey(longBatch + "-push-pending")).Status);
            // A key made for push 8 is refused for push 7.
            Assert.Equal(401, Service.Call("PUT", "push/7/delivered", PushKey("8-push-delivered")).Status);
            // A push id that does not exist gives 409, the same as one already delivered.
            Assert.Equal(409, Service.Call("PUT", "push/999999999/delivered", PushKey("999999999-push-delivered")).Status);
        }

        [Fact]
        public void LinkAndFileChecks()
        {
            Merchant m = Service.NewMerchant();
            // A value that is not a URL and a missing url are both answered 400.
            Assert.Equal(400, Service.Call("POST", "link/shorten", m.Auth, "{\"url\":\"not a link\"}").Status);
            Assert.Equal(400, Service.Call("POST", "link/shorten", m.Auth, "{\"campaign\":\"spring\"}").Status);
            Reply noData = Service.Call("POST", "file/store", m.Auth, "{\"file_name\":\"empty.txt\"}");
            // A file with no data fails with 500 and an error element in place of url.
            Assert.Equal(500, noData.Status);
            Assert.Null(Value(noData.Body, "url"));
            Assert.Equal("Unable to store the image or document remotely.", Value(noData.Body, "error"));
        }
    }
}
