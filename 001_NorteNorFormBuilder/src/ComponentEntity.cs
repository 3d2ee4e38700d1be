/*
 * Defines the JSON shapes of a form definition. ElementItem is a tree node: each form element
 * carries its own settings, free-form Args and child Elements. RuleConfiguration pairs a match
 * setting with lists of recipient rules and logic rules. These lists are bound to lower-case JSON
 * names through JsonProperty.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace NorteNor.FormBuilder
{
    /// <summary>
    /// OptOut serializes every public property unless it is marked ignored. Without JsonProperty
    /// names, the JSON keys are the C# property names.
    /// </summary>
    [JsonObject(MemberSerialization.OptOut)]
    public class ElementItem
    {
        /// <summary>
        /// Initializers supply the values a JSON payload leaves out: empty strings, Type "text" and
        /// ShowInEmail true.
        /// </summary>
        public string Id { get; set; } = "";
        /// <summary>
        /// 类型
        /// </summary>
        public string Html { get; set; } = "";
        /// <summary>
        /// 名称
        /// </summary>
        public string Name { get; set; } = "";
        /// <summary>
        /// 显式文字
        /// </summary>
        public string Title { get; set; } = "";
        /// <summary>
        /// 文档类型
        /// </summary>
        public string Type { get; set; } = "text";

        /// <summary>
        /// 是否发送邮件通知内容显示表单项(自定义)
        /// </summary>
        public bool ShowInEmail { get; set; } = true;

        public bool Required { get; set; }

        /// <summary>
        /// The values are typed dynamic, so their runtime type depends on what the deserializer
        /// produced.
        /// </summary>
        public Dictionary<string, dynamic> Args { get; set; } = new Dictionary<string, dynamic>();

        /// <summary>
        /// Child elements make the definition a tree. The list starts empty, so a missing member
        /// gives no children rather than null.
        /// </summary>
        public List<ElementItem> Elements { get; set; } = new List<ElementItem>();

    }

    /// <summary>
    /// No initializers here: Match, Recipients and Logic stay null when the JSON omits them.
    /// </summary>
    public class RuleConfiguration
    {
        /// <summary>
        /// 匹配条件
        /// </summary>
        [JsonProperty(PropertyName = "match")]
        public string Match { get; set; }

        /// <summary>
        /// 接收者规则
        /// </summary>
        [JsonProperty(PropertyName = "recipient")]
        public List<RecipientCondition> Recipients { get; set; }

        /// <summary>  
        /// 逻辑控制规则  
        /// </summary>  
        [JsonProperty(PropertyName = "logic")]
        public List<LogicCondition> Logic { get; set; }
    }

    /// <summary>  
    /// 接收者规则条件  
    /// </summary>  
    public class RecipientCondition
    {
        /// <summary>  
        /// 接收者类型  
        /// </summary>  
        [JsonProperty(PropertyName = "type")]
        public string Type { get; set; }

        /// <summary>  
        /// 邮箱接收者回复人邮箱  
        /// </summary>  
        [JsonProperty(PropertyName = "MailReplyTo")]
        public string MailReplyTo { get; set; }
    }

    /// <summary>  
    /// 逻辑控制规则条件  
    /// </summary>  
    public class LogicCondition
    {
        /// <summary>  
        /// 表单输入项ID  
        /// </summary>  
        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }

        /// <summary>  
        /// 逻辑规则  
        /// </summary>  
        [JsonProperty(PropertyName = "rule")]
        public string Rule { get; set; }

        /// <summary>  
        /// 逻辑规则值  
        /// </summary>  
        [JsonProperty(PropertyName = "value")]
        public string Value { get; set; }

        /// <summary>  
        /// 逻辑规则名称(可存可不存)  
        /// </summary>  
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }
    }

}
