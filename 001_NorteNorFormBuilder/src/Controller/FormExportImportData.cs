/*
 * Extends the form model with the form's config dictionary and its mail templates. A Mapster
 * registration fills both from repositories whenever a FormModel is adapted to this type.
 */
using System.Collections.Generic;
using System.Web;
using System.Net.Http;
using System.Web.Http;
using Newtonsoft.Json;
using DotNetNuke.Framework;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Users;
using DotNetNuke.Entities.Controllers;
using Mapster;

namespace NorteNor.FormBuilder.Controller
{
    public class FormExportImportData: FormModel, IRegister
    {
        public Dictionary<string, string> FormConfigs { get; set; }
        public List<MailTemplateModel> MailTemplates { get; set; }

        public void Register(TypeAdapterConfig config)
        {
            // Both lookups are keyed by the source's PortalId and Id, and the template query gets
            // null as its third argument, so each mapped form costs two repository calls.
            config.ForType<FormModel, FormExportImportData>()
                .Map(dest => dest.FormConfigs, src => ServiceLocator<IFormConfigRepository, FormConfigRepository>.Instance.GetDictsByFormId(src.PortalId, src.Id))
                .Map(dest => dest.MailTemplates, src => ServiceLocator<IMailTemplateRepository, MailTemplateRepository>.Instance.GetMailTemplatesByFormId(src.PortalId, src.Id, null))
                ;
        }
    }
}
