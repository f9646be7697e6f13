/*
 * Starts the message API inside the test process and gives tests helpers to seed and query its
 * database, call it over HTTP and read the provider log. xUnit builds one Service for the
 * "service" collection. Its constructor pins the configuration system, opens the host and records
 * how many provider log lines already exist, so Texts counts only traffic from this run. Unique
 * and NewCell bump static counters with Interlocked, so parallel callers get distinct values.
 * NewMerchant chains three inserts through Scalar, and Merchant turns its tokens into Basic
 * headers for Call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.ServiceModel.Web;
using System.Text;
using MySqlConnector;
using Xunit;
using Zalneza.TextmaxxPro.Api;

namespace MessageApi.Tests
{
    /// <summary>
    /// Hosts MessageApi in-process through the service's own host factory, on a loopback port,
    /// and writes test data straight into the database that web.config names.
    /// </summary>
    public sealed class Service : IDisposable
    {
        public const string BaseAddress = "http://127.0.0.1:8091/sms/";
        /// <summary>
        /// A relative path, resolved against the current directory, which the constructor sets to
        /// the assembly's base directory before the log is first read.
        /// </summary>
        public const string ProviderLog = "../../../../../.run/provider/messages.log";
        private static readonly string connectionString =
            System.Configuration.ConfigurationManager.ConnectionStrings["dataView"].ConnectionString;
        private readonly WebServiceHost host;
        private static int serial;
        /// <summary>
        /// Starts at a random value below 900000, so separate runs against the same database are
        /// unlikely to begin on the same cells; within a run the increment keeps them apart.
        /// </summary>
        private static int cellSerial = new Random().Next(900000);
        /// <summary>
        /// Static so that the static Texts can skip the lines logged before this fixture was built.
        /// </summary>
        private static int providerLogStart;

        public Service()
        {
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            // Mono's System.Web swaps the configuration system on first use (HttpUtility), after
            // which the test runner's AppDomain reads no appSettings: the first one is kept.
            System.Reflection.FieldInfo configSystem = typeof(System.Configuration.ConfigurationManager).GetField(
                "configSystem", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            // The value must be read before the first HttpUtility call and written back after it;
            // reversing the steps would keep the swapped system that reads no appSettings.
            object original = configSystem.GetValue(null);
            System.Web.HttpUtility.UrlEncode(string.Empty);
            configSystem.SetValue(null, original);
            host = RestServiceHostFactory.CreateHost(typeof(Zalneza.TextmaxxPro.Api.MessageApi), new Uri(BaseAddress));
            host.Open();
            // Counted after the host opens, and 0 when no log file exists yet, so every line
            // appended from here on counts as this run's.
            providerLogStart = ProviderLines().Length;
        }

        public void Dispose()
        {
            host.Close();
        }

        /// <summary>A name no other test data uses.</summary>
        public static string Unique(string prefix)
        {
            // An example: prefix "client", a ticks remainder of 12345678 and serial 3 give
            // "client123456783"; the serial separates calls made within the same tick.
            return string.Format("{0}{1}{2}", prefix, DateTime.UtcNow.Ticks % 100000000, System.Threading.Interlocked.Increment(ref serial));
        }

        /// <summary>A ten digit cell no other test of this run uses; the provider stand-in answers it as wireless.</summary>
        public static string NewCell()
        {
            // An example: a counter of 41 gives 41 % 1000000 = 41, formatted "000041", so the
            // result is "5552000041". The modulo keeps six digits after the counter passes 999999.
            return "5552" + (System.Threading.Interlocked.Increment(ref cellSerial) % 1000000).ToString("D6");
        }

        private static string[] ProviderLines()
        {
            // A missing log yields an empty array, so Texts then returns an empty list instead of
            // throwing.
            return File.Exists(ProviderLog) ? File.ReadAllLines(ProviderLog) : new string[0];
        }

        /// <summary>The texts the provider stand-in accepted for a cell during this run.</summary>
        public static List<string> Texts(string cell)
        {
            // Log lines carry the number with a leading 1 before the ten digits, as in "to":
            // "15552000041".
            string to = string.Format("\"to\": \"1{0}\"", cell);
            return ProviderLines().Skip(providerLogStart).Where(l => l.Contains(to)).ToList();
        }

        public static object Scalar(string sql, params object[] nameValues)
        {
            using (MySqlConnection connection = new MySqlConnection(connectionString))
            using (MySqlCommand command = new MySqlCommand(sql, connection)) {
                connection.Open();
                // nameValues alternates a parameter name and its value; an odd count makes the
                // last name read its value past the end of the array and throw.
                for (int i = 0; i < nameValues.Length; i += 2) {
                    command.Parameters.AddWithValue((string)nameValues[i], nameValues[i + 1]);
                }
                // ExecuteScalar returns the first column of the first row. For the INSERT plus
                // SELECT LAST_INSERT_ID() batches this is the new id, and for a bare insert it is
                // null.
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// A new client with a provider key, a DID and a user, whose local time is noon unless
        /// an offset is given.
        /// </summary>
        public static Merchant NewMerchant(bool deactivated = false, int? timeZoneOffset = null)
        {
            // DId is "555" followed by the first seven characters of a Unique value, ten
            // characters in all.
            Merchant m = new Merchant { Token = Unique("client"), UserToken = Unique("user"), DId = "555" + Unique("").Substring(0, 7).PadLeft(7, '7') };
            // The default offset shifts the client's clock to noon: at 15:00 UTC it is 12 - 15 =
            // -3. The dba_name 'Test Merchant' is what template decoration and owner fields later
            // show.
            m.ClientId = Convert.ToUInt32(Scalar(
                "INSERT INTO client (client_token, dba_name, phone, sms_api_key, deactivated, time_zone_offset) VALUES (@t, 'Test Merchant', '5550001111', 'test-provider-key', @d, @z); SELECT LAST_INSERT_ID();",
                "@t", m.Token, "@d", deactivated, "@z", timeZoneOffset ?? 12 - DateTime.UtcNow.Hour));
            m.UserId = Convert.ToUInt32(Scalar(
                "INSERT INTO client_user (client_id, token, first_name, last_name, login, email_address) VALUES (@c, @t, 'Terry', 'Tester', @l, 'terry@example.com'); SELECT LAST_INSERT_ID();",
                "@c", m.ClientId, "@t", m.UserToken, "@l", Unique("u")));
            // is_default is 1, so this DID is the client's default number.
            Scalar("INSERT INTO client_did (client_id, did, is_default) VALUES (@c, @d, 1)", "@c", m.ClientId, "@d", m.DId);
            return m;
        }

        public static string Basic(string value)
        {
            return "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
        }

        public static Reply Call(string method, string path, string authorization, string body = null, string accept = null, IDictionary<string, string> headers = null, string contentType = "application/json")
        {
            // Each call gets its own client with a 30 second timeout and blocks on Result, so
            // tests stay synchronous.
            using (HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) })
            using (HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), BaseAddress + path)) {
                if (authorization != null) { request.Headers.TryAddWithoutValidation("Authorization", authorization); }
                if (accept != null) { request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(accept)); }
                if (headers != null) { foreach (var h in headers) { request.Headers.TryAddWithoutValidation(h.Key, h.Value); } }
                if (body != null) {
                    request.Content = new StringContent(body, Encoding.UTF8);
                    // A null contentType removes the header entirely; any other type is sent with
                    // charset utf-8.
                    request.Content.Headers.ContentType = contentType == null ? null : new MediaTypeHeaderValue(contentType) { CharSet = "utf-8" };
                }
                // Error statuses do not throw, so tests can assert 4xx codes; Challenge is an
                // empty string when no WWW-Authenticate header comes back.
                using (HttpResponseMessage response = client.SendAsync(request).Result) {
                    return new Reply {
                        Status = (int)response.StatusCode,
                        Body = response.Content.ReadAsStringAsync().Result,
                        Challenge = string.Join(",", response.Headers.WwwAuthenticate),
                    };
                }
            }
        }
    }

    public class Merchant
    {
        public uint ClientId;
        public uint UserId;
        public string Token;
        public string UserToken;
        public string DId;
        /// <summary>
        /// Auth sends the client token alone, with no colon, and identifies the client. UserAuth
        /// sends "client:user" and also names the user.
        /// </summary>
        public string Auth { get { return Service.Basic(Token); } }
        public string UserAuth { get { return Service.Basic(Token + ":" + UserToken); } }
    }

    public class Reply
    {
        public int Status;
        public string Body;
        public string Challenge;
        public override string ToString() { return Status + " " + Body; }
    }

    /// <summary>
    /// Every test class marked [Collection("service")] shares this one Service instance, and xUnit
    /// runs those classes one after another rather than in parallel.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<Service> { }
}
