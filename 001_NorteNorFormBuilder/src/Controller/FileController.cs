/*
 * Renders plain views for this module: each action only returns its default view with no model, so
 * there is no data access or shared state here, and every request passes through the
 * DnnHandleError and MvcAuthorize attributes on the class.
 */
using System.Web.Mvc;

using DotNetNuke.Entities.Modules;
using DotNetNuke.Web.Mvc.Framework.ActionFilters;
using DotNetNuke.Entities.Portals;

using NorteNor.FormBuilder.Components;

using DotNetNuke.Common;
using DotNetNuke.Services.FileSystem;
using System;
using System.Web;
using DotNetNuke.Security;
using DotNetNuke.Security.Permissions;

namespace NorteNor.FormBuilder.Controller
{
    [DnnHandleError]
    [MvcAuthorize]
    public class FileController : MvcControllerBase
    {
        public FileController() {}

        // GET: /Index/
        public ActionResult Index()
        {
            return View();
        }

        public ActionResult Choose()
        {
            return View();
        }

        public ActionResult ChooseVue()
        {
            return View();
        }

    }
}
