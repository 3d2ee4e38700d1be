/*
 * Holds one template token as display text, value and group, each defaulting to an empty string.
 */
namespace NorteNor.FormBuilder.Controller
{
    public class TemplateTokenOutput
    {
        public string Text { get; set; } = "";
        public string Value { get; set; } = "";
        public string Group { get; set; } = "";
    }
}
