using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.Runtime.CompilerServices;
using DotNetNuke.Framework;
using NorteNor.FormBuilder.RazorTemplates;

namespace NorteNor.FormBuilder
{
    /// <summary>
    /// Renders Razor source with the module's RazorTemplates; compiled templates are kept per
    /// source for the life of the app domain.
    /// </summary>
    public class ViewTemplate : ServiceLocator<IViewTemplate, ViewTemplate>, IViewTemplate
    {
        private static readonly ConcurrentDictionary<string, ITemplate<object>> _Templates = new ConcurrentDictionary<string, ITemplate<object>>();

        public string RenderForSource(string Source, object model)
        {
            if (string.IsNullOrEmpty(Source))
            {
                return "";
            }
            ITemplate<object> template;
            try
            {
                template = _Templates.GetOrAdd(Source, s => Template.Compile<dynamic>(s));
            }
            catch (InvalidOperationException)
            {
                //not a valid template (parse or compile error): the source is given back as it stands
                return Source;
            }
            return template.Render(ToDynamic(model));
        }

        /// <summary>
        /// Anonymous types are internal to the assembly that made them, so a template (another
        /// assembly) could not read their members through dynamic. They become ExpandoObjects,
        /// anonymous property values too.
        /// </summary>
        private static object ToDynamic(object model)
        {
            if (model == null || !IsAnonymousType(model.GetType()))
            {
                return model;
            }
            IDictionary<string, object> expando = new ExpandoObject();
            foreach (var property in model.GetType().GetProperties())
            {
                expando[property.Name] = ToDynamic(property.GetValue(model, null));
            }
            return expando;
        }

        private static bool IsAnonymousType(Type type)
        {
            return type.Name.StartsWith("<>") && Attribute.IsDefined(type, typeof(CompilerGeneratedAttribute), false);
        }
    }
}
