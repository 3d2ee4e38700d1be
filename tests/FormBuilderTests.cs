/*
 * Tests binding a form to the module and rendering it for visitors through the FormBuilder
 * controller. Forms are created with FormTests.AddForm, given HTML through Form/DesignToSave and
 * bound through FormBuilder/ViewSettings. The internal helpers DesignedForm, Bind and ViewForm are
 * reused by other test classes. ViewForm makes a request with a referrer and calls Views on a
 * controller that keeps that request. It collects the cookies set and returns the form's div
 * parsed with HtmlAgilityPack. The tests check the settings list, the submit action and hidden
 * fields, and the licence banner. They also check the output when the form is unbound or inactive,
 * or when the licence has expired.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Helpers;
using System.Web.Mvc;
using HtmlAgilityPack;
using NorteNor.FormBuilder.Controller;
using NorteNor.FormBuilder.Models;
using Newtonsoft.Json;
using Xunit;

namespace NorteNor.Tests
{
    /// <summary>
    /// Jobs 2 and 3: binding a form to the module and showing it to a visitor (FormBuilder controller).
    /// </summary>
    [Collection("site")]
    public class FormBuilderTests
    {
        /// <summary>
        /// xUnit creates one instance per test, so Reset restores the site before each test.
        /// </summary>
        public FormBuilderTests()
        {
            TestSite.Reset();
        }

        /// <summary>
        /// Builds a controller for the given action. A null user means an anonymous visitor.
        /// </summary>
        private static FormBuilderController Controller(string action, string user = null) => TestSite.Controller<FormBuilderController>("FormBuilder", action, user: user);

        /// <summary>A form with the given design, as the designer saves it (Form/Add, Form/DesignToSave).</summary>
        internal static void DesignedForm(int id, string formHtml, Dictionary<string, string> configs)
        {
            // The form is always named Contact. formHtml and configs go into the JSON body that
            // the designer saves.
            string json = JsonConvert.SerializeObject(new { Name = "Contact", FormHTML = formHtml, Configs = configs });
            Assert.True((bool)TestSite.Mvc("Form", "DesignToSave", "FormId=" + id, "admin", json: json).Json["success"]);
        }

        internal static void Bind(int formId)
        {
            // Binds the form by posting BindFormId as a form field as the administrator, and
            // requires a success reply.
            Assert.True((bool)TestSite.Mvc("FormBuilder", "ViewSettings", null, "admin", form: new Dictionary<string, string> { { "BindFormId", formId.ToString() } }).Json["success"]);
        }

        [Fact]
        public void SettingsListActiveFormsAndSaveTheBinding()
        {
            int a = FormTests.AddForm("Alpha");
            int b = FormTests.AddForm("Beta");
            // Alpha is set inactive, so the settings list must leave it out.
            TestSite.Mvc("Form", "ChangeStatus", null, "admin", json: "{\"Id\":" + a + ",\"Status\":false}");
            var model = (Settings)Assert.IsType<ViewResult>(Controller("Settings", "admin").Settings()).Model;
            // Each item reads "{id}#{name}"; for example, id 2 for Beta gives "2#Beta". Only
            // active forms are listed, and with nothing bound BindFormId is "0".
            Assert.Equal(new[] { b + "#Beta" }, model.ListForm.Select(i => i.Text));
            Assert.Equal("0", model.BindFormId);

            // The settings form as the browser posts it: anti-forgery cookie and field from the rendered page.
            TestSite.Request(TestSite.MvcUrl("FormBuilder", "Settings"), "admin");
            string cookieToken, formToken;
            AntiForgery.GetTokens(null, out cookieToken, out formToken);
            TestSite.Response post = TestSite.Mvc("FormBuilder", "Settings", null, "admin",
                form: new Dictionary<string, string> { { "BindFormId", b.ToString() }, { "__RequestVerificationToken", formToken } },
                cookies: new Dictionary<string, string> { { AntiForgeryConfig.CookieName, cookieToken } });
            // A RedirectResult shows that the post passed validation and the binding was saved.
            Assert.IsType<RedirectResult>(post.Result);

            model = (Settings)((ViewResult)Controller("Settings", "admin").Settings()).Model;
            Assert.Equal(b.ToString(), model.BindFormId);
            // Beta is the only active form, and it is marked as selected.
            Assert.True(model.ListForm.Single().Selected);
            // Index puts the active forms into ViewBag.FormList, which here holds only Beta.
            dynamic viewBag = ((ViewResult)Controller("Index").Index()).ViewBag;
            Assert.Equal(new[] { "Beta" }, ((List<FormPagedListOutput>)viewBag.FormList).Select(f => f.Name));
        }

        /// <summary>
        /// The bound form as a visitor's browser gets it (FormBuilder/Views, with a referrer): the page's form and the
        /// cookies the response sets.
        /// </summary>
        internal static HtmlNode ViewForm(int formId, out Dictionary<string, string> cookies, out ViewsUIOutput model)
        {
            // A Referer header is sent so that the ReferringUrl hidden field can be checked.
            TestSite.Request(TestSite.MvcUrl("FormBuilder", "Views"), headers: new Dictionary<string, string> { { "Referer", "http://localhost/from" } });
            // keepRequest keeps the request just made, so Views reads its headers and sets cookies
            // on its response.
            var c = TestSite.Controller<FormBuilderController>("FormBuilder", "Views", keepRequest: true);
            model = (ViewsUIOutput)Assert.IsType<ViewResult>(c.Views()).Model;
            HttpCookieCollection set = HttpContext.Current.Response.Cookies;
            // Copies the cookies set by Views into a dictionary keyed by name.
            cookies = set.AllKeys.ToDictionary(k => k, k => set[k].Value);
            var doc = new HtmlDocument();
            doc.LoadHtml(model.FormHTML);
            // Selects the div with id FormBuilder-{formId}; the result is null if the HTML has no
            // such div.
            return doc.DocumentNode.SelectSingleNode("//div[@id='FormBuilder-" + formId + "']");
        }

        [Fact]
        public void ViewsShowTheBoundFormWithTokenAndBanner()
        {
            int id = FormTests.AddForm("Contact");
            // Minimal design: the outer div id names the form, with one text input inside
            // form-pages-main.
            DesignedForm(id, "<div id=\"FormBuilder-" + id + "\"><div class=\"form-pages-main\"><input name=\"text_" + id + "_1\"></div></div>", new Dictionary<string, string> { { "Elements", "[]" } });
            Bind(id);

            Dictionary<string, string> cookies;
            ViewsUIOutput model;
            HtmlNode form = ViewForm(id, out cookies, out model);

            Assert.True(model.HasDisplay);
            string action = form.GetAttributeValue("action", "");
            // The form's action must equal the model's submit URL and carry FormId, moduleid and
            // tabid.
            Assert.Equal(model.FormSubmitFormUrl, action);
            Assert.StartsWith("/DesktopModules/MVC/NorteNor_FormBuilder/FormBuilder/SubmitForm/?", action);
            Assert.Contains("FormId=" + id, action);
            Assert.Contains("moduleid=1", action);
            Assert.Contains("tabid=1", action);
            // FormUrl holds the absolute page URL. Its value is HTML-decoded first, because the
            // query's & is encoded in the attribute.
            Assert.Equal("http://localhost" + TestSite.MvcUrl("FormBuilder", "Views"), HttpUtility.HtmlDecode(form.SelectSingleNode(".//input[@name='FormUrl" + id + "']").GetAttributeValue("value", "")));
            Assert.Equal("http://localhost/from", form.SelectSingleNode(".//input[@name='ReferringUrl" + id + "']").GetAttributeValue("value", ""));
            // The encoded validation value appears both in a hidden field and in a cookie of the
            // same name.
            Assert.NotEmpty(form.SelectSingleNode(".//input[@name='FormValidate_Encoded" + id + "']").GetAttributeValue("value", ""));
            Assert.NotEmpty(cookies["FormValidate_Encoded" + id]);
            // A trial banner is shown, and rendering creates the licence file.
            Assert.Contains("trial version", form.SelectSingleNode(".//div[@class='message-license']").InnerText);
            Assert.NotNull(form.SelectSingleNode(".//input[@name='text_" + id + "_1']"));
            Assert.True(File.Exists(TestSite.LicenseFile));
        }

        [Fact]
        public void ViewsWithAnExpiredLicenceShowTheOverdueBannerInsteadOfFields()
        {
            int id = FormTests.AddForm("Contact");
            DesignedForm(id, "<div id=\"FormBuilder-" + id + "\"><div class=\"form-pages-main\"><input name=\"text_" + id + "_1\"></div></div>", new Dictionary<string, string> { { "Elements", "[]" } });
            Bind(id);
            // The licence expires after the form is bound, so the overdue banner must replace the
            // form's fields.
            LicenseTests.StoreExpiredLicence();

            Dictionary<string, string> cookies;
            ViewsUIOutput model;
            HtmlNode form = ViewForm(id, out cookies, out model);
            Assert.Contains("overdue", form.SelectSingleNode(".//div[@class='message-license']").InnerText);
            Assert.Null(form.SelectSingleNode(".//input[@name='text_" + id + "_1']"));
        }

        [Fact]
        public void ViewsShowNothingForAnUnboundOrInactiveForm()
        {
            int id = FormTests.AddForm("Contact");
            // With no form bound, HasDisplay is false.
            Assert.False(((ViewsUIOutput)((ViewResult)Controller("Views").Views()).Model).HasDisplay);
            Bind(id);
            // A bound but inactive form renders empty HTML.
            TestSite.Mvc("Form", "ChangeStatus", null, "admin", json: "{\"Id\":" + id + ",\"Status\":false}");
            var model = (ViewsUIOutput)((ViewResult)Controller("Views").Views()).Model;
            Assert.Equal("", model.FormHTML);
        }
    }
}
