using System.Collections.Generic;
using System.Web.Mvc;

namespace NorteNor.FormBuilder.Models
{
    /// <summary>
    /// The module's settings screen: the bound form and the active forms to choose from.
    /// </summary>
    public class Settings
    {
        public string BindFormId { get; set; }
        public List<SelectListItem> ListForm { get; set; }
    }
}
