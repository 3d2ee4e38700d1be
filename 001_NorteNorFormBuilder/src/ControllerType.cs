namespace NorteNor.FormBuilder
{
    /// <summary>
    /// 路由控制器类型
    /// </summary>
    public enum ControllerType
    {
        /// <summary>
        /// Api网关
        /// </summary>
        Api,
        /// <summary>
        /// View视图
        /// </summary>
        View
    }
}
