/*
 * Carries a new form's name, HTML and configuration pairs. Its Mapster rule to FormModel sets both
 * CreatedTime and UpdatedTime to the current UTC time and the status to Active.
 */
using System.Collections.Generic;
using Mapster;

namespace NorteNor.FormBuilder.Models
{
    public class AddFormItem : IRegister
    {
        public string Name { get; set; } = "";
        public string FormHTML { get; set; } = "";
        /// <summary>
        /// Starts as an empty dictionary, so callers can add pairs without a null check.
        /// </summary>
        public Dictionary<string, string> Configs { get; set; } = new Dictionary<string, string>();
        public void Register(TypeAdapterConfig config)
        {
            config.ForType<AddFormItem, FormModel>()
                   .Map(dest => dest.CreatedTime, src => xUserTime.UtcTime())
                   .Map(dest => dest.UpdatedTime, src => xUserTime.UtcTime())
                   .Map(dest => dest.Status, src => FormStatus.Active)
                   .Map(dest => dest.Name, src => src.Name)
                   ;
        }
    }
}
