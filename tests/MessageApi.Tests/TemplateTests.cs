/*
 * Checks the endpoints for template listing, single templates and user preferences against rows
 * inserted straight into the database. NewTemplate seeds templates and their tags through
 * Service.Scalar. Listed reduces an XML templates reply to label → "owned|tags" strings, so one
 * assertion checks a whole entry. Each test makes its own merchant. Because listings also hold
 * library templates, labels carry a Unique prefix so rows from other tests and runs can be told
 * apart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Xunit;

namespace MessageApi.Tests
{
    [Collection("service")]
    public class TemplateTests
    {
        /// <summary>Inserts a template as the merchant administration does; a null client is the library's.</summary>
        private static uint NewTemplate(uint? clientId, string label, string contents, bool account, bool marketing, bool broadcast, params string[] tags)
        {
            // (object)clientId boxes a null uint? as null, so ?? substitutes DBNull.Value and
            // client_id is stored as SQL NULL, which marks a library template.
            uint id = Convert.ToUInt32(Service.Scalar(
                "INSERT INTO dispatch_template (client_id, label, contents, account, marketing, broadcast) VALUES (@c, @l, @t, @a, @m, @b); SELECT LAST_INSERT_ID();",
                "@c", (object)clientId ?? DBNull.Value, "@l", label, "@t", contents, "@a", account, "@m", marketing, "@b", broadcast));
            // Tags are stored in the order given; the listing test inserts "late" before "billing"
            // and expects them back as "billing,late".
            foreach (string tag in tags)
            {
                Service.Scalar("INSERT INTO dispatch_template_tag (template_id, tag) VALUES (@i, @g)", "@i", id, "@g", tag);
            }
            return id;
        }

        /// <summary>label -> "owned|tags" for each template element of a templates reply.</summary>
        private static Dictionary<string, string> Listed(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            // local-name() matches elements whatever their namespace. ToDictionary throws on a
            // repeated label, and a template without a label or owned child throws a
            // NullReferenceException.
            return doc.SelectNodes("//*[local-name()='template']").Cast<XmlElement>().ToDictionary(
                t => t.SelectSingleNode("*[local-name()='label']").InnerText,
                t => t.SelectSingleNode("*[local-name()='owned']").InnerText + "|" + string.Join(",",
                    t.SelectNodes("*[local-name()='tags']/*").Cast<XmlNode>().Select(n => n.InnerText)));
        }

        [Fact]
        public void TemplatesListsOwnAndLibraryTemplatesByTypeSourceAndBroadcast()
        {
            Merchant m = Service.NewMerchant();
            string p = Service.Unique("tpl");
            NewTemplate(m.ClientId, p + "-own-account", "a", true, false, true, "late", "billing");
            NewTemplate(m.ClientId, p + "-own-market", "b", false, true, false);
            NewTemplate(null, p + "-lib-account", "c", true, false, true);
            NewTemplate(Service.NewMerchant().ClientId, p + "-other-account", "d", true, false, true);

            // The three segments filter by type, source and broadcast; "account/all/all" keeps
            // account templates from any source, whatever their broadcast flag.
            Reply all = Service.Call("GET", "templates/account/all/all", m.Auth);
            Assert.Equal(200, all.Status);
            Dictionary<string, string> listed = Listed(all.Body);
            Assert.Equal("true|billing,late", listed[p + "-own-account"]);
            // A library template is listed as not owned; with no tags, the part after the bar is
            // empty.
            Assert.Equal("false|", listed[p + "-lib-account"]);
            // The marketing template fails the account filter; the other merchant's account
            // template is left out because it belongs to neither this client nor the library.
            Assert.False(listed.ContainsKey(p + "-own-market"));
            Assert.False(listed.ContainsKey(p + "-other-account"));

            // Only own templates with broadcast off qualify: own-market (broadcast false) stays,
            // and own-account (broadcast true) drops out. The StartsWith filter ignores other
            // tests' rows.
            Reply own = Service.Call("GET", "templates/all/own/no", m.Auth);
            Assert.Equal(200, own.Status);
            Assert.Equal(new[] { p + "-own-market" }, Listed(own.Body).Keys.Where(k => k.StartsWith(p)));
        }

        [Fact]
        public void TemplateReturnsOneTemplatesDecoratedContents()
        {
            Merchant m = Service.NewMerchant();
            // "[@clientname]" is expected to become the client's dba_name, which NewMerchant sets
            // to 'Test Merchant'.
            uint id = NewTemplate(m.ClientId, "Reminder", "Thanks from [@clientname]", false, true, true);
            Reply reply = Service.Call("GET", "template/" + id, m.Auth);
            Assert.Equal(200, reply.Status);
            Assert.Contains("<contents>Thanks from Test Merchant</contents>", reply.Body);
            Assert.Contains("<owned>true</owned>", reply.Body);
            Assert.Contains("<owner>Test Merchant</owner>", reply.Body);
            Assert.Contains("<account>false</account>", reply.Body);
            Assert.Contains("<marketing>true</marketing>", reply.Body);
            Assert.Contains("<broadcast>true</broadcast>", reply.Body);
        }

        [Fact]
        public void PreferenceIsWrittenReadRewrittenAndDiscarded()
        {
            Merchant m = Service.NewMerchant();
            Assert.Equal(200, Service.Call("PUT", "pref/ui-theme_1", m.UserAuth, "{\"value\":\"dark\"}").Status);
            // The second PUT on the same key overwrites the first, so the read must show "light".
            Assert.Equal(200, Service.Call("PUT", "pref/ui-theme_1", m.UserAuth, "{\"value\":\"light\"}").Status);
            Reply read = Service.Call("GET", "pref/ui-theme_1", m.UserAuth);
            Assert.Equal(200, read.Status);
            Assert.Contains("<value>light</value>", read.Body);
            // modified is expected as a date and time to the second, with no fraction or zone.
            Assert.Matches("<modified>\\d{4}-\\d\\d-\\d\\dT\\d\\d:\\d\\d:\\d\\d</modified>", read.Body);
            // The same key read with another merchant's user gets 404, so preferences are kept per
            // user.
            Assert.Equal(404, Service.Call("GET", "pref/ui-theme_1", Service.NewMerchant().UserAuth).Status);

            Assert.Equal(200, Service.Call("DELETE", "pref/ui-theme_1", m.UserAuth).Status);
            Assert.Equal(404, Service.Call("GET", "pref/ui-theme_1", m.UserAuth).Status);
            // A second delete of the discarded key also reports 404.
            Assert.Equal(404, Service.Call("DELETE", "pref/ui-theme_1", m.UserAuth).Status);
        }

        [Fact]
        public void TemplateAndPreferenceChecks()
        {
            Merchant m = Service.NewMerchant();
            // The first three are rejected for an unknown type, an unknown source and a broadcast
            // value other than the accepted ones. A 40-character key is refused, and so is one
            // with "!", while "ui-theme_1" passes.
            Assert.Equal(400, Service.Call("GET", "templates/sales/all/all", m.Auth).Status);
            Assert.Equal(400, Service.Call("GET", "templates/all/mine/all", m.Auth).Status);
            Assert.Equal(400, Service.Call("GET", "templates/all/all/maybe", m.Auth).Status);
            Assert.Equal(404, Service.Call("GET", "template/999999999", m.Auth).Status);
            Assert.Equal(400, Service.Call("GET", "pref/" + new string('k', 40), m.UserAuth).Status);
            Assert.Equal(400, Service.Call("PUT", "pref/bad!key", m.UserAuth, "{\"value\":\"x\"}").Status);
        }
    }
}
