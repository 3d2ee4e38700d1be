using System;
using DotNetNuke.ComponentModel.DataAnnotations;
using Mapster;

namespace NorteNor.FormBuilder.Models
{
    /// <summary>
    /// Form summary exposed to e-mail tags; implementing IRegister lets Mapster pick up the mapping
    /// below.
    /// </summary>
    public class EmailTagSubmitFormOutput : IRegister
    {
        public int Id { get; set; }

        /// <summary>
        /// Form Name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 表单公布状态
        /// </summary>
        public string Status { get; set; }

        /// <summary>
        /// 状态文本
        /// </summary>
        public string StatusText { get; set; }

        public void Register(TypeAdapterConfig config)
        {
            // StatusText holds the description of the status enum value.
            config.ForType<FormModel, EmailTagSubmitFormOutput>()
                .Map(dest => dest.StatusText, src => EnumExtensions.EnumToDescription(src.Status))
                ;
        }
    }
}
