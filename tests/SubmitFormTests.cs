/*
 * Tests of a visitor submitting a form anonymously through FormBuilder/SubmitForm. NewForm builds
 * and binds a form. Submit replays the browser: it views the form, keeps the page's hidden inputs
 * and cookies, overlays the test's fields and cookies, then posts. The constructor resets the
 * site, so every test starts with an empty database, and checks read stored rows back with
 * TestSite.Rows. The theory runs each refusal case and expects a failure message and no record
 * row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using HtmlAgilityPack;
using NorteNor.FormBuilder;
using NorteNor.FormBuilder.Controller;
using NorteNor.FormBuilder.Models;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NorteNor.Tests
{
    /// <summary>
    /// Job 4: a visitor submits the bound form (FormBuilder/SubmitForm, anonymous POST).
    /// </summary>
    [Collection("site")]
    public class SubmitFormTests
    {
        public SubmitFormTests()
        {
            // xUnit builds a new instance per test, so each test gets a fresh database, portal
            // folder and mail folder; the "site" collection keeps these shared resets from running
            // in parallel.
            TestSite.Reset();
        }

        /// <summary>
        /// A bound, active form with a text, an email and a file field (names text_ID_1, email_ID_2, file_ID_3) and the
        /// given settings; "ID" in a setting's name or value becomes the form id. Without mail its mail template is
        /// removed, so no notification is sent in the background.
        /// </summary>
        internal static int NewForm(Dictionary<string, string> settings = null, string extraElements = "", bool mail = false)
        {
            int id = FormTests.AddForm("Contact");
            // Every "ID" in the joined JSON, including any in extraElements, becomes the form id:
            // for id 7 the names are text_7_1, email_7_2, file_7_3, and an extra captcha_ID_4
            // becomes captcha_7_4.
            string elements = ("[{\"Name\":\"text_ID_1\",\"Type\":\"text\",\"Title\":\"Name\"},{\"Name\":\"email_ID_2\",\"Type\":\"email\",\"Title\":\"Email\"},"
                + "{\"Name\":\"file_ID_3\",\"Type\":\"file\",\"Title\":\"CV\"}" + extraElements + "]").Replace("ID", id.ToString());
            // The same element JSON goes under both keys; a setting with either key name replaces
            // it in the loop below.
            var configs = new Dictionary<string, string> { { "Elements", elements }, { "ElementList", elements } };
            foreach (var s in settings ?? new Dictionary<string, string>())
            {
                configs[s.Key.Replace("ID", id.ToString())] = s.Value.Replace("ID", id.ToString());
            }
            FormBuilderTests.DesignedForm(id, "<div id=\"FormBuilder-" + id + "\"><div class=\"form-pages-main\"></div></div>", configs);
            FormBuilderTests.Bind(id);
            if (!mail)
            {
                // Removes every row of the mail template table, not only this form's, so a
                // submission has no template to render mail from in the background.
                TestSite.Execute("DELETE FROM NorteNor_FormBuilder_MailTemplate");
            }
            return id;
        }

        /// <summary>
        /// As the visitor's browser does: shows the form (FormBuilder/Views), then posts its hidden fields with the
        /// given fields (null values leave a field out), the page's cookies and extra cookies.
        /// </summary>
        internal static TestSite.Response Submit(int id, Dictionary<string, string> fields, Dictionary<string, string> cookies = null, TestSite.Upload[] files = null, Action beforePost = null)
        {
            Dictionary<string, string> pageCookies;
            ViewsUIOutput model;
            HtmlNode page = FormBuilderTests.ViewForm(id, out pageCookies, out model);
            // Values are HTML-decoded as a browser would send them; ToDictionary throws if two
            // hidden inputs share a name.
            var form = page.SelectNodes(".//input[@type='hidden']").ToDictionary(n => n.GetAttributeValue("name", ""), n => HttpUtility.HtmlDecode(n.GetAttributeValue("value", "")));
            foreach (var f in fields)
            {
                // A null value drops a field, so a test can post without one of the page's hidden
                // fields.
                if (f.Value == null)
                {
                    form.Remove(f.Key);
                }
                else
                {
                    form[f.Key] = f.Value;
                }
            }
            foreach (var c in cookies ?? new Dictionary<string, string>())
            {
                // Extra cookies replace page cookies of the same name, e.g. an empty
                // FormValidate_Encoded cookie for the "no token cookie" case.
                pageCookies[c.Key] = c.Value;
            }
            // Runs after the form was shown but before the post, so state can change between the
            // two, as when the form is disabled.
            beforePost?.Invoke();
            // No user is passed, so the post is anonymous and carries only the page's cookies plus
            // the extra ones.
            return TestSite.Mvc("FormBuilder", "SubmitForm", "FormId=" + id, null, form, files, pageCookies, "POST");
        }

        internal static Dictionary<string, string> Fields(int id, string name, string email = "ann@example.com")
        {
            return new Dictionary<string, string> { { "text_" + id + "_1", name }, { "email_" + id + "_2", email } };
        }

        [Fact]
        public void GoodSubmissionStoresRecordAndFields()
        {
            // The placeholders are filled on submit; [Element#text_ID_1] becomes
            // [Element#text_7_1] for id 7 and so refers to the name field.
            int id = NewForm(new Dictionary<string, string>
            {
                { "RedirectUrl", "/thanks?r=[RecordId]&ip=[IpAddress]" },
                { "Confirmation", "[{\"type\":\"message\",\"message\":\"Thanks [Element#text_ID_1]\"}]" }
            });
            TestSite.Response r = Submit(id, Fields(id, "Ann"));

            JObject json = r.Json;
            Assert.True((bool)json["success"], (string)json["msg"]);
            int recordId = (int)json["data"]["RecordId"];
            JObject record = TestSite.Rows("SELECT * FROM NorteNor_FormBuilder_Record").Single();
            Assert.Equal(recordId, (int)record["Id"]);
            Assert.Equal(id, (int)record["FormId"]);
            Assert.Equal("127.0.0.1", (string)record["IpAddress"]);
            Assert.Equal("http://localhost" + TestSite.MvcUrl("FormBuilder", "Views"), (string)record["FormUrl"]);
            Assert.Equal("http://localhost/from", (string)record["ReferringUrl"]);
            // An anonymous submission is stored with user id -1.
            Assert.Equal(-1, (int)record["UserId"]);

            var data = TestSite.Rows("SELECT Name, Value FROM NorteNor_FormBuilder_RecordData WHERE RecordId = @0", recordId).ToDictionary(d => (string)d["Name"], d => (string)d["Value"]);
            // Only the two posted fields are stored; the file field, sent without an upload, has
            // no row. Keys are sorted, so email_ comes before text_.
            Assert.Equal(new[] { "email_" + id + "_2", "text_" + id + "_1" }, data.Keys.OrderBy(k => k));
            Assert.Equal("Ann", data["text_" + id + "_1"]);

            Assert.Equal("/thanks?r=" + recordId + "&ip=127.0.0.1", (string)json["data"]["RedirectUrl"]);
            Assert.Equal("Thanks Ann", (string)json["msg"]);
            Assert.Equal("Thanks Ann", (string)json["data"]["Responses"][0]["message"]);
            Assert.NotEmpty((string)json["data"]["RefreshToken"]);
            // The response sets a new value for the form's token cookie.
            Assert.NotEmpty(r.Cookies["FormValidate_Encoded" + id]);
        }

        [Fact]
        public void UploadIsStoredAsPortalFile()
        {
            int id = NewForm();
            byte[] cv = Encoding.UTF8.GetBytes("my cv");
            // The upload's part name matches the file field's name, so the module ties the file to
            // that field.
            JObject json = Submit(id, Fields(id, "Ann"), files: new[] { new TestSite.Upload("file_" + id + "_3", "cv.txt", "text/plain", cv) }).Json;
            Assert.True((bool)json["success"], (string)json["msg"]);
            string value = (string)TestSite.Rows("SELECT Value FROM NorteNor_FormBuilder_RecordData WHERE Name = @0", "file_" + id + "_3").Single()["Value"];
            // The stored value is a JSON array of file entries; here it holds one, named as
            // uploaded.
            Assert.Equal("cv.txt", (string)JArray.Parse(value).Single()["FileName"]);
            Assert.Equal(cv, File.ReadAllBytes(TestSite.PortalFolder + "NorteNor.FormBuilder/Uploads/" + id + "/cv.txt"));
        }

        [Fact]
        public void RecordStorageOffRemovesTheRecord()
        {
            int id = NewForm(new Dictionary<string, string> { { "RecordStorage", "false" } });
            JObject json = Submit(id, Fields(id, "Ann")).Json;
            Assert.True((bool)json["success"], (string)json["msg"]);
            // Storage off still answers success, but no record or field rows remain.
            Assert.Empty(TestSite.Rows("SELECT Id FROM NorteNor_FormBuilder_Record"));
            Assert.Empty(TestSite.Rows("SELECT Id FROM NorteNor_FormBuilder_RecordData"));
        }

        /// <summary>
        /// A solved image captcha is taken once: the submission expires its cookie, whose hash the visitor cannot make.
        /// </summary>
        [Fact]
        public void SolvedCaptchaIsTakenOnce()
        {
            int id = NewForm(null, ",{\"Name\":\"captcha_ID_4\",\"Type\":\"captcha\"}");
            // Requesting the captcha image sets the captcha cookie whose value the answer is
            // checked against.
            string cookie = TestSite.Mvc("FormBuilder", "CaptchaImage", "FormId=" + id).Cookies["captcha" + id];
            string guid = (string)TestSite.Rows("SELECT SettingValue FROM HostSettings WHERE SettingName = 'GUID'").Single()["SettingValue"];
            Dictionary<string, string> fields = Fields(id, "Ann");
            // The answer is found by trying the candidates 0 through 81, each followed by the host
            // GUID, until its StringToMD5 equals the cookie; Single throws unless exactly one
            // matches.
            fields["ImageRecaptcha_Encoded"] = Enumerable.Range(0, 82).Select(n => n.ToString()).Single(n => (n + guid).StringToMD5() == cookie);

            TestSite.Response r = Submit(id, fields, new Dictionary<string, string> { { "captcha" + id, cookie } });
            Assert.True((bool)r.Json["success"], (string)r.Json["msg"]);
            // An empty value means the submission cleared the captcha cookie, so the same answer
            // cannot be posted again.
            Assert.Equal("", r.Cookies["captcha" + id]);
        }

        [Theory]
        [InlineData("empty post", "The form information you submitted is empty")]
        [InlineData("inactive form", "The form does not exist or is disabled.")]
        [InlineData("login required", "The form needs to be submitted after logging in.")]
        [InlineData("bad token", "Too many submissions.")]
        [InlineData("no token cookie", "Too many submissions.")]
        [InlineData("no captcha", "Image verification code parameter error.")]
        [InlineData("wrong captcha", "Wrong sum")]
        [InlineData("blocked ip", "Form submission has been blocked")]
        [InlineData("blocked mail", "Form submission has been blocked")]
        [InlineData("blocked keyword", "Form submission has been blocked")]
        [InlineData("expired licence", "Module authorization has expired.")]
        [InlineData("preview by a user", "You don't have permission.")]   // only editors may skip the checks
        public void RefusedSubmissionsStoreNothing(string refusal, string message)
        {
            var settings = new Dictionary<string, string>
            {
                { "BlockRules_Enable", "true" },
                { "BlockRules_IPText", refusal == "blocked ip" ? "10.0.0.1\r\n127.0.0.1" : "10.0.0.1" },
                { "BlockRules_MailText", "spam@example.com" },
                { "BlockRules_KeywordText", "viagra\r\ncasino" },
                { "FromDisplay", refusal == "login required" ? "1" : "0" }
            };
            // The captcha element is added only for captcha cases; its FailedText becomes the
            // expected refusal message.
            string captcha = refusal.Contains("captcha") ? ",{\"Name\":\"captcha_ID_4\",\"Type\":\"captcha\",\"Args\":{\"FailedText\":\"Wrong sum\"}}" : "";
            int id = NewForm(settings, captcha);
            // The name "Best Casino deals" against the listed "casino" makes the test expect
            // keyword matching to ignore case.
            Dictionary<string, string> fields = Fields(id, refusal == "blocked keyword" ? "Best Casino deals" : "Ann", refusal == "blocked mail" ? "spam@example.com" : "ann@example.com");
            var cookies = new Dictionary<string, string>();
            Action beforePost = null;
            if (refusal == "inactive form")
            {
                // An admin disables the form after the visitor has viewed it.
                beforePost = () => TestSite.Mvc("Form", "ChangeStatus", null, "admin", json: "{\"Id\":" + id + ",\"Status\":false}");
            }
            else if (refusal == "bad token")
            {
                fields["FormValidate_Encoded" + id] = "tampered";
            }
            else if (refusal == "no token cookie")
            {
                cookies["FormValidate_Encoded" + id] = "";
            }
            else if (refusal == "wrong captcha")
            {
                // A real captcha cookie is sent with the answer "100", which the test expects to
                // be refused.
                cookies["captcha" + id] = TestSite.Mvc("FormBuilder", "CaptchaImage", "FormId=" + id).Cookies["captcha" + id];
                fields["ImageRecaptcha_Encoded"] = "100";
            }
            else if (refusal == "expired licence")
            {
                LicenseTests.StoreExpiredLicence();
            }

            // "empty post" sends a POST with no body. "preview by a user" posts as a signed-in
            // non-editor with HasAdminPage=true, without viewing first, so no hidden fields or
            // cookies are sent.
            TestSite.Response r = refusal == "empty post"
                ? TestSite.Mvc("FormBuilder", "SubmitForm", "FormId=" + id, method: "POST")
                : refusal == "preview by a user"
                ? TestSite.Mvc("FormBuilder", "SubmitForm", "FormId=" + id + "&HasAdminPage=true", "user", fields)
                : Submit(id, fields, cookies, null, beforePost);

            Assert.False((bool)r.Json["success"]);
            // StartsWith lets the module add detail after the expected text.
            Assert.StartsWith(message, (string)r.Json["msg"]);
            Assert.Empty(TestSite.Rows("SELECT Id FROM NorteNor_FormBuilder_Record"));
        }
    }
}
