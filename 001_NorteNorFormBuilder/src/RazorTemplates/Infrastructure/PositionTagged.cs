using System;

namespace NorteNor.FormBuilder.RazorTemplates.Infrastructure
{
    /// <summary>
    /// A value with its position in the template source, as the generated code passes them
    /// (Tuple.Create(value, position)) to WriteAttribute.
    /// </summary>
    public class PositionTagged<T>
    {
        public PositionTagged(T value, int position)
        {
            Value = value;
            Position = position;
        }

        public T Value { get; private set; }

        public int Position { get; private set; }

        public static implicit operator PositionTagged<T>(Tuple<T, int> value)
        {
            return new PositionTagged<T>(value.Item1, value.Item2);
        }
    }
}
