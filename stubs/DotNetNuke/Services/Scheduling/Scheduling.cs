// Stand-in for DotNetNuke: scheduled tasks (DotNetNuke.Services.Scheduling), only the members the module calls. Items are stored, never run.
using System.Linq;
using DotNetNuke.ComponentModel.DataAnnotations;
using DotNetNuke.Data;

namespace DotNetNuke.Services.Scheduling
{
    [TableName("Schedule")]
    [PrimaryKey("ScheduleID", "ScheduleID")]
    public class ScheduleItem
    {
        public int ScheduleID { get; set; } = -1;
        public string TypeFullName { get; set; }
        public int TimeLapse { get; set; }
        public string TimeLapseMeasurement { get; set; }
        public int RetryTimeLapse { get; set; }
        public string RetryTimeLapseMeasurement { get; set; }
        public int RetainHistoryNum { get; set; }
        public string ObjectDependencies { get; set; }
        public string FriendlyName { get; set; }
        public bool Enabled { get; set; }
        public bool CatchUpEnabled { get; set; }
    }

    /// <summary>
    /// Schedule items in the stand-in's Schedule table.
    /// </summary>
    public class SchedulingProvider
    {
        private static readonly SchedulingProvider Provider = new SchedulingProvider();

        public static SchedulingProvider Instance()
        {
            return Provider;
        }

        /// <summary>
        /// The first item for the type, or null; server is not used (one server).
        /// </summary>
        public ScheduleItem GetSchedule(string typeFullName, string server)
        {
            return DataContext.Instance().GetRepository<ScheduleItem>().Find("WHERE TypeFullName = @0", typeFullName).FirstOrDefault();
        }

        public ScheduleItem GetSchedule(int scheduleID)
        {
            return DataContext.Instance().GetRepository<ScheduleItem>().GetById(scheduleID);
        }

        public int AddSchedule(ScheduleItem scheduleItem)
        {
            DataContext.Instance().GetRepository<ScheduleItem>().Insert(scheduleItem);
            return scheduleItem.ScheduleID;
        }

        public void UpdateSchedule(ScheduleItem scheduleItem)
        {
            DataContext.Instance().GetRepository<ScheduleItem>().Update(scheduleItem);
        }
    }
}
