using System;
using System.Reflection;

namespace SSMSAddin.Utilities
{
	/// <summary>
	/// Reads and writes properties that the SSMS types do not expose publicly.
	/// </summary>
	public static class ReflectionPropertyHelper
	{
		private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

		/// <summary>
		/// Searches the object's type and its base types, since a private property is only visible on the
		/// type that declares it.
		/// </summary>
		private static PropertyInfo FindProperty(object obj, string propName)
		{
			if (obj == null) throw new ArgumentNullException(nameof(obj));
			for (var type = obj.GetType(); type != null; type = type.BaseType)
			{
				var property = type.GetProperty(propName, AnyInstance | BindingFlags.DeclaredOnly);
				if (property != null) return property;
			}
			throw new ArgumentOutOfRangeException(nameof(propName), $"Property {propName} was not found in type {obj.GetType().FullName}");
		}

		public static T GetPrivatePropertyValue<T>(object obj, string propName)
		{
			return (T)FindProperty(obj, propName).GetValue(obj, null);
		}

		public static void SetPrivatePropertyValue<T>(this object obj, string propName, T value)
		{
			FindProperty(obj, propName).SetValue(obj, value, null);
		}
	}
}
