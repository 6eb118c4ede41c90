/*
 * Describes where a serialization problem sits, as a line and column range, a dotted object path
 * and an optional file name, and defines the exception that carries such a Location. PushOnPath
 * builds a new Location for each step into a member or array index and leaves the original
 * unchanged.
 */
using System;
using System.Globalization;

namespace Pelrifen.Serialization
{
	public class Location
	{
		protected int startLine;
		protected int startColumn;
		protected int endLine;
		protected int endColumn;
		protected string objectPath;
		protected string fileName;

		protected Location(Location location) :
			this(location.StartLine, location.StartColumn, location.EndLine, location.EndColumn, location.objectPath, location.fileName)
		{
		}

		/// <summary>
		/// -1 marks an unknown line or column; a null objectPath becomes empty so PushOnPath can
		/// test its Length.
		/// </summary>
		public Location(int startLine, int startColumn, int endLine, int endColumn, string objectPath = null, string fileName = null)
		{
			this.startLine = startLine;
			this.startColumn = startColumn;
			this.endLine = endLine;
			this.endColumn = endColumn;
			this.objectPath = objectPath ?? string.Empty;
			this.fileName = fileName;
		}

		public Location(int startLine, int startColumn, string objectPath = null, string fileName = null) :
			this(startLine, startColumn, -1, -1, objectPath, fileName)
		{
		}

		public Location(string objectPath = null, string fileName = null) :
			this(-1, -1, -1, -1, objectPath, fileName)
		{
		}

		/// <summary>
		/// Joins with a dot except at the root: from an empty path, "a" gives "a", then "b" gives
		/// "a.b".
		/// </summary>
		public Location PushOnPath(string memberName)
		{
			return new Location(startLine, startColumn, endLine, endColumn,
				(objectPath.Length == 0 ? string.Empty : objectPath + '.') + memberName, fileName);
		}

		/// <summary>
		/// Appends the index with no dot: path "items" and index 2 give "items[2]".
		/// </summary>
		public Location PushOnPath(int arrayIndex)
		{
			return new Location(startLine, startColumn, endLine, endColumn, objectPath + "[" + arrayIndex.ToString(CultureInfo.InvariantCulture) + "]", fileName);
		}

		/// <summary>
		/// Example: file "a.json", start 3:5, end 3:9 and path "x[2]" give "a.json:(3:5-3:9)x[2]";
		/// the end appears only when the start is known.
		/// </summary>
		public override string ToString()
		{
			string result = fileName == null ? string.Empty : fileName + ':';
			if (startLine != -1 && startColumn != -1)
			{
				result += "(" + startLine.ToString(CultureInfo.InvariantCulture) + ':' + startColumn.ToString(CultureInfo.InvariantCulture);
				if (endLine != -1 && endColumn != -1)
				{
					result += '-' + endLine.ToString(CultureInfo.InvariantCulture) + ':' + endColumn.ToString(CultureInfo.InvariantCulture);
				}
				result += ')';
			}
			result += objectPath;
			return result;
		}

		public int StartLine
		{
			get
			{
				return startLine;
			}
		}

		public int StartColumn
		{
			get
			{
				return startColumn;
			}
		}

		public int EndLine
		{
			get
			{
				return endLine;
			}
		}

		public int EndColumn
		{
			get
			{
				return endColumn;
			}
		}

		public string ObjectPath
		{
			get
			{
				return objectPath;
			}
		}

		public string FileName
		{
			get
			{
				return fileName;
			}
		}
	}

	/// <summary>
	/// Location may be null when the thrower has no position to report.
	/// </summary>
	public class SerializationException : Exception
	{
		public Location Location { get; }

		public SerializationException(Location location = null)
		{
			Location = location;
		}

		public SerializationException(string message, Location location = null) :
			base(message)
		{
			Location = location;
		}

		public SerializationException(string message, Exception innerException, Location location = null) :
			base(message, innerException)
		{
			Location = location;
		}
	}
}
