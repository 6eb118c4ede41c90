using Pelrifen.Serialization;
using System;
using System.ComponentModel;

namespace Pelrifen.Modularity
{
	/// <summary>
	///	Abstract base class for parameter object implementations.
	/// </summary>
	public abstract class ParameterObject : IParameterObject
	{
		/// <summary>
		///	Initializes a new instance of the <see cref="ParameterObject"/> class.
		/// </summary>
		public ParameterObject()
		{
		}

		/// <summary>
		/// Checks if the property values stored in this instance are valid.
		/// </summary>
		/// <param name="leh">
		/// A delegate to call when reporting an error.
		/// </param>
		/// <returns>
		/// <see langword="true"/> if all property values are valid; otherwise,
		/// <see langword="false"/>.
		/// </returns>
		public virtual bool IsValid(LocationErrorHandler leh) => true;

		/// <summary>
		/// A parameter object that pretends to accept any kind of parameters,
		/// but always ignores them. Use when no parameters are needed.
		/// </summary>
		public static readonly IParameterObject Empty = new EmptyParameterObject();

        /// <summary>
        /// Produces a string containing the parameter values represented by this instance.
        /// </summary>
        /// <returns>
        /// A string containing the parameter values represented by this instance.
        /// </returns>
        public override string ToString()
        {
            // Lists browsable public properties whose value differs from their default as "Name:
            // value" pairs joined by ", ", for example "Rate: 0.5, Steps: 10".
            var text = new System.Text.StringBuilder();
            foreach (var prop in GetType().GetProperties())
            {
                var browsable = true;
                var haveDef = false;
                String propDispName = null;
                Object propDef = null;
                // Passing false means attributes are read only from the property's own
                // declaration, not from inherited ones.
                foreach (var attr in prop.GetCustomAttributes(false))
                {
                    // Do not print properties with BrowsableAttribute(false).
                    if (attr is BrowsableAttribute ba && !ba.Browsable)
                    {
                        browsable = false;
                        break;
                    }
                    else if (attr is DisplayNameAttribute da)
                    {
                        propDispName = da.DisplayName;
                    }
                    else if (attr is DefaultValueAttribute da2)
                    {
                        propDef = da2.Value;
                        haveDef = true;
                    }
                }

                // Do not print values equal to the default.
                if (browsable)
                {
                    // Without DefaultValueAttribute, the default is zero for value types and null
                    // for references, so zeros and nulls are left out.
                    if (!haveDef)
                        propDef = prop.PropertyType.IsValueType ? Activator.CreateInstance(prop.PropertyType) : null;

                    var propValue = prop.GetValue(this, null);
                    // Boxed values compare by type as well, so DefaultValue(1) on a double
                    // property (int 1 against double 1.0) is not equal and gets printed.
                    if (!Object.Equals(propDef, propValue))
                    {
                        String propValueString;
                        IFormattable localized = propValue as IFormattable;
                        // "n/a" only shows up when a non-null default was declared and the value
                        // is null.
                        if (propValue == null)
                            propValueString = "n/a";
                        else if (localized != null)
                            propValueString = localized.ToString(null, System.Globalization.CultureInfo.InvariantCulture); // Use IFormattable to avoid localization in console
                        else
                            propValueString = propValue.ToString(); // fallback

                        text.Append((propDispName ?? prop.Name) + ": " + propValueString + ", ");
                    }
                }
            }

            // Drops the trailing ", " left by the last pair.
            if (text.Length != 0)
                text.Remove(text.Length - 2, 2);
            return text.Length == 0 ? "(default parameters)" : text.ToString();
        }
    }

	public sealed class EmptyParameterObject : IParameterObject
	{
        public EmptyParameterObject()
        {
        }

        public bool IsValid(LocationErrorHandler leh) => true;
    }
}
