/*
 * Holds an optional T. HasValue tests Value against null, so a value type, even left at its
 * default, always counts as present.
 */
namespace Kazoo.Core
{
    internal class NullableValue<T> : INullableValue<T>
    {
        public NullableValue()
        {
        }

        public NullableValue(T aValue)
        {
            Value = aValue;
        }

        public bool HasValue
        {
            get
            {
                return Value != null;
            }
        }
        public T Value { get; private set; }
    }
}
