/*
 * Serves the admin area of the form builder module under the platform's MVC framework. Page
 * actions only return their views. The API actions read and save per-portal mail templates through
 * the injected repository, report and activate the license, and build the admin menu from a JSON
 * file. Both license actions set BaseModuleName before they call the inherited authentication
 * methods. Both then format the edition through ViewVersionStatus.
 */
using global::System;
using global::System.Collections.Generic;
using global::System.Linq;
using global::System.Text;
using global::System.Web;
using global::System.Web.Mvc;
using global::NorteNor.FormBuilder.Components;
using global::NorteNor.Modules.LicenseMVC;
using global::Mapster;
using global::DotNetNuke.Security;

namespace NorteNor.FormBuilder.Controller
{
    using DotNetNuke.Web.Mvc.Framework.ActionFilters;

    /// <summary>
    /// The controller class for the NorteNor_FormBuilder Admin page.
    /// </summary>
    [DnnHandleError]
    [MvcAuthorize]
    public class AdminController : MvcControllerBase
    {
        /// <summary>
        /// Set once by the constructor and used by both mail template actions.
        /// </summary>
        private readonly IMailTemplateRepository _mailTemplateRepository;
        /// <summary>
        /// Initializes a new instance of the <see cref="AdminController"/> class.
        /// </summary>
        public AdminController() : this(DotNetNuke.Framework.ServiceLocator<IMailTemplateRepository, MailTemplateRepository>.Instance)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AdminController"/> class.
        /// </summary>
        public AdminController(IMailTemplateRepository mailTemplateRepository)
        {
            // Construction fails on a null repository, so the template actions never read a null
            // field.
            DotNetNuke.Common.Requires.NotNull(mailTemplateRepository);
            this._mailTemplateRepository = mailTemplateRepository;
        }

        [HttpGet]
        public ActionResult Index()
        {
            return View();
        }

        /// <summary>
        /// Anonymous access overrides the class-level MvcAuthorize, here and on Console, so these
        /// views open without the normal permission check.
        /// </summary>
        [HttpGet]
        [MvcAuthorize(AccessLevel = SecurityAccessLevel.Anonymous)]
        public ActionResult Page401()
        {
            return View();
        }
        [MvcAuthorize(AccessLevel = SecurityAccessLevel.Anonymous)]
        public ActionResult Console()
        {
            return View();
        }
        [MvcAuthorize(ControllerType = ControllerType.View)]
        public ActionResult Config()
        {
            // A trial build always reports the Trial edition, whatever ModuleEdition holds.
            if (IsTrialBuild)
            {
                ViewBag.ModuleEdition = VersionType.Trial.ToString();
            }
            else
            {
                ViewBag.ModuleEdition = ModuleEdition.ToString();
            }

            return View();
        }

        public ActionResult Setting()
        {
            return View();
        }
        public ActionResult Scheduler()
        {
            return View();
        }

        public ActionResult MailTemplate()
        {
            return View();
        }

        [HttpGet]
        [MvcAuthorize(ControllerType = ControllerType.Api)]
        public RESTfulResult GetMailTemplate(string Name)
        {
            // A template is keyed by portal and name, and a null result or an Id of zero or less
            // counts as not found.
            MailTemplateModel template = _mailTemplateRepository.GetTemplate(PortalId, Name);
            if(template == null || template.Id <= 0)
            {
                if (Language != "en-US")
                {
                    template = _mailTemplateRepository.GetTemplate(PortalId, Name);
                }
            }
            // If no stored template is found, an unsaved model is filled from the EmailTemplate
            // defaults for this name and language.
            if(template == null || template.Id <= 0)
            {
                EmailTemplate defaultTemplate = new EmailTemplate(Name, this, Language);
                template = new MailTemplateModel();
                template.Name = defaultTemplate.TemplateName;
                template.MailSubject = defaultTemplate.Title;
                template.MailBody = defaultTemplate.Body;
                template.MailTo = defaultTemplate.MailTo;
                template.MailCC = defaultTemplate.MailCC;
            }
            
            // The same success message is returned whether the template was stored or built from
            // defaults.
            return new RESTfulResult() { data = template, msg = Lang("Mail template find successfully!") };
        }

        [HttpPost]
        [MvcAuthorize(ControllerType = ControllerType.Api)]
        [ValidateInput(false)]
        public RESTfulResult SaveMailTemplate(MailTemplateModel FormData,string Name)
        {
            // The lookup uses the Name argument, while a new record takes its name from the posted
            // form data.
            MailTemplateModel template = _mailTemplateRepository.GetTemplate(PortalId, Name);
            if (template == null || template.Id <= 0)
            {
                template = new MailTemplateModel();
            }
           
            // These five fields are overwritten on both insert and update.
            template.MailSubject = FormData.MailSubject;
            template.MailBody = FormData.MailBody;
            template.MailCC = FormData.MailCC;
            template.MailTo = FormData.MailTo;
            template.Status = FormData.Status;
            // An Id of zero or less means insert: name, portal and CreatedTime are set only then.
            // An update keeps them and stamps only UpdatedTime.
            if (template.Id <= 0)
            {
                template.Name = FormData.Name;
                template.PortalId = PortalId;
                template.CreatedTime = NorteNor.FormBuilder.xUserTime.UtcTime();
                _mailTemplateRepository.Add(template);
            }
            else
            {
                template.UpdatedTime = NorteNor.FormBuilder.xUserTime.UtcTime();
                _mailTemplateRepository.Update(template);
            }
            return new RESTfulResult() { data = template, msg = Lang("Mail template saved successfully!") };
        }

        public ActionResult License()
        {
            return View();
        }

        [HttpGet]
        [MvcAuthorize(ControllerType = ControllerType.Api)]
        public RESTfulResult GetLicense()
        {
            View("License");
            AuthorizationEntity authorization = new AuthorizationEntity();
            try
            {
                // The module name must be set before ViewManagerAuthentication, which reads the
                // license for that module.
                BaseModuleName = "NorteNor.FormBuilder";
                authorization = ViewManagerAuthentication();
            }
            catch (Exception ex)
            {
                return this.Error("Get license failed:" + ex.Message, ex);
            }
            // The time values are sent as strings, and ModuleEdition is sent as the HTML fragment
            // from ViewVersionStatus.
            return this.Success("", new
            {
                MachineKey = ViewMachineKey(),
                AuthorizedTime = authorization.AuthorizedTime.ToString(),
                ExpirationTime = authorization.ExpirationTime.ToString(),
                VerificationTime = authorization.VerificationTime.ToString(),
                ModuleEdition = ViewVersionStatus((VersionType)authorization.ModuleEdition),
                ReturnMessage = authorization.ReturnMessage
            });
        }


        /// <summary>
        /// Builds an HTML status fragment. Expiry takes priority over every edition, and any
        /// edition other than Standard, Professional or Enterprise is shown as Trial.
        /// </summary>
        private string ViewVersionStatus(VersionType version)
        {
            string output = string.Empty;
            if (this.IsExpiration)
                output = "<span class=\"Normal\" style=\"color:red\"> It is overdue for this module!</span>";
            else if (version == VersionType.Standard)
                output = "<span class=\"SubHead\" style=\"color:green\">Standard </span><img border='0' alt='Standard' src='" + ModulePath + "Resources/admin/Images/cog.gif' ></img>";
            else if (version == VersionType.Professional)
                output = "<span class=\"SubHead\" style=\"color:#EFAC3E\">Professional </span><img border='0' alt='Professional' src='" + ModulePath + "Resources/admin/Images/lightning.gif' ></img>";
            else if (version == VersionType.Enterprise)
                output = "<span class=\"SubHead\" style=\"color:blue\">Enterprise <img border='0' alt='Enterprise' src='" + ModulePath + "Resources/admin/Images/building.gif' ></img></span>";
            else
                output = string.Format("<span class=\"Normal\" style=\"color:red\">Trial</span>");

            // A warning is added when the license has not expired and ExpirationDays is 10 or
            // less. For example, Professional with 5 days gives "Your Professional will expire in
            // 5 days."
            if (!IsExpiration && ExpirationDays <= 10)
            {
                string Edition = version.ToString();
                output += string.Format(" <br />  <span class=\"Normal\" style=\"color:red\">Your {0} will expire in {1} days.</span>", Edition, ExpirationDays);
            }
            return output;
        }


        [HttpPost]
        [MvcAuthorize(ControllerType = ControllerType.Api)]
        public RESTfulResult ActiveLicense()
        {
            AuthorizationEntity authorization = new AuthorizationEntity();
            try
            {
                BaseModuleName = "NorteNor.FormBuilder";
                // Remote activation runs first, so that the authorization read next reflects its
                // result. An exception in either call returns an error result with its message.
                RemoteAuthentication();
                authorization = ViewManagerAuthentication();
            }
            catch (Exception ex)
            {
                return this.Error("Operation failed:" + ex.Message, ex);
            }

            // ShowButton is true when the license has expired or has 7 days or fewer left. With 8
            // days left and no expiry it is false.
            return this.Success("Operation succeeded.",
                new
                {
                    MachineKey = ViewMachineKey(),
                    OriginalAuthorization = authorization,
                    AuthorizedTime = authorization.AuthorizedTime.ToString(),
                    ExpirationTime = authorization.ExpirationTime.ToString(),
                    VerificationTime = authorization.VerificationTime.ToString(),
                    ModuleEdition = ViewVersionStatus((VersionType)authorization.ModuleEdition),
                    ReturnMessage = authorization.ReturnMessage,
                    ShowButton = IsExpiration == true || ExpirationDays <= 7 ? true : false
                }
                );

        }

        #region Tools

        [HttpGet]
        [MvcAuthorize(ControllerType = ControllerType.Api)]
        public object GetAdminMenus()
        {
            // Admins get the single key "AllMenu". Other users get one key per access-granting
            // module permission.
            List<string> KeyIDs = new List<string>();
            if (HasAdmin)
                KeyIDs.Add("AllMenu");
            else
            {
                var userModulePermission = DnnHelper.GetUserModulePermission(ModuleContext.Configuration.ModulePermissions.Where(r=>r.AllowAccess));
                foreach (var permission in userModulePermission)
                {
                    // A role permission becomes "r" plus the role id, and any other becomes "u"
                    // plus the user id. RoleID 5 gives "r5". RoleID 0 with UserID 12 gives "u12".
                    KeyIDs.Add((permission.RoleID > 0 ? string.Format("r{0}", permission.RoleID) : string.Format("u{0}", permission.UserID)));
                }
            }
            // Menu definitions come from menu.json under the module's Resources path, mapped to a
            // physical file.
            string jsonItems = FileExtensions.ReadAllText(FileExtensions.GetFileInfo(HttpContext.Server.MapPath(ModulePath + "Resources/admin/data/menu.json")));
            var menus = Newtonsoft.Json.JsonConvert.DeserializeObject<List<AdminMenuItem>>(jsonItems);
            menus.ForEach(r => {
                r.title =  Lang(r.title);
                // An explicit href is kept. Otherwise a URL is built from action and controller
                // only when both are present.
                if (r.href.IsNullOrEmpty() && !r.controller.IsNullOrEmpty() && !r.action.IsNullOrEmpty())
                    r.href = DnnUrl.Action(r.action, r.controller);
                r.visible = true;
                if (r.children != null)
                {
                     r.children = HandleAdminMenu(r.children, KeyIDs );
                }
            });
            return NorteNor.FormBuilder.Json.ToJson(menus);
         }
        /// <summary>
        /// Applies the same localization, link building and visibility to nested items, recursing
        /// through every level of children.
        /// </summary>
        private List<AdminMenuItem> HandleAdminMenu(List<AdminMenuItem> menus, List<string> KeyIDs)
        {
            menus.ForEach(r => {
                r.title = Lang(r.title);
                if (r.href.IsNullOrEmpty() && !r.controller.IsNullOrEmpty() && !r.action.IsNullOrEmpty())
                    r.href = DnnUrl.Action(r.action, r.controller, r.query.QueryStringToRoutes());
                r.visible = true;
                if (r.children != null)
                {
                    r.children = HandleAdminMenu(r.children, KeyIDs);
                }
            });
            return menus;
        }

        #endregion Tools

    }
}
