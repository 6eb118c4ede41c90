/*
 * Lists the JSON value kinds, with Invalid as the zero default.
 */
using System;

namespace Pelrifen.Serialization
{
	public enum JsonDataKind
	{
		Invalid = 0,
		String,
		Number,
		Object,
		Array,
		True,
		False,
		Null
	}
}
