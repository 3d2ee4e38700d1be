/*
 * Model for rendering a form: its id, entity, HTML, submit URL, configuration pairs and settings.
 */
using System.Collections.Generic;
using DotNetNuke.Services.Localization;

namespace NorteNor.FormBuilder.Models
{
    public class ViewsUIOutput
    {

        public int FormId { get; set; }
        public FormModel FormItem { get; set; } = new FormModel();
        public string FormHTML { get; set; } = "";

        public string FormSubmitFormUrl { get; set; } = "";

        /// <summary>
        /// True only when FormId and the loaded FormItem's Id are both positive, so an unloaded
        /// FormItem with Id 0 hides the form.
        /// </summary>
        public bool HasDisplay
        {
            get
            {
                return FormId > 0 && FormItem != null && FormItem.Id > 0;
            }
        }


        public Dictionary<string, string> Configs { get; set; }

        public Dictionary<string, object> Settings { get; set; }
    }
}
