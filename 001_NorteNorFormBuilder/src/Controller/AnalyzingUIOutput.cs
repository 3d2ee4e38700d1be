/*
 * Carries what a form page needs to render: the form model and HTML, config and setting maps,
 * reCAPTCHA options, manager links and an edit flag.
 */
using System.Collections.Generic;

namespace NorteNor.FormBuilder.Controller
{
    public class AnalyzingUIOutput
    {
        public int FormId { get; set; } = 0;
        public FormModel FormItem { get; set; } = new FormModel();
        public string FormHTML { get; set; } = "";
        /// <summary>
        /// Unlike the other members, Configs and Settings start as null, so callers must assign or
        /// null-check them.
        /// </summary>
        public Dictionary<string, string> Configs { get; set; }
        public Dictionary<string, object> Settings { get; set; }

        public bool GoogleRecaptcha_Enable { get; set; } = false;
        public string GoogleRecaptcha_SiteKey { get; set; } = "";

        public string ManagerUrl_FormDesign { get; set; } = "";
        public string ManagerUrl_HistoryRecordIndex { get; set; } = "";

        public bool HasEdit { get; set; } = false;
    }
}
