/*
 * Row shape for the submission list, built from RecordModel through Mapster. StatusText is the
 * status name, and CreatedTime goes through DateTime.ToLocalTime, which uses the server's time
 * zone. FormName is looked up by form id, and UserItem is fetched by user id.
 */
using System;
using DotNetNuke.ComponentModel.DataAnnotations;
using DotNetNuke.Entities.Users;
using DotNetNuke.Framework;
using Mapster;
using Newtonsoft.Json;

namespace NorteNor.FormBuilder.Models
{
    public class RecordPagedListOutput : IRegister
    {
        public int Id { get; set; }
        public int FormId { get; set; }
        public string FormName { get; set; } = "";
        public string FormUrl { get; set; }
        public string ReferringUrl { get; set; }
        public string IpAddress { get; set; }
        public bool IsRead { get; set; }
        public FormStatus Status { get; set; }
        public string StatusText { get; set; }
        public DateTime CreatedTime { get; set; }
        public DateTime? UpdatedTime { get; set; }
        /// <summary>
        /// Shows "--" when no real user is attached, meaning a null UserItem or a UserID of zero or
        /// less; otherwise it shows the username.
        /// </summary>
        public string UserName
        {
            get
            {
                if (UserItem == null || UserItem.UserID <= 0)
                {
                    return "--";
                }
                return UserItem.Username;
            }
        }
        /// <summary>
        /// JsonIgnore keeps the full UserInfo out of serialized output; clients only see UserName.
        /// </summary>
        [JsonIgnore]
        public UserInfo UserItem { get; set; }
        public void Register(TypeAdapterConfig config)
        {
            config.ForType<RecordModel, RecordPagedListOutput>()
                .Map(dest => dest.StatusText, src => src.Status.ToString())
                .Map(dest => dest.CreatedTime, src => src.CreatedTime.ToLocalTime())
                .Map(dest => dest.FormName, src => ServiceLocator<IFormRepository, FormRepository>.Instance.GetNameById(src.PortalId, src.FormId))
                .Map(dest => dest.UserItem,
                    src => src.UserId > 0 ? ServiceLocator<IUserController, UserController>.Instance.GetUser(src.PortalId, src.UserId) : new UserInfo())
                ;
        }

    }
}
