using System;

namespace NorteNor.FormBuilder.RazorTemplates
{
    /// <summary>
    /// A compiled template type. Each Render makes a new instance, since an instance keeps what
    /// it wrote.
    /// </summary>
    public class Template<TTemplate, TModel> : ITemplate<TModel>
        where TTemplate : TemplateBase
    {
        private readonly Type _TemplateType;
        private readonly Action<TTemplate> _Initializer;

        public Template(Type templateType, string sourceCode, Action<TTemplate> initializer = null)
        {
            _TemplateType = templateType;
            _Initializer = initializer;
            SourceCode = sourceCode;
        }

        public string SourceCode { get; private set; }

        public string Render(TModel model)
        {
            var instance = (TTemplate)Activator.CreateInstance(_TemplateType);
            if (_Initializer != null)
            {
                _Initializer(instance);
            }
            return instance.Render(model);
        }
    }
}
