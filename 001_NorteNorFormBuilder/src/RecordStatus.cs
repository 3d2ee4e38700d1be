using System.ComponentModel;

namespace NorteNor.FormBuilder
{
    /// <summary>
    /// Numeric values are fixed; changing them reassigns the statuses of existing records.
    /// </summary>
    public enum RecordStatus
    {
        /// <summary>
        /// 已创建
        /// </summary>
        [Description("Created")]
        Created = 0,
        /// <summary>
        /// 正常
        /// </summary>
        [Description("Normal")]
        Normal = 1,

        /// <summary>
        /// 垃圾箱
        /// </summary>
        [Description("Trash")]
        Trash = 2
    }
}
