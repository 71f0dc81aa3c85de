/*
 * Turns a lambda such as () => x.Name into the string "Name". It throws an ArgumentException when
 * the body is not a field or property access.
 */
namespace TuneMultiCheckBox.Utils
{
    using System;
    using System.Linq.Expressions;

    public static class PropertyHelper
    {
        public static string ExtractPropertyName<T>(this Expression<Func<T>> propertyExpression)
        {
            MemberExpression member = propertyExpression.Body as MemberExpression;
            if (member == null)
            {
                throw new ArgumentException("Expression must be a MemberExpression.", "propertyExpression");
            }

            return member.Member.Name;
        }
    }
}
