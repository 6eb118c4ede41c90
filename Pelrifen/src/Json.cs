using System.Globalization;
using System.Text;

namespace Pelrifen
{
	public static class Json
	{
		/// <summary>
		/// Escapes a string for use inside a JSON string literal, adding the surrounding quotes if
		/// asked to. Null gives "null" when quoted and the empty string otherwise.
		/// </summary>
		public static string EscapeString(string value, bool quote)
		{
			if (value == null) return quote ? "null" : string.Empty;
			var sb = new StringBuilder(value.Length + 2);
			if (quote) sb.Append('"');
			foreach (var c in value)
			{
				switch (c)
				{
					case '"': sb.Append("\\\""); break;
					case '\\': sb.Append("\\\\"); break;
					case '\b': sb.Append("\\b"); break;
					case '\f': sb.Append("\\f"); break;
					case '\n': sb.Append("\\n"); break;
					case '\r': sb.Append("\\r"); break;
					case '\t': sb.Append("\\t"); break;
					default:
						if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
						else sb.Append(c);
						break;
				}
			}
			if (quote) sb.Append('"');
			return sb.ToString();
		}
	}
}
