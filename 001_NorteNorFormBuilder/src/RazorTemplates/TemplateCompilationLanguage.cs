namespace NorteNor.FormBuilder.RazorTemplates
{
    /// <summary>
    /// TemplateCompilationLanguage
    /// </summary>
    public enum TemplateCompilationLanguage
    {
        /// <summary>
        /// C#
        /// </summary>
        CSharp,
        /// <summary>
        /// VB
        /// </summary>
        VisualBasic
    }
}
