/*
 * Describes one submitted record for display. Its Mapster registration copies RecordModel fields
 * and derives the status text, the form's name and the submitter's username through repository and
 * user lookups.
 */
using System;
using System.Web;
using System.Web.UI;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Users;
using DotNetNuke.Framework;
using NorteNor.FormBuilder.Components;
using Mapster;

namespace NorteNor.FormBuilder.Controller
{
    public class RecordUIOutput : IRegister
    {
        public int Id { get; set; }
        public int FormId { get; set; }
        public string FormName { get; set; }
        public int UserId { get; set; }
        /// <summary>
        /// The mapping below always sets UserName, so this default only holds for instances built
        /// without it.
        /// </summary>
        public string UserName { get; set; } = "Anonymous";
        public RecordStatus Status { get; set; }
        public string StatusText { get; set; }

        public string FormUrl { get; set; }
        public string ReferringUrl { get; set; }
        public string UserAgent { get; set; }
        public string IpAddress { get; set; }
        public bool IsRead { get; set; }
        public DateTime CreatedTime { get; set; }

        public void Register(TypeAdapterConfig config)
        {
            config.ForType<RecordModel, RecordUIOutput>()
                .Map(dest => dest.StatusText, src => src.Status.EnumToDescription())
                .Map(dest => dest.UserName, src => src.UserId >= 0 ? (ServiceLocator<IUserController, UserController>.Instance.GetUserById(src.PortalId, src.UserId) ?? new UserInfo { Username = "--" }).Username : "--")
                .Map(dest => dest.FormName, src => ServiceLocator<IFormRepository, FormRepository>.Instance.GetNameById(src.PortalId, src.FormId))
                ;
        }
    }
}
