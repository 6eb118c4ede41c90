namespace Pelrifen.ModelChecking
{
	/// <summary>
	/// Compression mode to use when saving preprocessing files.
	/// </summary>
	public enum CompressionMode : byte
	{
		/// <summary>
		/// No compression.
		/// </summary>
		None,
		/// <summary>
		/// LZ4 compression using default compression settings.
		/// </summary>
		LZ4,
		/// <summary>
		/// LZ4 compression using high (slow) compression.
		/// </summary>
		LZ4HighCompression,
	}
}
