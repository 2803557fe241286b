using System;
using System.ComponentModel;
using System.Reflection;

namespace Solrovio.WELRATO.Helper
{
	public static class EnumHelper
	{
		/// <summary>
		/// Get the description of a enum value
		/// </summary>
		/// <param name="enumValue"></param>
		/// <param name="defaultValue"></param>
		/// <returns></returns>
		public static string GetEnumDescription(this Enum enumValue, string defaultValue = null)
		{
			// GetField returns null when the value is not a named member, for example combined
			// flags, and this falls back to the default or ToString.
			FieldInfo fieldInfo = enumValue.GetType().GetField(enumValue.ToString());
			DescriptionAttribute attribute = fieldInfo == null ? null :
				Attribute.GetCustomAttribute(fieldInfo, typeof(DescriptionAttribute)) as DescriptionAttribute;
			return attribute != null? attribute.Description : (defaultValue ?? enumValue.ToString());
		}
	}
}
