using Newtonsoft.Json;
using System;
namespace NorteNor.FormBuilder.RazorTemplates
{
    /// <summary>
    /// 模版编译结果
    /// </summary>
    public struct TemplateCompilationResult
    {
        /// <summary>
        /// MyModel类型
        /// </summary>
        [JsonProperty()]
        public Type Type;

        /// <summary>
        /// 编译的源码
        /// </summary>
        [JsonProperty()]
        public string SourceCode;
    }
}
