namespace NorteNor.FormBuilder.RazorTemplates
{
    /// <summary>
    /// ITemplate
    /// </summary>
    /// <typeparam name="TModel"></typeparam>
    public interface ITemplate<in TModel>
    {
        /// <summary>
        /// CodeSource
        /// </summary>
        string SourceCode { get; }
        /// <summary>
        /// Render
        /// </summary>
        string Render(TModel model);
    }
}
