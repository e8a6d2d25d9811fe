// Stands in for OpenNETCF.EnumEx (OpenNETCF Smart Device Framework), the Compact Framework's
// missing System.Enum helpers, handed on to System.Enum.
using System;

namespace OpenNETCF
{
	public sealed class EnumEx
	{
		private EnumEx()
		{
		}

		public static string[] GetNames(Type enumType)
		{
			return Enum.GetNames(enumType);
		}

		/// <summary>
		/// The enum's values, in the order of their underlying values.
		/// </summary>
		public static Enum[] GetValues(Type enumType)
		{
			Array values = Enum.GetValues(enumType);
			Enum[] result = new Enum[values.Length];
			values.CopyTo(result, 0);
			return result;
		}

		public static object Parse(Type enumType, string value)
		{
			return Enum.Parse(enumType, value);
		}

		public static string GetName(Type enumType, object value)
		{
			return Enum.GetName(enumType, value);
		}
	}
}
