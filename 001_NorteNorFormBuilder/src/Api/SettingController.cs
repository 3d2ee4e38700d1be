/*
 * Saves and reads module settings grouped under a prefix, and configures scheduled tasks. Modify
 * and ModifyScheduler write each posted key as "Prefix.key" and then clear the tab's module cache.
 * GetDictList reads a group back with the prefix removed. ModifyScheduler needs host-level access;
 * it also writes host settings for a task secret and task URLs through UpdateFillTaskUrl. It then
 * creates or updates two schedules through UpdateScheduler, which falls back to AddScheduler when
 * no schedule exists yet.
 */
using NorteNor.FormBuilder.Components;
using DotNetNuke.Entities.Controllers;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Framework;
using DotNetNuke.Security;
using DotNetNuke.Services.Scheduling;
using DotNetNuke.Services.Tokens;
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Http;
using NorteNor.FormBuilder.Api;

namespace NorteNor.FormBuilder.Api
{
    [ApiAuthorize()]
    public class SettingController : ApiControllerBase
    {
        [System.Web.Http.HttpPost()]
        public RESTfulResult Modify([FromBody()] Dictionary<string, object> FormData, string Prefix)
        {
            // Each key is saved as "Prefix.key"; with Prefix "Mail" and key "Host" the setting
            // name is "Mail.Host". A null value is saved as an empty string.
            if (FormData != null && FormData.Count > 0)
            {
                foreach (string key in FormData.Keys)
                {
                    ModuleController.Instance.UpdateModuleSetting(ModuleId, Prefix + "." + key, Convert.ToString(FormData[key]));
                }
                // The cache is cleared once, after all keys are written, so later module loads for
                // this tab see the new values.
                ModuleController.Instance.ClearCache(TabId);
            }
            // The settings are returned even when FormData is null or empty, in which case nothing
            // is written.
            return new RESTfulResult()
            {
                data = ActiveModule.ModuleSettings,
                msg = Lang("Settings saved successfully!")
            };
        }
        [System.Web.Http.HttpGet()]
        public RESTfulResult GetDictList(string Prefix)
        {
            // A null Prefix makes the group marker "." because concatenation treats null as empty.
            // Key matching is case-sensitive.
            Dictionary<string, object> _Dict = new Dictionary<string, object>();
            foreach (string key in ActiveModule.ModuleSettings.Keys)
            {
                // Only keys of this group ("Prefix."), so Prefix "Mail" leaves "MailBox.x" out;
                // RemoveNormal then strips "Prefix." from the key.
                if (key.StartsWith(Prefix + "."))
                {
                    _Dict.Add(key.RemoveNormal(Prefix + "."), ActiveModule.ModuleSettings[key]);
                }
            }
            return new RESTfulResult()
            {
                data = _Dict,
                msg = Lang("Settings get successfully!")
            };
        }
        /// <summary>
        /// Adds host-level access on top of the class-wide ApiAuthorize.
        /// </summary>
        [System.Web.Http.HttpPost()]
        [ApiAuthorize(SecurityAccessLevel.Host)]
        public RESTfulResult ModifyScheduler([FromBody()] Dictionary<string, object> FormData, string Prefix)
        {
            if (FormData != null && FormData.Count > 0)
            {
                foreach (string key in FormData.Keys)
                {
                    ModuleController.Instance.UpdateModuleSetting(ModuleId, Prefix + "." + key, Convert.ToString(FormData[key]));
                }
                ModuleController.Instance.ClearCache(TabId);
                // The host settings are written only when FormData has entries, after the module
                // settings are saved and the cache cleared. The steps below set the secret, then
                // three task URLs, then two schedules.
                HostController.Instance.Update("MagaMail.Task.Secret", GetSetting<string>("Scheduler.Secret", "", true), true);
                UpdateFillTaskUrl("ExpireNotify", "ExpireNotify");
                UpdateFillTaskUrl("ExpireDisable", "ExpireDisable");
                UpdateFillTaskUrl("CancelOrder", "CancelOrder");
                UpdateScheduler("ExpireCheck");
                UpdateScheduler("CancelOrder");
            }
            return new RESTfulResult()
            {
                data = ActiveModule.ModuleSettings,
                msg = Lang("Settings saved successfully!")
            };
        }
        /// <summary>
        /// Stores the Task controller's action URL under "MagaMail.Task.{Name}Url" when
        /// "Scheduler.{Name}Enable" is true, and an empty string otherwise. Name "CancelOrder"
        /// gives the key "MagaMail.Task.CancelOrderUrl".
        /// </summary>
        public void UpdateFillTaskUrl(string Name, string actionName)
        {
            HostController.Instance.Update("MagaMail.Task." + Name + "Url", GetSetting<bool>("Scheduler." + Name + "Enable", false, true) ? Api(actionName, "Task") : "", true);
        }
        public ScheduleItem UpdateScheduler(string Name)
        {
            // Missing settings fall back to disabled, a time lapse of 10, and the measurement "m".
            bool Enable = GetSetting<bool>("Scheduler." + Name + "Enable", false, true);
            int TimeLapse = GetSetting<int>("Scheduler." + Name + "TimeLapse", 10, true);
            string Measurement = GetSetting<string>("Scheduler." + Name + "Measurement", "m", true);
            // Type name must match the scheduler class and assembly name, e.g.
            // "NorteNor.FormBuilder.ExpireCheckScheduler,NorteNor.FormBuilder".
            string TypeFullName = "NorteNor.FormBuilder." + Name + "Scheduler,NorteNor.FormBuilder";
            ScheduleItem Scheduler = SchedulingProvider.Instance().GetSchedule(TypeFullName, DotNetNuke.Common.Utilities.Null.NullString);
            // An existing schedule keeps its other fields; only its time lapse, measurement and
            // enabled state are replaced.
            if (Scheduler != null && Scheduler.ScheduleID > 0)
            {
                Scheduler.TimeLapse = TimeLapse;
                Scheduler.TimeLapseMeasurement = Measurement;
                Scheduler.Enabled = Enable;
                SchedulingProvider.Instance().UpdateSchedule(Scheduler);
            }
            else
            {
                // A new schedule gets a retry lapse of 10 and a history of 100. It is then re-read
                // by the returned id, so the caller receives the stored item.
                int ScheduleID = AddScheduler(TypeFullName, Name, Enable, TimeLapse, Measurement, 10, 100);
                Scheduler = SchedulingProvider.Instance().GetSchedule(ScheduleID);
            }
            return Scheduler;
        }

        /// <summary>
        /// Name is the scheduler type name, and Alias builds the friendly name and the object
        /// dependency. Retries are counted in minutes, catch-up is off, and the provider's new
        /// schedule id is returned.
        /// </summary>
        public int AddScheduler(string Name, string Alias, bool Enabled, int TimeLapse, string Measurement, int RetryFrequency, int History)
        {
            ScheduleItem NewCreateSchedule = new ScheduleItem();
            NewCreateSchedule.TypeFullName = Name;
            NewCreateSchedule.TimeLapse = TimeLapse;
            NewCreateSchedule.TimeLapseMeasurement = Measurement;
            NewCreateSchedule.RetryTimeLapse = RetryFrequency;
            NewCreateSchedule.RetryTimeLapseMeasurement = "m";
            NewCreateSchedule.RetainHistoryNum = History;
            NewCreateSchedule.CatchUpEnabled = false;
            NewCreateSchedule.Enabled = Enabled;
            NewCreateSchedule.ObjectDependencies = "NorteNor_FormBuilder_" + Alias;
            NewCreateSchedule.FriendlyName = "NorteNor FormBuilder " + Alias;
            return SchedulingProvider.Instance().AddSchedule(NewCreateSchedule);
        }
    }
}
