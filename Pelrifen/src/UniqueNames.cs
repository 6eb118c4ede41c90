using System.Collections.Generic;
using System.Globalization;

namespace Pelrifen
{
	/// <summary>
	/// Gives each object a name that no other object of the set has: its preferred name where that
	/// is free, else the preferred name with a suffix such as "_1". The same object keeps its name.
	/// </summary>
	public sealed class UniqueNames<T>
	{
		private readonly Dictionary<T, string> names;
		private readonly HashSet<string> usedNames;

		public UniqueNames()
		{
			names = new Dictionary<T, string>();
			usedNames = new HashSet<string>();
		}

		private UniqueNames(UniqueNames<T> other)
		{
			names = new Dictionary<T, string>(other.names);
			usedNames = new HashSet<string>(other.usedNames);
		}

		public string GetName(T obj, string preferredName)
		{
			if (names.TryGetValue(obj, out var name)) return name;
			name = preferredName;
			for (int i = 1; !usedNames.Add(name); i++)
				name = preferredName + "_" + i.ToString(CultureInfo.InvariantCulture);
			names.Add(obj, name);
			return name;
		}

		/// <summary>
		/// A copy whose later names do not show in this set.
		/// </summary>
		public UniqueNames<T> Clone()
		{
			return new UniqueNames<T>(this);
		}
	}
}
