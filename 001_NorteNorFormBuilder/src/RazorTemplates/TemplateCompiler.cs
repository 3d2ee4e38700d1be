/*
 * Compiles a Razor template in one call. The Razor engine parses the source into a CodeDom tree
 * for a class named Template_ plus a fresh GUID, and the matching CodeDom provider writes that
 * tree out as source and compiles it in memory. The result holds the compiled type and the
 * generated source. Parse and compile failures both throw InvalidOperationException. Each call
 * builds a new assembly, even for the same source.
 */
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Razor;
using Microsoft.CSharp;
using Microsoft.VisualBasic;

namespace NorteNor.FormBuilder.RazorTemplates
{
    /// <summary>
    /// Turns Razor source into a class derived from a template base type (System.Web.Razor) and
    /// compiles it in memory (CodeDom: csc on .NET Framework, mcs under Mono).
    /// </summary>
    public static class TemplateCompiler
    {
        private const string TemplateNamespace = "NorteNor.FormBuilder.RazorTemplates.Compiled";

        /// <summary>
        /// Only sets IncludeDebugInformation on the compiler.
        /// </summary>
        public static bool Debug { get; set; }

        public static TemplateCompilationLanguage Language { get; set; }

        /// <summary>
        /// The template sees System, System.Collections.Generic and System.Linq plus the given
        /// namespaces, and may use every assembly loaded from a file plus the given references.
        /// In C#, an object type argument of the base type is written as dynamic, so
        /// TemplateBase&lt;dynamic&gt; templates can read members of any model.
        /// </summary>
        public static TemplateCompilationResult Compile(Type baseType, string source, IEnumerable<string> namespaces, IEnumerable<string> references)
        {
            // Read once so the provider, the Razor language and the dynamic rule all follow the
            // same value. Any value other than VisualBasic gives C# tools, but object becomes
            // dynamic only when the value is CSharp.
            var language = Language;
            // Format N gives 32 hex digits with no hyphens, so the name is a valid identifier and
            // unique per call.
            var className = "Template_" + Guid.NewGuid().ToString("N");

            using (CodeDomProvider provider = language == TemplateCompilationLanguage.VisualBasic
                ? (CodeDomProvider)new VBCodeProvider()
                : new CSharpCodeProvider())
            {
                var host = new RazorEngineHost(language == TemplateCompilationLanguage.VisualBasic
                    ? (RazorCodeLanguage)new VBRazorCodeLanguage()
                    : new CSharpRazorCodeLanguage())
                {
                    DefaultBaseClass = provider.GetTypeOutput(TypeReference(baseType, language == TemplateCompilationLanguage.CSharp)),
                    DefaultClassName = className,
                    DefaultNamespace = TemplateNamespace
                };
                foreach (var ns in new[] { "System", "System.Collections.Generic", "System.Linq" }.Concat(namespaces))
                {
                    host.NamespaceImports.Add(ns);
                }

                GeneratorResults razorResult;
                using (var reader = new StringReader(source))
                {
                    razorResult = new RazorTemplateEngine(host).GenerateCode(reader, className, TemplateNamespace, null);
                }
                if (!razorResult.Success)
                {
                    // Joins every parser error, as location and message, into one text.
                    throw new InvalidOperationException("Template parse error: " +
                        string.Join("; ", razorResult.ParserErrors.Select(e => e.Location + " " + e.Message)));
                }

                string sourceCode;
                using (var writer = new StringWriter())
                {
                    // The source text is kept so it can be returned and appended to compile
                    // errors.
                    provider.GenerateCodeFromCompileUnit(razorResult.GeneratedCode, writer, new CodeGeneratorOptions());
                    sourceCode = writer.ToString();
                }

                var parameters = new CompilerParameters
                {
                    GenerateInMemory = true,
                    GenerateExecutable = false,
                    IncludeDebugInformation = Debug
                };
                // Adds the base type's assembly, System.Core and Microsoft.CSharp (which dynamic
                // needs) to the loaded ones. Assemblies with no file path, such as dynamic ones,
                // cannot be referenced and are dropped. Grouping by full name keeps one path per
                // assembly identity.
                var assemblies = AppDomain.CurrentDomain.GetAssemblies()
                    .Concat(new[] { baseType.Assembly, typeof(Enumerable).Assembly, typeof(Microsoft.CSharp.RuntimeBinder.Binder).Assembly })
                    .Where(a => !a.IsDynamic && !string.IsNullOrEmpty(a.Location))
                    .GroupBy(a => a.FullName)
                    .Select(g => g.First().Location);
                // Caller references are merged in, skipping any path already listed in any letter
                // case.
                foreach (var location in assemblies.Concat(references).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    parameters.ReferencedAssemblies.Add(location);
                }

                var compilerResults = provider.CompileAssemblyFromSource(parameters, sourceCode);
                if (compilerResults.Errors.HasErrors)
                {
                    // Warnings are ignored; only errors are listed by line and text, followed by
                    // the generated source whose lines those numbers refer to.
                    throw new InvalidOperationException("Template compile error: " +
                        string.Join("; ", compilerResults.Errors.Cast<CompilerError>().Where(e => !e.IsWarning).Select(e => e.Line + ": " + e.ErrorText)) +
                        Environment.NewLine + sourceCode);
                }

                return new TemplateCompilationResult
                {
                    Type = compilerResults.CompiledAssembly.GetType(TemplateNamespace + "." + className),
                    SourceCode = sourceCode
                };
            }
        }

        private static CodeTypeReference TypeReference(Type type, bool objectAsDynamic)
        {
            if (objectAsDynamic && type == typeof(object))
            {
                return new CodeTypeReference("dynamic");
            }
            if (!type.IsGenericType)
            {
                return new CodeTypeReference(type);
            }
            // Generic types are rebuilt from the open definition so each type argument passes
            // through this method again: Dictionary<string, object> becomes Dictionary<string,
            // dynamic>.
            var reference = new CodeTypeReference(type.GetGenericTypeDefinition().FullName);
            foreach (var argument in type.GetGenericArguments())
            {
                reference.TypeArguments.Add(TypeReference(argument, objectAsDynamic));
            }
            return reference;
        }
    }
}
