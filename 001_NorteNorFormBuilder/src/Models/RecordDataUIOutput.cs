/*
 * Pairs one form element with a submitted value for display. The Mapster rule from ElementItem
 * copies Name, Type and Title, and keeps the source element itself in Element.
 */
using DotNetNuke.ComponentModel.DataAnnotations;
using Mapster;

namespace NorteNor.FormBuilder.Models
{
    public class RecordDataUIOutput : IRegister
    {
        /// <summary>
        /// 表单表联系
        /// </summary>
        public int FormId { get; set; }

        public string Name { get; set; } = "";

        public string Value { get; set; } = "";

        public string Title { get; set; } = "";


        public string Type { get; set; } = "";

        /// <summary>
        /// Defaults to an empty element, so views can read its members without a null check.
        /// </summary>
        public ElementItem Element { get; set; } = new ElementItem();
        public void Register(TypeAdapterConfig config)
        {
            config.ForType<ElementItem, RecordDataUIOutput>()
                .Map(dest => dest.Name, src => src.Name)
                .Map(dest => dest.Type, src => src.Type)
                .Map(dest => dest.Title, src => src.Title)
                .Map(dest => dest.Element, src => src)
                ;
        }
    }
}
