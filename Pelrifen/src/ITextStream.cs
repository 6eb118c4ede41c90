/*
 * Text sink whose Write and WriteLine calls return an ITextStream, so the JSON serializer can
 * chain its writes.
 */
namespace Pelrifen
{
	public interface ITextStream
	{
		ITextStream Write(char value);
		ITextStream Write(string value);
		ITextStream Write(string format, params object[] args);

		ITextStream WriteLine();
		ITextStream WriteLine(char value);
		ITextStream WriteLine(string value);
		ITextStream WriteLine(string format, params object[] args);
	}
}
