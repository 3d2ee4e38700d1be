using System;
using System.Collections.Generic;
using System.Linq;

namespace NorteNor.FormBuilder
{
    /// <summary>
    /// A default mail template read by name from the module's Resources/admin/data/mail.templates.json
    /// (entries: Name, Language, Title, Body, MailTo, MailCC). The entry in the given language is
    /// taken, else the first of that name; an unknown name leaves every text empty.
    /// </summary>
    public class EmailTemplate
    {
        public string TemplateName { get; set; }
        public string Title { get; set; } = "";
        public string Body { get; set; } = "";
        public string MailTo { get; set; } = "";
        public string MailCC { get; set; } = "";

        public EmailTemplate(string name, MvcControllerBase controller, string language)
        {
            TemplateName = name;
            string path = controller.Context.Server.MapPath(controller.ModulePath + "Resources/admin/data/mail.templates.json");
            var templates = Json.ToList<Dictionary<string, string>>(path.GetFileInfo().ReadAllText()) ?? new List<Dictionary<string, string>>();
            var named = templates.Where(x => string.Equals(x.GetValue("Name", ""), name, StringComparison.OrdinalIgnoreCase)).ToList();
            var template = named.FirstOrDefault(x => string.Equals(x.GetValue("Language", ""), language, StringComparison.OrdinalIgnoreCase)) ?? named.FirstOrDefault();
            if (template != null)
            {
                Title = template.GetValue("Title", "");
                Body = template.GetValue("Body", "");
                MailTo = template.GetValue("MailTo", "");
                MailCC = template.GetValue("MailCC", "");
            }
        }
    }
}
