using System;



namespace Pelrifen.Modularity
{
	/// <summary>
	///   Represents an experiment parameter.
	/// </summary>
	/// <remarks>
	///   <para>
	///     This class implements the <see cref="IExperimentParameter" /> interface.
	///   </para>
	///   <para>
	///     <see cref="ExperimentParameter" /> objects are immutable.
	///   </para>
	/// </remarks>
	public class ExperimentParameter
		: IExperimentParameter
	{
		private readonly string name;
		private readonly ITypeInfo type;
		private readonly object? defaultValue;
		private readonly bool isOptional = false;


		/// <summary>
		///   Initialises a new <see cref="ExperimentParameter" />.
		/// </summary>
		/// <param name="name">
		///   A name by which this <see cref="ExperimentParameter" /> can be identified; may not be <see langword="null" /> and may not be empty.
		/// </param>
		/// <param name="type">
		///   The type of this <see cref="ExperimentParameter" />; may not be <see langword="null" />.
		/// </param>
		/// <param name="defaultValue">
		///   The default value of this <see cref="ExperimentParameter" />; may be <see langword="null" />.
		/// </param>
		/// <param name="isOptional">
		///   If <see langword="true" />, this <see cref="ExperimentParameter" /> is optional.
		/// </param>
		/// <exception cref="ArgumentNullException">
		///   <paramref name="name" /> or <paramref name="type" /> are <see langword="null" />.
		/// </exception>
		/// <exception cref="ArgumentException">
		///   <paramref name="name" /> is empty.
		/// </exception>
		public ExperimentParameter(string name, ITypeInfo type, object? defaultValue = null, bool isOptional = false)
		{
			// The name must be non-null and non-empty, and the type must be non-null. The name is
			// the key by which CreateExperiments matches assignments.
			if (name == null)
				throw new ArgumentNullException(nameof(name));
			if (type == null)
				throw new ArgumentNullException(nameof(type));
			// Only the empty string is rejected; whitespace-only names are accepted.
			if (name.Length == 0)
				throw new ArgumentException();

			this.name = name;
			this.type = type;
			// The default value is stored as given. It is not checked against the type and may be
			// null whether or not the parameter is optional.
			this.defaultValue = defaultValue;
			this.isOptional = isOptional;
		}


		/// <summary>
		///   Gets a name by which this <see cref="ExperimentParameter" /> can be identified.
		/// </summary>
		/// <value>
		///   A name by which this <see cref="ExperimentParameter" /> can be identified.
		/// </value>
		public string Name => name;

		/// <summary>
		///   Gets the type of this <see cref="ExperimentParameter" />.
		/// </summary>
		/// <value>
		///   The type of this <see cref="ExperimentParameter" />.
		/// </value>
		public ITypeInfo Type => type;

		/// <summary>
		///   Gets the default value of this <see cref="ExperimentParameter" />.
		/// </summary>
		/// <value>
		///   The value of this <see cref="ExperimentParameter" />; may be <see langword="null" />.
		/// </value>
		public object? DefaultValue => defaultValue;

		/// <summary>
		///   Gets a value indicating whether this <see cref="ExperimentParameter" /> is optional.
		/// </summary>
		/// <value>
		///   <see langword="true" /> if this <see cref="ExperimentParameter" /> is optional; otherwise <see langword="false" />.
		/// </value>
		public bool IsOptional => isOptional;
	}
}
