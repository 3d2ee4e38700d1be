namespace NorteNor.FormBuilder
{
    /// <summary>
    /// 排序方式
    /// </summary>
    public enum LinqOrderType : byte
    {
        /// <summary>
        /// 默认方式
        /// </summary>
        Default = 0,

        /// <summary>
        /// 升序
        /// </summary>
        Asc = 1,

        /// <summary>
        /// 在降序
        /// </summary>
        Desc = 2
    }
}
