/*
 * Exercises the user, user search and device sign-in endpoints by seeding client users directly,
 * then checking both the replies and the rows left in client_user and user_device. NewUser gives
 * each seeded user the password "pw", stored as GenerateHash("pw", clientId), which is why
 * sign-ins use /pw. Device builds the headers of a mobile sign-in: a device token, an
 * X-Mobility-Id derived from token and login, and an iPhone user agent. The tests cover field
 * validation, cross-client isolation, login uniqueness across clients and administrative users
 * acting for another client.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Xunit;
using Zalneza.Common.Utils;

namespace MessageApi.Tests
{
    [Collection("service")]
    public class UserTests
    {
        /// <summary>
        /// With this agent, a successful sign-in is expected to record the opened device's provider
        /// as PP_APPLE.
        /// </summary>
        private const string IPhone = "Mozilla/5.0 (iPhone; CPU iPhone OS 16_0 like Mac OS X) AppleWebKit/605.1.15 (KHTML, like Gecko) Mobile/15E148";

        private static uint NewUser(uint clientId, string login, string token, string first = "Ann", string last = "Alpha", bool administrative = false)
        {
            // The stored gatekey depends on the client id as well as the password, so tests
            // compare against GenerateHash with the same client id.
            return Convert.ToUInt32(Service.Scalar(
                "INSERT INTO client_user (client_id, token, first_name, last_name, login, email_address, administrative, gatekey) VALUES (@c, @t, @f, @l, @g, 'ann@example.com', @a, @k); SELECT LAST_INSERT_ID();",
                "@c", clientId, "@t", token, "@f", first, "@l", last, "@g", login, "@a", administrative, "@k", Utilities.GenerateHash("pw", clientId)));
        }

        private static Dictionary<string, string> Device(string token, string login)
        {
            return new Dictionary<string, string> {
                { "X-Device-Token", token }, { "X-Mobility-Id", Utilities.SHA1Hash(token, login) }, { "User-Agent", IPhone } };
        }

        [Fact]
        public void UsersSearchesTheClientsUsersByFilters()
        {
            Merchant m = Service.NewMerchant();
            string ann = Service.Unique("ann"), bob = Service.Unique("bob");
            NewUser(m.ClientId, ann, Service.Unique("t"), "Annabel", "Alpha");
            NewUser(m.ClientId, bob, Service.Unique("t"), "Bob", "Beta");
            string other = Service.Unique("ann");
            NewUser(Service.NewMerchant().ClientId, other, Service.Unique("t"), "Annabel", "Alpha");

            // "Annab" matches "Annabel" as a prefix, and the identically named user of another
            // client must stay out of the results.
            Reply byName = Service.Call("GET", "users?first_name=Annab", m.UserAuth);
            Assert.Equal(200, byName.Status);
            Assert.Contains(ann, byName.Body);
            Assert.DoesNotContain(bob, byName.Body);
            Assert.DoesNotContain(other, byName.Body);

            // The same filters can come in the If-Match header as name=value pairs joined by "|";
            // "Bet" matches "Beta" as a partial last name.
            Reply byHeader = Service.Call("GET", "users", m.UserAuth, headers: new Dictionary<string, string> { { "If-Match", "last_name=Bet|login=" + bob } });
            Assert.Equal(200, byHeader.Status);
            Assert.Contains(bob, byHeader.Body);
            Assert.DoesNotContain(ann, byHeader.Body);
        }

        [Fact]
        public void UserAddReadModifyDiscard()
        {
            Merchant m = Service.NewMerchant();
            string login = Service.Unique("carl");
            Reply added = Service.Call("POST", "user", m.UserAuth,
                "{\"first_name\":\"Carl\",\"last_name\":\"Cole\",\"login\":\"" + login + "\",\"password\":\"secret1\",\"email_address\":\"carl@example.com\",\"cell\":\"5551234567\"}",
                "application/json");
            Assert.Equal(200, added.Status);
            // If the reply carries no id, this is an empty string and the later queries and calls
            // fail instead.
            string id = Regex.Match(added.Body, "\"id\":\"(\\d+)\"").Groups[1].Value;

            // An add that breaks a rule is refused with its own message and stores no user.
            var refused = new Dictionary<string, string> {
                { "\"first_name\":\"Ann<b>x\",\"password\":\"pw\",\"email_address\":\"ann@example.com\"", "First name contains one or more invalid characters." },
                { "\"first_name\":\"Ann\",\"email_address\":\"ann@example.com\"", "Password is a required parameter." },
                { "\"first_name\":\"Ann\",\"password\":\"pw\",\"email_address\":\"not an email\"", "Email address contains one or more invalid characters or could not be validated." } };
            // Each refused add uses a fresh login, so the count of zero can only concern the row
            // that attempt would have made.
            foreach (var bad in refused)
            {
                string badLogin = Service.Unique("bad");
                Reply no = Service.Call("POST", "user", m.UserAuth, "{" + bad.Key + ",\"last_name\":\"Alpha\",\"login\":\"" + badLogin + "\"}");
                Assert.Equal(400, no.Status);
                Assert.Contains(bad.Value, no.Body);
                Assert.Equal(0L, Convert.ToInt64(Service.Scalar("SELECT COUNT(*) FROM client_user WHERE login = @l", "@l", badLogin)));
            }
            // The add stored the password as a hash of "secret1" under this client.
            Assert.Equal(Utilities.GenerateHash("secret1", m.ClientId), Service.Scalar("SELECT gatekey FROM client_user WHERE user_id = @u", "@u", id));

            Reply read = Service.Call("GET", "user/" + id, m.UserAuth, accept: "application/json");
            Assert.Equal(200, read.Status);
            Assert.Contains("\"login\":\"" + login + "\"", read.Body);
            Assert.Contains("\"cell\":\"5551234567\"", read.Body);

            // A partial modify: last_name is absent and must stay "Cole", and deactivated arrives
            // as the string "true".
            Reply modified = Service.Call("PUT", "user/" + id, m.UserAuth, "{\"first_name\":\"Carla\",\"password\":\"secret2\",\"cell\":\"5557654321\",\"deactivated\":\"true\"}");
            Assert.Equal(200, modified.Status);
            read = Service.Call("GET", "user/" + id, m.UserAuth, accept: "application/json");
            Assert.Contains("\"first_name\":\"Carla\"", read.Body);
            Assert.Contains("\"last_name\":\"Cole\"", read.Body);
            Assert.Contains("\"cell\":\"5557654321\"", read.Body);
            Assert.Contains("\"deactivated\":\"true\"", read.Body);
            Assert.Equal(Utilities.GenerateHash("secret2", m.ClientId), Service.Scalar("SELECT gatekey FROM client_user WHERE user_id = @u", "@u", id));

            // A modify without a password keeps the stored one.
            Assert.Equal(200, Service.Call("PUT", "user/" + id, m.UserAuth, "{\"first_name\":\"Anna\"}").Status);
            Assert.Equal(Utilities.GenerateHash("secret2", m.ClientId), Service.Scalar("SELECT gatekey FROM client_user WHERE user_id = @u", "@u", id));

            // A modify that breaks a rule is refused and stores nothing.
            Reply tooLong = Service.Call("PUT", "user/" + id, m.UserAuth, "{\"last_name\":\"" + new string('L', 50) + "\"}");
            Assert.Equal(400, tooLong.Status);
            Assert.Contains("Last name is too long", tooLong.Body);
            Assert.Equal("Cole", Service.Scalar("SELECT last_name FROM client_user WHERE user_id = @u", "@u", id));

            // After the delete, both a read and a second delete report 404.
            Assert.Equal(200, Service.Call("DELETE", "user/" + id, m.UserAuth).Status);
            Assert.Equal(404, Service.Call("GET", "user/" + id, m.UserAuth).Status);
            Assert.Equal(404, Service.Call("DELETE", "user/" + id, m.UserAuth).Status);
        }

        [Fact]
        public void TokenizeSignsInAndOpensTheDevice()
        {
            Merchant m = Service.NewMerchant();
            string login = Service.Unique("dan"), token = Service.Unique("tok");
            uint id = NewUser(m.ClientId, login, token);
            string device = Service.Unique("device");

            // A wrong password gives 404, not 401. The reply must not leak the user's token, and
            // no device row is opened.
            Reply wrong = Service.Call("GET", "tokenize/" + login + "/secret", null, accept: "application/json", headers: Device(device, login));
            Assert.Equal(404, wrong.Status);
            Assert.DoesNotContain(token, wrong.Body);
            Assert.Equal(0L, Convert.ToInt64(Service.Scalar("SELECT COUNT(*) FROM user_device WHERE user_id = @u", "@u", id)));

            // With valid device headers, no Authorization is needed. The reply names the user id,
            // the user token and the client token, and an open device row is recorded.
            Reply signed = Service.Call("GET", "tokenize/" + login + "/pw", null, accept: "application/json", headers: Device(device, login));
            Assert.Equal(200, signed.Status);
            Assert.Contains("\"id\":\"" + id + "\"", signed.Body);
            Assert.Contains("\"token\":\"" + token + "\"", signed.Body);
            Assert.Contains("\"client\":\"" + m.Token + "\"", signed.Body);
            Assert.Equal("PP_APPLE", Service.Scalar("SELECT provider FROM user_device WHERE user_id = @u AND token = @t AND closed IS NULL", "@u", id, "@t", device));
        }

        [Fact]
        public void TokenDiscardClosesTheDevice()
        {
            Merchant m = Service.NewMerchant();
            string device = Service.Unique("device");
            // The device row is seeded with closed left unset, that is, open.
            Service.Scalar("INSERT INTO user_device (user_id, token) VALUES (@u, @t)", "@u", m.UserId, "@t", device);
            var headers = new Dictionary<string, string> { { "X-Device-Token", device } };

            Assert.Equal(200, Service.Call("DELETE", "tokenize", m.UserAuth, headers: headers).Status);
            Assert.Equal(1L, Convert.ToInt64(Service.Scalar("SELECT COUNT(*) FROM user_device WHERE token = @t AND closed IS NOT NULL", "@t", device)));
            // Closing a device that is already closed answers 409.
            Reply again = Service.Call("DELETE", "tokenize", m.UserAuth, headers: headers);
            Assert.Equal(409, again.Status);
        }

        [Fact]
        public void LoginMustBeUniqueAcrossClients()
        {
            Merchant m = Service.NewMerchant();
            string taken = Service.Unique("eve");
            NewUser(Service.NewMerchant().ClientId, taken, Service.Unique("t"));

            // The login belongs to another client's user, yet the add is refused, so logins are
            // unique across all clients.
            Reply added = Service.Call("POST", "user", m.UserAuth,
                "{\"first_name\":\"Eve\",\"last_name\":\"East\",\"login\":\"" + taken + "\",\"password\":\"pw\",\"email_address\":\"eve@example.com\"}");
            Assert.Equal(400, added.Status);
            Assert.Contains("Login name is already in use", added.Body);

            uint own = NewUser(m.ClientId, Service.Unique("fay"), Service.Unique("t"));
            // Renaming an existing user to a taken login is refused as well.
            Assert.Equal(400, Service.Call("PUT", "user/" + own, m.UserAuth, "{\"login\":\"" + taken + "\"}").Status);
        }

        [Fact]
        public void UsersOfAnotherClientAreRefused()
        {
            Merchant m = Service.NewMerchant(), other = Service.NewMerchant();
            string login = Service.Unique("gus");
            uint foreign = NewUser(other.ClientId, login, Service.Unique("t"));

            // Reading a foreign user answers 400 with a message, while modify and delete of the
            // same user answer 404.
            Reply read = Service.Call("GET", "user/" + foreign, m.UserAuth);
            Assert.Equal(400, read.Status);
            Assert.Contains("does not belong to requesting client", read.Body);
            Assert.Equal(404, Service.Call("PUT", "user/" + foreign, m.UserAuth, "{\"first_name\":\"Gil\"}").Status);
            Assert.Equal(404, Service.Call("DELETE", "user/" + foreign, m.UserAuth).Status);
            // Without device headers the client's Authorization scopes the sign-in to its users.
            Assert.Equal(404, Service.Call("GET", "tokenize/" + login + "/pw", m.Auth).Status);
            Assert.Equal(200, Service.Call("GET", "tokenize/" + login + "/pw", other.Auth).Status);
        }

        [Fact]
        public void DeviceHeadersAreRequired()
        {
            Merchant m = Service.NewMerchant();
            string login = Service.Unique("hal");
            NewUser(m.ClientId, login, Service.Unique("t"));

            // Sign-in without a reputable device (no headers, or an identity not matching the
            // token and user) needs the client's Authorization.
            Assert.Equal(401, Service.Call("GET", "tokenize/" + login + "/pw", null).Status);
            var forged = Device("dev", login);
            // The mobility id is computed for another login, so it no longer matches the token and
            // user, and sign-in is refused.
            forged["X-Mobility-Id"] = Utilities.SHA1Hash("dev", "someone");
            Assert.Equal(401, Service.Call("GET", "tokenize/" + login + "/pw", null, headers: forged).Status);

            // A close without X-Device-Token answers 400 and names the header. An unknown token
            // also answers 400, unlike the 409 for a token that is already closed.
            Reply noToken = Service.Call("DELETE", "tokenize", m.UserAuth);
            Assert.Equal(400, noToken.Status);
            Assert.Contains("X-Device-Token", noToken.Body);
            Assert.Equal(400, Service.Call("DELETE", "tokenize", m.UserAuth, headers: new Dictionary<string, string> { { "X-Device-Token", "never-opened" } }).Status);
        }

        [Fact]
        public void AdministrativeUsersActAcrossClients()
        {
            Merchant m = Service.NewMerchant(), home = Service.NewMerchant();
            string adminToken = Service.Unique("t"), plainToken = Service.Unique("t");
            NewUser(home.ClientId, Service.Unique("ida"), adminToken, administrative: true);
            NewUser(home.ClientId, Service.Unique("jon"), plainToken);
            uint target = NewUser(m.ClientId, Service.Unique("kim"), Service.Unique("t"));

            // Both Authorization values pair the target client's token with a user token from
            // another client; only the administrative user's token is accepted, while the plain
            // one gets "User not found".
            Reply plain = Service.Call("DELETE", "user/" + target, Service.Basic(m.Token + ":" + plainToken));
            Assert.Equal(400, plain.Status);
            Assert.Contains("User not found", plain.Body);
            Assert.Equal(200, Service.Call("DELETE", "user/" + target, Service.Basic(m.Token + ":" + adminToken)).Status);
        }
    }
}
