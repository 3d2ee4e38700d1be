/*
 * Row shape for the form list. The Mapster rule from FormModel copies the id, name and status, and
 * sets StatusText to the enum name. It formats both dates as MM/dd/yyyy after ToLocal, and looks
 * up the submission and unread counts.
 */
using DotNetNuke.ComponentModel.DataAnnotations;
using DotNetNuke.Framework;
using Mapster;

namespace NorteNor.FormBuilder.Models
{
    public class FormPagedListOutput : IRegister
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public FormStatus Status { get; set; }
        public string StatusText { get; set; }
        public string CreatedTime { get; set; }
        public string UpdatedTime { get; set; }
        /// <summary>
        /// 提交记录
        /// </summary>
        public int Records { get; set; }

        /// <summary>
        /// 未读记录
        /// </summary>
        public int Unreads { get; set; }

        public void Register(TypeAdapterConfig config)
        {
            config.ForType<FormModel, FormPagedListOutput>()
                .Map(dest => dest.Id, src => src.Id)
                .Map(dest => dest.Status, src => src.Status)
                .Map(dest => dest.StatusText, src => src.Status.ToString())
                .Map(dest => dest.Name, src => src.Name)
                .Map(dest => dest.CreatedTime, src => src.CreatedTime.ToLocal().ToString("MM/dd/yyyy"))
                .Map(dest => dest.UpdatedTime, src => src.UpdatedTime.HasValue ? src.UpdatedTime.ToLocal().ToString("MM/dd/yyyy") : "")
                .Map(dest => dest.Records, src => ServiceLocator<IRecordRepository, RecordRepository>.Instance.GetCountByFormId(src.PortalId, src.Id))
                .Map(dest => dest.Unreads, src => ServiceLocator<IRecordRepository, RecordRepository>.Instance.GetUnreadByFormId(src.PortalId, src.Id))
                ;
        }
    }
}
