/*
 * Plain row for a list of forms, holding an id, a name, a count and an Enable flag that stays true
 * unless set.
 */
using System.Web;
using System.Web.UI;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Users;
using DotNetNuke.Framework;
using NorteNor.FormBuilder.Components;
using Mapster;

namespace NorteNor.FormBuilder.Controller
{
    public class FormListItem
    {
        public int Id { get; set; }
        public bool Enable { get; set; } = true;
        public string Name { get; set; }
        public int Count { get; set; }
    }
}
