/*
 * Type info that maps location names to long ids and back, where an id is the name's position in
 * the array given to the constructor.
 */
using System;
using System.Globalization;
using Pelrifen.Modularity;

namespace Pelrifen.Exploration
{
	public class LocationTypeInfo : ITypeInfo
	{
		private readonly string[] locationNames;

		public LocationTypeInfo(string[] locationNames)
		{
			if (locationNames == null)
				throw new ArgumentNullException("locationNames");

			this.locationNames = locationNames;
		}

		#region ITypeInfo

		public Type Type
		{
			get
			{
				return typeof(long);
			}
		}

		public bool TryParseValue(string value, out object result)
		{
			return TryParseValue(value, CultureInfo.CurrentCulture, out result);
		}

		public bool TryParseValue(string value, IFormatProvider provider, out object result)
		{
			long id;
			// Numeric text is taken as an id first, so a location whose name is a number is read
			// as that number instead.
			if (long.TryParse(
				value,
				System.Globalization.NumberStyles.Integer,
				provider,
				out id))
			{
				result = id;
				return true;
			}

			// Otherwise the names are compared ignoring case, and the match's index becomes the
			// id.
			int index = locationNames.IndexOf(name => name.Equals(value, StringComparison.OrdinalIgnoreCase));
			result = (long)index;
			return index >= 0;
		}

		public string FormatValue(object value)
		{
			return FormatValue(value, CultureInfo.CurrentCulture);
		}

		public string FormatValue(object value, IFormatProvider provider)
		{
			// The provider is unused; the value is converted to long and indexes the name array
			// directly.
			return locationNames[Convert.ToInt64(value)];
		}

		#endregion
	}
}
