using System.ComponentModel;

namespace NorteNor.FormBuilder
{
    /// <summary>
    /// Stored as its number in the form table.
    /// </summary>
    public enum FormStatus
    {
        [Description("Inactive")]
        Inactive = 0,
        [Description("Active")]
        Active = 1,
        [Description("Trash")]
        Trash = 2
    }
}
