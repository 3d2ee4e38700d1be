namespace NorteNor.FormBuilder
{
    /// <summary>
    /// 视图模版
    /// </summary>
    public interface IViewTemplate
    {
        /// <summary>
        /// 渲染模版
        /// </summary>
        string RenderForSource(string Source, object model);
    }
}
