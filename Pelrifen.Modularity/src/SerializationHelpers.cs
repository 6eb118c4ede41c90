using System;

namespace Pelrifen.Modularity
{
	public static class SerializationHelpers
	{
		/// <summary>
		/// A leading '#' marks a qualified name, so "x" counts as an identifier and "#x" does not.
		/// Null and "" do not either.
		/// </summary>
		public static bool IsIdentifier(String str)
		{
			// This is an identifier if it is a non-empty string of characters that
			// is not qualified.
			return str != null && str.Length != 0 && str[0] != '#';
		}
	}
}
