// Test harness: the module on the DotNetNuke stand-in, as stubs/Site runs it, without a web server.
// Usage (every test class): put [Collection("site")] on the class (tests share static state and must not run in
// parallel) and call TestSite.Reset() in its constructor (fresh SQLite database with the install script run, empty
// portal folder, mail pickup folder, log and licence store file). Then:
//   var r = TestSite.Mvc("Form", "GetPagedList", "Status=1", user: "admin");      // full MVC dispatch (filters,
//   r.Json["data"] ...  r.Status, r.Body, r.Location                                 // model binding, result)
//   var c = TestSite.Controller<FormController>("Form", "Index", user: "admin");     // created + Initialize'd, for
//   var result = c.Index();                                                          // direct action calls (views)
//   TestSite.Mvc("FormBuilder", "SubmitForm", "FormId=1", form: new Dictionary<string, string> { ... },
//       files: new[] { new TestSite.Upload("file1", "a.txt", "text/plain", bytes) });   // POST (multipart with files)
//   TestSite.Mvc("Form", "DesignToSave", "FormId=1", user: "admin", json: "{...}");      // POST a JSON body
//   var a = TestSite.Api(HttpMethod.Get, "File/GetList?moduleid=1&tabid=1", user: "admin");   // Web API, in memory
// "moduleid=1&tabid=1" is added to every MVC query (module 1 on tab 1 is seeded). user: "host", "admin", "user"
// or null (anonymous), sent as the cookie dnnuser. Extra cookies: cookies: new Dictionary<string, string>.
// Also: r.Result (the ActionResult), r.Cookies (response cookies); TestSite.Rows("SELECT ...", args) and
// TestSite.Execute(sql, args) on the current database; TestSite.WaitForMails(count, m => ...) for mails the site sent
// (pickup folder; sent in the background); TestSite.Request(url, user, ...) sets HttpContext.Current only.
// Background work (mail, post to API) of an earlier test may still run: match mails on something unique to the test.
// Mail still being rendered in the background when the run ends delays the test host's exit by about a minute: wait
// for the mail (WaitForMails) or delete the form's mail templates before submitting.
// The site root is the test output folder: the module folder is copied to DesktopModules/MVC/NorteNor_FormBuilder
// there (Server.MapPath, HostingEnvironment-less AppPath and Localization all map "~/" into it); see TestSite.Root.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Http;
using System.Web.Mvc;
using System.Web.Routing;
using DotNetNuke.Data;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Users;
using DotNetNuke.Instrumentation;
using DotNetNuke.Services.Mail;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NorteNor.Tests
{
    [CollectionDefinition("site", DisableParallelization = true)]
    public class SiteCollection
    {
    }

    public static class TestSite
    {
        public const string ModuleFolderName = "NorteNor_FormBuilder";

        /// <summary>The site root (the test output folder).</summary>
        public static readonly string Root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\') + "/";

        /// <summary>The module folder in the site: Root + "DesktopModules/MVC/NorteNor_FormBuilder/".</summary>
        public static readonly string ModuleFolder = Root + "DesktopModules/MVC/" + ModuleFolderName + "/";

        /// <summary>The licence store file the module reads and writes.</summary>
        public static string LicenseFile => ModuleFolder + "nortenor.formbuilder.v3.license";

        public static string PortalFolder => Root + "Portals/0/";

        public static string MailFolder => Root + "App_Data/Mail/";

        private static HttpConfiguration _apiConfig;

        static TestSite()
        {
            string source = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(SourceFile()), "..", "001_NorteNorFormBuilder")) + "/";
            foreach (string file in Directory.GetFiles(source + "Views", "*", SearchOption.AllDirectories)
                .Concat(Directory.GetFiles(source + "Resources", "*", SearchOption.AllDirectories))
                .Concat(new[] { source + "01.00.00.SqlDataProvider", source + "_Auth.ascx" }))
            {
                string target = ModuleFolder + file.Substring(source.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
            Directory.CreateDirectory(ModuleFolder + "App_LocalResources");
            // HttpRuntime's application paths, as a hosted application has them.
            AppDomain.CurrentDomain.SetData(".appPath", Root);
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            PortalController.HomeDirectoryMapPath = PortalFolder;
            Mail.PickupDirectory = MailFolder;
            LoggerSource.LogFilePath = Root + "App_Data/Logs/log.txt";
            // Route mappers as the site's start runs them.
            new NorteNor.FormBuilder.Controller.MvcRouteMapper().RegisterRoutes(new DotNetNuke.Web.Mvc.Routing.MvcMapRoute(RouteTable.Routes));
        }

        private static string SourceFile([CallerFilePath] string path = null) => path;

        /// <summary>
        /// A fresh site: new database (stand-in seed + the module's install script), empty portal, mail and log
        /// folders, no licence store file, no current request.
        /// </summary>
        public static void Reset()
        {
            HttpContext.Current = null;
            foreach (string dir in new[] { PortalFolder, MailFolder, Root + "App_Data" })
            {
                if (Directory.Exists(dir))
                {
                    Directory.Delete(dir, true);
                }
                Directory.CreateDirectory(dir);
            }
            Directory.CreateDirectory(MailFolder);
            File.Delete(LicenseFile);
            DataContext.DatabasePath = Root + "App_Data/Database-" + Guid.NewGuid().ToString("N") + ".sqlite";
            DataContext.EnsureDatabase();
            DataContext.ExecuteScript(File.ReadAllText(ModuleFolder + "01.00.00.SqlDataProvider"));
        }

        public class Upload
        {
            public Upload(string name, string fileName, string contentType, byte[] content)
            {
                Name = name;
                FileName = fileName;
                ContentType = contentType;
                Content = content;
            }

            public string Name, FileName, ContentType;
            public byte[] Content;
        }

        /// <summary>The response of an MVC dispatch.</summary>
        public class Response
        {
            public int Status;
            public string Body;
            public string Location;
            public ActionResult Result;
            public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>Cookies the action set on the response (name to value).</summary>
            public Dictionary<string, string> Cookies = new Dictionary<string, string>();
            public JObject Json => JObject.Parse(Body);
        }

        /// <summary>
        /// Sets HttpContext.Current to a request for url (path?query) as the site gets it: method, the dnnuser cookie
        /// for user, further cookies, headers, a form body (url-encoded, or multipart when files are given); the culture is set
        /// by the site's own request start, and with a signed-in user the principal as its Application_AuthenticateRequest does.
        /// </summary>
        public static HttpContext Request(string url, string user = null, string method = null, IDictionary<string, string> form = null,
            IEnumerable<Upload> files = null, IDictionary<string, string> cookies = null, IDictionary<string, string> headers = null, string json = null)
        {
            var worker = new WorkerRequest(url, method ?? (form != null || files != null || json != null ? "POST" : "GET"), form, files, cookies, user, headers, json);
            var context = new HttpContext(worker);
            HttpContext.Current = context;
            DotNetNuke.Site.Global.SetRequestCulture(context);
            UserInfo u = UserController.GetCurrentUserInfo();
            if (u.UserID > 0)
            {
                var principal = new GenericPrincipal(new GenericIdentity(u.Username, "Forms"), u.Roles);
                context.User = principal;
                Thread.CurrentPrincipal = principal;
            }
            else
            {
                Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity(""), new string[0]);
            }
            return context;
        }

        /// <summary>The MVC URL of an action, with moduleid=1&amp;tabid=1 and query appended.</summary>
        public static string MvcUrl(string controller, string action, string query = null)
        {
            return "/DesktopModules/MVC/" + ModuleFolderName + "/" + controller + "/" + action + "?moduleid=1&tabid=1" + (string.IsNullOrEmpty(query) ? "" : "&" + query);
        }

        private static RequestContext RequestContext(string controller, string action)
        {
            var routeData = new RouteData();
            routeData.Values["controller"] = controller;
            routeData.Values["action"] = action;
            return new RequestContext(new HttpContextWrapper(HttpContext.Current), routeData);
        }

        /// <summary>
        /// A controller for the current request as MVC creates it (a new request is made first unless keepRequest),
        /// with Initialize run; call its actions directly.
        /// </summary>
        public static T Controller<T>(string controller, string action, string query = null, string user = null, IDictionary<string, string> form = null,
            IEnumerable<Upload> files = null, IDictionary<string, string> cookies = null, bool keepRequest = false) where T : System.Web.Mvc.Controller, new()
        {
            if (!keepRequest || HttpContext.Current == null)
            {
                Request(MvcUrl(controller, action, query), user, null, form, files, cookies);
            }
            var c = new T();
            typeof(System.Web.Mvc.Controller).GetMethod("Initialize", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(c, new object[] { RequestContext(controller, action) });
            return c;
        }

        /// <summary>
        /// Runs an MVC action as the site does: new request, controller found by name in the module's controllers
        /// namespace, IController.Execute (filters, model binding, result execution). The response is captured.
        /// </summary>
        public static Response Mvc(string controller, string action, string query = null, string user = null, IDictionary<string, string> form = null,
            IEnumerable<Upload> files = null, IDictionary<string, string> cookies = null, string method = null, string json = null)
        {
            HttpContext context = Request(MvcUrl(controller, action, query), user, method, form, files, cookies, null, json);
            var worker = (WorkerRequest)((IServiceProvider)context).GetService(typeof(HttpWorkerRequest));
            Type type = typeof(NorteNor.FormBuilder.Controller.MvcRouteMapper).Assembly.GetTypes()
                .First(t => t.Namespace == typeof(NorteNor.FormBuilder.Controller.MvcRouteMapper).Namespace && string.Equals(t.Name, controller + "Controller", StringComparison.OrdinalIgnoreCase));
            var c = (System.Web.Mvc.Controller)Activator.CreateInstance(type);
            var response = new Response();
            c.ActionInvoker = new CapturingInvoker(response);
            ((IController)c).Execute(RequestContext(controller, action));
            context.Response.Flush();
            response.Status = worker.StatusCode;
            response.Body = Encoding.UTF8.GetString(worker.Output.ToArray());
            response.Headers = worker.ResponseHeaders;
            response.Location = context.Response.RedirectLocation;
            foreach (string name in context.Response.Cookies.AllKeys)
            {
                response.Cookies[name] = context.Response.Cookies[name].Value;
            }
            return response;
        }

        private class CapturingInvoker : ControllerActionInvoker
        {
            private readonly Response _response;

            public CapturingInvoker(Response response)
            {
                _response = response;
            }

            protected override void InvokeActionResult(ControllerContext controllerContext, ActionResult actionResult)
            {
                _response.Result = actionResult;
                base.InvokeActionResult(controllerContext, actionResult);
            }
        }

        /// <summary>
        /// Sends a Web API request through an in-memory HttpServer with the module's ServiceRouteMapper routes (real
        /// filters), on a current HttpContext for the same URL and user (the stand-in reads the user from it).
        /// pathAndQuery is relative to /DesktopModules/NorteNor_FormBuilder/API/, e.g. "File/GetList?moduleid=1&amp;tabid=1".
        /// </summary>
        public static HttpResponseMessage Api(HttpMethod method, string pathAndQuery, string user = null, HttpContent content = null,
            IDictionary<string, string> form = null, IEnumerable<Upload> files = null)
        {
            string url = "/DesktopModules/" + ModuleFolderName + "/API/" + pathAndQuery;
            HttpContext context = Request(url, user, method.Method, form, files);
            if (_apiConfig == null)
            {
                _apiConfig = new HttpConfiguration();
                new NorteNor.FormBuilder.Api.ServiceRouteMapper().RegisterRoutes(new DotNetNuke.Web.Api.ServiceMapRoute(_apiConfig));
                // The mapper sets the site-wide formatters (GlobalConfiguration); the site's API uses those.
                _apiConfig.Formatters.Clear();
                _apiConfig.Formatters.AddRange(GlobalConfiguration.Configuration.Formatters);
                _apiConfig.IncludeErrorDetailPolicy = IncludeErrorDetailPolicy.Always;
            }
            var message = new HttpRequestMessage(method, "http://localhost" + url) { Content = content };
            if (user != null)
            {
                message.Headers.Add("Cookie", "dnnuser=" + user);
            }
            message.Properties["MS_HttpContext"] = new HttpContextWrapper(context);
            using (var client = new HttpMessageInvoker(new HttpServer(_apiConfig), false))
            {
                return client.SendAsync(message, CancellationToken.None).GetAwaiter().GetResult();
            }
        }

        /// <summary>The JSON body of a Web API response.</summary>
        public static JObject Json(this HttpResponseMessage response)
        {
            return JObject.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
        }

        /// <summary>A mail the site wrote to the pickup folder: headers, receivers (To, Cc, Bcc) and decoded body.</summary>
        public class SentMail
        {
            public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public List<string> Receivers = new List<string>();
            public string Body;
            public string Subject => Headers.ContainsKey("Subject") ? Headers["Subject"] : null;
        }

        /// <summary>
        /// The mails in the pickup folder that match, waiting (up to timeoutSeconds) until there are at least count of
        /// them, then settleMilliseconds more for any that follow (mails are sent in the background).
        /// </summary>
        public static List<SentMail> WaitForMails(int count, Func<SentMail, bool> match = null, int timeoutSeconds = 30, int settleMilliseconds = 1500)
        {
            DateTime end = DateTime.Now.AddSeconds(timeoutSeconds);
            Func<List<SentMail>> read = () => Directory.GetFiles(MailFolder, "*.eml").Select(ReadMail).Where(m => m != null && (match == null || match(m))).ToList();
            while (read().Count < count && DateTime.Now < end)
            {
                Thread.Sleep(200);
            }
            Thread.Sleep(settleMilliseconds);
            return read();
        }

        /// <summary>The mail in an .eml file; null while it is still being written.</summary>
        private static SentMail ReadMail(string file)
        {
            try
            {
                string text = File.ReadAllText(file);
                int split = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                var mail = new SentMail();
                string name = null;
                foreach (string line in text.Substring(0, split).Split(new[] { "\r\n" }, StringSplitOptions.None))
                {
                    if (line.StartsWith(" ") || line.StartsWith("\t"))
                    {
                        mail.Headers[name] += line.Trim();
                        continue;
                    }
                    int colon = line.IndexOf(':');
                    name = line.Substring(0, colon);
                    string value = System.Text.RegularExpressions.Regex.Replace(line.Substring(colon + 1).Trim(), @"=\?utf-8\?B\?([^?]*)\?=", m => Encoding.UTF8.GetString(Convert.FromBase64String(m.Groups[1].Value)), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    if (name.Equals("X-Receiver", StringComparison.OrdinalIgnoreCase))
                    {
                        mail.Receivers.Add(value);
                    }
                    mail.Headers[name] = value;
                }
                string body = text.Substring(split + 4);
                string encoding;
                mail.Body = mail.Headers.TryGetValue("Content-Transfer-Encoding", out encoding) && encoding == "base64"
                    ? Encoding.UTF8.GetString(Convert.FromBase64String(body.Replace("\r\n", "")))
                    : body;
                return mail;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Rows of a table of the current database, as JSON objects (column name to value).</summary>
        public static List<JObject> Rows(string sql, params object[] args)
        {
            var rows = new List<JObject>();
            Run(sql, args, command =>
            {
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var row = new JObject();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            row[reader.GetName(i)] = reader.IsDBNull(i) ? JValue.CreateNull() : JToken.FromObject(reader.GetValue(i));
                        }
                        rows.Add(row);
                    }
                }
            });
            return rows;
        }

        /// <summary>Runs a statement on the current database (args bound as @0, @1 ...).</summary>
        public static void Execute(string sql, params object[] args)
        {
            Run(sql, args, command => command.ExecuteNonQuery());
        }

        private static void Run(string sql, object[] args, Action<Mono.Data.Sqlite.SqliteCommand> use)
        {
            var builder = new Mono.Data.Sqlite.SqliteConnectionStringBuilder { DataSource = DataContext.DatabasePath, Version = 3 };
            using (var connection = new Mono.Data.Sqlite.SqliteConnection(builder.ConnectionString))
            {
                connection.Open();
                using (var command = new Mono.Data.Sqlite.SqliteCommand(sql, connection))
                {
                    for (int i = 0; i < args.Length; i++)
                    {
                        command.Parameters.Add(new Mono.Data.Sqlite.SqliteParameter("@" + i, args[i]));
                    }
                    use(command);
                }
            }
        }

        /// <summary>
        /// A request as the web server hands it to ASP.NET: URL, method, headers, cookies, body; paths map into Root.
        /// </summary>
        private class WorkerRequest : HttpWorkerRequest
        {
            private readonly string _path, _query, _method;
            private readonly byte[] _body;
            private readonly Dictionary<string, string> _headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public readonly MemoryStream Output = new MemoryStream();
            public readonly Dictionary<string, string> ResponseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public int StatusCode = 200;

            public WorkerRequest(string url, string method, IDictionary<string, string> form, IEnumerable<Upload> files,
                IDictionary<string, string> cookies, string user, IDictionary<string, string> headers, string json)
            {
                int q = url.IndexOf('?');
                _path = q < 0 ? url : url.Substring(0, q);
                _query = q < 0 ? "" : url.Substring(q + 1);
                _method = method;
                var allCookies = new Dictionary<string, string>(cookies ?? new Dictionary<string, string>());
                if (user != null)
                {
                    allCookies["dnnuser"] = user;
                }
                if (allCookies.Count > 0)
                {
                    _headers["Cookie"] = string.Join("; ", allCookies.Select(p => p.Key + "=" + p.Value));
                }
                _headers["Host"] = "localhost";
                _headers["User-Agent"] = "Mozilla/5.0 (tests)";
                foreach (var h in headers ?? new Dictionary<string, string>())
                {
                    _headers[h.Key] = h.Value;
                }
                if (files != null)
                {
                    string boundary = "----tests" + Guid.NewGuid().ToString("N");
                    var body = new MemoryStream();
                    Action<string> write = s => { byte[] b = Encoding.UTF8.GetBytes(s); body.Write(b, 0, b.Length); };
                    foreach (var f in form ?? new Dictionary<string, string>())
                    {
                        write($"--{boundary}\r\nContent-Disposition: form-data; name=\"{f.Key}\"\r\n\r\n{f.Value}\r\n");
                    }
                    foreach (Upload u in files)
                    {
                        write($"--{boundary}\r\nContent-Disposition: form-data; name=\"{u.Name}\"; filename=\"{u.FileName}\"\r\nContent-Type: {u.ContentType}\r\n\r\n");
                        body.Write(u.Content, 0, u.Content.Length);
                        write("\r\n");
                    }
                    write($"--{boundary}--\r\n");
                    _body = body.ToArray();
                    _headers["Content-Type"] = "multipart/form-data; boundary=" + boundary;
                }
                else if (json != null)
                {
                    _body = Encoding.UTF8.GetBytes(json);
                    _headers["Content-Type"] = "application/json; charset=utf-8";
                }
                else if (form != null)
                {
                    _body = Encoding.UTF8.GetBytes(string.Join("&", form.Select(p => HttpUtility.UrlEncode(p.Key) + "=" + HttpUtility.UrlEncode(p.Value))));
                    _headers["Content-Type"] = "application/x-www-form-urlencoded";
                }
                if (_body != null)
                {
                    _headers["Content-Length"] = _body.Length.ToString();
                }
            }

            public override string GetUriPath() => _path;
            public override string GetQueryString() => _query;
            public override string GetRawUrl() => _query.Length > 0 ? _path + "?" + _query : _path;
            public override string GetHttpVerbName() => _method;
            public override string GetHttpVersion() => "HTTP/1.0"; // no chunked response body
            public override string GetRemoteAddress() => "127.0.0.1";
            public override int GetRemotePort() => 50000;
            public override string GetLocalAddress() => "127.0.0.1";
            public override int GetLocalPort() => 80;
            public override string GetServerName() => "localhost";
            public override string GetFilePath() => _path;
            public override string GetPathInfo() => "";
            public override string GetAppPath() => "/";
            public override string GetAppPathTranslated() => Root;
            public override string GetFilePathTranslated() => MapPath(_path);
            public override string MapPath(string virtualPath)
            {
                string path = virtualPath ?? "/";
                if (path.StartsWith("~"))
                {
                    path = path.Substring(1);
                }
                return Path.Combine(Root, path.TrimStart('/'));
            }

            public override string GetKnownRequestHeader(int index)
            {
                string value;
                return _headers.TryGetValue(GetKnownRequestHeaderName(index), out value) ? value : null;
            }

            public override string GetUnknownRequestHeader(string name)
            {
                string value;
                return _headers.TryGetValue(name, out value) ? value : null;
            }

            public override string[][] GetUnknownRequestHeaders()
            {
                return _headers.Where(h => GetKnownRequestHeaderIndex(h.Key) < 0).Select(h => new[] { h.Key, h.Value }).ToArray();
            }

            public override byte[] GetPreloadedEntityBody() => _body;
            public override int GetPreloadedEntityBodyLength() => _body?.Length ?? 0;
            public override int GetTotalEntityBodyLength() => _body?.Length ?? 0;
            public override bool IsEntireEntityBodyIsPreloaded() => true;
            public override int ReadEntityBody(byte[] buffer, int size) => 0;

            public override void SendStatus(int statusCode, string statusDescription) => StatusCode = statusCode;
            public override void SendKnownResponseHeader(int index, string value) => ResponseHeaders[GetKnownResponseHeaderName(index)] = value;
            public override void SendUnknownResponseHeader(string name, string value) => ResponseHeaders[name] = value;
            public override void SendResponseFromMemory(byte[] data, int length) => Output.Write(data, 0, length);
            public override void SendResponseFromFile(string filename, long offset, long length)
            {
                byte[] data = File.ReadAllBytes(filename);
                Output.Write(data, (int)offset, (int)(length < 0 ? data.Length - offset : length));
            }
            public override void SendResponseFromFile(IntPtr handle, long offset, long length)
            {
                throw new NotSupportedException();
            }
            public override void FlushResponse(bool finalFlush)
            {
            }
            public override void EndOfRequest()
            {
            }
        }
    }
}
