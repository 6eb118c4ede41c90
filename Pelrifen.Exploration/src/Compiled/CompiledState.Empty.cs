namespace Pelrifen.Exploration.Compiled
{
	public sealed partial class CompiledState
	{
	}
}
