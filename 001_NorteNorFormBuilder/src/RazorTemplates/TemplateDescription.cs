using System;
using System.Linq;

namespace NorteNor.FormBuilder.RazorTemplates
{
    /// <summary>
    /// Compiles templates on the base type T; the initializer, if any, runs on each new template
    /// instance before it renders.
    /// </summary>
    public class TemplateDescription<T>
        where T : TemplateBase
    {
        private readonly Action<T> _Initializer;

        public TemplateDescription(Action<T> initializer)
        {
            _Initializer = initializer;
        }

        public ITemplate<object> Compile(string source)
        {
            if (string.IsNullOrEmpty(source))
                throw new ArgumentException("Template source can't be null or empty string.", "source");

            var result = TemplateCompiler.Compile(typeof(T), source, Enumerable.Empty<string>(), Enumerable.Empty<string>());
            return new Template<T, object>(result.Type, result.SourceCode, _Initializer);
        }
    }
}
