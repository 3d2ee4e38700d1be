/*
 * Describes one mail template as a list row: id, name, subject, status and timestamps. Its Mapster
 * registration maps MailTemplateModel into this type and derives StatusText from Status, so true
 * gives "On" and false gives "Off", which is also the default.
 */
using Mapster;
using System;

namespace NorteNor.FormBuilder.Controller
{
    public class FormMailPagedListOutput : IRegister
    {
        public Int32 Id { get; set; }
        public String Name { get; set; } = "";
        public String MailSubject { get; set; } = "";
        public Boolean Status { get; set; }
        public String StatusText { get; set; } = "Off";
        public DateTime CreatedTime { get; set; }
        public DateTime? UpdatedTime { get; set; }

        public void Register(TypeAdapterConfig config)
        {
            config.ForType<MailTemplateModel, FormMailPagedListOutput>()
            .Map(dest => dest.Id, src => src.Id)
            .Map(dest => dest.Status, src => src.Status)
            .Map(dest => dest.StatusText, src => src.Status ? "On" : "Off");
        }
    }
}
