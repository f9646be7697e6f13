/*
 * Checks the client-wide variables listing, which answers XML by default and JSON when asked. It
 * also checks how credentials are refused: 401 with a Basic challenge when there are none or they
 * are empty or deactivated, and 400 for an unknown client.
 */
using Xunit;

namespace MessageApi.Tests
{
    [Collection("service")]
    public class ClientTests
    {
        /// <summary>
        /// A variable seeded with an example value must appear in both formats. The first character
        /// of each body tells which format was served.
        /// </summary>
        [Fact]
        public void VariablesListsTheClientsVariablesAsXmlOrJson()
        {
            Merchant m = Service.NewMerchant();
            Service.Scalar("INSERT INTO client_variable (client_id, name, example) VALUES (@c, 'amountdue', '12.50')", "@c", m.ClientId);
            Reply xml = Service.Call("GET", "variables", m.Auth);
            Assert.Equal(200, xml.Status);
            Assert.Contains("amountdue", xml.Body);
            Assert.Contains("12.50", xml.Body);
            Assert.StartsWith("<", xml.Body);
            Reply json = Service.Call("GET", "variables", m.Auth, accept: "application/json");
            Assert.Equal(200, json.Status);
            Assert.StartsWith("{", json.Body);
            Assert.Contains("\"amountdue\"", json.Body);
        }

        /// <summary>
        /// No credentials and a bare "Basic" scheme give 401. A well-formed login for a client that
        /// does not exist gives 400. A deactivated merchant gives 401.
        /// </summary>
        [Fact]
        public void AuthorizationRefusals()
        {
            Reply none = Service.Call("GET", "variables", null);
            Assert.Equal(401, none.Status);
            Assert.Contains("Basic", none.Challenge);
            Assert.Equal(401, Service.Call("GET", "variables", "Basic").Status);
            Assert.Equal(400, Service.Call("GET", "variables", Service.Basic("no-such-client")).Status);
            Assert.Equal(401, Service.Call("GET", "variables", Service.NewMerchant(deactivated: true).Auth).Status);
        }
    }
}
