/*
 * Base classes for compiled templates. The generated Execute override calls the Write methods,
 * which append to a private buffer. Render stores the model, runs Execute and returns the buffer's
 * text. The generic subclass exposes Model with the template's own type.
 */
using System.Text;
using NorteNor.FormBuilder.RazorTemplates.Infrastructure;

namespace NorteNor.FormBuilder.RazorTemplates
{
    public abstract class TemplateBase
    {
        private readonly StringBuilder _buffer = new StringBuilder();

        public abstract void Execute();

        public virtual object Model { get; set; }

        /// <summary>
        /// Model must be set before Execute runs, because the generated code reads it while
        /// writing.
        /// </summary>
        public virtual string Render(object model)
        {
            Model = model;
            Execute();
            return _buffer.ToString();
        }

        protected void Write(string value)
        {
            _buffer.Append(value);
        }

        protected void Write(object value)
        {
            _buffer.Append(value);
        }

        protected void WriteLiteral(string value)
        {
            _buffer.Append(value);
        }

        /// <summary>
        /// Writes the prefix, then each value's prefix and non-null value, then the suffix. Values
        /// are appended as given.
        /// </summary>
        protected void WriteAttribute(string attribute, PositionTagged<string> prefix, PositionTagged<string> suffix,
            params AttributeValue[] values)
        {
            _buffer.Append(prefix.Value);
            if (values != null)
            {
                foreach (var value in values)
                {
                    _buffer.Append(value.Prefix.Value);
                    var valueString = value.Value.Value;
                    if (valueString != null)
                        _buffer.Append(valueString);
                }
            }
            _buffer.Append(suffix.Value);
        }
    }

    public abstract class TemplateBase<TModel> : TemplateBase
    {
        public new virtual TModel Model
        {
            // The cast through dynamic resolves the conversion at run time against the stored
            // object's actual type.
            get { return (TModel)(dynamic)base.Model; }
            set { base.Model = value; }
        }

        public virtual string Render(TModel model)
        {
            return base.Render(model);
        }
    }
}
