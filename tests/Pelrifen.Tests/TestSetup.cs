namespace Pelrifen.Tests;

/// <summary>
/// The configuration repository can be initialised once per process, as the programs do.
/// </summary>
static class TestSetup
{
	static bool initialized;

	public static void Initialize()
	{
		lock (typeof(TestSetup))
		{
			if (initialized) return;
			Configuration.Initialize("PelrifenTests");
			initialized = true;
		}
	}
}
