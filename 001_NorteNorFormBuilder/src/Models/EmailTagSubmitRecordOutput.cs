/*
 * Presents a submission record for email tags. Its Mapster rule fills StatusText with the
 * description of the RecordStatus value. The remaining properties map from RecordModel by matching
 * names.
 */
using System;
using DotNetNuke.ComponentModel.DataAnnotations;
using Mapster;

namespace NorteNor.FormBuilder.Models
{
    public class EmailTagSubmitRecordOutput : IRegister
    {
        public int Id { get; set; }
        public RecordStatus Status { get; set; }
        public string StatusText { get; set; }
        public string FormUrl { get; set; }
        public string ReferringUrl { get; set; }
        public string UserAgent { get; set; }
        public string IpAddress { get; set; }

        public void Register(TypeAdapterConfig config)
        {
            config.ForType<RecordModel, EmailTagSubmitRecordOutput>()
                .Map(dest => dest.StatusText, src => EnumExtensions.EnumToDescription(src.Status))
                ;
        }
    }
}
