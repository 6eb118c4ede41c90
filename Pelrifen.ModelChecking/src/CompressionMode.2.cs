/*
 * Byte-sized choice of compression; None is zero, so it is the default value.
 */
namespace Pelrifen.ModelChecking
{
	public enum CompressionMode : byte
	{
		None,
		LZ4,
		LZ4HighCompression,
	}
}
