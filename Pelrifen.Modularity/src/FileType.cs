namespace Pelrifen.Modularity
{
	/// <summary>
	///   Describes a file type that may eventually be associated with a modelling formalism.
	/// </summary>
	public struct FileType
	{
		/// <summary>
		/// default(FileType) has both fields null, despite the non-nullable name.
		/// </summary>
		private readonly string extension;
		private readonly string name;


		/// <summary>
		///   Initialises a new <see cref="FileType" />.
		/// </summary>
		/// <param name="extension">
		///   The standard file extension (including the leading "<c>.</c>") for the file type in question, or <see langword="null" /> or the empty string to not impose a file extension for the file type.
		/// </param>
		/// <param name="name">
		///   The human-readable name of the file type in question.
		/// </param>
		public FileType(string? extension, string name)
		{
			// Stored as given; neither the leading dot nor a null name is checked.
			this.extension = extension;
			this.name = name;
		}


		/// <summary>
		///   Gets the standard file extension (including the leading "<c>.</c>") for the file type.
		/// </summary>
		/// <value>
		///   The standard file extension (including the leading "<c>.</c>") for the file type; or <see langword="null" /> or the empty string if the file type not imposed a file extension for this file type.
		/// </value>
		public string? Extension => extension;


		/// <summary>
		///   Gets the human-readable name of the model type file in question.
		/// </summary>
		/// <value>
		///   The human-readable name of the file type.
		/// </value>
		public string Name => name;
	}
}
