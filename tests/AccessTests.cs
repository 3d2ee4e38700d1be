// Job 14 (access control, JSON errors) and the Page401 / login redirects of job 8.
using System;
using System.Net;
using System.Net.Http;
using System.Web;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NorteNor.Tests
{
    [Collection("site")]
    public class AccessTests
    {
        public AccessTests()
        {
            TestSite.Reset();
        }

        /// <summary>
        /// Where a screen action sends the user. Views are not compiled in-process, so a screen the user may see ends
        /// in "view not found" here; the redirect is read from the response either way.
        /// </summary>
        private static string Redirect(string controller, string action, string user)
        {
            try
            {
                return TestSite.Mvc(controller, action, null, user).Location;
            }
            catch (InvalidOperationException e) when (e.Message.Contains("was not found"))
            {
                return HttpContext.Current.Response.RedirectLocation;
            }
        }

        [Theory]
        [InlineData(null, "/Login?returnurl=%2fDesktopModules%2fMVC%2fNorteNor_FormBuilder%2fAdmin%2fIndex%3fmoduleid%3d1%26tabid%3d1")]
        [InlineData("user", "/DesktopModules/MVC/NorteNor_FormBuilder/Admin/Page401/?Language=en-US&moduleid=1&tabid=1")]
        [InlineData("admin", null)]
        [InlineData("host", null)]
        public void Actions_are_open_to_administrators_only(string user, string screenRedirect)
        {
            bool allowed = screenRedirect == null;
            // Web API action under ApiAuthorize: 401 with a JSON message.
            HttpResponseMessage api = TestSite.Api(HttpMethod.Get, "Setting/GetDictList?moduleid=1&tabid=1&Prefix=Mail", user);
            Assert.Equal(allowed ? HttpStatusCode.OK : HttpStatusCode.Unauthorized, api.StatusCode);
            Assert.Equal(allowed ? "Settings get successfully!" : null, (string)api.Json()["msg"]);
            // MVC data action under MvcAuthorize(ControllerType.Api): 401.
            Assert.Equal(allowed ? 200 : 401, TestSite.Mvc("HistoryRecord", "GetPagedList", null, user).Status);
            // MVC screen under MvcAuthorize: login for anonymous visitors, Page401 for signed-in users without rights.
            Assert.Equal(screenRedirect, Redirect("Admin", "Index", user));
            // Page401 itself is open to everyone.
            Assert.Null(Redirect("Admin", "Page401", user));
            // MVC action under DnnModuleAuthorize(Edit).
            Assert.Equal(allowed ? 200 : 401, TestSite.Mvc("FormBuilder", "ViewSettings", null, user, json: "{\"BindFormId\":\"0\"}").Status);
        }

        [Fact]
        public void An_exception_in_an_API_action_comes_back_as_JSON()
        {
            HttpResponseMessage response = TestSite.Api(HttpMethod.Get, "File/GetList?moduleid=1&tabid=1&PageSize=0", "admin");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var json = response.Json();
            Assert.False((bool)json["success"]);
            Assert.NotEmpty((string)json["msg"]);
            Assert.Equal(JTokenType.Null, json["data"].Type);   // its message, not the exception with its stack
        }
    }
}
