/*
 * Looks up an attribute on a type, inherited attributes included, and maps it to a value; when the
 * attribute is absent it returns the default of the value type.
 */
using System;
using System.Linq;

namespace DataProvider
{
	public static class AttributeExtensions
	{
		public static TValue GetAttributeValue<TAttribute, TValue>(this Type type, Func<TAttribute, TValue> valueSelector)
		where TAttribute : Attribute
		{
			var att = type.GetCustomAttributes(
			    typeof(TAttribute), true
			).FirstOrDefault() as TAttribute;
			if (att != null)
			{
				return valueSelector(att);
			}
			return default(TValue);
		}
	}
}
