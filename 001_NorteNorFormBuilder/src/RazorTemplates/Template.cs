/*
 * Compiles Razor template source into reusable templates. Debug and Language pass straight through
 * to TemplateCompiler's static settings, so a change applies to every later compilation. Compile
 * chooses TemplateBase or TemplateBase<TModel> as the generated class's base and wraps the
 * compiled type with its source.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace NorteNor.FormBuilder.RazorTemplates
{
    public static class Template
    {
        /// <summary>
        /// Shared static setting: changing it affects all templates compiled afterward, not only
        /// the next one.
        /// </summary>
        public static bool Debug
        {
            get { return TemplateCompiler.Debug; }
            set { TemplateCompiler.Debug = value; }
        }

        public static TemplateCompilationLanguage Language
        {
            get { return TemplateCompiler.Language; }
            set { TemplateCompiler.Language = value; }
        }

        public static ITemplate<object> Compile(string source)
        {
            if (string.IsNullOrEmpty(source))
                throw new ArgumentException("Template source can't be null or empty string.", "source");

            // Empty source is rejected above. The two empty sequences mean nothing extra is passed
            // beyond the base type and the source.
            var result = TemplateCompiler
                .Compile(typeof(TemplateBase), source, Enumerable.Empty<string>(), Enumerable.Empty<string>());
            return new Template<TemplateBase, object>(result.Type, result.SourceCode);
        }

        public static ITemplate<TModel> Compile<TModel>(string source)
        {
            if (string.IsNullOrEmpty(source))
                throw new ArgumentException("Template source can't be null or empty string.", "source");

            var result = TemplateCompiler
                .Compile(typeof(TemplateBase<TModel>), source, Enumerable.Empty<string>(), Enumerable.Empty<string>());
            return new Template<TemplateBase<TModel>, TModel>(result.Type, result.SourceCode);
        }

        /// <summary>
        /// Returns a description for a custom base type, with an optional initializer that may be
        /// null.
        /// </summary>
        public static TemplateDescription<T> WithBaseType<T>(Action<T> initializer = null)
            where T : TemplateBase
        {
            return new TemplateDescription<T>(initializer);
        }
    }
}
