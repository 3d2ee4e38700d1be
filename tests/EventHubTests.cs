/*
 * Checks what follows a form submission: notification mails rendered from the form's mail
 * templates, and an optional POST of the submitted fields to a configured URL. Each test builds a
 * form through SubmitFormTests and gives its templates a subject prefix unique to the test
 * instance. It then submits and waits for captured mails whose subject starts with that prefix, so
 * mails from other tests are not counted. Recipient rules are written into the template as JSON
 * before submitting. The API post is caught by a local HttpListener on a free port.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Web;
using NorteNor.FormBuilder;
using NorteNor.FormBuilder.Controller;
using NorteNor.FormBuilder.EventBus;
using NorteNor.FormBuilder.Models;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NorteNor.Tests
{
    /// <summary>
    /// Job 5: after a submission the event hub sends notification mails (SendMailHandler) and posts to an API
    /// (PostFormHandler).
    /// </summary>
    [Collection("site")]
    public class EventHubTests
    {
        /// <summary>
        /// A fresh GUID for each test instance, so that WaitForMails can pick out this test's mails
        /// by prefix.
        /// </summary>
        private readonly string _subject = "Submission " + Guid.NewGuid().ToString("N");

        public EventHubTests()
        {
            TestSite.Reset();
        }

        /// <summary>A form whose "Admin notification" template has a subject unique to this test.</summary>
        private int NewForm(Dictionary<string, string> settings = null, bool mail = true)
        {
            int id = SubmitFormTests.NewForm(settings, mail: mail);
            // SQLite's || concatenates, so each template's subject becomes the prefix followed by
            // " [Form#Name] @(40 + 2)". The mail expects "Contact 42", which shows that both the
            // form token and the Razor expression were rendered.
            TestSite.Execute("UPDATE NorteNor_FormBuilder_MailTemplate SET MailSubject = @0 || ' [Form#Name] @(40 + 2)'", _subject);
            return id;
        }

        [Fact]
        public void SubmissionMailsEachActiveTemplate()
        {
            int id = NewForm();
            // Adds a second template with Status 0 and the same prefix. Only one mail may arrive,
            // so inactive templates must not send.
            TestSite.Execute("INSERT INTO NorteNor_FormBuilder_MailTemplate (PortalId, FormId, Name, MailTo, MailSubject, MailBody, Status) VALUES (0, @0, 'Off', 'off@example.com', @1, 'x', 0)", id, _subject);
            int recordId = (int)SubmitFormTests.Submit(id, SubmitFormTests.Fields(id, "Ann & Bob")).Json["data"]["RecordId"];

            // Assert.Single fails if the inactive template also produced a mail.
            TestSite.SentMail mail = Assert.Single(TestSite.WaitForMails(1, m => m.Subject.StartsWith(_subject)));
            Assert.Equal(_subject + " Contact 42", mail.Subject);
            Assert.Equal(new[] { "host@example.com" }, mail.Receivers);
            Assert.Contains("<td>Name</td>", mail.Body);
            // The submitted value is HTML-encoded in the mail body, so & appears as &amp;.
            Assert.Contains("<td>Ann &amp; Bob</td>", mail.Body);
            Assert.Contains("Record: #" + recordId, mail.Body);
            Assert.Contains("IP address: 127.0.0.1", mail.Body);
        }

        /// <summary>
        /// A visitor's "@" reaches the mail's Razor after the tokens are replaced, and [Setting#...] is
        /// replaced for every setting, JSON ones too: the confirmation and both mails still come.
        /// </summary>
        [Fact]
        public void VisitorAtSignAndJsonSettingTokensStillConfirmAndMail()
        {
            // Tags holds a JSON array. The confirmation message joins [Setting#Greeting] and
            // [Setting#Tags] with '|', so msg splits into the greeting and the array's JSON text.
            int id = NewForm(new Dictionary<string, string>
            {
                { "Greeting", "Hi team" },
                { "Tags", "[\"a\"]" },
                { "Confirmation", "[{\"type\":\"message\",\"message\":\"[Setting#Greeting]|[Setting#Tags]\"}]" }
            });
            // Adds an active second template whose subject is the prefix plus " team". Its body
            // uses a setting token and the full record data.
            TestSite.Execute("INSERT INTO NorteNor_FormBuilder_MailTemplate (PortalId, FormId, Name, MailTo, MailSubject, MailBody, Status) VALUES (0, @0, 'Team', 'team@example.com', @1, '[Setting#Greeting] [Record#AllData]', 1)", id, _subject + " team");
            // The submitted value starts with "@" and has an unclosed "(". The asserts below
            // require it to appear literally in both mail bodies.
            JObject json = SubmitFormTests.Submit(id, SubmitFormTests.Fields(id, "@bob (")).Json;

            Assert.True((bool)json["success"], (string)json["msg"]);
            string[] confirmation = ((string)json["msg"]).Split('|');
            Assert.Equal("Hi team", confirmation[0]);
            Assert.Equal(new JArray("a"), JArray.Parse(confirmation[1]));
            // Both the notification mail and the team mail must arrive.
            List<TestSite.SentMail> mails = TestSite.WaitForMails(2, m => m.Subject.StartsWith(_subject));
            Assert.Equal(2, mails.Count);
            Assert.All(mails, m => Assert.Contains("<td>@bob (</td>", m.Body));
            Assert.Contains("Hi team", mails.Single(m => m.Subject == _subject + " team").Body);
        }

        /// <summary>
        /// rules: "match|rule:field:value|..." on the notification template (fields: text = "Ann", email as given);
        /// a rule mail goes to rule@example.com when the rules hold.
        /// </summary>
        [Theory]
        [InlineData("any|eq:text:ann", "a@example.com", true)]
        [InlineData("any|eq:text:Bob", "a@example.com", false)]
        [InlineData("any|neq:text:Bob", "a@example.com", true)]
        [InlineData("any|neq:text:Ann", "a@example.com", false)]
        [InlineData("any|empty:email:", "", true)]
        [InlineData("any|empty:email:", "a@example.com", false)]
        [InlineData("any|not_empty:email:", "a@example.com", true)]
        [InlineData("any|not_empty:email:", "", false)]
        [InlineData("any|eq:text:Bob|eq:text:Ann", "a@example.com", true)]
        [InlineData("all|eq:text:Bob|eq:text:Ann", "a@example.com", false)]
        [InlineData("all|eq:text:Ann|not_empty:email:", "a@example.com", true)]
        public void RecipientRulesSendToTheirRecipients(string rules, string email, bool sent)
        {
            int id = NewForm();
            // Worked example: "all|eq:text:Ann|not_empty:email:" gives the match "all" and two
            // logic items. These are eq on text_{id}_1 with value Ann, and not_empty on
            // email_{id}_2 with an empty value.
            string[] parts = rules.Split('|');
            // Maps the rule's field word to the form's input names: text becomes text_{id}_1, and
            // email becomes email_{id}_2.
            var logic = parts.Skip(1).Select(p => p.Split(':')).Select(p => new { rule = p[0], name = (p[1] == "text" ? "text_" : "email_") + id + (p[1] == "text" ? "_1" : "_2"), value = p[2] });
            // Serializes a single rule set holding the match mode, one "to" recipient and the
            // logic list.
            string json = Newtonsoft.Json.JsonConvert.SerializeObject(new[] { new { match = parts[0], recipient = new[] { new { type = "to", MailReplyTo = "rule@example.com" } }, logic } });
            // The UPDATE has no WHERE, so it sets the rules and EnableRecipients on every template
            // row.
            TestSite.Execute("UPDATE NorteNor_FormBuilder_MailTemplate SET EnableRecipients = 1, RecipientRules = @0", json);

            SubmitFormTests.Submit(id, SubmitFormTests.Fields(id, "Ann", email));

            // Without the rule mail only the notification comes, giving one mail; with it there
            // are two, one of them to the rule recipient. The case "eq:text:ann" sends, so eq
            // ignores case.
            List<TestSite.SentMail> mails = TestSite.WaitForMails(sent ? 2 : 1, m => m.Subject.StartsWith(_subject));
            Assert.Equal(sent ? 2 : 1, mails.Count);
            Assert.Equal(sent, mails.Any(m => m.Receivers.SequenceEqual(new[] { "rule@example.com" })));
        }

        /// <summary>The mail handler's task ends when its mails are sent, not before.</summary>
        [Fact]
        public void MailHandlerEndsWhenItsMailsAreSent()
        {
            int id = NewForm();
            // The record is stored first so that the handler has a record id to put in the mail.
            var record = new RecordModel { PortalId = 0, FormId = id, UserId = -1, Status = RecordStatus.Normal, IpAddress = "127.0.0.1", CreatedTime = DateTime.UtcNow };
            RecordRepository.Instance.Add(record);
            var controller = TestSite.Controller<FormBuilderController>("FormBuilder", "SubmitForm");
            // Calls the handler directly, and Wait blocks until the task it returns has completed.
            new SendMailHandler().HandleAsync(new SubmitFormTinyMessageArgs
            {
                Controller = controller,
                SubmitForm = FormRepository.Instance.Get(0, id),
                SubmitRecord = record,
                SubmitRecordDatas = new List<RecordDataModel>(),
                FormSettings = FormConfigRepository.Instance.GetSettingByFormId(0, id),
                FormConfigs = FormConfigRepository.Instance.GetDictsByFormId(0, id),
                PortalSettings = controller.PortalSettings,
                MailSettings = controller.MailSettings,
            }).Wait();
            // Exactly one matching mail must be captured once the handler's task has completed.
            Assert.Single(TestSite.WaitForMails(1, m => m.Subject.StartsWith(_subject), 0, 0));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SubmissionIsPostedToTheApiWhenTurnedOn(bool enabled)
        {
            // Binding to port 0 lets the OS choose a free port. The port is read and then released
            // so that HttpListener can take it.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/hook/";
            port.Stop();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(url);
                listener.Start();
                // The listener is waiting for a request before the form is submitted.
                Task<HttpListenerContext> received = listener.GetContextAsync();

                // The settings turn the API post on or off and point it at the listener's URL.
                int id = NewForm(new Dictionary<string, string> { { "PostApi_Enable", enabled ? "true" : "false" }, { "PostApi_Url", url } }, false);
                SubmitFormTests.Submit(id, SubmitFormTests.Fields(id, "Ann & Bob"));

                // When enabled, the test waits up to 30 seconds for the request; when disabled, it
                // waits 3 seconds and expects none.
                Assert.Equal(enabled, received.Wait(enabled ? 30000 : 3000));
                if (enabled)
                {
                    HttpListenerRequest request = received.Result.Request;
                    Assert.Equal("POST", request.HttpMethod);
                    Assert.StartsWith("application/x-www-form-urlencoded", request.ContentType);
                    // The body is form-encoded. After parsing, each input name maps to its decoded
                    // value, so the "&" in the text survives.
                    var body = HttpUtility.ParseQueryString(new System.IO.StreamReader(request.InputStream).ReadToEnd());
                    Assert.Equal("Ann & Bob", body["text_" + id + "_1"]);
                    Assert.Equal("ann@example.com", body["email_" + id + "_2"]);
                    // Closing the response completes the request the module made.
                    received.Result.Response.Close();
                }
            }
        }
    }
}
