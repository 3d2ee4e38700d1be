/*
 * Carries what a form submission hands to its mail handlers as a message: the sender, the form,
 * its record and submitted values, form configs and settings, mail settings, portal settings and
 * the controller. SendMailHandler and TemplateTokenHandler read these after the message is filled
 * in. Settings is the one member loaded on demand.
 */
using DotNetNuke.Entities.Controllers;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Instrumentation;
using NorteNor.FormBuilder.Controller;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace NorteNor.FormBuilder.EventBus
{
    public class SubmitFormTinyMessageArgs : ITinyMessage
    {
        Hashtable _Settings = new Hashtable();
        public object Sender { get; private set; }
        public Dictionary<string, object> FormSettings { get; set; }

        public Dictionary<string, string> FormConfigs { get; set; }

        public Dictionary<string, object> MailSettings { get; set; }
        public FormModel SubmitForm { get; set; }

        public RecordModel SubmitRecord { get; set; }


        public List<RecordDataModel> SubmitRecordDatas { get; set; }


        public MvcControllerBase Controller { get; set; }

        public Hashtable Settings
        {
            get
            {
                // Loads from the module settings of Controller.ModuleId whenever the table is null
                // or empty, so Controller must be set before the first read. Assigning null or an
                // empty table makes the next read load again.
                if (_Settings == null || _Settings.Count <= 0)
                {
                    var controller = new ModuleController();
                    _Settings = new Hashtable(controller.GetModuleSettings(Controller.ModuleId));
                }
                return _Settings;
            }
            set
            {
                _Settings = value;
            }
        }
        public PortalSettings PortalSettings { get; set; }
    }
}
