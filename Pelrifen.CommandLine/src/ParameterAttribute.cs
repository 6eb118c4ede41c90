/*
 * Marks a property as a command-line parameter and carries its settings. The required parameter
 * string is fixed in the constructor. An optional shortcut, a position index, a placeholder text,
 * and flags for multiple values and for being optional can be set as named arguments. They default
 * to null, zero and false, and the attribute applies to properties only, once each.
 */
using System;

namespace Pelrifen.CommandLine
{
	[AttributeUsage(AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
	public sealed class ParameterAttribute : Attribute
	{
		private readonly String parameterString;
		private String? shortcut = null;
		private Int32 index;
		private String? placeholder = null;
		private Boolean allowMultipleValues = false;
		private Boolean isOptional = false;

		public ParameterAttribute(String parameterString)
		{
			this.parameterString = parameterString;
		}

		public String ParameterString
		{ get { return this.parameterString; } }

		public String? Shortcut
		{ get { return this.shortcut; } set { this.shortcut = value; } }

		public Int32 Index
		{ get { return this.index; } set { this.index = value; } }

		public String? Placeholder
		{ get { return this.placeholder; } set { this.placeholder = value; } }

		public Boolean AllowMultipleValues
		{ get { return this.allowMultipleValues; } set { this.allowMultipleValues = value; } }

		public Boolean IsOptional
		{ get { return this.isOptional; } set { this.isOptional = value; } }
	}
}
