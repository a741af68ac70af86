/*
 * Wraps a .NET object as a Java object whose hash and equality delegate to the wrapped value, so
 * tags holding equal values compare equal.
 */
using Java.Lang;

namespace BrilaNo.AndroidApp
{
    public class CLRTag : Object
    {
        public CLRTag(object value)
        {
            Value = value;
        }

        public object Value { get; }

        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }

        public override bool Equals(Object o)
        {                        
            return object.Equals(Value, (o as CLRTag)?.Value);
        }

        public override bool Equals(object obj)
        {
            return object.Equals(Value, (obj as CLRTag)?.Value);
        }
    }
}
