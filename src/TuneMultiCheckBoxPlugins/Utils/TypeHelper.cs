namespace TuneMultiCheckBoxPlugins.Utils
{
    using System;
    using System.Linq;

    public static class TypeHelper
    {
        /// <summary>
        /// IEnumerable&lt;X&gt; itself is checked first because GetInterfaces on an interface does
        /// not list the interface itself. Returns null when no IEnumerable&lt;&gt; is found.
        /// </summary>
        public static Type GetEnumerableType(Type type)
        {
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(System.Collections.Generic.IEnumerable<>))
            {
                return type.GetGenericArguments().Single();
            }

            return (from intType in type.GetInterfaces()
                    where intType.IsGenericType
                        && intType.GetGenericTypeDefinition() == typeof(System.Collections.Generic.IEnumerable<>)
                    select intType.GetGenericArguments()[0]).FirstOrDefault();
        }

        /// <summary>
        /// Only generic types that are or implement IEnumerable&lt;&gt; pass, such as List&lt;X&gt;.
        /// A string is IEnumerable&lt;char&gt; but not generic, so it is never treated as a list.
        /// </summary>
        public static bool IsGenericEnumerable(Type type)
        {
            return type.IsGenericType && GetEnumerableType(type) != null;
        }       
    }
}
