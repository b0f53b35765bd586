/*
 * Reads a custom attribute from an enum member by reflecting on the member's backing field,
 * returning null when the field has no such attribute.
 */
using System;
using System.Linq;

namespace IndoorPositioningSystem
{
	internal static class ExtensionMethods
	{
		#region Implementation
		internal static TAttribute GetAttribute<TAttribute>(this Enum value) where TAttribute : Attribute
		{
			Type type = value.GetType();
			// Only a single defined member has a name, so a combined flags value gives no field to
			// look up.
			string name = Enum.GetName(type, value);
			TAttribute attribute = type.GetField(name)
								// ReSharper disable once AssignNullToNotNullAttribute
								// ReSharper disable once PossibleNullReferenceException
								.GetCustomAttributes(false).OfType<TAttribute>()
								.SingleOrDefault();
			return attribute;
		}
		#endregion
	}
}
